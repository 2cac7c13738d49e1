/*
 * Checks LocalVless against a hand-written relay listener. ReadRequestAsync parses what the client
 * sends first: a PROXY protocol text line, then the VLESS request header. The TCP test relays data
 * both ways through CopyDuplexAsync with byte counters and checks half-close. The UDP test checks
 * that datagrams travel in length-prefixed frames after the same preambles.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SplitVpn.Core;
using SplitVpn.Windows;
using Xunit;

namespace SplitVpn.Tests;

public class LocalVlessTests
{
    static readonly FlowKey Tcp = new(6, IPAddress.Parse("192.0.2.10"), 50000, IPAddress.Parse("198.51.100.5"), 443);

    /// <summary>Reads the PROXY line and the VLESS request; returns the line, the command, port, address and id.</summary>
    static async Task<(string Proxy, byte Command, ushort Port, IPAddress Address, Guid Id)> ReadRequestAsync(NetworkStream stream)
    {
        var line = new StringBuilder();
        var one = new byte[1];
        // The PROXY line is read one byte at a time, so nothing after the CRLF is consumed early.
        while (!line.ToString().EndsWith("\r\n")) { await stream.ReadExactlyAsync(one); line.Append((char)one[0]); }
        var head = new byte[22];
        await stream.ReadExactlyAsync(head);
        // The header holds version 0, a 16-byte id, an addon length of 0, the command, a
        // big-endian port and an address type. Type 1 means 4 address bytes; any other type reads
        // 16.
        Assert.Equal((0, 0), (head[0], head[17]));
        var address = new byte[head[21] == 1 ? 4 : 16];
        await stream.ReadExactlyAsync(address);
        return (line.ToString(), head[18], BinaryPrimitives.ReadUInt16BigEndian(head.AsSpan(19)), new IPAddress(address), new Guid(head.AsSpan(1, 16), bigEndian: true));
    }

    [Fact]
    public async Task RelaysTcpBothWaysBehindThePreambles()
    {
        var relay = new TcpListener(IPAddress.Loopback, 0);
        relay.Start();
        var bridge = new AppBridge(relay.Port(), Guid.NewGuid());
        var server = Task.Run(async () =>
        {
            using var peer = await relay.AcceptTcpClientAsync();
            var stream = peer.GetStream();
            var request = await ReadRequestAsync(stream);
            var data = new byte[4];
            await stream.ReadExactlyAsync(data);
            // The reply starts with version 0 and a 2-byte addon block, so the client must skip
            // four bytes to deliver just "pong" to the app.
            await stream.WriteAsync((byte[])[0, 2, 9, 9, .. "pong"u8.ToArray()]);
            peer.Client.Shutdown(SocketShutdown.Send);
            // After the app half-closes, the relay expects end of stream, which shows that the
            // shutdown was passed on.
            Assert.Equal(0, await stream.ReadAsync(new byte[1]));
            return (request, Encoding.ASCII.GetString(data));
        });
        using var vless = await LocalVless.OpenAsync(bridge, Tcp, CancellationToken.None);
        var (app, local) = await Loopback.PairAsync();
        int up = 0, down = 0;
        // The callbacks count payload bytes in each direction; the preambles and response header
        // are not counted, so both totals come to 4.
        var copy = vless.CopyDuplexAsync(local, n => up += n, n => down += n, CancellationToken.None);
        var stream = app.GetStream();
        await stream.WriteAsync("ping"u8.ToArray());
        var reply = new byte[4];
        await stream.ReadExactlyAsync(reply);
        app.Client.Shutdown(SocketShutdown.Send);
        await copy.WaitAsync(TimeSpan.FromSeconds(10));
        var (request, received) = await server;
        Assert.Equal(("pong", "ping", 4, 4), (Encoding.ASCII.GetString(reply), received, up, down));
        // The PROXY line carries the flow's local address and port first, then the remote ones.
        Assert.Equal("PROXY TCP4 192.0.2.10 198.51.100.5 50000 443\r\n", request.Proxy);
        // Command 1 is TCP here, against 2 for the UDP flow below.
        Assert.Equal(((byte)1, (ushort)443, Tcp.Remote, bridge.Id), (request.Command, request.Port, request.Address, request.Id));
        relay.Stop();
    }

    [Fact]
    public async Task CarriesUdpDatagramsInLengthFrames()
    {
        var relay = new TcpListener(IPAddress.Loopback, 0);
        relay.Start();
        var flow = new FlowKey(17, IPAddress.Parse("2001:db8::10"), 40000, IPAddress.Parse("2001:db8::53"), 53);
        var server = Task.Run(async () =>
        {
            using var peer = await relay.AcceptTcpClientAsync();
            var stream = peer.GetStream();
            var request = await ReadRequestAsync(stream);
            var frame = new byte[3];
            await stream.ReadExactlyAsync(frame);
            // Two zero bytes form the response header with no addons, followed by one frame: a
            // 2-byte big-endian length of 2, then "ok".
            await stream.WriteAsync(new byte[] { 0, 0, 0, 2, (byte)'o', (byte)'k' });
            return (request, frame);
        });
        using var vless = await LocalVless.OpenAsync(new AppBridge(relay.Port(), Guid.NewGuid()), flow, CancellationToken.None);
        await vless.WriteDatagramAsync("q"u8.ToArray(), CancellationToken.None);
        Assert.Equal("ok"u8.ToArray(), await vless.ReadDatagramAsync(CancellationToken.None));
        var (request, frame) = await server;
        // The one-byte datagram "q" is framed as length 0x0001 followed by the byte.
        Assert.Equal(new byte[] { 0, 1, (byte)'q' }, frame);
        Assert.Equal(((byte)2, flow.Remote), (request.Command, request.Address));
        Assert.StartsWith("PROXY TCP6 2001:db8::10 2001:db8::53 40000 53", request.Proxy);
        relay.Stop();
    }
}
