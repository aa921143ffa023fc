/*
 * Saves a network-hardware profile into a folder named after its current Name, so a rename takes
 * effect on disk at save time. If saving fails, the previous path and workspace are restored
 * before the exception is rethrown.
 */
using LorbeLix.Foundation.Telemetry;
using LorbeLix.Instruments.Flavors;
using LorbeLix.Primitives;
using System.IO;

namespace LorbeLix.Utilities.ProfileManagement.Legacy;

public class LegacyNetworkProfile : LegacyProfile
{
    public LegacyNetworkProfile(string name, string path, IDeviceFlavor deviceFlavor, SiDirectory siDirectory,
        ITelemetryService telemetry) : base(path, name, deviceFlavor, siDirectory, telemetry)
    {
    }

    protected override void SaveCore()
    {
        // under the hood, move the profile on disk
        string previousPath = Path;
        // Sibling of the current folder named by Name, e.g. …\HW\Old with Name "New" becomes
        // …\HW\New. The workspace is repointed there before the base save writes into it.
        Path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Path)!, Name);
        SiDirectory.SetWorkspace(Path);
        try
        {
            base.SaveCore();
        }
        catch (Exception)
        {
            // Restore path if saving fails
            Path = previousPath;
            SiDirectory.SetWorkspace(Path);
            throw;
        }
    }
}
