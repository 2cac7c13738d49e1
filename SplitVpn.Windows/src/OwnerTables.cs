using System.Buffers.Binary;
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;
using SplitVpn.Core;

namespace SplitVpn.Windows;

/// <summary>Owning pids from the system's TCP and UDP tables (IP Helper, IPv4 and IPv6).</summary>
internal static class OwnerTables
{
    private const int TcpOwnerPidListener = 3, TcpOwnerPidAll = 5, UdpOwnerPid = 1;
    private const int InsufficientBuffer = 122;

    public sealed record Row(IPAddress Local, ushort LocalPort, IPAddress? Remote, ushort RemotePort, uint Pid);

    public static List<Row> Tcp(bool ipv6, bool listeners = false) => Read(true, ipv6, listeners ? TcpOwnerPidListener : TcpOwnerPidAll);
    public static List<Row> Udp(bool ipv6) => Read(false, ipv6, UdpOwnerPid);

    private static List<Row> Read(bool tcp, bool ipv6, int tableClass)
    {
        var family = ipv6 ? 23u : 2u;
        var size = 0u;
        var buffer = nint.Zero;
        try
        {
            // The table can grow between the size query and the read, so the read is retried
            // with the size it reports.
            while (true)
            {
                var code = tcp ? GetExtendedTcpTable(buffer, ref size, false, family, tableClass, 0)
                               : GetExtendedUdpTable(buffer, ref size, false, family, tableClass, 0);
                if (code == 0 && buffer != 0) break;
                if (code != 0 && code != InsufficientBuffer) throw new Win32Exception((int)code);
                Marshal.FreeHGlobal(buffer);
                buffer = 0;
                buffer = Marshal.AllocHGlobal((int)size);
            }
            var count = Marshal.ReadInt32(buffer);
            // Row sizes: MIB_TCPROW_OWNER_PID 24, MIB_TCP6ROW_OWNER_PID 56, MIB_UDPROW_OWNER_PID 12,
            // MIB_UDP6ROW_OWNER_PID 28; the rows follow the 4-byte count.
            var rowSize = (tcp, ipv6) switch { (true, false) => 24, (true, true) => 56, (false, false) => 12, _ => 28 };
            var rows = new List<Row>(count);
            for (var index = 0; index < count; index++)
            {
                rows.Add(Parse(Bytes(buffer + 4 + index * rowSize, rowSize), tcp, ipv6));
            }
            return rows;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    private static byte[] Bytes(nint pointer, int length)
    {
        var bytes = new byte[length];
        Marshal.Copy(pointer, bytes, 0, length);
        return bytes;
    }

    /// <summary>Ports sit in network order in the low two bytes of their DWORD.</summary>
    private static ushort Port(byte[] row, int offset) => BinaryPrimitives.ReadUInt16BigEndian(row.AsSpan(offset, 2));
    private static uint Dword(byte[] row, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(row.AsSpan(offset, 4));

    private static Row Parse(byte[] row, bool tcp, bool ipv6) => (tcp, ipv6) switch
    {
        // dwState, dwLocalAddr, dwLocalPort, dwRemoteAddr, dwRemotePort, dwOwningPid
        (true, false) => new(new IPAddress(row.AsSpan(4, 4)), Port(row, 8), new IPAddress(row.AsSpan(12, 4)), Port(row, 16), Dword(row, 20)),
        // ucLocalAddr, dwLocalScopeId, dwLocalPort, ucRemoteAddr, dwRemoteScopeId, dwRemotePort, dwState, dwOwningPid
        (true, true) => new(new IPAddress(row.AsSpan(0, 16)), Port(row, 20), new IPAddress(row.AsSpan(24, 16)), Port(row, 44), Dword(row, 52)),
        // dwLocalAddr, dwLocalPort, dwOwningPid
        (false, false) => new(new IPAddress(row.AsSpan(0, 4)), Port(row, 4), null, 0, Dword(row, 8)),
        // ucLocalAddr, dwLocalScopeId, dwLocalPort, dwOwningPid
        _ => new(new IPAddress(row.AsSpan(0, 16)), Port(row, 20), null, 0, Dword(row, 24)),
    };

    [DllImport("iphlpapi.dll")] private static extern uint GetExtendedTcpTable(nint table, ref uint size, bool order, uint family, int tableClass, uint reserved);
    [DllImport("iphlpapi.dll")] private static extern uint GetExtendedUdpTable(nint table, ref uint size, bool order, uint family, int tableClass, uint reserved);
}

public static class ExactTables
{
    /// <summary>
    /// The pid owning the flow's local end: a TCP row must match both ends, a UDP row the local
    /// port and either the local address or a wildcard bind. Null when no row matches.
    /// </summary>
    public static uint? Find(FlowKey key)
    {
        var ipv6 = key.Local.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6;
        if (key.Protocol == 6)
            return OwnerTables.Tcp(ipv6).FirstOrDefault(row => row.LocalPort == key.LocalPort && row.RemotePort == key.RemotePort &&
                row.Local.Equals(key.Local) && key.Remote.Equals(row.Remote))?.Pid;
        if (key.Protocol != 17) return null;
        var wildcard = ipv6 ? IPAddress.IPv6Any : IPAddress.Any;
        var rows = OwnerTables.Udp(ipv6).Where(row => row.LocalPort == key.LocalPort).ToList();
        return (rows.FirstOrDefault(row => row.Local.Equals(key.Local)) ?? rows.FirstOrDefault(row => row.Local.Equals(wildcard)))?.Pid;
    }
}

public static class ProxyOwners
{
    /// <summary>Pids of the TCP listeners on that local port, IPv4 and IPv6.</summary>
    public static uint[] Owners(int port) =>
        [.. OwnerTables.Tcp(false, true).Concat(OwnerTables.Tcp(true, true)).Where(row => row.LocalPort == port).Select(row => row.Pid).Distinct()];
}
