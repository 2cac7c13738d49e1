/*
 * Lists running processes from a Toolhelp snapshot, recording each one's image path, parent id and
 * creation time, and matches processes to app rules by walking up their parent links. Snapshot
 * caches its result for 500 ms behind a lock. Identity reopens a process so that a reused id is
 * not mistaken for the cached one. Match climbs at most 32 ancestors, and past the process itself
 * it only accepts rules that include children. SelectedPaths and RoutedPaths turn those matches
 * into path lists without duplicates, ignoring case.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using SplitVpn.Core;

namespace SplitVpn.Windows;

public sealed class ProcessCatalog
{
    private const uint SnapshotProcess = 0x2;
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const int MaxAncestors = 32;

    private readonly object gate = new();
    private Dictionary<uint, ProcessIdentity> cache = new();
    private long refreshed;

    /// <summary>Captures all live processes in one Toolhelp snapshot.</summary>
    public IReadOnlyDictionary<uint, ProcessIdentity> Snapshot(bool force = false)
    {
        lock (gate) {
            // Callers get the cached dictionary itself. A refresh builds a new dictionary and
            // swaps it in rather than editing the old one.
            if (!force && Environment.TickCount64 - refreshed < 500) return cache;
            var next = new Dictionary<uint, ProcessIdentity>();
            using var safe = CreateToolhelp32Snapshot(SnapshotProcess, 0);
            // Toolhelp requires Size to hold the struct size before the first call, or the
            // enumeration fails.
            ProcessEntry entry = new() { Size = (uint)Marshal.SizeOf<ProcessEntry>() };
            if (!safe.IsInvalid && Process32FirstW(safe, ref entry)) {
                // A process that cannot be opened, or whose path or times cannot be read, is left
                // out of the snapshot.
                do { if (Open(entry.Pid, entry.ParentPid) is { } id) next[id.Pid] = id; }
                while (Process32NextW(safe, ref entry));
            }
            cache = next; refreshed = Environment.TickCount64;
            return cache;
        }
    }

    public ProcessIdentity? Identity(uint pid)
    {
        var cached = Snapshot().GetValueOrDefault(pid);
        // The process is reopened live so its creation time can be compared. A differing time
        // means the cached entry described an earlier process with the same id.
        var actual = Open(pid, cached?.ParentPid ?? 0);
        if (actual == null) return null;
        if (cached == null || cached.Created != actual.Created) {
            var refreshed = Snapshot(true).GetValueOrDefault(pid);
            // The parent id is kept only if the forced snapshot shows the same creation time;
            // otherwise 0 stands for an unknown parent.
            return actual with { ParentPid = refreshed is not null && refreshed.Created == actual.Created ? refreshed.ParentPid : 0 };
        }
        return actual;
    }

    /// <summary>Finds the nearest matching selected, non-recursive ancestor.</summary>
    public AppRule? Match(uint pid, IReadOnlyList<AppRule> rules)
    {
        var identity = Identity(pid);
        return identity == null ? null : Match(identity, rules);
    }

    public AppRule? Match(ProcessIdentity identity, IReadOnlyList<AppRule> rules)
    {
        var snapshot = Snapshot();
        var current = identity;
        var origin = identity;
        var seen = new HashSet<uint>();
        // The walk ends at a null entry, after 32 levels, or when an id repeats, which stops loops
        // in parent links.
        for (var depth = 0; current != null && depth < MaxAncestors && seen.Add(current.Pid); depth++) {
            // The process itself (depth 0) matches any enabled rule. Ancestors match only rules
            // with IncludeChildren, so a child of a matched launcher is selected through it.
            var candidate = rules.FirstOrDefault(r => r.Enabled && (depth == 0 || r.IncludeChildren) && AppIdentity.Matches(r, current.Path));
            if (candidate != null) return candidate;
            // A parent created after the child or after the origin cannot really be its parent,
            // because its id was reused, so the walk stops there.
            if (!snapshot.TryGetValue(current.ParentPid, out var parent) || parent.Created > current.Created || parent.Created > origin.Created) break;
            current = parent;
        }
        return null;
    }

    /// <summary>Stable full paths that should be pinned to the original server.</summary>
    public string[] SelectedPaths(IReadOnlyList<AppRule> rules) =>
        rules.Where(r => r.Enabled)
            .Select(r => r.Path)
            .Concat(Snapshot().Values.Where(p => Match(p, rules) is not null).Select(p => p.Path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>Pins remaining internet sockets when the mode needs exact app routing.</summary>
    public string[] RoutedPaths(ClientSettings settings) => settings.Mode != default
        ? Snapshot().Values
            .Where(p => RoutingPolicy.Routes(settings.Mode, Match(p, settings.Apps) is not null))
            .Select(p => p.Path)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray()
        : SelectedPaths(settings.Apps);

    /// <summary>
    /// The parent id is passed through unchanged. The result is null when the process cannot be
    /// opened or its path or creation time cannot be read.
    /// </summary>
    private static ProcessIdentity? Open(uint pid, uint parent) {
        using var handle = OpenProcess(ProcessQueryLimitedInformation, false, pid);
        if (handle.IsInvalid) return null;
        // The buffer holds 32,768 characters. size goes in as the capacity and comes back as the
        // written length.
        var text = new StringBuilder(32_768); var size = (uint)text.Capacity;
        return QueryFullProcessImageNameW(handle, 0, text, ref size) &&
               GetProcessTimes(handle, out var created, out _, out _, out _)
            ? new(pid, parent, text.ToString(), created)
            : null;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeFileHandle CreateToolhelp32Snapshot(uint flags, uint processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32FirstW(SafeFileHandle snapshot, ref ProcessEntry process);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32NextW(SafeFileHandle snapshot, ref ProcessEntry process);

    [DllImport("kernel32.dll")]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, uint pid);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageNameW(SafeProcessHandle process, uint flags, StringBuilder name, ref uint length);

    [DllImport("kernel32.dll")]
    private static extern bool GetProcessTimes(
        SafeProcessHandle process, out long created, out long exited, out long kernel, out long user);

    /// <summary>
    /// Field order and sizes mirror the native process entry, so changing them breaks marshalling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry
    {
        public uint Size, Usage, Pid;
        public nuint Heap;
        public uint Module, Threads, ParentPid;
        public int Priority;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string Exe;
    }
}
