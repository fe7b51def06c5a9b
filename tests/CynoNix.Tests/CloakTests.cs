/*
 * Runs xUnit tests of the Cloak pieces: the process manager that starts a ck-client, the identity
 * store and the eligibility provider. CloakTransportTests puts a loopback echo listener in place
 * of the Cloak server, so bytes sent into the client's local port should come straight back. Each
 * test gets a new instance, so the constructor and Dispose bracket every case with a fresh
 * listener and manager. The identity tests share the credential store and clear it first. The
 * eligibility tests share the saved allowlist file.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using CynoNix.Cloak.Core;
using CynoNix.Cloak.Core.Models;
using CynoNix.Cloak.Core.Security;
using CynoNix.Cloak.Core.Services;
using CynoNix.Core.Models;

namespace CynoNix.Tests;

public class CloakTransportTests : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS pick a free port. Config reads the real one from LocalEndpoint after
    /// Start.
    /// </summary>
    private readonly TcpListener _echo = new(IPAddress.Loopback, 0);
    private readonly CloakProcessManager _cloak = new();

    public CloakTransportTests()
    {
        // The Cloak server stands here as a listener that sends back what it gets.
        _echo.Start();
        // Fire-and-forget accept loop; it ends only when Stop in Dispose makes the pending accept
        // throw.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await _echo.AcceptTcpClientAsync();
                // Copying a client's stream into itself echoes every byte back to the sender.
                _ = client.GetStream().CopyToAsync(client.GetStream());
            }
        });
    }

    public void Dispose()
    {
        _cloak.Dispose();
        _echo.Stop();
    }

    /// <summary>
    /// Saves the identity to the shared credential store first, so BuildConfig picks it up, and
    /// aims the config at the echo listener's port.
    /// </summary>
    private CloakClientConfig Config(string uid = "uid-1", string key = "key-1")
    {
        var identity = new CloakIdentityStore();
        identity.Save(uid, key);
        return identity.BuildConfig(new AppSettings { CloakPort = ((IPEndPoint)_echo.LocalEndpoint).Port });
    }

    [Fact]
    public async Task CarriesBytesThroughCkClientAndStopsClean()
    {
        var lines = new List<string>();
        // Output can fire off the test thread, so the list is locked on both write and read.
        _cloak.Output += line => { lock (lines) lines.Add(line); };

        var result = await _cloak.StartAsync(Config(), "127.0.0.1", CancellationToken.None);
        Assert.True(result.Success, result.Message);
        Assert.True(File.Exists(AppPaths.CloakConfigFile));

        using (var tunnel = new TcpClient())
        {
            await tunnel.ConnectAsync(IPAddress.Loopback, result.LocalPort);
            var stream = tunnel.GetStream();
            // Four bytes go through ck-client to the echo listener and back, so ReadExactlyAsync
            // needs exactly four to return.
            await stream.WriteAsync("ping"u8.ToArray());
            var back = new byte[4];
            await stream.ReadExactlyAsync(back);
            Assert.Equal("ping", Encoding.ASCII.GetString(back));
        }
        Assert.True(_cloak.SessionEstablished);
        lock (lines) Assert.Contains(lines, l => l.Contains("established"));

        await _cloak.StopAsync();

        Assert.False(_cloak.IsRunning);
        Assert.False(File.Exists(AppPaths.CloakConfigFile));
        Assert.Equal(0, _cloak.LocalPort);
        // A refused probe on the old local port shows the listener went away with the process.
        Assert.False(await PortAllocator.IsAcceptingAsync(result.LocalPort, 500, CancellationToken.None));

        // An already-cancelled token must throw and leave no process, config file or port behind.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => _cloak.StartAsync(Config(), "127.0.0.1", new CancellationToken(true)));
        Assert.False(_cloak.IsRunning);
        Assert.False(File.Exists(AppPaths.CloakConfigFile));
        Assert.Equal(0, _cloak.LocalPort);
    }

    [Fact]
    public async Task PlaceholderIdentityFailsWithItsSentenceAndStartsNothing()
    {
        // Deleting first means the later absence check proves this start wrote nothing, rather
        // than reflecting a leftover file.
        File.Delete(AppPaths.CloakConfigFile);

        // A UID of this bracketed form must be refused before any process starts.
        var result = await _cloak.StartAsync(Config(uid: "<your Cloak UID>"), "127.0.0.1", CancellationToken.None);

        Assert.False(result.Success);
        Assert.Equal("The Cloak identity isn't set. Enter the Cloak UID and public key in Settings.", result.Message);
        Assert.False(_cloak.IsRunning);
        Assert.False(File.Exists(AppPaths.CloakConfigFile));
    }

    [Fact]
    public void ConfigWithoutAServerNameOrAPortIsRefused()
    {
        var config = Config();
        config.ServerName = " ";
        Assert.False(config.IsUsable(out var problem));
        Assert.Equal("No Cloak server name is set. Enter one in Settings.", problem);

        config = Config();
        // 70000 is above 65535, the largest TCP port, so the string parses as a number but not as
        // a port.
        config.RemotePort = "70000";
        Assert.False(config.IsUsable(out problem));
        Assert.StartsWith("The Cloak port \"70000\" isn't a port number", problem);
    }

    [Fact]
    public async Task CkClientKilledFromOutsideRaisesCrashed()
    {
        var crashed = new TaskCompletionSource<int>();
        _cloak.Crashed += code => crashed.TrySetResult(code);
        Assert.True((await _cloak.StartAsync(Config(), "127.0.0.1", CancellationToken.None)).Success);

        // Killing ck-client outside StopAsync is what should raise Crashed with the exit code.
        CloakProcessManager.KillOrphans();

        // Throws TimeoutException if Crashed never fires within ten seconds.
        await crashed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(_cloak.IsRunning);
    }
}

public class CloakIdentityTests
{
    /// <summary>
    /// The template file is real install content; the first test overwrites it and restores it in
    /// finally.
    /// </summary>
    private static readonly string TemplatePath = Path.Combine(AppPaths.InstallDirectory, "config", "ckclient.template.json");

    /// <summary>
    /// Every test starts with an empty credential store.
    /// </summary>
    public CloakIdentityTests() => CredentialStore.ClearAll();

    [Fact]
    public void TemplateWithRealValuesLoadsAndIsCopiedIntoTheStore()
    {
        var bundled = File.ReadAllText(TemplatePath);
        try
        {
            File.WriteAllText(TemplatePath, """{ "UID": "tmpl-uid", "PublicKey": "tmpl-key" }""");
            var identity = new CloakIdentityStore();

            identity.Load();

            Assert.True(identity.IsConfigured);
            // Load copies usable template values into the store under this entry name.
            Assert.Equal(("tmpl-uid", "tmpl-key"), CredentialStore.Read("CynoNix_Cloak_Identity"));
        }
        finally
        {
            File.WriteAllText(TemplatePath, bundled);
        }
    }

    [Fact]
    public void BundledPlaceholdersLeaveItUnconfigured()
    {
        var identity = new CloakIdentityStore();
        identity.Load();

        Assert.False(identity.IsConfigured);
        Assert.StartsWith("<", identity.Uid);
        // A bracketed template UID leaves IsConfigured false and copies nothing into the store.
        Assert.Null(CredentialStore.Read("CynoNix_Cloak_Identity"));
    }

    [Fact]
    public void SavedValueWinsTrimmedAndBuildsTheConfig()
    {
        // Stored with stray spaces and a newline; a second instance's Load must trim them, and the
        // saved pair takes priority over the template.
        new CloakIdentityStore().Save("  saved-uid ", " saved-key\n");
        var identity = new CloakIdentityStore();
        identity.Load();

        var config = identity.BuildConfig(new AppSettings
        {
            CloakServerName = "cdn.example.org", CloakNumConn = 2, CloakBrowserSig = "firefox", CloakPort = 8443,
        });

        Assert.Equal(("saved-uid", "saved-key"), (config.UID, config.PublicKey));
        // The int CloakPort 8443 turns into the string RemotePort "8443".
        Assert.Equal(("cdn.example.org", 2, "firefox", "8443"), (config.ServerName, config.NumConn, config.BrowserSig, config.RemotePort));
        Assert.True(config.IsUsable(out _));
        Assert.Equal("saved-uid", JsonDocument.Parse(config.ToJson()).RootElement.GetProperty("UID").GetString());
    }
}

public class CloakEligibilityTests
{
    [Fact]
    public void PortalValueWinsOverTheSavedAllowlist()
    {
        // Stored out of order and in mixed case; the file holds them sorted.
        new CloakEligibilityProvider().SaveAllowlist(["b.example.net", "A.example.net"]);
        Assert.Equal(["A.example.net", "b.example.net"], JsonSerializer.Deserialize<string[]>(File.ReadAllText(AppPaths.CloakServersFile))!);

        // A new provider reads the file, which shows the allowlist persists.
        var fresh = new CloakEligibilityProvider();

        // The lowercase hostname matches the capitalised entry, so the match ignores case. An
        // explicit Cloak flag overrides the list both ways.
        Assert.True(fresh.IsProbablyEligible(new ServerInfo { Hostname = "a.example.net" }));
        Assert.False(fresh.IsProbablyEligible(new ServerInfo { Hostname = "c.example.net" }));
        Assert.True(fresh.IsProbablyEligible(new ServerInfo { Hostname = "c.example.net", Cloak = true }));
        Assert.False(fresh.IsProbablyEligible(new ServerInfo { Hostname = "a.example.net", Cloak = false }));
    }

    [Fact]
    public void NoAllowlistMeansEligible()
    {
        // EnsureCreated keeps File.Delete from failing on a missing folder.
        AppPaths.EnsureCreated();
        File.Delete(AppPaths.CloakServersFile);
        var provider = new CloakEligibilityProvider();

        Assert.True(provider.IsProbablyEligible(new ServerInfo { Hostname = "c.example.net" }));
        Assert.True(provider.AllowlistEmpty);
    }

    [Fact]
    public async Task ProbeFindsAListeningPortAndKeepsItsAnswerUntilCleared()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var provider = new CloakEligibilityProvider { CloakPort = ((IPEndPoint)listener.LocalEndpoint).Port };

        Assert.True(await provider.ProbeAsync("127.0.0.1", CancellationToken.None));
        listener.Stop();
        // Still true after the listener stopped, because the first answer is cached per host.
        Assert.True(await provider.ProbeAsync("127.0.0.1", CancellationToken.None));

        provider.ClearProbeCache();

        Assert.False(await provider.ProbeAsync("127.0.0.1", CancellationToken.None));
    }
}
