using System.Collections.Concurrent;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using SilverChat.Core.Dtos;
using SilverChat.Core.Entities;
using SilverChat.Core.Enums;
using SilverChat.Core.Interfaces;
using SilverChat.Server.Data;

namespace SilverChat.Server.Hubs;

/// <summary>
/// SignalR hub for real-time chat. Users must be authenticated.
/// </summary>
[Authorize]
public class ChatHub : Hub<IChatClient>
{
    private readonly IDbContextFactory<SilverChatDbContext> _dbFactory;
    private readonly IChatService _chatService;
    private readonly IContactsService _contactsService;
    private readonly IUserGroupsService _userGroupsService;
    private readonly IExternalReachabilityProvider _reachability;

    public ChatHub(
        IDbContextFactory<SilverChatDbContext> dbFactory,
        IChatService chatService,
        IContactsService contactsService,
        IUserGroupsService userGroupsService,
        IExternalReachabilityProvider reachability)
    {
        _dbFactory = dbFactory;
        _chatService = chatService;
        _contactsService = contactsService;
        _userGroupsService = userGroupsService;
        _reachability = reachability;
    }

    /// <summary>
    /// DEPRECATED: The network-group pairwise fan-out path is gone.
    /// Use <see cref="SubscribeToUserGroup"/> for user-created groups instead.
    /// </summary>
    [Obsolete("Network-group chats were deprecated. Use SubscribeToUserGroup for user-created groups.")]
    public Task SubscribeToChat(Guid groupId) => throw DeprecatedGroupChat();

    /// <summary>
    /// DEPRECATED: The network-group pairwise fan-out path is gone.
    /// Use <see cref="UnsubscribeFromUserGroup"/> for user-created groups instead.
    /// </summary>
    [Obsolete("Network-group chats were deprecated. Use UnsubscribeFromUserGroup for user-created groups.")]
    public Task UnsubscribeFromChat(Guid groupId) => throw DeprecatedGroupChat();

    /// <summary>
    /// This is a HubException so its message reaches the caller instead of a generic server error.
    /// </summary>
    private static HubException DeprecatedGroupChat() =>
        new("NetworkGroupChatDeprecated: use user-group equivalents.");

    /// <summary>
    /// Send an encrypted direct message to a single device.
    /// Only routes to the intended recipient device regardless of how many devices the target user owns.
    /// </summary>
    public async Task SendDirectMessage(
        Guid senderDeviceId,
        Guid recipientDeviceId,
        string encryptedPayload,
        string? ratchetHeader,
        string? senderLabel,
        Guid? clientMessageId = null,
        string? x3dhInitialMessageJson = null)
    {
        var userId = GetUserId();
        if (userId == Guid.Empty) return;

        await using var db = await _dbFactory.CreateDbContextAsync();
        var ownsSender = await db.ChatDevices.AnyAsync(d =>
            d.Id == senderDeviceId && d.UserId == userId && d.IsActive);
        if (!ownsSender) return;

        // The conversation id is derived from the sender and recipient device pair.
        var conversationId = IChatService.GetConversationId(senderDeviceId, recipientDeviceId);

        var message = new ChatMessage
        {
            ConversationId = conversationId,
            SenderDeviceId = senderDeviceId,
            RecipientDeviceId = recipientDeviceId,
            MessageType = ChatMessageType.Direct,
            EncryptedPayload = encryptedPayload,
            RatchetHeader = ratchetHeader,
            SenderLabel = senderLabel,
            SentAt = DateTime.UtcNow,
            ClientMessageId = clientMessageId,
            X3dhInitialMessageJson = x3dhInitialMessageJson
        };

        // An unknown or inactive recipient device yields Guid.Empty here, so the message is
        // dropped before it is stored.
        var recipientUserId = await db.ChatDevices
            .Where(d => d.Id == recipientDeviceId && d.IsActive)
            .Select(d => d.UserId)
            .FirstOrDefaultAsync();
        if (recipientUserId == Guid.Empty) return;
        // If the recipient has blocked the sender, silently drop — the sender sees
        // 'sent' (delivered to server) but never 'delivered' to the recipient,
        // matching how WhatsApp/Signal hide block-state from the blocked party.
        if (await _contactsService.IsBlockedAsync(recipientUserId, userId)) return;

        // The message is persisted before fan-out, so both channels receive a DTO built from the
        // stored entity.
        await _chatService.SaveMessageAsync(message);
        var dto = ToDto(message);

        await Clients.Group(UserChannel(recipientUserId)).OnDirectMessage(dto);
        // The sender's own user channel also receives the message, so the sender's other connected
        // devices stay in sync.
        await Clients.Group(UserChannel(userId)).OnDirectMessage(dto);
    }

