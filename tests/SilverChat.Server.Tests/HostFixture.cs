/*
 * Starts the host in memory through WebApplicationFactory with a PostgreSQL database and an
 * attachment folder of its own, both named with a fresh GUID. It gives tests helpers to sign in,
 * register devices, add contacts, build groups, store messages and open hub connections. xUnit
 * makes one fixture per test class, calls InitializeAsync before that class's first test and
 * DisposeAsync after its last, which drops the database and deletes the folder. Signing in means
 * sending request headers for the host's header authentication scheme. Helpers call real routes
 * and EnsureSuccessStatusCode, so a failing route makes setup throw.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SilverChat.Core.Dtos;
using SilverChat.Core.Entities;
using SilverChat.Core.Enums;
using SilverChat.Core.Interfaces;
using SilverChat.Server.Data;

namespace SilverChat.Server.Tests;

/// <summary>The host stand-in on a database of its own, dropped when the test class ends.</summary>
public sealed class HostFixture : WebApplicationFactory<Program>, IAsyncLifetime
{
    /// <summary>
    /// SILVERCHAT_TEST_DB overrides the server and credentials. It should name no database, because
    /// ConfigureWebHost appends one.
    /// </summary>
    public static string BaseConnection =>
        Environment.GetEnvironmentVariable("SILVERCHAT_TEST_DB") ?? "Host=localhost;Username=postgres;Password=postgres";

    /// <summary>
    /// A name unique to each fixture means test classes running in parallel never share a database.
    /// </summary>
    private readonly string _database = $"silverchat_test_{Guid.NewGuid():N}";
    private readonly string _storageRoot = Path.Combine(Path.GetTempPath(), $"silverchat-test-{Guid.NewGuid():N}");

    /// <summary>
    /// UseSetting overrides these configuration keys before the host builds, so the module reads
    /// this database and this storage root.
    /// </summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:SilverChat", $"{BaseConnection};Database={_database}");
        builder.UseSetting("ChatAttachments:StorageRoot", _storageRoot);
    }

    /// <summary>
    /// This must finish before any test calls Db(), because the schema exists only once the host
    /// has started.
    /// </summary>
    public Task InitializeAsync()
    {
        // Starting the server runs the module's start, which creates the database.
        _ = Server;
        return Task.CompletedTask;
    }

    /// <summary>
    /// This is implemented explicitly because WebApplicationFactory already has a public
    /// DisposeAsync returning ValueTask. The database is dropped first, while Services can still
    /// make a context; then the factory is disposed; then the folder is deleted.
    /// </summary>
    async Task IAsyncLifetime.DisposeAsync()
    {
        await using (var db = Db())
            await db.Database.EnsureDeletedAsync();
        await DisposeAsync();
        // The folder may never have been created if no test stored an attachment, hence the
        // existence check.
        if (Directory.Exists(_storageRoot)) Directory.Delete(_storageRoot, true);
    }

    /// <summary>
    /// Each call makes a new context from the registered factory, and the caller must dispose it.
    /// </summary>
    public SilverChatDbContext Db() =>
        Services.GetRequiredService<IDbContextFactory<SilverChatDbContext>>().CreateDbContext();

    /// <summary>
    /// Services such as IChatService are resolved from a new scope. The scope is disposed once the
    /// awaited call returns, so the result must not depend on it staying alive.
    /// </summary>
    public async Task<T> CallAsync<TService, T>(Func<TService, Task<T>> call) where TService : notnull
    {
        await using var scope = Services.CreateAsyncScope();
        return await call(scope.ServiceProvider.GetRequiredService<TService>());
    }

    /// <summary>
    /// Each call builds a new client carrying the headers on every request; the username and name
    /// headers are sent only when given.
    /// </summary>
    public HttpClient As(Guid userId, string? username = null, string? name = null)
    {
        var client = CreateClient();
        client.DefaultRequestHeaders.Add("X-User-Id", userId.ToString());
        if (username is not null) client.DefaultRequestHeaders.Add("X-Chat-Username", username);
        if (name is not null) client.DefaultRequestHeaders.Add("X-User-Name", name);
        return client;
    }

    /// <summary>
    /// Every bundle has the identity key "identity". Each prekey id n gets the public "prekey-n",
    /// so ids and publics pair by position: ids [1, 2] give ["prekey-1", "prekey-2"], and no ids
    /// give two empty arrays.
    /// </summary>
    public static object KeyBundle(Guid deviceId, params uint[] prekeyIds) => new
    {
        deviceId,
        registrationId = 7u,
        identityPublicKey = "identity",
        signedPrekeyId = 1u,
        signedPrekeyPublic = "signed-prekey",
        signedPrekeySignature = "signature",
        oneTimePrekeyIds = prekeyIds,
        oneTimePrekeyPublics = prekeyIds.Select(id => $"prekey-{id}")
    };

    public async Task<Guid> NewDeviceAsync(Guid userId, params uint[] prekeyIds)
    {
        // The client picks the device id, and posting the key bundle as the user registers that
        // device under them.
        var deviceId = Guid.NewGuid();
        (await As(userId).PostAsJsonAsync("/api/v1/chat/keys", KeyBundle(deviceId, prekeyIds))).EnsureSuccessStatusCode();
        return deviceId;
    }

    /// <summary>Adds the contact edge owner → contact and returns its id.</summary>
    public async Task<Guid> AddContactAsync(Guid owner, Guid contact)
    {
        var res = await As(owner).PostAsJsonAsync("/api/v1/contacts", new { contactUserId = contact });
        res.EnsureSuccessStatusCode();
        // The returned id is the contact record's, as the DELETE and block routes expect.
        return (await res.Content.ReadFromJsonAsync<ContactDto>())!.Id;
    }

    /// <summary>A group of the owner and the given contacts of the owner.</summary>
    public async Task<Guid> NewGroupAsync(Guid owner, params Guid[] members)
    {
        // Each member is first made a contact of the owner, because the group is created from
        // contactUserIds.
        foreach (var member in members) await AddContactAsync(owner, member);
        var res = await As(owner).PostAsJsonAsync("/api/v1/user-groups", new { name = "Group", contactUserIds = members });
        res.EnsureSuccessStatusCode();
        return (await res.Content.ReadFromJsonAsync<UserGroupDetailDto>())!.Id;
    }

    /// <summary>Stores a direct message between two devices, or a group copy when a group is named.</summary>
    public Task<ChatMessage> SaveMessageAsync(Guid sender, Guid recipient, DateTime? sentAt = null, Guid? userGroupId = null) =>
        CallAsync<IChatService, ChatMessage>(chat => chat.SaveMessageAsync(new ChatMessage
        {
            ConversationId = userGroupId ?? IChatService.GetConversationId(sender, recipient),
            SenderDeviceId = sender,
            RecipientDeviceId = recipient,
            UserGroupId = userGroupId,
            MessageType = userGroupId is null ? ChatMessageType.Direct : ChatMessageType.Group,
            EncryptedPayload = "ciphertext",
            RatchetHeader = "header",
            SenderLabel = "label",
            SentAt = sentAt ?? DateTime.UtcNow
        }));

    /// <summary>A SignalR connection to the hub, signed in as the user over the test server's WebSocket.</summary>
    public async Task<HubConnection> ConnectAsync(Guid userId)
    {
        // The test server opens no real port, so negotiation is skipped and only WebSockets are
        // allowed.
        var connection = new HubConnectionBuilder()
            .WithUrl(new Uri(Server.BaseAddress, "hubs/chat"), options =>
            {
                options.Transports = HttpTransportType.WebSockets;
                options.SkipNegotiation = true;
                options.WebSocketFactory = async (context, ct) =>
                {
                    // The socket is opened through the in-memory server, and the X-User-Id header
                    // signs the hub connection in the same way As signs in HTTP calls.
                    var client = Server.CreateWebSocketClient();
                    client.ConfigureRequest = request => request.Headers["X-User-Id"] = userId.ToString();
                    return await client.ConnectAsync(context.Uri, ct);
                };
            })
            .Build();
        // The connection is returned already started, and the caller disposes it.
        await connection.StartAsync();
        return connection;
    }
}
