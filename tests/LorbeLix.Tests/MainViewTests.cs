/*
 * Drives the main view's view models against a profile made fresh for each test. The constructor
 * creates the profile, adds simulation channels to its channel pool, and registers its channel
 * pool, measurement pool and measurement storage as Splat constants. Dispose unregisters the
 * current registration of each of those three types. Tests build view models, several of them
 * through OnMainThread, and act through commands or the storage. They then check the pools, files,
 * device settings or telemetry records left behind. NewProfile, Get, OnMainThread, Messaging and
 * NewFolder come from the static import of ProgramTests.
 */
using System.IO.Abstractions;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using LorbeLix.ChannelViews;
using LorbeLix.Foundation.Telemetry;
using LorbeLix.Instruments;
using LorbeLix.Instruments.Flavors;
using LorbeLix.Measurements;
using LorbeLix.Measurements.Base;
using LorbeLix.Measurements.Base.Fitting;
using LorbeLix.MeasurementViews;
using LorbeLix.Primitives;
using LorbeLix.Primitives.Clipboard;
using LorbeLix.Utilities.ProfileManagement;
using LorbeLix.Utilities.ProfileManagement.Legacy;
using Splat;
using static LorbeLix.Tests.ProgramTests;

namespace LorbeLix.Tests;

/// <summary>
/// The main view's measurements, processors, workspace, fitting and export, through its view models
/// on the virtual device. Each test gets the virtual device's workspace in a new folder, loaded as the
/// landing page and AppBootstrapper load it; its pools stand in the locator where the active profile's
/// would (the profile holder takes one profile per process, and ProgramTests activates it).
/// </summary>
[Collection(nameof(MeasurementsTests))]
public sealed class MainViewTests : IDisposable
{
    private readonly IProfile _profile;

    static MainViewTests()
    {
        // The discarded read of Messaging makes sure ProgramTests' static members are initialized
        // before any test in this class.
        _ = Messaging;
        // MeasurementsTests registers its pool once; registered before, it is never the one a test takes off.
        RuntimeHelpers.RunClassConstructor(typeof(MeasurementsTests).TypeHandle);
    }

    public MainViewTests()
    {
        (_, _profile) = NewProfile();
        _profile.ChannelPool.AddSimulationChannels();
        // Splat resolves the most recent registration, so this profile's pool, rather than the one
        // MeasurementsTests registered earlier, is what Locator.Current returns during the test.
        Locator.CurrentMutable.RegisterConstant(_profile.ChannelPool);
        Locator.CurrentMutable.RegisterConstant(_profile.MeasurementPool);
        Locator.CurrentMutable.RegisterConstant(_profile.MeasurementStorage);
    }

    public void Dispose()
    {
        // UnregisterCurrent removes only the newest registration of each type, which makes the
        // earlier MeasurementsTests registrations current again.
        Locator.CurrentMutable.UnregisterCurrent(typeof(MeasurementStorage));
        Locator.CurrentMutable.UnregisterCurrent(typeof(MeasurementPool));
        Locator.CurrentMutable.UnregisterCurrent(typeof(ChannelPool));
    }

    /// <summary>
    /// Physical input ids are "id-p-0" followed by the number, so this form works only for
    /// single-digit inputs. For example, Input(3) looks up "id-p-03".
    /// </summary>
    private IChannel Input(int number) => _profile.ChannelPool.AvailableChannels.Get($"id-p-0{number}");

    [Fact]
    public void TheCreatorAddsTheConfiguredMeasurementToThePoolOnceItsChannelsAreSet()
    {
        // MeasurementCategoryViewModel (add command on a WPF Window) does not load: its panel and its Add's storage call.
        var template = Locator.Current.GetServices<IMeasurement>().OfType<CountrateMeasurement>().Single();
        // The panel gets a fresh instance of the template's configuration type, made by its
        // parameterless constructor, so the registered template stays untouched.
        using var panel = OnMainThread(() => new MeasurementConfigurationViewModel(
            (Configuration)Activator.CreateInstance(template.Configuration.GetType())!));
        // The panel shows the duration a finite run needs, and the ∞ of a free-running one.
        Assert.Contains(nameof(Configuration.StartForDuration), panel.HiddenProperties);
        panel.Configuration.RunMode = RunMode.Once;
        Assert.Contains(nameof(Configuration.InfiniteStartForDuration), panel.HiddenProperties);
        Assert.DoesNotContain(nameof(Configuration.StartForDuration), panel.HiddenProperties);
        // The single channel group starts with no channel chosen and is invalid until
        // SelectedChannelToAdd puts input 2 into it.
        Assert.False(panel.AreChannelGroupsValid);
        panel.ChannelGroups.Single().SelectedChannelToAdd = Input(2);
        Assert.True(panel.AreChannelGroupsValid);

        // Get resolves the storage registered in the constructor, so the add lands in this
        // profile's measurement pool.
        var added = Get<MeasurementStorage>().AddFromConfiguration(panel.Configuration);

        Assert.Same(added, Assert.Single(_profile.MeasurementPool.List.Items));
        Assert.IsType<CountrateMeasurement>(added);
        Assert.Same(Input(2), added.Configuration.SingleChannelGroup.Channels.Items.Single().Channel);
        // The storage reports the add through the program's telemetry to the device library, as a JSON record.
        var record = JsonDocument.Parse(ElriVik.TimeTagger.TT.FrontendData[^1].Json).RootElement;
        Assert.Equal(("MeasurementAdded", added.Description.ApiName),
            (record.GetProperty("EventType").GetString(), record.GetProperty("Event").GetProperty("BackendMeasurementType").GetString()));
    }

