/*
 * Stores attachment bytes on disk under a name taken from their SHA-256 digest and reads them back
 * by that digest. StoreAsync copies the input stream to a temporary file in the storage root while
 * hashing it. It enforces the size limit and rejects empty input, then moves the file into a
 * two-level directory built by ResolvePath. OpenAsync checks that a digest is 64 lowercase hex
 * characters before building a path, and hands back an open read stream.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using SilverChat.Core.Interfaces;

namespace SilverChat.Server.Services;

/// <summary>
/// Encrypted blob store for chat attachments. Content-addressed by the SHA-256 digest
/// of the stored ciphertext; stored at <c>&lt;root&gt;/&lt;h0&gt;/&lt;h1&gt;/&lt;digest&gt;</c>.
/// See <see cref="IChatAttachmentService"/> for the security model.
/// </summary>
public sealed class ChatAttachmentService : IChatAttachmentService
{
    /// <summary>
    /// Created in the constructor; holds both the temporary upload files and the digest directory
    /// tree.
    /// </summary>
    private readonly string _root;
    private readonly ILogger<ChatAttachmentService> _logger;

    /// <summary>
    /// Defaults to 50 * 1024 * 1024 = 52,428,800 bytes when ChatAttachments:MaxSizeBytes is absent.
    /// </summary>
    public long MaxSizeBytes { get; }

    public ChatAttachmentService(IConfiguration config, ILogger<ChatAttachmentService> logger)
    {
        _logger = logger;
        var configuredRoot = config["ChatAttachments:StorageRoot"];
        // A blank or whitespace-only setting falls back to App_Data/chat-attachments under the
        // application's base directory.
        _root = string.IsNullOrWhiteSpace(configuredRoot)
            ? Path.Combine(AppContext.BaseDirectory, "App_Data", "chat-attachments")
            : configuredRoot;
        MaxSizeBytes = config.GetValue<long?>("ChatAttachments:MaxSizeBytes") ?? 50 * 1024 * 1024;
        // Created up front so StoreAsync can write temporary files straight into the root.
        Directory.CreateDirectory(_root);
    }

    public async Task<(string Sha256, long Size)> StoreAsync(Stream source, CancellationToken ct)
    {
        // Stream to a temp file while hashing so a large upload never sits wholly in memory,
        // and so the digest can be computed from the *stored* bytes (what download serves).
        var tempPath = Path.Combine(_root, $".tmp-{Guid.NewGuid():N}");
        try
        {
            long size = 0;
            byte[] hash;
            // A fresh GUID name keeps concurrent uploads apart, and FileMode.CreateNew throws
            // rather than overwrite an existing file.
            await using (var fs = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, bufferSize: 65536, useAsync: true))
            using (var sha = SHA256.Create())
            {
                var buffer = new byte[65536];
                int read;
                while ((read = await source.ReadAsync(buffer, ct)) > 0)
                {
                    size += read;
                    // The limit is checked before the chunk is hashed or written. With a limit of
                    // 100 and 64-byte reads, the second read brings size to 128 and throws while
                    // only 64 bytes are on disk.
                    if (size > MaxSizeBytes)
                    {
                        throw new InvalidOperationException($"Attachment exceeds maximum size of {MaxSizeBytes} bytes.");
                    }

                    sha.TransformBlock(buffer, 0, read, null, 0);
                    await fs.WriteAsync(buffer.AsMemory(0, read), ct);
                }

                // The final empty block completes the digest; sha.Hash is only available after
                // this call.
                sha.TransformFinalBlock([], 0, 0);
                hash = sha.Hash!;
            }

            // Throwing here also goes through the catch below, so an empty upload leaves no
            // temporary file behind.
            if (size == 0)
            {
                throw new InvalidOperationException("Attachment is empty.");
            }

            // Lowercase hex matches the alphabet IsValidDigest accepts, so every digest returned
            // here can later be opened.
            var digest = Convert.ToHexString(hash).ToLowerInvariant();
            var finalPath = ResolvePath(digest);

            var dir = Path.GetDirectoryName(finalPath)!;
            Directory.CreateDirectory(dir);

            // Content-addressed: an existing blob with the same digest is already the
            // exact same ciphertext — drop the temp file. Otherwise move into place.
            if (File.Exists(finalPath))
            {
                File.Delete(tempPath);
            }
            else
            {
                File.Move(tempPath, finalPath);
            }
            _logger.LogInformation("Stored chat attachment {Sha256} ({Bytes} bytes)", digest, size);
            return (digest, size);
        }
        catch
        {
            // Runs for size-limit, empty-input, cancellation and I/O failures alike, removes the
            // temporary file and rethrows the original exception.
            if (File.Exists(tempPath))
            {
                // A failing delete is ignored so it cannot replace the exception being rethrown.
                try { File.Delete(tempPath); } catch { /* best-effort cleanup */ }
            }
            throw;
        }
    }

    /// <summary>
    /// Returns null for a malformed or unknown digest; otherwise the caller receives an open stream
    /// and must dispose it. The task is always already completed.
    /// </summary>
    public Task<(Stream Blob, long Size)?> OpenAsync(string sha256, CancellationToken ct)
    {
        // Validating first means digest[..2] in ResolvePath never sees a string shorter than 4
        // characters or one containing path separators.
        if (!IsValidDigest(sha256))
        {
            return Task.FromResult<(Stream, long)?>(null);
        }

        var path = ResolvePath(sha256);
        if (!File.Exists(path))
        {
            return Task.FromResult<(Stream, long)?>(null);
        }

        Stream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 65536, useAsync: true);
        return Task.FromResult<(Stream, long)?>((stream, stream.Length));
    }

    /// <summary>
    /// For a digest starting "ab12", the path is &lt;root&gt;/ab/12/&lt;full digest&gt;.
    /// </summary>
    private string ResolvePath(string digest) => Path.Combine(_root, digest[..2], digest[2..4], digest);

    /// <summary>
    /// Uppercase hex is rejected, so "AB12..." returns false even though the same digest in
    /// lowercase would be accepted.
    /// </summary>
    private static bool IsValidDigest(string digest)
    {
        if (string.IsNullOrEmpty(digest) || digest.Length != 64)
        {
            return false;
        }

        foreach (var c in digest)
        {
            var isDigit = c is >= '0' and <= '9';
            var isLowerHex = c is >= 'a' and <= 'f';
            if (!isDigit && !isLowerHex)
            {
                return false;
            }
        }

        return true;
    }
}
