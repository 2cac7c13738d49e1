/*
 * Binds the WinDivert user-mode library for capturing, reinjecting and checksumming packets, and
 * keeps per-application traffic totals. DivertAddress mirrors the 80-byte record the driver fills
 * on Receive and reads on Send. Its Flow property turns the four-word local and remote addresses
 * into a FlowKey through IpHelperIpAddressToString. DivertHandle owns the native handle and frees
 * it through WinDivert.Close. TrafficStats keys AppTraffic counters by path, ignoring case, and
 * updates them with Interlocked so concurrent adds stay atomic.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using SplitVpn.Core;

namespace SplitVpn.Windows;

/// <summary>Address record of a captured packet, 80 bytes long</summary>
[StructLayout(LayoutKind.Explicit, Size = 80)]
public struct DivertAddress
{
    [FieldOffset(0)] public long Timestamp;
    [FieldOffset(8)] public uint Flags;
    [FieldOffset(16)] public uint IfIndex;
    [FieldOffset(20)] public uint SubIfIndex;
    /// <summary>
    /// EndpointId shares bytes 16 to 23 with IfIndex and SubIfIndex, so writing either view
    /// overwrites the other.
    /// </summary>
    [FieldOffset(16)] public ulong EndpointId; // union with Network
    [FieldOffset(24)] public ulong ParentEndpointId;
    [FieldOffset(32)] public uint ProcessId;
    /// <summary>
    /// L0 to L3 hold the local address as four host-order words, L3 the most significant; R0 to R3
    /// hold the remote address the same way.
    /// </summary>
    [FieldOffset(36)] public uint L0;
    [FieldOffset(40)] public uint L1;
    [FieldOffset(44)] public uint L2;
    [FieldOffset(48)] public uint L3;
    [FieldOffset(52)] public uint R0;
    [FieldOffset(56)] public uint R1;
    [FieldOffset(60)] public uint R2;
    [FieldOffset(64)] public uint R3;
    [FieldOffset(68)] public ushort LocalPort;
    [FieldOffset(70)] public ushort RemotePort;
    [FieldOffset(72)] public byte Protocol;

    /// <summary>
    /// Only bit 0x20000 changes, and the other flag bits are kept; the clearing mask is written as
    /// uint so the result stays uint.
    /// </summary>
    public bool Outbound { readonly get => (Flags & 0x20000) != 0; set => Flags = value ? Flags | 0x20000 : Flags & ~0x20000u; }
    public readonly bool IPv6 => (Flags & 0x100000) != 0;
    /// <summary>
    /// Event is bits 8 to 15 of Flags, so Flags 0x00000300 yields 3.
    /// </summary>
    public readonly int Event => (int)((Flags >> 8) & 0xff);

    public readonly FlowKey Flow => new(
        Protocol,
        Conv(L0, L1, L2, L3), LocalPort,
        Conv(R0, R1, R2, R3), RemotePort);

    private static IPAddress Conv(uint v0, uint v1, uint v2, uint v3)
    {
        // The capacity of 46 matches the length passed below, leaving room for 45 characters plus
        // a terminator; a false return throws.
        var s = new StringBuilder(46);
        uint[] v = { v0, v1, v2, v3 };
        if (!WinDivert.IpHelperIpAddressToString(v, s, 46u)) throw new Win32Exception();
        var ip = IPAddress.Parse(s.ToString());
        return ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip;
    }
}

/// <summary>Open handle to the driver, closed on dispose</summary>
public sealed class DivertHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    /// <summary>
    /// ownsHandle is true, so disposing or finalizing runs ReleaseHandle.
    /// </summary>
    public DivertHandle() : base(ownsHandle: true) { }
    protected override bool ReleaseHandle() => WinDivert.Close(handle);
}

/// <summary>Running totals for one application's traffic</summary>
public sealed class AppTraffic
{
    /// <summary>
    /// LastActivity stores Environment.TickCount64 (milliseconds since system start) at the latest
    /// Add.
    /// </summary>
    public long Upload, Download, LastActivity;
    public void Add(int bytes, bool up)
    {
        if (up) Interlocked.Add(ref Upload, bytes);
        else Interlocked.Add(ref Download, bytes);
        Interlocked.Exchange(ref LastActivity, Environment.TickCount64);
    }
}

/// <summary>Per application traffic counters</summary>
public sealed class TrafficStats
{
    /// <summary>
    /// Blocked and Unattributed are plain public fields that nothing here updates.
    /// </summary>
    public long Blocked, Unattributed;
    public ConcurrentDictionary<string, AppTraffic> Apps { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Under contention GetOrAdd may run the factory more than once, but only one AppTraffic is
    /// stored per path.
    /// </summary>
    public void Add(string path, int n, bool up) => Apps.GetOrAdd(path, _ => new()).Add(n, up);
    /// <summary>Totals across every application</summary>
    public (long Up, long Down) Totals() =>
        (Apps.Values.Sum(a => Interlocked.Read(ref a.Upload)), Apps.Values.Sum(a => Interlocked.Read(ref a.Download)));
}

/// <summary>
/// These values are passed straight to the native calls, so their numbers must stay as written.
/// </summary>
public enum DivertLayer { Network = 0, NetworkForward = 1, Flow = 2, Socket = 3, Reflect = 4 }
public enum DivertParam { QueueLength = 0, QueueTime = 1, QueueSize = 2, VersionMajor = 3, VersionMinor = 4 }
public enum DivertShutdown { Receive = 1, Send = 2, Both = 3 }

/// <summary>Binding of the WinDivert 2.x user-mode library, WinDivert.dll</summary>
public static class WinDivert
{
    /// <summary>Opens a handle on the filter; an invalid handle throws the driver's error.</summary>
    public static DivertHandle Open(string filter, DivertLayer layer, short priority, ulong flags)
    {
        var handle = WinDivertOpen(filter, layer, priority, flags);
        // GetLastWin32Error is valid here because the import sets SetLastError.
        if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
        return handle;
    }

    public static bool Receive(DivertHandle handle, byte[]? packet, uint length, out uint read, out DivertAddress address) =>
        WinDivertRecv(handle, packet, length, out read, out address);

    public static bool Send(DivertHandle handle, byte[] packet, uint length, out uint sent, ref DivertAddress address) =>
        WinDivertSend(handle, packet, length, out sent, ref address);

    public static bool SetParam(DivertHandle handle, DivertParam param, ulong value) => WinDivertSetParam(handle, param, value);
    public static bool Shutdown(DivertHandle handle, DivertShutdown how) => WinDivertShutdown(handle, how);
    /// <summary>
    /// Close takes a raw IntPtr because ReleaseHandle only has the raw handle value.
    /// </summary>
    public static bool Close(IntPtr handle) => WinDivertClose(handle);

    public static bool CalculateChecksums(byte[] packet, uint length, ref DivertAddress address, ulong flags) =>
        WinDivertHelperCalcChecksums(packet, length, ref address, flags);

    /// <summary>
    /// Formats an address as WinDivertHelperFormatIPv6Address does: four host-order words, the
    /// last the most significant. Fails when the text and its terminator exceed length.
    /// </summary>
    public static bool IpHelperIpAddressToString(uint[] address, StringBuilder buffer, uint length)
    {
        var bytes = new byte[16];
        // Word 3 is written first, as big-endian bytes, so the most significant word leads the
        // 16-byte address.
        for (var index = 0; index < 4; index++)
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(index * 4), address[3 - index]);
        var text = new IPAddress(bytes).ToString();
        // The length counts the terminator, so 45 characters fit within 46.
        if (text.Length + 1 > length) return false;
        buffer.Clear().Append(text);
        return true;
    }

    /// <summary>
    /// CharSet.Ansi marshals the filter text as a narrow ANSI string.
    /// </summary>
    [DllImport("WinDivert.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern DivertHandle WinDivertOpen(string filter, DivertLayer layer, short priority, ulong flags);
    [DllImport("WinDivert.dll", SetLastError = true)]
    private static extern bool WinDivertRecv(DivertHandle handle, byte[]? packet, uint length, out uint read, out DivertAddress address);
    [DllImport("WinDivert.dll", SetLastError = true)]
    private static extern bool WinDivertSend(DivertHandle handle, byte[] packet, uint length, out uint sent, ref DivertAddress address);
    [DllImport("WinDivert.dll", SetLastError = true)]
    private static extern bool WinDivertSetParam(DivertHandle handle, DivertParam param, ulong value);
    [DllImport("WinDivert.dll", SetLastError = true)]
    private static extern bool WinDivertShutdown(DivertHandle handle, DivertShutdown how);
    [DllImport("WinDivert.dll", SetLastError = true)]
    private static extern bool WinDivertClose(IntPtr handle);
    [DllImport("WinDivert.dll", SetLastError = true)]
    private static extern bool WinDivertHelperCalcChecksums(byte[] packet, uint length, ref DivertAddress address, ulong flags);
}
