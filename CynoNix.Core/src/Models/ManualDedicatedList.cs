using System.Text.Json.Serialization;

namespace CynoNix.Core.Models;

/// <summary>
/// Root for the local manual-entries list.
/// </summary>
public sealed class ManualDedicatedList
{
    /// <summary>
    /// Starts empty, so a file without an "entries" key gives an empty list.
    /// </summary>
    [JsonPropertyName("entries")]
    public List<ManualDedicatedServer> Entries { get; set; } = [];
}

public sealed class ManualDedicatedServer
{
    [JsonPropertyName("address")]
    public string Address { get; set; } = string.Empty;
}
