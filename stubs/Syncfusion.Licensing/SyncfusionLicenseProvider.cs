// Stand-in for the Syncfusion.Licensing package, which is not served here. It only keeps the key
// that App registers; it checks nothing and unlocks nothing.
namespace Syncfusion.Licensing;

public static class SyncfusionLicenseProvider
{
    public static string? RegisteredLicenseKey { get; private set; }

    public static void RegisterLicense(string licenseKey) => RegisteredLicenseKey = licenseKey;
}
