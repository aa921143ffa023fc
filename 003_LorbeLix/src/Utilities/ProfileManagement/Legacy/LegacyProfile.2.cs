/*
 * Holds a loaded workspace: the selected time tagger device, its channel and measurement pools,
 * and the software clock and server settings, all saved and loaded through SiDirectory file paths.
 * The constructor selects the device on the shared meta tagger and builds the pools. Load then
 * fills that instance from files. Save copies the folder to a temp backup, wipes it, and runs the
 * overridable SaveCore; if that fails, the backup is moved back. For remote devices, loading
 * physical channels asks the user before server channel settings are overwritten.
 */
using System.IO;
using System.Windows;
using LorbeLix.Device;
using LorbeLix.Foundation;
using LorbeLix.Foundation.Telemetry;
using LorbeLix.Instruments;
using LorbeLix.Instruments.Flavors;
using LorbeLix.Measurements.Base;
using LorbeLix.Measurements.Base.ChannelScopes;
using LorbeLix.Measurements.Base.Channels;
using LorbeLix.Primitives;
using LorbeLix.Primitives.Interactions;
using LorbeLix.Science;
using LorbeLix.Utilities.ProfileManagement.Legacy.DataObjects;

namespace LorbeLix.Utilities.ProfileManagement.Legacy;

/// <summary>
///     Represents a workspace.
/// </summary>
public class LegacyProfile : IProfile
{
    /// <summary>
    /// Supplies every file path used by saving and loading; network subclasses repoint its
    /// workspace before saving.
    /// </summary>
    protected readonly SiDirectory SiDirectory;

    public LegacyProfile(string path, string name, IDeviceFlavor deviceFlavor, SiDirectory siDirectory, ITelemetryService telemetry)
    {
        SiDirectory = siDirectory;
        Path = path;
        Name = name;

        // The tagger comes from the shared InstrumentsContext, and selecting the flavor must yield
        // a device, because the source and channel pools are built from it.
        Tagger = InstrumentsContext.MetaTimeTagger;
        Tagger.SelectDevice(deviceFlavor);
        Checker.MustBe(Tagger.Device is not null);
        
        SourcesPool sourcesPool = SourcesPool.Create(Tagger.Device);
        ChannelPool channelPool = new(Tagger, sourcesPool, siDirectory);
        MeasurementPool measurementPool = new();
        MeasurementStorage = new MeasurementStorage(siDirectory, channelPool, measurementPool, telemetry);
        
        // load defaults that can be changed in the UI
        SoftwareClockConfig = SoftwareClockStorage.Default;
        ServerConfiguration = ServerConfigurationStorage.Default;
    }
    
    /// <summary>
    /// Folder of this workspace; only subclasses change it, as network profiles do when saving
    /// under a new name.
    /// </summary>
    public string Path { get; protected set; }

    public string Name { get; set; }

    public IMetaTimeTagger Tagger { get; }
    
    public MeasurementStorage MeasurementStorage { get; }
    
    public SoftwareClockStorage SoftwareClockConfig { get; set; }
    
    public ServerConfigurationStorage ServerConfiguration { get; set; }
    
    public ChannelPool ChannelPool => MeasurementStorage.ChannelPool;

    public MeasurementPool MeasurementPool => MeasurementStorage.MeasurementPool;

