/*
 * Keeps an observable cache of profile previews built from a two-level workspace folder tree, and
 * creates, finds, deletes and reloads them. LoadProfiles walks each first-level directory and
 * hands every second-level directory to TryLoadProfile. TryLoadProfile uses the first-level name
 * to classify it as a network profile, a serial-numbered local profile or the virtual profile.
 * Results enter _profilesSource, keyed by path, and Profiles republishes them as IProfilePreview.
 * Per-device configuration is a JSON file under the serial's directory, mapped through
 * DeviceConfigurationDto, and static helpers delete and copy directory trees.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.RegularExpressions;
using DynamicData;
using Microsoft.Extensions.Logging;
using LorbeLix.Foundation;
using LorbeLix.Foundation.Telemetry;
using LorbeLix.Instruments;
using LorbeLix.Primitives;
using LorbeLix.Primitives.Interactions;
using LorbeLix.Utilities.ProfileManagement.Legacy.DataObjects;

namespace LorbeLix.Utilities.ProfileManagement.Legacy;

public class LegacyProfilesManager : IProfilesManager
{
    public IObservableCache<IProfilePreview, string> Profiles { get; }

    private readonly SiDirectory _siDirectory;
    private readonly IMessagingInteractions _messaging;
    private readonly ITelemetryService _telemetry;

    private const string _networkProfilesDirectoryName = "Network Profiles";
    private const string _virtualProfileDirectoryName = "Virtual";
    private const string _deviceConfigurationFileName = "Configuration.json";

    /// <summary>
    /// Keyed by the preview's Path, so loading the same directory again updates an entry instead of
    /// adding a second one.
    /// </summary>
    private readonly SourceCache<LegacyProfilePreview, string> _profilesSource = new(x => x.Path);
    private readonly ILogger<Context> _logger = Context.Logger;
    /// <summary>
    /// Accepts one or more ten-character alphanumeric serials separated by ", ". For example
    /// "AB12345678" and "AB12345678, CD12345678" match, while "AB123" does not.
    /// </summary>
    private readonly Regex _serialNumberRegex = new("^[0-9A-Za-z]{10}(, [0-9A-Za-z]{10})*$");

    /// <summary>
    /// Root from which every profile path and device configuration path is built; only
    /// SetWorkspaceRoot changes it after construction.
    /// </summary>
    private string _workspaceRoot;

    public LegacyProfilesManager(SiDirectory siDirectory, ITelemetryService telemetry, IMessagingInteractions messaging)
    {
        _siDirectory = siDirectory;
        _messaging = messaging;
        _telemetry = telemetry;

        _workspaceRoot = siDirectory.DefaultWorkspaceDirectory;
        // Loads directly, without the IOException/UnauthorizedAccessException handling of
        // InitProfileSources, so such errors here reach the caller of the constructor.
        _profilesSource.AddOrUpdate(LoadProfiles(_workspaceRoot));
        // Built once from the source, so later adds, removes and clears on _profilesSource flow
        // through to subscribers of Profiles.
        Profiles = _profilesSource.Connect().Transform(x => (IProfilePreview)x).AsObservableCache();
    }

    public ILocalProfilePreview CreateLocalProfile(ProfileTagger tagger)
    {
        // GetProfilePath resolves this to root/serial/resolution or root/Virtual/Standard. The
        // preview is returned without being added to _profilesSource.
        return new LegacyLocalProfilePreview(Path.Combine(_workspaceRoot, GetProfilePath(tagger)), tagger.ToString(), tagger, _siDirectory, _telemetry);
    }

    public INetworkProfilePreview GetOrCreateNetworkProfile(string profileName, IReadOnlyList<NetworkProfileTagger> taggers)
    {
        // The sanitized name serves as both the directory name under Network Profiles and the
        // display name.
        var sanitized = PathEx.Sanitize(profileName);
        return new LegacyNetworkProfilePreview(Path.Combine(_workspaceRoot, _networkProfilesDirectoryName, sanitized), sanitized, taggers, _siDirectory, _telemetry);
    }

    public void DeleteProfile(IProfilePreview profile)
    {
        // Accepts only previews held in this cache; any other IProfilePreview throws.
        if (profile is not LegacyProfilePreview legacyProfilePreview || !_profilesSource.Items.Contains(legacyProfilePreview))
            throw new ArgumentException("This profile is not managed by this manager.");

        // Erase runs first, so if it throws, the profile stays listed in the cache.
        legacyProfilePreview.Erase();
        _profilesSource.Remove(legacyProfilePreview);
    }

    public string SuggestUniqueProfileName(string baseName)
    {
        // Compares against the names of every cached profile, whatever its kind.
        return Namer.MakeNameUnique(PathEx.Sanitize(baseName), _profilesSource.Items.Select(p => p.Name));
    }
    
    public IProfilePreview? GetProfileByName(string name)
    {
        var sanitizedName = PathEx.Sanitize(name);
        // The comparison ignores case, so "abc" finds a profile named "ABC"; the first match is
        // returned.
        return _profilesSource.Items.FirstOrDefault(p => p.Name.Equals(sanitizedName, StringComparison.OrdinalIgnoreCase));
    }

    public void SetWorkspaceRoot(string path)
    {
        // Plain string equality, so the same folder written differently, for example with other
        // casing, still triggers a reload.
        if (_workspaceRoot == path)
            return;

        _workspaceRoot = path;
        // Cleared before loading, so profiles from the previous root never stay listed.
        _profilesSource.Clear();
        InitProfileSources();
    }

    public void ResetWorkspace()
    {
        var directory = new DirectoryInfo(_workspaceRoot);
        // ForceDeleteDirectory clears attributes before the recursive delete. The root is then
        // recreated empty and the cache emptied to match it.
        if (directory.Exists)
            LegacyProfilesManager.ForceDeleteDirectory(directory, true);
        directory.Create();

        _profilesSource.Clear();
    }

    private void InitProfileSources()
    {
        try
        {
            // LoadProfiles is lazy, so directory enumeration errors surface during AddOrUpdate and
            // are caught here. Errors in a single profile are already handled inside
            // TryLoadProfile.
            _profilesSource.AddOrUpdate(LoadProfiles(_workspaceRoot));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            var message = $"Reading workspace {_workspaceRoot} failed due to {exception.GetType()}: {exception.Message}{Environment.NewLine}Please make sure the directory and its content are readable and contain no symbolic directory links.";
            _messaging.ShowAnError(message, "Error", exception);
        }
    }

    private IEnumerable<LegacyProfilePreview> LoadProfiles(string workspacePath)
    {
        // A missing workspace yields no profiles instead of throwing.
        if (!Directory.Exists(workspacePath))
            yield break;

        foreach (var firstLevelPath in Directory.EnumerateDirectories(workspacePath))
        {
            var firstLevelDirectoryName = Path.GetFileName(firstLevelPath);

            // Only directories are visited, so files such as Configuration.json in a serial
            // directory never become profiles.
            foreach (var secondLevelPath in Directory.EnumerateDirectories(firstLevelPath))
            {
                // Second-level directories whose path ends in .backup are skipped before
                // classification.
                if (secondLevelPath.EndsWith(".backup"))
                    continue;
                var secondLevelDirectoryName = Path.GetFileName(secondLevelPath);

                if (TryLoadProfile(firstLevelDirectoryName, secondLevelDirectoryName, secondLevelPath, out var profile))
                    yield return profile;
                else
                    Checker.ShouldNotBeHere("Unknown entity in the profiles folder found: " + firstLevelDirectoryName + "/" + secondLevelDirectoryName);
            }
        }
    }

    private bool TryLoadProfile(string firstLevelDirectoryName, string secondLevelDirectoryName, string secondLevelPath, [NotNullWhen(true)] out LegacyProfilePreview? profile)
    {
        try
        {
            // The first-level name decides the kind, tested in this order: Network Profiles
            // (ignoring case), then the serial-number pattern, then Virtual (ignoring case).
            if (firstLevelDirectoryName.Equals(_networkProfilesDirectoryName, StringComparison.OrdinalIgnoreCase))
            {
                // A network profile needs a readable tag-sources JSON list. A missing or malformed
                // file throws, and a JSON null makes Select throw; both are caught and logged
                // below.
                var sources = JsonSerializer.Deserialize<IEnumerable<TagSourceDto>>(File.ReadAllText(SiDirectory.GetTagSourcesFilePath(secondLevelPath)))!;
                profile = new LegacyNetworkProfilePreview(secondLevelPath, secondLevelDirectoryName, sources.Select(source => new NetworkProfileTagger(source.SerialNumber, source.Name, source.Model)).ToList(), _siDirectory, _telemetry);
                return true;
            }
            else if (_serialNumberRegex.IsMatch(firstLevelDirectoryName))
            {
                var serialNumber = firstLevelDirectoryName;
                // The second-level name is taken as the resolution. For example AB12345678/High
                // gives the display name "AB12345678 (High)".
                var resolution = secondLevelDirectoryName;
                ProfileTagger tagger = new LocalProfileTagger(serialNumber, resolution);
                profile = new LegacyLocalProfilePreview(secondLevelPath, serialNumber + " (" + resolution + ")", tagger, _siDirectory, _telemetry);
                return true;
            }
            else if (firstLevelDirectoryName.Equals(_virtualProfileDirectoryName, StringComparison.OrdinalIgnoreCase))
            {
                ProfileTagger tagger = new VirtualProfileTagger();
                // Every second-level directory under Virtual gets the display name "Virtual"; only
                // its path, the cache key, tells them apart.
                profile = new LegacyLocalProfilePreview(secondLevelPath, _virtualProfileDirectoryName, tagger, _siDirectory, _telemetry);
                return true;
            }
        }
        catch (Exception exception)
        {
            // Each failure is logged and becomes a false result, so one broken profile does not
            // stop the rest from loading.
            _logger.LogWarning(exception, "The profile {FirstLevelDirectoryName}/{SecondLevelDirectoryName} could not be loaded: {Message}", firstLevelDirectoryName, secondLevelDirectoryName, exception.Message);
        }

        // Reached after a caught exception or when the first-level name fits none of the three
        // kinds.
        profile = null;
        return false;
    }

    public DeviceConfiguration? GetDeviceConfiguration(string serial)
    {
        // Reads root/serial/Configuration.json and returns null whenever TryDeserialize reports
        // failure.
        if (!Serializer.TryDeserialize<DeviceConfigurationDto>(Path.Combine(_workspaceRoot, serial, _deviceConfigurationFileName), out var dto))
            return null;
        return dto.ToObject();
    }

    public void SaveDeviceConfiguration(string serial, DeviceConfiguration configuration)
    {
        var path = Path.Combine(_workspaceRoot, serial, _deviceConfigurationFileName);
        var dto = DeviceConfigurationDto.FromObject(configuration);
        Serializer.Serialize(path, dto);
    }

    private static string GetProfilePath(ProfileTagger tagger)
    {
        // Any other tagger type throws ArgumentException.
        return tagger switch
        {
            LocalProfileTagger local => Path.Combine(local.Serial, local.Resolution),
            VirtualProfileTagger => Path.Combine(_virtualProfileDirectoryName, "Standard"),
            _ => throw new ArgumentException("Unknown profile tagger type: " + tagger.GetType().FullName),
        };
    }

    public static void ForceDeleteDirectory(DirectoryInfo directory, bool recursive = false)
    {
        // Attributes are reset to Normal across the whole tree first, because read-only entries
        // would make Delete fail. With recursive false, a non-empty directory still fails to
        // delete.
        LegacyProfilesManager.SetFileAttribute(directory, FileAttributes.Normal);
        directory.Delete(recursive);
    }

    public static void ForceDeleteDirectory(string directory, bool recursive = false)
    {
        ForceDeleteDirectory(new DirectoryInfo(directory), recursive);
    }

    public static void CopyDirectory(string sourceDir, string targetDir, bool overwrite = false)
    {
        var sourceDirectory = new DirectoryInfo(sourceDir);
        if (!sourceDirectory.Exists)
        {
            throw new DirectoryNotFoundException(sourceDir);
        }
        
        // CreateDirectory leaves an existing target in place. Files already there make CopyTo
        // throw an IOException unless overwrite is true.
        Directory.CreateDirectory(targetDir);
        
        foreach (var file in sourceDirectory.GetFiles())
        {
            var targetFilePath = Path.Combine(targetDir, file.Name);
            file.CopyTo(targetFilePath, overwrite);
        }

        // Recurses depth-first, so the whole tree is rebuilt under targetDir with the same
        // relative names.
        foreach (var subDirectory in sourceDirectory.GetDirectories())
        {
            var newTargetDirectory = Path.Combine(targetDir, subDirectory.Name);
            CopyDirectory(subDirectory.FullName, newTargetDirectory, overwrite);
        }
    }

    /// <summary>
    /// Applies the attribute to the directory, its files and, through recursion, every descendant.
    /// Each child's files and the child itself are set again after its recursive call returns.
    /// </summary>
    private static void SetFileAttribute(DirectoryInfo directory, FileAttributes fileAttribute)
    {
        directory.Attributes = fileAttribute;

        foreach (var file in directory.GetFiles())
            file.Attributes = fileAttribute;

        foreach (var childDirectory in directory.GetDirectories())
        {
            SetFileAttribute(childDirectory, fileAttribute);

            foreach (var file in childDirectory.GetFiles())
                file.Attributes = fileAttribute;

            childDirectory.Attributes = fileAttribute;
        }
    }
}
