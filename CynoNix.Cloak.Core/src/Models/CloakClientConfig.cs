using System.Text.Json;

namespace CynoNix.Cloak.Core.Models;

/// <summary>
/// The ck-client config file. ToJson writes each value under its property name, the names
/// ck-client reads.
/// </summary>
public sealed class CloakClientConfig
{
    public string Transport { get; set; } = "";
    public string ProxyMethod { get; set; } = "";
    public string EncryptionMethod { get; set; } = "";
    public string UID { get; set; } = "";
    public string PublicKey { get; set; } = "";
    public string ServerName { get; set; } = "";
    public int NumConn { get; set; }
    public string BrowserSig { get; set; } = "";
    public int StreamTimeout { get; set; }
    public string RemotePort { get; set; } = "";
    public string RemoteHost { get; set; } = "";

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    public string ToJson() => JsonSerializer.Serialize(this, Indented);

    /// <summary>
    /// False, with a sentence for the user, when ck-client could not start with this config.
    /// A value starting with '&lt;' is a template placeholder, not an identity.
    /// </summary>
    public bool IsUsable(out string problem)
    {
        if (string.IsNullOrWhiteSpace(UID) || UID.StartsWith('<') ||
            string.IsNullOrWhiteSpace(PublicKey) || PublicKey.StartsWith('<'))
            problem = "The Cloak identity isn't set. Enter the Cloak UID and public key in Settings.";
        else if (string.IsNullOrWhiteSpace(ServerName))
            problem = "No Cloak server name is set. Enter one in Settings.";
        else if (!int.TryParse(RemotePort, out var port) || port is < 1 or > 65535)
            problem = $"The Cloak port \"{RemotePort}\" isn't a port number from 1 to 65535.";
        else
            problem = "";
        return problem.Length == 0;
    }
}
