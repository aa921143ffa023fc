using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using ElriVik.TimeTagger;
using LorbeLix.Device;
using LorbeLix.Foundation;
using LorbeLix.Instruments;
using LorbeLix.Instruments.Flavors;
using LorbeLix.Measurements.Base;
using LorbeLix.Measurements.Base.Channels;
using LorbeLix.Primitives;
using LorbeLix.Utilities;
using LorbeLix.Utilities.ProfileManagement;
using LorbeLix.Utilities.ProfileManagement.Legacy;
using LorbeLix.Widgets.Charting;
using Splat;
using static LorbeLix.Tests.ProgramTests;
using AccessMode = ElriVik.TimeTagger.AccessMode;
using ChannelEdge = LorbeLix.Measurements.Base.ChannelEdge;

namespace LorbeLix.Tests;

/// <summary>
/// The device settings of the main view (software clock, server mode, inputs grid) and the
/// application settings, through the program's view models and storage on the stand-in device.
/// </summary>
[Collection(nameof(MeasurementsTests))]
public class DeviceTests
{
    static DeviceTests() => _ = Messaging;

    /// <summary>
    /// The per-user settings folder (ApplicationData, read from XDG_CONFIG_HOME here) points at a
    /// temporary folder before any test runs, so that ApplicationSettings, which takes its file
    /// path from SiDirectory once, writes there and not into the user's own settings.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryUserSettingsFolder() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("lorbelix-config-").FullName);

    /// <summary>The files of the profile's workspace folder, as its SaveCore and Load name them.</summary>
    private static SiDirectory FilesOf(IProfile profile)
    {
        var files = new SiDirectory();
        files.SetWorkspace(((LegacyProfile)profile).Path);
        return files;
    }

    /// <summary>Builds a view model that takes the channel pool from the locator, as the active profile's pool.</summary>
    private static T WithChannelPool<T>(ChannelPool pool, Func<T> create)
    {
        Locator.CurrentMutable.RegisterConstant(pool);
        try { return create(); }
        finally { Locator.CurrentMutable.UnregisterCurrent(typeof(ChannelPool)); }
    }

    [Fact]
    public void TheSoftwareClockIsSwitchedOnAndOffOnTheDeviceAndItsSettingsAreKeptInTheWorkspace()
    {
        var (preview, profile) = NewProfile();
        var clock = WithChannelPool(profile.ChannelPool, () => new SoftwareClockViewModel(profile));
        clock.ReferenceFrequency = 800e3;
        clock.AveragingPeriods = 100;
        clock.SynchronizationOffset = 250;
        clock.SynchronizationChannel.Channel = profile.ChannelPool.AvailableChannels.Get("id-p-02");
        Assert.True(clock.ValidationContext.IsValid);

        // The switch runs the commands while IsClockOn still holds the state from before the press.
        clock.SwitchSoftwareClockOnCommand.Execute().Wait();
        Assert.True(InstrumentsContext.MetaTimeTagger.Device.getReferenceClockState().enabled);
        Assert.True(clock.IsClockOn && profile.SoftwareClockConfig.IsClockOn);
        Assert.True(clock.PhysicalChannel!.ReferenceClockSourceP);
        WaitFor(() => clock.SoftwareClockStatus == SoftwareClockStatus.Locked);

        clock.SwitchSoftwareClockOffCommand.Execute().Wait();
        Assert.False(InstrumentsContext.MetaTimeTagger.Device.getReferenceClockState().enabled);
        Assert.False(clock.IsClockOn);
        Assert.False(clock.PhysicalChannel.ReferenceClockSourceP);

        // Profile.Save ends with the docking layout (WPF), so the clock file is written as its SaveCore writes it.
        WorkspaceHelperService.Serialize(FilesOf(profile).SoftwareClockFilePath, profile.SoftwareClockConfig);
        Assert.Equal(new SoftwareClockStorage
        {
            InputFrequency = 800e3, AveragingPeriods = 100, SynchronizationOffset = 250, IsClockOn = false,
            SelectedChannelId = "id-p-01", SelectedSynchronizationChannel = "id-p-02",
        }, preview.LoadFullProfile(new VirtualDeviceFlavor()).SoftwareClockConfig);
    }

    [Fact]
    public void TheSoftwareClockAcceptsOnlyAnInRangeDividedFrequencyAndDistinctUndividedSyncInput()
    {
        var (_, profile) = NewProfile();
        var clock = WithChannelPool(profile.ChannelPool, () => new SoftwareClockViewModel(profile));
        var clockInput = (PhysicalChannel)clock.ClockChannel.Channel!;
        var syncInput = (PhysicalChannel)profile.ChannelPool.AvailableChannels.Get("id-p-02");

        clock.ReferenceFrequency = 100e6;
        Assert.False(clock.ValidationContext.IsValid);
        clockInput.EventDividerP = 4; // 25 MHz reach the clock
        Assert.True(clock.ValidationContext.IsValid);

        clock.AveragingPeriods = 2;
        Assert.False(clock.ValidationContext.IsValid);
        clock.AveragingPeriods = 10_000;
        Assert.True(clock.ValidationContext.IsValid);

        clock.SynchronizationChannel.ChannelEdge = ChannelEdge.Falling;
        clock.SynchronizationChannel.Channel = clockInput;
        Assert.False(clock.ValidationContext.IsValid);
        clock.SynchronizationChannel.Channel = syncInput;
        Assert.True(clock.ValidationContext.IsValid);
        syncInput.EventDividerN = 2;
        Assert.False(clock.ValidationContext.IsValid);
    }

