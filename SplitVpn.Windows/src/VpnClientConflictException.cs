/*
 * An exception thrown when another VPN client already holds the virtual adapter.
 */
namespace SplitVpn.Windows;

public sealed class VpnClientConflictException : InvalidOperationException
{
    public VpnClientConflictException()
        : base("Another VPN client is using the macOS/network virtual adapter.")
    {
    }
}
