/*
 * Stores and queries user-created chat groups and their membership rows, with each public method
 * opening and disposing its own database context from the factory. Membership is soft: a row whose
 * LeftAt is null is active, and removing or leaving stamps LeftAt instead of deleting the row, so
 * re-adding someone revives their old row. Mutating calls first confirm the caller's active
 * membership and role, then validate names, contacts and limits, and only then save. CreateAsync
 * and AddMembersAsync finish by passing their open context to BuildDetailAsync, which returns the
 * group with its active members and their active devices.
 */
using Microsoft.EntityFrameworkCore;
using SilverChat.Core.Dtos;
using SilverChat.Core.Entities;
using SilverChat.Core.Enums;
using SilverChat.Core.Interfaces;
using SilverChat.Server.Data;

namespace SilverChat.Server.Services;

/// <summary>Manages user-created groups and their membership, enforcing size and ownership limits.</summary>
public class UserGroupsService : IUserGroupsService
{
    /// <summary>Maximum total members in a group (including the owner).</summary>
    private const int MaxMembers = 256;

    /// <summary>Maximum number of groups a single user may own.</summary>
    private const int MaxGroupsPerOwner = 100;

    /// <summary>
    /// Every method creates a fresh context from this factory, so no tracked entities carry over
    /// between calls.
    /// </summary>
    private readonly IDbContextFactory<SilverChatDbContext> _dbFactory;

