/*
 * Issues, previews and accepts contact invites, opening a short-lived database context for each
 * call. Tokens are invite ids written as 32 hex digits. FindLiveAsync parses a token and returns
 * an invite only while its expiry lies ahead, and both preview and accept rely on it. Accepting
 * adds contact edges in both directions through the contacts service rather than writing them
 * here.
 */
using Microsoft.EntityFrameworkCore;
using SilverChat.Core.Dtos;
using SilverChat.Core.Entities;
using SilverChat.Core.Interfaces;
using SilverChat.Server.Data;

namespace SilverChat.Server.Services;

/// <summary>
/// Contact invites a user shares as a token; accepting one makes the issuer and the acceptor
/// contacts of each other. An invite may be accepted any number of times until it expires.
/// </summary>
public class ContactInvitesService : IContactInvitesService
{
    /// <summary>
    /// Each invite lives 24 hours: one created at 10:00 UTC stops matching at 10:00 UTC the next
    /// day.
    /// </summary>
    private static readonly TimeSpan Lifetime = TimeSpan.FromHours(24);

    private readonly IDbContextFactory<SilverChatDbContext> _dbFactory;
    private readonly IContactsService _contactsService;

    public ContactInvitesService(IDbContextFactory<SilverChatDbContext> dbFactory, IContactsService contactsService)
    {
        _dbFactory = dbFactory;
        _contactsService = contactsService;
    }

    public async Task<ContactInviteDto> CreateAsync(Guid issuerUserId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var now = DateTime.UtcNow;
        var invite = new ContactInvite
        {
            Id = Guid.NewGuid(),
            IssuerUserId = issuerUserId,
            CreatedAt = now,
            ExpiresAt = now + Lifetime
        };
        db.ContactInvites.Add(invite);
        await db.SaveChangesAsync();
        // The "N" format gives 32 hex digits without hyphens, the only form FindLiveAsync accepts.
        return new ContactInviteDto(invite.Id.ToString("N"), invite.ExpiresAt);
    }

    public async Task<ContactInvitePreviewDto?> PreviewAsync(string token, Guid? scannerUserId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var invite = await FindLiveAsync(db, token);
        if (invite is null) return null;

        var issuer = await db.ChatUserProfiles
            .Where(p => p.UserId == invite.IssuerUserId)
            .Select(p => new { p.Username, p.DisplayName })
            .FirstOrDefaultAsync();
        // False when no scanner is given. Otherwise it checks only the scanner-to-issuer edge, not
        // the reverse one.
        var alreadyContact = scannerUserId is { } scanner && await db.UserContacts.AnyAsync(c =>
            c.OwnerUserId == scanner && c.ContactUserId == invite.IssuerUserId);

        // The issuer's username and display name are null when the issuer has no profile row.
        return new ContactInvitePreviewDto(
            invite.IssuerUserId, issuer?.Username, issuer?.DisplayName, invite.ExpiresAt, alreadyContact);
    }

    public async Task<AcceptContactInviteResult> AcceptAsync(string token, Guid userId)
    {
        ContactInvite? invite;
        // The context is disposed before the contacts service is called.
        await using (var db = await _dbFactory.CreateDbContextAsync())
        {
            invite = await FindLiveAsync(db, token);
        }

        if (invite is null)
            return new AcceptContactInviteResult(false, "Invite not found or expired.", null, null);
        if (invite.IssuerUserId == userId)
            return new AcceptContactInviteResult(false, "You cannot accept your own invite.", invite.IssuerUserId, null);

        // The issuer-side result is not used; only the acceptor's new contact is returned.
        await _contactsService.AddAsync(invite.IssuerUserId, userId);
        var result = await _contactsService.AddAsync(userId, invite.IssuerUserId);
        return new AcceptContactInviteResult(true, null, invite.IssuerUserId, result.Contact);
    }

    private static async Task<ContactInvite?> FindLiveAsync(SilverChatDbContext db, string token)
    {
        // Any token that is not exactly 32 hex digits, a hyphenated Guid included, yields null,
        // just as an unknown id does.
        if (!Guid.TryParseExact(token, "N", out var id)) return null;
        var now = DateTime.UtcNow;
        // The comparison is strict, so an invite already counts as expired at its exact ExpiresAt.
        return await db.ContactInvites.FirstOrDefaultAsync(i => i.Id == id && i.ExpiresAt > now);
    }
}
