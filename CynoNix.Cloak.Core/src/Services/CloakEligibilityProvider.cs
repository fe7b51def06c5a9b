using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text.Json;
using CynoNix.Cloak.Core.Logging;
using CynoNix.Cloak.Core.Models;
using CynoNix.Core.Models;

namespace CynoNix.Cloak.Core.Services;

/// <summary>
/// Answers "can this server do Cloak?".
///
/// The portal's per-server `cloak` field wins whenever it is set. Otherwise the saved
/// allowlist (cloak-servers.json) is consulted, and a TCP accept on the Cloak port is
/// the cheapest definitive yes.
/// </summary>
public sealed class CloakEligibilityProvider
{
    private readonly ILogger _log = new AppLogger("Eligibility");

    /// <summary>
    /// Process-lifetime cache of live probe results, hostname -> reachable.
    ///
    /// A probe of a down server costs up to 3 seconds, so repeated questions are
    /// answered from here. Deliberately session-scoped and never persisted;
    /// ClearProbeCache() drops it so the next sweep measures everything fresh.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _probeCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// This set is replaced whole on every load or save, never changed in place.
    /// </summary>
    private HashSet<string> _allowlist = new(StringComparer.OrdinalIgnoreCase);
    private bool _allowlistLoaded;
    /// <summary>True once an allowlist has been read from cloak-servers.json or saved.</summary>
    private bool _allowlistSaved;

    /// <summary>Port the VPN process listens on for Cloak.</summary>
    public int CloakPort { get; set; } = 4443;

    /// <summary>True once the allowlist has been loaded and holds no servers.</summary>
    public bool AllowlistEmpty => _allowlistLoaded && _allowlist.Count == 0;

    public void LoadAllowlist()
    {
        // The flag is set before the read, so a missing or unreadable file still counts as loaded
        // and is not retried on each IsProbablyEligible call.
        _allowlistLoaded = true;

        try
        {
            if (!File.Exists(AppPaths.CloakServersFile))
            {
                _log.Info("No cloak-servers.json - all servers offered, probe decides.");
                return;
            }

            // The file is a JSON array of hostnames; a literal null gives an empty list.
            var entries = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(AppPaths.CloakServersFile)) ?? [];
            _allowlist = new HashSet<string>(entries, StringComparer.OrdinalIgnoreCase);
            _allowlistSaved = true;
            _log.Info($"Loaded Cloak allowlist: {_allowlist.Count} server(s).");
        }
        catch (Exception ex)
        {
            _log.Warn("Couldn't read cloak-servers.json: " + ex.Message);
        }
    }

    /// <summary>
    /// Replace the allowlist and save it to cloak-servers.json, sorted.
    /// An empty list is a legitimate result (no Cloak anywhere).
    /// </summary>
    public void SaveAllowlist(IEnumerable<string> hostnames)
    {
        try
        {
            // The in-memory set changes even if the write below fails, so the session and the file
            // can disagree until the next save.
            _allowlist = new HashSet<string>(hostnames, StringComparer.OrdinalIgnoreCase);
            _allowlistSaved = true;
            AppPaths.EnsureCreated();
            File.WriteAllText(AppPaths.CloakServersFile,
                JsonSerializer.Serialize(_allowlist.OrderBy(h => h).ToList(), new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            _log.Warn("Couldn't save cloak-servers.json: " + ex.Message);
        }
    }

    /// <summary>For user Import / no portal metadata: use the warmed allowlist (or assume yes).</summary>
    public bool IsProbablyEligible(ServerInfo server)
    {
        // The allowlist is loaded lazily; once loaded, the file is not read again.
        if (!_allowlistLoaded) LoadAllowlist();

        // Portal answer wins if it was ever populated.
        if (server.Cloak.HasValue) return server.Cloak.Value;

        // No allowlist saved yet => treat as eligible and let probe decide. A saved empty one means
        // no server does Cloak.
        return !_allowlistSaved || _allowlist.Contains(server.Hostname);
    }

    /// <summary>
    /// Checks whether the server accepts a TCP connection on the Cloak port within
    /// 3 seconds. Results are cached for the session; pass useCache:false for a live
    /// answer, which also re-warms the cache.
    /// </summary>
    public async Task<bool> ProbeAsync(string hostname, CancellationToken ct, bool useCache = true)
    {
        // A cached false is returned just like a cached true, so a server that was down stays
        // closed until the cache is cleared or a live probe is made.
        if (useCache && _probeCache.TryGetValue(hostname, out var cached))
            return cached;

        var open = false;
        try
        {
            using var client = new TcpClient();
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 3-second limit covers DNS resolution and the connect together. The linked source
            // also honours the caller's cancellation.
            cts.CancelAfter(3000);
            await client.ConnectAsync(hostname, CloakPort, cts.Token).ConfigureAwait(false);
            open = client.Connected;
        }
        catch
        {
            // Timeouts, refusals, DNS failures and caller cancellation all count as closed; all but
            // the caller's cancellation are cached as closed.
            open = false;
        }

        if (!ct.IsCancellationRequested) _probeCache[hostname] = open;
        _log.Debug($"Probe {hostname}:{CloakPort} -> {(open ? "open" : "closed")}");
        return open;
    }

    /// <summary>Drop cached probe results so the next sweep measures everything fresh.</summary>
    public void ClearProbeCache() => _probeCache.Clear();
}
