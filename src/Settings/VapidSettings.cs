/*
 * Binds the "Vapid" section and registers a scoped NotificationService. It also registers a single
 * PushServiceClient that signs every push request with the configured VAPID keys and subject.
 */
using MelviZa.API.Services;
using Lib.Net.Http.WebPush;
using Lib.Net.Http.WebPush.Authentication;

namespace MelviZa.API.Settings;

static class VapidSettingsEx
{
    public static void ConfigureVapid(this WebApplicationBuilder builder)
    {
        builder.Services.Configure<VapidSettings>(builder.Configuration.GetSection("Vapid"));

        // VapidAuthentication uses this in-memory cache so signed VAPID tokens can be reused
        // instead of being recreated for each push.
        builder.Services.AddMemoryVapidTokenCache();

        builder.Services.AddScoped<NotificationService>();
        // Built once; the temporary scope exists only to read the scoped options snapshot. Keys
        // changed later in configuration are not picked up.
        builder.Services.AddSingleton(sp =>
        {
            using var scope = sp.CreateScope();

            var opt = scope.ServiceProvider.GetRequiredService<IOptionsSnapshot<VapidSettings>>();

            var pushClient = new PushServiceClient()
            {
                DefaultAuthentication = new VapidAuthentication(opt.Value.PublicKey, opt.Value.PrivateKey)
                {
                    Subject = opt.Value.Subject,
                    TokenCache = sp.GetRequiredService<IVapidTokenCache>()
                }
            };
            return pushClient;
        });
    }
}

public class VapidSettings
{
    /// <summary>
    /// When set, this is passed to VapidAuthentication as the contact subject.
    /// </summary>
    public string? Subject { get; set; }
    public string PublicKey { get; set; }
    public string PrivateKey { get; set; }
}
