/*
 * Tracks instrument profiles by scanning two folder levels under a workspace root into a
 * DynamicData cache keyed by folder path, which the Profiles property exposes read-only to
 * subscribers. The first-level folder name decides the kind: the network profiles folder, a
 * serial-number pattern for a local profile, or the virtual folder. Adding, deleting, switching
 * the workspace and resetting all edit that one cache, so subscribers always see the folder
 * contents as last loaded or changed. The manager also reads and writes a per-serial
 * Configuration.json, and offers static helpers that force-delete or copy folder trees.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO.Abstractions;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using DynamicData;
using Microsoft.Extensions.Logging;
using LorbeLix.Foundation;
using LorbeLix.Foundation.Telemetry;
using LorbeLix.Primitives;
using LorbeLix.Primitives.Interactions;
using LorbeLix.Utilities.ProfileManagement.Legacy.DataObjects;
using FileAttributes = System.IO.FileAttributes;
using Path = System.IO.Path;

namespace LorbeLix.Utilities.ProfileManagement.Legacy;

public class LegacyProfilesManager : IProfilesManager
{
    private readonly SiDirectory _siDirectory;
    private readonly IMessagingInteractions _messaging;
    private readonly ITelemetryService _telemetry;
    private readonly IFileSystem _fileSystem;
    private const string _networkProfilesDirectoryName = "Network Profiles";
    private const string _virtualProfileDirectoryName = "Virtual";
    private const string _deviceConfigurationFileName = "Configuration.json";    
    /// <summary>
    /// Keyed by each preview's Path, so adding a preview whose path is already present replaces the
    /// entry instead of adding a duplicate.
    /// </summary>
    private readonly SourceCache<LegacyProfilePreview, string> _profilesSource;
    private readonly ILogger<Context> _logger = Context.Logger;
    /// <summary>
    /// Matches one or more 10-character alphanumeric serials joined by ", ", for example
    /// "AB12CD34EF" or "AB12CD34EF, 0123456789"; a 9-character name or ";" separator fails.
    /// </summary>
    private readonly Regex _serialNumberRegex = new("^[0-9A-Za-z]{10}(, [0-9A-Za-z]{10})*$");
    /// <summary>
    /// All profile and configuration paths are built from this value, so changing it without
    /// reloading would leave the cache pointing at another folder.
    /// </summary>
    private string _workspaceRoot;

    /// <summary>
    /// Each item from the source cache is cast to IProfilePreview, so callers can observe the
    /// profiles but cannot edit the cache.
    /// </summary>
    public IObservableCache<IProfilePreview, string> Profiles
    {
        get;
    }

    /// <summary>
    /// The cache and root must be set before LoadProfiles runs; the load has no catch here, so an
    /// IO error during the initial scan propagates out of the constructor.
    /// </summary>
    public LegacyProfilesManager(
        SiDirectory siDirectory, ITelemetryService telemetry, IMessagingInteractions messaging, IFileSystem fileSystem)
    {
        _siDirectory = siDirectory;
        _messaging = messaging;
        _telemetry = telemetry;
        _fileSystem = fileSystem;
        _profilesSource = new SourceCache<LegacyProfilePreview, string>(x => x.Path);
        _workspaceRoot = siDirectory.DefaultWorkspaceDirectory;
        _profilesSource.AddOrUpdate(LoadProfiles(_workspaceRoot));
        Profiles = _profilesSource.Connect().Transform(x => (IProfilePreview)x).AsObservableCache();
    }

    public ILocalProfilePreview AddOrGetLocalProfile(ProfileTagger tagger)
    {
        ILocalProfilePreview profile = null!;
        // Lookup and insert run inside one Edit call, so subscribers receive a single change set,
        // and the lambda assigns the result before Edit returns.
        _profilesSource.Edit(cache =>
        {
            ILocalProfilePreview[] localProfiles = cache.Items.OfType<ILocalProfilePreview>().ToArray();
            ILocalProfilePreview? existingProfile = localProfiles.FirstOrDefault(p => p.Tagger == tagger);
            if (existingProfile != null)
            {
                profile = existingProfile;
                return;
            }
            
            // A new profile's folder is root/serial/resolution for a local tagger or
            // root/Virtual/Standard for the virtual tagger; the folder itself is not created here.
            var newProfile = new LegacyLocalProfilePreview(
                _fileSystem.Path.Combine(_workspaceRoot, GetProfilePath(tagger)), tagger.ToString(), tagger,
                _siDirectory, _telemetry, _fileSystem);
            cache.AddOrUpdate(newProfile);
            profile = newProfile;
        });
        return profile;
    }

    public INetworkProfilePreview GetOrCreateNetworkProfile(
        string profileName, IReadOnlyList<NetworkProfileTagger> taggers)
    {
        // The sanitized name is used both as the folder name and as the display name; each call
        // builds a new preview and leaves the cache unchanged.
        string sanitizedName = PathEx.Sanitize(profileName);
        string rootPath = _fileSystem.Path.Combine(_workspaceRoot, _networkProfilesDirectoryName, sanitizedName);
        return new LegacyNetworkProfilePreview(rootPath, sanitizedName, taggers, _siDirectory, _telemetry, _fileSystem);
    }

    public void DeleteProfile(IProfilePreview profile)
    {
        // Only previews already held in the cache are accepted; anything else throws before any
        // file is touched.
        if (profile is not LegacyProfilePreview profilePreview ||
            !_profilesSource.Items.Contains(profilePreview))
        {
            throw new ArgumentException("This profile is not managed by this manager.");
        }

        // Files are erased before the cache entry is removed, so if Erase throws the profile stays
        // listed.
        profilePreview.Erase();
        _profilesSource.Remove(profilePreview);
    }

    /// <summary>
    /// The sanitized base name is made unique against the names of every cached profile, whatever
    /// its kind.
    /// </summary>
    public string SuggestUniqueProfileName(string baseName) => Namer.MakeNameUnique(
        PathEx.Sanitize(baseName), _profilesSource.Items.Select(p => p.Name));

    public IProfilePreview? GetProfileByName(string name)
    {
        // The query is sanitized like stored names and matched case-insensitively; the first match
        // wins.
        string sanitizedName = PathEx.Sanitize(name);
        return _profilesSource.Items.FirstOrDefault(p =>
            p.Name.Equals(sanitizedName, StringComparison.OrdinalIgnoreCase));
    }

    public void SetWorkspaceRoot(string path)
    {
        // The comparison is ordinal and case-sensitive, so the same folder written in another case
        // still triggers a reload.
        if (_workspaceRoot == path)
        {
            return;
        }

        // The root is switched before loading, so on a read failure it still points at the new
        // path while the cache becomes empty.
        _workspaceRoot = path;
        LegacyProfilePreview[] profiles;
        try
        {
            // LoadProfiles is lazy, so ToArray forces the directory scan inside the try and lets
            // its IO errors be caught here.
            profiles = LoadProfiles(_workspaceRoot).ToArray();
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
        {
            string errorMessage = $"Reading workspace {_workspaceRoot} failed due to {e.GetType()}: {e.Message}" +
                                  $"{Environment.NewLine}" +
                                  "Please make sure the directory and its content are readable " +
                                  "and contain no symbolic directory links.";
            _messaging.ShowAnError(errorMessage, "Error", e);
            profiles = [];
        }

        // Clear and refill happen in one Edit, so subscribers see one change set rather than an
        // empty list followed by the new one.
        _profilesSource.Edit(cache =>
        {
            cache.Clear();
            cache.AddOrUpdate(profiles);
        });
    }

    public void ResetWorkspace()
    {
        IDirectoryInfo workspace = _fileSystem.DirectoryInfo.New(_workspaceRoot);
        // Attributes are reset to Normal across the tree first, so read-only entries do not block
        // the recursive delete; the empty folder is then recreated and every cached profile
        // dropped.
        if (workspace.Exists)
        {
            ForceDeleteDirectory(workspace, true);
        }

        workspace.Create();
        _profilesSource.Clear();
    }

    /// <summary>
    /// Yields profiles lazily; a missing workspace yields nothing, and every second-level folder is
    /// offered to TryLoadProfile, which reports unrecognized folders.
    /// </summary>
    private IEnumerable<LegacyProfilePreview> LoadProfiles(string workspacePath)
    {
        if (!_fileSystem.Directory.Exists(workspacePath))
        {
            yield break;
        }

        foreach (string firstLevelSubdirectory in _fileSystem.Directory.EnumerateDirectories(workspacePath))
        {
            string firstLevelDirectoryName = _fileSystem.Path.GetFileName(firstLevelSubdirectory);
            foreach (string secondLevelSubdirectory in
                     _fileSystem.Directory.EnumerateDirectories(firstLevelSubdirectory))
            {
                // Exclude .backup directories
                if (secondLevelSubdirectory.EndsWith(".backup"))
                    continue;

                string secondLevelDirectoryName = _fileSystem.Path.GetFileName(secondLevelSubdirectory);
                if (TryLoadProfile(
                        firstLevelDirectoryName, secondLevelDirectoryName,
                        secondLevelSubdirectory, out LegacyProfilePreview? profile))
                {
                    yield return profile;
                }
                else
                {
                    Checker.ShouldNotBeHere(
                        "Unknown entity in the profiles folder found: {UserProfileFolder}/{UserProfileSubfolder}",
                        new object[] { firstLevelDirectoryName, secondLevelDirectoryName });
                }
            }
        }
    }

    /// <summary>
    /// Checks run in order: the network profiles folder name (case-insensitive), then the serial
    /// pattern, then the virtual folder name. An unmatched name returns false without logging,
    /// while any exception, such as a missing or malformed tag sources file, is logged as a warning
    /// and also returns false.
    /// </summary>
    private bool TryLoadProfile(
        string firstLevelDirectoryName, string secondLevelDirectoryName, string secondLevelPath,
        [NotNullWhen(true)] out LegacyProfilePreview? profile)
    {
        try
        {
            if (firstLevelDirectoryName.Equals(_networkProfilesDirectoryName, StringComparison.OrdinalIgnoreCase))
            {
                // A null list or null entry makes the following Select fail inside the try, so it
                // is handled by the catch below.
                IEnumerable<TagSourceDto?> sourceDtos = JsonSerializer.Deserialize<IEnumerable<TagSourceDto?>>(
                    _fileSystem.File.ReadAllText(SiDirectory.GetTagSourcesFilePath(secondLevelPath)))!;
                profile = new LegacyNetworkProfilePreview(
                    secondLevelPath, secondLevelDirectoryName,
                    sourceDtos.Select(
                        source => new NetworkProfileTagger (source!.SerialNumber, source.Name, source.Model))
                        .ToList(),
                    _siDirectory, _telemetry, _fileSystem);
                return true;
            }

            if (_serialNumberRegex.IsMatch(firstLevelDirectoryName))
            {
                // For a first-level folder "AB12CD34EF" and a subfolder "R1", this gives the name
                // "AB12CD34EF (R1)", with "R1" used as the resolution.
                string profileName = firstLevelDirectoryName + " (" + secondLevelDirectoryName + ")";
                string deviceSerial = firstLevelDirectoryName;
                string resolution = secondLevelDirectoryName;
                var tagger = new LocalProfileTagger(deviceSerial, resolution);
                profile = new LegacyLocalProfilePreview(
                    secondLevelPath, profileName, tagger,
                    _siDirectory, _telemetry, _fileSystem);
                return true;
            }

            if (firstLevelDirectoryName.Equals(_virtualProfileDirectoryName, StringComparison.OrdinalIgnoreCase))
            {
                var tagger = new VirtualProfileTagger();
                profile = new LegacyLocalProfilePreview(
                    secondLevelPath, _virtualProfileDirectoryName, tagger,
                    _siDirectory, _telemetry, _fileSystem);
                return true;
            }
        }
        catch (Exception exception)
        {
            _logger.LogWarning(
                exception, "The profile {FirstLevelDirectoryName}/{SecondLevelDirectoryName} could not be loaded: {Message}",
                firstLevelDirectoryName, secondLevelDirectoryName, exception.Message);
        }
        
        profile = null;
        return false;
    }

    public DeviceConfiguration? GetDeviceConfiguration(string serial)
    {
        // The file sits at root/serial/Configuration.json, next to that serial's resolution
        // subfolders.
        string configurationPath = _fileSystem.Path.Combine(_workspaceRoot, serial, _deviceConfigurationFileName);
        try
        {
            // A false return yields null, while any exception, including one from ToObject, is
            // rethrown as InvalidOperationException naming the path.
            if (Serializer.TryDeserialize(_fileSystem, configurationPath, out DeviceConfigurationDto? configuration))
            {
                return configuration.ToObject();
            }
            
            return null;
        }
        catch (Exception exception)
        {
            throw new InvalidOperationException(
                $"Failed to read device configuration from {configurationPath}.", exception);
        }
    }

    public void SaveDeviceConfiguration(string serial, DeviceConfiguration configuration)
    {
        string configurationPath = _fileSystem.Path.Combine(_workspaceRoot, serial, _deviceConfigurationFileName);
        // The DTO is stamped with version 1 before writing, and the message delegate is built only
        // if Safe.Call asks for it.
        var dto = DeviceConfigurationDto.FromObject(configuration);
        Safe.Call(
            () => Serializer.Serialize(_fileSystem, configurationPath, dto), 
            () => $"Cannot write the device configuration to '{configurationPath}'.");
    }

    /// <summary>
    /// Returns a path relative to the workspace root built with System.IO.Path; any tagger type
    /// other than local or virtual throws ArgumentException.
    /// </summary>
    private static string GetProfilePath(ProfileTagger tagger) => tagger switch
    {
        LocalProfileTagger localTagger => Path.Combine(localTagger.Serial, localTagger.Resolution),
        VirtualProfileTagger => Path.Combine(_virtualProfileDirectoryName, "Standard"),
        _ => throw new ArgumentException($"Unknown profile tagger type: {tagger.GetType().FullName}")
    };
    
    /// <summary>
    /// Attributes are reset on the whole tree even when recursive is false.
    /// </summary>
    public static void ForceDeleteDirectory(IDirectoryInfo directory, bool recursive = false)
    {
        SetFileAttribute(directory, FileAttributes.Normal);
        directory.Delete(recursive);
    }

    public static void ForceDeleteDirectory(IFileSystem fileSystem, string directory, bool recursive = false)
    {
        ForceDeleteDirectory(fileSystem.DirectoryInfo.New(directory), recursive);
    }

    /// <summary>
    /// Copies files first and then recurses into subfolders depth-first. With overwrite false, an
    /// existing target file makes CopyTo throw, which leaves a partial copy behind.
    /// </summary>
    public static void CopyDirectory(
        IFileSystem fileSystem, string sourceDir, string targetDir, bool overwrite = false)
    {
        IDirectoryInfo directoryInfo = fileSystem.DirectoryInfo.New(sourceDir);
        if (!directoryInfo.Exists)
        {
            throw new System.IO.DirectoryNotFoundException(sourceDir);
        }

        fileSystem.Directory.CreateDirectory(targetDir);

        foreach (IFileInfo fileInfo in directoryInfo.GetFiles())
        {
            string destinationFilePath = fileSystem.Path.Combine(targetDir, fileInfo.Name);
            fileInfo.CopyTo(destinationFilePath, overwrite);
        }

        foreach (IDirectoryInfo subdirectory in directoryInfo.GetDirectories())
        {
            string destinationSubDir = fileSystem.Path.Combine(targetDir, subdirectory.Name);
            CopyDirectory(fileSystem, subdirectory.FullName, destinationSubDir, overwrite);
        }
    }

    /// <summary>
    /// Sets the folder's own attributes before walking its files and then its subfolders.
    /// </summary>
    private static void SetFileAttribute(IDirectoryInfo directory, FileAttributes fileAttribute)
    {
        directory.Attributes = fileAttribute;
        foreach (IFileInfo file in directory.GetFiles())
        {
            file.Attributes = fileAttribute;
        }

        foreach (IDirectoryInfo subdirectory in directory.GetDirectories())
        {
            SetFileAttribute(subdirectory, fileAttribute);
        }
    }
}
