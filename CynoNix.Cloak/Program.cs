// The companion program's console start. It creates the real classes of both parts and runs them
// in the order a connect takes: clean up, sign in, Cloak identity, eligibility, transport, OpenVPN
// config, then stop.
//   dotnet run --project CynoNix.Cloak -- --portal http://127.0.0.1:5080 --server HOST [--direct] [--sign-out]
// The portal address may come from CYNONIX_PORTAL_URL instead of --portal.
using CynoNix.Cloak.Core;
using CynoNix.Cloak.Core.Services;
using CynoNix.Core.Config;
using CynoNix.Core.Models;

string? Arg(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
string Ask(string prompt)
{
    Console.Write(prompt);
    return Console.ReadLine() ?? "";
}

var portalAddress = Arg("--portal") ?? Environment.GetEnvironmentVariable("CYNONIX_PORTAL_URL");
var serverHost = Arg("--server");
if (string.IsNullOrEmpty(portalAddress) || string.IsNullOrEmpty(serverHost))
{
    Console.Error.WriteLine("usage: CynoNix.Cloak --portal URL --server HOST [--direct] [--sign-out]");
    return 2;
}
var settings = new AppSettings { UseDirectCredentials = args.Contains("--direct") };

// 1. A ck-client left over from a run that ended hard.
CloakProcessManager.KillOrphans();

// 2. The saved session, else a sign-in with what the user gives.
var auth = new AuthenticationService(new PortalApiClient(portalAddress));
var login = await auth.TryRestoreSessionAsync(settings.UseDirectCredentials);
if (!login.IsSuccess)
{
    if (login.Message.Length > 0) Console.WriteLine(login.Message);
    login = settings.UseDirectCredentials
        ? auth.LoginDirect(Ask("VPN username: "), Ask("VPN password: "), remember: true)
        : await auth.LoginAsync(Ask("Email: "), Ask("Password: "),
                                Ask("2FA code (Enter for none): ") is { Length: > 0 } code ? code : null, remember: true);
}
Console.WriteLine(login.Message);
if (!login.IsSuccess) return 1;

// 3. The Cloak identity.
var identity = new CloakIdentityStore();
identity.Load();
if (!identity.IsConfigured) identity.Save(Ask("Cloak UID: "), Ask("Cloak public key: "));
if (!identity.IsConfigured)
{
    Console.WriteLine("No Cloak identity is configured. Give the Cloak UID and public key.");
    return 1;
}

// 4. Whether the server does Cloak.
var server = new ServerInfo { Hostname = serverHost, Title = serverHost };
var eligibility = new CloakEligibilityProvider();
Console.WriteLine($"Cloak eligible: {eligibility.IsProbablyEligible(server)}; " +
                  $"port {eligibility.CloakPort} open: {await eligibility.ProbeAsync(server.Hostname, CancellationToken.None)}");

// 5. The transport.
using var cloak = new CloakProcessManager();
cloak.Output += line => Console.WriteLine($"[ck-client] {line}");
cloak.Crashed += code => Console.WriteLine($"ck-client crashed (exit code {code}).");
var started = await cloak.StartAsync(identity.BuildConfig(settings), server.Hostname, CancellationToken.None);
if (!started.Success)
{
    Console.WriteLine(started.Message);
    return 1;
}

// 6. The OpenVPN client config for the tunnel through the transport.
var configPath = Path.Combine(AppPaths.DataDirectory, "cynonix-cloak.ovpn");
File.WriteAllText(configPath, OpenVpnConfigTemplate.Generate("127.0.0.1", "tcp", started.LocalPort,
    Path.Combine(AppPaths.DataDirectory, "auth.txt"), Path.Combine(AppPaths.DataDirectory, "openvpn.log"),
    blockOutsideDns: settings.BlockOutsideDns, ipv6: settings.IPv6Enabled, driver: settings.TunDriver));
Console.WriteLine($"OpenVPN config: {configPath}");

// 7. Enter or Ctrl+C stops the transport.
Console.WriteLine("Transport running. Press Enter or Ctrl+C to stop.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
_ = Task.Run(() => { Console.ReadLine(); stop.TrySetResult(); });
await stop.Task;
await cloak.StopAsync();
Console.WriteLine("Transport stopped.");
if (args.Contains("--sign-out"))
{
    await auth.SignOutAsync();
    Console.WriteLine("Signed out.");
}
return 0;
