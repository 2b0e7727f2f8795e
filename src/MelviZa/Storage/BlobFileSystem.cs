using MelviZa.IO;

namespace MelviZa.Storage;

/// <summary>
/// Where the snapshot folders live: RootPath/&lt;tenant&gt;/&lt;PublicBase32(snapshotId)&gt;/.
/// </summary>
public class BlobFileSystem
{
    /// <summary>
    /// The store in use; the start sets its RootPath from configuration ("Storage:RootPath").
    /// </summary>
    public static BlobFileSystem Current { get; } = new();

    public string RootPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "storage");

    /// <summary>
    /// The snapshot ids that have a folder in the tenant's store, in chunks.
    /// </summary>
    public static IEnumerable<string[]> GetSnapshotsInChunk(string tenantId, int chunkSize = 100)
    {
        var folder = Path.Combine(Current.RootPath, tenantId);
        if (!Directory.Exists(folder))
            return [];

        return Directory.EnumerateDirectories(folder)
            .Select(path => PublicBase32.Decode(Path.GetFileName(path)))
            .Chunk(chunkSize);
    }
}
