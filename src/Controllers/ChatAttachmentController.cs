using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SilverChat.Core.Interfaces;

namespace SilverChat.Server.Controllers;

/// <summary>
/// REST endpoints for uploading and downloading encrypted chat attachment blobs.
/// </summary>
[ApiController]
[Route("api/v1/chat/attachments")]
[Authorize]
public class ChatAttachmentController : ControllerBase
{
    private readonly IChatAttachmentService _attachments;

    public ChatAttachmentController(IChatAttachmentService attachments)
        => _attachments = attachments;

    /// <summary>
    /// Upload an encrypted attachment blob.
    /// Body: raw ciphertext octets (<c>application/octet-stream</c>).
    /// Returns <c>{ "sha256": "&lt;hex&gt;", "size": N }</c>.
    /// </summary>
    [HttpPost]
    [Consumes("application/octet-stream")]
    [RequestSizeLimit(52428800L)]
    public async Task<IActionResult> Upload(CancellationToken ct)
    {
        try
        {
            // Any exception other than InvalidOperationException propagates as a server error
            // rather than a 400.
            var (sha256, size) = await _attachments.StoreAsync(Request.Body, ct);
            return Ok(new { sha256, size });
        }
        catch (InvalidOperationException ex)
        {
            // The exception message is returned to the client as-is.
            return BadRequest(new { error = ex.Message });
        }
    }

    /// <summary>
    /// Download an encrypted attachment blob by its SHA-256 hex digest.
    /// Returns the raw ciphertext octets.
    /// </summary>
    [HttpGet("{sha256}")]
    public async Task<IActionResult> Download(string sha256, CancellationToken ct)
    {
        var res = await _attachments.OpenAsync(sha256, ct);
        if (res is null) return NotFound();
        var (stream, size) = res.Value;
        // Setting ContentLength up front lets the client know the full size before the body
        // streams.
        Response.ContentLength = size;
        // The returned stream is disposed by the file result once the response is written.
        return File(stream, "application/octet-stream");
    }
}
