/*
 * Drives the chat key endpoints over HTTP against one shared test host: registering a device's key
 * bundle, fetching a peer's bundle and appending one-time prekeys. Each test makes its own random
 * user and device ids, so tests that share the single HostFixture do not see each other's rows.
 * Requests go through clients from host.As, which act as the given user id. Results are checked by
 * status code, by JSON body, or straight in the database through host.Db.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SilverChat.Core.Interfaces;

namespace SilverChat.Server.Tests;

public class KeysTests(HostFixture host) : IClassFixture<HostFixture>
{
    [Fact]
    public async Task RegisterCreatesAnActiveDeviceOfTheCaller()
    {
        var (user, device) = (Guid.NewGuid(), Guid.NewGuid());

        var res = await host.As(user).PostAsJsonAsync("/api/v1/chat/keys", HostFixture.KeyBundle(device, 1, 2));

        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        await using var db = host.Db();
        // Include loads the bundle so the KeyBundle! below is not null, and SingleAsync throws if
        // the device row is missing.
        var stored = await db.ChatDevices.Include(d => d.KeyBundle).SingleAsync(d => d.Id == device);
        Assert.True(stored.IsActive);
        Assert.Equal(user, stored.UserId);
        Assert.Equal("identity", stored.KeyBundle!.IdentityPublicKey);
    }

    [Fact]
    public async Task DeviceOfAnotherUserIsRefused()
    {
        // The device is already registered to another random user, so the same device id sent by a
        // second user must get 400 rather than being taken over.
        var device = await host.NewDeviceAsync(Guid.NewGuid());

        var res = await host.As(Guid.NewGuid()).PostAsJsonAsync("/api/v1/chat/keys", HostFixture.KeyBundle(device));

        Assert.Equal(HttpStatusCode.BadRequest, res.StatusCode);
    }

    [Fact]
    public async Task FetchHandsOutOneTimePrekeysOldestFirstAndOnceThenNone()
    {
        // The device starts with prekeys 5 and 6, so three fetches should yield 5, then 6, then a
        // bundle with no one-time prekey (null).
        var device = await host.NewDeviceAsync(Guid.NewGuid(), 5, 6);
        var peer = host.As(Guid.NewGuid());

        var handedOut = new List<uint?>();
        for (var i = 0; i < 3; i++)
            handedOut.Add((await peer.GetFromJsonAsync<KeyBundleResult>($"/api/v1/chat/keys/{device}"))!.OneTimePrekeyId);

        Assert.Equal([5u, 6u, null], handedOut);
        // A device id that was never registered gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await peer.GetAsync($"/api/v1/chat/keys/{Guid.NewGuid()}")).StatusCode);
    }

    [Fact]
    public async Task ConcurrentFetchesAndReplenishesHandOutEachPrekeyOnceAndLoseNone()
    {
        var owner = Guid.NewGuid();
        var device = await host.NewDeviceAsync(owner, [.. Enumerable.Range(1, 10).Select(id => (uint)id)]);
        var peer = host.As(Guid.NewGuid());

        // The ten fetches are started here and are not awaited until after the replenishes, so
        // both kinds of request run against the device at the same time.
        var fetches = Enumerable.Range(0, 10).Select(_ => peer.GetFromJsonAsync<KeyBundleResult>($"/api/v1/chat/keys/{device}")).ToArray();
        var replenishes = Enumerable.Range(11, 5).Select(id => host.As(owner).PostAsJsonAsync($"/api/v1/chat/keys/{device}/prekeys",
            new { prekeyIds = new[] { (uint)id }, prekeyPublics = new[] { "k" } })).ToArray();
        await Task.WhenAll(replenishes);
        // Ten ids were stored and five added, fifteen in all. Ten distinct handed-out values with
        // five left over means each fetch took its own prekey and none was lost or handed out
        // twice.
        var handedOut = (await Task.WhenAll(fetches)).Select(bundle => bundle!.OneTimePrekeyId);
        var count = await host.As(owner).GetFromJsonAsync<JsonElement>($"/api/v1/chat/keys/{device}/prekeys/count");

        Assert.Equal(10, handedOut.Distinct().Count());
        Assert.Equal(5, count.GetProperty("prekeyCount").GetInt32());
    }

    [Fact]
    public async Task ReplenishAppendsPrekeysOnlyToOwnDevice()
    {
        var owner = Guid.NewGuid();
        var device = await host.NewDeviceAsync(owner, 1);
        // The two arrays are parallel: each id pairs with the public key at the same index.
        var request = new { prekeyIds = new[] { 2u, 3u }, prekeyPublics = new[] { "b", "c" } };

        var res = await host.As(owner).PostAsJsonAsync($"/api/v1/chat/keys/{device}/prekeys", request);
        var count = await host.As(owner).GetFromJsonAsync<JsonElement>($"/api/v1/chat/keys/{device}/prekeys/count");
        var stranger = await host.As(Guid.NewGuid()).PostAsJsonAsync($"/api/v1/chat/keys/{device}/prekeys", request);

        // The response carries the new total: 1 starting prekey plus 2 appended gives 3.
        Assert.Equal(3, (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("prekeyCount").GetInt32());
        Assert.Equal(3, count.GetProperty("prekeyCount").GetInt32());
        Assert.Equal(HttpStatusCode.BadRequest, stranger.StatusCode);
    }
}
