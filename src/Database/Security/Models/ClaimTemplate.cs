/*
 * Maps claim templates, each a name, category, target and description, to the ClaimTemplates table
 * with fixed non-Unicode column sizes; SecurityDb applies this configuration.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace MelviZa.API.Database.Security.Models;

public class ClaimTemplate
{
    /// <summary>
    /// New instances get their key from Global.NewId(), and the column accepts at most 32
    /// characters.
    /// </summary>
    public string Id { get; set; } = Global.NewId();
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public string Target { get; set; } = "";
    public string Description { get; set; } = "";
}
public class ClaimTemplateConfiguration : IEntityTypeConfiguration<ClaimTemplate>
{
    public void Configure(EntityTypeBuilder<ClaimTemplate> builder)
    {
        builder.ToTable("ClaimTemplates");
        builder.HasKey(m => m.Id);
        builder.Property(m => m.Id).HasMaxLength(32).IsUnicode(false);
        builder.Property(m => m.Name).HasMaxLength(100).IsUnicode(false); 
        builder.Property(m => m.Category).HasMaxLength(100).IsUnicode(false); 
        builder.Property(m => m.Target).HasMaxLength(50).IsUnicode(false); 
        builder.Property(m => m.Description).HasMaxLength(250).IsUnicode(false); 
    }
}
