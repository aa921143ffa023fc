/*
 * Turns licence text into DeviceLicense objects. Hex goes through TT.extractDeviceLicense into
 * JSON, which is deserialised into DeviceLicenseDto, and the device model picks the licence
 * subclass. A JSON list is grouped by serial number into one DeviceLicenseSet per device. JSON and
 * validation failures surface as DeviceLicenseException carrying the input text in LicenseString.
 */
namespace LorbeLix.Instruments;

using Loggers = Foundation.Context;

using System.Text.Json;


using LorbeLix.Foundation;
using ElriVik.TimeTagger;

public static class DeviceLicenseFactory
{
    /// <exception cref="DeviceLicenseException" />
    public static DeviceLicense CreateDeviceLicenseFromHexString(string licenseHex)
        => CreateDeviceLicense(TT.extractDeviceLicense(licenseHex), licenseHex);

    /// <exception cref="DeviceLicenseException" />
    internal static DeviceLicense CreateDeviceLicense(string licenseJson, string? licenseHex = null)
    {
        try
        {
            var dto = DeserializeRequired<DeviceLicenseDto>(licenseJson);
            return CreateDeviceLicense(dto, licenseHex);
        }
        catch (DeviceLicenseException ex)
        {
            // The exception from the licence constructors gets the JSON attached and is rethrown
            // with a bare throw, which keeps its stack trace.
            ex.LicenseString = licenseJson;
            throw;
        }
        catch (JsonException ex)
        {
            throw new DeviceLicenseException($"Unexpected license format. {ex.Message}")
            {
                LicenseString = licenseJson
            };
        }
    }

    /// <exception cref="DeviceLicenseException" />
    public static DeviceLicenseSet[] CreateDeviceLicenseSets(string licensesJson)
    {
        List<DeviceLicenseDto> dtos;
        try
        {
            dtos = DeserializeRequired<List<DeviceLicenseDto>>(licensesJson);
        }
        catch (JsonException ex)
        {
            throw new DeviceLicenseException($"Unexpected license format. {ex.Message}")
            {
                LicenseString = licensesJson
            };
        }
        try
        {
            // An empty list yields an empty array, and the first failing licence stops the whole
            // batch.
            return dtos.Select(dto => CreateDeviceLicense(dto, null))
                .GroupBy(license => license.SerialNumber)
                .Select(licenseSet => CreateDeviceLicenseSet(licenseSet.ToArray()))
                .ToArray();
        }
        catch (DeviceLicenseException ex)
        {
            // The whole list text is attached, not the single entry that failed.
            ex.LicenseString = licensesJson;
            throw;
        }
    }

    /// <exception cref="DeviceLicenseException" />
    private static DeviceLicenseSet CreateDeviceLicenseSet(IReadOnlyList<DeviceLicense> licenses)
    {
        DeviceLicense licensePermanent, licenseTemporary;
        try
        {
            // SingleOrDefault throws InvalidOperationException when more than one licence matches,
            // for example two temporary licences for one serial; when none match it gives null.
            licensePermanent = licenses.SingleOrDefault(license => !license.IsTemporary)!;
            licenseTemporary = licenses.SingleOrDefault(license => license.IsTemporary)!;
        }
        catch (InvalidOperationException ex)
        {
            throw new DeviceLicenseException("Unexpected licenses. A device reported more than one permanent or more than one temporary license.", ex);
        }
        if (licensePermanent == null)
        {
            throw new DeviceLicenseException("Unexpected licenses. A device reported no permanent license.");
        }
        // A temporary licence older than the permanent one is only reported, and the set is still
        // returned; if either lacks a Timestamp, IsNewerThan is false and nothing is reported.
        if (licenseTemporary != null && licensePermanent.IsNewerThan(licenseTemporary))
        {
            Checker.ShouldNotBeHere("Temporary license of {Serial} is older than permanent license", [licensePermanent.SerialNumber]);
        }
        return new DeviceLicenseSet(licensePermanent, licenseTemporary);
    }

    /// <exception cref="DeviceLicenseException" />
    private static DeviceLicense CreateDeviceLicense(DeviceLicenseDto dto, string? licenseHex)
    {
        // LicenseHex is set only on the hex path, so licences from a JSON list get null; models
        // other than these three throw.
        DeviceLicense result = dto.Model switch
        {
            Model.TT20 => new TimeTagger20License(dto)
            {
                LicenseHex = licenseHex
            },

            Model.TTUltra => new TimeTaggerUltraLicense(dto)
            {
                LicenseHex = licenseHex
            },

            Model.TTX => new TimeTaggerXLicense(dto)
            {
                LicenseHex = licenseHex
            },

            _ => throw new DeviceLicenseException($"Unexpected license. Unknown device model '{dto.Model}'.")
        };
        return result;
    }

    private static T DeserializeRequired<T>(string json)
    {
        // A JSON literal null deserialises to null, which becomes a JsonException so callers
        // handle it like any other format error.
        return JsonSerializer.Deserialize<T>(json) ?? throw new JsonException($"Deserialization of {typeof(T).Name} returned null.");
    }
}
