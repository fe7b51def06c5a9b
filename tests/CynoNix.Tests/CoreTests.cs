/*
 * Checks three pure helpers from CynoNix.Core. OpenVpnConfigTemplate.Generate is checked through
 * the lines of its output text. ServerCoordinates turns a server title or hostname into a position
 * and a map pin.
 */
using CynoNix.Core.Config;
using CynoNix.Core.Models;

namespace CynoNix.Tests;

public class OpenVpnConfigTests
{
    /// <summary>
    /// Generate joins lines with the platform newline, so splitting on it yields one entry per
    /// config line.
    /// </summary>
    private static string[] Lines(string config) => config.Split(Environment.NewLine);

    [Fact]
    public void GeneratesAWholeClientConfig()
    {
        var lines = Lines(OpenVpnConfigTemplate.Generate("nl1.example.net", "UDP", 1194,
            @"C:\CynoNix\auth.txt", @"C:\CynoNix\logs\openvpn.log"));

        // "UDP" comes out lowercase, and UDP adds explicit-exit-notify right after the proto line.
        Assert.Equal(["client", "proto udp", "explicit-exit-notify", "remote nl1.example.net 1194", "dev tun",
                      "windows-driver wintun", "resolv-retry infinite"], lines[..7]);
        Assert.Contains("verify-x509-name server_YYGbjpdCVDUTmgsp name", lines);
        // Windows backslashes become forward slashes, and the path is quoted.
        Assert.Contains("auth-user-pass \"C:/CynoNix/auth.txt\"", lines);
        Assert.Contains("log \"C:/CynoNix/logs/openvpn.log\"", lines);
        Assert.Contains("setenv opt block-outside-dns", lines);
        Assert.Contains("management 127.0.0.1 7505", lines);
        Assert.DoesNotContain("pull-filter ignore \"ifconfig-ipv6\"", lines);
        Assert.True(Array.IndexOf(lines, "<ca>") < Array.IndexOf(lines, "</ca>"));
        // The second-to-last entry is checked because the output ends with a newline, leaving an
        // empty last element.
        Assert.Equal("</tls-crypt>", lines[^2]);
    }

    [Fact]
    public void ProtocolDecidesExitNotifyAndPort()
    {
        Assert.Contains("explicit-exit-notify", Lines(OpenVpnConfigTemplate.Generate("h", "udp", 1194, "a", "l")));
        var tcp = Lines(OpenVpnConfigTemplate.Generate("h", "TCP", 443, "a", "l"));
        Assert.Contains("proto tcp", tcp);
        Assert.DoesNotContain("explicit-exit-notify", tcp);

        // Protocol matching ignores case; only TCP maps to 443, and any other name, even
        // "wireguard", falls back to 1194.
        Assert.Equal(443, OpenVpnConfigTemplate.GetPort("Tcp"));
        Assert.Equal(1194, OpenVpnConfigTemplate.GetPort("udp"));
        Assert.Equal(1194, OpenVpnConfigTemplate.GetPort("wireguard"));
    }

    [Fact]
    public void DriverDnsAndIpv6OptionsChangeTheirLines()
    {
        // Turning off blockOutsideDns swaps the setenv line for a pull-filter ignore. Turning off
        // ipv6 adds filters for both IPv6 push options.
        var lines = Lines(OpenVpnConfigTemplate.Generate("h", "udp", 1194, "a", "l",
            blockOutsideDns: false, ipv6: false, driver: TunDriver.TAP));

        Assert.Contains("windows-driver tap-windows6", lines);
        Assert.DoesNotContain("windows-driver wintun", lines);
        Assert.Contains("pull-filter ignore \"block-outside-dns\"", lines);
        Assert.DoesNotContain("setenv opt block-outside-dns", lines);
        Assert.Contains("pull-filter ignore \"ifconfig-ipv6\"", lines);
        Assert.Contains("pull-filter ignore \"route-ipv6\"", lines);
    }
}

public class MapPinTests
{
    [Fact]
    public void LongestKeyInTheTitleWins()
    {
        Assert.Equal((40.7, -74.0), ServerCoordinates.Resolve("New York 1"));
        Assert.Equal((41.9, -87.6), ServerCoordinates.Resolve("Chicago"));
    }

    [Fact]
    public void HostnameLabelThenItsTokensFromLastToFirst()
    {
        Assert.Equal((52.4, 4.9), ServerCoordinates.Resolve(null, "nl.example.net"));
        // The title matches nothing, so the hostname label uk-de-3 decides.
        Assert.Equal((50.1, 8.7), ServerCoordinates.Resolve("Zzz 9", "uk-de-3.example.net"));
        Assert.Null(ServerCoordinates.Resolve("Zzz 9", "qq-zz.example.net"));
        Assert.Null(ServerCoordinates.ToMapPin(new ServerInfo { Title = "Zzz 9", Hostname = "qq-zz.example.net" }));
    }

    [Fact]
    public void PinCarriesTheServerAndItsNormalizedPosition()
    {
        var pin = ServerCoordinates.ToMapPin(
            new ServerInfo { Title = "Japan 2", Hostname = "jp2.example.net", IsDirect = true }, isSelected: true)!;

        Assert.Equal(("jp2.example.net", "Japan 2", true, true), (pin.Hostname, pin.Title, pin.IsDirect, pin.IsSelected));
        // NormX is (longitude + 180) / 360: (139.7 + 180) / 360 ≈ 0.888. NormY is (90 − latitude)
        // / 180: 54.3 / 180 ≈ 0.302. Both are compared to nine digits.
        Assert.Equal((139.7 + 180.0) / 360.0, pin.NormX, 9);
        Assert.Equal((90.0 - 35.7) / 180.0, pin.NormY, 9);
    }
}
