/*
 * Measures a node's latency in three ways, in order: an HTTP request through a locally started
 * engine over SOCKS, a TCP connect, and an ICMP ping. RunBatchAsync measures a whole batch of
 * nodes at once on a pool thread and passes each result to a callback as soon as that node
 * finishes. MeasureAsync gives all three measurements one shared deadline. A timeout turns a
 * measurement into null, while cancellation by the caller is passed on. Every time is in
 * milliseconds and is never below 1.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using SplitVpn.Core;

namespace SplitVpn.Windows;

public static class LatencyProbe
{
    public static Task RunBatchAsync(IReadOnlyList<NodeProfile> nodes, SecureStore store, string url,
        ProbeOptions options, Func<NodeProfile, ProbeResult, Task> completed, CancellationToken ct,
        Action<Exception>? failed = null)
    {
        options.Validate();
        // The batch size is checked before any node is measured, so an oversized list starts no
        // engines.
        if (nodes.Count > options.BatchSize) throw new ArgumentException(Text.Get(App.Language, "latencyBatchSize"));
        return Task.Run(async Task () =>
        {
            async Task Measure(NodeProfile node)
            {
                var result = await MeasureAsync(node, store, url, options, ct, failed).ConfigureAwait(false);
                await completed(node, result).ConfigureAwait(false);
            }
            // Nodes are measured concurrently, so calls to completed for different nodes may
            // overlap.
            await Task.WhenAll(nodes.Select(Measure)).ConfigureAwait(false);
        }, ct);
    }

    public static async Task<ProbeResult> MeasureAsync(NodeProfile node, SecureStore store, string url, ProbeOptions options,
        CancellationToken ct, Action<Exception>? failed = null)
    {
        options.Validate();
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The three measurements run one after another under this single deadline, so a slow proxy
        // test leaves less time for TCP and ICMP.
        deadline.CancelAfter(TimeSpan.FromSeconds(options.TimeoutSeconds));
        async Task<int?> Measure(Func<Task<int?>> measure)
        {
            // A cancellation caused by the deadline or an attempt timeout becomes null, but one
            // caused by ct is rethrown. Other exceptions propagate.
            try { return await measure().ConfigureAwait(false); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return null; }
        }
        return new ProbeResult(options,
            await Measure(() => MeasureProxyAsync(node, store, url, options.Method == ProbeMethod.Https ? 3 : 1, deadline.Token)).ConfigureAwait(false),
            await Measure(() => MeasureTcpAsync(node.Host, node.Port, deadline.Token)).ConfigureAwait(false),
            await Measure(() => MeasureIcmpAsync(node.Host, deadline.Token)).ConfigureAwait(false));
    }

    private static async Task<int?> MeasureProxyAsync(NodeProfile node, SecureStore store, string url, int sampleCount, CancellationToken ct)
    {
        var ports = new List<TcpListener>();
        // Binding loopback port 0 lets the OS pick a free port. Holding each listener open keeps
        // the three picked ports distinct until the configuration is built.
        static int Reserve(List<TcpListener> ports)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            ports.Add(listener);
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }
        ClientSettings settings;
        EngineProcess? engine = null;
        Exception? failure = null;
        var values = new List<int>();
        try
        {
            settings = new ClientSettings { SocksPort = Reserve(ports), HttpPort = Reserve(ports), RedirectPort = Reserve(ports) };
            var configuration = ConfigurationBuilder.Core(node, settings);
            // The listeners are released before the engine starts so that the engine can bind
            // these ports.
            foreach (var listener in ports) listener.Stop();
            engine = new EngineProcess();
            await engine.StartAsync(node.Engine, configuration, store, settings.SocksPort, _ => { }, ct).ConfigureAwait(false);
            for (var attempt = 0; attempt < sampleCount; attempt++)
            {
                using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                attemptCts.CancelAfter(TimeSpan.FromSeconds(4));
                using var handler = new HttpClientHandler { Proxy = new WebProxy($"socks5://127.0.0.1:{settings.SocksPort}"), UseProxy = true, AllowAutoRedirect = false };
                // The timeout is infinite, so only the 4-second attempt token and the deadline
                // limit a request.
                using var http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
                var timer = Stopwatch.StartNew();
                try
                {
                    // Timing stops at the response headers, and the body is never read.
                    using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, attemptCts.Token).ConfigureAwait(false);
                    // Only success statuses count, and redirects are not followed. For example,
                    // 12.3 ms is recorded as 13.
                    if (response.IsSuccessStatusCode) values.Add(Math.Max(1, (int)Math.Ceiling(timer.Elapsed.TotalMilliseconds)));
                }
                catch (Exception error) when ((error is HttpRequestException or OperationCanceledException) && !ct.IsCancellationRequested) { }
                // If the first attempt gives no sample, later attempts are skipped, since the node
                // is treated as unreachable.
                if (values.Count == 0) break;
            }
        }
        catch (Exception error) { failure = error; }
        finally
        {
            if (engine != null) await engine.DisposeAsync().ConfigureAwait(false);
            foreach (var listener in ports) listener.Stop();
        }
        // The failure is rethrown only after the finally block has awaited engine disposal, and
        // its original stack trace is kept.
        if (failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        return Median(values);
    }

    private static async Task<int?> MeasureTcpAsync(string host, int port, CancellationToken ct)
    {
        var times = new List<int>();
        // Up to three connects are tried, stopping after two successes. For example, 10 and 13
        // average to 11.5, which rounds to 12.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            attemptCts.CancelAfter(TimeSpan.FromMilliseconds(1500));
            using var client = new TcpClient();
            var timer = Stopwatch.StartNew();
            try
            {
                await client.ConnectAsync(host, port, attemptCts.Token).ConfigureAwait(false);
                times.Add(Math.Max(1, (int)Math.Ceiling(timer.Elapsed.TotalMilliseconds)));
                if (times.Count == 2) break;
            }
            catch (Exception error) when ((error is SocketException or OperationCanceledException) && !ct.IsCancellationRequested) { }
        }
        return times.Count == 0 ? null : (int)Math.Round(times.Average(), MidpointRounding.AwayFromZero);
    }

    private static async Task<int?> MeasureIcmpAsync(string host, CancellationToken ct)
    {
        // A blank host yields null without sending a ping.
        if (string.IsNullOrWhiteSpace(host)) return null;
        using var ping = new Ping();
        try
        {
            // Cancellation through ct is not caught here, so MeasureAsync's wrapper decides what
            // it means.
            var reply = await ping.SendPingAsync(host, TimeSpan.FromMilliseconds(1500), new byte[16], cancellationToken: ct).ConfigureAwait(false);
            return reply.Status != IPStatus.Success ? null : Math.Max(1, (int)reply.RoundtripTime);
        }
        catch (Exception error) when (error is PingException or SocketException or System.ComponentModel.Win32Exception) { return null; }
    }

    private static int? Median(List<int> values)
    {
        if (values.Count == 0) return null;
        // The list is sorted in place. For example, [30,10,20,40] becomes [10,20,30,40], and its
        // median is (20+30)/2 = 25. For [10,21], 15.5 rounds to 16.
        values.Sort();
        var middle = values.Count / 2;
        return values.Count % 2 == 1 ? values[middle] : (int)Math.Round((values[middle - 1] + values[middle]) / 2.0, MidpointRounding.AwayFromZero);
    }
}
