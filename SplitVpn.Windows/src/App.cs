/*
 * Command-line entry point: parses a share link, starts the matching engine with a config built
 * from default settings, and gives the engine's process id to the split's Exclude. It then
 * configures a WinDivert split for the listed app paths and keeps it online until Ctrl+C. Teardown
 * of split, engine and firewall runs on success and failure alike, and the traffic totals are
 * printed last.
 */
using System.Globalization;
using SplitVpn.Core;

namespace SplitVpn.Windows;

public static class App
{
    /// <summary>The language of the app's texts, from the user's UI culture.</summary>
    public static string Language { get; set; } = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

    /// <summary>Connects a share link for the given apps until Ctrl+C.</summary>
    public static async Task<int> Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("usage: SplitVpn.Windows <share-link> <app path>...");
            return 2;
        }
        // Every argument after the link becomes an enabled rule that includes children. All other
        // settings keep their defaults, so the readiness probe and the printed address use
        // SocksPort 12001.
        var settings = new ClientSettings { Apps = [.. args[1..].Select(path => new AppRule(path, Enabled: true, IncludeChildren: true))] };
        var store = new SecureStore(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SplitVPN"));
        var engine = new EngineProcess();
        EmergencyFirewall? firewall = null;
        WinDivertSplit? split = null;
        var stopped = new TaskCompletionSource();
        // Setting Cancel keeps the process alive so the finally block can tear down. TrySetResult
        // makes a second Ctrl+C a no-op.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
        var code = 0;
        try
        {
            var node = ShareLinks.Parse(args[0]);
            await engine.StartAsync(node.Engine, ConfigurationBuilder.Core(node, settings), store, settings.SocksPort, Console.WriteLine, CancellationToken.None);
            Console.WriteLine($"{node.Engine} is listening on 127.0.0.1:{settings.SocksPort}.");
            var processes = new ProcessCatalog();
            firewall = new EmergencyFirewall();
            split = new WinDivertSplit(settings, processes, firewall);
            split.Exclude(engine.ProcessId);
            split.Configure(RoutingPolicy.Backend(settings, node), null);
            split.Online = true;
            Console.WriteLine("Connected; Ctrl+C disconnects.");
            await stopped.Task;
        }
        catch (Exception error)
        {
            Console.Error.WriteLine($"{error.GetType().Name}: {error.Message}");
            code = 1;
        }
        finally
        {
            // The steps are handed over in the order split, engine, firewall. The null checks
            // cover a failure that happened before split or firewall was created.
            await CleanupSteps.RunAsync(
                () => split?.DisposeAsync().AsTask() ?? Task.CompletedTask,
                () => engine.DisposeAsync().AsTask(),
                () => { firewall?.Clear(true); return Task.CompletedTask; });
        }
        // Totals are read from the split after it has been disposed, and only when it was created.
        if (split != null)
        {
            var (up, down) = split.Stats.Totals();
            Console.WriteLine($"Sent {up} bytes, received {down} bytes.");
        }
        return code;
    }
}
