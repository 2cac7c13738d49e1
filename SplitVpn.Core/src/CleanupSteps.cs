/*
 * Runs each cleanup step in order, catching its exception so later steps still run, then throws
 * one AggregateException for all failures.
 */
namespace SplitVpn.Core;

public static class CleanupSteps
{
    public static async Task RunAsync(params Func<Task>[] steps)
    {
        var failures = new List<Exception>();
        foreach (var step in steps)
        {
            try { await step().ConfigureAwait(false); }
            catch (Exception ex) { failures.Add(ex); }
        }
        if (failures.Count > 0) throw new AggregateException("VPN stop cleanup failed", failures);
    }
}
