using System.ComponentModel.DataAnnotations.Schema;
using MelviZa.Models;

namespace MelviZa.Storage.Models;

/// <summary>
/// A stored object: its current snapshot, its history and its lock.
/// </summary>
public class Blob : IModel, IAuditable
{
    public string Id { get; set; } = Global.NewId();
    public string? SnapshotId { get; set; }
    [ForeignKey(nameof(SnapshotId))]
    public BlobSnapshot? Snapshot { get; set; }
    public ICollection<BlobSnapshot> Snapshots { get; set; } = [];
    public string? LockId { get; set; }
    public DateTime? LockEnd { get; set; }
    public DateTime Created { get; set; }
    public string CreatedBy { get; set; } = "";
    public DateTime Updated { get; set; }
    public string UpdatedBy { get; set; } = "";
}

/// <summary>
/// One version of a blob; its content and attributes files live in BlobFile's folder.
/// </summary>
public class BlobSnapshot : IModel
{
    public string Id { get; set; } = Global.NewId();
    public string BlobId { get; set; } = "";
    public Blob? Blob { get; set; }
    public string? Name { get; set; }
    public long? Size { get; set; }
    public long? Hashcode { get; set; }
    public DateTime? Expires { get; set; }
    public DateTime? Deleted { get; set; }
    public ICollection<BlobAttribute> Attributes { get; set; } = [];
}

public class BlobAttribute : IModel
{
    public string Id { get; set; } = Global.NewId();
    public string SnapshotId { get; set; } = "";
    public BlobSnapshot? Snapshot { get; set; }
    public string Key { get; set; } = "";
    public string Value { get; set; } = "";
}
