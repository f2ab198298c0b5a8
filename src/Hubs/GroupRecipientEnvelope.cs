namespace SilverChat.Server.Hubs;

/// <summary>Per-recipient encrypted blob for group fan-out.</summary>
public record GroupRecipientEnvelope(Guid RecipientDeviceId, string EncryptedPayload, string RatchetHeader, string? X3dhInitialMessageJson = null);
