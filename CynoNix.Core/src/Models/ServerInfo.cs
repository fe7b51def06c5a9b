using System.Text.Json.Serialization;

namespace CynoNix.Core.Models;

/// <summary>
/// One VPN server from the server list. Cloak is the portal's per-server cloak field: null when
/// the portal never said, so callers fall back to their own checks.
/// </summary>
public sealed class ServerInfo
{
    [JsonPropertyName("hostname")]
    public string Hostname { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("isDirect")]
    public bool IsDirect { get; set; }

    [JsonPropertyName("cloak")]
    public bool? Cloak { get; set; }
}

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
