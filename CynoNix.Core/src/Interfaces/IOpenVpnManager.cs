/*
 * Runs an OpenVPN connection to a server over a chosen protocol. Events report state changes, log
 * lines, bandwidth samples and errors. CurrentState and the nullable ConnectionInfo hold the
 * latest status.
 */
using CynoNix.Core.Models;

namespace CynoNix.Core.Interfaces;

public interface IOpenVpnManager
{
    event EventHandler<VpnConnectionState>? StateChanged;
    event EventHandler<string>? LogReceived;
    event EventHandler<BandwidthSample>? BandwidthUpdated;
    event EventHandler<string>? ErrorOccurred;

    VpnConnectionState CurrentState { get; }
    ConnectionInfo? ConnectionInfo { get; }

    Task ConnectAsync(ServerInfo server, VpnProtocol protocol, CancellationToken ct = default);
    Task DisconnectAsync(CancellationToken ct = default);
    Task<bool> IsOpenVpnInstalledAsync();
    string GetOpenVpnVersion();
}
