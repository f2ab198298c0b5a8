using SilverChat.Core.Dtos;

namespace SilverChat.Server.Hubs;

/// <summary>
/// Typed client-side API for the chat hub.
///
/// Acknowledgement callbacks:
/// - <see cref="OnMessageAcknowledged"/> — latency-free confirmation that
///   the hub persisted the message and is about to fan it out. Senders
///   react by flipping their staging slot from Pending → Sent; recipients
///   never see this event (they get the full <see cref="OnDirectMessage"/>).
/// - <see cref="OnMessageRead"/> — a recipient device acknowledged reading.
///   Sender flips the staging slot from Sent → Read.
///
/// Neither callback ships the full message payload; senders already know
/// the content they just sent, so echoing it back wastes bandwidth and
/// risks diverging from the already-rendered slot on reconnect.
/// </summary>
public interface IChatClient
{
    Task OnDirectMessage(ChatMessageDto message);
    Task OnGroupMessage(ChatMessageDto message);
    Task OnTypingIndicator(Guid userId, bool isTyping);
    /// <summary>
    /// The client message id is nullable, so a sender must handle acknowledgements that cannot be
    /// matched to a staging slot.
    /// </summary>
    Task OnMessageAcknowledged(Guid messageId, Guid? clientMessageId);
    /// <summary>
    /// The reader device id lets a sender tell which device read the message; the message id alone
    /// does not say.
    /// </summary>
    Task OnMessageRead(
        Guid messageId,
        Guid readerDeviceId,
        Guid? clientMessageId);
}
