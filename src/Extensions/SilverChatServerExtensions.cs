using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using SilverChat.Core.Interfaces;
using SilverChat.Server.Data;
using SilverChat.Server.Services;
using SilverSHELL.AMS.Interfaces;

namespace SilverChat.Server.Extensions;

/// <summary>
/// Registers all SilverChat server-side services, EF Core DbContext,
/// and the SignalR hub.
/// </summary>
public static class SilverChatServerExtensions
{
    /// <summary>
    /// <para>
    /// Registers the EF Core PostgreSqlConnection as a <see cref="IDbContextFactory{TContext}"/>
    /// and wires the SilverChat services + SignalR hub.
    /// </para>
    /// <para>
    /// The connection string is read from <c>ConnectionStrings:SilverChat</c>.
    /// </para>
    /// </summary>
    public static IServiceCollection AddSilverChatServer(
        this IServiceCollection services,
        IConfiguration cfg)
    {
        // DbContext factory (singleton).
        services.AddDbContextFactory<SilverChatDbContext>(o =>
            o.UseNpgsql(cfg.GetConnectionString("SilverChat")),
            ServiceLifetime.Singleton);

        // Services.
        services.AddScoped<IChatService, ChatService>();
        // Scoped services get one instance per request or hub invocation, so per-request state is
        // not shared between callers.
        services.AddScoped<IDeviceKeyService, DeviceKeyService>();
        // Singleton lifetime, unlike the scoped services around it, so it must not depend on any
        // scoped service; one instance serves every request.
        services.AddSingleton<IChatAttachmentService, ChatAttachmentService>();
        services.AddScoped<IContactsService, ContactsService>();
        services.AddScoped<IContactInvitesService, ContactInvitesService>();
        services.AddScoped<IUserGroupsService, UserGroupsService>();
        services.AddScoped<IChatUserProfileService, ChatUserProfileService>();

        // SignalR.
        services.AddSignalR();

        // Reachability provider: use the provider the hosting app registers, if any;
        // otherwise fall back to the safe NullReachabilityProvider.
        services.TryAddSingleton<IExternalReachabilityProvider, NullReachabilityProvider>();

        // AMS module.
        services.AddSingleton<IAppModule, ChatServerModule>();

        // Returning the same collection lets callers chain further registrations.
        return services;
    }
}
