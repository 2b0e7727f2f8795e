/*
 * Provider-specific TenantDb subclasses for MySQL and SQL Server that only pass the session and
 * options to the base context.
 */
using Microsoft.EntityFrameworkCore;

namespace MelviZa.API.Database.Tenants;

public class MySqlTenantDb : TenantDb
{
    public MySqlTenantDb(Session session, DbContextOptions options) : base(session, options)
    {
    }

}
public class SqlServerTenantDb : TenantDb
{
    public SqlServerTenantDb(Session session, DbContextOptions options) : base(session, options)
    {
    }

}
