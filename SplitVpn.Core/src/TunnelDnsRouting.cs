using System.Net;

namespace SplitVpn.Core;

/// <summary>Sends DNS queries aimed at the system's local resolvers to the tunnel's resolver instead.</summary>
public static class TunnelDnsRouting
{
    /// <summary>Whether the address is a private, link-local or unique-local one, where a system resolver usually lives.</summary>
    public static bool IsLocalResolver(IPAddress address)
    {
        // GetAddressBytes yields 4 bytes for IPv4 and 16 for IPv6, so the length alone picks the
        // branch.
        var bytes = address.GetAddressBytes();
        // Anything not 4 bytes is checked as IPv6; masking with 0xFE matches fc00::/7 (first byte
        // 0xFC or 0xFD). IPv4-mapped IPv6 addresses land here, not in the IPv4 ranges.
        if (bytes.Length != 4)
            return (bytes[0] & 0xFE) == 0xFC || address.IsIPv6LinkLocal;

        // Covers 10/8, 192.168/16, 172.16/12 (second byte 16–31) and link-local 169.254/16.
        return bytes[0] == 10
            || (bytes[0] == 192 && bytes[1] == 168)
            || (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
            || (bytes[0] == 169 && bytes[1] == 254);
    }

    /// <summary>Whether the flow is a DNS query (TCP or UDP port 53) to one of the local resolvers.</summary>
    public static bool IsSystemDns(FlowKey flow, IReadOnlySet<IPAddress> localResolvers)
    {
        // 6 = TCP, 17 = UDP
        var isDns = flow.RemotePort == 53 && (flow.Protocol == 6 || flow.Protocol == 17);
        // Port and protocol are tested first, so non-DNS flows never touch the set.
        return isDns && localResolvers.Contains(flow.Remote);
    }

    /// <summary>The flow unchanged, or, for a system DNS query, the same flow aimed at the tunnel's resolver.</summary>
    public static FlowKey Destination(FlowKey flow, IReadOnlySet<IPAddress> localResolvers, IPAddress tunnelResolver)
    {
        if (!IsSystemDns(flow, localResolvers))
            return flow;

        var redirected = flow;
        redirected.Remote = tunnelResolver;
        return redirected;
    }
}
