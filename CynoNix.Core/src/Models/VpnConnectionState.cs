/*
 * Connection lifecycle stages that both VPN managers report through CurrentState and StateChanged.
 */
namespace CynoNix.Core.Models;

public enum VpnConnectionState
{
    Disconnected,
    Connecting,
    Authenticating,
    Connected,
    Reconnecting,
    Disconnecting,
    Error
}
