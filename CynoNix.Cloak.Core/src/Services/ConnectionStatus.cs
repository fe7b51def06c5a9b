/*
 * Holds one snapshot of a connection's state, step, message, server, addresses and transport, with
 * every value set only at initialization.
 */
using CynoNix.Cloak.Core.Models;
using CynoNix.Core.Models;

namespace CynoNix.Cloak.Core.Services;

public sealed class ConnectionStatus
{
    public ConnectionState State { get; init; }
    public ConnectionStep Step { get; init; }
    public string Message { get; init; } = "";
    /// <summary>
    /// Server alone may be null, since the string properties default to empty.
    /// </summary>
    public ServerInfo? Server { get; init; }
    public string ServerIp { get; init; } = "";
    public string TunnelIp { get; init; } = "";
    public string PublicIp { get; init; } = "";
    public string Transport { get; init; } = "";
}
