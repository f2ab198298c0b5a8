namespace SilverChat.Core.Interfaces;

/// <summary>
/// Stores attachment blobs that clients encrypted before upload. The server never holds the keys:
/// any signed-in user who knows a digest may download its blob, and only the holders of the key,
/// sent inside an end-to-end encrypted message, can read it.
/// </summary>
public interface IChatAttachmentService
{
    Task<(string Sha256, long Size)> StoreAsync(Stream source, CancellationToken ct);
    Task<(Stream Blob, long Size)?> OpenAsync(string sha256, CancellationToken ct);
}
