/*
 * Blocks traffic outside the VPN, allowing only traffic to a given server IP, port and protocol.
 */
namespace CynoNix.Core.Interfaces;

public interface IKillSwitch
{
    bool IsEnabled { get; }
    void Enable(string vpnAdapterName);
    void Disable();
    void AllowVpnTraffic(string serverIp, int port, string protocol);
    void BlockAllTraffic();
    void RestoreNormalTraffic();
    void CleanupStaleRules();
}
