/*
 * Severity levels for a device license status, ranging from information through success and
 * warning to error.
 */
namespace LorbeLix.Main.LandingPage.Cards.DeviceLicensing;

public enum LicenseStatusKind
{
    Information,
    Success,
    Warning,
    Error,
}
