/*
 * Opens one dynamic Windows Filtering Platform session on the first Block call. For each path that
 * resolves to an app id, it adds a block filter in each of the four layers listed. The session
 * handle is the only state: Block reuses it, and Dispose zeroes it after closing. A path whose app
 * id lookup fails is skipped quietly. A failed engine open or filter add throws Win32Exception,
 * and filters added before it stay in the session.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace SplitVpn.Windows;

/// <summary>
/// Blocks applications with Windows Filtering Platform filters held in a dynamic session, so the
/// filters vanish when the session closes or the process ends.
/// </summary>
public sealed class DynamicNetworkGuard : IDisposable
{
    /// <summary>
    /// 10 is RPC_C_AUTHN_WINNT, and flag 1 is FWPM_SESSION_FLAG_DYNAMIC, which ties every filter's
    /// lifetime to this session.
    /// </summary>
    private const uint SessionFlagDynamic = 1, AuthnWinNt = 10;
    /// <summary>
    /// FWP_MATCH_EQUAL 0, FWP_UINT8 1, FWP_BYTE_BLOB_TYPE 12; 0x1001 is FWP_ACTION_BLOCK, which is
    /// 1 plus the terminating flag 0x1000.
    /// </summary>
    private const uint MatchEqual = 0, ByteBlobType = 12, Uint8Type = 1, ActionBlock = 0x1001;
    private static readonly Guid AppId = new("d78e1e87-8644-4ea5-9437-d809ecefc971");
    // ALE connect and receive/accept, IPv4 and IPv6, so neither direction nor family leaks.
    private static readonly Guid[] Layers =
    [
        new("c38d57d1-05a7-4c33-904f-7fbceee60e82"), new("4a72393b-319f-44bc-84c3-ba54dcb3b6b4"),
        new("e1cd9fe7-f4b5-4273-96c0-592e487b8650"), new("a3b42c97-9f04-4672-b87e-cee9c483257f"),
    ];
    private nint engine;

    public unsafe void Block(IEnumerable<string> paths)
    {
        if (engine == 0)
        {
            var session = new Session { Flags = SessionFlagDynamic };
            // A null server name opens the engine on the local machine. Check throws before the
            // handle is used if the open fails.
            Check(FwpmEngineOpen0(null, AuthnWinNt, 0, ref session, out engine));
        }
        // One unmanaged copy of the filter name serves every filter added in this call and is
        // freed once the loop ends.
        var name = Marshal.StringToHGlobalUni("SplitVPN kill switch");
        try
        {
            foreach (var path in paths)
            {
                // A nonzero result means the path could not be turned into an app id, and the path
                // is skipped without any filter.
                if (FwpmGetAppIdFromFileName0(path, out var appId) != 0) continue;
                try
                {
                    // Data holds the pointer to the byte blob that the lookup allocated. The one
                    // condition on the stack is shared by all four filters and is freed after
                    // them.
                    var condition = new Condition { FieldKey = AppId, MatchType = MatchEqual, Value = new() { Type = ByteBlobType, Data = appId } };
                    foreach (var layer in Layers)
                    {
                        // Weight is an FWP_UINT8 of 15, the highest value a uint8 filter weight
                        // may take.
                        var filter = new Filter
                        {
                            Name = name, LayerKey = layer, Weight = new() { Type = Uint8Type, Data = 15 },
                            ConditionCount = 1, Conditions = &condition, ActionType = ActionBlock
                        };
                        // Each path adds four filters, so two paths make eight adds. A failure on
                        // any of them throws mid-loop, and the app id is still freed by the
                        // finally.
                        Check(FwpmFilterAdd0(engine, ref filter, 0, out _));
                    }
                }
                finally { FwpmFreeMemory0(ref appId); }
            }
        }
        finally { Marshal.FreeHGlobal(name); }
    }

    /// <summary>Closing the dynamic session removes every filter; a later Block opens a new one.</summary>
    public void Dispose()
    {
        if (engine == 0) return;
        FwpmEngineClose0(engine);
        engine = 0;
    }

    /// <summary>
    /// unchecked lets a code with the high bit set become a negative int instead of overflowing in
    /// a checked context.
    /// </summary>
    private static void Check(uint code) { if (code != 0) throw new Win32Exception(unchecked((int)code)); }

    /// <summary>
    /// Mirrors FWPM_SESSION0 field by field. Only Flags is set, and the zeroed rest, including the
    /// transaction timeout, select the defaults.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Session
    {
        public Guid Key; public nint Name, Description; public uint Flags, TransactionWaitTimeout, ProcessId;
        public nint Sid, UserName; public int KernelMode;
    }

    /// <summary>FWP_VALUE0 and FWP_CONDITION_VALUE0: a type and an 8-byte union.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Value { public uint Type; public nint Data; }

    /// <summary>
    /// Mirrors FWPM_FILTER_CONDITION0: a field key, a match type and the value to compare against.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Condition { public Guid FieldKey; public uint MatchType; public Value Value; }

    /// <summary>FWPM_FILTER0; the raw context union is 8-byte aligned, hence the explicit struct.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct Filter
    {
        public Guid Key; public nint Name, Description; public uint Flags; public nint ProviderKey;
        public uint ProviderDataSize; public nint ProviderData; public Guid LayerKey, SubLayerKey;
        public Value Weight; public uint ConditionCount; public Condition* Conditions;
        public uint ActionType; public Guid FilterType; public Context RawContext; public nint Reserved;
        public ulong FilterId; public Value EffectiveWeight;
    }

    /// <summary>
    /// Sixteen bytes so the union can hold a GUID; Raw overlaps its first eight bytes.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 16)]
    private struct Context { [FieldOffset(0)] public ulong Raw; [FieldOffset(0)] public Guid ProviderContextKey; }

    [DllImport("fwpuclnt.dll", CharSet = CharSet.Unicode)] private static extern uint FwpmEngineOpen0(string? server, uint authnService, nint authIdentity, ref Session session, out nint engine);
    [DllImport("fwpuclnt.dll")] private static extern uint FwpmEngineClose0(nint engine);
    [DllImport("fwpuclnt.dll", CharSet = CharSet.Unicode)] private static extern uint FwpmGetAppIdFromFileName0(string fileName, out nint appId);
    [DllImport("fwpuclnt.dll")] private static extern void FwpmFreeMemory0(ref nint memory);
    [DllImport("fwpuclnt.dll")] private static extern uint FwpmFilterAdd0(nint engine, ref Filter filter, nint securityDescriptor, out ulong id);
}
