/*
 * Stores each snapshot as two files in its own folder, under the tenant folder, named by the
 * base32 of the snapshot id. Attributes are written as serialized JSON and content as raw bytes.
 * Content can be written, copied out with progress, or opened as a stream that stays open until
 * Dispose. CopyTo is static and works on folders only, so it needs no instance.
 */
using System.Text.Json;
using MelviZa.IO;

namespace MelviZa.Storage;

/// <summary>
/// The files of one snapshot: "content" and "attributes" (JSON) in the folder
/// BlobFileSystem.Current.RootPath/&lt;tenant&gt;/&lt;PublicBase32(snapshotId)&gt;/. Streams it opens are
/// closed when it is disposed.
/// </summary>
public sealed class BlobFile : IDisposable
{
    private const string ContentFile = "content";
    private const string AttributesFile = "attributes";

    /// <summary>
    /// Only streams from GetContentAsStreamAsync go here; the other methods close their own
    /// streams.
    /// </summary>
    private readonly List<Stream> openStreams = [];

    public string Folder { get; }

    public BlobFile(string tenantId, string blobId, string snapshotId)
    {
        // The folder depends only on tenant and snapshot, so two snapshots never share one.
        Folder = GetFolder(tenantId, snapshotId);
    }

    private static string GetFolder(string tenantId, string snapshotId) =>
        Path.Combine(BlobFileSystem.Current.RootPath, tenantId, PublicBase32.Encode(snapshotId));

    public async Task WriteAttributesAsync(IDictionary<string, string> attributes, CancellationToken cancellationToken = default)
    {
        // Creating the folder first lets a new snapshot be written before any other file exists.
        Directory.CreateDirectory(Folder);
        await File.WriteAllTextAsync(Path.Combine(Folder, AttributesFile), JsonSerializer.Serialize(attributes), cancellationToken);
    }

    /// <summary>
    /// Writes the source, from its current position, as the content.
    /// </summary>
    public async Task WriteContentAsync(Stream source, long size, IProgress<ProgressEventArgs>? progressCallback = null, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(Folder);
        // FileMode.Create empties an existing content file, and FileShare.None keeps other openers
        // out until the copy ends.
        await using var target = new FileStream(Path.Combine(Folder, ContentFile), FileMode.Create, FileAccess.Write, FileShare.None);
        await CopyAsync(source, target, size, progressCallback, cancellationToken);
    }

    public Task<Stream> GetContentAsStreamAsync()
    {
        Stream stream = File.OpenRead(Path.Combine(Folder, ContentFile));
        // The caller must not outlive this BlobFile with the stream, since Dispose closes it.
        openStreams.Add(stream);
        return Task.FromResult(stream);
    }

    public async Task ReadContentAsync(Stream destination, IProgress<ProgressEventArgs>? progressCallback = null, CancellationToken cancellationToken = default)
    {
        await using var source = File.OpenRead(Path.Combine(Folder, ContentFile));
        // The file length is the total reported to progress.
        await CopyAsync(source, destination, source.Length, progressCallback, cancellationToken);
    }

    /// <summary>
    /// Copies the files of one snapshot into another's folder. False when the target already has
    /// files and overwrite is off, or when a file can't be copied.
    /// </summary>
    public static bool CopyTo(string tenantId, string sourceBlobId, string sourceSnapshotId, string targetBlobId, string targetSnapshotId, bool overwrite)
    {
        var source = GetFolder(tenantId, sourceSnapshotId);
        var target = GetFolder(tenantId, targetSnapshotId);
        try
        {
            // With overwrite off, a target holding files is refused before anything is copied. A
            // missing source still creates an empty target and returns true.
            if (!overwrite && Directory.Exists(target) && Directory.EnumerateFiles(target).Any())
                return false;
            Directory.CreateDirectory(target);
            if (Directory.Exists(source))
                foreach (var file in Directory.EnumerateFiles(source))
                    File.Copy(file, Path.Combine(target, Path.GetFileName(file)), overwrite);
            return true;
        }
        catch (IOException)
        {
            // Only IOException becomes false; other exceptions, such as access denied, propagate.
            return false;
        }
    }

    /// <summary>
    /// Progress is reported after each chunk with the running total. For example, 200000 bytes read
    /// in full 81920-byte chunks reports 81920, 163840, then 200000, each against size.
    /// </summary>
    private static async Task CopyAsync(Stream source, Stream target, long size, IProgress<ProgressEventArgs>? progressCallback, CancellationToken cancellationToken)
    {
        var buffer = new byte[81920];
        long copied = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            copied += read;
            progressCallback?.Report(new ProgressEventArgs(copied, size));
        }
    }

    public void Dispose()
    {
        foreach (var stream in openStreams)
            stream.Dispose();
        // Clearing the list makes a second Dispose do nothing.
        openStreams.Clear();
    }
}
