/*
 * Stores and hands out per-device end-to-end key bundles, each tied to a chat device row owned by
 * one user. Registration creates or reactivates the device and writes or overwrites its bundle.
 * Session setup locks the bundle row and removes the first one-time prekey from two parallel JSON
 * lists, and replenishment appends to those same lists under the same lock. Each call opens its
 * own short-lived context from the factory, so no in-memory state is shared between calls.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using SilverChat.Core.Entities;
using SilverChat.Core.Enums;
using SilverChat.Core.Interfaces;
using SilverChat.Server.Data;

namespace SilverChat.Server.Services;

public class DeviceKeyService(
    IDbContextFactory<SilverChatDbContext> dbFactory,
    ILogger<DeviceKeyService> logger) : IDeviceKeyService
{
    /// <summary>
    /// Once a pop leaves fewer than this many one-time prekeys, an information log asks for
    /// replenishment: 10 before a pop leaves 9 and logs, while 11 leaves 10 and does not.
    /// </summary>
    private const int LowPrekeyThreshold = 10;

    public async Task RegisterKeyBundleAsync(DeviceKeyBundle bundle, Guid userId,
        string? userEmail = null,
        string? userDisplayName = null,
        ChatDevicePlatform platform = ChatDevicePlatform.Unknown,
        string? deviceDisplayName = null)
    {
        await using var db = await dbFactory.CreateDbContextAsync();

        // The device is looked up by the client-supplied ID, so an ID already held by another user
        // is refused rather than taken over; the same ID then keys the bundle lookup below.
        var existingDevice = await db.ChatDevices.FirstOrDefaultAsync(cd => cd.Id == bundle.DeviceId);
        if (existingDevice is not null && existingDevice.UserId != userId)
        {
            logger.LogWarning("Refused to register chat key bundle: device {DeviceId} is owned by a different user", bundle.DeviceId);
            throw new InvalidOperationException("Chat device is owned by another user.");
        }

        // Platform and display name are set only when the device is first created; reactivating or
        // touching an existing device leaves them as stored.
        if (existingDevice is null)
        {
            existingDevice = new ChatDevice
            {
                Id = bundle.DeviceId,
                UserId = userId,
                DisplayName = deviceDisplayName ?? string.Empty,
                Platform = platform,
                IsActive = true,
                LastSeenAt = DateTime.UtcNow
            };
            db.ChatDevices.Add(existingDevice);
            logger.LogInformation("Created chat device {DeviceId} ({Platform}) for user {UserId}", bundle.DeviceId, platform, userId);
        }
        else if (!existingDevice.IsActive)
        {
            existingDevice.IsActive = true;
            existingDevice.LastSeenAt = DateTime.UtcNow;
            logger.LogInformation("Reactivated chat device {DeviceId}", bundle.DeviceId);
        }
        else
        {
            existingDevice.LastSeenAt = DateTime.UtcNow;
        }

        var existing = await db.DeviceKeyBundles.FirstOrDefaultAsync(b => b.DeviceId == bundle.DeviceId);
        if (existing is null)
        {
            db.DeviceKeyBundles.Add(bundle);
            logger.LogInformation("Registered new key bundle for chat device {DeviceId}", bundle.DeviceId);
        }
        else
        {
            // Re-registration replaces every key field, including both one-time prekey lists,
            // whereas ReplenishPrekeysAsync appends; TotalPrekeysConsumed is not copied, so the
            // stored count survives.
            existing.RegistrationId = bundle.RegistrationId;
            existing.IdentityPublicKey = bundle.IdentityPublicKey;
            existing.IdentityX25519PublicKey = bundle.IdentityX25519PublicKey;
            existing.SignedPrekeyId = bundle.SignedPrekeyId;
            existing.SignedPrekeyPublic = bundle.SignedPrekeyPublic;
            existing.SignedPrekeySignature = bundle.SignedPrekeySignature;
            existing.SignedPrekeyCreatedAt = bundle.SignedPrekeyCreatedAt;
            existing.OneTimePrekeyIdsJson = bundle.OneTimePrekeyIdsJson;
            existing.OneTimePrekeyPublicsJson = bundle.OneTimePrekeyPublicsJson;
            existing.UpdatedAt = DateTime.UtcNow;
            logger.LogInformation("Updated key bundle for chat device {DeviceId}", bundle.DeviceId);
        }

        // Device and bundle changes are saved in one call, so a new device and its first bundle
        // are written together.
        await db.SaveChangesAsync();
    }

    public async Task<KeyBundleResult?> GetKeyBundleForSessionAsync(Guid targetDeviceId, Guid requestingUserId)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        await using var transaction = await db.Database.BeginTransactionAsync();

        // Inactive devices are treated like missing ones and yield null before the bundle row is
        // locked.
        var targetDevice = await db.ChatDevices.FirstOrDefaultAsync(cd => cd.Id == targetDeviceId && cd.IsActive);
        if (targetDevice is null)
            return null;

        // The row lock holds a concurrent pop or replenish for this device until this
        // transaction ends, so both never start from the same stored lists.
        var bundle = await db.DeviceKeyBundles
            .FromSql($"SELECT * FROM \"DeviceKeyBundles\" WHERE \"DeviceId\" = {targetDeviceId} FOR UPDATE")
            .FirstOrDefaultAsync();
        if (bundle is null)
            return null;

        // Pop one OTPK if available
        uint? otpkId = null;
        string? otpkPublic = null;

        // IDs and public keys are parallel lists matched by index, so the pop below removes
        // position 0 from both to keep each ID with its key.
        var ids = JsonSerializer.Deserialize<List<uint>>(bundle.OneTimePrekeyIdsJson) ?? new List<uint>();
        var publics = JsonSerializer.Deserialize<List<string>>(bundle.OneTimePrekeyPublicsJson) ?? new List<string>();

        // Both lists must be non-empty; the pair returned is the oldest entry, because
        // replenishment appends at the end.
        if (ids.Count > 0 && publics.Count > 0)
        {
            otpkId = ids[0];
            otpkPublic = publics[0];

            ids.RemoveAt(0);
            publics.RemoveAt(0);

            bundle.OneTimePrekeyIdsJson = JsonSerializer.Serialize(ids);
            bundle.OneTimePrekeyPublicsJson = JsonSerializer.Serialize(publics);
            bundle.TotalPrekeysConsumed++;
            bundle.UpdatedAt = DateTime.UtcNow;

            // Committing here releases the row lock; on the fallback path no commit runs, and
            // disposing the transaction at method exit ends it with nothing written.
            await db.SaveChangesAsync();
            await transaction.CommitAsync();

            // This is checked after the commit, and ids.Count is the number left after this pop.
            if (ids.Count < LowPrekeyThreshold)
            {
                logger.LogInformation("Chat device {DeviceId} has only {Count} one-time prekeys remaining — replenishment needed",
                    targetDeviceId, ids.Count);
            }
        }
        else
        {
            logger.LogWarning("Chat device {DeviceId} has no one-time prekeys — falling back to signed prekey only",
                targetDeviceId);
        }

        // Signed prekey fields are always returned; otpkId and otpkPublic stay null when no
        // one-time prekey was available, matching the signed-prekey-only fallback logged above.
        return new KeyBundleResult(
            bundle.DeviceId,
            bundle.RegistrationId,
            bundle.IdentityPublicKey,
            bundle.IdentityX25519PublicKey,
            bundle.SignedPrekeyId,
            bundle.SignedPrekeyPublic,
            bundle.SignedPrekeySignature,
            otpkId,
            otpkPublic);
    }

    public async Task ReplenishPrekeysAsync(Guid deviceId, Guid userId,
        IReadOnlyList<uint> prekeyIds, IReadOnlyList<string> prekeyPublics)
    {
        // This is checked before any database work because the stored lists pair IDs and keys by
        // index, and mismatched counts would misalign them.
        if (prekeyIds.Count != prekeyPublics.Count)
            throw new ArgumentException("Prekey ID and public key counts must match.");

        await using var db = await dbFactory.CreateDbContextAsync();
        await using var transaction = await db.Database.BeginTransactionAsync();

        // Filtering on the owning user makes another user's device look the same as a missing
        // bundle. The row lock keeps a concurrent pop from being undone by this write.
        var bundle = await db.DeviceKeyBundles
            .FromSql($"SELECT * FROM \"DeviceKeyBundles\" WHERE \"DeviceId\" = {deviceId} FOR UPDATE")
            .Include(b => b.ChatDevice)
            .FirstOrDefaultAsync(b => b.DeviceId == deviceId && b.ChatDevice.UserId == userId);

        if (bundle is null)
            throw new InvalidOperationException("Key bundle not found for this chat device.");

        var existingIds = JsonSerializer.Deserialize<List<uint>>(bundle.OneTimePrekeyIdsJson) ?? new List<uint>();
        var existingPublics = JsonSerializer.Deserialize<List<string>>(bundle.OneTimePrekeyPublicsJson) ?? new List<string>();

        // New keys go to the end, so older keys are handed out first by
        // GetKeyBundleForSessionAsync.
        existingIds.AddRange(prekeyIds);
        existingPublics.AddRange(prekeyPublics);

        bundle.OneTimePrekeyIdsJson = JsonSerializer.Serialize(existingIds);
        bundle.OneTimePrekeyPublicsJson = JsonSerializer.Serialize(existingPublics);
        bundle.UpdatedAt = DateTime.UtcNow;

        await db.SaveChangesAsync();
        await transaction.CommitAsync();

        logger.LogInformation("Replenished {Count} one-time prekeys for chat device {DeviceId} (total: {Total})",
            prekeyIds.Count, deviceId, existingIds.Count);
    }

    public async Task<int> GetPrekeyCountAsync(Guid deviceId, Guid userId)
    {
        await using var db = await dbFactory.CreateDbContextAsync();

        // This uses the same ownership filter as replenishment but no lock or transaction, so the
        // count can be outdated by a concurrent pop.
        var bundle = await db.DeviceKeyBundles
            .Include(b => b.ChatDevice)
            .FirstOrDefaultAsync(b => b.DeviceId == deviceId && b.ChatDevice.UserId == userId);

        // A missing bundle and another user's device both report zero.
        if (bundle is null)
            return 0;

        var ids = JsonSerializer.Deserialize<List<uint>>(bundle.OneTimePrekeyIdsJson) ?? new List<uint>();
        return ids.Count;
    }
}
