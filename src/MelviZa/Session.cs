namespace MelviZa;

/// <summary>
/// The current request's user and tenant (scoped). Filled per request by the start from the
/// NameIdentifier claim and the X-Tenant-Id header; workers set TenantId themselves.
/// </summary>
public class Session
{
    public string? UserId { get; set; }
    public string? TenantId { get; set; }
}
