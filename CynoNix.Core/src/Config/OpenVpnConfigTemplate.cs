/*
 * Builds the text of an OpenVPN client configuration as a single string. Generate appends
 * directives to one StringBuilder in a fixed order: transport and remote, TLS and cipher settings,
 * DNS handling, a management interface that starts on hold, the log file and optional IPv6
 * filters. It then inlines the CA certificate and tls-crypt key held in the constants. GetPort
 * supplies a default port for a protocol name.
 */
using System.Text;
using CynoNix.Core.Models;

namespace CynoNix.Core.Config;

public static class OpenVpnConfigTemplate
{
    private const string CaCertificate = @"-----BEGIN CERTIFICATE-----
MIIBwTCCAWegAwIBAgIJAJ3CQ0mUsrilMAoGCCqGSM49BAMCMB4xHDAaBgNVBAMM
E2NuX1FEb3VIMnpxTG5keUVzQjYwHhcNMjMwMjEwMTUzNzQ2WhcNMzMwMjA3MTUz
NzQ2WjAeMRwwGgYDVQQDDBNjbl9RRG91SDJ6cUxuZHlFc0I2MFkwEwYHKoZIzj0C
AQYIKoZIzj0DAQcDQgAEttj9ZC4G+3QU2MRiQcoPhzvWuYw27Koz7IC5CZvSyX+t
t2apYD0OX5Xq2DJTILuoBctlM2IAoYf8IjWdr9sDNaOBjTCBijAdBgNVHQ4EFgQU
xXV8ldpml95vjUUEPJRkiHtJxsswTgYDVR0jBEcwRYAUxXV8ldpml95vjUUEPJRk
iHtJxsuhIqQgMB4xHDAaBgNVBAMME2NuX1FEb3VIMnpxTG5keUVzQjaCCQCdwkNJ
lLK4pTAMBgNVHRMEBTADAQH/MAsGA1UdDwQEAwIBBjAKBggqhkjOPQQDAgNIADBF
AiEAhflLmkajxYbpRAYz73E4qHBfcvoMe0V35G1ghEpbkxkCIGLqaL2sBFauBGSM
2Ua6tOV9KyUpJ8smBLlampfI1oNV
-----END CERTIFICATE-----";

    private const string TlsCryptKey = @"#
# 2048 bit OpenVPN static key
#
-----BEGIN OpenVPN Static key V1-----
<TLS_CRYPT_STATIC_KEY>
-----END OpenVPN Static key V1-----";

    private const string ServerX509Name = "server_YYGbjpdCVDUTmgsp";

    /// <summary>
    /// Turns every backslash into a forward slash, so C:\Temp\auth.txt becomes C:/Temp/auth.txt,
    /// because OpenVPN reads a backslash in its config as an escape character.
    /// </summary>
    private static string SafePath(string path) => path.Replace('\\', '/');

    public static string Generate(
        string hostname,
        string protocol,
        int port,
        string authFilePath,
        string logFilePath,
        string managementHost = "127.0.0.1",
        int managementPort = 7505,
        bool blockOutsideDns = true,
        bool ipv6 = true,
        TunDriver driver = TunDriver.WinTun)
    {
        // Lowercased once so the proto line and the udp check below both work for any input case,
        // e.g. "UDP" gives "proto udp"; the value is not otherwise checked.
        var proto = protocol.ToLowerInvariant();
        var safeAuth = SafePath(authFilePath);
        var safeLog  = SafePath(logFilePath);
        var sb = new StringBuilder(2048);

        sb.AppendLine("client");
        sb.AppendLine($"proto {proto}");
        // explicit-exit-notify is an OpenVPN option for UDP only, so it is written only for udp.
        if (proto == "udp") sb.AppendLine("explicit-exit-notify");
        sb.AppendLine($"remote {hostname} {port}");
        sb.AppendLine("dev tun");
        // Every driver value other than TAP, WinTun included, falls through to wintun.
        if (driver == TunDriver.TAP)
            sb.AppendLine("windows-driver tap-windows6");
        else
            sb.AppendLine("windows-driver wintun");
        sb.AppendLine("resolv-retry infinite");
        sb.AppendLine("nobind");
        sb.AppendLine("persist-tun");
        sb.AppendLine("remote-cert-tls server");
        sb.AppendLine($"verify-x509-name {ServerX509Name} name");
        sb.AppendLine("auth SHA256");
        sb.AppendLine($"auth-user-pass \"{safeAuth}\"");
        sb.AppendLine("cipher AES-128-GCM");
        sb.AppendLine("tls-client");
        sb.AppendLine("tls-version-min 1.2");
        sb.AppendLine("tls-cipher TLS-ECDHE-ECDSA-WITH-AES-128-GCM-SHA256");
        // Lets an OpenVPN build that does not know block-outside-dns skip that option instead of
        // rejecting the file.
        sb.AppendLine("ignore-unknown-option block-outside-dns");
        // When blocking is off, a block-outside-dns option pushed by the server is dropped rather
        // than applied.
        if (blockOutsideDns)
            sb.AppendLine("setenv opt block-outside-dns");
        else
            sb.AppendLine("pull-filter ignore \"block-outside-dns\"");
        sb.AppendLine("connect-timeout 30");
        sb.AppendLine("connect-retry 3 5");
        sb.AppendLine("verb 3");
        sb.AppendLine();

        sb.AppendLine($"management {managementHost} {managementPort}");
        sb.AppendLine("management-hold");
        sb.AppendLine();

        sb.AppendLine($"log \"{safeLog}\"");
        sb.AppendLine();

        // With IPv6 off, IPv6 addresses and routes pushed by the server are ignored, so none are
        // set on the tunnel.
        if (!ipv6)
        {
            sb.AppendLine("pull-filter ignore \"ifconfig-ipv6\"");
            sb.AppendLine("pull-filter ignore \"route-ipv6\"");
            sb.AppendLine();
        }

        // Embed CA certificate
        sb.AppendLine("<ca>");
        sb.AppendLine(CaCertificate);
        sb.AppendLine("</ca>");
        sb.AppendLine();

        // Embed TLS-crypt key
        sb.AppendLine("<tls-crypt>");
        sb.AppendLine(TlsCryptKey);
        sb.AppendLine("</tls-crypt>");

        return sb.ToString();
    }

    /// <summary>
    /// "tcp" in any case gives 443; every other value, including "udp", an empty string or a typo,
    /// gives 1194.
    /// </summary>
    public static int GetPort(string protocol) =>
        protocol.Equals("tcp", StringComparison.OrdinalIgnoreCase) ? 443 : 1194;
}
