/*
 * Two provider-specific subclasses of SecurityDb, so each design-time factory and its migrations
 * can target a distinct context type.
 */
using Microsoft.EntityFrameworkCore;

namespace MelviZa.API.Database.Security;

public class MySqlSecurityDb : SecurityDb
{
    public MySqlSecurityDb(DbContextOptions options) : base(options)
    {
    }

}
public class SqlServerSecurityDb : SecurityDb
{
    public SqlServerSecurityDb(DbContextOptions options) : base(options)
    {
    }

}