    /// <summary>
    /// DEPRECATED: The legacy network-group pairwise fan-out path was removed.
    /// Use <see cref="SendUserGroupMessage"/> for user-created groups.
    /// </summary>
    [Obsolete("Network-group chats were deprecated. Use SendUserGroupMessage for user-created groups.")]
    public Task SendGroupMessage(
        Guid groupId,
        Guid senderDeviceId,
        IReadOnlyList<GroupRecipientEnvelope> blobs,
        string? senderLabel,
        Guid? clientMessageId = null) => throw DeprecatedGroupChat();

    /// <summary>
    /// Send a pre-encrypted-per-member group message (sender-key fan-out).
    /// The client supplies one ciphertext blob per current group member device,
    /// using the pairwise session with that device. There is no shared
    /// symmetric group key — each row targets exactly one recipient device,
    /// just like a direct message.
    /// </summary>
    public async Task SendUserGroupMessage(
        Guid userGroupId,
        Guid senderDeviceId,
        IReadOnlyList<GroupRecipientEnvelope> blobs,
        string? senderLabel,
        Guid? clientMessageId = null)
    {
        var userId = GetUserId();
        if (userId == Guid.Empty) return;

        await using var db = await _dbFactory.CreateDbContextAsync();
        var ownsSender = await db.ChatDevices.AnyAsync(d =>
            d.Id == senderDeviceId && d.UserId == userId && d.IsActive);
        if (!ownsSender) return;

        // Only an active member of the group may send to it.
        var isMember = await db.UserGroupMembers.AnyAsync(m =>
            m.GroupId == userGroupId && m.UserId == userId && m.LeftAt == null);
        if (!isMember) return;

        // Roster is keyed by DEVICE (not user): multi-device groups need one
        // ciphertext per device. We require the client to supply an envelope
        // for *exactly* the current active-member-device roster — any drift
        // (missing/extra/stale) is rejected so the client re-fetches the
        // roster and resends with a consistent set.
        var rosterRows = await db.ChatDevices
            .Where(d => d.IsActive && db.UserGroupMembers.Any(m =>
                m.GroupId == userGroupId && m.UserId == d.UserId && m.LeftAt == null))
            .Select(d => new { d.Id, d.UserId })
            .ToListAsync();

        // The sender's own device is left out of the roster, but the sender's other devices stay
        // in. For example, if user A has devices a1 and a2 and user B has b1, a send from a1 must
        // carry blobs for exactly {a2, b1}.
        var rosterDevices = rosterRows
            .Where(r => r.Id != senderDeviceId)
            .Select(r => r.Id).ToHashSet();
        // This is a set of distinct recipient device ids. The comparison ignores order and how
        // many times an id repeats in blobs.
        var suppliedDevices = blobs.Select(b => b.RecipientDeviceId).ToHashSet();
        // If the sender is the only active device in the group, the roster is empty, so only an
        // empty blob list passes. That send then stores nothing and returns at the empty check
        // below.
        if (!rosterDevices.SetEquals(suppliedDevices))
        {
            // HubException text reaches the calling client, and the leading token is what the
            // client can match on to refetch the roster.
            throw new HubException(
                "UserGroupRosterMismatch: re-fetch group device roster and resend.");
        }

        var deviceToUser = rosterRows.ToDictionary(r => r.Id, r => r.UserId);

        // Blocks are user↔user; resolve each recipient's owning user and skip
        // a specific recipient's blob if that user has blocked the sender.
        // Dropped for that recipient only — the rest of the fan-out proceeds
        // normally (WhatsApp/Signal-style silence).
        var droppedRecipients = new HashSet<Guid>();
        foreach (var blob in blobs)
        {
            if (!deviceToUser.TryGetValue(blob.RecipientDeviceId, out var recipientUserId)) continue;
            if (await _contactsService.IsBlockedAsync(recipientUserId, userId))
            {
                droppedRecipients.Add(blob.RecipientDeviceId);
            }
        }

        // All rows share one timestamp, so every recipient's copy of the same send carries an
        // identical SentAt.
        var now = DateTime.UtcNow;
        var saved = blobs
            .Where(b => !droppedRecipients.Contains(b.RecipientDeviceId))
            .Select(blob => new ChatMessage
            {
                ConversationId = userGroupId,
                SenderDeviceId = senderDeviceId,
                RecipientDeviceId = blob.RecipientDeviceId,
                UserGroupId = userGroupId,
                MessageType = ChatMessageType.Group,
                EncryptedPayload = blob.EncryptedPayload,
                RatchetHeader = blob.RatchetHeader,
                SenderLabel = senderLabel,
                SentAt = now,
                ClientMessageId = clientMessageId,
                X3dhInitialMessageJson = blob.X3dhInitialMessageJson
            }).ToList();

        // A send where every recipient was blocked is a silent no-op.
        if (saved.Count == 0) return;

        // All rows are stored in one SaveChanges before any delivery, so no recipient is sent a
        // blob that was not persisted.
        db.ChatMessages.AddRange(saved);
        await db.SaveChangesAsync();

        foreach (var msg in saved)
        {
            if (msg.RecipientDeviceId is not { } recipientId) continue;
            if (!deviceToUser.TryGetValue(recipientId, out var targetUserId)) continue;

            // Per-device delivery via the target user's channel.
            await Clients.Group(UserChannel(targetUserId)).OnGroupMessage(ToDto(msg));
        }
    }

