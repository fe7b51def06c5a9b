/*
 * Deserialization target for a JSON object whose "servers" array lists dedicated servers, each
 * reduced to just its hostname.
 */
using System.Text.Json.Serialization;

namespace CynoNix.Core.Models;

public sealed class DedicatedServerList
{
    [JsonPropertyName("servers")]
    public List<DedicatedServer> Servers { get; set; } = [];
}

public sealed class DedicatedServer
{
    [JsonPropertyName("hostname")]
    public string Hostname { get; set; } = string.Empty;
}
