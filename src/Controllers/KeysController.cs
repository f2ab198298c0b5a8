/*
 * Declares request records for uploading a device's key bundle and for topping up prekeys; both
 * carry prekey ids and prekey public keys as two separate lists.
 */
namespace SilverChat.Server.Controllers;

public record RegisterKeyBundleRequest(
    Guid DeviceId,
    uint RegistrationId,
    string IdentityPublicKey,
    string? IdentityX25519PublicKey,
    uint SignedPrekeyId,
    string SignedPrekeyPublic,
    string SignedPrekeySignature,
    List<uint> OneTimePrekeyIds,
    List<string> OneTimePrekeyPublics);

public record ReplenishPrekeysRequest(List<uint> PrekeyIds, List<string> PrekeyPublics);
