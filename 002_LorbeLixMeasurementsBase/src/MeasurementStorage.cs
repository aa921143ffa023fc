/*
 * Loads measurement and processor configuration files from two directories, builds measurement and
 * processor objects from them, and places these in the shared measurement pool or channel pool; it
 * also writes configurations back and deletes files that were not saved. Initialize drives
 * start-up. It writes the given defaults only when no configuration file exists yet, then loads
 * processors before measurements, because processors join the channel pool whose channels the
 * serializer was built with. Each file loads on its own, so a bad, obsolete or unresolvable file
 * is reported, skipped or renamed without stopping the rest.
 */
using System.IO;
using Microsoft.Extensions.Logging;
using LorbeLix.Foundation;
using LorbeLix.Foundation.Telemetry;
using LorbeLix.Instruments;
using LorbeLix.Primitives;
using LorbeLix.Primitives.Interactions;
using System.Text.Json;

namespace LorbeLix.Measurements.Base;

public class MeasurementStorage
{
    /// <summary>
    /// Used both as the search pattern for loading and deleting, which also walks subdirectories,
    /// and as the suffix of every saved file.
    /// </summary>
    private const string _configurationFileExtension = ".mcfg";
    private readonly ITelemetryService _telemetry;
    private readonly string _processorDirectory;
    private readonly string _measurementDirectory;
    public ChannelPool ChannelPool { get; }
    public MeasurementPool MeasurementPool { get; }
    public ConfigurationSerializer ConfigurationSerializer { get; }
    /// <summary>
    /// Initialize sets this to true when any processor or measurement file it read reported
    /// breaking changes.
    /// </summary>
    public bool HasBreakingChanges { get; set; }

    /// <summary>
    /// Read only for its Virtual flag, which decides whether simulation measurements may be loaded.
    /// </summary>
    private readonly MetaTimeTagger _metaTimeTagger = InstrumentsContext.MetaTimeTagger;
    /// <summary>
    /// Loaded processors keyed by their Id. The map is emptied and refilled each time the processor
    /// folder is read, and validation looks in it to resolve placeholder channels that name another
    /// processor.
    /// </summary>
    private readonly Dictionary<string, IProcessor> _preprocessors = [];

    public MeasurementStorage(SiDirectory siDirectory, ChannelPool channelPool,
        MeasurementPool measurementPool, ITelemetryService telemetry)
    {
        _telemetry = telemetry;
        ChannelPool = channelPool;
        MeasurementPool = measurementPool;
        // Built over the pool's available channels, the same collection that loaded processors are
        // added to later.
        ConfigurationSerializer = new ConfigurationSerializer(ChannelPool.AvailableChannels);
        _processorDirectory = siDirectory.ProcessorDirectory;
        _measurementDirectory = siDirectory.MeasurementDirectory;
    }

    /// <summary>
    /// A null array is allowed and simply skips pre-creation.
    /// </summary>
    public void Initialize(params Configuration[] configurationsToPrecreate)
    {
        // Checked before anything is saved, and recursively, so defaults are written only on a
        // first start. A folder with any configuration file, even in a subfolder, gets none.
        var isMeasurementDirectoryEmpty = !EnumerateConfigurationFiles(_measurementDirectory).Any();
        if (configurationsToPrecreate != null && isMeasurementDirectoryEmpty)
        {
            foreach (var configuration in configurationsToPrecreate)
            {
                // Defaults are only written here. They reach the pool through the folder load
                // below like any other file, so they get the same checks and unique naming.
                SaveMeasurement(configuration);
            }
        }

        AddProcessorsFromFolder(_processorDirectory, out var processorHasBreakingChanges);
        AddMeasurementsFromFolder(_measurementDirectory, out var measurementHasBreakingChanges);
        HasBreakingChanges = processorHasBreakingChanges || measurementHasBreakingChanges;
    }

    /// <summary>
    /// Only the template's type is passed to the factory, so the new measurement is built fresh
    /// rather than from the template's configuration. It is pooled under a unique name and reported
    /// to telemetry, but it is not saved to disk.
    /// </summary>
    public IMeasurement AddFromTemplate(IMeasurement templateMeasurement)
    {
        var measurement = MeasurementFactory.Create<IMeasurement>(templateMeasurement.GetType());
        AddMeasurement(measurement);
        TrackMeasurementAdded(measurement);
        return measurement;
    }

