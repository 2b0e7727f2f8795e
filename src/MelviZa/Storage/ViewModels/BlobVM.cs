namespace MelviZa.Storage.ViewModels;

public class BlobVM
{
    public string Id { get; set; } = "";
    public string? SnapshotId { get; set; }
    public string? Name { get; set; }
    public long? Size { get; set; }
    public long? Hashcode { get; set; }
    public DateTime? Expires { get; set; }
    /// <summary>
    /// When the blob was first stored.
    /// </summary>
    public DateTime Snapshot { get; set; }
    public DateTime Updated { get; set; }
    public string? UpdatedBy { get; set; }
    public Dictionary<string, string> Attributes { get; set; } = [];
}

/// <summary>
/// A virtual folder: one value of the attribute that the browsed hierarchy level names.
/// </summary>
public class FolderVM
{
    public string AttributeKey { get; set; } = "";
    public string? Name { get; set; }
}