    /// <summary>
    /// Subscribe this connection to a user-created group's channel. Only active
    /// members may join — non-members (or stale ghosts after removal) get a
    /// silent no-op so they cannot receive fan-out.
    /// </summary>
    public async Task SubscribeToUserGroup(Guid userGroupId)
    {
        var userId = GetUserId();
        if (userId == Guid.Empty) return;
        // Membership is only checked at subscribe time. The connection stays in the channel until
        // it unsubscribes or disconnects.
        if (!await _userGroupsService.IsActiveMemberAsync(userId, userGroupId)) return;
        await Groups.AddToGroupAsync(Context.ConnectionId, UserGroupChannel(userGroupId));
    }

    public async Task UnsubscribeFromUserGroup(Guid userGroupId)
    {
        // No membership check is needed here because this only removes the calling connection from
        // the channel.
        await Groups.RemoveFromGroupAsync(Context.ConnectionId, UserGroupChannel(userGroupId));
    }

    /// <summary>Broadcast a typing indicator to all other members of a chat or user-group.</summary>
    public async Task SendTypingIndicator(Guid targetId, bool isTyping, bool isGroup)
    {
        var userId = GetUserId();
        if (userId == Guid.Empty) return;
        if (isGroup)
        {
            // Only an active user-group member may broadcast a typing
            // indicator to its channel.
            if (!await _userGroupsService.IsActiveMemberAsync(userId, targetId)) return;
            // OthersInGroup keeps the typing user's own connection from receiving its indicator.
            await Clients.OthersInGroup(UserGroupChannel(targetId)).OnTypingIndicator(userId, isTyping);
        }
        else
        {
            // Outside a group, targetId is a user id, and the indicator goes to every connection
            // of that user.
            await Clients.Group(UserChannel(targetId)).OnTypingIndicator(userId, isTyping);
        }
    }

