using SilverChat.Core.Entities;
using SilverChat.Core.Enums;

namespace SilverChat.Core.Interfaces;

public interface IDeviceKeyService
{
    Task RegisterKeyBundleAsync(DeviceKeyBundle bundle, Guid userId,
        string? userEmail = null,
        string? userDisplayName = null,
        ChatDevicePlatform platform = ChatDevicePlatform.Unknown,
        string? deviceDisplayName = null);

    Task<KeyBundleResult?> GetKeyBundleForSessionAsync(Guid targetDeviceId, Guid requestingUserId);

    Task ReplenishPrekeysAsync(Guid deviceId, Guid userId,
        IReadOnlyList<uint> prekeyIds, IReadOnlyList<string> prekeyPublics);

    Task<int> GetPrekeyCountAsync(Guid deviceId, Guid userId);
}

/// <summary>What a peer needs to open a session with a device; the one-time prekey is null when none is left.</summary>
public record KeyBundleResult(
    Guid DeviceId,
    uint RegistrationId,
    string IdentityPublicKey,
    string IdentityX25519PublicKey,
    uint SignedPrekeyId,
    string SignedPrekeyPublic,
    string SignedPrekeySignature,
    uint? OneTimePrekeyId,
    string? OneTimePrekeyPublic);
