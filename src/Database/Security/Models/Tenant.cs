/*
 * Describes a tenant with a unique code of up to four characters and a name. SecurityDb adds it to
 * the model only through TenantConfiguration, because it has no DbSet of its own.
 */
using MelviZa.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.ComponentModel.DataAnnotations;

namespace MelviZa.API.Database.Security.Models;

public class Tenant:IModel
{
    /// <summary>
    /// Because Id is required, every object initializer must still set it, even though it has a
    /// default.
    /// </summary>
    [Key] public required string Id { get; set; } = Global.NewId();
    public required string TenantId { get; set; }
    public required string Name { get; set; }
}
public class TenantConfiguration : IEntityTypeConfiguration<Tenant>
{
    public void Configure(EntityTypeBuilder<Tenant> builder)
    {
        builder.ToTable("Tenants");
        builder.HasKey(m => m.Id);
        builder.HasIndex(m => m.TenantId).IsUnique();

        builder.Property(m => m.Id).HasMaxLength(32).IsUnicode(false);
        builder.Property(m => m.Name).HasMaxLength(250);
        builder.Property(m => m.TenantId).HasMaxLength(4);
    }
}
