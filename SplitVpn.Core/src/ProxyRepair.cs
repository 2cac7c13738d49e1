/*
 * Resets Windows user and service proxy settings to direct, but only while they still equal the
 * confirmed snapshot, which saveBackup receives before any write. If a write or check fails,
 * settings still direct are put back from the snapshot and the original error is rethrown; DNS is
 * flushed afterwards only when asked.
 */
namespace SplitVpn.Core;

public static class ProxyRepair
{
    public static async Task<ProxyRepairResult> ResetAsync(IProxySettings backend, ProxySnapshot confirmed, bool flushDns, Func<ProxySnapshot, Task> saveBackup)
    {
        if (backend.Read() != confirmed) throw new InvalidOperationException("Proxy settings changed before reset.");
        await saveBackup(confirmed).ConfigureAwait(false);
        if (backend.Read() != confirmed) throw new InvalidOperationException("Proxy settings changed while saving recovery data.");
        var user = false;
        var services = false;
        try
        {
            // Each flag is set before its write, so a write that throws partway through is still
            // rolled back.
            user = true;
            backend.WriteUser(UserProxy.Direct);
            if (backend.Read().Services != confirmed.Services) throw new InvalidOperationException("Proxy settings changed during reset.");
            services = true;
            backend.WriteServices(ServiceProxy.Direct);
            backend.Notify();
            if (backend.Read() != new ProxySnapshot(UserProxy.Direct, ServiceProxy.Direct)) throw new InvalidOperationException("Proxy settings changed while resetting.");
        }
        catch (Exception exception)
        {
            try
            {
                var current = backend.Read();
                // Only values still direct are restored, so a newer change made by something else
                // is left in place.
                if (services && current.Services == ServiceProxy.Direct) backend.WriteServices(confirmed.Services);
                if (user && current.User == UserProxy.Direct) backend.WriteUser(confirmed.User);
                backend.Notify();
            }
            catch (Exception restoreException) { throw new AggregateException("Failed to reset and restore Windows proxy settings.", exception, restoreException); }
            throw;
        }
        if (!flushDns) return new(false, false);
        // A failed flush does not undo the reset; it is reported through the second flag instead.
        try { backend.FlushDns(); return new(true, false); } catch { return new(false, true); }
    }
}
