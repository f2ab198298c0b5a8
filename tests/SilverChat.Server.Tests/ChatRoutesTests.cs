/*
 * Drives the chat HTTP routes through the fixture's host: conversation and user-group history, the
 * group device list, read marking, attachment upload and download, and the retired network-group
 * routes. It also calls the services directly for retention purge and for the queries the host
 * itself makes. Every test makes its own users, devices and groups with new GUIDs, so tests can
 * share the class's database without seeing each other's rows. Messages are inserted through
 * IChatService rather than the hub, so these routes are tested apart from delivery.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SilverChat.Core.Dtos;
using SilverChat.Core.Entities;
using SilverChat.Core.Enums;
using SilverChat.Core.Interfaces;

namespace SilverChat.Server.Tests;

/// <summary>
/// One HostFixture, with one database, serves every test in this class.
/// </summary>
public class ChatRoutesTests(HostFixture host) : IClassFixture<HostFixture>
{
    [Fact]
    public async Task ConversationHistoryIsForParticipantsAndClampsTheLimit()
    {
        var (alice, bob) = (Guid.NewGuid(), Guid.NewGuid());
        var (aliceDevice, bobDevice) = (await host.NewDeviceAsync(alice), await host.NewDeviceAsync(bob));
        await host.SaveMessageAsync(aliceDevice, bobDevice);
        await host.SaveMessageAsync(bobDevice, aliceDevice);
        // The conversation id depends only on the device pair, so either device order gives this
        // same route.
        var route = $"/api/v1/chat/conversations/{IChatService.GetConversationId(aliceDevice, bobDevice)}/history";

        var history = await host.As(bob).GetFromJsonAsync<ChatMessageDto[]>(route);
        // limit=0 still returns one message, so the route raises a limit below one to one rather
        // than failing or returning nothing.
        var clamped = await host.As(alice).GetFromJsonAsync<ChatMessageDto[]>($"{route}?limit=0");
        // A signed-in user who is not a participant gets 403, not an empty list.
        var outsider = await host.As(Guid.NewGuid()).GetAsync(route);

        Assert.Equal(2, history!.Length);
        Assert.Single(clamped!);
        Assert.Equal(HttpStatusCode.Forbidden, outsider.StatusCode);
    }

    [Theory]
    [InlineData("history")]
    [InlineData("devices")]
    public async Task LegacyNetworkGroupRoutesAreGone(string route)
    {
        // A random group id that was never created still gets 410 Gone, so these routes answer
        // Gone whatever the group.
        var res = await host.As(Guid.NewGuid()).GetAsync($"/api/v1/chat/groups/{Guid.NewGuid()}/{route}");

        Assert.Equal(HttpStatusCode.Gone, res.StatusCode);
    }

    [Fact]
    public async Task UserGroupHistoryHoldsOnlyTheDevicesOwnCopies()
    {
        var (alice, bob) = (Guid.NewGuid(), Guid.NewGuid());
        // Bob has two devices, and each group copy is addressed to exactly one of them.
        var (aliceDevice, bobPhone, bobLaptop) = (await host.NewDeviceAsync(alice), await host.NewDeviceAsync(bob), await host.NewDeviceAsync(bob));
        var group = await host.NewGroupAsync(alice, bob);
        var phoneCopy = await host.SaveMessageAsync(aliceDevice, bobPhone, userGroupId: group);
        await host.SaveMessageAsync(aliceDevice, bobLaptop, userGroupId: group);

        // The deviceId query picks whose copies are returned: only the phone's copy comes back,
        // although the laptop's copy sits in the same group.
        var history = await host.As(bob).GetFromJsonAsync<ChatMessageDto[]>($"/api/v1/chat/user-groups/{group}/history?deviceId={bobPhone}");
        // Naming a member's device does not help a non-member; membership is judged by the
        // signed-in user, so this gets 403.
        var outsider = await host.As(Guid.NewGuid()).GetAsync($"/api/v1/chat/user-groups/{group}/history?deviceId={bobPhone}");

        Assert.Equal(phoneCopy.Id, Assert.Single(history!).Id);
        Assert.Equal(HttpStatusCode.Forbidden, outsider.StatusCode);
    }

    [Fact]
    public async Task UserGroupDevicesListsEachMembersDeviceWithItsKeys()
    {
        var (alice, bob) = (Guid.NewGuid(), Guid.NewGuid());
        // The prekey ids only make the two bundles differ; every bundle from KeyBundle carries the
        // identity key "identity".
        var (aliceDevice, bobDevice) = (await host.NewDeviceAsync(alice, 1), await host.NewDeviceAsync(bob, 2));
        var group = await host.NewGroupAsync(alice, bob);

        var devices = await host.As(bob).GetFromJsonAsync<JsonElement[]>($"/api/v1/chat/user-groups/{group}/devices");

        // Both members' devices are listed, the caller's own included. Both sides are sorted by
        // device id because the route's order is not part of what is checked.
        Assert.Equal(
            new[] { (aliceDevice, alice, "identity"), (bobDevice, bob, "identity") }.OrderBy(d => d.Item1),
            devices!.Select(d => (d.GetProperty("deviceId").GetGuid(), d.GetProperty("userId").GetGuid(), d.GetProperty("identityPublicKey").GetString()!)).OrderBy(d => d.Item1));
    }

    [Fact]
    public async Task MarkReadStampsTheRecipientsCopy()
    {
        var (alice, bob) = (Guid.NewGuid(), Guid.NewGuid());
        var (aliceDevice, bobDevice) = (await host.NewDeviceAsync(alice), await host.NewDeviceAsync(bob));
        var message = await host.SaveMessageAsync(aliceDevice, bobDevice);

        // Alice sent the message but names Bob's device, which is not hers, so the call is refused
        // with 403 before anything is stamped.
        var notOwned = await host.As(alice).PostAsync($"/api/v1/chat/messages/{message.Id}/read?deviceId={bobDevice}", null);
        var res = await host.As(bob).PostAsync($"/api/v1/chat/messages/{message.Id}/read?deviceId={bobDevice}", null);

        Assert.Equal(HttpStatusCode.Forbidden, notOwned.StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, res.StatusCode);
        // A fresh context from the fixture reads the row as stored, not any copy tracked by the
        // server.
        await using var db = host.Db();
        Assert.NotNull((await db.ChatMessages.SingleAsync(m => m.Id == message.Id)).ReadAt);
    }

    [Fact]
    public async Task AttachmentUploadsAndDownloadsAndRefusesAnEmptyBody()
    {
        var client = host.As(Guid.NewGuid());
        // The bytes are opaque to the server; they are sent as an octet-stream body and compared
        // byte for byte.
        var bytes = "encrypted attachment"u8.ToArray();
        static ByteArrayContent Body(byte[] b) => new(b) { Headers = { ContentType = new MediaTypeHeaderValue("application/octet-stream") } };

        // The upload answers with JSON holding sha256 and size, and that sha256 is the download
        // path segment.
        var upload = await (await client.PostAsync("/api/v1/chat/attachments", Body(bytes))).Content.ReadFromJsonAsync<JsonElement>();
        var download = await client.GetByteArrayAsync($"/api/v1/chat/attachments/{upload.GetProperty("sha256").GetString()}");
        // An empty body, which the store refuses, comes back to the client as 400.
        var empty = await client.PostAsync("/api/v1/chat/attachments", Body([]));

        Assert.Equal(bytes.Length, upload.GetProperty("size").GetInt64());
        Assert.Equal(bytes, download);
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
    }

    [Fact]
    public async Task PurgeDeletesOnlyMessagesOlderThanTheRetention()
    {
        var (sender, recipient) = (Guid.NewGuid(), Guid.NewGuid());
        // The two ids are random GUIDs, not registered devices; saving still succeeds, so purge is
        // tested on SentAt alone.
        var old = await host.SaveMessageAsync(sender, recipient, DateTime.UtcNow.AddDays(-40));
        var recent = await host.SaveMessageAsync(sender, recipient, DateTime.UtcNow.AddDays(-20));

        // With a 30-day retention, the 40-day-old message is deleted and the 20-day-old one kept.
        // The lambda returns true only to fit CallAsync's Func<TService, Task<T>> shape.
        await host.CallAsync<IChatService, bool>(async chat => { await chat.PurgeExpiredMessagesAsync(TimeSpan.FromDays(30)); return true; });

        await using var db = host.Db();
        Assert.False(await db.ChatMessages.AnyAsync(m => m.Id == old.Id));
        Assert.True(await db.ChatMessages.AnyAsync(m => m.Id == recent.Id));
    }

    [Fact]
    public async Task HostServiceCallsReadGroupHistoryRosterAndVisibleDevices()
    {
        var (alice, bob, stranger) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        var (aliceDevice, bobDevice) = (await host.NewDeviceAsync(alice), await host.NewDeviceAsync(bob));
        var group = await host.NewGroupAsync(alice, bob);
        // This message sets GroupId and leaves UserGroupId empty. GetGroupHistoryAsync is expected
        // to return it for the recipient device.
        var legacy = await host.CallAsync<IChatService, ChatMessage>(chat => chat.SaveMessageAsync(new ChatMessage
        {
            ConversationId = group, GroupId = group, SenderDeviceId = aliceDevice, RecipientDeviceId = bobDevice,
            MessageType = ChatMessageType.Group, EncryptedPayload = "c", RatchetHeader = "h", SenderLabel = "l", SentAt = DateTime.UtcNow
        }));

        var history = await host.CallAsync<IChatService, List<ChatMessage>>(chat => chat.GetGroupHistoryAsync(group, bobDevice, null));
        // The roster is (DeviceId, UserId) pairs for the active members, the group's owner
        // included.
        var roster = await host.CallAsync<IUserGroupsService, IReadOnlyList<(Guid DeviceId, Guid UserId)>>(groups => groups.GetActiveMemberDevicesAsync(group));
        var visible = await host.CallAsync<IContactsService, IReadOnlyList<ContactDeviceDto>>(contacts => contacts.GetVisibleDevicesAsync(alice, bob));
        // NewGroupAsync made Bob a contact of Alice, so she sees his one device. The stranger
        // holds no contact edge to Bob and sees none.
        var hidden = await host.CallAsync<IContactsService, IReadOnlyList<ContactDeviceDto>>(contacts => contacts.GetVisibleDevicesAsync(stranger, bob));

        Assert.Equal(legacy.Id, Assert.Single(history).Id);
        // Ordering by UserId == bob puts Alice's pair first, since false sorts before true, giving
        // a fixed order to compare against.
        Assert.Equal([(aliceDevice, alice), (bobDevice, bob)], roster.OrderBy(r => r.UserId == bob));
        Assert.Equal(bobDevice, Assert.Single(visible).DeviceId);
        Assert.Empty(hidden);
    }
}
