using MelviZa.Storage.ViewModels;

namespace MelviZa.Storage;

public enum FileOperationStatus
{
    Success,
    GeneralFailure,
    NotFound,
    Deleted,
    Locked,
}

public enum OperationType
{
    Statistic,
}

public class BlobResponseBase
{
    public FileOperationStatus Status { get; set; }
    public string? ErrorMessage { get; set; }
    public bool Succeeded => Status == FileOperationStatus.Success;
}

public class BlobResponse<TSelf> : BlobResponseBase where TSelf : BlobResponse<TSelf>, new()
{
    public static TSelf Ok() => new() { Status = FileOperationStatus.Success };
}

public record ProgressEventArgs(long BytesTransferred, long TotalBytes);

/// <summary>
/// Attribute equals (or, with Operator StartsWith, EndsWith or Contains, matches) Value; a null
/// Value means the blob has no such attribute.
/// </summary>
public class AttributeFilter
{
    public string Attribute { get; set; } = "";
    public string Operator { get; set; } = "==";
    public string? Value { get; set; }
}

public class RetrieveRequest
{
    public string? BlobId { get; set; }
    /// <summary>
    /// Attribute keys of the folder levels, e.g. "CATEGORY/TYPE".
    /// </summary>
    public string? Hierarchy { get; set; }
    /// <summary>
    /// Values of the levels browsed so far, e.g. "BOOKS"; empty for the root.
    /// </summary>
    public string? Path { get; set; }
    public bool? Lock { get; set; }
    public string? SortBy { get; set; }
    public string? SortOrder { get; set; }
    public int? Skip { get; set; }
    public int? Take { get; set; }
}

public class RetrieveResponse : BlobResponse<RetrieveResponse>
{
    public int Count { get; set; }
    public BlobVM[] Blobs { get; set; } = [];
    public FolderVM[] Folders { get; set; } = [];
}

public class PushRequest
{
    public string? BlobId { get; set; }
    public string? Name { get; set; }
    public long Size { get; set; }
    public DateTime? Expires { get; set; }
    public long? Hashcode { get; set; }
    public string? LockId { get; set; }
    /// <summary>
    /// Seconds.
    /// </summary>
    public int? LockTimeout { get; set; }
    /// <summary>
    /// False keeps the current version as a snapshot before the new content is written.
    /// </summary>
    public bool Overwrite { get; set; }
    public Dictionary<string, string>? Attributes { get; set; }
}

public class PushResponse : BlobResponse<PushResponse>
{
    public BlobVM? Blob { get; set; }
}

public class PullRequest
{
    public string? BlobId { get; set; }
    public string? SnapshotId { get; set; }
    /// <summary>
    /// The hash of the content the caller holds: when it matches, the content is not sent.
    /// </summary>
    public long? Hashcode { get; set; }
}

public class PullResponse : BlobResponse<PullResponse>
{
    public BlobVM? Blob { get; set; }
}

public class DeleteRequest
{
    public string? BlobId { get; set; }
}

public class DeleteResponse : BlobResponse<DeleteResponse>;

public class UndeleteRequest
{
    public string? BlobId { get; set; }
    public string? SnapshotId { get; set; }
    public string? LockId { get; set; }
}

public class UndeleteResponse : BlobResponse<UndeleteResponse>;

public class TakeSnapshotRequest
{
    public string? BlobId { get; set; }
    public string? LockId { get; set; }
}

public class TakeSnapshotResponse : BlobResponse<TakeSnapshotResponse>;

public class RevertSnapshotRequest
{
    public string? BlobId { get; set; }
    public string? SnapshotId { get; set; }
}

public class RevertSnapshotResponse : BlobResponse<RevertSnapshotResponse>;

public class CopySnapshotRequest
{
    public string? BlobId { get; set; }
    public string? SnapshotId { get; set; }
    public string? DestinationBlobId { get; set; }
    public string? LockId { get; set; }
}

public class CopySnapshotResponse : BlobResponse<CopySnapshotResponse>;

public class AcquireLockRequest
{
    public string? BlobId { get; set; }
    public string? LockId { get; set; }
    /// <summary>
    /// Seconds; 0 locks with no end.
    /// </summary>
    public int LockTimeout { get; set; }
}

public class AcquireLockResponse : BlobResponse<AcquireLockResponse>;

public class ReleaseLockRequest
{
    public string? BlobId { get; set; }
    public string? LockId { get; set; }
}

public class ReleaseLockResponse : BlobResponse<ReleaseLockResponse>;

public class UpdateAttributesRequest
{
    public string? BlobId { get; set; }
    public string? LockId { get; set; }
    public bool TakeSnapshot { get; set; }
    public Dictionary<string, string> Attributes { get; set; } = [];
}

public class UpdateAttributesResponse : BlobResponse<UpdateAttributesResponse>;

public class CleanRequest;

public class CleanResponse : BlobResponse<CleanResponse>
{
    public int Cleaned { get; set; }
}
