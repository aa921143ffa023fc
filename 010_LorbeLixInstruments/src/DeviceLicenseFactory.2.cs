using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using LorbeLix.Foundation;
using ElriVik.TimeTagger;

namespace LorbeLix.Instruments;

/// <summary>
/// Provides means to create <see cref="DeviceLicense"/> objects.
/// </summary>
public static class DeviceLicenseFactory
{
    /// <summary>
    /// Creates an object of a derived class from <see cref="DeviceLicense"/> from a license hexadecimal string.
    /// </summary>
    /// <remarks>
    /// Every license is identified by a serial number. To keep them permanently on a TimeTagger device, use
    /// <see cref="DeviceLicenser.UpdateLicenses(IEnumerable{DeviceLicense})"/>.
    /// </remarks>
    /// <param name="hexLicenseString">
    /// The raw hexadecimal license string.
    /// </param>
    /// <returns>
    /// An object of a derived class from <see cref="DeviceLicense"/>.
    /// Use the 'Model' property to identify the actual type.
    /// </returns>
    /// <exception cref="DeviceLicenseException">
    /// Thrown if <paramref name="hexLicenseString"/> is invalid.
    /// </exception>
    public static DeviceLicense CreateDeviceLicenseFromHexString(string hexLicenseString)
    {
        // The hex form is decoded to JSON for parsing. The original hex string is kept because it
        // is what TT.flashLicense writes to the device.
        var license = CreateDeviceLicense(TT.extractDeviceLicense(hexLicenseString));

        license.HexLicenseString = hexLicenseString;

        return license;
    }

    internal static DeviceLicense CreateDeviceLicense(string licenseString)
    {
        try
        {
            // A JsonException is not caught here, so it propagates without a LicenseString.
            return CreateDeviceLicense(JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(licenseString)!);
        }
        catch (DeviceLicenseException e)
        {
            // The raw text is attached so callers can report it. The bare throw keeps the original
            // stack.
            e.LicenseString = licenseString;
            throw;
        }
    }

    public static DeviceLicense[] CreateDeviceLicenses(string licenseString)
    {
        try
        {
            // A single invalid entry fails the whole array. In that case LicenseString holds the
            // full list text, not just the failing entry.
            return JsonSerializer.Deserialize<List<Dictionary<string, JsonElement>>>(licenseString)!
                .Select(CreateDeviceLicense)
                .ToArray();
        }
        catch (DeviceLicenseException e)
        {
            e.LicenseString = licenseString;
            throw;
        }
    }

    private static DeviceLicense CreateDeviceLicense(Dictionary<string, JsonElement> licenseDictionary)
    {
        var modelString = licenseDictionary.GetSafeString("model");

        // Model names must match exactly, including case.
        var deviceLicense = modelString switch
        {
            "Time Tagger 20" => (DeviceLicense) new TimeTagger20License(licenseDictionary),
            "Time Tagger Ultra" => new TimeTaggerUltraLicense(licenseDictionary),
            "Time Tagger X" => new TimeTaggerXLicense(licenseDictionary),
            null => throw new DeviceLicenseException("Unexpected license. Cannot get device model."),
            _ => throw new DeviceLicenseException($"Unexpected license. Unknown device model '{modelString}'."),
        };

        return deviceLicense;
    }
}
