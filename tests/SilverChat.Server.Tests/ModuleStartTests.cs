/*
 * Starts the chat server module the way a host would, from an in-memory configuration, and checks
 * what its start does to the database. StartAsync registers services through AddSilverChatServer,
 * builds the provider, then awaits InitializeAsync on every registered IAppModule, so the schema
 * work happens at that point. Each test uses a throwaway database whose name carries a new GUID,
 * added to HostFixture.BaseConnection, so the tests share no state. The test that creates tables
 * drops its database in a finally block. Contexts come from the registered IDbContextFactory.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SilverChat.Core.Entities;
using SilverChat.Server.Data;
using SilverChat.Server.Extensions;
using SilverSHELL.AMS.Interfaces;
using SilverSHELL.AMS.Models;

namespace SilverChat.Server.Tests;

/// <summary>The module's start as a host makes it: AddSilverChatServer, then InitializeAsync.</summary>
public class ModuleStartTests
{
    /// <summary>
    /// A null skipMigration leaves Chat:SkipMigration without a value. A given logger replaces the
    /// one the module would otherwise get from logging.
    /// </summary>
    private static async Task<ServiceProvider> StartAsync(string connection, string? skipMigration = null, ILogger<ChatServerModule>? logger = null)
    {
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:SilverChat"] = connection,
            ["Chat:SkipMigration"] = skipMigration
        }).Build();
        var services = new ServiceCollection().AddLogging().AddSilverChatServer(config);
        // Registered after AddLogging, so resolving ILogger<ChatServerModule> returns this
        // instance, because the last single registration wins in Microsoft dependency injection.
        if (logger is not null) services.AddSingleton(logger);
        var provider = services.BuildServiceProvider();
        // Modules are initialized one after another, each with the same configuration and
        // provider.
        foreach (var module in provider.GetServices<IAppModule>())
            await module.InitializeAsync(new ModuleContext { Configuration = config, ServiceProvider = provider });
        return provider;
    }

    /// <summary>
    /// The :N format gives 32 hex digits without hyphens, so each call names a new database that
    /// does not yet exist.
    /// </summary>
    private static string NewDatabase() => $"{HostFixture.BaseConnection};Database=silverchat_test_{Guid.NewGuid():N}";

    /// <summary>
    /// Each call makes a new context that the caller must dispose.
    /// </summary>
    private static SilverChatDbContext Db(IServiceProvider provider) =>
        provider.GetRequiredService<IDbContextFactory<SilverChatDbContext>>().CreateDbContext();

    [Fact]
    public async Task FreshDatabaseGetsAllEightTables()
    {
        await using var provider = await StartAsync(NewDatabase());
        var user = Guid.NewGuid();
        var now = DateTime.UtcNow;
        try
        {
            // The writing context is disposed before a fresh one reads back, so the counts come
            // from the database and not from a change tracker.
            await using (var db = Db(provider))
            {
                var device = new ChatDevice { Id = Guid.NewGuid(), UserId = user, IsActive = true };
                // The member is added through the group's Members collection, so it lands in
                // UserGroupMembers without being added to that set directly.
                var group = new UserGroup { Name = "g", OwnerUserId = user, CreatedAt = now, Members = { new UserGroupMember { UserId = user, JoinedAt = now } } };
                db.ChatDevices.Add(device);
                db.DeviceKeyBundles.Add(new DeviceKeyBundle { DeviceId = device.Id, SignedPrekeyCreatedAt = now });
                db.UserGroups.Add(group);
                // The message refers to the group by navigation, so its foreign key is filled in
                // when the group is saved in the same call.
                db.ChatMessages.Add(new ChatMessage { SenderDeviceId = device.Id, UserGroup = group, RatchetHeader = "h", SenderLabel = "l", SentAt = now });
                db.UserContacts.Add(new UserContact { OwnerUserId = user, ContactUserId = Guid.NewGuid(), AddedAt = now });
                db.ContactInvites.Add(new ContactInvite { Id = Guid.NewGuid(), IssuerUserId = user, CreatedAt = now, ExpiresAt = now });
                db.ChatUserProfiles.Add(new ChatUserProfile { UserId = user, Username = "u", CreatedAt = now, UpdatedAt = now });
                await db.SaveChangesAsync();
            }

            await using var read = Db(provider);
            int[] counts =
            [
                await read.ChatDevices.CountAsync(), await read.DeviceKeyBundles.CountAsync(),
                await read.UserGroups.CountAsync(), await read.UserGroupMembers.CountAsync(),
                await read.ChatMessages.CountAsync(), await read.UserContacts.CountAsync(),
                await read.ContactInvites.CountAsync(), await read.ChatUserProfiles.CountAsync()
            ];
            // One row in each of the eight tables shows that every table was created and accepts
            // inserts.
            Assert.All(counts, count => Assert.Equal(1, count));
        }
        finally
        {
            await using var db = Db(provider);
            // The database is dropped even when an assertion above failed.
            await db.Database.EnsureDeletedAsync();
        }
    }

    [Fact]
    public async Task SkipMigrationInAnyCaseCreatesNothing()
    {
        // The upper-case "TRUE" checks that the setting is read without regard to case. Since
        // nothing is created, CanConnectAsync reports false for the new database name.
        await using var provider = await StartAsync(NewDatabase(), skipMigration: "TRUE");

        await using var db = Db(provider);
        Assert.False(await db.Database.CanConnectAsync());
    }

    [Fact]
    public async Task UnreachableDatabaseIsLoggedAndTheStartGoesOn()
    {
        var logger = new RecordingLogger();

        // Nothing listens on port 1, so the connection fails. StartAsync returning at all shows
        // the failure did not stop the start.
        await using var provider = await StartAsync(
            "Host=localhost;Port=1;Database=silverchat;Username=postgres;Password=postgres", logger: logger);

        Assert.Contains(LogLevel.Warning, logger.Levels);
    }

    /// <summary>
    /// Keeps only the level of each call. IsEnabled always returns true, so every log call reaches
    /// Log.
    /// </summary>
    private sealed class RecordingLogger : ILogger<ChatServerModule>
    {
        public List<LogLevel> Levels { get; } = [];
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            => Levels.Add(logLevel);
    }
}
