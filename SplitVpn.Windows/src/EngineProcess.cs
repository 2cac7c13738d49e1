/*
 * Writes the engine config through the SecureStore under a fresh name and starts the engine binary
 * with run -c on that file. Its output lines go to a log callback, and StartAsync polls the SOCKS
 * port until it accepts. DisposeAsync kills the process tree, waits for it, then deletes the
 * config file. Before StartAsync it has nothing to clean.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using SplitVpn.Core;

namespace SplitVpn.Windows;

/// <summary>A running Xray or sing-box engine with its config kept in a SecureStore.</summary>
public sealed class EngineProcess : IAsyncDisposable
{
    private Process? process;
    private SecureStore? store;
    private string? configPath;

    public int ProcessId => process?.Id ?? 0;

    /// <summary>The engine executable that ships beside the program.</summary>
    public static string Binary(EngineKind kind) => Path.Combine(AppContext.BaseDirectory,
        (kind == EngineKind.Xray ? "xray" : "sing-box") + (OperatingSystem.IsWindows() ? ".exe" : ""));

    /// <summary>Completes once the engine accepts connections on socksPort.</summary>
    public async Task StartAsync(EngineKind kind, JsonObject config, SecureStore store, int socksPort, Action<string> log, CancellationToken ct)
    {
        this.store = store;
        // A new Guid per start gives each config its own file name. The returned path is what
        // DisposeAsync later deletes.
        configPath = store.Write($"{kind}-{Guid.NewGuid():N}.json", config.ToJsonString());
        var start = new ProcessStartInfo(Binary(kind))
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = AppContext.BaseDirectory
        };
        foreach (var argument in new[] { "run", "-c", configPath }) start.ArgumentList.Add(argument);
        process = new Process { StartInfo = start };
        // A null Data marks the end of the stream, so only real lines reach the log.
        process.OutputDataReceived += (_, line) => { if (line.Data != null) log(line.Data); };
        process.ErrorDataReceived += (_, line) => { if (line.Data != null) log(line.Data); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        while (true)
        {
            // An engine that dies early ends the wait with its exit code instead of leaving the
            // loop polling forever.
            if (process.HasExited) throw new IOException($"{kind} exited with code {process.ExitCode} before it listened.");
            using var probe = new TcpClient();
            try
            {
                // A successful connect is the readiness signal, and the probe is closed at once. A
                // refused connect retries every 100 ms until the token is cancelled.
                await probe.ConnectAsync(IPAddress.Loopback, socksPort, ct).ConfigureAwait(false);
                return;
            }
            catch (SocketException) { await Task.Delay(100, ct).ConfigureAwait(false); }
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (process != null)
        {
            if (!process.HasExited)
            {
                // true also kills the engine's child processes.
                process.Kill(true);
                await process.WaitForExitAsync().ConfigureAwait(false);
            }
            process.Dispose();
            process = null;
        }
        // store is set in the same StartAsync call that sets configPath, so it is non-null
        // whenever configPath is.
        if (configPath != null) store!.Delete(configPath);
        configPath = null;
    }
}
