/*
 * Defines tenant log rows: when an event of a category happened, in which context, by which user
 * and about which subject. The rows are indexed for lookups by time and by category.
 */
namespace MelviZa.API.Database.Tenants.Models;

using MelviZa.API.Database.Extensions;
using MelviZa.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

public class LogEntry : IModel
{
    public string Id { get; set; } = Global.NewId();
    /// <summary>
    /// The class never sets this, so it keeps the default DateTime unless the caller assigns one.
    /// </summary>
    public DateTime Timestamp { get; set; }
    public string ContextId { get; set; } = "" ;
    public string CategoryId { get; set; } = "" ;
    public string EventId { get; set; } = "" ;
    public string? UserId { get; set; } 
    public string? SubjectId { get; set; }
}
public class LogEntryConfiguration : IEntityTypeConfiguration<LogEntry>
{
    public void Configure(EntityTypeBuilder<LogEntry> builder)
    {
        builder.ToTable("LogEntries");
        builder.HasKey(m => m.Id);
        builder.HasIndex(m => m.Timestamp);
        builder.HasIndex(m => m.CategoryId);
        // Because LogEntry implements IModel, TenantDb also forces Id to be a 32-character
        // non-Unicode key.
        builder.Property(m => m.Id).Id();
        builder.Property(m => m.UserId).Testo(250);
        builder.Property(m => m.ContextId).Id();
        builder.Property(m => m.CategoryId).Testo(255);
        builder.Property(m => m.EventId).Testo(255);
        builder.Property(m => m.SubjectId).Testo(32);
    }
}
