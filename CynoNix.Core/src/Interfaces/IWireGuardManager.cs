/*
 * WireGuard counterpart to IOpenVpnManager, with the same events and status properties.
 * ConnectAsync takes no protocol, and availability is checked synchronously.
 */
using CynoNix.Core.Models;

namespace CynoNix.Core.Interfaces;

public interface IWireGuardManager
{
    event EventHandler<VpnConnectionState>? StateChanged;
    event EventHandler<string>? LogReceived;
    event EventHandler<BandwidthSample>? BandwidthUpdated;
    event EventHandler<string>? ErrorOccurred;

    VpnConnectionState CurrentState { get; }
    ConnectionInfo? ConnectionInfo { get; }

    Task ConnectAsync(ServerInfo server, CancellationToken ct = default);
    Task DisconnectAsync(CancellationToken ct = default);
    bool IsWireGuardAvailable();
}