    /// <summary>
    /// Returns false after an error notice when the folder cannot be created or saving fails, since
    /// exceptions are caught here rather than passed on; on success it clears HasBreakingChanges
    /// and returns true.
    /// </summary>
    public bool Save()
    {
        if (!Directory.Exists(Path))
        {
            try
            {
                Directory.CreateDirectory(Path);
            }
            catch (Exception ex)
            {
                string message = $"Cannot create the workspace folder {Path} due to {ex.GetType()}: {ex.Message}.";
                // A FileNotFoundException while creating the folder gets a hint about security
                // settings appended.
                if (ex is FileNotFoundException)
                {
                    message += Environment.NewLine +
                               "Please make sure that your security settings (e.g. Ransomware protection) are correct.";
                }

                MessagingInteractions.ShowASubtleNotification(message + Environment.NewLine + Environment.NewLine +
                                                              ex.Message, NotificationSeverity.Error);
                return false;
            }
        }

        string backupName = GetBackupName();
        // The backup lives in a temp subfolder named by GetBackupName, so each profile has one
        // fixed backup location.
        string backupPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Time Tagger Lab", "Profile backups",
            backupName);
        try
        {
            // Directory.Delete without recursion only removes an empty leftover; a non-empty one
            // throws, which the outer catch reports as a failed save.
            if (Directory.Exists(backupPath))
                Directory.Delete(backupPath);
            if (Directory.Exists(Path))
            {
                // The current folder is copied away and then wiped, so SaveCore starts without the
                // old files.
                LegacyProfilesManager.CopyDirectory(Path, backupPath, false);
                LegacyProfilesManager.ForceDeleteDirectory(Path, recursive: true);
            }
            
            try
            {
                SaveCore();
                // The backup is discarded only after SaveCore returns without throwing.
                Directory.Delete(backupPath, true);
                MessagingInteractions.ShowASubtleNotification("Workspace saved");
            }
            catch (Exception)
            {
                // Rollback: the partly written folder is removed and the backup is moved back into
                // place; the rethrow then reaches the outer catch, which shows the notice.
                if (Directory.Exists(Path))
                    LegacyProfilesManager.ForceDeleteDirectory(Path, recursive: true);
                if (Directory.Exists(backupPath))
                    Directory.Move(backupPath, Path);
                
                throw;
            }
        }
        catch (Exception ex)
        {
            MessagingInteractions.ShowASubtleNotification($"Could not save workspace.\n{ex}", NotificationSeverity.Error);
            return false;
        }

