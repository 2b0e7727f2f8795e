/*
 * Defines the security database: ASP.NET Identity tables for User and Role, plus claim templates,
 * tenants and web push subscriptions, with column sizes added on top of the Identity mapping. The
 * concrete subclasses only fix which provider is used, and the connection comes entirely from the
 * options passed in.
 */
using MelviZa.API.Database.Security.Models;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace MelviZa.API.Database.Security;

public abstract class SecurityDb(DbContextOptions options)
    : IdentityDbContext<User, Role, string>(options)
{
    public DbSet<ClaimTemplate> ClaimTemplates => Set<ClaimTemplate>();
    public DbSet<MelviZa.Notifications.WebPushSubscription> WebPush => Set<MelviZa.Notifications.WebPushSubscription>();

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        base.OnConfiguring(optionsBuilder);
    }
    protected override void OnModelCreating(ModelBuilder builder)
    {
        // Runs first so that Identity's tables and keys exist before the extra configurations and
        // User columns are added.
        base.OnModelCreating(builder);

        builder.ApplyConfiguration(new ClaimTemplateConfiguration());
        builder.ApplyConfiguration(new RoleConfiguration());
        builder.ApplyConfiguration(new TenantConfiguration());
        builder.ApplyConfiguration(new WebPushSubscriptionConfiguration());

        var user = builder.Entity<User>();
        user.Property(m => m.Foto).IsUnicode(false);
        user.Property(m => m.Denominazione).HasMaxLength(250).IsUnicode(false);
        user.Property(m => m.Cognome).HasMaxLength(100).IsUnicode(false);
        user.Property(m => m.Nome).HasMaxLength(100).IsUnicode(false);
        // Stores only the date part of the birth date.
        user.Property(m => m.DataNascita).HasColumnType("date");
        user.Property(m => m.Residenza).HasMaxLength(250);
    }
}
