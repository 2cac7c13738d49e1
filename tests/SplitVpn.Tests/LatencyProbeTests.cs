/*
 * Runs LatencyProbe against loopback servers, with engine configs written through a SecureStore in
 * a fresh temporary folder. One test checks that all three times come back for a reachable node.
 * Another checks that a batch reports every node, with no TCP time when the port is closed, and
 * that oversized batches and bad options are refused.
 */
using System.Collections.Concurrent;
using SplitVpn.Core;
using SplitVpn.Windows;
using Xunit;

namespace SplitVpn.Tests;

public class LatencyProbeTests
{
    readonly SecureStore store = new(Directory.CreateTempSubdirectory().FullName);

    static NodeProfile Node(int port, string name) => ShareLinks.Parse($"vless://b831381d-6324-4d53-ad4f-8cda48b30811@127.0.0.1:{port}#{name}");

    [Fact]
    public async Task MeasuresProxyTcpAndIcmpTimesThroughTheEngine()
    {
        var server = Loopback.Echo();
        var web = Loopback.Http();
        try
        {
            var result = await LatencyProbe.MeasureAsync(Node(server.Port(), "n"), store, $"http://127.0.0.1:{web.Port()}/", new ProbeOptions(), CancellationToken.None);
            Assert.NotNull(result.ProxyMs);
            Assert.NotNull(result.TcpMs);
            Assert.NotNull(result.IcmpMs);
        }
        finally { server.Stop(); web.Stop(); }
    }

    [Fact]
    public async Task ABatchReportsEveryNodeAndAnOversizedOneIsRefused()
    {
        var web = Loopback.Http();
        var closed = Loopback.FreePort();
        // Both nodes point at a port with no listener, so the TCP measurement gets no answer and
        // TcpMs stays null.
        var nodes = new[] { Node(closed, "a"), Node(closed, "b") };
        var options = new ProbeOptions { Method = ProbeMethod.Tcp, TimeoutSeconds = 10, BatchSize = 2 };
        var reported = new ConcurrentDictionary<string, ProbeResult>();
        try
        {
            await LatencyProbe.RunBatchAsync(nodes, store, $"http://127.0.0.1:{web.Port()}/", options,
                (node, result) => { reported[node.Name] = result; return Task.CompletedTask; }, CancellationToken.None);
            Assert.Equal(["a", "b"], reported.Keys.Order());
            Assert.All(reported.Values, result => Assert.Null(result.TcpMs));
            // Three nodes against a BatchSize of 2 throws an ArgumentException carrying the
            // localized "latencyBatchSize" text.
            var error = await Assert.ThrowsAsync<ArgumentException>(() => LatencyProbe.RunBatchAsync([.. nodes, Node(closed, "c")], store, "http://127.0.0.1/", options, (_, _) => Task.CompletedTask, CancellationToken.None));
            Assert.Equal(Text.Get(App.Language, "latencyBatchSize"), error.Message);
            // A timeout of 0 fails ProbeOptions.Validate, which throws
            // ArgumentOutOfRangeException.
            await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => LatencyProbe.RunBatchAsync(nodes, store, "http://127.0.0.1/", new ProbeOptions { TimeoutSeconds = 0 }, (_, _) => Task.CompletedTask, CancellationToken.None));
        }
        finally { web.Stop(); }
    }
}
