/*
 * Tests pieces that sit beneath the measurements without running any of them. These are the table
 * exporter and its default file name, each fitting model's recovery of known parameters from exact
 * curves, the channel pool built on the licensed simulated device from InstrumentsTests, and the
 * dirt tracker's handling of a parameter that has been replaced.
 */
using LorbeLix.Foundation;
using LorbeLix.Instruments;
using LorbeLix.Instruments.Flavors;
using LorbeLix.Measurements;
using LorbeLix.Measurements.Base;
using LorbeLix.Measurements.Base.Channels;
using LorbeLix.Measurements.Base.Fitting;
using LorbeLix.Measurements.Base.Fitting.Implementations;
using LorbeLix.Primitives;

namespace LorbeLix.Tests;

public class MeasurementsBaseTests
{
    [Fact]
    public void TheExporterWritesATableFileWhoseLinesHoldTheDataGiven()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        // The default name turns the space into an underscore and appends the time as
        // yyyy-MM-dd_HHmmss, giving the name checked below.
        var fileName = Exporter.CreateDefaultExportFilename("Time Trace", new DateTimeOffset(2025, 1, 2, 3, 4, 5, TimeSpan.Zero));
        var path = Path.Combine(directory, fileName);

        using (var writer = new InvariantStreamWriter(path))
        {
            // Each column is an array of the same length as the others, and a column may carry a
            // format string. Here F2 prints 0.5 as 0.50. Headers are quoted and fields are
            // tab-separated.
            Exporter.ExportTable(writer, ["time (ps)", "counts", "rate (Hz)"],
                new long[] { 0, 1000, 2000 }, new[] { 5, 7, 9 }, (new[] { 0.5, 1.25, 2.0 }, "F2"));
        }

        Assert.Equal("Time_Trace_2025-01-02_030405.txt", fileName);
        Assert.Equal(["\"time (ps)\"\t\"counts\"\t\"rate (Hz)\"", "0\t5\t0.50", "1000\t7\t1.25", "2000\t9\t2.00"],
            File.ReadAllLines(path));
        Directory.Delete(directory, true);
    }

    [Fact]
    public void EachFittingModelRecoversTheParametersOfACurveMadeFromKnownValues()
    {
        var tracker = new FittingTracker(new FittingModels([new LinearFittingModel(), new ExponentialFittingModel(),
            new GaussianFittingModel(), new AntibunchingFittingModel()]), TimeProvider.System);
        (string Model, double From, double To, Func<double, double> Curve, (string Id, double Value)[] Parameters)[] cases =
        [
            ("linear", 0, 10, t => 3 * t + 2, [("slope", 3), ("background", 2)]),
            ("exponential", 0, 50, t => 100 * Math.Exp(-t / 5) + 10, [("amplitude", 100), ("timeConstant", 5), ("background", 10)]),
            ("gauss", 0, 40, t => 50 * Math.Exp(-(t - 20) * (t - 20) / (2 * 3 * 3)) + 5,
                [("amplitude", 50), ("mean", 20), ("standardDeviation", 3), ("background", 5)]),
            ("antibunching", -20, 20, t => 10 * (1 + (0.2 - 1) * Math.Exp(-Math.Abs(t - 1) / 2)),
                [("baseline", 10), ("g2Zero", 0.2), ("center", 1), ("timeConstant", 2)]),
        ];

        foreach (var (model, from, to, curve, parameters) in cases)
        {
            // Makes 201 evenly spaced points from "from" to "to" with both ends included; i = 200
            // gives exactly "to".
            var x = Enumerable.Range(0, 201).Select(i => from + (to - from) * i / 200).ToArray();
            // The group's fitting configuration names the model by its id, and the tracker fits
            // the model with that id.
            var group = new MeasurementChannelList { Fitting = new FittingConfiguration { ModelId = model } };

            var fit = tracker.Fit(group, new DenseFitData<double>(x, x.Select(curve).ToArray())).NotNull();

            Assert.True(fit.Result.Converged, model);
            Assert.True(fit.Result.RSquared > 0.9999, model);
            foreach (var (id, value) in parameters)
            {
                // The tolerance is relative, 1e-6 of the expected value; for example, a time
                // constant of 5 may be off by at most 5e-6.
                Assert.Equal(value, fit.Result.Parameters.Single(p => p.Id == id).Value, 1e-6 * Math.Abs(value));
            }
        }
    }

    [Fact]
    public void TheChannelPoolListsTheDeviceInputsAndAddsVirtualChannels()
    {
        var metaTimeTagger = InstrumentsTests.LocalDevice();
        // The pool is built on the simulated device with its eight licensed inputs, so it lists
        // channels 1 to 8 with ids id-p-01 to id-p-08.
        var pool = new ChannelPool(metaTimeTagger, SourcesPool.Create(metaTimeTagger.Device), new SiDirectory());

        Assert.Equal(Enumerable.Range(1, 8), pool.PhysicalChannels.Select(channel => channel.ChannelNumber));
        Assert.Equal(Enumerable.Range(1, 8).Select(n => $"id-p-0{n}"), pool.PhysicalChannels.Select(channel => channel.Id));
        // Before simulation channels are added, the available list holds exactly the physical
        // inputs, in order.
        Assert.Equal(pool.PhysicalChannels, pool.AvailableChannels.List.Items);

        pool.AddSimulationChannels();

        // Skip(8) passes over the eight physical inputs and leaves only what AddSimulationChannels
        // appended.
        var added = pool.AvailableChannels.List.Items.Skip(8).ToList();
        Assert.Equal(["Detector 1", "Detector 2", "Laser", "Detector", "Detector"], added.Select(channel => channel.DisplayName));
        Assert.All(added, channel => Assert.Equal(ChannelType.Virtual, channel.ChannelType));
        pool.Dispose();
    }

    [Fact]
    public void TheDirtTrackerLetsGoOfANumericParameterThatTheConfigurationReplaced()
    {
        var configuration = new CounterMeasurement.CounterConfiguration();
        var tracker = new DirtTracker();
        tracker.Subscribe(configuration);
        var replaced = configuration.StartForDuration;
        // Replacing StartForDuration swaps in a new parameter object. The tracker has to follow
        // the new object and stop reacting to the old one.
        configuration.StartForDuration = new(2_000_000_000_000L, 1L, long.MaxValue);
        // The flag is cleared here, so any later true comes from the value changes below and not
        // from the replacement itself.
        tracker.IsAcquisitionAffected = false;

        replaced.Value = 5;
        Assert.False(tracker.IsAcquisitionAffected);

        configuration.StartForDuration.Value = 5;
        Assert.True(tracker.IsAcquisitionAffected);
        tracker.Unsubscribe();
    }
}
