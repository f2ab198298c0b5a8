/*
 * Wire shape of one stored message: the ciphertext, the ids that route it, delivery times, and the
 * message type as a string.
 */
namespace SilverChat.Core.Dtos;

public record ChatMessageDto(
    Guid Id,
    Guid ConversationId,
    Guid SenderDeviceId,
    Guid? RecipientDeviceId,
    Guid? GroupId,
    string MessageType,
    string EncryptedPayload,
    string? RatchetHeader,
    string? SenderLabel,
    DateTime SentAt,
    DateTime? DeliveredAt,
    DateTime? ReadAt,
    Guid? ClientMessageId,
    Guid? UserGroupId,
    string? X3dhInitialMessageJson);
