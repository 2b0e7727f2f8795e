/*
 * Builds the SQL Server security context for EF Core design-time tools, using SQL authentication
 * and a database named Global.AppName plus _SICUREZZE.
 */
namespace MelviZa.API.Database.Security;

using MelviZa.API.Settings;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

public class SqlSecurityDbContextFactory : IDesignTimeDbContextFactory<SqlServerSecurityDb>
{
    public SqlServerSecurityDb CreateDbContext(string[] args)
    {
        DbConnectionBuilder connectionBuilder = new DbConnectionBuilder(Global.AppName + "_SICUREZZE", new DatabaseSettings()
        {
            Provider = "SqlServer",
            Host = "localhost,1433",
            Username = "sa",
            Password = Environment.GetEnvironmentVariable("DB_PASSWORD") ?? "<DB_PASSWORD>",
            IntegratedSecurity = false
        });
        return new SqlServerSecurityDb(connectionBuilder.Build());
    }
}
