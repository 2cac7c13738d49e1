/*
 * Bundles found connections, processes and services with two flags derived from how many of each
 * are listed.
 */
namespace SplitVpn.Windows;

public sealed record VpnConflictPlan(
    string[] Connections,
    ConflictingProcess[] Processes,
    ConflictingService[] Services,
    bool CanResolve,
    string? ProxyServer = null)
{
    /// <summary>
    /// True when any connection or process is listed; services alone leave this false.
    /// </summary>
    public bool HasBlockingOwnerToStop => Connections.Length > 0 || Processes.Length > 0;
    /// <summary>
    /// Also counts services, so zero connections, zero processes and one service still gives true.
    /// </summary>
    public bool HasKnownBlockingBackend => HasBlockingOwnerToStop || Services.Length > 0;
}
