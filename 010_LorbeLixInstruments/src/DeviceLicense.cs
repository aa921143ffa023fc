/*
 * Builds licence objects from a deserialised DeviceLicenseDto, with one subclass per device model.
 * FPGA-based models add an FPGA ID, and the X model adds data rate and feed-forward. Times in the
 * DTO are seconds counted from DeviceLicenseDto.ReferenceTime and are converted to DateTimeOffset
 * once, in the base constructor.
 */
using LorbeLix.Foundation;

namespace LorbeLix.Instruments;

public abstract class DeviceLicense
{
    public string? LicenseHex { get; init; }
    public Model Model {get;}
    public string SerialNumber {get;}
    public Edition Edition {get;}
    public int[] Channels {get;}
    public DateTimeOffset? Timestamp {get;}
    public ulong? TimestampSeconds {get;}
    public DateTimeOffset? ExpirationTime {get;}
    /// <summary>
    /// A licence that expires is a temporary one.
    /// </summary>
    public bool IsTemporary => ExpirationTime.HasValue;

    private protected DeviceLicense(DeviceLicenseDto dto)
    {
        Model = dto.Model;
        SerialNumber = dto.Serial;
        Edition = dto.Edition;
        Channels = dto.Channels;
       
        // The raw seconds are kept as well; Timestamp is set only when they are present, so it can
        // be null.
        TimestampSeconds = dto.TimestampSeconds;
        if (dto.TimestampSeconds.HasValue)
        {
            var timestamp = TimestampSecondsToDateTime(dto.TimestampSeconds.Value);

            // the timestamp as a standard Zulu string, ISO 8601, UTC time zone
            // the literal Z serves as the UTC time zone designator, like      the string '+00:00'
            // the literal T separates date and time units
            const string _format = "yyyy-MM-ddTHH:mm:ssZ";
            
            // The converted time is formatted back and compared with the library's own timestamp
            // text; a mismatch is reported through Checker.ShouldNotBeHere, but the converted
            // value is still stored.
            var timestampString = timestamp.ToString(_format);
            // Compare with the timestamp string returned from the library
            if (timestampString != dto.Timestamp)
            {
                Checker.ShouldNotBeHere("Internal timestamp inconsistency: '{TimestampString}' != {TimestampStringLicense}",
                                        [timestampString,
                                        dto.Timestamp]);
            }
            Timestamp = timestamp;
        }
        
        if (dto.ExpiresSeconds.HasValue)
        {
            ExpirationTime = TimestampSecondsToDateTime(dto.ExpiresSeconds.Value);
        }
    }

    /// <summary>
    /// Nullable comparison: if either licence has no Timestamp, the result is false.
    /// </summary>
    public bool IsNewerThan(DeviceLicense anotherLicense) => Timestamp > anotherLicense.Timestamp;

    private static DateTimeOffset TimestampSecondsToDateTime(ulong timestampSeconds)
        => DeviceLicenseDto.ReferenceTime + TimeSpan.FromSeconds(timestampSeconds);
}

public sealed class TimeTagger20License : DeviceLicense
{
    internal TimeTagger20License(DeviceLicenseDto dto)
        : base(dto)
    {
    }
}

public abstract class FpgaDeviceLicense : DeviceLicense
{
    public ulong FpgaId { get; }

    private protected FpgaDeviceLicense(DeviceLicenseDto dto)
        : base(dto)
    {
        // Without an FPGA ID the constructor throws DeviceLicenseException, so no FPGA licence
        // object exists without one.
        if (!dto.FpgaId.HasValue)
        {
            throw new DeviceLicenseException("Unexpected license, cannot get the device FPGA ID.");
        }
        FpgaId = dto.FpgaId.Value;
    }
}

public sealed class TimeTaggerUltraLicense : FpgaDeviceLicense
{
    internal TimeTaggerUltraLicense(DeviceLicenseDto dto)
        : base(dto)
    {
    }
}

public sealed class TimeTaggerXLicense : FpgaDeviceLicense
{
    public DataRate DataRate { get; }
    public bool FeedForward { get; }

    internal TimeTaggerXLicense(DeviceLicenseDto dto)
        : base(dto)
    {
        // A missing rate counts as Standard; Base and Custom are reported through
        // Checker.ShouldNotBeHere but kept.
        DataRate = dto.Rate ?? DataRate.Standard;
        if (DataRate == DataRate.Base || DataRate == DataRate.Custom)
        {
            Checker.ShouldNotBeHere("Unexpected data rate {DataRate} in the license of device {SerialNumber}",
                                      [this.DataRate, SerialNumber]);
        }
        // A missing feed-forward flag becomes false.
        FeedForward = dto.FeedForward ?? default;
    }
}
