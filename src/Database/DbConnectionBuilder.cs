using System.Diagnostics;
using MelviZa.API.Settings;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using MySqlConnector;

namespace MelviZa.API.Database;

// Classe per la costruzione delle opzioni del setup EntityFramework crea connessioni MySql e SqlServer per TENANT e SICUREZZA
public sealed class DbConnectionBuilder
{
    private string _dbname;
    private DatabaseSettings _settings;
    public DbConnectionBuilder(string dbname, DatabaseSettings settings)
    {
        _dbname = dbname;
        _settings = settings;
    }
    // Restituisce le opzioni di connessione al DB
    // Se il provider non è SqlServer costruisce una stringa di connesione per mysql (utilizzata come predefinita!)
    public DbContextOptions Build()
    {
        // Piu comunicazioni sulle connessioni in caso di debug
        var builder = new DbContextOptionsBuilder();
        // When a debugger is attached, detailed errors and parameter values go into the logs, so
        // this branch must stay limited to debugging sessions.
        if (Debugger.IsAttached)
            builder = builder.EnableDetailedErrors(true).EnableSensitiveDataLogging(true);

        // With no host, the options carry no provider at all, and any context built from them
        // fails on first use rather than here.
        if (_settings.Host == null) return builder.Options;

        // The match is exact and case-sensitive, so any other value, null included, falls through
        // to MySQL.
        if (_settings.Provider == "SqlServer")
        {
            var csb = new SqlConnectionStringBuilder
            {
                DataSource = _settings.Host,
                UserID = _settings.Username,
                Password = _settings.Password,
                InitialCatalog = _dbname,
                Encrypt = true,
                TrustServerCertificate = false,
                Authentication = SqlAuthenticationMethod.SqlPassword
            };
            // Compatibility level 100 makes EF Core emit SQL for older SQL Server versions, and
            // collection parameters are sent as separate scalar parameters.
            builder = builder.UseSqlServer(csb.ConnectionString, o => o.UseCompatibilityLevel(100).TranslateParameterizedCollectionsToParameters());
        }
        else
        {
            // Con MySQL possiamo avere un server config senza porta esplicita
            var hostPort = _settings.Host.Split(':');
            var csb = new MySqlConnectionStringBuilder
            {
                Server = hostPort[0],
                UserID = _settings.Username,
                Password = _settings.Password,
                Database = _dbname,
            };
            if (hostPort.Length > 1)
                csb.Port = uint.Parse(hostPort[1]);
            // AutoDetect opens a connection to read the server version, so Build fails if the
            // server is unreachable.
            builder = builder.UseMySql(csb.ConnectionString, ServerVersion.AutoDetect(csb.ConnectionString), options => options.TranslateParameterizedCollectionsToParameters().EnablePrimitiveCollectionsSupport());
        }
        return builder.Options;

    }
}