    public UserGroupsService(IDbContextFactory<SilverChatDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<IReadOnlyList<UserGroupDto>> ListAsync(Guid userId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // One query returns each of the user's active memberships, along with the group entity and
        // a correlated count of that group's active members. For example, a user in two groups,
        // one of which has 3 active members, gets two DTOs, and one of them has MemberCount 3.
        var rows = await db.UserGroupMembers
            .Where(m => m.UserId == userId && m.LeftAt == null)
            .Select(m => new { m.GroupId, m.Role, m.Group, MemberCount = db.UserGroupMembers.Count(x => x.GroupId == m.GroupId && x.LeftAt == null) })
            .ToListAsync();

        return rows.Select(r => new UserGroupDto(r.Group.Id, r.Group.Name, r.Group.AvatarUrl, r.Group.OwnerUserId, r.Group.CreatedAt, r.MemberCount, r.Role.ToString())).ToList();
    }

    public async Task<UserGroupDetailDto?> GetAsync(Guid userId, Guid groupId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // A caller who never joined, or who has left, gets null, which is the same result as a
        // missing group.
        var callerMembership = await db.UserGroupMembers
            .FirstOrDefaultAsync(m => m.GroupId == groupId && m.UserId == userId && m.LeftAt == null);
        if (callerMembership == null) return null;

        var group = await db.UserGroups.FindAsync(groupId);
        if (group == null) return null;

        return await BuildDetailAsync(db, group, callerMembership);
    }

    public async Task<UserGroupResult> CreateAsync(Guid ownerUserId, string name, IReadOnlyList<Guid> contactUserIds)
    {
        if (string.IsNullOrWhiteSpace(name))
            return new UserGroupResult(false, null, "Group name is required.");

        // The length is checked before trimming, so surrounding whitespace counts toward the 200
        // limit even though the name is stored trimmed.
        if (name.Length > 200)
            return new UserGroupResult(false, null, "Group name too long.");

        // A null list is treated as empty, so a group can be created with only its owner.
        contactUserIds ??= Array.Empty<Guid>();

        // The owner is added automatically — do not require them in the list.
        if (contactUserIds.Contains(ownerUserId))
            return new UserGroupResult(false, null, "Do not include yourself in the member list; the creator is added automatically.");

        // Duplicates are removed before counting, so an id listed twice counts once toward
        // MaxMembers.
        var distinctContacts = contactUserIds.Distinct().ToList();

        // +1 for the owner
        if (distinctContacts.Count + 1 > MaxMembers)
            return new UserGroupResult(false, null, $"A group can have at most {MaxMembers} members.");

        await using var db = await _dbFactory.CreateDbContextAsync();

        // Counts groups by OwnerUserId, which also includes groups the user inherited when a
        // previous owner left.
        var ownedCount = await db.UserGroups.CountAsync(g => g.OwnerUserId == ownerUserId);
        if (ownedCount >= MaxGroupsPerOwner)
            return new UserGroupResult(false, null, $"You have reached the maximum of {MaxGroupsPerOwner} owned groups.");

        // Verify all contacts are known and not blocked.
        if (distinctContacts.Count > 0)
        {
            // Only contact rows owned by the creator are loaded. If an invitee has no such row,
            // the count falls short of the distinct list and the request is refused.
            var contacts = await db.UserContacts
                .Where(c => c.OwnerUserId == ownerUserId && distinctContacts.Contains(c.ContactUserId))
                .Select(c => new { c.ContactUserId, c.BlockedAt })
                .ToListAsync();

            if (contacts.Count != distinctContacts.Count)
                return new UserGroupResult(false, null, "All invited members must already be in your contacts.");

            if (contacts.Any(r => r.BlockedAt != null))
                return new UserGroupResult(false, null, "Cannot add a blocked contact to a group.");
        }

        var group = new UserGroup
        {
            OwnerUserId = ownerUserId,
            Name = name.Trim(),
            CreatedAt = DateTime.UtcNow
        };

        // The owner's JoinedAt equals CreatedAt, and so does every initial member's. Members
        // created together therefore tie when LeaveAsync orders by JoinedAt to choose an heir.
        group.Members.Add(new UserGroupMember { GroupId = group.Id, UserId = ownerUserId, Role = GroupRole.Owner, JoinedAt = group.CreatedAt });

        foreach (var cid in distinctContacts)
            group.Members.Add(new UserGroupMember { GroupId = group.Id, UserId = cid, Role = GroupRole.Member, JoinedAt = group.CreatedAt });

        // Adding the group with its Members collection filled inserts the group and all membership
        // rows in a single SaveChangesAsync.
        db.UserGroups.Add(group);
        await db.SaveChangesAsync();

        // The owner's membership is taken from the in-memory collection so it can serve as the
        // caller row for the detail view.
        var ownerMembership = group.Members.First(m => m.UserId == ownerUserId);
        var detail = await BuildDetailAsync(db, group, ownerMembership);
        return new UserGroupResult(true, detail, null);
    }

    public async Task<UserGroupResult> AddMembersAsync(Guid callerUserId, Guid groupId, IReadOnlyList<Guid> contactUserIds)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        var callerMembership = await db.UserGroupMembers
            .FirstOrDefaultAsync(m => m.GroupId == groupId && m.UserId == callerUserId && m.LeftAt == null);
        if (callerMembership == null)
            return new UserGroupResult(false, null, "Group not found or you are not a member.");

        // Plain members are refused before the group or the invitees are looked up.
        if (callerMembership.Role != GroupRole.Owner && callerMembership.Role != GroupRole.Admin)
            return new UserGroupResult(false, null, "Only owners and admins can add members.");

        var group = await db.UserGroups.FindAsync(groupId);
        if (group == null)
            return new UserGroupResult(false, null, "Group not found.");

        var distinct = contactUserIds.Distinct().ToList();
        if (distinct.Count == 0)
            return new UserGroupResult(false, null, "No members supplied.");

        // Invitees are checked against the caller's own contact list, not the owner's, so an admin
        // can only add people who are in their contacts.
        var contacts = await db.UserContacts
            .Where(c => c.OwnerUserId == callerUserId && distinct.Contains(c.ContactUserId))
            .Select(c => new { c.ContactUserId, c.BlockedAt })
            .ToListAsync();

        if (contacts.Count != distinct.Count)
            return new UserGroupResult(false, null, "All invitees must be your contacts.");

        if (contacts.Any(r => r.BlockedAt != null))
            return new UserGroupResult(false, null, "Cannot add a blocked contact to a group.");

        // Rows are loaded for the whole group, including members who have left, but only the
        // active ones feed the size check.
        var existing = await db.UserGroupMembers
            .Where(m => m.GroupId == groupId)
            .Select(m => new { m.UserId, m.LeftAt })
            .ToListAsync();

        var activeUserIds = existing.Where(r => r.LeftAt == null).Select(r => r.UserId).ToHashSet();
        // Only invitees who are not already active count as new. For example, with 250 active
        // members and 10 invitees of whom 3 are already active, 250 + 7 = 257 exceeds 256 and the
        // request is rejected.
        var newCount = distinct.Count(uid => !activeUserIds.Contains(uid));

        if (activeUserIds.Count + newCount > MaxMembers)
            return new UserGroupResult(false, null, $"Adding these members would exceed the {MaxMembers}-member limit.");

        var now = DateTime.UtcNow;
        foreach (var uid in distinct)
        {
            if (activeUserIds.Contains(uid)) continue;

            // A former member's row is reused rather than duplicated. Rejoining clears LeftAt and
            // resets JoinedAt and Role, so a former admin comes back as a plain Member with fresh
            // seniority.
            var existingRow = await db.UserGroupMembers
                .FirstOrDefaultAsync(m => m.GroupId == groupId && m.UserId == uid);

            if (existingRow == null)
            {
                db.UserGroupMembers.Add(new UserGroupMember { GroupId = groupId, UserId = uid, Role = GroupRole.Member, JoinedAt = now });
            }
            else
            {
                existingRow.LeftAt = null;
                existingRow.JoinedAt = now;
                existingRow.Role = GroupRole.Member;
            }
        }

        // All inserts and revivals are saved together after the loop, so a rejected request
        // changes nothing.
        await db.SaveChangesAsync();
        var detail = await BuildDetailAsync(db, group, callerMembership);
        return new UserGroupResult(true, detail, null);
    }

