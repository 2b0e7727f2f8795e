// Stand-in for the NuGet package Lib.AspNetCore.WebPush, which no registry here serves: registers an
// IVapidTokenCache (from the served Lib.Net.Http.WebPush) that keeps VAPID tokens in IMemoryCache
// until they expire.
using Lib.Net.Http.WebPush.Authentication;
using Microsoft.Extensions.Caching.Memory;

namespace Microsoft.Extensions.DependencyInjection;

public static class WebPushServiceCollectionExtensions
{
    public static IServiceCollection AddMemoryVapidTokenCache(this IServiceCollection services)
    {
        services.AddMemoryCache();
        services.AddSingleton<IVapidTokenCache, MemoryVapidTokenCache>();
        return services;
    }
}

internal sealed class MemoryVapidTokenCache(IMemoryCache cache) : IVapidTokenCache
{
    public string? Get(string audience) => cache.Get<string>(audience);

    public void Put(string audience, DateTimeOffset expiration, string token) => cache.Set(audience, token, expiration);
}
