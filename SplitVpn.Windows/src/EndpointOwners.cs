/*
 * Maps outbound TCP and UDP flows to the process that owns them. Two WinDivert handles, one on the
 * socket layer and one on the flow layer, are each drained by a long-running task that adds,
 * replaces and drops entries in one shared concurrent dictionary as sockets and flows open and
 * close. Find reads that cache and ExactTables. Dispose sets the stopping flag, shuts down
 * receiving so blocked reads return, waits briefly for the readers, then closes the handles.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.InteropServices;
using SplitVpn.Core;

namespace SplitVpn.Windows;

public sealed class EndpointOwners : IDisposable
{
    private readonly ConcurrentDictionary<FlowKey, Entry> entries = new();
    private readonly List<DivertHandle> handles = [];
    private readonly List<Task> readers = [];
    private volatile bool stopping;
    /// <summary>
    /// Written by reader threads when a receive fails outside shutdown; callers must poll it,
    /// because reader errors are not rethrown.
    /// </summary>
    public Exception? Failure { get; private set; }

    public EndpointOwners()
    {
        try
        {
            // If the second open fails, the catch disposes the first handle and its reader before
            // rethrowing.
            foreach (var layer in new[] { DivertLayer.Socket, DivertLayer.Flow })
            {
                var handle = WinDivert.Open(
                    "(tcp or udp) and outbound",
                    layer, (short)(layer == DivertLayer.Socket ? 40 : 39), 5ul);
                handles.Add(handle);
                readers.Add(Task.Factory.StartNew(
                    () => Reader(handle), CancellationToken.None,
                    TaskCreationOptions.LongRunning, TaskScheduler.Default));
            }
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    private void Reader(DivertHandle handle)
    {
        try
        {
            while (!stopping)
            {
                // Only the address metadata is used, so no packet buffer is passed.
                if (!WinDivert.Receive(handle, null, 0, out _, out var address))
                {
                    // A failed receive after Dispose has started is the expected shutdown signal,
                    // not an error.
                    if (stopping) break;
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                // Skips anything that is not protocol 6 (TCP) or 17 (UDP).
                if (address.Protocol is not (6 or 17)) continue;
                if (address.Event == 7)     // Socket closed: every entry owned by that
                {                           // endpoint or its parent is removed.
                    // Removing by key and value deletes an entry only if it is unchanged, so a
                    // newer entry stored for the same flow by the other reader survives.
                    foreach (var item in entries)
                        if (item.Value.Endpoint == address.EndpointId ||
                            item.Value.Parent == address.EndpointId)
                            entries.TryRemove(item);
                }
                else if (address.Event == 2) // Flow deleted
                {
                    var key = address.Flow;
                    if (entries.TryGetValue(key, out var current) &&
                        current.Endpoint == address.EndpointId)
                        entries.TryRemove(new KeyValuePair<FlowKey, Entry>(key, current));
                }
                else if (address.RemotePort != 0)
                    entries[address.Flow] = new(address.EndpointId,
                        address.ParentEndpointId, address.ProcessId);
            }
        }
        catch (Exception ex) { if (!stopping) Failure = ex; }
    }

    /// <summary>
    /// With fresh false, a cached owner wins; with fresh true, ExactTables is asked first and the
    /// cache is only the fallback. Cached PIDs of 4 or lower are never returned: a cached PID 4
    /// with no table match yields null.
    /// </summary>
    public uint? Find(FlowKey key, bool fresh)
    {
        if (!fresh && entries.TryGetValue(key, out var cached) && cached.Pid > 4)
            return cached.Pid;
        var table = ExactTables.Find(key);
        if (table != null) return table;
        return entries.TryGetValue(key, out cached) && cached.Pid > 4
            ? cached.Pid : null;
    }

    public void Dispose()
    {
        stopping = true;
        foreach (var handle in handles)
            if (!handle.IsClosed) WinDivert.Shutdown(handle, DivertShutdown.Receive);
        // Handles are disposed even if the wait throws; readers still running after three seconds
        // are not awaited.
        try { Task.WaitAll(readers.ToArray(), TimeSpan.FromSeconds(3)); }
        finally { foreach (var handle in handles) handle.Dispose(); }
    }

    /// <summary>
    /// TryRemove compares these by record value equality.
    /// </summary>
    private sealed record Entry(ulong Endpoint, ulong Parent, uint Pid);
}
