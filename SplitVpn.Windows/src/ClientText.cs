namespace SplitVpn.Windows;

/// <summary>Messages of the split and the pseudo process path that system DNS queries are given.</summary>
public static class ClientText
{
    public const string DirectDnsPseudoProcessPath = @"System\DNS Client";
    public const string DivertChecksumCalculationFailed = "WinDivert could not calculate the packet checksums.";
    public const string LocalRedirectPortsExhausted = "No free local redirect port is left.";
    public const string LocalSplitBackendConfigurationWhileOnline = "The split backend can only be changed while offline.";
    public const string UdpRelayNotLoopback = "The SOCKS UDP relay is not on a loopback address.";
}
