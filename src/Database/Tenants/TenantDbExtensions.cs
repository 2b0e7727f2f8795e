/*
 * Registers a tenant context per scope, connected to a database named after the application and
 * the current session's tenant, and exposes the same instance as TenantDb.
 */
namespace MelviZa.API.Database.Tenants;

using MelviZa.API.Settings;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using System;

// Extension per utilizzare inline in Program.cs la configurazione
// EntityFramework sul type Tenant parametrizzabile
public static class TenantDbExtensions
{
    public static IServiceCollection AddTenantDb<TTenantDb>(
        this IServiceCollection services,
        Func<IServiceProvider, DbContextOptions, TTenantDb> factory)
        where TTenantDb : TenantDb
    {
        services.AddScoped(sp =>
        {
            var session = sp.GetRequiredService<Session>();
            var dbSettings = sp.GetRequiredService<IOptions<DatabaseSettings>>().Value;
            // For a session whose TenantId is 0001, the name is Global.AppName followed by _0001.
            var dbname = Global.AppName + "_" + session.TenantId;
            var options = new DbConnectionBuilder(dbname, dbSettings).Build();

            return factory(sp, options);
        });
        // Resolves to the TTenantDb of the same scope, so both services share one context.
        services.AddScoped<TenantDb>(sp => sp.GetRequiredService<TTenantDb>());
        return services;
    }
}
