/*
 * Previews a locally stored profile folder; when the full profile is requested, it builds a plain
 * LegacyProfile for the chosen device flavor from the same path and name.
 */
using LorbeLix.Foundation.Telemetry;
using LorbeLix.Instruments.Flavors;
using LorbeLix.Primitives;

namespace LorbeLix.Utilities.ProfileManagement.Legacy;

public class LegacyLocalProfilePreview(
    string path, string name, ProfileTagger tagger, SiDirectory siDirectory, ITelemetryService telemetry) : LegacyProfilePreview(path, name, siDirectory, telemetry), ILocalProfilePreview
{
    public ProfileTagger Tagger => tagger;

    protected override LegacyProfile CreateInstance(IDeviceFlavor deviceFlavor)
    {
        return new LegacyProfile(Path, Name, deviceFlavor, SiDirectory, Telemetry);
    }
}
