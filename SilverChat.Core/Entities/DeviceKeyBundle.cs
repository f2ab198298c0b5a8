/*
 * Entity holding one device's published keys; a unique index on DeviceId allows at most one bundle
 * per device.
 */
namespace SilverChat.Core.Entities;

/// <summary>
/// A device's public keys. One-time prekey ids and publics are parallel JSON arrays, oldest first.
/// </summary>
public class DeviceKeyBundle
{
    public Guid Id { get; set; }
    public Guid DeviceId { get; set; }
    /// <summary>
    /// RegistrationId and SignedPrekeyId are stored as bigint, the signed column type that can hold
    /// every uint value.
    /// </summary>
    public uint RegistrationId { get; set; }
    public string IdentityPublicKey { get; set; } = string.Empty;
    public string IdentityX25519PublicKey { get; set; } = string.Empty;
    public uint SignedPrekeyId { get; set; }
    public string SignedPrekeyPublic { get; set; } = string.Empty;
    public string SignedPrekeySignature { get; set; } = string.Empty;
    public DateTime SignedPrekeyCreatedAt { get; set; }
    /// <summary>
    /// Must stay the same length as OneTimePrekeyPublicsJson; entry i of each array describes the
    /// same prekey.
    /// </summary>
    public string OneTimePrekeyIdsJson { get; set; } = "[]";
    public string OneTimePrekeyPublicsJson { get; set; } = "[]";
    public int TotalPrekeysConsumed { get; set; }
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    public ChatDevice ChatDevice { get; set; } = null!;
}
