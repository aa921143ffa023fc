/*
 * Runs the real measurements and processors on the virtual device and checks their data, exports
 * and configuration files. The static constructor sets up shared state once. It selects the
 * virtual device in InstrumentsContext, builds a channel pool with simulation channels, and
 * registers that pool in the Splat locator along with a SiDirectory, a file system, a time
 * provider and a graph. Measure drives a measurement's backend by reflection, and Export captures
 * the measurement's text export. Tests build measurements with MeasurementFactory, wire channels
 * from the pool, run them through Measure, and assert against the known 800 kHz pulse train.
 * MainViewTests reuses Input and Measure.
 */
using System.IO.Abstractions;
using System.Reflection;
using System.Text.Json;
using ElriVik.TimeTagger;
using LorbeLix.Foundation;
using LorbeLix.Graphs;
using LorbeLix.Instruments;
using LorbeLix.Instruments.Flavors;
using LorbeLix.Measurements;
using LorbeLix.Measurements.Base;
using LorbeLix.Measurements.Base.Channels;
using LorbeLix.Primitives;
using Splat;

namespace LorbeLix.Tests;

/// <summary>
/// The measurements and processors on the virtual device, whose inputs 1-4 carry an 800 kHz pulse
/// train (period 1,250,000 ps; input n at +100 ps * n, with a few tens of ps of jitter).
/// Measurement.Start needs the WPF dispatcher, so a run is made of what Run does beneath it: a
/// synchronized group on the device, the measurement's backend iterators in it, a capture of the
/// given length, then the measurement's own data. The class runs alone, after the others, so that
/// its work (and the input monitor of the device it leaves selected) does not delay the timed
/// example tests.
/// </summary>
[Collection(nameof(MeasurementsTests))]
public class MeasurementsTests
{
    /// <summary>
    /// Shared by every test in this class and by MainViewTests through Input and Measure.
    /// </summary>
    private static readonly ChannelPool _pool;

    static MeasurementsTests()
    {
        // An existing MetaTimeTagger is reused; a new one is initialized only if none exists yet.
        if (InstrumentsContext.MetaTimeTagger is null) InstrumentsContext.Initialize();
        InstrumentsContext.MetaTimeTagger.SelectDevice(new VirtualDeviceFlavor());
        _pool = new ChannelPool(InstrumentsContext.MetaTimeTagger, SourcesPool.Create(InstrumentsContext.MetaTimeTagger.Device), new SiDirectory());
        _pool.AddSimulationChannels();
        // These registrations give later locator lookups a channel pool, workspace directory, file
        // system, clock and graph without any profile.
        Locator.CurrentMutable.RegisterConstant(_pool);
        Locator.CurrentMutable.RegisterConstant(new SiDirectory());
        Locator.CurrentMutable.RegisterConstant<IFileSystem>(new FileSystem());
        Locator.CurrentMutable.RegisterConstant(TimeProvider.System);
        Locator.CurrentMutable.RegisterConstant(new Graph());
    }

    internal static IChannel Input(int number) => _pool.AvailableChannels.Get($"id-p-0{number}");

