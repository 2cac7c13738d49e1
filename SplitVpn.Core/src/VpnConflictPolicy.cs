/*
 * Decides whether network adapters or process names belong to another VPN by case-insensitive
 * substring matching against fixed keyword lists.
 */
namespace SplitVpn.Core;

public sealed record VpnAdapterEvidence(string Name, string Description, bool IsUp, bool RoutesInternet, bool IsOwnTunnel = false);
public static class VpnConflictPolicy
{
    /// <summary>
    /// Counts an adapter only when it is up, routes internet traffic and is not the app's own
    /// tunnel. Exclusion keywords win, so "VMware VPN adapter" returns false.
    /// </summary>
    public static bool IsActiveTunnel(VpnAdapterEvidence adapter)
    {
        if (!adapter.IsUp || !adapter.RoutesInternet || adapter.IsOwnTunnel)
            return false;
        var name = (adapter.Name + " " + adapter.Description).ToLowerInvariant();
        return !new[] { "bluetooth", "loopback", "hyper-v", "vmware", "virtualbox", "docker" }.Any(name.Contains) &&
               new[] { "vpn", "wireguard", "openvpn", "tap-windows", "wintun", "fortinet", "tunnel",
                   "fortisslvpn", "tailscale", "ipsec", "zerotier", "remote access" }
                   .Any(name.Contains);
    }
    /// <summary>
    /// Matches anywhere in the name, so any process whose name contains "tunnel" counts.
    /// </summary>
    public static bool IsVpnProcess(string processName) => new[]
    { "wireguard", "openvpn", "fortivpn", "globalprotect", "tunnel", "fortinet", "fortisslvpn", "tailscale",
      "pangpshield" }
        .Any(value => processName.Contains(value, StringComparison.OrdinalIgnoreCase));
}
