using Microsoft.EntityFrameworkCore;
using SilverChat.Core.Dtos;
using SilverChat.Core.Entities;
using SilverChat.Core.Interfaces;
using SilverChat.Server.Data;

namespace SilverChat.Server.Services;

/// <summary>
/// EF-backed implementation of <see cref="IChatUserProfileService"/>. Owns the
/// read/write of <c>chat_user_profile</c> rows that mirror the SilverAMS identity claims plus
/// the user-controlled discoverability flag.
/// </summary>
/// <remarks>
/// <para>
/// Cross-user visibility is gated on <c>IsDiscoverable</c> in <see cref="LookupByUsernameAsync"/>.
/// </para>
/// <para>
/// Username canonicalisation: <c>username.Trim().ToLowerInvariant()</c>.
/// </para>
/// <para>
/// <c>IsDiscoverable</c> is NEVER touched on the <see cref="UpsertFromClaimsAsync"/> path —
/// only via <see cref="UpdateMineAsync"/>.
/// </para>
/// </remarks>
public sealed class ChatUserProfileService : IChatUserProfileService
{
    private readonly IDbContextFactory<SilverChatDbContext> _dbFactory;

    public ChatUserProfileService(IDbContextFactory<SilverChatDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <inheritdoc />
    public async Task<SelfChatProfileDto> UpsertFromClaimsAsync(
        Guid userId,
        string username,
        string displayName,
        CancellationToken ct = default)
    {
        if (userId == Guid.Empty)
        {
            throw new ArgumentException("UserId must be non-empty.", nameof(userId));
        }
        if (string.IsNullOrWhiteSpace(username))
        {
            throw new ArgumentException("Username must be non-empty.", nameof(username));
        }

        var canonical = Canonicalise(username);

        // Each call opens and disposes its own context, so no tracked state carries over between
        // calls.
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        var existing = await db.ChatUserProfiles
            .FirstOrDefaultAsync(p => p.UserId == userId, ct);

        // One timestamp for both fields, so a fresh row has CreatedAt equal to UpdatedAt.
        var now = DateTime.UtcNow;

        if (existing is null)
        {
            existing = new ChatUserProfile
            {
                UserId = userId,
                Username = canonical,
                DisplayName = displayName,
                // Discoverable defaults to OFF on first-write.
                IsDiscoverable = false,
                CreatedAt = now,
                UpdatedAt = now,
            };
            db.ChatUserProfiles.Add(existing);
        }
        else
        {
            // Username follows the claim on every sign-in, so a rename in the identity source
            // moves lookups to the new canonical name.
            if (existing.Username != canonical)
            {
                existing.Username = canonical;
            }
            // Display name is copied as given, with no trimming, so this path can store whitespace
            // that UpdateMineAsync would have turned into null.
            existing.DisplayName = displayName;
            existing.UpdatedAt = now;
        }

        // The new row and field changes are written only here; a failure leaves the database
        // unchanged for this call.
        await db.SaveChangesAsync(ct);

        return ToDto(existing);
    }

    /// <inheritdoc />
    public async Task<SelfChatProfileDto?> UpdateMineAsync(
        Guid userId,
        string? displayName,
        bool isDiscoverable,
        CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        var row = await db.ChatUserProfiles
            .FirstOrDefaultAsync(p => p.UserId == userId, ct);

        // No profile row means the user has not signed in through UpsertFromClaimsAsync yet; null
        // lets the caller report not found.
        if (row is null)
        {
            return null;
        }

        // Whitespace-only or null clears the display name to null; anything else is stored
        // trimmed, so "  Ann " becomes "Ann".
        var normalisedDisplay = string.IsNullOrWhiteSpace(displayName)
            ? null
            : displayName.Trim();

        row.DisplayName = normalisedDisplay;
        row.IsDiscoverable = isDiscoverable;
        row.UpdatedAt = DateTime.UtcNow;

        await db.SaveChangesAsync(ct);

        return ToDto(row);
    }

    /// <inheritdoc />
    public async Task<UserLookupResultDto?> LookupByUsernameAsync(
        Guid callerUserId,
        string username,
        CancellationToken ct = default)
    {
        // Blank input returns null, the same result as a miss, rather than throwing.
        if (string.IsNullOrWhiteSpace(username))
        {
            return null;
        }

        var canonical = Canonicalise(username);

        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        // Hidden-user case: a non-discoverable row yields a null result. The `IsDiscoverable`
        // predicate lives in the SQL WHERE, so no-hit and hit-but-hidden look the same.
        var hit = await db.ChatUserProfiles
            .Where(p => p.Username == canonical && p.IsDiscoverable)
            .Select(p => new { p.UserId, p.Username, p.DisplayName })
            .FirstOrDefaultAsync(ct);

        if (hit is null)
        {
            return null;
        }

        // A user looking up their own username doesn't get a self-contact back.
        if (hit.UserId == callerUserId)
        {
            return null;
        }

        // Inline IsContact probe so the caller can render "in your contacts" without a
        // second request.
        var isContact = await db.UserContacts
            .AnyAsync(
                c => c.OwnerUserId == callerUserId && c.ContactUserId == hit.UserId,
                ct);

        return new UserLookupResultDto(hit.UserId, hit.Username, hit.DisplayName, isContact);
    }

    /// <summary>
    /// Lookup and upsert must share this form or stored names stop matching queries; "  Alice " and
    /// "ALICE" both become "alice".
    /// </summary>
    private static string Canonicalise(string username) =>
        username.Trim().ToLowerInvariant();

    private static SelfChatProfileDto ToDto(ChatUserProfile p) =>
        new(p.UserId, p.Username, p.DisplayName, p.IsDiscoverable, p.CreatedAt, p.UpdatedAt);
}