    public async Task<bool> RemoveMemberAsync(Guid callerUserId, Guid groupId, Guid memberUserId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        var callerMembership = await db.UserGroupMembers
            .FirstOrDefaultAsync(m => m.GroupId == groupId && m.UserId == callerUserId && m.LeftAt == null);
        // Every refusal returns false, and callers get no reason.
        if (callerMembership == null || (callerMembership.Role != GroupRole.Owner && callerMembership.Role != GroupRole.Admin))
            return false;

        var target = await db.UserGroupMembers
            .FirstOrDefaultAsync(m => m.GroupId == groupId && m.UserId == memberUserId && m.LeftAt == null);
        if (target == null) return false;

        // The owner cannot be removed, and only the owner can remove an admin. An admin targeting
        // themselves is therefore refused, and an owner targeting themselves is refused at the
        // first check.
        if (target.Role == GroupRole.Owner) return false;
        if (target.Role == GroupRole.Admin && callerMembership.Role != GroupRole.Owner) return false;

        // Soft removal: the row stays, so AddMembersAsync can revive it later.
        target.LeftAt = DateTime.UtcNow;
        await db.SaveChangesAsync();
        return true;
    }

    public async Task<bool> LeaveAsync(Guid callerUserId, Guid groupId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        var membership = await db.UserGroupMembers
            .FirstOrDefaultAsync(m => m.GroupId == groupId && m.UserId == callerUserId && m.LeftAt == null);
        if (membership == null) return false;

        if (membership.Role == GroupRole.Owner)
        {
            // Transfer ownership to the next longest-standing active member, or disband if alone.
            var heir = await db.UserGroupMembers
                .Where(m => m.GroupId == groupId && m.UserId != callerUserId && m.LeftAt == null)
                .OrderBy(m => m.JoinedAt)
                .FirstOrDefaultAsync();

            if (heir == null)
            {
                // A sole owner leaving deletes the whole group instead of stamping LeftAt. The
                // method returns true even if the group row was already gone.
                var bygone = await db.UserGroups.FindAsync(groupId);
                if (bygone != null)
                {
                    db.UserGroups.Remove(bygone);
                    await db.SaveChangesAsync();
                }
                return true;
            }

            // The heir's role and the group's OwnerUserId change together and are saved in the
            // same SaveChangesAsync as the owner's LeftAt.
            heir.Role = GroupRole.Owner;
            var g = await db.UserGroups.FindAsync(groupId);
            if (g != null) g.OwnerUserId = heir.UserId;
        }

        membership.LeftAt = DateTime.UtcNow;
        await db.SaveChangesAsync();
        return true;
    }

