/*
 * Maps web push subscriptions, applied by SecurityDb, to the WebPushSubscription table and bounds
 * each column. Id, endpoint and key data are stored as non-Unicode text, while UserId keeps the
 * provider's default type.
 */
using MelviZa.Notifications;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace MelviZa.API.Database.Security.Models;

internal class WebPushSubscriptionConfiguration : IEntityTypeConfiguration<WebPushSubscription>
{
    public void Configure(EntityTypeBuilder<WebPushSubscription> builder)
    {
        builder.ToTable("WebPushSubscription");
        builder.HasKey(m => m.Id);
        builder.Property(m => m.Id).HasMaxLength(32).IsUnicode(false);
        builder.Property(m => m.UserId).HasMaxLength(450);
        builder.Property(m => m.Endpoint).HasMaxLength(512).IsUnicode(false);
        builder.Property(m => m.Keys).HasMaxLength(4096).IsUnicode(false);
    }
}
