using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SplitVpn.Core;

namespace SplitVpn.Windows;

/// <summary>
/// Client side of the engine's local relay: a PROXY protocol header naming the flow, then a VLESS
/// request for the flow's remote end with the bridge's id.
/// </summary>
public sealed class LocalVless : IDisposable
{
    private readonly TcpClient client;
    private readonly NetworkStream stream;
    private bool responseRead;

    private LocalVless(TcpClient client) { this.client = client; stream = client.GetStream(); }

    public static async Task<LocalVless> OpenAsync(AppBridge bridge, FlowKey flow, CancellationToken ct)
    {
        var client = new TcpClient(AddressFamily.InterNetwork) { NoDelay = true };
        try
        {
            await client.ConnectAsync(IPAddress.Loopback, bridge.Port, ct).ConfigureAwait(false);
            // PROXY protocol v1 names one family, so mixed ends are both written as IPv6.
            var (local, remote) = flow.Local.AddressFamily == flow.Remote.AddressFamily
                ? (flow.Local, flow.Remote) : (flow.Local.MapToIPv6(), flow.Remote.MapToIPv6());
            var family = local.AddressFamily == AddressFamily.InterNetwork ? "TCP4" : "TCP6";
            var header = Encoding.ASCII.GetBytes($"PROXY {family} {local} {remote} {flow.LocalPort} {flow.RemotePort}\r\n");
            // Version 0, the id, no addons, command 1 (TCP) or 2 (UDP), port, then address type 1
            // (IPv4) or 3 (IPv6) and the address.
            var address = flow.Remote.GetAddressBytes();
            var request = new byte[22 + address.Length];
            bridge.Id.TryWriteBytes(request.AsSpan(1, 16), bigEndian: true, out _);
            request[18] = flow.Protocol == 17 ? (byte)2 : (byte)1;
            BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(19), flow.RemotePort);
            request[21] = address.Length == 4 ? (byte)1 : (byte)3;
            address.CopyTo(request, 22);
            await client.GetStream().WriteAsync(header.Concat(request).ToArray(), ct).ConfigureAwait(false);
            return new LocalVless(client);
        }
        catch { client.Dispose(); throw; }
    }

    /// <summary>The response header (version, addons length, addons) comes before the first bytes.</summary>
    private async ValueTask ReadResponseAsync(CancellationToken ct)
    {
        if (responseRead) return;
        var head = new byte[2];
        await stream.ReadExactlyAsync(head, ct).ConfigureAwait(false);
        if (head[0] != 0) throw new InvalidDataException("Unexpected VLESS response version.");
        if (head[1] > 0) await stream.ReadExactlyAsync(new byte[head[1]], ct).ConfigureAwait(false);
        responseRead = true;
    }

    public async Task CopyDuplexAsync(TcpClient local, Action<int> upload, Action<int> download, CancellationToken ct)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        async Task Copy(Stream source, Socket destination, Func<ValueTask> before, Action<int> count)
        {
            var buffer = new byte[32768];
            try
            {
                await before().ConfigureAwait(false);
                int n;
                while ((n = await source.ReadAsync(buffer, linked.Token).ConfigureAwait(false)) > 0)
                {
                    await destination.SendAsync(buffer.AsMemory(0, n), linked.Token).ConfigureAwait(false);
                    count(n);
                }
                // End of stream is forwarded as a half-close so the other direction keeps flowing.
                try { destination.Shutdown(SocketShutdown.Send); } catch (SocketException) { }
            }
            catch { linked.Cancel(); throw; }
        }
        await Task.WhenAll(
            Copy(local.GetStream(), client.Client, () => ValueTask.CompletedTask, upload),
            Copy(stream, local.Client, () => ReadResponseAsync(linked.Token), download)).ConfigureAwait(false);
    }

    /// <summary>A datagram travels with its length in two big-endian bytes before it.</summary>
    public async Task WriteDatagramAsync(byte[] payload, CancellationToken ct)
    {
        var frame = new byte[2 + payload.Length];
        BinaryPrimitives.WriteUInt16BigEndian(frame, (ushort)payload.Length);
        payload.CopyTo(frame, 2);
        await stream.WriteAsync(frame, ct).ConfigureAwait(false);
    }

    public async Task<byte[]> ReadDatagramAsync(CancellationToken ct)
    {
        await ReadResponseAsync(ct).ConfigureAwait(false);
        var length = new byte[2];
        await stream.ReadExactlyAsync(length, ct).ConfigureAwait(false);
        var payload = new byte[BinaryPrimitives.ReadUInt16BigEndian(length)];
        await stream.ReadExactlyAsync(payload, ct).ConfigureAwait(false);
        return payload;
    }

    public void Dispose() => client.Dispose();
}