    /// <summary>
    /// Does what Run does, without the dispatcher. Every type in the measurement's hierarchy that
    /// declares a private _synchronizedMeasurement field gets the new group, so the field is set
    /// whichever base class holds it. MainChannelsAtStart is then set, through the property's
    /// declaring type, to a snapshot of every channel in every group. Only after that does
    /// InstantiateBackendMeasurement build the backend iterators inside the group. The group runs
    /// for durationPs picoseconds and is polled every 5 ms until it stops, and then
    /// GetMeasurementData returns the frames.
    /// </summary>
    internal static IReadOnlyList<MeasurementData> Measure(IMeasurement measurement, long durationPs)
    {
        var type = measurement.GetType();
        var group = new SynchronizedMeasurements(InstrumentsContext.MetaTimeTagger.Device);
        var channels = measurement.Configuration.ChannelGroups.Items.SelectMany(channelGroup => channelGroup.Channels.Items);
        for (var t = type; t is not null; t = t.BaseType)
            t.GetField("_synchronizedMeasurement", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(measurement, group);
        type.GetProperty(nameof(IMeasurement.MainChannelsAtStart))!.DeclaringType!.GetProperty(nameof(IMeasurement.MainChannelsAtStart))!
            .SetValue(measurement, new ChannelCollectionSnapshot(channels));
        type.GetMethod("InstantiateBackendMeasurement", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(measurement, null);
        // Durations are in picoseconds; for example, 10,000,000,000 ps is 10 ms of capture.
        group.startUniversal(durationPs);
        while (group.isRunning()) Thread.Sleep(5);
        return (IReadOnlyList<MeasurementData>)type.GetMethod("GetMeasurementData", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(measurement, null)!;
    }

    /// <summary>
    /// Runs the measurement's private ExportMainData into a memory stream and splits the text into
    /// non-empty lines. The writer's using block ends before ToArray, so everything it wrote is in
    /// the stream when it is read.
    /// </summary>
    private static string[] Export(IMeasurement measurement, IReadOnlyList<MeasurementData> data)
    {
        var stream = new MemoryStream();
        using (var writer = new InvariantStreamWriter(stream))
        {
            measurement.GetType().GetMethod("ExportMainData", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(measurement, [writer, data]);
        }
        return System.Text.Encoding.UTF8.GetString(stream.ToArray()).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
    }

    [Fact]
    public void ACounterCountsEightHundredEventsPerMillisecondOnEachInput()
    {
        var counter = MeasurementFactory.Create<CounterMeasurement>();
        counter.Configuration.SingleChannelGroup.AddChannel(Input(1));
        counter.Configuration.SingleChannelGroup.AddChannel(Input(2));
        counter.Configuration.BinWidth.Value = 1_000_000_000;
        // With 1 ms bins at 800 kHz, each bin should hold 800 events, give or take one for where
        // the bin edges fall.
        counter.Configuration.NCounts.Value = 10;

        var data = Measure(counter, 10_000_000_000);

        var counts = ((CounterData)data[0].BackendData).getData();
        // Rows are channels and columns are bins: 2 inputs by 10 bins.
        Assert.Equal([2, 10], new[] { counts.GetLength(0), counts.GetLength(1) });
        Assert.All(counts.Cast<int>(), count => Assert.InRange(count, 799, 801));
        var lines = Export(counter, data);
        // One header line plus one line per bin. The header has five tab-separated fields for the
        // two inputs, and lines[2] is the second bin, at 1 ms.
        Assert.Equal(11, lines.Length);
        Assert.Equal(5, lines[0].Split('\t').Length);
        Assert.StartsWith("1000000000\t", lines[2]);
        counter.Dispose();
    }

    [Fact]
    public void AHistogramShowsTheHundredPicosecondsBetweenTwoInputs()
    {
        var histogram = MeasurementFactory.Create<HistogramMeasurement>();
        histogram.Configuration.SingleChannelGroup.Channels.Items[0].Channel = Input(1);
        histogram.Configuration.SingleChannelGroup.Channels.Items[1].Channel = Input(2);
        // 15 bins of 20 ps cover 0 to 300 ps, which is wide enough for the 100 ps between inputs 1
        // and 2.
        histogram.Configuration.BinWidth.Value = 20;
        histogram.Configuration.NCounts.Value = 15;

        var series = Assert.Single(Assert.Single(Measure(histogram, 10_000_000_000)).DataSeries);

        var x = series.XValues.Cast<double>().ToArray();
        var y = series.YValues.Cast<int>().ToArray();
        Assert.Equal(Enumerable.Range(0, 15).Select(i => i * 20e-12), x, (a, b) => Math.Abs(a - b) < 1e-15);
        // A 10 ms run at 800 kHz gives 8,000 pulses, so the counts sum to 8,000 plus or minus one.
        Assert.InRange(y.Sum(), 7999, 8001);
        // Every bin below 20 ps or from 180 ps on is empty, so all events fall within 80 ps of the
        // 100 ps offset.
        Assert.All(y.Where((count, i) => x[i] < 20e-12 || x[i] >= 180e-12), count => Assert.Equal(0, count));
        // Weighting each bin by its centre (its left edge plus 10 ps) gives the mean delay, which
        // must be 100 ps within 5 ps.
        Assert.InRange(x.Zip(y, (time, count) => (time + 10e-12) * count).Sum() / y.Sum(), 95e-12, 105e-12);
        histogram.Dispose();
    }

    [Fact]
    public void AFrequencyCounterMeasuresEightHundredKilohertz()
    {
        var frequencyCounter = MeasurementFactory.Create<FrequencyCounterMeasurement>();
        frequencyCounter.Configuration.SingleChannelGroup.AddChannel(Input(3));
        frequencyCounter.Configuration.SamplingInterval.Value = 2_000_000_000;
        frequencyCounter.Configuration.FittingWindow.Value = 2_000_000_000;

        var series = Assert.Single(Assert.Single(Measure(frequencyCounter, 10_000_000_000)).DataSeries);

        var times = series.XValues.Cast<double>().ToArray();
        // The test expects 4 samples from this 10 ms run, each 2 ms apart and each within 800 Hz
        // of 800 kHz.
        Assert.Equal(4, times.Length);
        Assert.All(times.Zip(times.Skip(1), (a, b) => b - a), step => Assert.Equal(2e-3, step, 1e-9));
        Assert.All(series.YValues.Cast<double>(), frequency => Assert.Equal(800_000, frequency, 800d));
        frequencyCounter.Dispose();
    }

    [Fact]
    public void AScopeTracesTheLevelsOfAnInputAfterTheTrigger()
    {
        var scope = MeasurementFactory.Create<ScopeMeasurement>();
        scope.Configuration.SingleChannelGroup.Channels.Items[0].Channel = Input(1);
        scope.Configuration.SingleChannelGroup.AddChannel(Input(2));
        // 2,000,000 ps is 2 µs, just over one and a half periods of 1,250,000 ps.
        scope.Configuration.Duration.Value = 2_000_000;

        var data = Assert.Single(Measure(scope, 1_000_000_000));

        var events = Assert.Single((Event[][])data.BackendData);
        Assert.Equal([State.Low, State.High, State.Low, State.High, State.Low], events.Select(e => e.state));
        // After the initial Low at 0, the level rises at 100 ps and then flips every 625,000 ps,
        // half the 1,250,000 ps period. Each time may be off by 80 ps.
        long[] expected = [0, 100, 625_100, 1_250_100, 1_875_100];
        Assert.All(events.Zip(expected), pair => Assert.InRange(pair.First.time, pair.Second - 80, pair.Second + 80));
        var series = Assert.Single(data.DataSeries);
        // The series takes only two distinct values, 1 and 1.95, one for each level.
        Assert.Equal([1, 1.95], series.YValues.Cast<double>().Distinct().Order());
        scope.Dispose();
    }

    [Fact]
    public void AScopeExportNamesEveryTraceAfterItsInput()
    {
        var scope = MeasurementFactory.Create<ScopeMeasurement>();
        scope.Configuration.SingleChannelGroup.Channels.Items[0].Channel = Input(1);
        scope.Configuration.SingleChannelGroup.AddChannel(Input(2));
        scope.Configuration.Duration.Value = 2_000_000;
        scope.Configuration.NTraces.Value = 2;

        var data = Measure(scope, 1_000_000_000);

        var headers = Export(scope, data)[0].Split('\t');
        // Two traces give four header fields, and the fourth must repeat the second's name rather
        // than show n/a.
        Assert.Equal(4, headers.Length);
        Assert.Equal(headers[1], headers[3]);
        Assert.DoesNotContain("n/a", headers[3]);
        scope.Dispose();
    }

    [Fact]
    public void AFileWriterWritesTheTagsOfItsInputs()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        var fileWriter = MeasurementFactory.Create<FileWriterMeasurement>();
        fileWriter.Configuration.Directory = directory;
        fileWriter.Configuration.SingleChannelGroup.AddChannel(Input(1));
        fileWriter.Configuration.SingleChannelGroup.AddChannel(Input(2));

        var data = Assert.Single(Measure(fileWriter, 10_000_000_000));

        // Two inputs at 800 kHz for 10 ms make 16,000 tags, give or take two.
        Assert.InRange((long)data.BackendData, 15998, 16002);
        var series = Assert.Single(data.DataSeries);
        // The series has a point at 0 s and one at 0.01 s, the end of the 10 ms run, with the tag
        // count at the end.
        Assert.Equal([0, 0.01], series.XValues.Cast<double>());
        Assert.Equal([0, (long)data.BackendData], series.YValues.Cast<long>());
        var file = new FileInfo(Assert.Single(Directory.GetFiles(directory)));
        Assert.Matches(@"^TimeTags_\d{4}-\d\d-\d\d_\d{6}\.ttbin$", file.Name);
        // The file must hold at least 12 bytes for each tag.
        Assert.True(file.Length >= 12 * (long)data.BackendData);
        fileWriter.Dispose();
        Directory.Delete(directory, true);
    }

    [Fact]
    public void ProcessorsHandOutVirtualChannelsOnWhichAMeasurementSeesEvents()
    {
        var combiner = MeasurementFactory.Create<CombinerProcessor>();
        combiner.Configuration.SingleChannelGroup.AddChannel(Input(1));
        combiner.Configuration.SingleChannelGroup.AddChannel(Input(2));
        var coincidences = MeasurementFactory.Create<CoincidencesProcessor>();
        coincidences.Configuration.SingleChannelGroup.AddChannel(Input(1));
        coincidences.Configuration.SingleChannelGroup.AddChannel(Input(2));
        // The combiner merges inputs 1 and 2, so it carries 1.6 MHz. The coincidence processor,
        // with a 1000 ps window, pairs the events of the two inputs, which arrive 100 ps apart,
        // and so carries 800 kHz.
        coincidences.Configuration.Window.Value = 1000;
        var countrate = MeasurementFactory.Create<CountrateMeasurement>();
        countrate.Configuration.SingleChannelGroup.AddChannel(Input(1));
        countrate.Configuration.SingleChannelGroup.AddChannel(combiner);
        countrate.Configuration.SingleChannelGroup.AddChannel(coincidences);
        // The coincidence row is pointed at the processor's single head, which is the virtual
        // channel the countrate reads.
        countrate.Configuration.SingleChannelGroup.Channels.Items[2].ProcessorHead = coincidences.Configuration.ProcessorHeads.Single();
        // Each processor's channel is started for this countrate's Id before the run.
        combiner.StartChannel(countrate.Configuration.Id);
        coincidences.StartChannel(countrate.Configuration.Id);

        var rates = (double[])Assert.Single(Measure(countrate, 10_000_000_000)).BackendData;

        // Three distinct backend channel numbers show that input 1 and the two processor channels
        // each got a channel of their own.
        Assert.Equal(3, countrate.Configuration.SingleChannelGroup.Channels.Items.Select(channel => channel.BackendChannelNumber).Distinct().Count());
        Assert.Equal(800_000, rates[0], 200d);
        Assert.Equal(1_600_000, rates[1], 200d);
        Assert.Equal(800_000, rates[2], 200d);
        countrate.Dispose();
        combiner.Dispose();
        coincidences.Dispose();
    }

    [Fact]
    public void ACountrateExportWritesInvariantNumbersInAnyCulture()
    {
        var countrate = MeasurementFactory.Create<CountrateMeasurement>();
        countrate.Configuration.SingleChannelGroup.AddChannel(Input(1));
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // de-DE writes a comma as the decimal separator, so a culture-dependent export would fail
        // the invariant parse below.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            // 1600 or 1601 pulses in 2.0001 ms: a rate with decimals.
            var lines = Export(countrate, Measure(countrate, 2_000_100_000));

            // lines[1] is the data line after the header; its rate must parse with a dot as the
            // decimal separator and lie within 1000 of 800 kHz.
            Assert.Equal(800_000, double.Parse(lines[1], System.Globalization.CultureInfo.InvariantCulture), 1000d);
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentCulture = culture;
            countrate.Dispose();
        }
    }

    [Fact]
    public void ConfigurationsAreSerializedAndReadBack()
    {
        // The serializer resolves channel ids against the shared pool, so read-back channels are
        // the pool's own objects, as the Same checks show.
        var serializer = new ConfigurationSerializer(_pool.AvailableChannels);
        var histogram = MeasurementFactory.Create<HistogramMeasurement>();
        histogram.Configuration.Name = "Delay 1-2";
        histogram.Configuration.SingleChannelGroup.Channels.Items[0].Channel = Input(1);
        histogram.Configuration.SingleChannelGroup.Channels.Items[1].Channel = Input(2);
        histogram.Configuration.BinWidth.Value = 20;

        var text = serializer.Serialize(histogram.Configuration);
        var read = Assert.IsType<HistogramMeasurement.HistogramConfiguration>(serializer.Deserialize<Configuration>(text, out var hasBreakingChanges));

        Assert.False(hasBreakingChanges);
        // NCounts is never set here and reads back as 1000.
        Assert.Equal((histogram.Configuration.Id, "Delay 1-2", 20L, 1000), (read.Id, read.Name, read.BinWidth.Value, read.NCounts.Value));
        Assert.Same(Input(1), read.SingleChannelGroup.Channels.Items[0].Channel);
        Assert.Same(Input(2), read.SingleChannelGroup.Channels.Items[1].Channel);
        // Serializing the read configuration gives identical text, which closes the round trip.
        Assert.Equal(text, serializer.Serialize(read));

        // Every measurement and processor: its configuration reads back unchanged and builds it again.
        var types = typeof(CounterMeasurement).Assembly.GetTypes()
            .Where(type => !type.IsAbstract && typeof(IMeasurementOrProcessor).IsAssignableFrom(type)).ToList();
        // 25 concrete types in the measurements assembly implement IMeasurementOrProcessor, and
        // adding or removing one changes this count.
        Assert.Equal(25, types.Count);
        foreach (var type in types)
        {
            var created = MeasurementFactory.Create<IMeasurementOrProcessor>(type);
            // Measurements and processors expose their configurations through different
            // interfaces. The configuration is therefore taken by kind and read back as
            // Configuration or ProcessorConfiguration to match.
            ConfigurationBase configuration = created is IMeasurement measurement ? measurement.Configuration : ((IProcessor)created).Configuration;
            var json = serializer.Serialize(configuration);
            ConfigurationBase readBack = configuration is Configuration
                ? serializer.Deserialize<Configuration>(json, out _)
                : serializer.Deserialize<ProcessorConfiguration>(json, out _);

            Assert.Equal(json, serializer.Serialize(readBack));
            // Building from the read-back configuration must produce the original's concrete type.
            Assert.IsType(type, MeasurementFactory.CreateMeasurementOrProcessor<IMeasurementOrProcessor>(readBack));
        }
    }

    [Fact]
    public void OldV1ConfigurationTextsAreMigrated()
    {
        var serializer = new ConfigurationSerializer(_pool.AvailableChannels);
        // Builds a version 1 channel entry for the given input number and label.
        static string Channel(int number, string label) =>
            $$"""{"Channel": "id-p-0{{number}}", "ChannelLabel": "{{label}}", "IsRequired": true, "IsEnabled": true}""";
        var correlation = $$$"""
            {"Category": "Correlation", "Name": "Old correlation", "Id": "m_v1_correlation", "HidePeakAtT0": true,
             "BinWidth": {"Value": 10, "MinValue": 1, "MaxValue": 1000000000000000000, "Unit": 1, "ExpectedUnitFactor": 7},
             "Channels": {"List": [{{{Channel(1, "Reference Channel")}}}, {{{Channel(2, "Click Channel")}}}]}}
            """;
        // Version 1 kept the click channel of a logarithmic histogram before its start channel.
        var histogramLogBins = $$$"""
            {"Category": "HistogramLogBins", "Name": "Old log histogram", "Id": "m_v1_log",
             "Channels": {"List": [{{{Channel(2, "Click Channel")}}}, {{{Channel(1, "Start Channel")}}}]}}
            """;
        var coincidences = $$$"""
            {"Category": "Coincidences", "Name": "Old coincidences", "Id": "p_v1_coincidences",
             "Window": {"Value": 500, "MinValue": 1, "Unit": 1, "ExpectedUnitFactor": 6},
             "Channels": {"List": []},
             "SublistsAsData": [{"Name": "A and B", "Channels": [{{{Channel(1, "1: Channel")}}}, {{{Channel(2, "2: Channel")}}}]},
                                {"Name": "C and D", "Channels": [{{{Channel(3, "1: Channel")}}}, {{{Channel(4, "2: Channel")}}}]}]}
            """;

        var readCorrelation = Assert.IsType<CorrelationMeasurement.CorrelationConfiguration>(serializer.Deserialize<Configuration>(correlation, out var correlationChanged));
        var readLog = Assert.IsType<HistogramLogBinsMeasurement.HistogramLogBinsConfiguration>(serializer.Deserialize<Configuration>(histogramLogBins, out var logChanged));
        var readCoincidences = Assert.IsType<CoincidencesProcessor.CoincidencesConfiguration>(serializer.Deserialize<ProcessorConfiguration>(coincidences, out var coincidencesChanged));

        // All three old texts report true through their out flag.
        Assert.Equal([true, true, true], [correlationChanged, logChanged, coincidencesChanged]);
        Assert.Equal(("Old correlation", 10L, true), (readCorrelation.Name, readCorrelation.BinWidth.Value, readCorrelation.SingleChannelGroup.HidePeakAtT0));
        Assert.Equal(["id-p-01", "id-p-02"], readCorrelation.SingleChannelGroup.Channels.Items.Select(channel => channel.Channel!.Id));
        // The log histogram's channels come back as input 1 then input 2, the reverse of their
        // version 1 order.
        Assert.Equal(["id-p-01", "id-p-02"], readLog.SingleChannelGroup.Channels.Items.Select(channel => channel.Channel!.Id));
        // The two version 1 sublists of the coincidences become two channel groups that keep their
        // names.
        Assert.Equal(["A and B", "C and D"], readCoincidences.ChannelGroups.Items.Select(group => group.Name));
        Assert.Equal(["id-p-03", "id-p-04"], readCoincidences.ChannelGroups.Items[1].Channels.Items.Select(channel => channel.Channel!.Id));
        Assert.Equal(500, readCoincidences.Window.Value);
    }

    [Fact]
    public void BadConfigurationFilesGiveDeserializationErrors()
    {
        var serializer = new ConfigurationSerializer(_pool.AvailableChannels);
        var directory = Directory.CreateTempSubdirectory().FullName;
        var counter = MeasurementFactory.Create<CounterMeasurement>();
        counter.Configuration.SingleChannelGroup.AddChannel(Input(1));
        var text = serializer.Serialize(counter.Configuration);
        // Writes the text to a new file with a unique .mcfg name and returns a deferred read, so
        // each Throws call runs the read itself.
        Func<object> Read(string fileText)
        {
            var path = Path.Combine(directory, $"{Guid.NewGuid()}.mcfg");
            File.WriteAllText(path, fileText);
            return () => ConfigurationBase.DeserializeFromFile<Configuration>(path, serializer, out _);
        }

        // Half the text is cut-off JSON, and ThrowsAny also accepts a subclass of JsonException.
        Assert.ThrowsAny<JsonException>(Read(text[..(text.Length / 2)]));
        // The pool has no id-p-09, so the exception names both that id and the counter's default
        // name.
        var missingChannel = Assert.Throws<ChannelNotFoundException>(Read(text.Replace("\"id-p-01\"", "\"id-p-09\"")));
        Assert.Equal(("id-p-09", "Counter time trace"), (missingChannel.ChannelId, missingChannel.MeasurementName));
        // An unknown category is reported by its name, while AntibunchingSimulated gets a separate
        // obsolete-category exception.
        var unknown = Assert.Throws<MeasurementCategoryNotFoundException>(Read(text.Replace("\"Counter\"", "\"Teleporter\"")));
        Assert.Equal("Teleporter", unknown.MeasurementCategory);
        Assert.Throws<ObsoleteMeasurementCategoryException>(Read(text.Replace("\"Counter\"", "\"AntibunchingSimulated\"")));
        counter.Dispose();
        Directory.Delete(directory, true);
    }

    [Fact]
    public void MeasurementStorageSavesAMeasurementIntoAWorkspaceAndLoadsItAgain()
    {
        var workspace = new SiDirectory();
        workspace.SetWorkspace(Directory.CreateTempSubdirectory().FullName);
        var storage = new MeasurementStorage(workspace, _pool, new MeasurementPool(), null!);
        var combiner = MeasurementFactory.Create<CombinerProcessor>();
        combiner.Configuration.Name = "Inputs 1 and 2";
        combiner.Configuration.SingleChannelGroup.AddChannel(Input(1));
        combiner.Configuration.SingleChannelGroup.AddChannel(Input(2));
        var counter = MeasurementFactory.Create<CounterMeasurement>();
        counter.Configuration.SingleChannelGroup.AddChannel(Input(3));
        counter.Configuration.SingleChannelGroup.AddChannel(combiner);
        counter.Configuration.BinWidth.Value = 5_000_000;

        var processorPath = storage.SaveProcessor(combiner.Configuration);
        var measurementPath = storage.SaveMeasurement(counter.Configuration);
        var channels = new ChannelPool(InstrumentsContext.MetaTimeTagger, SourcesPool.Create(InstrumentsContext.MetaTimeTagger.Device), workspace);
        var loaded = new MeasurementStorage(workspace, channels, new MeasurementPool(), null!);
        loaded.Initialize();

        Assert.Equal(Path.Combine(workspace.ProcessorDirectory, "Inputs 1 and 2.mcfg"), processorPath);
        // Files are named after the configuration name: "Inputs 1 and 2.mcfg" for the processor
        // and "Counter time trace.mcfg" for the counter.
        Assert.Equal(Path.Combine(workspace.MeasurementDirectory, "Counter time trace.mcfg"), measurementPath);
        // A new channel pool and storage over the same workspace stand for a fresh start. After
        // Initialize, the processor appears as a channel in the new channel pool.
        var processor = Assert.IsType<CombinerProcessor>(Assert.Single(channels.AvailableChannels.List.Items.OfType<IProcessor>()));
        var measurement = Assert.IsType<CounterMeasurement>(Assert.Single(loaded.MeasurementPool.List.Items));
        Assert.Equal((counter.Configuration.Id, 5_000_000L), (measurement.Configuration.Id, measurement.Configuration.BinWidth.Value));
        Assert.Equal(["id-p-01", "id-p-02"], processor.Configuration.SingleChannelGroup.Channels.Items.Select(channel => channel.Channel!.Id));
        Assert.Same(channels.AvailableChannels.Get("id-p-03"), measurement.Configuration.SingleChannelGroup.Channels.Items[0].Channel);
        // The loaded counter's second channel is that loaded processor object, so the reference is
        // rebuilt on load.
        Assert.Same(processor, measurement.Configuration.SingleChannelGroup.Channels.Items[1].Channel);
        Assert.False(loaded.HasBreakingChanges);
        loaded.MeasurementPool.Dispose();
        channels.Dispose();
        Directory.Delete(workspace.WorkspaceDirectory, true);
    }
}

/// <summary>
/// MainViewTests joins this collection, so it too runs without parallel tests and uses the device
/// this class selects.
/// </summary>
[CollectionDefinition(nameof(MeasurementsTests), DisableParallelization = true)]
public class MeasurementsTestsCollection;