    [Fact]
    public void EachProcessorKindIsAddedUnderAUniqueNameAndSelectedWithItsConfigurationView()
    {
        var processors = OnMainThread(() => new ProcessorPoolViewModel());
        Type[] kinds = [typeof(CoincidencesProcessor), typeof(DelayedChannelProcessor), typeof(GatedChannelProcessor),
            typeof(CombinerProcessor), typeof(CombinationsProcessor), typeof(WeightedAverageProcessor)];
        // views runs parallel to kinds: the first four kinds share the generic configuration view
        // model, and the last two have their own.
        Type[] views = [typeof(ProcessorConfigurationViewModel), typeof(ProcessorConfigurationViewModel), typeof(ProcessorConfigurationViewModel),
            typeof(ProcessorConfigurationViewModel), typeof(CombinationsProcessorConfigurationViewModel), typeof(WeightedAverageProcessorConfigurationViewModel)];

        foreach (var (kind, view) in kinds.Zip(views))
        {
            // Execute returns an observable that does nothing until it is subscribed, so the
            // Subscribe call is what actually adds the processor.
            OnMainThread(() => processors.AddProcessorCommand.Execute(kind).Subscribe());
            // Each add selects the processor just created, so the selection always matches the
            // current kind.
            Assert.IsType(kind, processors.SelectedProcessor.Processor);
            Assert.IsType(view, processors.ConfigurationViewModel);
        }
        // A second combiner repeats a kind already added, and the unique-name check below depends
        // on that repeat.
        OnMainThread(() => processors.AddProcessorCommand.Execute(typeof(CombinerProcessor)).Subscribe());

        Assert.Equal(kinds.Append(typeof(CombinerProcessor)), processors.ProcessorGroupViewModels.Select(processor => processor.Processor.GetType()));
        // Six kinds plus the repeated combiner make seven processors, and each one is also listed
        // as a channel in the pool.
        Assert.Equal(7, _profile.ChannelPool.AvailableChannels.List.Items.OfType<IProcessor>().Count());
        // Seven distinct names for seven processors shows that the second combiner was given a
        // different name from the first.
        Assert.Equal(7, processors.ProcessorGroupViewModels.Select(processor => processor.Processor.Configuration.Name).Distinct().Count());
    }

    [Fact]
    public void AMeasurementSavedWithTheWorkspaceIsLoadedAgainWithItsSettings()
    {
        // LegacyProfile.Save fails on its WPF docking layout (DockingHelperService): its SaveCore's calls, then MainViewModel.Initialize's load.
        var storage = _profile.MeasurementStorage;
        var counter = storage.AddFromTemplate(Locator.Current.GetServices<IMeasurement>().OfType<CounterMeasurement>().Single());
        var configuration = (CounterMeasurement.CounterConfiguration)counter.Configuration;
        configuration.SingleChannelGroup.AddChannel(Input(3));
        configuration.BinWidth.Value = 5_000_000;
        ((PhysicalChannel)Input(3)).TriggerLevel.Value = 0.25;
        storage.SaveMeasurement(configuration);
        _profile.ChannelPool.SerializeChannelPool();

        // A freshly loaded profile is used instead of _profile, so the asserts see the saved
        // state. Initialize is what fills its measurement pool.
        var loaded = Get<IProfilesManager>().AddOrGetLocalProfile(new VirtualProfileTagger()).LoadFullProfile(new VirtualDeviceFlavor());
        loaded.MeasurementStorage.Initialize();

        var measurement = Assert.IsType<CounterMeasurement>(Assert.Single(loaded.MeasurementPool.List.Items));
        Assert.Equal((configuration.Id, configuration.Name, 5_000_000L), (measurement.Configuration.Id, measurement.Configuration.Name, measurement.Configuration.BinWidth.Value));
        var channel = Assert.IsType<PhysicalChannel>(measurement.Configuration.SingleChannelGroup.Channels.Items.Single().Channel);
        // The loaded channel is the loaded pool's own input 3 object, and it carries the 0.25
        // trigger level set before saving.
        Assert.Same(loaded.ChannelPool.AvailableChannels.Get("id-p-03"), channel);
        Assert.Equal(0.25, channel.TriggerLevel.Value);
    }