    /// <summary>Mark a message as delivered.</summary>
    public async Task AcknowledgeMessage(Guid messageId)
    {
        var userId = GetUserId();
        if (userId == Guid.Empty) return;

        await using var db = await _dbFactory.CreateDbContextAsync();
        // This is a primary-key lookup. An unknown id ends the call without marking anything.
        var msg = await db.ChatMessages.FindAsync(messageId);
        if (msg is null) return;
        // A message addressed to a device may only be acknowledged by that
        // device's owner; receipts fan out to the sender.
        if (msg.RecipientDeviceId is { } recipientDeviceId)
        {
            var ownsRecipient = await db.ChatDevices.AnyAsync(d =>
                d.Id == recipientDeviceId && d.UserId == userId && d.IsActive);
            if (!ownsRecipient) return;
        }

        var senderUserId = await db.ChatDevices
            .Where(d => d.Id == msg.SenderDeviceId)
            .Select(d => d.UserId)
            .FirstOrDefaultAsync();

        await _chatService.MarkDeliveredAsync(messageId);

        // The delivered mark is stored even when the sender device cannot be resolved. Only the
        // notification is skipped.
        if (senderUserId != Guid.Empty)
            await Clients.Group(UserChannel(senderUserId)).OnMessageAcknowledged(messageId, msg.ClientMessageId);
    }

    /// <summary>Mark a message as read, recording which device read it.</summary>
    public async Task MarkRead(Guid messageId, Guid readerDeviceId)
    {
        var userId = GetUserId();
        if (userId == Guid.Empty) return;

        await using var db = await _dbFactory.CreateDbContextAsync();
        var ownsReader = await db.ChatDevices.AnyAsync(d =>
            d.Id == readerDeviceId && d.UserId == userId && d.IsActive);
        if (!ownsReader) return;

        var msg = await db.ChatMessages.FindAsync(messageId);
        if (msg is null) return;
        // A per-recipient group blob is only for that member — they alone may
        // mark it read (receipts fan out to the sender only, so without this a
        // co-member could fabricate read receipts for someone else's blob).
        if (msg.RecipientDeviceId is not null && msg.RecipientDeviceId != readerDeviceId) return;

        // ReadAt is captured before MarkReadAsync, so only the first read sends a receipt.
        // Repeated MarkRead calls for the same message stay silent toward the sender.
        var alreadyRead = msg.ReadAt.HasValue;
        await _chatService.MarkReadAsync(messageId, readerDeviceId);

        if (!alreadyRead)
        {
            // The sender's device is looked up without an IsActive filter, so receipts still reach
            // the user who owns a device that has since been deactivated.
            var senderUserId = await db.ChatDevices
                .Where(d => d.Id == msg.SenderDeviceId)
                .Select(d => d.UserId)
                .FirstOrDefaultAsync();
            if (senderUserId != Guid.Empty)
                await Clients.Group(UserChannel(senderUserId)).OnMessageRead(messageId, readerDeviceId, msg.ClientMessageId);
        }
    }

    /// <summary>
    /// Register this device's publicly-reachable TCP endpoint (the caller's address
    /// plus <paramref name="port"/>) with the reachability service, so a peer that
    /// cannot reach our loopback can be given a route to us. One endpoint is stored
    /// per <paramref name="deviceId"/>.
    /// </summary>
    public async Task RegisterExternalEndpoint(Guid deviceId, int port)
    {
        var userId = GetUserId();
        if (userId == Guid.Empty) return;

        // A user may only announce an endpoint for a device they actively own.
        // Without this guard, any authenticated user could register their router
        // IP under someone else's device id.
        await using var db = await _dbFactory.CreateDbContextAsync();
        var ownsDevice = await db.ChatDevices.AnyAsync(d =>
            d.Id == deviceId && d.UserId == userId && d.IsActive);
        if (!ownsDevice) return;

        // The registration is tied to this connection's ConnectionAborted token, so it is
        // cancelled if the client drops mid-call.
        await _reachability.RegisterEndpointAsync(
            userId, deviceId, port, Context.ConnectionAborted);

        // Remember which devices this connection owns so we can drop the endpoint
        // when this client disconnects (see OnDisconnectedAsync). Without this the
        // server keeps advertising a dead endpoint for a device that is offline.
        _connectionDevices.AddOrUpdate(
            Context.ConnectionId,
            _ => [deviceId],
            (_, set) => { lock (set) { set.Add(deviceId); } return set; });
    }

