// Stand-in for Syncfusion.Licensing (stubs/Syncfusion), written from the program's one call.
// The program passes a placeholder key. This stand-in neither checks, stores nor accepts a key and
// grants no licence; there is nothing here that a licence check could read as "licensed".
namespace Syncfusion.Licensing;

public static class SyncfusionLicenseProvider
{
    /// <summary>Does nothing: no key is accepted and no licence is granted.</summary>
    public static void RegisterLicense(string licenseKey)
    {
    }
}
