/*
 * Reports a licence error to the user, with DeviceLicenseFactory attaching the failing licence
 * text through the internal setter.
 */
using LorbeLix.Foundation;

namespace LorbeLix.Instruments;

public class DeviceLicenseException : FriendlyException
{
    /// <summary>
    /// Null if the license was not sucessfully extracted.
    /// </summary>
    public string? LicenseString { get; internal set; }

    public DeviceLicenseException(string message) : base(message) { }
    public DeviceLicenseException(string message, Exception innerException) : base(message, innerException) { }
}
