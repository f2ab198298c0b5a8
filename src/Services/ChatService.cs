/*
 * Persists and queries chat messages through EF Core, creating and disposing a new DbContext in
 * every method, so calls share no tracked state. The three history queries return newest-first
 * pages of 1 to 200 rows and treat `before` as an exclusive upper bound on SentAt. The user-group
 * and group queries also restrict results to rows addressed to the caller's device. The status
 * methods write DeliveredAt and ReadAt at most once each, and the purge deletes by age directly in
 * the database.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using SilverChat.Core.Entities;
using SilverChat.Core.Interfaces;
using SilverChat.Server.Data;

namespace SilverChat.Server.Services;

[SuppressMessage("Config", "S3358: Map nested ternaries")]
public class ChatService : IChatService
{
    private readonly IDbContextFactory<SilverChatDbContext> _dbFactory;
    private readonly ILogger<ChatService> _logger;

    public ChatService(IDbContextFactory<SilverChatDbContext> dbFactory, ILogger<ChatService> logger)
    {
        _dbFactory = dbFactory;
        _logger = logger;
    }

    public async Task<ChatMessage> SaveMessageAsync(ChatMessage message)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        db.ChatMessages.Add(message);
        await db.SaveChangesAsync();
        _logger.LogDebug("Saved chat message {MessageId} in conversation {ConversationId}", message.Id, message.ConversationId);
        // Returns the same instance that was added, so any values EF Core writes back during save
        // are visible to the caller.
        return message;
    }

    public async Task<List<ChatMessage>> GetHistoryAsync(Guid conversationId, DateTime? before, int limit = 50)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        // Unlike the two group queries, no RecipientDeviceId filter applies, so every row in the
        // conversation is eligible.
        var query = db.ChatMessages.Where(m => m.ConversationId == conversationId);
        if (before.HasValue)
        {
            // The bound is exclusive: passing the oldest SentAt of the previous page fetches the
            // next older page without repeating that message.
            query = query.Where(m => m.SentAt < before.Value);
        }

        // Math.Clamp turns a limit of 0 or below into 1 and 500 into 200. Rows come back newest
        // first.
        return await query
            .OrderByDescending(m => m.SentAt)
            .Take(Math.Clamp(limit, 1, 200))
            .ToListAsync();
    }

    public async Task<List<ChatMessage>> GetUserGroupHistoryAsync(Guid userGroupId, Guid callerDeviceId, DateTime? before, int limit = 50)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        // Returns only the caller's device's rows for this user group; the same before and limit
        // rules as GetHistoryAsync apply.
        var query = db.ChatMessages.Where(m => m.UserGroupId == userGroupId && m.RecipientDeviceId == callerDeviceId);
        if (before.HasValue)
        {
            query = query.Where(m => m.SentAt < before.Value);
        }

        return await query
            .OrderByDescending(m => m.SentAt)
            .Take(Math.Clamp(limit, 1, 200))
            .ToListAsync();
    }

    public async Task<List<ChatMessage>> GetGroupHistoryAsync(Guid groupId, Guid callerDeviceId, DateTime? before, int limit = 50)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        // Same device restriction and paging rules as GetUserGroupHistoryAsync, keyed on GroupId
        // instead.
        var query = db.ChatMessages.Where(m => m.GroupId == groupId && m.RecipientDeviceId == callerDeviceId);
        if (before.HasValue)
        {
            query = query.Where(m => m.SentAt < before.Value);
        }

        return await query
            .OrderByDescending(m => m.SentAt)
            .Take(Math.Clamp(limit, 1, 200))
            .ToListAsync();
    }

    public async Task MarkDeliveredAsync(Guid messageId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var msg = await db.ChatMessages.FindAsync(messageId);
        // An unknown id or an already delivered message leaves the database untouched, so repeated
        // calls keep the first delivery time.
        if (msg is not null && msg.DeliveredAt is null)
        {
            msg.DeliveredAt = DateTime.UtcNow;
            await db.SaveChangesAsync();
        }
    }

    public async Task MarkReadAsync(Guid messageId, Guid readerDeviceId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var msg = await db.ChatMessages.FindAsync(messageId);
        // A message with no recipient device can be marked read by any device; otherwise only a
        // matching reader counts, and a mismatch is silently ignored.
        if (msg is not null && msg.ReadAt is null && (!msg.RecipientDeviceId.HasValue || msg.RecipientDeviceId.Value == readerDeviceId))
        {
            msg.ReadAt = DateTime.UtcNow;
            if (msg.DeliveredAt is null)
            {
                // A read implies delivery, so a missing DeliveredAt takes the same timestamp as
                // ReadAt; an earlier DeliveredAt is kept.
                msg.DeliveredAt = msg.ReadAt;
            }

            await db.SaveChangesAsync();
        }
    }

    public async Task PurgeExpiredMessagesAsync(TimeSpan retention)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // With a 30-day retention, everything sent more than 30 days before now is deleted; a zero
        // retention removes all messages sent before this moment.
        var cutoff = DateTime.UtcNow - retention;
        // ExecuteDeleteAsync issues one set-based delete in the database without loading rows, and
        // returns the number removed.
        var deleted = await db.ChatMessages.Where(m => m.SentAt < cutoff).ExecuteDeleteAsync();
        if (deleted > 0)
        {
            _logger.LogInformation("Purged {Count} chat messages older than {Retention}", deleted, retention);
        }
    }
}
