/*
 * TunDriver selects the windows-driver line that OpenVpnConfigTemplate writes: tap-windows6 or
 * wintun.
 */
namespace CynoNix.Core.Models;

public enum DnsOverride
{
    VpnDefault,
    Google,
    Cloudflare,
    Quad9
}

public enum TunDriver
{
    WinTun,
    TAP
}
