/*
 * Prefixes claim and role names with a tenant id and a dot. For example, tenant "t1" and name
 * "Admin" give "t1.Admin".
 */
namespace MelviZa.API.Security
{
    public static class TenantClaimHelper
    {
        public static string Compose(string tenantId, string claim) => $"{tenantId}.{claim}";
        public static string ComposeRole(string tenantId, string roleName) => $"{tenantId}.{roleName}";
        public static IEnumerable<string> ComposeMany(string tenantId, IEnumerable<string> claims) =>
            claims.Select(claim => Compose(tenantId, claim));
    }
}
