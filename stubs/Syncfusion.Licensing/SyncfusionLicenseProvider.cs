// Stand-in for the NuGet package Syncfusion.Licensing, which no registry here serves. It only keeps
// the key the start registers; it checks nothing and grants nothing.
namespace Syncfusion.Licensing;

public static class SyncfusionLicenseProvider
{
    public static string? RegisteredKey { get; private set; }

    public static void RegisterLicense(string licenseKey) => RegisteredKey = licenseKey;
}
