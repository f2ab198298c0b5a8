/*
 * Tests the SignalR chat hub end to end. Each test makes users that have one registered device and
 * a started hub connection, attaches handlers for the client methods it expects, invokes hub
 * methods, and then checks what arrived and what was stored. Arrival is awaited for at most ten
 * seconds. Absence is checked by waiting 500 ms and asserting the pending task has not completed.
 * xUnit runs InitializeAsync and DisposeAsync around every test, so the connections each test
 * opens are disposed when it ends.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using SilverChat.Core.Dtos;
using SilverChat.Core.Interfaces;
using SilverChat.Server.Hubs;

namespace SilverChat.Server.Tests;

public class HubTests(HostFixture host) : IClassFixture<HostFixture>, IAsyncLifetime
{
    /// <summary>
    /// This is only an upper bound; each await ends as soon as the expected call arrives.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Every hub connection a test opens is recorded here so DisposeAsync can close it.
    /// </summary>
    private readonly List<HubConnection> _connections = [];

    /// <summary>
    /// One user with a single registered device and that user's started hub connection.
    /// </summary>
    private sealed record User(Guid Id, Guid Device, HubConnection Hub);

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        foreach (var connection in _connections) await connection.DisposeAsync();
    }

    private async Task<User> UserAsync()
    {
        var id = Guid.NewGuid();
        // The device is registered before the hub connects, since the two awaits in the
        // constructor call run left to right.
        var user = new User(id, await host.NewDeviceAsync(id), await host.ConnectAsync(id));
        _connections.Add(user.Hub);
        return user;
    }

    /// <summary>
    /// The handler must be attached before the send that triggers it. Only the first value is kept,
    /// because later TrySetResult calls do nothing. RunContinuationsAsynchronously keeps the test's
    /// continuation off SignalR's receive loop.
    /// </summary>
    private static Task<T> Next<T>(HubConnection hub, string method)
    {
        var received = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        hub.On<T>(method, value => received.TrySetResult(value));
        return received.Task;
    }

    /// <summary>
    /// OnTypingIndicator carries a user id and a flag; the flag is ignored and the sender's user id
    /// becomes the result.
    /// </summary>
    private static Task<Guid> NextTyping(HubConnection hub)
    {
        var received = new TaskCompletionSource<Guid>(TaskCreationOptions.RunContinuationsAsynchronously);
        hub.On<Guid, bool>("OnTypingIndicator", (userId, _) => received.TrySetResult(userId));
        return received.Task;
    }

    /// <summary>
    /// Unlike Next, this collects every receipt so duplicates can be counted. The reader is the
    /// second argument, a device id as ReadReceiptReachesTheSenderOnce shows. The lock guards the
    /// list against the handler's thread.
    /// </summary>
    private static List<Guid> ReadReceipts(HubConnection hub)
    {
        var readers = new List<Guid>();
        hub.On<Guid, Guid, Guid?>("OnMessageRead", (_, reader, _) => { lock (readers) readers.Add(reader); });
        return readers;
    }

    /// <summary>What a test expects not to arrive has had time to.</summary>
    private static async Task AssertNothingArrived(params Task[] pending)
    {
        await Task.Delay(500);
        Assert.All(pending, task => Assert.False(task.IsCompleted));
    }

    /// <summary>
    /// SendDirectMessage takes sender device, recipient device, payload, header, label, client
    /// message id and a trailing string sent as null. The payload is always "cipher".
    /// </summary>
    private static Task SendDirectAsync(User from, Guid recipientDevice, Guid? clientMessageId = null) =>
        from.Hub.InvokeAsync("SendDirectMessage", from.Device, recipientDevice, "cipher", "header", "label", clientMessageId, (string?)null);

    /// <summary>
    /// One envelope per named device, with payload "cipher-{device}", so each recipient's copy can
    /// be told apart.
    /// </summary>
    private static Task SendGroupAsync(User from, Guid group, params Guid[] devices) =>
        from.Hub.InvokeAsync("SendUserGroupMessage", group, from.Device,
            devices.Select(d => new GroupRecipientEnvelope(d, $"cipher-{d}", "header")).ToArray(), "label", (Guid?)null);

    /// <summary>
    /// Blocking is addressed by contact id, so the blocked user is first added as the owner's
    /// contact.
    /// </summary>
    private async Task BlockAsync(Guid owner, Guid blocked) =>
        await host.As(owner).PostAsync($"/api/v1/contacts/{await host.AddContactAsync(owner, blocked)}/block", null);

    /// <summary>
    /// Counting rows by sender device in the database shows whether a dropped send left anything
    /// behind.
    /// </summary>
    private async Task<int> StoredAsync(Guid senderDevice)
    {
        await using var db = host.Db();
        return await db.ChatMessages.CountAsync(m => m.SenderDeviceId == senderDevice);
    }

    [Fact]
    public async Task DirectMessageReachesRecipientAndSenderAndIsStored()
    {
        var (alice, bob) = (await UserAsync(), await UserAsync());
        var toBob = Next<ChatMessageDto>(bob.Hub, "OnDirectMessage");
        // The sender also gets OnDirectMessage, an echo carrying the same message id as the
        // recipient's copy.
        var toAlice = Next<ChatMessageDto>(alice.Hub, "OnDirectMessage");

        await SendDirectAsync(alice, bob.Device);

        var received = await toBob.WaitAsync(Wait);
        Assert.Equal(received.Id, (await toAlice.WaitAsync(Wait)).Id);
        var history = await host.As(bob.Id).GetFromJsonAsync<ChatMessageDto[]>(
            $"/api/v1/chat/conversations/{IChatService.GetConversationId(bob.Device, alice.Device)}/history");
        // Bob reads with the device order reversed, which gives the same conversation. Exactly one
        // row is stored, with the sent payload.
        Assert.Equal((received.Id, "cipher"), (Assert.Single(history!).Id, history![0].EncryptedPayload));
    }

    [Fact]
    public async Task GroupMessageGivesEachRosterDeviceItsOwnCopy()
    {
        var (alice, bob, carol) = (await UserAsync(), await UserAsync(), await UserAsync());
        var group = await host.NewGroupAsync(alice.Id, bob.Id, carol.Id);
        var (toBob, toCarol) = (Next<ChatMessageDto>(bob.Hub, "OnGroupMessage"), Next<ChatMessageDto>(carol.Hub, "OnGroupMessage"));

        // The envelopes cover every member device except the sender's own, which is the set the
        // roster check accepts.
        await SendGroupAsync(alice, group, bob.Device, carol.Device);

        Assert.Equal($"cipher-{bob.Device}", (await toBob.WaitAsync(Wait)).EncryptedPayload);
        Assert.Equal($"cipher-{carol.Device}", (await toCarol.WaitAsync(Wait)).EncryptedPayload);
        var history = await host.As(bob.Id).GetFromJsonAsync<ChatMessageDto[]>($"/api/v1/chat/user-groups/{group}/history?deviceId={bob.Device}");
        // Bob's history holds only the copy addressed to his device, not Carol's.
        Assert.Equal(bob.Device, Assert.Single(history!).RecipientDeviceId);
    }

    [Fact]
    public async Task TypingReachesTheOtherSubscribedMembersAndADirectTarget()
    {
        var (alice, bob, carol) = (await UserAsync(), await UserAsync(), await UserAsync());
        var group = await host.NewGroupAsync(alice.Id, bob.Id, carol.Id);
        // Typing indicators for a group go to connections subscribed to it, so all three join
        // first.
        foreach (var user in new[] { alice, bob, carol })
            await user.Hub.InvokeAsync("SubscribeToUserGroup", group);
        var (toAlice, toBob, toCarol) = (NextTyping(alice.Hub), NextTyping(bob.Hub), NextTyping(carol.Hub));

        // The arguments are target, typing flag and whether the target is a group; a direct target
        // is a user id, not a device.
        await alice.Hub.InvokeAsync("SendTypingIndicator", group, true, true);

        Assert.Equal(alice.Id, await toBob.WaitAsync(Wait));
        Assert.Equal(alice.Id, await toCarol.WaitAsync(Wait));
        // The sender does not receive its own indicator.
        await AssertNothingArrived(toAlice);
        await carol.Hub.InvokeAsync("UnsubscribeFromUserGroup", group);
        // The earlier tasks have already completed, so new handlers are attached to catch the next
        // indicator.
        var (bobAgain, carolAgain) = (NextTyping(bob.Hub), NextTyping(carol.Hub));
        // An indicator with the typing flag false is delivered too.
        await alice.Hub.InvokeAsync("SendTypingIndicator", group, false, true);
        Assert.Equal(alice.Id, await bobAgain.WaitAsync(Wait));
        // Carol unsubscribed, so the group indicator no longer reaches her.
        await AssertNothingArrived(carolAgain);
        var direct = NextTyping(carol.Hub);
        await alice.Hub.InvokeAsync("SendTypingIndicator", carol.Id, true, false);
        Assert.Equal(alice.Id, await direct.WaitAsync(Wait));
    }

    [Fact]
    public async Task AcknowledgementReachesTheSenderAndMarksDelivered()
    {
        var (alice, bob) = (await UserAsync(), await UserAsync());
        var clientMessageId = Guid.NewGuid();
        var toBob = Next<ChatMessageDto>(bob.Hub, "OnDirectMessage");
        var acknowledged = new TaskCompletionSource<(Guid, Guid?)>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The acknowledgement carries the server's message id together with the client message id
        // given at send time, so the sender can match the two.
        alice.Hub.On<Guid, Guid?>("OnMessageAcknowledged", (id, clientId) => acknowledged.TrySetResult((id, clientId)));
        await SendDirectAsync(alice, bob.Device, clientMessageId);
        var message = await toBob.WaitAsync(Wait);

        await bob.Hub.InvokeAsync("AcknowledgeMessage", message.Id);

        // The recipient's acknowledgement both notifies the sender and stamps DeliveredAt on the
        // stored row.
        Assert.Equal((message.Id, (Guid?)clientMessageId), await acknowledged.Task.WaitAsync(Wait));
        await using var db = host.Db();
        Assert.NotNull((await db.ChatMessages.SingleAsync(m => m.Id == message.Id)).DeliveredAt);
    }

    [Fact]
    public async Task ReadReceiptReachesTheSenderOnce()
    {
        var (alice, bob) = (await UserAsync(), await UserAsync());
        var toBob = Next<ChatMessageDto>(bob.Hub, "OnDirectMessage");
        var receipts = ReadReceipts(alice.Hub);
        await SendDirectAsync(alice, bob.Device);
        var message = await toBob.WaitAsync(Wait);

        await bob.Hub.InvokeAsync("MarkRead", message.Id, bob.Device);
        // The second MarkRead on the same copy must not send another receipt.
        await bob.Hub.InvokeAsync("MarkRead", message.Id, bob.Device);

        // The wait gives any second receipt time to arrive before the list is checked for exactly
        // one entry.
        await Task.Delay(500);
        Assert.Equal([bob.Device], receipts);
    }

    [Fact]
    public async Task ExternalEndpointIsHandedOutUntilUnregisteredOrDisconnected()
    {
        var (alice, bob) = (await UserAsync(), await UserAsync());
        // Bob asks to reach Alice's device, by default naming his own device as the requester.
        Task<ExternalConnectInfo?> Connect(Guid? from = null) =>
            bob.Hub.InvokeAsync<ExternalConnectInfo?>("RequestExternalConnect", from ?? bob.Device, alice.Device);

        // Registering stores the endpoint under Alice's device with port 5000.
        await alice.Hub.InvokeAsync("RegisterExternalEndpoint", alice.Device, 5000);
        var registered = await Connect();
        // Naming a device that is not Bob's as the requester gets null, not Alice's endpoint.
        var fromForeignDevice = await Connect(alice.Device);
        await alice.Hub.InvokeAsync("UnregisterExternalEndpoint", alice.Device);
        var unregistered = await Connect();
        await alice.Hub.InvokeAsync("RegisterExternalEndpoint", alice.Device, 5001);
        // Alice registers again and then disconnects; the disconnect alone is expected to remove
        // the endpoint.
        await alice.Hub.StopAsync();

        Assert.Equal((alice.Device, 5000), (registered!.DeviceId, registered.Port));
        Assert.Null(fromForeignDevice);
        Assert.Null(unregistered);
        // Removal after a disconnect is not immediate, so the test polls up to 50 times at 100 ms,
        // about five seconds, stopping as soon as null comes back.
        for (var i = 0; i < 50 && await Connect() is not null; i++) await Task.Delay(100);
        Assert.Null(await Connect());
    }

    [Fact]
    public async Task LegacyNetworkGroupCallsAreRefused()
    {
        var alice = await UserAsync();
        var group = Guid.NewGuid();

        // All three calls start when the array is built; each must then fail with a HubException
        // naming NetworkGroupChatDeprecated.
        Task[] calls =
        [
            alice.Hub.InvokeAsync("SubscribeToChat", group),
            alice.Hub.InvokeAsync("UnsubscribeFromChat", group),
            alice.Hub.InvokeAsync("SendGroupMessage", group, alice.Device, Array.Empty<GroupRecipientEnvelope>(), "label", (Guid?)null)
        ];

        foreach (var call in calls)
            Assert.Contains("NetworkGroupChatDeprecated", (await Assert.ThrowsAsync<HubException>(() => call)).Message);
    }

    [Fact]
    public async Task DirectMessageToARecipientWhoBlockedTheSenderIsDropped()
    {
        var (alice, bob) = (await UserAsync(), await UserAsync());
        // Bob blocks Alice, so her direct message to him is expected to be dropped.
        await BlockAsync(bob.Id, alice.Id);
        var toBob = Next<ChatMessageDto>(bob.Hub, "OnDirectMessage");

        await SendDirectAsync(alice, bob.Device);

        await AssertNothingArrived(toBob);
        // A dropped message is not stored either: Alice's device has no rows.
        Assert.Equal(0, await StoredAsync(alice.Device));
    }

    [Fact]
    public async Task GroupSendMustMatchTheRosterAndSkipsMembersWhoBlockedTheSender()
    {
        var (alice, bob, carol) = (await UserAsync(), await UserAsync(), await UserAsync());
        var group = await host.NewGroupAsync(alice.Id, bob.Id, carol.Id);
        await BlockAsync(carol.Id, alice.Id);
        var (toBob, toCarol) = (Next<ChatMessageDto>(bob.Hub, "OnGroupMessage"), Next<ChatMessageDto>(carol.Hub, "OnGroupMessage"));

        // A roster missing Carol's device and a roster with an unknown device both fail. The exact
        // roster succeeds, even though Carol blocked Alice, so a blocking member's envelope must
        // still be included.
        var missing = await Assert.ThrowsAsync<HubException>(() => SendGroupAsync(alice, group, bob.Device));
        var extra = await Assert.ThrowsAsync<HubException>(() => SendGroupAsync(alice, group, bob.Device, carol.Device, Guid.NewGuid()));
        await SendGroupAsync(alice, group, bob.Device, carol.Device);

        Assert.All([missing, extra], ex => Assert.Contains("UserGroupRosterMismatch", ex.Message));
        Assert.Equal(bob.Device, (await toBob.WaitAsync(Wait)).RecipientDeviceId);
        await AssertNothingArrived(toCarol);
        // Only Bob's copy is stored, so neither Carol's skipped copy nor the refused sends left
        // rows.
        Assert.Equal(1, await StoredAsync(alice.Device));
    }

    [Fact]
    public async Task NonMembersAndForeignSenderDevicesReachNobody()
    {
        var (alice, bob, mallory) = (await UserAsync(), await UserAsync(), await UserAsync());
        var group = await host.NewGroupAsync(alice.Id, bob.Id);
        await bob.Hub.InvokeAsync("SubscribeToUserGroup", group);
        // Mallory is not a member; subscribing does not fail, but she is expected to receive
        // nothing from the group.
        await mallory.Hub.InvokeAsync("SubscribeToUserGroup", group);
        var (toBob, toBobDirect, toMallory) = (NextTyping(bob.Hub), Next<ChatMessageDto>(bob.Hub, "OnDirectMessage"), NextTyping(mallory.Hub));

        // Mallory's group send and her typing are dropped, and so is her direct message that names
        // Bob's device as its sender.
        await SendGroupAsync(mallory, group, alice.Device, bob.Device);
        await mallory.Hub.InvokeAsync("SendTypingIndicator", group, true, true);
        await alice.Hub.InvokeAsync("SendTypingIndicator", group, true, true);
        await mallory.Hub.InvokeAsync("SendDirectMessage", bob.Device, alice.Device, "forged", "header", "label", (Guid?)null, (string?)null);

        // The handler keeps only the first value, and Mallory's indicator was sent before Alice's.
        // Seeing Alice's id therefore shows Mallory's never reached Bob.
        Assert.Equal(alice.Id, await toBob.WaitAsync(Wait));
        await AssertNothingArrived(toMallory, toBobDirect);
        // Bob sent nothing himself, so any row under his device would be the forged message.
        Assert.Equal(0, await StoredAsync(mallory.Device) + await StoredAsync(bob.Device));
    }

    [Fact]
    public async Task GroupCopyIsMarkedReadOnlyByItsOwnDevice()
    {
        var (alice, bob, carol) = (await UserAsync(), await UserAsync(), await UserAsync());
        var group = await host.NewGroupAsync(alice.Id, bob.Id, carol.Id);
        var toCarol = Next<ChatMessageDto>(carol.Hub, "OnGroupMessage");
        var receipts = ReadReceipts(alice.Hub);
        await SendGroupAsync(alice, group, bob.Device, carol.Device);
        var carolsCopy = await toCarol.WaitAsync(Wait);

        // Bob names his own device for a copy addressed to Carol's device. The call does not
        // throw, but no receipt goes out and ReadAt stays empty.
        await bob.Hub.InvokeAsync("MarkRead", carolsCopy.Id, bob.Device);

        await Task.Delay(500);
        Assert.Empty(receipts);
        await using var db = host.Db();
        Assert.Null((await db.ChatMessages.SingleAsync(m => m.Id == carolsCopy.Id)).ReadAt);
    }
}