    [Fact]
    public void ASoftwareClockThatFailsToSwitchOnIsReportedAndLeftOff()
    {
        var (_, profile) = NewProfile();
        var clock = WithChannelPool(profile.ChannelPool, () => new SoftwareClockViewModel(profile));
        clock.AveragingPeriods = null;
        var clockInput = (ChannelBase)profile.ChannelPool.AvailableChannels.Get("id-p-01");
        clock.ClockChannel.Channel = clockInput;

        Assert.ThrowsAny<Exception>(() => clock.SwitchSoftwareClockOnCommand.Execute().Wait());

        WaitFor(() => Messaging.Shown.Contains("Could not enable reference software clock."));
        Assert.False(clock.IsClockOn);
        Assert.False(clockInput.IsChannelInUse);
        Assert.False(InstrumentsContext.MetaTimeTagger.Device.getReferenceClockState().enabled);
    }

    [Fact]
    public void ServerSettingsAreKeptInTheWorkspaceAndStartAndStopTheServerOnLocalhost()
    {
        // ServerConfigurationViewModel builds a WPF ListCollectionView and calls Application.Current's dispatcher,
        // which do not load here: the settings it keeps in the profile, and the device calls of its commands.
        var (preview, profile) = NewProfile();
        profile.ServerConfiguration = new ServerConfigurationStorage
        {
            IsServerOn = true, AccessMode = AccessMode.Listen, CanConfigure = true, Port = 41301, ChannelRefs = [new ChannelRef("id-p-02", true)],
        };
        // Profile.Save ends with the docking layout (WPF), so the server file is written as its SaveCore writes it.
        WorkspaceHelperService.Serialize(FilesOf(profile).ServerConfigurationFilePath, profile.ServerConfiguration);
        var kept = preview.LoadFullProfile(new VirtualDeviceFlavor()).ServerConfiguration;
        Assert.Equal((true, AccessMode.Listen, true, 41301u), (kept.IsServerOn, kept.AccessMode, kept.CanConfigure, kept.Port));
        Assert.Equal([new ChannelRef("id-p-02", true)], kept.ChannelRefs);

        var metaTimeTagger = InstrumentsTests.LocalDevice();
        metaTimeTagger.StartServer(kept.AccessMode, [-2], kept.Port);
        Assert.Equal(AccessMode.Listen, metaTimeTagger.ServerAccessMode);
        Assert.Contains("127.0.0.1:41301", metaTimeTagger.ScanNetworkDevices());

        metaTimeTagger.StopServer();
        Assert.Null(metaTimeTagger.ServerAccessMode);
        Assert.DoesNotContain("127.0.0.1:41301", metaTimeTagger.ScanNetworkDevices());
    }

    [Fact]
    public void ApplicationSettingsAreSavedToTheUserSettingsFileAndLoadedFromIt()
    {
        var settings = ApplicationSettings.Instance;
        var (exportPath, palette) = (settings.ExportPath, settings.ChartSettings.HeatmapPalette);
        var newExportPath = NewFolder();
        settings.ExportPath = newExportPath;
        settings.ChartSettings.HeatmapPalette = HeatmapPaletteType.viridis;
        settings.Servers.Add(new ApplicationSettings.SavedNetworkServer("localhost:41302"));
        try
        {
            settings.Save();
        }
        finally
        {
            (settings.ExportPath, settings.ChartSettings.HeatmapPalette) = (exportPath, palette);
            settings.Servers.RemoveAt(settings.Servers.Count - 1);
        }

        // The file Instance loads once per run, read as Instance reads it.
        var path = Get<SiDirectory>().ApplicationSettingsPath;
        Assert.StartsWith(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, path);
        var loaded = Serializer.Deserialize<ApplicationSettings>(path);
        Assert.Equal((newExportPath, HeatmapPaletteType.viridis), (loaded.ExportPath, loaded.ChartSettings.HeatmapPalette));
        Assert.Equal(["localhost:41302"], loaded.Servers.Select(server => server.Address));
    }

    [Fact]
    public void InputSettingsChangedInTheInputsGridReachTheDevice()
    {
        var metaTimeTagger = InstrumentsTests.LocalDevice();
        var pool = new ChannelPool(metaTimeTagger, SourcesPool.Create(metaTimeTagger.Device), new SiDirectory());
        var input = WithChannelPool(pool, () => new DeviceInputsGridViewModel()).ChannelViewModels[1];
        var device = (TimeTagger)metaTimeTagger.Device;

        input.TriggerLevel.Value = -0.25;
        input.IsTriggerP = true;
        input.IsFilteredN = true;
        input.ChangeImpedanceCommand.Execute("HI").Wait();

        Assert.Equal(-0.25, device.getTriggerLevel(2));
        Assert.Equal([2], device.getConditionalFilterTrigger());
        Assert.Equal([-2], device.getConditionalFilterFiltered());
        // Only the X model switches its input impedance; for the other models the program keeps the setting.
        Assert.True(device.getInputImpedanceHighUniversal(2));
    }
}
