using System.Security.Cryptography;

namespace MelviZa.Storage;

public static class FileHasher
{
    /// <summary>
    /// The first 8 bytes of the content's SHA-256 as a long. A seekable stream is read from its
    /// start and left rewound.
    /// </summary>
    public static async Task<long> ComputeAsync(Stream stream, CancellationToken cancellationToken = default)
    {
        if (stream.CanSeek)
            stream.Seek(0, SeekOrigin.Begin);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        if (stream.CanSeek)
            stream.Seek(0, SeekOrigin.Begin);
        return BitConverter.ToInt64(hash, 0);
    }
}