        MeasurementStorage.HasBreakingChanges = false;
        return true;
    }

    /// <summary>
    /// Writes each measurement and processor configuration and deletes stored ones no longer in
    /// use, then the channel pool, tag source names, clock, server, layout and LED settings.
    /// </summary>
    protected virtual void SaveCore()
    {
        HashSet<string> measurementNames = [];
        foreach (IMeasurement measurement in MeasurementStorage.MeasurementPool.List.Items)
        {
            string measurementName = MeasurementStorage.SaveMeasurement(measurement.Configuration);
            // Names are collected upper-cased, so the kept set has one entry per name regardless
            // of case.
            measurementNames.Add(measurementName.ToUpperInvariant());
        }
        MeasurementStorage.DeleteAllMeasurementConfigurationsBut(measurementNames);

        HashSet<string> channelNames = [];
        IProcessor[] processors = ChannelPool.AvailableChannels.List.Items.OfType<IProcessor>().ToArray();
        for (int i = 0; i < processors.Length; i++)
        {
            IProcessor channel = processors[i];
            // Each processor's Index is set to its position among available channels, e.g. the
            // third processor gets 2, so saved files record that order.
            channel.Configuration.Index = i;
            string channelName = MeasurementStorage.SaveProcessor(channel.Configuration);
            channelNames.Add(channelName.ToUpperInvariant());
        }
        MeasurementStorage.DeleteAllProcessorConfigurationsBut(channelNames);
        
        ChannelPool.SerializeChannelPool();
        
        // Tag Sources (names of hardware)
        IEnumerable< TagSourceDto> tagSources = ChannelPool.SourcesPool.Sources.Values.Select(s =>
            new TagSourceDto(s.Serial, s.ExplicitName, s.Model)
        );
        Serializer.Serialize(SiDirectory.TagSourcesFilePath, tagSources);
        
        // Software Clock
        WorkspaceHelperService.Serialize(SiDirectory.SoftwareClockFilePath, SoftwareClockConfig);
        
        // Server configuration
        WorkspaceHelperService.Serialize(SiDirectory.ServerConfigurationFilePath, ServerConfiguration);

        // Save ui layout in workspace
        DockingHelperService.Instance.SaveLayout();

        // Save Led Configuration
        LedConfigurationDto configurationDto = new(Tagger.AreLedsEnabled);
        Serializer.Serialize(SiDirectory.LedConfigurationFilePath, configurationDto);
    }

    /// <summary>
    /// Fills loadInto from the files at siDirectory and returns the same instance. Clock and server
    /// settings fall back to defaults when their files cannot be deserialized, and LEDs are enabled
    /// when the LED file cannot be read.
    /// </summary>
    public static LegacyProfile Load(LegacyProfile loadInto,
        SiDirectory siDirectory, ITelemetryService telemetry)
    {
        // load software clock config
        loadInto.SoftwareClockConfig = WorkspaceHelperService.Deserialize(siDirectory.SoftwareClockFilePath, out SoftwareClockStorage softwareClockConfig)
            ? softwareClockConfig
            : SoftwareClockStorage.Default;
        loadInto.ServerConfiguration =
            WorkspaceHelperService.Deserialize(siDirectory.ServerConfigurationFilePath, out ServerConfigurationStorage serverConfig)
                ? serverConfig
                : ServerConfigurationStorage.Default;
        
        // restore tag source names
        if (Serializer.TryDeserialize(siDirectory.TagSourcesFilePath, out IEnumerable< TagSourceDto>? tagSources))
            foreach (TagSourceDto source in tagSources)
                if (loadInto.ChannelPool.SourcesPool.Sources.TryGetValue(source.SerialNumber, out PhysicalChannelSourceViewModel? channelViewModel))
                    channelViewModel.ExplicitName = source.Name;
                else
                    Checker.ShouldNotBeHere();

        // restore led configuration
        if (Serializer.TryDeserialize(siDirectory.LedConfigurationFilePath, out LedConfigurationDto? configuration))
            loadInto.Tagger.AreLedsEnabled = configuration.AreLedsEnabled;
        else
            loadInto.Tagger.AreLedsEnabled = true;

        ChannelPool channelPool = loadInto.ChannelPool;
        // Only local flavors supply a forced impedance mode; others pass the enum default.
        ForceImpedanceMode forceSetting = loadInto.Tagger.Flavor is ILocalDeviceFlavor localFlavor
            ? localFlavor.ForceImpedance
            : default;
        // Remote devices get a callback that asks the user before server channel settings are
        // overwritten; other devices accept without asking.
        ChannelPool.ConfirmSettingsOverwriteCallback confirmOverwrite = loadInto.Tagger.Flavor is IDeviceFlavor.IRemote
            ? channels => ConfirmServerSettingsOverwrite(channels, telemetry)
            : static _ => true;
        channelPool.DeserializePhysicalChannels(
            forceSetting, confirmOverwrite);

        return loadInto;
    }

    /// <summary>
    /// Lists the distinct conflicting channel names formatted with "S", asks Yes/No with No as the
    /// default, and sends the count and choice to telemetry. It returns true only for Yes; a null
    /// result counts as keeping the server settings.
    /// </summary>
    private static bool ConfirmServerSettingsOverwrite(
        IReadOnlyCollection<PhysicalChannel> mismatchedChannels, ITelemetryService telemetry)
    {
        List<string> conflictingNames = [.. mismatchedChannels.Select(ch => $"{ch:S}").Distinct()];
        bool? resolution = MessagingInteractions.ShowMessageBox(
            $"The input settings of the Time Tagger server differ from the settings stored in this workspace " +
            $"for channel{(conflictingNames.Count == 1 ? "" : "s")} " +
            $"{string.Join(", ", conflictingNames)}.\r\n" +
            $"\r\n" +
            $"Do you want to overwrite the current server settings with the settings from this workspace? " +
            $"Doing so may affect other users connected to the same server.",
            "Overwrite server settings",
            MessageBoxButton.YesNo, MessageBoxImage.None, MessageBoxResult.No, out _);
        telemetry.SendEvent(new RemoteSettingsOverwriteDialogClosedTelemetryEvent(
            ConflictingChannelsCount: conflictingNames.Count,
            Result: resolution is true
                ? RemoteSettingsOverwriteDialogClosedTelemetryEvent.ResolutionResult.OverwriteServerSettings
                : RemoteSettingsOverwriteDialogClosedTelemetryEvent.ResolutionResult.KeepServerSettings));
        return resolution is true;
    }

    /// <summary>
    /// Joins the last two parts of the full path with a space, e.g. C:\Profiles\HW\Lab gives "HW
    /// Lab".
    /// </summary>
    private string GetBackupName() =>
        // take "Hardware" and "Profilename" and produce: "Hardware ProfileName"
        string.Join(" ", System.IO.Path.GetFullPath(Path).Split([System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar])
            .TakeLast(2));
    
    /// <summary>
    /// Sent once each time the dialog closes, carrying the number of conflicting channels and the
    /// user's choice.
    /// </summary>
    private record RemoteSettingsOverwriteDialogClosedTelemetryEvent(
        int ConflictingChannelsCount,
        RemoteSettingsOverwriteDialogClosedTelemetryEvent.ResolutionResult Result) : TelemetryEvent
    {
        public enum ResolutionResult
        {
            OverwriteServerSettings,
            KeepServerSettings
        }
    }
}
