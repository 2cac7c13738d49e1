/*
 * Decides from the traffic mode whether a flow is routed, recognises DHCP flows and picks which
 * split backend to use.
 */
namespace SplitVpn.Core;

public static class RoutingPolicy
{
    public static bool Routes(TrafficMode mode, bool matchesList) => mode switch { TrafficMode.SelectedApps => matchesList, TrafficMode.ExceptSelectedApps => !matchesList, TrafficMode.AllTraffic => true, _ => throw new ArgumentOutOfRangeException(nameof(mode)) };
    /// <summary>
    /// UDP (protocol 17) on the DHCPv4 client/server ports 68/67 or the DHCPv6 ports 546/547.
    /// </summary>
    public static bool IsDhcp(FlowKey flow) => flow.Protocol == 17 && ((flow.LocalPort == 68 && flow.RemotePort == 67) || (flow.LocalPort == 546 && flow.RemotePort == 547));
    public static bool NeedsApplications(TrafficMode mode) => mode == TrafficMode.SelectedApps;
    /// <summary>
    /// The configured backend applies only in all-traffic mode with no RawXray value; otherwise
    /// WinDivert is used.
    /// </summary>
    public static SplitBackend Backend(ClientSettings settings, NodeProfile node) => settings.Mode == TrafficMode.AllTraffic && node.RawXray is null ? settings.Backend : SplitBackend.WinDivert;
}
