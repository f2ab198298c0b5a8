/*
 * Contract for storing and paging encrypted messages and tracking their delivery. Also holds a
 * shared helper that derives a direct conversation id from two device ids.
 */
using System.Security.Cryptography;
using SilverChat.Core.Entities;

namespace SilverChat.Core.Interfaces;

public interface IChatService
{
    /// <summary>
    /// The conversation of two devices: the same whichever of them sends, and a different one for
    /// every other pair.
    /// </summary>
    static Guid GetConversationId(Guid deviceA, Guid deviceB)
    {
        // Sorting the pair first makes the order of the arguments irrelevant: (A, B) and (B, A)
        // feed the same bytes to the hash.
        var (first, second) = deviceA.CompareTo(deviceB) <= 0 ? (deviceA, deviceB) : (deviceB, deviceA);
        // Concatenates the two sorted 16-byte ids into 32 bytes. The first 16 bytes of their
        // SHA-256 digest become the Guid.
        var hash = SHA256.HashData([.. first.ToByteArray(), .. second.ToByteArray()]);
        return new Guid(hash.AsSpan(0, 16));
    }

    Task<ChatMessage> SaveMessageAsync(ChatMessage message);
    Task<List<ChatMessage>> GetHistoryAsync(Guid conversationId, DateTime? before, int limit = 50);
    Task<List<ChatMessage>> GetUserGroupHistoryAsync(Guid userGroupId, Guid callerDeviceId, DateTime? before, int limit = 50);
    Task<List<ChatMessage>> GetGroupHistoryAsync(Guid groupId, Guid callerDeviceId, DateTime? before, int limit = 50);
    Task MarkDeliveredAsync(Guid messageId);
    Task MarkReadAsync(Guid messageId, Guid readerDeviceId);
    Task PurgeExpiredMessagesAsync(TimeSpan retention);
}
