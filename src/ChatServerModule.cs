/*
 * Registers the chat backend as a server module. InitializeAsync stores the context and then
 * applies pending EF Core migrations for SilverChatDbContext through a scoped context factory,
 * unless Chat:SkipMigration is "true" in any letter case. A failed migration is logged as a
 * warning and not rethrown, so initialization still completes. MapEndpoints exposes ChatHub as the
 * module's only mapped route, and DisposeAsync has nothing to release.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SilverChat.Server.Data;
using SilverChat.Server.Hubs;
using SilverSHELL.AMS.Interfaces;
using SilverSHELL.AMS.Models;

namespace SilverChat.Server;

[SuppressMessage("Config", "S3358: Map nested ternaries")]
public sealed class ChatServerModule : IServerModule
{
    private readonly ILogger<ChatServerModule> _logger;
    /// <summary>
    /// Null until InitializeAsync assigns it.
    /// </summary>
    private ModuleContext? _context;

    public ChatServerModule(ILogger<ChatServerModule> logger)
    {
        _logger = logger;
    }

    // IAppModule
    public string Name { get; set; } = "Chat Server";
    public Version Version => new(1, 0, 0);
    public string Description => "End-to-end encrypted chat backend (Signal Protocol).";
    public bool Enabled { get; set; } = true;
    public string Icon { get; set; } = "chat";
    public List<string> Dependencies { get; } = [];
    public List<ModuleEndPoint> EndPoints { get; } = [];
    public List<ModuleWidget> Widgets { get; } = [];
    public IModuleSearchProvider? SearchProvider => null;
    public IModuleTest? Tests => null;

    public async Task InitializeAsync(ModuleContext context)
    {
        _context = context;
        _logger.LogInformation("Initializing {ModuleName} v{Version}", Name, Version);

        // Migration runs by default. Set Chat:SkipMigration=true only where migration is
        // managed elsewhere and the runtime uses a non-elevated DB role.
        var skipMigration = string.Equals(
            context.Configuration["Chat:SkipMigration"], "true", StringComparison.OrdinalIgnoreCase);

        // A missing key or any value other than "true" (ignoring case) lets migration run; "TRUE"
        // skips it just like "true".
        if (skipMigration)
        {
            _logger.LogInformation("SilverChat database migration skipped (Chat:SkipMigration=true)");
            return;
        }

        try
        {
            // The async scope disposes whatever is resolved here once migration ends, together
            // with the context created from the factory.
            await using var scope = context.ServiceProvider.CreateAsyncScope();
            var factory = scope.ServiceProvider.GetRequiredService<IDbContextFactory<SilverChatDbContext>>();
            await using var ctx = await factory.CreateDbContextAsync();
            await ctx.Database.MigrateAsync();
            _logger.LogInformation("SilverChatDbContext migrations applied.");
        }
        catch (Exception ex)
        {
            // The exception is swallowed, so the module still finishes initializing when the
            // database is unreachable or a migration fails.
            _logger.LogWarning(ex, "SilverChat database migration failed — ensure the database is available.");
        }
    }

    public void MapEndpoints(IEndpointRouteBuilder endpoints)
    {
        // The hub is reachable at /hubs/chat relative to the host's route builder.
        endpoints.MapHub<ChatHub>("/hubs/chat");
    }

    public Task DisposeAsync()
    {
        return Task.CompletedTask;
    }
}
