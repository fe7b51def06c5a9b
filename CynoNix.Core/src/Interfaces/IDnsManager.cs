/*
 * Switches system DNS to VPN servers and back, flushes the cache and checks for leaks.
 */
namespace CynoNix.Core.Interfaces;

public interface IDnsManager
{
    Task SetVpnDnsAsync(string primaryDns, string? secondaryDns = null);
    Task RestoreOriginalDnsAsync();
    Task FlushDnsCacheAsync();
    bool IsDnsLeaking();
    Task CleanupStaleDnsAsync();
}
