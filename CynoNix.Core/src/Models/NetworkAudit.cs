/*
 * Data shapes for network measurements: a single ping result, a single speed test result, and
 * cumulative per-server byte counters. Two root wrappers hold lists of speed tests and usage
 * records under the "results" and "servers" keys. PingResult carries no JSON names, while the
 * other types are bound to fixed camelCase keys.
 */
using System.Text.Json.Serialization;

namespace CynoNix.Core.Models;

// Live network measurements, server bandwidth usage, speed test results.

public sealed class PingResult
{
    public string Hostname { get; set; } = string.Empty;
    public string ServerName { get; set; } = string.Empty;
    /// <summary>
    /// Starts at -1, which no measured round-trip time can be, until a real latency is assigned.
    /// </summary>
    public int LatencyMs { get; set; } = -1;
    public double PacketLoss { get; set; }
    public PingStatus Status { get; set; }
    /// <summary>
    /// Like the other timestamps here, this defaults to the UTC moment the object is built unless
    /// it is overwritten.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}

public sealed class SpeedTestResult
{
    [JsonPropertyName("downloadMbps")]
    public double DownloadMbps { get; set; }

    [JsonPropertyName("uploadMbps")]
    public double UploadMbps { get; set; }

    [JsonPropertyName("latencyMs")]
    public int LatencyMs { get; set; }

    [JsonPropertyName("serverHostname")]
    public string ServerHostname { get; set; } = string.Empty;

    [JsonPropertyName("serverName")]
    public string ServerName { get; set; } = string.Empty;

    [JsonPropertyName("timestamp")]
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}

public sealed class ServerBandwidthUsage
{
    [JsonPropertyName("hostname")]
    public string Hostname { get; set; } = string.Empty;

    [JsonPropertyName("serverName")]
    public string ServerName { get; set; } = string.Empty;

    [JsonPropertyName("totalBytesIn")]
    public long TotalBytesIn { get; set; }

    [JsonPropertyName("totalBytesOut")]
    public long TotalBytesOut { get; set; }

    [JsonPropertyName("lastUpdated")]
    public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
}

public sealed class BandwidthUsageStore
{
    /// <summary>
    /// A missing key leaves an empty list rather than null.
    /// </summary>
    [JsonPropertyName("servers")]
    public List<ServerBandwidthUsage> Servers { get; set; } = [];
}

public sealed class SpeedTestHistory
{
    [JsonPropertyName("results")]
    public List<SpeedTestResult> Results { get; set; } = [];
}
