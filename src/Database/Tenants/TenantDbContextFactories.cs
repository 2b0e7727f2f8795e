namespace MelviZa.API.Database.Tenants;

using MelviZa.API.Settings;
using Microsoft.EntityFrameworkCore.Design;

/// <summary>
/// Used only by the EF Core design-time tools to create the tenant contexts for migrations. Every
/// tenant database has the same schema, so the administration tenant "A000" stands for all.
/// </summary>
public class MySqlTenantDbContextFactory : IDesignTimeDbContextFactory<MySqlTenantDb>
{
    public MySqlTenantDb CreateDbContext(string[] args)
    {
        DbConnectionBuilder connectionBuilder = new DbConnectionBuilder(Global.AppName + "_A000", new DatabaseSettings()
        {
            Host = "localhost:3306",
            Username = "root",
            Password = Environment.GetEnvironmentVariable("DB_PASSWORD") ?? "<DB_PASSWORD>",
            IntegratedSecurity = false
        });
        return new MySqlTenantDb(new Session { TenantId = "A000" }, connectionBuilder.Build());
    }
}

public class SqlTenantDbContextFactory : IDesignTimeDbContextFactory<SqlServerTenantDb>
{
    public SqlServerTenantDb CreateDbContext(string[] args)
    {
        DbConnectionBuilder connectionBuilder = new DbConnectionBuilder(Global.AppName + "_A000", new DatabaseSettings()
        {
            Provider = "SqlServer",
            Host = "localhost,1433",
            Username = "sa",
            Password = Environment.GetEnvironmentVariable("DB_PASSWORD") ?? "<DB_PASSWORD>",
            IntegratedSecurity = false
        });
        return new SqlServerTenantDb(new Session { TenantId = "A000" }, connectionBuilder.Build());
    }
}