    public async Task<bool> DeleteAsync(Guid callerUserId, Guid groupId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        // Ownership is judged by the group's OwnerUserId, not by the caller's membership role or
        // whether the caller is still active.
        var group = await db.UserGroups.FindAsync(groupId);
        if (group == null) return false;
        if (group.OwnerUserId != callerUserId) return false;

        db.UserGroups.Remove(group);
        await db.SaveChangesAsync();
        return true;
    }

    public async Task<IReadOnlyList<(Guid DeviceId, Guid UserId)>> GetActiveMemberDevicesAsync(Guid groupId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Returns one pair per active device of every active member. A member with no active
        // devices contributes nothing.
        var rows = await db.ChatDevices
            .Where(d => d.IsActive && db.UserGroupMembers.Any(m => m.GroupId == groupId && m.UserId == d.UserId && m.LeftAt == null))
            .Select(d => new { d.Id, d.UserId })
            .ToListAsync();
        return rows.Select(r => (r.Id, r.UserId)).ToList();
    }

    public async Task<bool> IsActiveMemberAsync(Guid userId, Guid groupId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        return await db.UserGroupMembers.AnyAsync(m => m.GroupId == groupId && m.UserId == userId && m.LeftAt == null);
    }

    /// <summary>
    /// A device counts as online if it was last seen within this window.
    /// </summary>
    private static readonly TimeSpan OnlineWindow = TimeSpan.FromMinutes(5);

    private static async Task<UserGroupDetailDto> BuildDetailAsync(SilverChatDbContext db, UserGroup group, UserGroupMember callerMembership)
    {
        // A single query loads the active members, each with a nested list of their active
        // devices.
        var memberRows = await db.UserGroupMembers
            .Where(m => m.GroupId == group.Id && m.LeftAt == null)
            .Select(m => new
            {
                m.UserId,
                m.Role,
                m.JoinedAt,
                Devices = db.ChatDevices
                    .Where(d => d.UserId == m.UserId && d.IsActive)
                    .Select(d => new { d.Id, d.DisplayName, d.LastSeenAt })
                    .ToList()
            })
            .ToListAsync();

        var now = DateTime.UtcNow;
        var members = memberRows.Select(m =>
        {
            // The third value is true only when LastSeenAt is set and is less than five minutes
            // before now. A device seen 4 minutes ago gives true, while one seen exactly 5 minutes
            // ago, or never, gives false.
            var devices = m.Devices.Select(d => new UserGroupMemberDeviceDto(
                d.Id,
                d.DisplayName,
                d.LastSeenAt.HasValue && now - d.LastSeenAt.Value < OnlineWindow)).ToList();

            return new UserGroupMemberDto(m.UserId, null, string.Empty, m.Role.ToString(), m.JoinedAt, devices);
        }).ToList();

        // The caller's role comes from the membership row passed in. In AddMembersAsync that row
        // was read before the save.
        return new UserGroupDetailDto(
            group.Id,
            group.Name,
            group.AvatarUrl,
            group.OwnerUserId,
            group.CreatedAt,
            callerMembership.Role.ToString(),
            members);
    }
}
