using MelviZa.API.Database.Tenants;
using MelviZa.API.Database.Tenants.Models;
using MelviZa.Storage;

namespace MelviZa.Entity;

public static class LogEx
{
    /// <summary>
    /// Adds and saves a log entry; texts longer than their column are cut to it.
    /// </summary>
    public static async Task LogAsync(this TenantDb db, OperationType operation, string category, string eventId, string? userId, CancellationToken cancellationToken = default)
    {
        db.Add(new LogEntry
        {
            Timestamp = DateTime.Now,
            ContextId = Cut(operation.ToString(), 32),
            CategoryId = Cut(category, 255),
            EventId = Cut(eventId, 255),
            UserId = userId is null ? null : Cut(userId, 250),
        });
        await db.SaveChangesAsync(cancellationToken);
    }

    private static string Cut(string text, int length) => text.Length > length ? text[..length] : text;
}