    /// <summary>The workspace's own save, up to its last steps: the docking layout (WPF, which does not load here) and the LEDs.</summary>
    private sealed class WorkspaceWithoutLayout(string path, SiDirectory files)
        : LegacyProfile(path, "", new VirtualDeviceFlavor(), files, Get<ITelemetryService>(), new FileSystem())
    {
        /// <summary>
        /// Swallowing the TypeInitializationException from the docking layout lets the test's Save
        /// calls return true, as the test asserts.
        /// </summary>
        protected override void SaveCore()
        {
            try { base.SaveCore(); }
            catch (TypeInitializationException) { } // DockingHelperService.Instance
        }
    }

    [Fact]
    public void AWorkspaceSavedTwiceIsLoadedWithTheSecondSave()
    {
        // The workspace object reuses this profile's folder, so the later load through the
        // profiles manager reads what this workspace saved.
        var path = ((LegacyProfile)_profile).Path;
        var files = new SiDirectory();
        files.SetWorkspace(path);
        var workspace = new WorkspaceWithoutLayout(path, files);
        var template = Locator.Current.GetServices<IMeasurement>().OfType<CounterMeasurement>().Single();
        workspace.MeasurementStorage.AddFromTemplate(template);
        // Two counters are saved, so the load has to pick out the edited one by Id. Only the
        // second counter's configuration is kept for editing.
        var counter = (CounterMeasurement.CounterConfiguration)workspace.MeasurementStorage.AddFromTemplate(template).Configuration;
        Assert.True(workspace.Save());

        // Changing the bin width between the two saves checks that the load sees the second save
        // rather than the first.
        counter.BinWidth.Value = 5_000_000;
        Assert.True(workspace.Save());

        var loaded = Get<IProfilesManager>().AddOrGetLocalProfile(new VirtualProfileTagger()).LoadFullProfile(new VirtualDeviceFlavor());
        loaded.MeasurementStorage.Initialize();
        var measurements = loaded.MeasurementPool.List.Items.Cast<CounterMeasurement>().ToArray();
        Assert.Equal(2, measurements.Length);
        Assert.Equal(5_000_000, measurements.Single(measurement => measurement.Configuration.Id == counter.Id).Configuration.BinWidth.Value);
    }

    [Fact]
    public void AWorkspaceResetFromItsDeviceCardIsErasedWithItsFiles()
    {
        // This test makes its own second profile together with its preview and leaves _profile
        // untouched.
        var (preview, profile) = NewProfile();
        var path = ((LegacyProfile)profile).Path;
        // Serializing the channel pool writes at least one file, so the erase below has something
        // to remove.
        profile.ChannelPool.SerializeChannelPool();
        Assert.NotEmpty(Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories));

        // Erasing through the preview removes the whole folder, not just the files inside it.
        preview.Erase();

