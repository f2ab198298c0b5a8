/*
 * Keeps each user's contact list in the database: it lists contacts with a derived primary device
 * and online flag, adds and removes them, sets or clears a block, and decides whose devices a
 * caller may see. Every method opens its own context from the factory and disposes it before
 * returning, so calls share no state except the database. AddAsync builds its result by calling
 * ListAsync, so an added contact carries the same derived fields as a listing.
 */
using Microsoft.EntityFrameworkCore;
using SilverChat.Core.Dtos;
using SilverChat.Core.Entities;
using SilverChat.Core.Interfaces;
using SilverChat.Server.Data;

namespace SilverChat.Server.Services;

public class ContactsService : IContactsService
{
    private readonly IDbContextFactory<SilverChatDbContext> _dbFactory;

    public ContactsService(IDbContextFactory<SilverChatDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<IReadOnlyList<ContactDto>> ListAsync(Guid ownerUserId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        // Both device values are subqueries over the contact's active devices only. The primary
        // device is the one seen most recently, with CreatedAt standing in for devices never seen,
        // and it is null when no active device exists. Max skips null LastSeenAt values, so the
        // result is null when no active device has been seen.
        var rows = await db.UserContacts.Where(c => c.OwnerUserId == ownerUserId)
            .Select(c => new
            {
                c.Id, c.ContactUserId, c.DisplayName, c.AddedAt, c.BlockedAt,
                PrimaryDeviceId = db.ChatDevices.Where(d => d.UserId == c.ContactUserId && d.IsActive)
                    .OrderByDescending(d => d.LastSeenAt ?? d.CreatedAt)
                    .Select(d => (Guid?)d.Id).FirstOrDefault(),
                LastSeenAt = db.ChatDevices.Where(d => d.UserId == c.ContactUserId && d.IsActive)
                    .Max(d => d.LastSeenAt)
            })
            .ToListAsync();

        return rows.Select(r => new ContactDto(
                Id: r.Id,
                ContactUserId: r.ContactUserId,
                DisplayName: r.DisplayName,
                EmailOrMatrixId: string.Empty,
                AddedAt: r.AddedAt,
                IsBlocked: r.BlockedAt.HasValue,
                PrimaryDeviceId: r.PrimaryDeviceId,
                IsOnline: IsOnlineFromLastSeen(r.LastSeenAt),
                EncAvatarUrl: null,
                EncAvatarKeyB64: null))
            .ToList();
    }

    public async Task<ContactResult> AddAsync(Guid ownerUserId, Guid contactUserId)
    {
        // Adding yourself is rejected before any database work.
        if (ownerUserId == contactUserId)
            return new ContactResult(false, null, "You cannot add yourself as a contact.");

        await using var db = await _dbFactory.CreateDbContextAsync();

        var existing = await db.UserContacts.FirstOrDefaultAsync(c =>
            c.OwnerUserId == ownerUserId && c.ContactUserId == contactUserId);
        UserContact contact;
        // An existing owner and contact pair is returned as a success unchanged, so repeated adds
        // never create a second row.
        if (existing is not null)
        {
            contact = existing;
        }
        else
        {
            contact = new UserContact
            {
                OwnerUserId = ownerUserId,
                ContactUserId = contactUserId,
                AddedAt = DateTime.UtcNow
            };
            db.UserContacts.Add(contact);
            await db.SaveChangesAsync();
        }

        // The new or existing row is read back through a full listing in a separate context, then
        // picked out by its Id.
        var list = await ListAsync(ownerUserId);
        var dto = list.FirstOrDefault(c => c.Id == contact.Id);
        return new ContactResult(true, dto, null);
    }

    public async Task<bool> RemoveAsync(Guid ownerUserId, Guid contactId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Matching on the owner as well as the Id means a row owned by another user is not found
        // and the call returns false.
        var contact = await db.UserContacts.FirstOrDefaultAsync(c =>
            c.Id == contactId && c.OwnerUserId == ownerUserId);
        if (contact is null) return false;
        db.UserContacts.Remove(contact);
        await db.SaveChangesAsync();
        return true;
    }

    public async Task<bool> SetBlockedAsync(Guid ownerUserId, Guid contactId, bool blocked)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var contact = await db.UserContacts.FirstOrDefaultAsync(c =>
            c.Id == contactId && c.OwnerUserId == ownerUserId);
        if (contact is null) return false;
        // Blocking stamps the current UTC time, and blocking again overwrites it. Unblocking
        // clears it to null.
        contact.BlockedAt = blocked ? DateTime.UtcNow : null;
        await db.SaveChangesAsync();
        return true;
    }

    public async Task<bool> IsBlockedAsync(Guid ownerUserId, Guid otherUserId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Only the owner's own rows are checked, so this tells whether the owner blocked the other
        // user, not the reverse.
        return await db.UserContacts.AnyAsync(c =>
            c.OwnerUserId == ownerUserId && c.ContactUserId == otherUserId && c.BlockedAt != null);
    }

    public Task<UserSearchResultDto?> SearchByEmailOrUsernameAsync(string query)
    {
        return Task.FromResult<UserSearchResultDto?>(null);
    }

    public async Task<IReadOnlyList<ContactDeviceDto>> GetVisibleDevicesAsync(Guid callerUserId, Guid userId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        // Callers always see their own devices. For anyone else the caller needs a contact row for
        // that user, blocked or not; otherwise the result is an empty list, not an error.
        if (callerUserId != userId)
        {
            var allowed = await db.UserContacts.AnyAsync(c =>
                c.OwnerUserId == callerUserId && c.ContactUserId == userId);
            if (!allowed) return Array.Empty<ContactDeviceDto>();
        }

        return await db.ChatDevices.Where(d => d.UserId == userId && d.IsActive)
            .OrderByDescending(d => d.LastSeenAt ?? d.CreatedAt)
            .Select(d => new ContactDeviceDto(d.Id, d.DisplayName, d.Platform.ToString(), d.LastSeenAt))
            .ToListAsync();
    }

    /// <summary>
    /// Online means seen less than five minutes ago: 3 minutes ago gives true, exactly 5 gives
    /// false, and null gives false.
    /// </summary>
    private static bool IsOnlineFromLastSeen(DateTime? lastSeenAt) =>
        lastSeenAt.HasValue && (DateTime.UtcNow - lastSeenAt.Value) < TimeSpan.FromMinutes(5);
}
