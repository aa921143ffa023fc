/*
 * Loads, creates, saves and deletes measurement and processor configuration files with the .mcfg
 * extension, each kind in its own directory tree. Processors are read first into a private
 * dictionary and checked for missing channels. Only then are they added to the channel pool as
 * channels, so measurements read afterwards can refer to them. Failures while loading a file
 * become warnings and the file is skipped, and each file's breaking-change flag is OR-ed into
 * HasBreakingChanges.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using LorbeLix.Foundation;
using LorbeLix.Foundation.Telemetry;
using LorbeLix.Instruments;
using LorbeLix.Primitives;
using LorbeLix.Primitives.Collections;
using LorbeLix.Primitives.Interactions;

namespace LorbeLix.Measurements.Base;

public class MeasurementStorage
{
    private readonly ITelemetryService _telemetry;
    private const string _configurationFileExtension = ".mcfg";
    private readonly string _processorDirectory;
    private readonly string _measurementDirectory;
    /// <summary>
    /// Read once when the storage is built; its Virtual flag decides whether simulation
    /// measurements may be loaded.
    /// </summary>
    private readonly MetaTimeTagger _metaTimeTagger = InstrumentsContext.MetaTimeTagger;
    /// <summary>
    /// Processors read from files, keyed by Id; rebuilt on each folder load and consulted when one
    /// processor refers to another through a placeholder channel.
    /// </summary>
    private readonly Dictionary<string, IProcessor> _preprocessors = [];
    public ChannelPool ChannelPool { get; }
    public MeasurementPool MeasurementPool { get; }
    public ConfigurationSerializer ConfigurationSerializer { get; }
    // this is here to store ('tunnel') this information from loaded measurements
    public bool HasBreakingChanges { get; set; } = false; 

    public MeasurementStorage(SiDirectory siDirectory, ChannelPool channelPool, MeasurementPool measurementPool, ITelemetryService telemetry)
    {
        _telemetry = telemetry;
        ChannelPool = channelPool;
        MeasurementPool = measurementPool;
        ConfigurationSerializer = new ConfigurationSerializer(ChannelPool.AvailableChannels);
        _processorDirectory = siDirectory.ProcessorDirectory;
        _measurementDirectory = siDirectory.MeasurementDirectory;
    }

    /// <summary>
    /// Precreated configurations are written only when the measurement tree holds no .mcfg file
    /// yet, with a missing directory counting as empty; they are then read back like any other
    /// file. Processors load first, so measurement files naming a processor channel can find it in
    /// the pool.
    /// </summary>
    public void Initialize(params Configuration[] configurationsToPrecreate)
    {
        bool wasEmpty = !EnumerateConfigurationFiles(_measurementDirectory).Any();
        if (configurationsToPrecreate != null && wasEmpty)
        {
            foreach (var configuration in configurationsToPrecreate)
                SaveMeasurement(configuration);
        }

        AddProcessorsFromFolder(_processorDirectory, out var hasBreakingChanges);
        AddMeasurementsFromFolder(_measurementDirectory, out var hasBreakingChanges2);
        HasBreakingChanges = hasBreakingChanges || hasBreakingChanges2;
    }

    /// <summary>
    /// Only the template's type is used: the new measurement gets a default configuration rather
    /// than the template's settings, and its name may change to stay unique.
    /// </summary>
    public IMeasurement AddFromTemplate(IMeasurement templateMeasurement)
    {
        IMeasurement measurement = MeasurementFactory.Create<IMeasurement>(templateMeasurement.GetType());
        AddMeasurement(measurement);
        TrackMeasurementAdded(measurement);
        return measurement;
    }

    public IMeasurement AddFromConfiguration(Configuration configuration)
    {
        IMeasurement measurement = MeasurementFactory.CreateMeasurementOrProcessor<IMeasurement>(configuration);
        AddMeasurement(measurement);
        TrackMeasurementAdded(measurement);
        return measurement;
    }

    /// <summary>
    /// Wraps the file loader so that any exception it lets through is reported to Checker and shown
    /// as a warning instead of stopping a folder load; hasBreakingChanges starts as false.
    /// </summary>
    public void AddMeasurementOrProcessorFromFileSafe<T>(string configurationPath, out bool hasBreakingChanges)
        where T : ConfigurationBase
    {
        hasBreakingChanges = false;
        try
        {
            AddMeasurementOrProcessorFromFile<T>(configurationPath, out hasBreakingChanges);
        }
        catch (Exception e)
        {
            Checker.ShouldNotBeHere(e);
            MessagingInteractions.ShowASubtleNotification($"Cannot read file '{configurationPath}': {e.Message}",
                NotificationSeverity.Warning);
        }
    }

    /// <summary>
    /// Known deserialization errors and IO or JSON errors end with a warning and nothing added;
    /// other exceptions propagate to the caller. A measurement configuration becomes a measurement
    /// and enters the pool at once. A processor configuration only goes into the private dictionary
    /// and reaches the channel pool later through AddProcessorsFromFolder.
    /// </summary>
    public void AddMeasurementOrProcessorFromFile<T>(string configurationPath, out bool hasBreakingChanges)
        where T : ConfigurationBase
    {
        hasBreakingChanges = false;
        T configuration;
        try
        {
            configuration = ConfigurationBase.DeserializeFromFile<T>(configurationPath, ConfigurationSerializer,
                out hasBreakingChanges);
        }
        catch (ChannelNotFoundException e)
        {
            MessagingInteractions.ShowASubtleNotification(
                $"Measurement '{e.MeasurementName}' is ignored because its channel '{e.ChannelId}' was not found.",
                NotificationSeverity.Warning);
            return;
        }
        catch (ObsoleteMeasurementCategoryException e)
        {
            MessagingInteractions.ShowASubtleNotification("Measurement '" + e.MeasurementName +
                                                          "' is obsolete. Renaming the configuration to *.mcfg-old...",
                NotificationSeverity.Warning);
            RenameObsoleteConfigurationFile(configurationPath);
            return;
        }
        catch (MeasurementCategoryNotFoundException e)
        {
            MessagingInteractions.ShowASubtleNotification(
                $"Measurement '{e.MeasurementName}' is ignored because its category '{e.MeasurementCategory}' is unknown.",
                NotificationSeverity.Warning);
            return;
        }
        catch (Exception e) when (e is IOException or JsonException)
        {
            Context.Logger.LogError(e, $"Cannot read file '{configurationPath}'");
            MessagingInteractions.ShowASubtleNotification($"Cannot read file '{configurationPath}': {e.Message}",
                NotificationSeverity.Warning);
            return;
        }

        if (configuration is Configuration measurementConfiguration)
        {
            // Checked before creation, so no measurement object is built for a refused file.
            if (!_metaTimeTagger.Virtual && MeasurementHelper.IsSimulationMeasurement(measurementConfiguration))
            {
                MessagingInteractions.ShowASubtleNotification("Measurement '" + measurementConfiguration.Name +
                                                              "' is a simulation measurement and can be used with Time Tagger Virtual only.",
                    NotificationSeverity.Warning);
                return;
            }
            IMeasurement measurement =
                MeasurementFactory.CreateMeasurementOrProcessor<IMeasurement>(measurementConfiguration);
            AddMeasurement(measurement);
        }
        else if (configuration is ProcessorConfiguration processorConfiguration)
        {
            IProcessor processor = MeasurementFactory.CreateMeasurementOrProcessor<IProcessor>(processorConfiguration);
            // For a duplicate Id the first processor stays in the dictionary and the failed add is
            // reported through Checker.ShouldBe.
            var processorSuccessfullyAdded = _preprocessors.TryAdd(processor.Id, processor);
            Checker.ShouldBe(processorSuccessfullyAdded);
        }
        else
        {
            Checker.ShouldNotBeHere();
        }
    }

    /// <summary>
    /// Tries .mcfg-old, then .mcfg-old-2 up to .mcfg-old-32, so "a.mcfg" first becomes
    /// "a.mcfg-old". Any failed move, such as one onto an existing target, moves on to the next
    /// name, and after 32 failures the file keeps its name.
    /// </summary>
    private static void RenameObsoleteConfigurationFile(string configurationPath)
    {
        for (int index = 0; index < 32; index++)
        {
            var oldExtension = index == 0 ? ".mcfg-old" : $".mcfg-old-{index + 1}";
            var targetPath = Path.ChangeExtension(configurationPath, oldExtension);
            try
            {
                File.Move(configurationPath, targetPath);
            }
            catch
            {
                continue;
            }

            break;
        }
    }

    /// <summary>
    /// Runs in three passes: read every processor file into the dictionary, validate each processor
    /// in ascending Configuration.Index order, then add the survivors to the channel pool and swap
    /// their placeholder channels for the real ones. The dictionary is cleared first, so processors
    /// from an earlier load are dropped from it.
    /// </summary>
    private void AddProcessorsFromFolder(string folderPath, out bool hasBreakingChanges)
    {
        hasBreakingChanges = false;
        if (!Directory.Exists(folderPath)) return;

        HashSet<IProcessor> visitedPreprocessors = [];
        
        // A channel already in the pool passes. A missing one is accepted only as a placeholder
        // whose Id names a loaded processor, which is then validated in turn, so a processor fed
        // by an invalid one is rejected too. A missing non-placeholder throws
        // ChannelDeserializationException and an unknown placeholder throws
        // ChannelNotFoundException. The visited set returns at once for a processor already seen
        // in the current pass, which ends cycles instead of recursing forever.
        void ValidatePreprocessor(IProcessor preprocessor)
        {
            if (!visitedPreprocessors.Add(preprocessor))
                return;
                
            foreach (var ch in preprocessor.Configuration.AllChannels.Items.Select(t=>t.Channel).Where(@do => @do != null))
            {
                if (!ChannelPool.AvailableChannels.Contains(ch.Id))
                {
                    if (ch is not PlaceholderChannel)
                        throw new ChannelDeserializationException(ch.Id);
                    
                    if (!_preprocessors.TryGetValue(ch.Id, out preprocessor))
                        throw new ChannelNotFoundException(ch.Id);
                        
                    ValidatePreprocessor(preprocessor);
                }
            }
        }
            
        var filtered = new List<IProcessor>();
        
        _preprocessors.Clear();
        foreach (string measurementPath in EnumerateConfigurationFiles(folderPath))
        {
            AddMeasurementOrProcessorFromFileSafe<ProcessorConfiguration>(measurementPath, out var x);
            hasBreakingChanges |= x;
        }

        foreach (var processor in _preprocessors.Values.OrderBy(prc => prc.Configuration.Index))
        {
            try
            {
                // Cleared for each top-level processor, so a shared dependency is checked again
                // for every processor that uses it.
                visitedPreprocessors.Clear();
                ValidatePreprocessor(processor);
                filtered.Add(processor);
            }
            catch (ChannelNotFoundException e)
            {
                MessagingInteractions.ShowASubtleNotification(
                    $"Processor '{processor.Configuration.Name}' is ignored because the channel '{e.ChannelId}' was not found.",
                    NotificationSeverity.Warning);
            }
            catch (ChannelDeserializationException e)
            {
                MessagingInteractions.ShowASubtleNotification(
                    $"Processor '{processor.Configuration.Name}' is ignored, cannot deserialize the channel '{e.ChannelId}'.",
                    NotificationSeverity.Warning);
            }
        }

        // All survivors are added before any placeholder is swapped, because AvailableChannels.Get
        // must also find processors that come later in the list; e.g. if P1 uses a placeholder for
        // P2, P2 is only in the pool after this loop.
        foreach (var f in filtered)
        {
            AddProcessor(f);
        }
        
        foreach (var f in filtered)
        {
            foreach (var ch in f.Configuration.AllChannels.Items)
            {
                if (ch.Channel is PlaceholderChannel)
                    ch.Channel = ChannelPool.AvailableChannels.Get(ch.Channel.Id);
            }   
            
            // Reset after the channel swaps, which come after AddProcessor has already cleared the
            // flag.
            f.DirtTracker.IsAcquisitionAffected = false;
        }
        
    }

    /// <summary>
    /// Searches the folder and all subfolders; a missing folder leaves the flag false and adds
    /// nothing.
    /// </summary>
    public void AddMeasurementsFromFolder(string folderPath, out bool hasBreakingChanges)
    {
        hasBreakingChanges = false;
        if (!Directory.Exists(folderPath)) return;

        foreach (string measurementPath in EnumerateConfigurationFiles(folderPath))
        {
            AddMeasurementOrProcessorFromFileSafe<Configuration>(measurementPath, out var o);
            hasBreakingChanges |= o;
        }
    }

    private void AddMeasurement(IMeasurement measurement)
    {
        // Only names of measurements already in the pool are passed to Namer.MakeNameUnique, so
        // the name is checked against earlier additions only.
        var measurementNames = MeasurementPool.List.Items.Select(mmt => mmt.Configuration.Name);
        measurement.Configuration.Name = Namer.MakeNameUnique(measurement.Configuration.Name, measurementNames);
        measurement.DirtTracker.IsAcquisitionAffected = false;
        MeasurementPool.Add(measurement);
    }

    private void AddProcessor(IProcessor processor)
    {
        processor.DirtTracker.IsAcquisitionAffected = false;
        // The processor itself goes into AvailableChannels, where Get can later find it by Id.
        ChannelPool.AvailableChannels.Add(processor);
    }

    public string SaveMeasurement(Configuration configuration)
    {
        // The file name comes from the configuration's Name, so two configurations with the same
        // name write to the same path; the returned path can be kept for
        // DeleteAllMeasurementConfigurationsBut.
        var filePath = Path.Combine(_measurementDirectory, configuration.Name + _configurationFileExtension);
        configuration.SerializeToFile(filePath, ConfigurationSerializer);
        return filePath;
    }

    public string SaveProcessor(ProcessorConfiguration configuration)
    {
        var filePath = Path.Combine(_processorDirectory, configuration.Name + _configurationFileExtension);
        configuration.SerializeToFile(filePath, ConfigurationSerializer);
        return filePath;
    }

    public void RemoveFromPool(IMeasurement measurement) => MeasurementPool.Remove(measurement);

    public void DeleteAllMeasurementConfigurationsBut(HashSet<string> savedConfigurations)
        => DeleteAllConfigurationsBut(savedConfigurations, _measurementDirectory);

    public void DeleteAllProcessorConfigurationsBut(HashSet<string> savedConfigurations)
        => DeleteAllConfigurationsBut(savedConfigurations, _processorDirectory);

    /// <summary>
    /// Each found path is upper-cased with ToUpperInvariant before the lookup, so the set must hold
    /// upper-cased full paths unless it has a case-insensitive comparer. The file list is copied to
    /// an array first because files are deleted during the loop. A folder left empty by a deletion
    /// is removed too, but only that file's own folder, not its parents. Only IOException is caught
    /// and turned into an error notification.
    /// </summary>
    private void DeleteAllConfigurationsBut(HashSet<string> savedConfigurations, string configurationDirectory)
    {
        foreach (string filePath in EnumerateConfigurationFiles(configurationDirectory).ToArray())
        {
            if (!savedConfigurations.Contains(filePath.ToUpperInvariant()))
            {
                try
                {
                    File.Delete(filePath);
                }
                catch (IOException)
                {
                    MessagingInteractions.ShowASubtleNotification("Cannot delete " + filePath + ".",
                        NotificationSeverity.Error);
                    continue;
                }

                var directory = Path.GetDirectoryName(filePath);
                if (!Directory.GetFileSystemEntries(directory!).Any())
                {
                    try
                    {
                        Directory.Delete(directory);
                    }
                    catch (IOException)
                    {
                        MessagingInteractions.ShowASubtleNotification("Cannot delete " + directory + ".",
                            NotificationSeverity.Error);
                    }
                }
            }
        }
    }

    public bool HasMeasurement(IMeasurement measurement) => MeasurementPool.Contains(measurement);

    /// <summary>
    /// A missing folder yields an empty sequence rather than an exception; otherwise files are
    /// found lazily in all subfolders.
    /// </summary>
    private static IEnumerable<string> EnumerateConfigurationFiles(string folderPath)
    {
        return !Directory.Exists(folderPath)
            ? Enumerable.Empty<string>()
            : Directory.EnumerateFiles(folderPath, "*" + _configurationFileExtension,
                SearchOption.AllDirectories);
    }
    
    /// <summary>
    /// Tries to read StartedFrom for where the addition began and sends the measurement's API name,
    /// or Unknown; any failure is caught and reported to Checker, so telemetry cannot break adding
    /// a measurement.
    /// </summary>
    private void TrackMeasurementAdded(IMeasurement measurement)
    {
        try
        {
            MeasurementAddedTelemetryEvent.StartedFrom.TryGetValue(out var fromKind);

            _telemetry.SendEvent(new MeasurementAddedTelemetryEvent(measurement?.Description?.ApiName ?? "Unknown", fromKind));
        }
        catch (Exception ex)
        {
            Checker.ShouldNotBeHere(ex);
        }
    }
}
