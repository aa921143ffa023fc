/*
 * Describes a saved profile folder without loading it: measurement names from the .mcfg files
 * under Measurements, channel names and impedance from Channels.cfg, and the newest file write
 * time. These are read once at construction from the original path, so they do not follow later
 * renames or disk changes. LoadFullProfile points SiDirectory at the folder, lets the subclass
 * create the profile, and fills it through LegacyProfile.Load. Erase deletes the folder.
 */
using System.IO;
using System.Text.Json;
using LorbeLix.Foundation.Telemetry;
using LorbeLix.Instruments.Flavors;
using LorbeLix.Primitives;

namespace LorbeLix.Utilities.ProfileManagement.Legacy;

public abstract class LegacyProfilePreview(
    string path, string name, SiDirectory siDirectory, ITelemetryService telemetry) : IProfilePreview
{
    protected readonly SiDirectory SiDirectory = siDirectory;
    protected readonly ITelemetryService Telemetry = telemetry;
    
    protected abstract LegacyProfile CreateInstance(IDeviceFlavor deviceFlavor);

    public string Path { get; protected set; } = path;

    public string Name { get; protected set; } = name;

    public IReadOnlyList<ProfileMeasurement> Measurements { get; } = LoadMeasurements(System.IO.Path.Combine(path, "Measurements"));

    public IList<ProfileChannel> Channels { get; } = LoadChannels(System.IO.Path.Combine(path, "Channels.cfg"));

    public DateTime? LastModified { get; } = GetLastModified(path);

    public bool Exists => Directory.Exists(Path);
    
    private static List<ProfileMeasurement> LoadMeasurements(string measurementsPath)
    {
        if (!Directory.Exists(measurementsPath)) return [];

        return [.. Directory.EnumerateFiles(measurementsPath, "*.mcfg").Select(file =>
            new ProfileMeasurement(System.IO.Path.GetFileNameWithoutExtension(file)))];
    }
    
    private static List<ProfileChannel> LoadChannels(string channelsPath)
    {
        if (!File.Exists(channelsPath)) return [];

        // A JSON null yields an empty list; malformed JSON throws from the constructor.
        return JsonSerializer.Deserialize<IEnumerable<ChannelPreview>>(File.ReadAllText(channelsPath))
            ?.Select(ch => new ProfileChannel(ch.DisplayName, ch.IsImpedanceHigh)).ToList() ?? [];
    }
    
    /// <summary>
    /// Latest write time of any file in the tree, or null when the folder is missing or holds no
    /// files.
    /// </summary>
    private static DateTime? GetLastModified(string path) => !Directory.Exists(path)
        ? null
        : Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)
            .Select(f => (DateTime?)Directory.GetLastWriteTime(f)).DefaultIfEmpty().Max();
    
    public virtual IProfile LoadFullProfile(IDeviceFlavor device)
    {
        // SetWorkspace must come first, because Load reads every file through SiDirectory paths.
        SiDirectory.SetWorkspace(Path);
        return LegacyProfile.Load(CreateInstance(device), SiDirectory, Telemetry);
    }
    
    public void Erase()
    {
        DirectoryInfo dir = new(Path);
        if (!dir.Exists) return;
        
        LegacyProfilesManager.ForceDeleteDirectory(dir, recursive: true);
        
        // if the parent of the deleted dir is a network hw workspace dir and is now empty, delete it
        DirectoryInfo? parent = dir.Parent;
        // The parent is deleted only when it is empty after the removal, and without recursion.
        if (parent is not null && parent.Exists && !parent.EnumerateFileSystemInfos().Any())
        {
            LegacyProfilesManager.ForceDeleteDirectory(parent, recursive: false);
        }
    }
}
