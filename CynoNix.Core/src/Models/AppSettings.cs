/*
 * Holds the app's user preferences as a JSON-bound object. Each property maps to a fixed camelCase
 * key through JsonPropertyName. The initializers supply the values used when a key is missing from
 * the JSON or when a new instance is created. The settings cover connection behaviour, leak
 * protection, tunnel and UI options, and a group of cloak parameters.
 */
using System.Text.Json.Serialization;

namespace CynoNix.Core.Models;

public sealed class AppSettings
{
    /// <summary>
    /// The JSON key differs from the property name, and the key string decides which stored value
    /// is read. Renaming the property changes nothing on the wire, but editing the key makes older
    /// JSON fall back to false.
    /// </summary>
    [JsonPropertyName("autoConnect")]
    public bool AutoConnectOnStartup { get; set; } = false;

    [JsonPropertyName("lastServerHostname")]
    public string? LastServerHostname { get; set; }

    [JsonPropertyName("serverListVersion")]
    public int ServerListVersion { get; set; } = 0;

    [JsonPropertyName("startMinimized")]
    public bool StartMinimized { get; set; } = false;

    [JsonPropertyName("killSwitchEnabled")]
    public bool KillSwitchEnabled { get; set; } = true;

    [JsonPropertyName("autoReconnect")]
    public bool AutoReconnect { get; set; } = true;

    [JsonPropertyName("defaultProtocol")]
    public VpnProtocol DefaultProtocol { get; set; } = VpnProtocol.WireGuard;

    [JsonPropertyName("minimizeToTray")]
    public bool MinimizeToTray { get; set; } = true;

    [JsonPropertyName("dnsLeakProtection")]
    public bool DnsLeakProtection { get; set; } = true;

    [JsonPropertyName("blockOutsideDns")]
    public bool BlockOutsideDns { get; set; } = true;

    /// <summary>
    /// IPv6Enabled, LogsEnabled, StartOnBoot, StealthEnabled, BypassEnabled and
    /// UseDirectCredentials have no initializer, so a missing key leaves them false.
    /// </summary>
    [JsonPropertyName("ipv6Enabled")]
    public bool IPv6Enabled { get; set; }

    [JsonPropertyName("tunDriver")]
    public TunDriver TunDriver { get; set; }

    [JsonPropertyName("logsEnabled")]
    public bool LogsEnabled { get; set; }

    [JsonPropertyName("startOnBoot")]
    public bool StartOnBoot { get; set; }

    [JsonPropertyName("bypassMode")]
    public string BypassMode { get; set; } = "auto";

    [JsonPropertyName("dnsOverride")]
    public DnsOverride DnsOverride { get; set; }

    [JsonPropertyName("stealthEnabled")]
    public bool StealthEnabled { get; set; }

    [JsonPropertyName("uiStyle")]
    public string UiStyle { get; set; } = "glass";

    [JsonPropertyName("uiAccent")]
    public string UiAccent { get; set; } = "frost";

    [JsonPropertyName("bypassEnabled")]
    public bool BypassEnabled { get; set; }

    [JsonPropertyName("useDirectCredentials")]
    public bool UseDirectCredentials { get; set; }

    [JsonPropertyName("cloakStrictCertCheck")]
    public bool CloakStrictCertCheck { get; set; } = true;

    [JsonPropertyName("cloakServerName")]
    public string CloakServerName { get; set; } = "www.bing.com";

    [JsonPropertyName("cloakNumConn")]
    public int CloakNumConn { get; set; } = 4;

    [JsonPropertyName("cloakBrowserSig")]
    public string CloakBrowserSig { get; set; } = "chrome";

    [JsonPropertyName("cloakPort")]
    public int CloakPort { get; set; } = 4443;
}
