/*
 * Builds the MySQL security context for EF Core design-time tools such as migrations, using a
 * database named Global.AppName plus _SICUREZZE.
 */
namespace MelviZa.API.Database.Security;

using MelviZa.API.Settings;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

public class MySqlSecurityDbContextFactory : IDesignTimeDbContextFactory<MySqlSecurityDb>
{
    public MySqlSecurityDb CreateDbContext(string[] args)
    {
        // No Provider is set, so DbConnectionBuilder takes its MySQL branch and splits
        // localhost:3306 into server and port. The password comes from DB_PASSWORD when that
        // variable is defined.
        DbConnectionBuilder connectionBuilder = new DbConnectionBuilder(Global.AppName + "_SICUREZZE", new DatabaseSettings()
        {
            Host = "localhost:3306",
            Username = "root",
            Password = Environment.GetEnvironmentVariable("DB_PASSWORD") ?? "<DB_PASSWORD>",
            IntegratedSecurity = false
        });
        return new MySqlSecurityDb(connectionBuilder.Build());
    }
}
