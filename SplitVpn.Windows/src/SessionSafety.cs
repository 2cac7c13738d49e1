/*
 * Detects running VPN clients and snapshots or rewrites the machine's proxy settings. A conflict
 * scan marks up adapters as active tunnels when VpnConflictPolicy accepts their kernel default
 * routes, gateways and loopback addresses as tunnel evidence. It also adds processes that
 * ProxyOwners reports for a loopback proxy port set in the user's registry, and caches the names
 * for 1.5 seconds under one lock. Route rows come from iphlpapi and are walked by hand through
 * marshalled layouts. Proxy reads and writes pass WinINet per-connection options and WinHTTP
 * defaults through unmanaged buffers that are freed in finally blocks.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using SplitVpn.Core;

namespace SplitVpn.Windows;

/// <summary>Derives conflicts from kernel route, adapter and registry evidence.</summary>
public static class SessionSafety
{
    /// <summary>
    /// Holds the last scan result and its TickCount64 time, where zero means no scan yet; Gate
    /// guards all three.
    /// </summary>
    private static readonly object Gate = new();
    private static string[] cached = Array.Empty<string>();
    private static long checkedAt;

    public static string[] ActiveVpnConnections(bool refresh = false)
    {
        lock (Gate)
        {
            // A scan at tick 10000 answers non-refresh calls until tick 11499 with the same array.
            if (!refresh && checkedAt != 0 && Environment.TickCount64 - checkedAt < 1500) return cached;
            var found = new List<string>();
            HashSet<uint>? defaultRoutes;
            // Preserve enumeration evidence instead of degrading an unavailable route table to "no default route".
            try { defaultRoutes = DefaultRouteInterfaces(); } catch (Win32Exception) { defaultRoutes = null; }
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // A failing adapter is skipped on its own; if enumeration itself fails, names
                    // found so far are kept and the proxy check still runs.
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    try
                    {
                        var properties = nic.GetIPProperties();
                        var ipv4Index = nic.Supports(NetworkInterfaceComponent.IPv4) ? (uint)properties.GetIPv4Properties().Index : uint.MaxValue;
                        var ipv6Index = nic.Supports(NetworkInterfaceComponent.IPv6) ? (uint)properties.GetIPv6Properties().Index : uint.MaxValue;
                        // Without a readable route table, a gateway other than the unspecified
                        // address stands in for a default route. Otherwise an adapter counts only
                        // if its IPv4 or IPv6 index is in the kernel set, and uint.MaxValue takes
                        // the place of an unsupported family's index.
                        var hasDefaultRoute = defaultRoutes is null
                            ? properties.GatewayAddresses.Any(address => !address.Address.Equals(IPAddress.Any) && !address.Address.Equals(IPAddress.IPv6Any))
                            : defaultRoutes.Contains(ipv4Index) || defaultRoutes.Contains(ipv6Index);
                        var hasLoopbackAddress = properties.UnicastAddresses.Any(address => address.Address.ToString() is "127.0.0.1" or "::1");
                        if (VpnConflictPolicy.IsActiveTunnel(new VpnAdapterEvidence(nic.Name, nic.Description, true, hasDefaultRoute, hasLoopbackAddress)))
                            found.Add(nic.Name + " (active tunnel)");
                    }
                    catch (NetworkInformationException) { }
                }
            }
            catch (NetworkInformationException) { }
            try
            {
                using var internet = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings");
                // Only a nonzero DWORD ProxyEnable paired with a string ProxyServer is checked.
                if (internet?.GetValue("ProxyEnable") is int enabled && enabled != 0 &&
                    internet.GetValue("ProxyServer") as string is { } proxy)
                    foreach (var entry in proxy.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                    {
                        var value = entry.Split('=', 2).Last();
                        // Brackets are trimmed because Uri.Host wraps IPv6 literals such as [::1].
                        if (!Uri.TryCreate(value.Contains("://", StringComparison.Ordinal) ? value : "http://" + value, UriKind.Absolute, out var endpoint) ||
                            !(endpoint.Host == "localhost" || IPAddress.TryParse(endpoint.Host.Trim('[', ']'), out var host) && IPAddress.IsLoopback(host))) continue;
                        // A process that exits before it is opened or named throws and is skipped.
                        foreach (var id in ProxyOwners.Owners(endpoint.Port))
                            try { using var owner = Process.GetProcessById((int)id); if (VpnConflictPolicy.IsVpnProcess(owner.ProcessName)) found.Add(owner.ProcessName + " (local proxy)"); }
                            catch (ArgumentException) { } catch (InvalidOperationException) { }
                    }
            }
            catch (System.Security.SecurityException) { } catch (UnauthorizedAccessException) { }
            // Two proxy entries owned by one process yield a single name after case-insensitive
            // de-duplication.
            cached = found.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            checkedAt = Environment.TickCount64;
            return cached;
        }
    }
    /// <summary>
    /// Bypasses the cache, so a network change goes ahead only when a fresh scan finds nothing.
    /// </summary>
    public static void BeforeNetworkChange() { if (ActiveVpnConnections(true).Length > 0) throw new VpnClientConflictException(); }
    public static bool HasNativeIpv6Route()
    {
        // Route errors propagate here, unlike in ActiveVpnConnections. An adapter qualifies when
        // its index is in the family-23 route set and it has an IPv6 address that is not
        // link-local, multicast, loopback or unspecified.
        var routes = DefaultRouteInterfaces(23);
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up || !nic.Supports(NetworkInterfaceComponent.IPv6)) continue;
            var properties = nic.GetIPProperties();
            if (properties.UnicastAddresses.Any(address => address.Address.ToString() is "127.0.0.1" or "::1")) continue;
            if (routes.Contains((uint)properties.GetIPv6Properties().Index) && properties.UnicastAddresses.Any(address => address.Address.AddressFamily == AddressFamily.InterNetworkV6 && !address.Address.IsIPv6LinkLocal && !address.Address.IsIPv6Multicast && !IPAddress.IsLoopback(address.Address) && !address.Address.Equals(IPAddress.IPv6Any)))
                return true;
        }
        return false;
    }
    /// <summary>
    /// Collects the interface indexes of default-like routes for the given family. A nonzero status
    /// becomes a Win32Exception carrying that code, and a table once obtained is freed on every
    /// path.
    /// </summary>
    private static HashSet<uint> DefaultRouteInterfaces(ushort family = 0)
    {
        var code = GetIpForwardTable2(family, out var table);
        if (code != 0) throw new Win32Exception(unchecked((int)code));
        try
        {
            // Rows start at the marshalled offset of First, past the count and any padding, so row
            // i sits at offset + i * size; a count outside 0 to 1,000,000 is rejected before any
            // row is read.
            var count = Marshal.ReadInt32(table);
            var size = Marshal.SizeOf<mib_ipforward_row2>();
            var offset = (int)Marshal.OffsetOf<mib_ipforward_table2>("First");
            if (count is < 0 or > 1_000_000) throw new Win32Exception(13);
            var result = new HashSet<uint>();
            for (var index = 0; index < count; index++)
            {
                var route = Marshal.PtrToStructure<mib_ipforward_row2>(nint.Add(table, offset + index * size));
                if ((route.Destination.Address.Family is 2 or 23) &&
                    route.Destination.Length <= 1 && route.ValidLifetime > 0 && route.Loopback == 0) result.Add(route.Index);
            }
            return result;
        }
        finally { FreeMibTable(table); }
    }
    [DllImport("iphlpapi.dll")] private static extern uint GetIpForwardTable2(ushort family, out nint table);
    [DllImport("iphlpapi.dll")] private static extern void FreeMibTable(nint memory);
    [StructLayout(LayoutKind.Sequential)] private struct mib_ipforward_table2 { public uint Count; public mib_ipforward_row2 First; }
    [StructLayout(LayoutKind.Sequential)] private struct ip_address_prefix { public sockaddr_inet Address; public byte Length; }
    [StructLayout(LayoutKind.Sequential)] private struct mib_ipforward_row2
    {
        public ulong Luid; public uint Index; public ip_address_prefix Destination; public sockaddr_inet NextHop;
        public byte SitePrefix; public uint ValidLifetime, PreferredLifetime, Metric, Protocol; public byte Loopback, Autoconfigure, Publish, Immortal; public uint Age, Origin;
    }
    /// <summary>
    /// Only Family is read; the explicit size keeps later row fields at their offsets.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 28)] private struct sockaddr_inet { [FieldOffset(0)] public ushort Family; [FieldOffset(4)] public uint Alignment; }
}

/// <summary>Snapshot and restore for WinINet and WinHTTP proxy settings.</summary>
public sealed class SystemProxySettings : IProxySettings
{
    /// <summary>
    /// Either read failing throws Win32Exception, so a snapshot is never partial.
    /// </summary>
    public ProxySnapshot Read() => new(ReadUser(), ReadService());
    private static UserProxy ReadUser()
    {
        // Uses four 16-byte slots, one per option: flags come first, then the strings that
        // WriteUser stores as server, bypass and PAC.
        var options = new[] { new internet_per_conn_option { Kind = 10 }, new internet_per_conn_option { Kind = 2 }, new internet_per_conn_option { Kind = 3 }, new internet_per_conn_option { Kind = 4 } }; var bytes = Marshal.AllocHGlobal(16 * options.Length);
        try
        {
            for (var index = 0; index < options.Length; index++)
                Marshal.StructureToPtr(options[index], bytes + index * 16, false);
            var request = new internet_per_conn_option_list { Size = (uint)Marshal.SizeOf<internet_per_conn_option_list>(), Count = 4, Options = bytes };
            var size = request.Size;
            if (!InternetQueryOption(0, 75, ref request, ref size)) throw new Win32Exception(Marshal.GetLastWin32Error());
            for (var index = 0; index < options.Length; index++) options[index] = Marshal.PtrToStructure<internet_per_conn_option>(bytes + index * 16);
            return new(options[0].Flags, Read(options[1].Text), Read(options[2].Text), Read(options[3].Text));
        }
        finally
        {
            // Slot 0 holds flags, not a pointer. Re-reading the slots from the buffer frees the
            // API-allocated strings even if a later step threw, while unfilled slots still hold
            // their zero seed.
            for (var index = 1; index < options.Length; index++)
            {
                var option = Marshal.PtrToStructure<internet_per_conn_option>(bytes + index * 16);
                if (option.Text != 0) GlobalFree(option.Text);
            }
            Marshal.FreeHGlobal(bytes);
        }
    }
    private static ServiceProxy ReadService()
    {
        // The returned strings are copied and then released with GlobalFree; null pointers read as
        // empty.
        if (!WinHttpGetDefaultProxyConfiguration(out var value)) throw new Win32Exception(Marshal.GetLastWin32Error());
        try { return new(value.Access, Read(value.Server), Read(value.Bypass)); }
        finally { if (value.Server != 0) GlobalFree(value.Server); if (value.Bypass != 0) GlobalFree(value.Bypass); }
    }
    public void WriteUser(UserProxy value)
    {
        // The strings fill kinds 2, 3 and 4 after the flags slot, within 64 bytes; the buffer and
        // strings are freed whether or not the set succeeds.
        var strings = new[] { Marshal.StringToHGlobalUni(value.Server), Marshal.StringToHGlobalUni(value.Bypass), Marshal.StringToHGlobalUni(value.Pac) };
        var bytes = Marshal.AllocHGlobal(64);
        try
        {
            Marshal.StructureToPtr(new internet_per_conn_option { Kind = 1, Flags = value.Flags }, bytes, false);
            for (var index = 0; index < 3; index++) Marshal.StructureToPtr(new internet_per_conn_option { Kind = (uint)index + 2, Text = strings[index] }, bytes + (index + 1) * 16, false);
            var request = new internet_per_conn_option_list { Size = (uint)Marshal.SizeOf<internet_per_conn_option_list>(), Count = 4, Options = bytes };
            if (!InternetSetOption(0, 75, ref request, request.Size)) throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        finally { Marshal.FreeHGlobal(bytes); foreach (var pointer in strings) Marshal.FreeHGlobal(pointer); }
    }
    public void WriteServices(ServiceProxy value)
    {
        // Empty text is sent as a null pointer, which FreeHGlobal ignores.
        var item = new winhttp_proxy_info { Access = value.AccessType, Server = Pointer(value.Server), Bypass = Pointer(value.Bypass) };
        try { if (!WinHttpSetDefaultProxyConfiguration(ref item)) throw new Win32Exception(Marshal.GetLastWin32Error()); }
        finally { Marshal.FreeHGlobal(item.Server); Marshal.FreeHGlobal(item.Bypass); }
    }
    public void Notify()
    {
        // Settings-changed is sent before refresh, each with no buffer.
        const uint settingsChanged = 39, refresh = 37;
        if (!InternetSetOption(0, settingsChanged, 0, 0)) throw new Win32Exception(Marshal.GetLastWin32Error());
        if (!InternetSetOption(0, refresh, 0, 0)) throw new Win32Exception(Marshal.GetLastWin32Error());
    }
    private static string Read(nint value) => Marshal.PtrToStringUni(value) ?? "";
    private static nint Pointer(string value) => value.Length != 0 ? Marshal.StringToHGlobalUni(value) : 0;
    /// <summary>
    /// A failure throws Win32Exception with the last Win32 error.
    /// </summary>
    public void FlushDns() { if (!DnsFlushResolverCache()) throw new Win32Exception(Marshal.GetLastWin32Error()); }
    [StructLayout(LayoutKind.Sequential)] private struct internet_per_conn_option_list { public uint Size; public nint Connection; public uint Count; public uint Error; public nint Options; }
    /// <summary>
    /// Flags and Text overlap at offset 8, so a slot holds either a number or a pointer, depending
    /// on its kind.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 16)] private struct internet_per_conn_option { [FieldOffset(0)] public uint Kind; [FieldOffset(8)] public uint Flags; [FieldOffset(8)] public nint Text; }
    [StructLayout(LayoutKind.Sequential)] private struct winhttp_proxy_info { public uint Access; public nint Server, Bypass; }
    [DllImport("wininet.dll", EntryPoint = "InternetQueryOptionW", SetLastError = true)] private static extern bool InternetQueryOption(nint handle, uint option, ref internet_per_conn_option_list value, ref uint size);
    [DllImport("wininet.dll", EntryPoint = "InternetSetOptionW", SetLastError = true)] private static extern bool InternetSetOption(nint handle, uint option, ref internet_per_conn_option_list value, uint size);
    [DllImport("wininet.dll", EntryPoint = "InternetSetOptionW", SetLastError = true)] private static extern bool InternetSetOption(nint handle, uint option, nint value, uint size);
    [DllImport("winhttp.dll", SetLastError = true)] private static extern bool WinHttpGetDefaultProxyConfiguration(out winhttp_proxy_info value);
    [DllImport("winhttp.dll", SetLastError = true)] private static extern bool WinHttpSetDefaultProxyConfiguration(ref winhttp_proxy_info value);
    [DllImport("dnsapi.dll", SetLastError = true)] private static extern bool DnsFlushResolverCache();
    [DllImport("kernel32.dll")] private static extern nint GlobalFree(nint value);
}
public sealed record ConflictingProcess(int Id, long Started, string Name, string Family);
public sealed record ConflictingService(string Name, int ProcessId);
