/*
 * Binds the "Microsoft" section and builds a Microsoft Graph public client application. Its user
 * token cache is stored in a file through the MSAL cache helper. Cache storage properties are
 * built per scope from the settings. The client is built once, on first use, and reuses those
 * properties.
 */
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensions.Msal;

namespace MelviZa.API.Settings;

static class MicrosoftSettingsEx
{
    public static void ConfigureMicrosoft(this WebApplicationBuilder builder)
    {
        builder.Services.Configure<MicrosoftSettings>(builder.Configuration.GetSection("Microsoft"));

        builder.Services.AddScoped<StorageCreationProperties>(sp =>
        {
            // The default is assigned to the snapshot's own settings object for this scope.
            var settings = sp.GetRequiredService<IOptionsSnapshot<MicrosoftSettings>>().Value;
            // Without a TokenCache section, the cache is the file "token_cache" in the working folder.
            settings.TokenCache ??= new()
            {
                CacheFileName = "token_cache",
                CacheDirectory = ".",
                WithLinuxUnprotectedFiles = true
            };

            var propertiesBuilder = new StorageCreationPropertiesBuilder(settings.TokenCache.CacheFileName, settings.TokenCache.CacheDirectory);

            // With this flag, the cache file is written on Linux without keyring encryption.
            if (settings.TokenCache.WithLinuxUnprotectedFiles)
                propertiesBuilder.WithLinuxUnprotectedFile();

            return propertiesBuilder.Build();
        });

        // Because this is a singleton, Graph and TokenCache are read only on first resolution.
        // Later configuration changes do not affect it.
        builder.Services.AddSingleton<IPublicClientApplication>(sp =>
        {
            // IOptionsSnapshot and StorageCreationProperties are scoped, so they are resolved from a temporary scope.
            using var scope = sp.CreateScope();
            var settings = scope.ServiceProvider.GetRequiredService<IOptionsSnapshot<MicrosoftSettings>>().Value;
            // A missing Graph section surfaces only when the client is first requested, not at
            // startup.
            if (settings.Graph is null)
                throw new NullReferenceException("Servizio MS Graph non configurato.");

            IPublicClientApplication clientApp = PublicClientApplicationBuilder
                .Create(settings.Graph.ClientId)
                .Build();

            // This blocks until the async cache helper is created, because the service factory
            // must return synchronously.
            var cacheHelper = MsalCacheHelper.CreateAsync(scope.ServiceProvider.GetRequiredService<StorageCreationProperties>()).ConfigureAwait(false).GetAwaiter().GetResult();


            // Registering the cache keeps user tokens in the file across restarts of the
            // application.
            cacheHelper.RegisterCache(clientApp.UserTokenCache);

            return clientApp;
        });
    }

}

class MicrosoftSettings
{
    public GraphSettings? Graph { get; set; }
    public TokenCacheSettings? TokenCache { get; set; }
}

class GraphSettings
{
    public required string ClientId { get; set; }

}

class TokenCacheSettings
{
    public required string CacheFileName { get; set; }
    public required string CacheDirectory { get; set; }
    public bool WithLinuxUnprotectedFiles { get; set; }
}