    /// <summary>
    /// Explicitly remove this device's endpoint from the reachability service so other
    /// peers don't keep dialing a dead port for the device.
    /// </summary>
    public async Task UnregisterExternalEndpoint(Guid deviceId)
    {
        var userId = GetUserId();
        if (userId == Guid.Empty) return;

        // Same ownership guard as RegisterExternalEndpoint — without it anyone could
        // wipe anyone else's endpoint registration.
        await using var db = await _dbFactory.CreateDbContextAsync();
        var ownsDevice = await db.ChatDevices.AnyAsync(d =>
            d.Id == deviceId && d.UserId == userId && d.IsActive);
        if (!ownsDevice) return;

        await _reachability.UnregisterEndpointAsync(deviceId, Context.ConnectionAborted);

        // A connection that never registered has no entry, so there is nothing to remove.
        if (_connectionDevices.TryGetValue(Context.ConnectionId, out var set))
        {
            // This lock is the same one that RegisterExternalEndpoint and OnDisconnectedAsync take
            // on this set.
            lock (set) { set.Remove(deviceId); }
        }
    }

    /// <summary>
    /// Ask the reachability service to connect our <paramref name="deviceId"/> with another
    /// peer (<paramref name="remoteDeviceId"/>). Returns null if the caller is not
    /// authenticated, does not actively own <paramref name="deviceId"/>, or no connect
    /// information is available.
    /// </summary>
    public async Task<ExternalConnectInfo?> RequestExternalConnect(Guid deviceId, Guid remoteDeviceId)
    {
        var userId = GetUserId();
        if (userId == Guid.Empty) return null;

        await using var db = await _dbFactory.CreateDbContextAsync();
        var ownsDevice = await db.ChatDevices.AnyAsync(d =>
            d.Id == deviceId && d.UserId == userId && d.IsActive);
        if (!ownsDevice) return null;

        return await _reachability.RequestConnectAsync(
            userId, deviceId, remoteDeviceId, Context.ConnectionAborted);
    }

    public override async Task OnConnectedAsync()
    {
        var userId = GetUserId();
        // A caller whose claim does not parse joins no user channel, so it receives no direct
        // messages, group blobs or receipts.
        if (userId != Guid.Empty)
            await Groups.AddToGroupAsync(Context.ConnectionId, UserChannel(userId));
        // The base call comes after the channel join, so the connection is already addressable
        // when the hook completes.
        await base.OnConnectedAsync();
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        // TryRemove takes the entry out before the endpoints are unregistered, so a later lookup
        // for this connection finds nothing. The snapshot lets the awaits below run outside the
        // lock.
        if (_connectionDevices.TryRemove(Context.ConnectionId, out var devices))
        {
            // Snapshot under the same lock RegisterExternalEndpoint uses (it mutates
            // this set via HashSet.Add), so enumeration can't race a register call
            // landing on another thread mid-teardown.
            Guid[] snapshot;
            lock (devices) { snapshot = devices.ToArray(); }
            foreach (var deviceId in snapshot)
                await _reachability.UnregisterEndpointAsync(deviceId, CancellationToken.None);
        }
        await base.OnDisconnectedAsync(exception);
    }

    /// <summary>
    /// The channel names use different prefixes, so a user id and a group id with the same Guid
    /// never share a channel.
    /// </summary>
    public static string GroupChannel(Guid groupId) => $"chat-group-{groupId}";
    public static string UserGroupChannel(Guid userGroupId) => $"chat-usergroup-{userGroupId}";
    public static string UserChannel(Guid userId) => $"chat-user-{userId}";

    /// <summary>
    /// Maps each hub connection id to the device ids it registered. Drained on disconnect
    /// so a single connection dropping out immediately removes its endpoints from the
    /// reachability service.
    /// </summary>
    private static readonly ConcurrentDictionary<string, HashSet<Guid>> _connectionDevices = new();

    private Guid GetUserId()
    {
        var raw = Context.User?.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
        // A missing or non-Guid NameIdentifier claim maps to Guid.Empty, which every hub method
        // treats as an unauthenticated caller.
        return Guid.TryParse(raw, out var id) ? id : Guid.Empty;
    }

    /// <summary>
    /// The message type is sent as its enum name, and both GroupId and UserGroupId are passed
    /// through. User-group messages set only UserGroupId.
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
