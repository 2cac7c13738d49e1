/*
 * Names six states with fixed integer values, zero through five.
 */
namespace SplitVpn.Windows;

public enum VpnState
{
    /// <summary>
    /// Zero, so a default VpnState reads as Disconnected.
    /// </summary>
    Disconnected = 0,
    Connecting = 1,
    Connected = 2,
    Reconnecting = 3,
    Blocked = 4,
    Faulted = 5,
}
