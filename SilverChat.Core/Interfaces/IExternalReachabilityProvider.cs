namespace SilverChat.Core.Interfaces;

/// <summary>
/// Hands out routes between devices that cannot reach each other directly. The host may register
/// its own; the module falls back to one that offers none.
/// </summary>
public interface IExternalReachabilityProvider
{
    Task<ExternalEndpointInfo?> RegisterEndpointAsync(Guid userId, Guid chatDeviceId, int port, CancellationToken ct);
    Task UnregisterEndpointAsync(Guid chatDeviceId, CancellationToken ct);
    Task<ExternalConnectInfo?> RequestConnectAsync(
        Guid requesterUserId, Guid requesterChatDeviceId, Guid targetChatDeviceId, CancellationToken ct);
}

public record ExternalEndpointInfo(Guid DeviceId, string Address, int Port);

public record ExternalConnectInfo(Guid DeviceId, string Address, int Port);