        Assert.False(Directory.Exists(path));
    }

    [Fact]
    public void AChannelRowOpensItsInputsEditorAndAChangedDelayReachesTheDevice()
    {
        var counter = MeasurementFactory.Create<CounterMeasurement>();
        counter.Configuration.SingleChannelGroup.AddChannel(Input(3));
        // The row view model wraps the group's only channel, which is input 3.
        using var row = OnMainThread(() => new ChannelMiniViewModel(counter.Configuration.SingleChannelGroup.Channels.Items.Single()));

        // Executing the edit command fills EditChannelViewModel, which the next line relies on.
        OnMainThread(() => row.EditChannelCommand.Execute().Subscribe());
        row.EditChannelViewModel.PhysicalChannel.DelayP.Value = 1_234;

        // InstrumentsContext.MetaTimeTagger holds the virtual device that the MeasurementsTests
        // static constructor selected. Reading input 3's delay there shows that the edit reached
        // the device and not only the view model.
        Assert.Equal(1_234, InstrumentsContext.MetaTimeTagger.Device.getInputDelay(3));
        counter.Dispose();
    }

    [Fact]
    public void AnOptionalChannelIsRemovedFromItsGroupByItsRow()
    {
        var configuration = MeasurementFactory.Create<CountrateMeasurement>().Configuration;
        configuration.SingleChannelGroup.AddChannel(Input(1));
        configuration.SingleChannelGroup.AddChannel(Input(2));
        using var panel = OnMainThread(() => new MeasurementConfigurationViewModel(configuration));
        var group = panel.ChannelGroups.Single();

        // RemoveChannelCommand is given the MeasurementChannel of the row at index 1, which is the
        // row for input 2.
        OnMainThread(() => group.RemoveChannelCommand.Execute(group.Channels[1].MeasurementChannel).Subscribe());

        Assert.Equal([Input(1)], configuration.SingleChannelGroup.Channels.Items.Select(channel => channel.Channel));
    }

    [Fact]
    public void TheFittingViewSelectsAModelAndShowsTheFittedValues()
    {
        var group = MeasurementFactory.Create<HistogramMeasurement>().Configuration.SingleChannelGroup;
        var models = Get<FittingModels>();
        var fits = new Subject<MeasurementFit?>();
        // The view model is fed through the fits subject; x is in seconds and y in counts, as the
        // units passed here state.
        using var fitting = new FittingViewModel(group, models.All, fits, UnitOfMeasure.Seconds, Observable.Return(UnitOfMeasure.Counts), Get<IClipboardService>());
        // x holds 100 points 1 ns apart, from 0 to 99 ns. y is a Gaussian of amplitude 50, mean 40
        // ns and standard deviation 5 ns on a background of 2, which are exactly the values
        // expected back below.
        var x = Enumerable.Range(0, 100).Select(i => i * 1e-9).ToArray();
        var y = x.Select(t => 50 * Math.Exp(-Math.Pow(t - 40e-9, 2) / (2 * 5e-9 * 5e-9)) + 2).ToArray();

        // Selecting the model writes its id into the group's fitting configuration, and the assert
        // below checks that id.
        fitting.SelectModel.Execute(models.Find("gauss")!).Subscribe();
        // Pushing the tracker's result into the subject is what the view model displays. The data
        // has no noise, so R² rounds to 1.0000.
        fits.OnNext(new FittingTracker(models, TimeProvider.System).Fit(group, new DenseFitData<double>(x, y)));

        Assert.Equal("gauss", group.Fitting?.ModelId);
        Assert.True(fitting.Converged);
        Assert.Equal("R² = 1.0000", fitting.GoodnessOfFit);
        Assert.Equal(["amplitude", "mean", "standardDeviation", "background"], fitting.Parameters.Select(parameter => parameter.Id));
        // Each fitted value must lie within a relative 1e-6 of the value the curve was built with.
        Assert.Equal([50, 40e-9, 5e-9, 2], fitting.Parameters.Select(parameter => parameter.FittedValue), (a, b) => Math.Abs(a - b) <= 1e-6 * Math.Abs(a));
    }

    [Fact]
    public void ExportWritesTheMeasurementsDataToTheFile()
    {
        var counter = MeasurementFactory.Create<CounterMeasurement>();
        counter.Configuration.SingleChannelGroup.AddChannel(Input(1));
        counter.Configuration.BinWidth.Value = 1_000_000_000;
        // A bin width of 1,000,000,000 ps is 1 ms, so 10 bins cover the 10 ms run passed to
        // Measure.
        counter.Configuration.NCounts.Value = 10;
        // UpdateCurrentData hands the frame over on the WPF dispatcher: a run's frame is put in its place.
        typeof(CounterMeasurement).BaseType!.GetField("_currentData", BindingFlags.Instance | BindingFlags.NonPublic)!
            .SetValue(counter, new DataFrame { MeasurementData = MeasurementsTests.Measure(counter, 10_000_000_000) });
        // The view model's export then works from the frame set by reflection above, with no run
        // on the dispatcher.
        using var view = new MeasurementViewModel(counter, Get<ITelemetryService>());
        var file = Path.Combine(NewFolder(), "counter.txt");

        view.ExportMainData(file);

        // After blank lines are dropped, 11 lines remain: one header and one row per bin. The
        // third line is the second bin, so it starts with that bin's time of 1000000000.
        var lines = File.ReadAllLines(file).Where(line => line.Length > 0).ToArray();
        Assert.Equal(11, lines.Length);
        Assert.StartsWith("1000000000\t", lines[2]);
        counter.Dispose();
    }
}
