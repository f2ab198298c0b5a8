/*
 * Drives the user-group endpoints through clients that act as given user ids: creating, listing,
 * reading, adding and removing members, leaving, and deleting. Groups and contacts are set up
 * through host helpers; NewGroupAsync makes its first user the owner and the rest members, as the
 * role assertions show. Some checks read or change rows directly through host.Db, either to set
 * roles without an endpoint or to see a group that no member can fetch any more. Each test uses
 * fresh random user ids, so the shared fixture's data does not overlap between tests.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using SilverChat.Core.Dtos;
using SilverChat.Core.Enums;

namespace SilverChat.Server.Tests;

public class UserGroupsTests(HostFixture host) : IClassFixture<HostFixture>
{
    /// <summary>
    /// Reads a group's detail as the given user and throws on any non-success status.
    /// </summary>
    private Task<UserGroupDetailDto?> GetAsync(Guid user, Guid group) =>
        host.As(user).GetFromJsonAsync<UserGroupDetailDto>($"/api/v1/user-groups/{group}");

    [Fact]
    public async Task GroupsAreCreatedListedAndReadByMembersOnly()
    {
        var (alice, bob) = (Guid.NewGuid(), Guid.NewGuid());

        var group = await host.NewGroupAsync(alice, bob);
        var listed = await host.As(bob).GetFromJsonAsync<UserGroupDto[]>("/api/v1/user-groups");
        var detail = await GetAsync(alice, group);
        var outsider = await host.As(Guid.NewGuid()).GetAsync($"/api/v1/user-groups/{group}");

        var listedGroup = Assert.Single(listed!);
        // Listed from bob's side, the group shows both members and bob's role, serialized as the
        // name "Member".
        Assert.Equal((group, 2, "Member"), (listedGroup.Id, listedGroup.MemberCount, listedGroup.MyRole));
        Assert.Equal(("Owner", 2), (detail!.MyRole, detail.Members.Count));
        // A non-member gets 404, the same status a deleted group gives below.
        Assert.Equal(HttpStatusCode.NotFound, outsider.StatusCode);
    }

    [Fact]
    public async Task MembersAreAddedRemovedLeaveAndTheOwnerDeletes()
    {
        var (alice, bob, carol) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        var group = await host.NewGroupAsync(alice, bob);
        // Carol must be alice's contact before she can be added, as
        // OnlyUnblockedContactsCanBeInvited shows.
        await host.AddContactAsync(alice, carol);
        var owner = host.As(alice);

        // Adding returns the updated group detail: alice, bob and carol make 3 members.
        var added = await (await owner.PostAsJsonAsync($"/api/v1/user-groups/{group}/members", new { contactUserIds = new[] { carol } }))
            .Content.ReadFromJsonAsync<UserGroupDetailDto>();
        var removed = await owner.DeleteAsync($"/api/v1/user-groups/{group}/members/{carol}");
        var left = await host.As(bob).PostAsync($"/api/v1/user-groups/{group}/leave", null);
        var deleted = await owner.DeleteAsync($"/api/v1/user-groups/{group}");

        Assert.Equal(3, added!.Members.Count);
        // Removing carol, bob leaving and alice deleting each return 204 No Content.
        Assert.Equal([HttpStatusCode.NoContent, HttpStatusCode.NoContent, HttpStatusCode.NoContent], [removed.StatusCode, left.StatusCode, deleted.StatusCode]);
        Assert.Equal(HttpStatusCode.NotFound, (await owner.GetAsync($"/api/v1/user-groups/{group}")).StatusCode);
    }

    [Fact]
    public async Task OnlyUnblockedContactsCanBeInvited()
    {
        var (alice, bob, stranger) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        var contactId = await host.AddContactAsync(alice, bob);
        // Blocking goes by the contact id that AddContactAsync returned, not by bob's user id.
        await host.As(alice).PostAsync($"/api/v1/contacts/{contactId}/block", null);
        var group = await host.NewGroupAsync(alice);

        var strangerCreate = await host.As(alice).PostAsJsonAsync("/api/v1/user-groups", new { name = "g", contactUserIds = new[] { stranger } });
        var blockedCreate = await host.As(alice).PostAsJsonAsync("/api/v1/user-groups", new { name = "g", contactUserIds = new[] { bob } });
        var blockedAdd = await host.As(alice).PostAsJsonAsync($"/api/v1/user-groups/{group}/members", new { contactUserIds = new[] { bob } });

        // All three give 400: the stranger is not a contact, and bob is a blocked contact both at
        // creation and when added later.
        Assert.All([strangerCreate, blockedCreate, blockedAdd], res => Assert.Equal(HttpStatusCode.BadRequest, res.StatusCode));
    }

    [Fact]
    public async Task MembersCannotRemoveAndAdminsAreRemovedOnlyByTheOwner()
    {
        var (alice, bob, carol, dave) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        var group = await host.NewGroupAsync(alice, bob, carol, dave);
        // Roles are set straight in the database with one UPDATE, making bob and carol admins
        // while dave stays a member.
        await using (var db = host.Db())
            await db.UserGroupMembers.Where(m => m.GroupId == group && (m.UserId == bob || m.UserId == carol))
                .ExecuteUpdateAsync(s => s.SetProperty(m => m.Role, GroupRole.Admin));

        // The order matters. The first two attempts fail, so carol is still in the group when the
        // owner removes her last. A plain member cannot remove anyone, and an admin cannot remove
        // another admin, but an admin can remove a plain member.
        var byMember = await host.As(dave).DeleteAsync($"/api/v1/user-groups/{group}/members/{carol}");
        var byAdmin = await host.As(bob).DeleteAsync($"/api/v1/user-groups/{group}/members/{carol}");
        var adminRemovesMember = await host.As(bob).DeleteAsync($"/api/v1/user-groups/{group}/members/{dave}");
        var byOwner = await host.As(alice).DeleteAsync($"/api/v1/user-groups/{group}/members/{carol}");

        Assert.Equal(
            [HttpStatusCode.BadRequest, HttpStatusCode.BadRequest, HttpStatusCode.NoContent, HttpStatusCode.NoContent],
            [byMember.StatusCode, byAdmin.StatusCode, adminRemovesMember.StatusCode, byOwner.StatusCode]);
    }

    [Fact]
    public async Task OwnersLeaveHandsOwnershipToTheLongestStandingMemberThenDisbands()
    {
        var (alice, bob, carol) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        // Bob owns the group with carol. Alice joins only afterwards, so carol is the
        // longest-standing member when bob leaves.
        var group = await host.NewGroupAsync(bob, carol);
        await host.AddContactAsync(bob, alice);
        await host.As(bob).PostAsJsonAsync($"/api/v1/user-groups/{group}/members", new { contactUserIds = new[] { alice } });
        await host.As(bob).PostAsync($"/api/v1/user-groups/{group}/leave", null);

        var afterOwnerLeft = await GetAsync(carol, group);
        await host.As(carol).PostAsync($"/api/v1/user-groups/{group}/leave", null);
        // With carol gone, alice is the only member left and becomes owner.
        var afterSecondOwnerLeft = await GetAsync(alice, group);
        await host.As(alice).PostAsync($"/api/v1/user-groups/{group}/leave", null);

        Assert.Equal((carol, "Owner"), (afterOwnerLeft!.OwnerUserId, afterOwnerLeft.MyRole));
        Assert.Equal(alice, afterSecondOwnerLeft!.OwnerUserId);
        await using var db = host.Db();
        // Read from the database, because once the last member leaves no one can fetch the group;
        // the row itself is gone.
        Assert.False(await db.UserGroups.AnyAsync(g => g.Id == group));
    }
}
