/*
 * Plain in-memory shapes for the current VPN connection's status and for one timestamped bandwidth
 * reading with byte totals and rates.
 */
namespace CynoNix.Core.Models;

public sealed class ConnectionInfo
{
    public VpnConnectionState State { get; set; }
    public string PublicIp { get; set; } = string.Empty;
    public string ServerHostname { get; set; } = string.Empty;
    public string ServerCountry { get; set; } = string.Empty;
    public DateTime? ConnectedSince { get; set; }
    public VpnProtocol Protocol { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
}

public sealed class BandwidthSample
{
    public DateTime Timestamp { get; set; }
    public long BytesIn { get; set; }
    public long BytesOut { get; set; }
    /// <summary>
    /// The rates are doubles while the byte counts are longs, so fractional per-second speeds are
    /// kept.
    /// </summary>
    public double SpeedInBps { get; set; }
    public double SpeedOutBps { get; set; }
}
