namespace SilverChat.Server.Hubs;

/// <summary>Per-recipient encrypted blob for group fan-out.</summary>
public record GroupRecipientBlob(Guid RecipientDeviceId, string EncryptedPayload, string RatchetHeader);
