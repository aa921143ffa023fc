using System;
using LorbeLix.Foundation;

namespace LorbeLix.Instruments;

/// <summary>
/// Represents a device license exception.
/// </summary>
public class DeviceLicenseException : FriendlyException
{
    /// <summary>
    /// Gets the license string.
    /// </summary>
    public string? LicenseString { get; internal set; }

    /// <summary>
    /// Initializes a new instance of <see cref="DeviceLicenseException"/>.
    /// </summary>
    /// <param name="message">The exception message.</param>
    public DeviceLicenseException(string message) : base(message)
    {
    }

    /// <summary>
    /// Initializes a new instance of <see cref="DeviceLicenseException"/>.
    /// </summary>
    /// <param name="message">The exception message.</param>
    /// <param name="innerException">The inner exception object.</param>
    public DeviceLicenseException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
