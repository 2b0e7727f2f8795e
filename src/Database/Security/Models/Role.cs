/*
 * Extends the Identity role with the tenant it belongs to. Only the added TenantId column is
 * configured here, and the other columns follow the Identity mapping.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.Extensions.Primitives;

namespace MelviZa.API.Database.Security.Models;

public class Role : Microsoft.AspNetCore.Identity.IdentityRole, MelviZa.Models.IModel
{
    public string TenantId { get; set; } = "";
}
public class RoleConfiguration : IEntityTypeConfiguration<Role>
{
    public void Configure(EntityTypeBuilder<Role> builder)
    {
        builder.Property(m => m.TenantId).HasMaxLength(32).IsUnicode(false);
    }
}
