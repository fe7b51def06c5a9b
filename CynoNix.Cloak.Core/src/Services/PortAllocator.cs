using System.Net;
using System.Net.Sockets;

namespace CynoNix.Cloak.Core.Services;

/// <summary>Hands out free loopback TCP ports, each to one holder until it is released.</summary>
public static class PortAllocator
{
    private static readonly HashSet<int> HandedOut = [];

    public static int Allocate()
    {
        lock (HandedOut)
        {
            while (true)
            {
                // Port 0 lets the system pick a port that is free right now.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                if (HandedOut.Add(port)) return port;
            }
        }
    }

    public static void Release(int port)
    {
        lock (HandedOut) HandedOut.Remove(port);
    }

    /// <summary>Whether 127.0.0.1:port accepts a connection within timeoutMs.</summary>
    public static async Task<bool> IsAcceptingAsync(int port, int timeoutMs, CancellationToken ct)
    {
        using var client = new TcpClient();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeoutMs);
        try
        {
            await client.ConnectAsync(IPAddress.Loopback, port, cts.Token).ConfigureAwait(false);
            return true;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return false;
        }
    }
}
