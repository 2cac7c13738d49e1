using System.Net;
using SplitVpn.Core;

namespace SplitVpn.Windows;

/// <summary>The user proxy that a conflicting VPN client set, and its restoration.</summary>
public static class Services
{
    /// <summary>WinINet's PROXY_TYPE_PROXY flag: the named proxy server is on.</summary>
    private const uint ProxyOn = 2;

    /// <summary>
    /// The user's proxy server when it is on and names a loopback proxy owned by one of the
    /// targets, else null.
    /// </summary>
    public static string? ProxyServer(IEnumerable<ConflictingProcess> targets)
    {
        var user = new SystemProxySettings().Read().User;
        if ((user.Flags & ProxyOn) == 0 || user.Server.Length == 0) return null;
        var ids = targets.Select(target => (uint)target.Id).ToHashSet();
        foreach (var entry in user.Server.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            // "scheme=host:port" keeps the part after '='; a bare "host:port" stands as it is.
            var value = entry.Split('=', 2).Last();
            if (Uri.TryCreate(value.Contains("://", StringComparison.Ordinal) ? value : "http://" + value, UriKind.Absolute, out var endpoint) &&
                (endpoint.Host == "localhost" || IPAddress.TryParse(endpoint.Host.Trim('[', ']'), out var host) && IPAddress.IsLoopback(host)) &&
                ProxyOwners.Owners(endpoint.Port).Any(ids.Contains))
                return user.Server;
        }
        return null;
    }

    /// <summary>Turns the user proxy back to direct, only while it still names that server.</summary>
    public static void RestoreProxy(string? proxyServer)
    {
        if (proxyServer is null) return;
        var settings = new SystemProxySettings();
        var user = settings.Read().User;
        if ((user.Flags & ProxyOn) == 0 || user.Server != proxyServer) return;
        settings.WriteUser(UserProxy.Direct);
        settings.Notify();
    }
}
