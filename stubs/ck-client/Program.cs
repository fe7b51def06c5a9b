// Stand-in for ck-client, the Cloak transport binary, which can't be had here. It takes the flags
// that CloakProcessManager passes (-c config file, -s server, -l local port), listens on
// 127.0.0.1 at the local port and relays each connection, in plain bytes, to the server at the
// config's RemotePort. It does none of Cloak's disguise or encryption.
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

string? Flag(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

var server = Flag("-s");
int remotePort, localPort;
try
{
    using var config = JsonDocument.Parse(File.ReadAllText(Flag("-c") ?? throw new ArgumentException("no -c config file")));
    remotePort = int.Parse(config.RootElement.GetProperty("RemotePort").GetString()!);
    localPort = int.Parse(Flag("-l") ?? throw new ArgumentException("no -l local port"));
    ArgumentException.ThrowIfNullOrEmpty(server, "-s");
}
catch (Exception ex)
{
    Console.Error.WriteLine($"ck-client: can't start: {ex.Message}");
    return 1;
}

var listener = new TcpListener(IPAddress.Loopback, localPort);
listener.Start();
Console.WriteLine($"Listening on 127.0.0.1:{localPort}, relaying to {server}:{remotePort}");

for (var session = 1; ; session++)
{
    var local = await listener.AcceptTcpClientAsync();
    _ = Relay(local, session);
}

async Task Relay(TcpClient local, int session)
{
    using var remote = new TcpClient();
    using (local)
    {
        try
        {
            await remote.ConnectAsync(server, remotePort);
        }
        catch (SocketException ex)
        {
            Console.WriteLine($"Session {session} failed: {server}:{remotePort}: {ex.Message}");
            return;
        }
        Console.WriteLine($"Session {session} established with {server}:{remotePort}");
        var a = local.GetStream();
        var b = remote.GetStream();
        // Either side closing ends the session.
        await Task.WhenAny(Pipe(a, b), Pipe(b, a));
        Console.WriteLine($"Session {session} closed");
    }
}

static async Task Pipe(Stream from, Stream to)
{
    try { await from.CopyToAsync(to); } catch (IOException) { }
}