    /// <summary>
    /// Like AddFromTemplate, but built from a full configuration. Unlike loading from a file, this
    /// path sends a telemetry event.
    /// </summary>
    public IMeasurement AddFromConfiguration(Configuration configuration)
    {
        var measurement = MeasurementFactory.CreateMeasurementOrProcessor<IMeasurement>(configuration);
        AddMeasurement(measurement);
        TrackMeasurementAdded(measurement);
        return measurement;
    }

    /// <summary>
    /// Any exception the inner method does not handle is logged and shown as a warning instead of
    /// escaping. The folder loops rely on this to keep reading the remaining files after one fails.
    /// </summary>
    public void AddMeasurementOrProcessorFromFileSafe<T>(string configurationPath, out bool hasBreakingChanges) where T : ConfigurationBase
    {
        hasBreakingChanges = false;
        try
        {
            AddMeasurementOrProcessorFromFile<T>(configurationPath, out hasBreakingChanges);
        }
        catch (Exception ex)
        {
            Checker.ShouldNotBeHere(ex);
            Context.Logger.LogWarning(ex, "Cannot read file {UserFilePath}", configurationPath);
            MessagingInteractions.ShowASubtleNotification($"Cannot read file '{configurationPath}': {ex.Message}", NotificationSeverity.Warning);
        }
    }

    /// <summary>
    /// The runtime type of the deserialized object, not T, picks the branch. A measurement
    /// configuration goes straight into the measurement pool, while a processor configuration is
    /// only stored in the processor map until AddProcessorsFromFolder validates it. Each handled
    /// failure is reported once and returns without adding anything.
    /// </summary>
    public void AddMeasurementOrProcessorFromFile<T>(string configurationPath, out bool hasBreakingChanges) where T : ConfigurationBase
    {
        hasBreakingChanges = false;
        T deserializedConfiguration;
        try
        {
            deserializedConfiguration = ConfigurationBase.DeserializeFromFile<T>(configurationPath, ConfigurationSerializer, out hasBreakingChanges);
        }
        catch (ChannelNotFoundException ex)
        {
            Context.Logger.LogWarning(
                "Measurement {UserMeasurementName} is ignored because its channel {ChannelId} was not found.",
                ex.MeasurementName,
                ex.ChannelId);
            MessagingInteractions.ShowASubtleNotification(
                $"Measurement '{ex.MeasurementName}' is ignored because its channel '{ex.ChannelId}' was not found.",
                NotificationSeverity.Warning);

            return;
        }
        catch (ObsoleteMeasurementCategoryException ex)
        {
            Context.Logger.LogWarning(
                "Measurement {UserMeasurementName} is obsolete. Renaming the configuration to *.mcfg-old...",
                ex.MeasurementName);
            MessagingInteractions.ShowASubtleNotification(
                $"Measurement '{ex.MeasurementName}' is obsolete. Renaming the configuration to *.mcfg-old...",
                NotificationSeverity.Warning);

            // The new extension no longer matches the *.mcfg search, so the file is not met again
            // on the next start.
            RenameObsoleteConfigurationFile(configurationPath);
            return;
        }
        catch (MeasurementCategoryNotFoundException ex)
        {
            Context.Logger.LogWarning(
                "Measurement {UserMeasurementName} is ignored because its category {MeasurementCategory} is unknown.",
                ex.MeasurementName,
                ex.MeasurementCategory);
            MessagingInteractions.ShowASubtleNotification(
                $"Measurement '{ex.MeasurementName}' is ignored because its category '{ex.MeasurementCategory}' is unknown.",
                NotificationSeverity.Warning);

            return;
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            Context.Logger.LogError(ex, "Cannot read file {UserFilePath}", configurationPath);
            MessagingInteractions.ShowASubtleNotification($"Cannot read file '{configurationPath}': {ex.Message}",
                NotificationSeverity.Warning);

            return;
        }

        if (deserializedConfiguration is Configuration configuration)
        {
            // Simulation measurements are skipped unless the meta time tagger is virtual. The file
            // is left untouched, so it loads again once a virtual tagger is used.
            if (!_metaTimeTagger.Virtual && MeasurementHelper.IsSimulationMeasurement(configuration))
            {
                Context.Logger.LogWarning("Measurement {UserMeasurementName} ({ConfigurationType}) is a simulation measurement and can be used with Time Tagger Virtual only.", configuration.Name, configuration.GetType().Name);
                MessagingInteractions.ShowASubtleNotification(
                    $"Measurement '{configuration.Name}' is a simulation measurement and can be used with Time Tagger Virtual only.",
                    NotificationSeverity.Warning);

                return;
            }
            // A measurement loaded from a file gets unique naming but, unlike
            // AddFromConfiguration, no telemetry event.
            var measurement = MeasurementFactory.CreateMeasurementOrProcessor<IMeasurement>(configuration);
            AddMeasurement(measurement);
            return;
        }

        if (deserializedConfiguration is ProcessorConfiguration processorConfiguration)
        {
            var measurement = MeasurementFactory.CreateMeasurementOrProcessor<IProcessor>(processorConfiguration);
            // With a duplicate Id the first processor read is kept and the later one is dropped
            // after the check.
            var processorSuccessfullyAdded = _preprocessors.TryAdd(measurement.Id, measurement);
            Checker.ShouldBe(processorSuccessfullyAdded);
            return;
        }

        // Reached only when the configuration is neither a measurement nor a processor
        // configuration; nothing is added.
        Checker.ShouldNotBeHere();
    }

