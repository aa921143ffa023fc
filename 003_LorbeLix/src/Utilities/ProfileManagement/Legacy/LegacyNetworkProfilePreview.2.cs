/*
 * Previews a profile kept under a network hardware folder and can rename it by moving that folder
 * to a sibling with the new name. Loading the full profile creates a LegacyNetworkProfile, whose
 * save also writes to the folder named by Name.
 */
using System.IO;
using LorbeLix.Foundation.Telemetry;
using LorbeLix.Instruments.Flavors;
using LorbeLix.Primitives;

namespace LorbeLix.Utilities.ProfileManagement.Legacy;

public class LegacyNetworkProfilePreview(
    string path, string name, IReadOnlyList<NetworkProfileTagger> taggers, SiDirectory siDirectory, ITelemetryService telemetry)
    : LegacyProfilePreview(path, name, siDirectory, telemetry), INetworkProfilePreview
{
    public IReadOnlyList<NetworkProfileTagger> Taggers => taggers;

    /// <summary>
    /// Switches to a new profile of the same network hardware, but a different name.
    /// </summary>
    /// <param name="newName">The new name.</param>
    public void Rename(string newName)
    {
        if (Name.Equals(newName, StringComparison.Ordinal))
            return;
        
        // A case-only change such as "lab" to "Lab" finds its own folder on a case-insensitive
        // file system, so the existence check below is bypassed for it.
        bool isCaseChangeOnly = Name.Equals(newName, StringComparison.OrdinalIgnoreCase);

        string newPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Path)!, newName);
        if (Directory.Exists(newPath) && !isCaseChangeOnly)
        {
            throw new ArgumentException("A profile with this name already exists.");
        }

        // Path and Name are updated only after the move succeeds, so a failed move leaves this
        // instance unchanged.
        Directory.Move(Path, newPath);
        
        // update this instance
        Path = newPath;
        Name = newName;
    }

    protected override LegacyProfile CreateInstance(IDeviceFlavor deviceFlavor)
    {
        // Name is passed before Path, matching the LegacyNetworkProfile constructor's order.
        return new LegacyNetworkProfile(Name, Path, deviceFlavor, SiDirectory, Telemetry);
    }
}
