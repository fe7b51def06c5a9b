/*
 * Resolves the shared Cloak UID and public key and turns them into a ck-client configuration. Load
 * reads the Credential Manager entry first and, failing that, the bundled template; usable
 * template values are written back through Save, so later loads take the stored path. BuildConfig
 * pairs the identity with per-user settings, and it should be called after Load or Save, since Uid
 * and PublicKey start empty.
 */
using System.Text.Json;
using CynoNix.Cloak.Core.Logging;
using CynoNix.Cloak.Core.Models;
using CynoNix.Cloak.Core.Security;
using CynoNix.Core.Models;

namespace CynoNix.Cloak.Core.Services;

/// <summary>
/// Holds the shared Cloak UID + public key.
///
/// Source priority:
///   1. A value the user saved via Settings (lives in Credential Manager).
///   2. The template bundled in config/ckclient.template.json.
/// </summary>
public sealed class CloakIdentityStore
{
    private const string TargetIdentity = "CynoNix_Cloak_Identity";
    private readonly ILogger _log = new AppLogger("CloakIdentity");

    public string Uid { get; private set; } = "";
    public string PublicKey { get; private set; } = "";
    /// <summary>
    /// A value beginning with '&lt;' is treated as an unfilled template placeholder, so either one
    /// makes this false.
    /// </summary>
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(Uid) && !Uid.StartsWith("<") &&
        !string.IsNullOrWhiteSpace(PublicKey) && !PublicKey.StartsWith("<");

    public void Load()
    {
        var stored = CredentialStore.Read(TargetIdentity);
        // Only a non-blank stored key counts; an entry with a blank password falls through to the
        // template.
        if (stored is not null && !string.IsNullOrWhiteSpace(stored.Value.Password))
        {
            Uid = stored.Value.UserName;
            PublicKey = stored.Value.Password;
            _log.Info("Cloak identity loaded from Credential Manager.");
            return;
        }

        var templatePath = Path.Combine(AppPaths.InstallDirectory, "config", "ckclient.template.json");
        if (!File.Exists(templatePath))
        {
            _log.Warn("No Cloak identity configured. Set the UID and public key in Settings.");
            return;
        }

        try
        {
            var doc = JsonSerializer.Deserialize<IdentityFile>(File.ReadAllText(templatePath),
                                                               new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            Uid = doc?.UID ?? "";
            PublicKey = doc?.PublicKey ?? "";

            // Placeholder values stay in Uid and PublicKey but are never saved, so the next Load
            // reads the template again.
            if (IsConfigured)
            {
                _log.Info("Cloak identity loaded from the bundled template.");
                Save(Uid, PublicKey);
            }
            else
            {
                _log.Warn("The bundled template still has placeholder values.");
            }
        }
        catch (Exception ex)
        {
            _log.Error("Couldn't read the bundled Cloak template", ex);
        }
    }

    public void Save(string uid, string publicKey)
    {
        // Values are trimmed before storing, so the stored entry and the in-memory properties
        // always match.
        Uid = uid.Trim();
        PublicKey = publicKey.Trim();
        CredentialStore.Save(TargetIdentity, Uid, PublicKey);
        _log.Info("Cloak identity saved.");
    }

    /// <summary>
    /// Identity comes from this store and tuning from settings; the remote port becomes a string
    /// here.
    /// </summary>
    public CloakClientConfig BuildConfig(AppSettings settings) => new()
    {
        Transport       = "direct",
        ProxyMethod     = "openvpn",
        EncryptionMethod = "aes-gcm",
        UID             = Uid,
        PublicKey       = PublicKey,
        ServerName      = settings.CloakServerName,
        NumConn         = settings.CloakNumConn,
        BrowserSig      = settings.CloakBrowserSig,
        StreamTimeout   = 300,
        RemotePort      = settings.CloakPort.ToString(),
    };

    private sealed class IdentityFile
    {
        public string? UID { get; set; }
        public string? PublicKey { get; set; }
    }
}
