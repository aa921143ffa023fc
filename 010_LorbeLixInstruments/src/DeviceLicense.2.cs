using System;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using LorbeLix.Foundation;

namespace LorbeLix.Instruments;

/// <summary>
/// Base class for device licenses.
/// </summary>
/// <remarks>
/// You cannot instantiate directly instances of this class.
/// The following classes are the concrete implementation of this class:
/// * <see cref="TimeTagger20License"/>.
/// * <see cref="TimeTaggerUltraLicense"/>.
/// * <see cref="TimeTaggerXLicense"/>.
/// </remarks>
public abstract class DeviceLicense
{
    /// <summary>
    /// Gets the device model.
    /// </summary>
    public abstract Model Model { get; }

    /// <summary>
    /// The hexadecimal license string.
    /// </summary>
    public string HexLicenseString { get; internal set; }

    /// <summary>
    /// The dictionary of JSON elements that constitute the device license.
    /// </summary>
    protected Dictionary<string, JsonElement> LicenseDictionary { get; set; }

    /// <summary>
    /// Gets the device serial number.
    /// </summary>
    public string SerialNumber { get; }

    /// <summary>
    /// Gets the device edition.
    /// </summary>
    public Edition Edition { get; }

    /// <summary>
    /// Gets the channels connected to the device.
    /// </summary>
    /// <remarks>
    /// It is an array of positive numbers [1, N] (one-based monotonic numbering).
    /// </remarks>
    public int[] Channels { get; }

    /// <summary>
    /// Gets the time when the license was issued.
    /// </summary>
    /// <returns>
    /// The time when the license was issued.
    /// If this object does not support the timestamp value, then the method returns 'null'.
    /// </returns>
    public DateTimeOffset? Timestamp
    {
        get
        {
            var timestampSeconds = TimestampSeconds;

            if (!timestampSeconds.HasValue)
            {
                return null;
            }

            // The value comes from "timestamp seconds". The "timestamp" string is only
            // cross-checked, and a mismatch logs a warning without changing the result.
            var timestamp = TimestampSecondsToDateTime(timestampSeconds.Value);
            var timestampFromSeconds = timestamp.ToString("yyyy-MM-ddTHH:mm:ssZ");
            var timestampString = LicenseDictionary.GetSafeString("timestamp");

            if (timestampFromSeconds != timestampString)
            {
                Context.Logger.LogWarning($"Internal timestamp inconsistency: '{timestampFromSeconds}' != {timestampString}");
            }

            return timestamp;
        }
    }

    /// <summary>
    /// Gets the time when the license was issued in seconds since the start of the epoch.
    /// </summary>
    /// <returns>
    /// The time when the license was issued.
    /// If this object does not support the timestamp seconds value, then the method returns 'null'.
    /// </returns>
    public ulong? TimestampSeconds
    {
        // Null when the key is absent. Timestamp, IsSameOrBetterThan and the flash report all
        // depend on this.
        get => LicenseDictionary.GetSafeULong("timestamp seconds");
    }

    /// <summary>
    /// Gets the expiration time of the license.
    /// </summary>
    /// <returns>
    /// The expiration time of the license or 'null' if the license does not expire.
    /// </returns>
    public DateTimeOffset? ExpirationTime
    {
        get
        {
            // Same 2020-based epoch as the issue timestamp. Without the key, the license has no
            // expiry.
            var expirationSeconds = LicenseDictionary.GetSafeULong("expires seconds");

            return expirationSeconds switch
            {
                not null => TimestampSecondsToDateTime(expirationSeconds.Value),
                _ => null,
            };
        }
    }

    /// <summary>
    /// Initializes a new instance of <see cref="DeviceLicense"/>.
    /// </summary>
    /// <param name="licenseDictionary">The dictionary of JSON elements that constitute the device license.</param>
    /// <exception cref="DeviceLicenseException">
    /// If the hexadecimal license is invalid.
    /// </exception>
    protected DeviceLicense(Dictionary<string, JsonElement> licenseDictionary)
    {
        // Set first, because the reads below and the derived constructors use it.
        this.LicenseDictionary = licenseDictionary;

        SerialNumber = LicenseDictionary.GetSafeString("serial") ??
            throw new DeviceLicenseException("Unexpected license, cannot get the device serial number.");

        var editionString = LicenseDictionary.GetSafeString("edition") ??
            throw new DeviceLicenseException("Unexpected license, cannot get the device edition.");

        // Hyphens are removed before matching, so "A-B" must match a member named AB. The match is
        // case-sensitive, and Enum.TryParse also accepts numeric strings.
        if (!Enum.TryParse(editionString.Replace("-", ""), out Edition edition))
        {
            throw new DeviceLicenseException($"Unexpected license, cannot parse the device edition '{editionString}'.");
        }

        this.Edition = edition;
        Channels = LicenseDictionary.GetSafeIntArray("channels") ??
            throw new DeviceLicenseException("Unexpected license, cannot get the device channels.");
    }

    /// <summary>
    /// Deduce whether the license is equal to or is a superset of or redundant with respect to another license.
    /// </summary>
    /// <param name="anotherLicense">
    /// Another license to compare with.
    /// </param>
    /// <returns>
    /// Returns 'true' if this license is equal to or is a superset of or redundant with respect to another license, and 'false' otherwise.
    /// </returns>
    public bool IsSameOrBetterThan(DeviceLicense anotherLicense)
    {
        // Only issue timestamps are compared; edition and channels play no part. A null timestamp
        // ranks below any value, and two nulls compare equal, which gives true.
        return Nullable.Compare(Timestamp, anotherLicense.Timestamp) >= 0;
    }

    /// <summary>
    /// 3600 seconds is one hour past the epoch start. Values outside the TimeSpan or DateTimeOffset
    /// range throw.
    /// </summary>
    private static DateTimeOffset TimestampSecondsToDateTime(ulong timestampSeconds)
    {
        // 2020-01-01T00:00:00Z is the epoch start for the timestamp seconds.
        return new DateTimeOffset(2020, 1, 1, 0, 0, 0, TimeSpan.Zero) + TimeSpan.FromSeconds(timestampSeconds);
    }
}
