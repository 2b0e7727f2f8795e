/*
 * Registers the Syncfusion license from Syncfusion:License. When the value is missing or blank, no
 * license is registered.
 */
using Syncfusion.Licensing;

namespace MelviZa.API.Settings;

static class SyncfusionSettingsEx
{
    public static void ConfigureSyncfusion(this WebApplicationBuilder builder)
    {
        string? key = builder.Configuration["Syncfusion:License"];

        if (string.IsNullOrWhiteSpace(key) is false)
            SyncfusionLicenseProvider.RegisterLicense(key);
    }
}
