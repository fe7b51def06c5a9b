namespace CynoNix.Core.Models;

/// <summary>
/// Only UDP and TCP map to OpenVPN proto values.
/// </summary>
public enum VpnProtocol
{
    UDP,
    TCP,
    WireGuard,
    OpenConnect
}

public enum PingStatus
{
    Unknown,
    Good,
    Fair,
    Poor,
    Timeout,
    Error
}
