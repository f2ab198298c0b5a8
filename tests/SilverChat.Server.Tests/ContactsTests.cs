/*
 * Tests the contact routes: adding, listing and removing contacts, blocking and unblocking, and
 * invite tokens that are previewed and accepted. Users are fresh GUIDs signed in through the
 * fixture's headers. The invite test also sends a username and display name, so the issuer has a
 * profile the preview can show.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using SilverChat.Core.Dtos;
using SilverChat.Core.Entities;

namespace SilverChat.Server.Tests;

public class ContactsTests(HostFixture host) : IClassFixture<HostFixture>
{
    [Fact]
    public async Task ContactsAreListedAddedAndRemovedButNotOneself()
    {
        var (alice, bob) = (Guid.NewGuid(), Guid.NewGuid());
        var client = host.As(alice);

        // AddContactAsync returns the contact record's id, which DELETE and the block routes take,
        // not the contact's user id.
        var contactId = await host.AddContactAsync(alice, bob);
        var listed = await client.GetFromJsonAsync<ContactDto[]>("/api/v1/contacts");
        var removed = await client.DeleteAsync($"/api/v1/contacts/{contactId}");
        // Adding oneself as a contact is refused with 400.
        var self = await client.PostAsJsonAsync("/api/v1/contacts", new { contactUserId = alice });

        Assert.Equal(bob, Assert.Single(listed!).ContactUserId);
        Assert.Equal(HttpStatusCode.NoContent, removed.StatusCode);
        Assert.Empty((await client.GetFromJsonAsync<ContactDto[]>("/api/v1/contacts"))!);
        Assert.Equal(HttpStatusCode.BadRequest, self.StatusCode);
    }

    [Fact]
    public async Task BlockedContactsAreListedUntilUnblocked()
    {
        var (alice, bob) = (Guid.NewGuid(), Guid.NewGuid());
        var client = host.As(alice);
        var contactId = await host.AddContactAsync(alice, bob);

        // Block and unblock are addressed by contact id, while the blocked list returns the
        // blocked users' ids as plain GUIDs.
        await client.PostAsync($"/api/v1/contacts/{contactId}/block", null);
        var blocked = await client.GetFromJsonAsync<Guid[]>("/api/v1/contacts/blocked");
        await client.DeleteAsync($"/api/v1/contacts/{contactId}/block");

        Assert.Equal([bob], blocked);
        Assert.Empty((await client.GetFromJsonAsync<Guid[]>("/api/v1/contacts/blocked"))!);
    }

    [Fact]
    public async Task InviteIsPreviewedAnonymouslyAndAcceptedIntoContactsBothWays()
    {
        var (alice, bob) = (Guid.NewGuid(), Guid.NewGuid());
        // The GUID suffix keeps this username distinct from every other test's in the shared
        // database.
        var username = $"alice{Guid.NewGuid():N}";
        // This request is made only so the host records Alice's username and display name from the
        // headers; its response is not read.
        await host.As(alice, username, "Alice").GetAsync("/api/v1/users/me");

        var invite = await (await host.As(alice).PostAsync("/api/v1/contacts/invites", null)).Content.ReadFromJsonAsync<ContactInviteDto>();
        // CreateClient sends no X-User-Id, so the invite preview is read without signing in.
        var preview = await host.CreateClient().GetFromJsonAsync<ContactInvitePreviewDto>($"/api/v1/contacts/invites/{invite!.Token}");
        var accept = await host.As(bob).PostAsync($"/api/v1/contacts/invites/{invite.Token}/accept", null);
        // Previewing after acceptance, as Bob, reports AlreadyContact as true.
        var previewAfter = await host.As(bob).GetFromJsonAsync<ContactInvitePreviewDto>($"/api/v1/contacts/invites/{invite.Token}");

        Assert.Equal((alice, username, "Alice", false), (preview!.IssuerUserId, preview.IssuerUsername, preview.IssuerDisplayName, preview.AlreadyContact));
        Assert.Equal(invite.ExpiresAt, preview.ExpiresAt, TimeSpan.FromMilliseconds(1));
        // Invites expire 24 hours after issue; the one-minute tolerance covers the time between
        // the request and this check.
        Assert.Equal(DateTime.UtcNow.AddHours(24), invite.ExpiresAt, TimeSpan.FromMinutes(1));
        // Accepting returns Bob's new contact edge pointing at Alice. The last assertion finds the
        // reverse edge from Alice to Bob, so acceptance links both ways.
        Assert.Equal(alice, (await accept.Content.ReadFromJsonAsync<AcceptContactInviteResult>())!.Contact!.ContactUserId);
        Assert.True(previewAfter!.AlreadyContact);
        Assert.Equal(bob, Assert.Single((await host.As(alice).GetFromJsonAsync<ContactDto[]>("/api/v1/contacts"))!).ContactUserId);
    }

    [Fact]
    public async Task ExpiredUnknownAndOwnInvitesAreRefused()
    {
        var alice = Guid.NewGuid();
        var expired = Guid.NewGuid();
        await using (var db = host.Db())
        {
            // The invite is inserted straight into the database because the route only issues
            // invites that expire in the future. This one expired a day ago.
            db.ContactInvites.Add(new ContactInvite { Id = expired, IssuerUserId = alice, CreatedAt = DateTime.UtcNow.AddDays(-2), ExpiresAt = DateTime.UtcNow.AddDays(-1) });
            await db.SaveChangesAsync();
        }
        var own = await (await host.As(alice).PostAsync("/api/v1/contacts/invites", null)).Content.ReadFromJsonAsync<ContactInviteDto>();
        var bob = host.As(Guid.NewGuid());

        // The token in the URL is the invite id formatted as 32 hex digits with no hyphens. An
        // expired token gets 404, the same as text that is no token at all.
        Assert.Equal(HttpStatusCode.NotFound, (await bob.GetAsync($"/api/v1/contacts/invites/{expired:N}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await bob.GetAsync("/api/v1/contacts/invites/not-a-token")).StatusCode);
        var acceptExpired = await bob.PostAsync($"/api/v1/contacts/invites/{expired:N}/accept", null);
        // Accepting an expired invite answers with a JSON body whose error field carries this
        // message.
        Assert.Equal("Invite not found or expired.", (await acceptExpired.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
        var acceptOwn = await host.As(alice).PostAsync($"/api/v1/contacts/invites/{own!.Token}/accept", null);
        // Accepting one's own invite gives 400, and the body names the issuer.
        Assert.Equal(HttpStatusCode.BadRequest, acceptOwn.StatusCode);
        Assert.Equal(alice, (await acceptOwn.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("issuerUserId").GetGuid());
    }
}
