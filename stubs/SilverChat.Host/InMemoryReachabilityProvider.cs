// Stand-in for a host's reachability service: it keeps each device's announced endpoint in memory.
using System.Collections.Concurrent;
using SilverChat.Core.Interfaces;

namespace SilverChat.Host;

public sealed class InMemoryReachabilityProvider(IHttpContextAccessor httpContextAccessor) : IExternalReachabilityProvider
{
    private readonly ConcurrentDictionary<Guid, ExternalEndpointInfo> _endpoints = new();

    public Task<ExternalEndpointInfo?> RegisterEndpointAsync(Guid userId, Guid chatDeviceId, int port, CancellationToken ct)
    {
        var address = httpContextAccessor.HttpContext?.Connection.RemoteIpAddress?.ToString() ?? string.Empty;
        var endpoint = new ExternalEndpointInfo(chatDeviceId, address, port);
        _endpoints[chatDeviceId] = endpoint;
        return Task.FromResult<ExternalEndpointInfo?>(endpoint);
    }

    public Task UnregisterEndpointAsync(Guid chatDeviceId, CancellationToken ct)
    {
        _endpoints.TryRemove(chatDeviceId, out _);
        return Task.CompletedTask;
    }

    public Task<ExternalConnectInfo?> RequestConnectAsync(
        Guid requesterUserId, Guid requesterChatDeviceId, Guid targetChatDeviceId, CancellationToken ct)
        => Task.FromResult(_endpoints.TryGetValue(targetChatDeviceId, out var endpoint)
            ? new ExternalConnectInfo(endpoint.DeviceId, endpoint.Address, endpoint.Port)
            : null);
}
