/*
 * Finds the active VPN connections and matches each one to a client family, using running process
 * names and markers in the connection names. It then gathers the matching processes, some of their
 * child processes, and the Windows services hosted in them into a VpnConflictPlan. Inspect builds
 * the plan. ResolveConfirmedAsync acts on it: it asks windowed processes to close, stops the
 * hosted services through WMI, kills the remaining processes, and restores the proxy until no VPN
 * connection is reported. Before each action the process is reopened by id, and its name and start
 * time are checked again.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Management;

namespace SplitVpn.Windows;

public static class VpnConflictResolver
{
    /// <summary>
    /// Compares the process name case-insensitively. Several names can map to the same family key,
    /// and an unknown name gives null.
    /// </summary>
    private static string? FamilyOfProcess(string processName)
    {
        var name = processName.ToLowerInvariant();
        if (name == bz.dn.aw() || name == bz.dn.aW() || name == bz.dn.ax() || name == bz.dn.ay())
        {
            return bz.dn.BH();
        }

        if (name == bz.dn.aX() || name == bz.dn.aY() || name == bz.dn.aZ())
        {
            return bz.dn.Bh();
        }

        if (name == bz.dn.Ba() || name == bz.dn.Bb() || name == bz.dn.Bc())
        {
            return bz.dn.BI();
        }

        if (name == bz.dn.Bd() || name == bz.dn.BB())
        {
            return bz.dn.Bi();
        }

        if (name == bz.dn.az() || name == bz.dn.BC() || name == bz.dn.Be() || name == bz.dn.BE())
        {
            return bz.dn.BJ();
        }

        if (name == bz.dn.Bf() || name == bz.dn.BA() || name == bz.dn.BG())
        {
            return bz.dn.Bj();
        }

        if (name == bz.dn.BD() || name == bz.dn.Bg())
        {
            return bz.dn.BK();
        }

        if (name == bz.dn.BF())
        {
            return bz.dn.Bk();
        }

        return null;
    }

    /// <summary>
    /// Tries the process-name lookup first, then substring markers in the lowercased connection
    /// name. Within one marker group the connection alone cannot decide the family, so the running
    /// candidates decide it.
    /// </summary>
    private static string? FamilyOfConnection(string connection, IReadOnlyList<ConflictingProcess> candidates)
    {
        var name = connection.ToLowerInvariant();
        // The text before the first separator is tried as a process name. With no separator, Split
        // returns the whole string, so the full connection name is tried.
        var family = FamilyOfProcess(connection.Split(bz.dn.BL())[0]);
        if (family != null)
        {
            return family;
        }

        if (name.Contains(bz.dn.Bl()) || name.Contains(bz.dn.BM()))
        {
            return bz.dn.BH();
        }

        if (name.Contains(bz.dn.Bm()))
        {
            return bz.dn.Bh();
        }

        if (name.Contains(bz.dn.BN()) || name.Contains(bz.dn.Ba()) || name.Contains(bz.dn.Bc()))
        {
            var families = candidates
                .Where(p =>
                {
                    var processName = p.Name.ToLowerInvariant();
                    return processName == bz.dn.ay() || processName == bz.dn.aZ() || processName == bz.dn.Bc() ||
                           processName == bz.dn.Ba() || processName == bz.dn.Bb();
                })
                .Select(p => p.Family)
                .Distinct()
                .ToArray();
            // A family is returned only when the related candidates hold exactly one distinct
            // family. For example, candidates from two families give Length 2 and null, which
            // later makes the plan unresolvable.
            return families.Length == 1 ? families[0] : null;
        }

        // Markers are tested in this order and the first substring match wins, so a name
        // containing two markers takes the earlier family.
        foreach (var (marker, markerFamily) in new[]
        {
            (bz.dn.Bn(), bz.dn.BJ()),
            (bz.dn.Bd(), bz.dn.Bi()),
            (bz.dn.Bf(), bz.dn.Bj()),
            (bz.dn.BD(), bz.dn.BK()),
            (bz.dn.BF(), bz.dn.Bk())
        })
        {
            if (name.Contains(marker))
            {
                return markerFamily;
            }
        }

        return null;
    }

    /// <summary>
    /// When there is no active VPN connection, the plan is empty, marked resolvable, and has a null
    /// proxy value.
    /// </summary>
    public static VpnConflictPlan Inspect()
    {
        var connections = SessionSafety.ActiveVpnConnections(true);
        if (connections.Length == 0)
        {
            return new VpnConflictPlan(connections, Array.Empty<ConflictingProcess>(), Array.Empty<ConflictingService>(), true, null);
        }

        var candidates = new List<ConflictingProcess>();
        // Holds families with at least one process that could not be fully read. Any of these
        // families blocks resolution in the final check.
        var unreadableFamilies = new HashSet<string>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                string? family = null;
                var processName = bz.dn.aK();
                try
                {
                    processName = process.ProcessName;
                    family = FamilyOfProcess(processName);
                    // The current process is skipped so the tool does not target itself.
                    if (family != null && process.Id != Environment.ProcessId)
                    {
                        // The UTC start ticks are stored with the id, so OpenIfSame can tell
                        // whether the id now belongs to a different process.
                        candidates.Add(new ConflictingProcess(process.Id, process.StartTime.ToUniversalTime().Ticks, processName, family));
                    }
                }
                catch (Win32Exception)
                {
                    // family is non-null here only if the name was read and StartTime threw. The
                    // process is kept with Started 0, which OpenIfSame cannot match, and its
                    // family is marked unreadable.
                    if (family != null)
                    {
                        unreadableFamilies.Add(family);
                        candidates.Add(new ConflictingProcess(process.Id, 0, processName, family));
                    }
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        // Holds one entry per connection, in the same order. A connection that matches nothing
        // gives null.
        var families = connections.Select(c => FamilyOfConnection(c, candidates)).ToArray();
        var targets = candidates.Where(p => families.Contains(p.Family)).ToList();
        // Adds children of targets whose file name is in a small set, except those under this
        // application's own folder. Targets grow during the loop, so a later-enumerated grandchild
        // can also match.
        foreach (var identity in new ProcessCatalog().Snapshot(false).Values)
        {
            var parent = targets.FirstOrDefault(p => p.Id == identity.ParentPid);
            var fileName = Path.GetFileNameWithoutExtension(identity.Path);
            if (parent != null &&
                fileName.ToLowerInvariant() is var lowered &&
                (lowered == bz.dn.ad() || lowered == bz.dn.aD() || lowered == bz.dn.BO()) &&
                !identity.Path.StartsWith(AppContext.BaseDirectory, StringComparison.OrdinalIgnoreCase))
            {
                var created = DateTime.FromFileTimeUtc(identity.Created);
                // A child created before the parent's recorded start belonged to an earlier owner
                // of that parent id, so it is skipped.
                if (created.Ticks < parent.Started)
                {
                    continue;
                }

                try
                {
                    using var child = Process.GetProcessById((int)identity.Pid);
                    targets.Add(new ConflictingProcess(child.Id, child.StartTime.ToUniversalTime().Ticks, fileName, parent.Family));
                }
                catch (ArgumentException)
                {
                }
                catch (Win32Exception)
                {
                    // The child could not be read, so its parent's family is marked unreadable.
                    unreadableFamilies.Add(parent.Family);
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        var services = new List<ConflictingService>();
        var servicesRead = true;
        try
        {
            using var searcher = new ManagementObjectSearcher(bz.dn.Bo());
            using var results = searcher.Get();
            foreach (var service in results.Cast<ManagementObject>())
            {
                using (service)
                {
                    // Services are kept only when their process id belongs to a target.
                    var pid = Convert.ToInt32(service[bz.dn.BP()]);
                    if (targets.Any(p => p.Id == pid))
                    {
                        services.Add(new ConflictingService(service[bz.dn.u()].ToString()!, pid));
                    }
                }
            }
        }
        catch (ManagementException)
        {
            // A failed service query blocks resolution through canResolve.
            servicesRead = false;
        }
        catch (UnauthorizedAccessException)
        {
            servicesRead = false;
        }

        // Resolution requires at least one target, a complete service read, and, for every
        // connection, a non-null, readable family with at least one target. For example, families
        // A and null give false.
        var canResolve = targets.Count > 0 && servicesRead &&
                         families.All(f => f != null && !unreadableFamilies.Contains(f) && targets.Any(p => p.Family == f));
        // Duplicate ids are dropped, keeping the first entry. The proxy value is taken from the
        // targets for restoring later.
        return new VpnConflictPlan(connections, targets.DistinctBy(p => p.Id).ToArray(), services.ToArray(), canResolve, Services.ProxyServer(targets));
    }

    /// <summary>
    /// Returns the live process only if the same id still has the same name and start ticks.
    /// Otherwise the handle is disposed and null is returned.
    /// </summary>
    private static Process? OpenIfSame(ConflictingProcess target)
    {
        Process? process = null;
        try
        {
            process = Process.GetProcessById(target.Id);
            if (process.ProcessName == target.Name && process.StartTime.ToUniversalTime().Ticks == target.Started)
            {
                return process;
            }

            process.Dispose();
            return null;
        }
        catch (ArgumentException)
        {
            return null;
        }
        catch (InvalidOperationException)
        {
            process?.Dispose();
            return null;
        }
    }

    /// <summary>
    /// Refuses plans that Inspect marked unresolvable. The steps run in order: close windows, wait,
    /// stop services, wait, kill, then restore the proxy and poll.
    /// </summary>
    public static async Task ResolveConfirmedAsync(VpnConflictPlan plan)
    {
        if (!plan.CanResolve)
        {
            throw new InvalidOperationException(bz.dn.bu());
        }

        // If the connections dropped after inspection, only the proxy is restored.
        if (SessionSafety.ActiveVpnConnections(true).Length == 0)
        {
            Services.RestoreProxy(plan.ProxyServer);
            return;
        }

        // Processes that host a listed service are left to the service-stop step.
        foreach (var target in plan.Processes.Where(p => !plan.Services.Any(s => s.ProcessId == p.Id)))
        {
            using var process = OpenIfSame(target);
            // Only processes with a main window get a close request. The others wait for the kill
            // step.
            if (process is { MainWindowHandle: not 0 })
            {
                process.CloseMainWindow();
            }
        }

        await Task.Delay(1200);

        foreach (var service in plan.Services)
        {
            // Each service was added for exactly one target id, and the ids are distinct, so
            // Single finds one owner.
            var owner = plan.Processes.Single(p => p.Id == service.ProcessId);
            using var process = OpenIfSame(owner);
            if (process == null)
            {
                continue;
            }

            await Task.Run(() =>
            {
                // Escapes the name for use inside the quoted WMI object path.
                var escaped = service.Name.Replace(bz.dn.b(), bz.dn.bq()).Replace(bz.dn.bR(), bz.dn.br());
                using var managed = new ManagementObject(bz.dn.bS() + escaped + bz.dn.bR());
                managed.Get();
                // The service is skipped if it now runs in a different process from the one
                // planned.
                if (Convert.ToInt32(managed[bz.dn.BP()]) != service.ProcessId)
                {
                    return;
                }

                var result = Convert.ToUInt32(managed.InvokeMethod(bz.dn.bs(), null));
                // Only results 0 and 6 are accepted. Any other result aborts resolution with the
                // service name and code.
                if (result != 0 && result != 6)
                {
                    throw new InvalidOperationException($"{bz.dn.bT()}{service.Name}{bz.dn.bt()}{result}{bz.dn.bU()}");
                }
            });
        }

        await Task.Delay(1200);
        foreach (var target in plan.Processes.Where(p => !plan.Services.Any(s => s.ProcessId == p.Id)))
        {
            using var process = OpenIfSame(target);
            if (process is { HasExited: false })
            {
                // Kills only this process, not its tree, then waits for it to exit.
                process.Kill(false);
                await process.WaitForExitAsync();
            }
        }

        // Tries up to 20 times, 500 ms apart, which is about ten seconds, restoring the proxy
        // before each check.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            Services.RestoreProxy(plan.ProxyServer);
            if (SessionSafety.ActiveVpnConnections(true).Length == 0)
            {
                return;
            }

            await Task.Delay(500);
        }

        // Reached only when connections are still reported after every attempt.
        throw new InvalidOperationException(bz.dn.bV());
    }
}
