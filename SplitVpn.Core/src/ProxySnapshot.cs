namespace SplitVpn.Core;

public sealed record ProxySnapshot(UserProxy User, ServiceProxy Services);

/// <summary>WinINet per-connection settings; flag 1 is a direct connection.</summary>
public sealed record UserProxy(uint Flags, string Server, string Bypass, string Pac)
{
    public static readonly UserProxy Direct = new(1, "", "", "");
}

/// <summary>WinHTTP default settings; access type 1 is no proxy.</summary>
public sealed record ServiceProxy(uint AccessType, string Server, string Bypass)
{
    public static readonly ServiceProxy Direct = new(1, "", "");
}

public sealed record ProxyRepairResult(bool DnsFlushed, bool DnsFlushFailed);