    /// <summary>
    /// Path.ChangeExtension replaces ".mcfg", so "a.mcfg" first becomes "a.mcfg-old". If that move
    /// fails, for example because the name is taken, attempt 1 tries "a.mcfg-old-2", and so on up
    /// to "a.mcfg-old-32". After 32 failures the file stays where it is.
    /// </summary>
    private static void RenameObsoleteConfigurationFile(string configurationPath)
    {
        const int maxAttempts = 32;

        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            var extension = attempt == 0 ? ".mcfg-old" : $".mcfg-old-{attempt + 1}";
            var newConfigurationPath = Path.ChangeExtension(configurationPath, extension);
            try
            {
                File.Move(configurationPath, newConfigurationPath);
                return;
            }
            catch
            {
                // Try again with the next suffix.
            }
        }
    }

    /// <summary>
    /// Reads every processor file into the map and checks each one in ascending Configuration.Index
    /// order. The ones that pass are added to the channel pool in that same order, and only then
    /// are their placeholder channels swapped for the real pool entries. A rejected processor is
    /// reported and left out of the pool, but it stays in the map.
    /// </summary>
    private void AddProcessorsFromFolder(string folderPath, out bool hasBreakingChanges)
    {
        hasBreakingChanges = false;
        if (!Directory.Exists(folderPath))
        {
            return;
        }

        var visitedPreprocessors = new HashSet<IProcessor>();

        // A depth-first check that every channel the processor reads either exists in the pool or
        // is a placeholder naming another loaded processor, which is checked the same way. A
        // failure anywhere along the chain rejects the processor where the walk started. Example:
        // A reads B's placeholder, and B reads a placeholder whose Id matches no loaded processor;
        // checking A throws ChannelNotFoundException and A is ignored too.
        void ValidatePreprocessor(IProcessor preprocessor)
        {
            // The visited set ends the recursion on cycles and repeated dependencies; for A→B→A
            // the walk stops at A's second visit.
            if (!visitedPreprocessors.Add(preprocessor))
            {
                return;
            }

            foreach (var channel in preprocessor.Configuration.AllChannels.Items.Select(t => t.Channel)
                         .Where(source => source != null))
            {
                // Channels already in the pool need no further check.
                if (!ChannelPool.AvailableChannels.Contains(channel.Id))
                {
                    if (channel is not PlaceholderChannel)
                    {
                        // A missing channel that is not a placeholder cannot refer to a processor,
                        // so it is reported as undeserializable.
                        throw new ChannelDeserializationException(channel.Id);
                    }

                    // The out argument reuses the parameter, so from here on preprocessor is the
                    // dependency being followed.
                    if (!_preprocessors.TryGetValue(channel.Id, out preprocessor))
                    {
                        throw new ChannelNotFoundException(channel.Id);
                    }
                    ValidatePreprocessor(preprocessor);
                }
            }
        }

        var sortedPreprocessors = new List<IProcessor>();
        // Emptied so that only processors from this read take part.
        _preprocessors.Clear();

        foreach (var configurationPath in EnumerateConfigurationFiles(folderPath))
        {
            AddMeasurementOrProcessorFromFileSafe<ProcessorConfiguration>(configurationPath, out var configurationHasBreakingChanges);
            hasBreakingChanges |= configurationHasBreakingChanges;
        }

        // Ordering by Index fixes both the check order and the order in which processors enter the
        // pool.
        foreach (var preprocessor in _preprocessors.Values.OrderBy(prc => prc.Configuration.Index))
        {
            try
            {
                // Cleared for each processor, so a dependency already walked for an earlier
                // processor is checked again and its failure rejects this one as well.
                visitedPreprocessors.Clear();
                ValidatePreprocessor(preprocessor);
                sortedPreprocessors.Add(preprocessor);
            }
            catch (ChannelNotFoundException ce)
            {
                Context.Logger.LogWarning(
                    "Processor {UserProcessorName} is ignored because the channel {ChannelId} was not found.",
                    preprocessor.Configuration.Name,
                    ce.ChannelId);
                MessagingInteractions.ShowASubtleNotification(
                    $"Processor '{preprocessor.Configuration.Name}' is ignored because the channel '{ce.ChannelId}' was not found.",
                    NotificationSeverity.Warning);
            }
            catch (ChannelDeserializationException ce)
            {
                Context.Logger.LogWarning(
                    "Processor {UserProcessorName} is ignored, cannot deserialize the channel {ChannelId}.",
                    preprocessor.Configuration.Name,
                    ce.ChannelId);
                MessagingInteractions.ShowASubtleNotification(
                    $"Processor '{preprocessor.Configuration.Name}' is ignored, cannot deserialize the channel '{ce.ChannelId}'.",
                    NotificationSeverity.Warning);
            }
        }

        // All passing processors are in the pool before any placeholder is replaced, so Get below
        // also finds processors that entered the pool after the one reading them.
        foreach (var preprocessor in sortedPreprocessors)
        {
            AddProcessor(preprocessor);
        }

        foreach (var preprocessor in sortedPreprocessors)
        {
            foreach (var measurementChannel in preprocessor.Configuration.AllChannels.Items)
            {
                if (measurementChannel.Channel is PlaceholderChannel)
                {
                    measurementChannel.Channel = ChannelPool.AvailableChannels.Get(measurementChannel.Channel.Id);
                }
            }
            // Cleared last, after the channel swap, so loaded processors start out marked as not
            // affecting acquisition.
            preprocessor.DirtTracker.IsAcquisitionAffected = false;
        }
    }

    /// <summary>
    /// Unlike processors, measurements are added as each file is read, with no ordering or
    /// dependency check.
    /// </summary>
    public void AddMeasurementsFromFolder(string folderPath, out bool hasBreakingChanges)
    {
        hasBreakingChanges = false;
        if (!Directory.Exists(folderPath))
        {
            return;
        }

        foreach (var configurationPath in EnumerateConfigurationFiles(folderPath))
        {
            AddMeasurementOrProcessorFromFileSafe<Configuration>(configurationPath, out var configurationHasBreakingChanges);
            hasBreakingChanges |= configurationHasBreakingChanges;
        }
    }

    /// <summary>
    /// The name is made unique against everything already in the pool. The query is lazy, so it
    /// reads the pool as it is when MakeNameUnique runs. Clearing the dirty flag makes a newly
    /// added measurement count as unchanged.
    /// </summary>
    private void AddMeasurement(IMeasurement measurement)
    {
        var existingNames = MeasurementPool.List.Items.Select(mmt => mmt.Configuration.Name);
        measurement.Configuration.Name = Namer.MakeNameUnique(measurement.Configuration.Name, existingNames);
        measurement.DirtTracker.IsAcquisitionAffected = false;
        MeasurementPool.Add(measurement);
    }

    /// <summary>
    /// Processors enter the channel pool under their own names, without the unique naming that
    /// measurements get.
    /// </summary>
    private void AddProcessor(IProcessor processor)
    {
        _ = ChannelPool.AvailableChannels.List.Items.Where(ch => ch is IProcessor).Select(prc => ((IProcessor)prc).Configuration.Name);
        processor.DirtTracker.IsAcquisitionAffected = false;
        ChannelPool.AvailableChannels.Add(processor);
    }

    /// <summary>
    /// Writes to the configuration name plus .mcfg in the top measurement directory. The returned
    /// path is what a caller can collect for DeleteAllMeasurementConfigurationsBut.
    /// </summary>
    public string SaveMeasurement(Configuration configuration)
    {
        var path = Path.Combine(_measurementDirectory, configuration.Name + _configurationFileExtension);
        configuration.SerializeToFile(path, ConfigurationSerializer);
        return path;
    }

    public string SaveProcessor(ProcessorConfiguration configuration)
    {
        var path = Path.Combine(_processorDirectory, configuration.Name + _configurationFileExtension);
        configuration.SerializeToFile(path, ConfigurationSerializer);
        return path;
    }

    public void RemoveFromPool(IMeasurement measurement)
    {
        MeasurementPool.Remove(measurement);
    }

    public void DeleteAllMeasurementConfigurationsBut(HashSet<string> savedConfigurations)
    {
        DeleteAllConfigurationsBut(savedConfigurations, _measurementDirectory);
    }

    public void DeleteAllProcessorConfigurationsBut(HashSet<string> savedConfigurations)
    {
        DeleteAllConfigurationsBut(savedConfigurations, _processorDirectory);
    }

    /// <summary>
    /// savedConfigurations must hold full paths in upper case (ToUpperInvariant), spelled as
    /// enumeration returns them; otherwise the saved file is deleted. Every other .mcfg file in the
    /// tree is removed.
    /// </summary>
    private void DeleteAllConfigurationsBut(HashSet<string> savedConfigurations, string configurationDirectory)
    {
        // Materialized first so that deleting files does not disturb the directory walk.
        foreach (var configurationPath in EnumerateConfigurationFiles(configurationDirectory).ToArray())
        {
            if (savedConfigurations.Contains(configurationPath.ToUpperInvariant()))
            {
                continue;
            }

            try
            {
                File.Delete(configurationPath);
            }
            catch (IOException ex)
            {
                Context.Logger.LogError(ex, "Cannot delete {UserFilePath}", configurationPath);
                MessagingInteractions.ShowASubtleNotification($"Cannot delete {configurationPath}.",
                    NotificationSeverity.Error);
                // When a file cannot be deleted, its folder is left alone.
                continue;
            }

            // After each deletion, the file's own folder is removed once it is empty. This can
            // include the top configuration directory itself. Only one level is removed, and a
            // missing directory later reads as holding no files.
            var directory = Path.GetDirectoryName(configurationPath);
            if (Directory.GetFileSystemEntries(directory).Any())
            {
                continue;
            }
            try
            {
                Directory.Delete(directory);
            }
            catch (IOException ex)
            {
                Context.Logger.LogError(ex, "Cannot delete {UserDirectory}", directory);
                MessagingInteractions.ShowASubtleNotification($"Cannot delete {directory}.",
                    NotificationSeverity.Error);
            }
        }
    }

    public bool HasMeasurement(IMeasurement measurement)
    {
        return MeasurementPool.Contains(measurement);
    }

    /// <summary>
    /// Lazy and recursive: the folder is read only when the result is iterated, and a missing
    /// folder yields nothing instead of throwing.
    /// </summary>
    private static IEnumerable<string> EnumerateConfigurationFiles(string folderPath)
    {
        if (!Directory.Exists(folderPath))
        {
            return [];
        }

        var configurationPaths = Directory.EnumerateFiles(folderPath, $"*{_configurationFileExtension}",
            SearchOption.AllDirectories);
        return configurationPaths;
    }

    /// <summary>
    /// CreatedBy comes from the ambient StartedFrom value that the caller sets around the add. Any
    /// exception is swallowed after the check, so a telemetry failure never blocks or undoes an add
    /// that has already happened.
    /// </summary>
    private void TrackMeasurementAdded(IMeasurement measurement)
    {
        try
        {
            MeasurementAddedTelemetryEvent.StartedFrom.TryGetValue(out var startedFrom);
            _telemetry.SendEvent(new MeasurementAddedTelemetryEvent(BackendMeasurementType: measurement?.Description?.ApiName ?? "Unknown", CreatedBy: startedFrom));
        }
        catch (Exception ex)
        {
            Checker.ShouldNotBeHere(ex);
        }
    }
}

public record MeasurementAddedTelemetryEvent(string BackendMeasurementType, MeasurementAddedTelemetryEvent.StartedFromKind? CreatedBy) : TelemetryEvent(1)
{
    public enum StartedFromKind
    {
        QuickAdd = 0,
        Wizard = 1,
        Clone = 2,
    }
    /// <summary>
    /// Ambient value read by TrackMeasurementAdded to fill CreatedBy.
    /// </summary>
    public static ExecutionContext<StartedFromKind> StartedFrom { get; } = new();
}
