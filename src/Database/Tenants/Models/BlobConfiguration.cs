/*
 * Maps the storage model to tenant tables: blobs, their snapshots, and the attributes stored per
 * snapshot. TenantDb applies all three configurations. Keys and reference columns go through the
 * Id() extension, and text columns go through Testo().
 */
namespace MelviZa.API.Database.Tenants.Models;

using MelviZa.API.Database.Extensions;
using MelviZa.Storage.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

public class BlobConfiguration : IEntityTypeConfiguration<Blob>
{
    public void Configure(EntityTypeBuilder<Blob> builder)
    {
        builder.ToTable("Blobs");
        builder.HasKey(m => m.Id);
        builder.Property(m => m.Id).Id();
        builder.Property(m => m.SnapshotId).Id();
        builder.Property(m => m.LockId).Id();
    }
}

public class BlobSnapshotConfiguration : IEntityTypeConfiguration<BlobSnapshot>
{
    public void Configure(EntityTypeBuilder<BlobSnapshot> builder)
    {
        builder.ToTable("BlobSnapshots");
        builder.HasKey(m => m.Id);
        // Each snapshot belongs to one blob through BlobId, and the blob lists its snapshots in
        // Snapshots.
        builder.HasOne(s => s.Blob)
            .WithMany(b => b.Snapshots)
            .HasForeignKey(s => s.BlobId);
        builder.Property(m => m.Id).Id();
        builder.Property(m => m.BlobId).Id();
        builder.Property(m => m.Name).Testo(250);
    }
}

public class BlobAttributeConfiguration : IEntityTypeConfiguration<BlobAttribute>
{
    public void Configure(EntityTypeBuilder<BlobAttribute> builder)
    {
        builder.ToTable("BlobAttributes");
        builder.HasKey(m => m.Id);
        // The index is not unique, so the same key may appear on many attributes.
        builder.HasIndex(m => m.Key);
        builder.Property(m => m.Id).Id();
        builder.Property(m => m.SnapshotId).Id();
        builder.Property(m => m.Key).Testo(250);
        // Only the attribute value passes unicode: true to Testo().
        builder.Property(m => m.Value).Testo(1000, unicode: true);
    }
}
