/*
 * Answers every reachability request with nothing: endpoint registration and connect requests
 * yield a completed task holding null, and unregistering completes at once without side effects.
 */
using SilverChat.Core.Interfaces;

namespace SilverChat.Server.Services;

/// <summary>
/// No-op implementation of IExternalReachabilityProvider.
/// </summary>
public sealed class NullReachabilityProvider : IExternalReachabilityProvider
{
    /// <summary>
    /// Port, user and device IDs are ignored, so any input gets the same null.
    /// </summary>
    public Task<ExternalEndpointInfo?> RegisterEndpointAsync(
        Guid userId, Guid chatDeviceId, int port, CancellationToken ct)
        => Task.FromResult<ExternalEndpointInfo?>(null);

    public Task UnregisterEndpointAsync(Guid chatDeviceId, CancellationToken ct)
        => Task.CompletedTask;

    public Task<ExternalConnectInfo?> RequestConnectAsync(
        Guid requesterUserId,
        Guid requesterChatDeviceId,
        Guid targetChatDeviceId,
        CancellationToken ct)
        => Task.FromResult<ExternalConnectInfo?>(null);
}
