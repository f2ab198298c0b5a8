/*
 * Entity for one stored message row: the ciphertext plus the ids that tie it to a conversation, a
 * recipient device or a group.
 */
using SilverChat.Core.Enums;

namespace SilverChat.Core.Entities;

/// <summary>One stored ciphertext; a group message is one row per recipient device.</summary>
public class ChatMessage
{
    public Guid Id { get; set; }
    /// <summary>
    /// For a device pair, IChatService.GetConversationId yields the same id whichever device sends.
    /// </summary>
    public Guid ConversationId { get; set; }
    public Guid SenderDeviceId { get; set; }
    public Guid? RecipientDeviceId { get; set; }
    public Guid? GroupId { get; set; }
    /// <summary>
    /// Of the group ids, only this one has a foreign key; GroupId is a plain value.
    /// </summary>
    public Guid? UserGroupId { get; set; }
    public ChatMessageType MessageType { get; set; }
    public string EncryptedPayload { get; set; } = string.Empty;
    public string? RatchetHeader { get; set; }
    public string? SenderLabel { get; set; }
    public DateTime SentAt { get; set; }
    public DateTime? DeliveredAt { get; set; }
    public DateTime? ReadAt { get; set; }
    public Guid? ClientMessageId { get; set; }
    public string? X3dhInitialMessageJson { get; set; }

    /// <summary>
    /// Navigation for UserGroupId; the migration deletes a group's messages along with the group.
    /// </summary>
    public UserGroup? UserGroup { get; set; }
}
