/*
 * Drives the user profile and lookup endpoints through clients acting as given users, with an
 * optional username and display-name claim. The own profile is created on first read from those
 * claims, then updated, and lookups by username must find only other users who chose to be
 * discoverable. Usernames carry a random suffix, so rows left by other tests in the shared
 * database cannot match.
 */
using System.Net;
using System.Net.Http.Json;
using SilverChat.Core.Dtos;

namespace SilverChat.Server.Tests;

public class UsersTests(HostFixture host) : IClassFixture<HostFixture>
{
    [Fact]
    public async Task OwnProfileIsMadeFromTheClaimAndUpdated()
    {
        var user = Guid.NewGuid();
        var username = $"Ann{Guid.NewGuid():N}";
        var client = host.As(user, username, "Ann A.");

        var created = await client.GetFromJsonAsync<SelfChatProfileDto>("/api/v1/users/me");
        // The display name is trimmed, so "  Ann  " is stored as "Ann".
        var updated = await (await client.PutAsJsonAsync("/api/v1/users/me", new { displayName = "  Ann  ", isDiscoverable = true }))
            .Content.ReadFromJsonAsync<SelfChatProfileDto>();
        var withoutClaim = await host.As(user).GetAsync("/api/v1/users/me");

        // The username comes back lower-cased, and a new profile starts as not discoverable.
        Assert.Equal((user, username.ToLowerInvariant(), "Ann A.", false), (created!.UserId, created.Username, created.DisplayName, created.IsDiscoverable));
        Assert.Equal(("Ann", true), (updated!.DisplayName, updated.IsDiscoverable));
        // The profile already exists, yet a request for it without the username claim gets 409.
        Assert.Equal(HttpStatusCode.Conflict, withoutClaim.StatusCode);
    }

    [Fact]
    public async Task LookupFindsDiscoverableUsersOnlyAndNotTheCaller()
    {
        var (seeker, shown, hidden) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        var (shownName, hiddenName) = ($"shown{Guid.NewGuid():N}", $"hidden{Guid.NewGuid():N}");
        await host.As(shown, shownName).PutAsJsonAsync("/api/v1/users/me", new { displayName = "Shown", isDiscoverable = true });
        // Only reading the own profile creates it, with discovery off.
        await host.As(hidden, hiddenName).GetAsync("/api/v1/users/me");

        // The name is sent in upper case, so a match shows the lookup ignores case.
        var found = await host.As(seeker).GetFromJsonAsync<UserLookupResultDto>($"/api/v1/users/lookup?username={shownName.ToUpperInvariant()}");
        var notShown = await host.As(seeker).GetAsync($"/api/v1/users/lookup?username={hiddenName}");
        var self = await host.As(shown).GetAsync($"/api/v1/users/lookup?username={shownName}");

        Assert.Equal(new UserLookupResultDto(shown, shownName, "Shown", false), found);
        Assert.Equal(HttpStatusCode.NotFound, notShown.StatusCode);
        // Looking up one's own username gives 404 even though that user is discoverable.
        Assert.Equal(HttpStatusCode.NotFound, self.StatusCode);
    }

    [Fact]
    public async Task RequestWithoutTheUserHeaderIsNotSignedIn()
    {
        // A plain fixture client sends no user header and is refused with 401.
        var res = await host.CreateClient().GetAsync("/api/v1/contacts");

        Assert.Equal(HttpStatusCode.Unauthorized, res.StatusCode);
    }
}
