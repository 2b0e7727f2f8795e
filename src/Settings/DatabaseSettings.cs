/*
 * Binds the "Database" configuration section to DatabaseSettings. Most of its properties are
 * init-only, so they can only be set by binding or at construction.
 */
using MelviZa.API.Database;

namespace MelviZa.API.Settings;


public static class DatabaseSettingsEx
{
    public static void ConfigureDatabase(this WebApplicationBuilder builder)
    {
        builder.Services.Configure<DatabaseSettings>(builder.Configuration.GetSection("Database"));
    }

}

public class DatabaseSettings
{
    /// <summary>
    /// Unlike the other properties, Provider has a normal setter, so it can still be changed after
    /// binding.
    /// </summary>
    public string? Provider { get; set; }
    public string? Host { get; init; }
    public bool IntegratedSecurity { get; init; }
    public string? Username { get; init; }
    public string? Password { get; init; }
    public string? SslKey { get; init; }
    public string? SslCertificate { get; init; }
}
