using System.Collections.Generic;
using System.Text.Json;

namespace LorbeLix.Instruments;

// ---------------------------------------------------------------------------

/// <summary>
/// Represents a Time Tagger 20 license.
/// </summary>
public sealed class TimeTagger20License : DeviceLicense
{
    /// <summary>
    /// Gets the device model.
    /// </summary>
    public override Model Model => Model.TT20;

    /// <summary>
    /// Initializes a new instance of  <see cref="TimeTagger20License"/>.
    /// </summary>
    /// <param name="licenseDictionary">The dictionary of JSON elements that constitute the device license.</param>
    /// <exception cref="DeviceLicenseException">
    /// If the hexadecimal license is invalid.
    /// </exception>
    internal TimeTagger20License(Dictionary<string, JsonElement> licenseDictionary) :
        base(licenseDictionary)
    { }
}

// ---------------------------------------------------------------------------

/// <summary>
/// Represents a Time Tagger Ultra license.
/// </summary>
public sealed class TimeTaggerUltraLicense : DeviceLicense
{
    /// <summary>
    /// Gets the device model.
    /// </summary>
    public override Model Model => Model.TTUltra;

    /// <summary>
    /// Gets the FPGA ID.
    /// </summary>
    public ulong FpgaId { get; }

    /// <summary>
    /// Initializes a new instance of  <see cref="TimeTaggerUltraLicense"/>.
    /// </summary>
    /// <param name="licenseDictionary">The dictionary of JSON elements that constitute the device license.</param>
    /// <exception cref="DeviceLicenseException">
    /// If the hexadecimal license is invalid.
    /// </exception>
    internal TimeTaggerUltraLicense(Dictionary<string, JsonElement> licenseDictionary) :
        base(licenseDictionary)
    {
        // The base constructor runs first, so a missing serial, edition or channels is reported
        // before a missing FPGA ID. The FPGA ID is required because DeviceLicenser builds the
        // license server URLs for this model from the serial number and this value.
        FpgaId = LicenseDictionary.GetSafeULong("fpga id") ??
            throw new DeviceLicenseException("Unexpected license, cannot get the device FPGA ID.");
    }
}

// ---------------------------------------------------------------------------

/// <summary>
/// Represents a Time Tagger X license.
/// </summary>
public sealed class TimeTaggerXLicense : DeviceLicense
{
    /// <summary>
    /// Gets the device model.
    /// </summary>
    public override Model Model => Model.TTX;

    /// <summary>
    /// Gets the FPGA ID.
    /// </summary>
    public ulong FpgaId { get; }

    /// <summary>
    /// Initializes a new instance of  <see cref="TimeTaggerXLicense"/>.
    /// </summary>
    /// <param name="licenseDictionary">The dictionary of JSON elements that constitute the device license.</param>
    /// <exception cref="DeviceLicenseException">
    /// If the hexadecimal license is invalid.
    /// </exception>
    internal TimeTaggerXLicense(Dictionary<string, JsonElement> licenseDictionary) :
        base(licenseDictionary)
    {
        // Required for the same reason as for the Ultra license: it is part of the license server
        // URL for this model.
        FpgaId = LicenseDictionary.GetSafeULong("fpga id") ??
            throw new DeviceLicenseException("Unexpected license, cannot get the device FPGA ID.");
    }
}
