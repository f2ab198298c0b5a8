/*
 * Serves the authenticated chat API: registering and fetching device key bundles, topping up
 * one-time prekeys, reading direct and user-group message history, listing a group's devices with
 * their key bundles, and recording read receipts. Key operations go through the device key service
 * and message reads and writes through the chat service. The history, device-list and read-receipt
 * actions first check access against a database context created from the factory. The caller's
 * user id, email and display name are read from claims on each request. Two old network-group
 * routes answer 410 Gone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using SilverChat.Core.Dtos;
using SilverChat.Core.Entities;
using SilverChat.Core.Interfaces;
using SilverChat.Server.Data;

namespace SilverChat.Server.Controllers;

[ApiController]
[Route("api/v1/chat")]
[Authorize]
public class ChatController : ControllerBase
{
    private readonly IChatService              _chatService;
    private readonly IDeviceKeyService         _keyService;
    /// <summary>
    /// Each action that checks access creates its own context from this factory and disposes it
    /// when the action ends.
    /// </summary>
    private readonly IDbContextFactory<SilverChatDbContext> _dbFactory;

    public ChatController(
        IChatService chatService,
        IDeviceKeyService keyService,
        IDbContextFactory<SilverChatDbContext> dbFactory)
    {
        _chatService = chatService;
        _keyService  = keyService;
        _dbFactory   = dbFactory;
    }

    /// <summary>
    /// Guid.Parse throws if the NameIdentifier claim is missing or is not a Guid; the
    /// null-forgiving operator only silences the compiler and adds no check.
    /// </summary>
    private Guid   CurrentUserId    => Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);
    /// <summary>
    /// Tries the mapped email claim type first, then the short "email" claim; the result can still
    /// be null at runtime despite the operator.
    /// </summary>
    private string CurrentUserEmail => User.FindFirstValue(ClaimTypes.Email) ?? User.FindFirstValue("email")!;
    /// <summary>
    /// Falls through preferred_username, then name, then ClaimTypes.Name, and yields null if none
    /// is present.
    /// </summary>
    private string? CurrentUserDisplayName =>
        User.FindFirstValue("preferred_username")
        ?? User.FindFirstValue("name")
        ?? User.FindFirstValue(ClaimTypes.Name);

    // -----------------------------------------------------------------------
    // Key management
    // -----------------------------------------------------------------------

    [HttpPost("keys")]
    public async Task<IActionResult> RegisterKeyBundle([FromBody] RegisterKeyBundleRequest request)
    {
        // With [ApiController], invalid models are normally rejected with 400 before the action
        // runs, so this check only takes effect if that automatic response is turned off.
        if (!ModelState.IsValid)
            return BadRequest(ModelState);

        // Prekey ids and public keys are stored as two separate JSON arrays in request order, so
        // each id pairs with its public key only by position. A missing X25519 key is stored as an
        // empty string. The signed prekey's creation time is the server's clock, not a client
        // value.
        var bundle = new DeviceKeyBundle
        {
            DeviceId                 = request.DeviceId,
            RegistrationId           = request.RegistrationId,
            IdentityPublicKey        = request.IdentityPublicKey,
            IdentityX25519PublicKey  = request.IdentityX25519PublicKey ?? string.Empty,
            SignedPrekeyId           = request.SignedPrekeyId,
            SignedPrekeyPublic       = request.SignedPrekeyPublic,
            SignedPrekeySignature    = request.SignedPrekeySignature,
            SignedPrekeyCreatedAt    = DateTime.UtcNow,
            OneTimePrekeyIdsJson     = JsonSerializer.Serialize(request.OneTimePrekeyIds),
            OneTimePrekeyPublicsJson = JsonSerializer.Serialize(request.OneTimePrekeyPublics),
        };

        try
        {
            // Every registration through this endpoint is recorded with the Windows platform and a
            // null final argument.
            await _keyService.RegisterKeyBundleAsync(
                bundle,
                CurrentUserId,
                CurrentUserEmail,
                CurrentUserDisplayName,
                SilverChat.Core.Enums.ChatDevicePlatform.Windows,
                null);
            // The count echoes the request: sending 100 ids returns prekeyCount 100. It is not a
            // stored total read back from the service.
            return Ok(new { prekeyCount = request.OneTimePrekeyIds.Count });
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException becomes a 400, with its message passed to the client;
            // any other exception propagates.
            return BadRequest(new { error = ex.Message });
        }
    }

    [HttpGet("keys/{deviceId:guid}")]
    public async Task<IActionResult> GetKeyBundle(Guid deviceId)
    {
        // Passes the caller's id along with the target device. The result carries at most one
        // one-time prekey id and public key next to the signed prekey. A null result becomes 404.
        var result = await _keyService.GetKeyBundleForSessionAsync(deviceId, CurrentUserId);

        if (result is null)
            return NotFound(new { error = "No key bundle registered for this device." });

        return Ok(new
        {
            result.DeviceId,
            result.RegistrationId,
            result.IdentityPublicKey,
            result.IdentityX25519PublicKey,
            result.SignedPrekeyId,
            result.SignedPrekeyPublic,
            result.SignedPrekeySignature,
            result.OneTimePrekeyId,
            result.OneTimePrekeyPublic
        });
    }

    [HttpPost("keys/{deviceId:guid}/prekeys")]
    public async Task<IActionResult> ReplenishPrekeys(Guid deviceId,
        [FromBody] ReplenishPrekeysRequest request)
    {
        if (!ModelState.IsValid)
            return BadRequest(ModelState);

        try
        {
            await _keyService.ReplenishPrekeysAsync(
                deviceId, CurrentUserId,
                request.PrekeyIds, request.PrekeyPublics);

            // Unlike registration, the count is read back from the service after the top-up, so it
            // reflects the stored total rather than the request size.
            var count = await _keyService.GetPrekeyCountAsync(deviceId, CurrentUserId);
            return Ok(new { prekeyCount = count });
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(new { error = ex.Message });
        }
    }

    [HttpGet("keys/{deviceId:guid}/prekeys/count")]
    public async Task<IActionResult> GetPrekeyCount(Guid deviceId)
    {
        var count = await _keyService.GetPrekeyCountAsync(deviceId, CurrentUserId);
        return Ok(new { prekeyCount = count });
    }

    // -----------------------------------------------------------------------
    // Conversation history
    // -----------------------------------------------------------------------

    [HttpGet("conversations/{conversationId:guid}/history")]
    public async Task<IActionResult> GetConversationHistory(
        Guid conversationId,
        [FromQuery] DateTime? before = null,
        [FromQuery] int limit = 50)
    {
        // The caller may read the history only if the conversation contains at least
        // one message sent by or addressed to one of the caller's active devices.
        await using var db = await _dbFactory.CreateDbContextAsync();

        // Materialised to a list first so the Contains calls below can be translated into an IN
        // clause. A caller with no active devices gets an empty list, so the check below fails and
        // the caller receives 403.
        var callerDeviceIds = await db.ChatDevices
            .Where(d => d.UserId == CurrentUserId && d.IsActive)
            .Select(d => d.Id)
            .ToListAsync();

        // A message counts if a caller device sent it or received it. Messages with no recipient
        // device only count when a caller device sent them.
        var participates = await db.ChatMessages.AnyAsync(m =>
            m.ConversationId == conversationId
            && (callerDeviceIds.Contains(m.SenderDeviceId)
                || (m.RecipientDeviceId.HasValue && callerDeviceIds.Contains(m.RecipientDeviceId.Value))));
        if (!participates)
            return Forbid();

        // Neither the before cursor nor limit is validated here; both go to the service unchanged.
        var messages = await _chatService.GetHistoryAsync(conversationId, before, limit);
        return Ok(messages.Select(ToDto));
    }

    // -----------------------------------------------------------------------
    // Group chat history (legacy — network group chats removed)
    // -----------------------------------------------------------------------

    /// <summary>
    /// Deprecated. Network-group chats were removed; use
    /// <c>GET /api/v1/chat/user-groups/{groupId}/history</c> instead.
    /// Returns HTTP 410 Gone.
    /// </summary>
    [Obsolete("Network-group chats were deprecated. Use GET /api/v1/chat/user-groups/{groupId}/history.")]
    [HttpGet("groups/{groupId:guid}/history")]
    public IActionResult GetGroupHistory(Guid groupId)
        => GoneDeprecatedGroupChat();

    /// <summary>
    /// Deprecated. Network-group chats were removed; use
    /// <c>GET /api/v1/chat/user-groups/{groupId}/devices</c> instead.
    /// </summary>
    [Obsolete("Network-group chats were deprecated. Use GET /api/v1/chat/user-groups/{groupId}/devices.")]
    [HttpGet("groups/{groupId:guid}/devices")]
    public IActionResult GetGroupDevices(Guid groupId)
        => GoneDeprecatedGroupChat();

    /// <summary>
    /// Both deprecated group routes return this same 410 body, whatever groupId is given.
    /// </summary>
    private IActionResult GoneDeprecatedGroupChat()
    {
        return StatusCode(StatusCodes.Status410Gone, new
        {
            error  = "Network-group chats have been removed in Phase D5.",
            migration = "Use /api/v1/chat/user-groups/{groupId}/..."
        });
    }

    // -----------------------------------------------------------------------
    // Device-agnostic UserGroup conversation history + Sender Key fan-out
    // -----------------------------------------------------------------------

    /// <summary>
    /// Returns the message history for a UserGroup conversation as seen by
    /// the device specified by <paramref name="deviceId"/>. The caller must be
    /// (a) an active member of the group AND (b) the owner of the active
    /// device <paramref name="deviceId"/>.
    /// </summary>
    [HttpGet("user-groups/{groupId:guid}/history")]
    public async Task<IActionResult> GetUserGroupHistory(
        Guid groupId,
        [FromQuery] Guid deviceId,
        [FromQuery] DateTime? before = null,
        [FromQuery] int limit = 50)
    {
        // Two checks run in order: active membership (LeftAt null), then ownership of the named
        // active device. Either failure returns 403, so a member cannot read through another
        // user's device id.
        await using var db = await _dbFactory.CreateDbContextAsync();

        var isMember = await db.UserGroupMembers.AnyAsync(m =>
            m.GroupId == groupId
            && m.UserId == CurrentUserId
            && m.LeftAt == null);
        if (!isMember)
            return Forbid();

        var callerOwnsDevice = await db.ChatDevices.AnyAsync(d =>
            d.Id == deviceId
            && d.UserId == CurrentUserId
            && d.IsActive);
        if (!callerOwnsDevice)
            return Forbid();

        var messages = await _chatService.GetUserGroupHistoryAsync(
            groupId, deviceId, before, limit);

        return Ok(messages.Select(ToDto));
    }

    /// <summary>
    /// Returns every active device belonging to an active member of the
    /// UserGroup, each with its key bundle. The sender uses this list as the
    /// recipient set for a Sender Key fan-out. Devices without a key bundle
    /// are left out.
    ///
    /// Auth: caller must be an active member of the group.
    /// </summary>
    [HttpGet("user-groups/{groupId:guid}/devices")]
    public async Task<IActionResult> GetUserGroupDevices(Guid groupId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        var isMember = await db.UserGroupMembers.AnyAsync(m =>
            m.GroupId == groupId
            && m.UserId == CurrentUserId
            && m.LeftAt == null);
        if (!isMember)
            return Forbid();

        // Pair each candidate device with its owning user id.
        var candidateDevices = await db.ChatDevices
            .Where(d => d.IsActive
                && db.UserGroupMembers.Any(m =>
                    m.GroupId == groupId
                    && m.UserId == d.UserId
                    && m.LeftAt == null))
            .Select(d => new { d.Id, d.UserId })
            .ToListAsync();

        // Sized for the candidate count; the final list can be shorter because devices without a
        // bundle are skipped.
        var devices = new List<object>(candidateDevices.Count);
        // The caller's own devices are included, since the caller passed the membership check.
        // Example: three members with two active devices each, one device lacking a bundle, gives
        // five entries.
        foreach (var d in candidateDevices)
        {
            // Bundles are looked up one device at a time with the caller's id, not the owning
            // user's id.
            var bundle = await _keyService.GetKeyBundleForSessionAsync(
                d.Id, CurrentUserId);
            if (bundle is null)
                continue;
            devices.Add(new
            {
                deviceId         = bundle.DeviceId,
                userId           = d.UserId,
                registrationId   = bundle.RegistrationId,
                identityPublicKey       = bundle.IdentityPublicKey,
                identityX25519PublicKey = bundle.IdentityX25519PublicKey,
                signedPrekeyId          = bundle.SignedPrekeyId,
                signedPrekeyPublic      = bundle.SignedPrekeyPublic,
                signedPrekeySignature   = bundle.SignedPrekeySignature,
                oneTimePrekeyId         = bundle.OneTimePrekeyId,
                oneTimePrekeyPublic     = bundle.OneTimePrekeyPublic,
            });
        }

        return Ok(devices);
    }

    [HttpPost("messages/{messageId:guid}/read")]
    public async Task<IActionResult> MarkRead(Guid messageId, [FromQuery] Guid deviceId)
    {
        // The context is disposed at the end of this block, before the chat service is called.
        await using (var db = await _dbFactory.CreateDbContextAsync())
        {
            // Only the caller's ownership of the device is checked here; the message id itself is
            // not checked in this action.
            var callerOwnsDevice = await db.ChatDevices.AnyAsync(d =>
                d.Id == deviceId
                && d.UserId == CurrentUserId
                && d.IsActive);
            if (!callerOwnsDevice)
                return Forbid();
        }

        await _chatService.MarkReadAsync(messageId, deviceId);
        // Returns 204 with no body.
        return NoContent();
    }

    /// <summary>
    /// Arguments are positional, so their order must match the ChatMessageDto constructor.
    /// MessageType is sent as its enum member name.
    /// </summary>
    private static ChatMessageDto ToDto(ChatMessage m) => new(
        m.Id,
        m.ConversationId,
        m.SenderDeviceId,
        m.RecipientDeviceId,
        m.GroupId,
        m.MessageType.ToString(),
        m.EncryptedPayload,
        m.RatchetHeader,
        m.SenderLabel,
        m.SentAt,
        m.DeliveredAt,
        m.ReadAt,
        m.ClientMessageId,
        m.UserGroupId,
        m.X3dhInitialMessageJson);
}
