namespace MelviZa.IO;

public static class StreamEx
{
    /// <summary>
    /// Copies the stream into destination and rewinds destination when it can seek.
    /// </summary>
    public static async Task StreamToAsync(this Stream source, Stream destination, CancellationToken cancellationToken = default)
    {
        await source.CopyToAsync(destination, cancellationToken);
        await destination.FlushAsync(cancellationToken);
        if (destination.CanSeek)
            destination.Seek(0, SeekOrigin.Begin);
    }

    /// <summary>
    /// True when the path names an existing file, false for a folder or nothing.
    /// </summary>
    public static bool IsFile(this string path) => File.Exists(path);
}
