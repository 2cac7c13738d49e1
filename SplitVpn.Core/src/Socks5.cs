/*
 * Builds and parses SOCKS5 wire messages and runs a client handshake against a proxy listening on
 * IPv4 loopback. Address encodes a host and port in one address form, which both the TCP request
 * and the UDP datagram header reuse. RequestAsync connects, offers no authentication, sends one
 * command and returns the open client with the endpoint the proxy reports; the caller then owns
 * that client. CopyDuplexAsync pumps bytes both ways between two connected clients.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace SplitVpn.Core;

public static class Socks5
{
    public static byte[] Address(string host, int port)
    {
        if (port is < 0 or > 65535) throw new ArgumentOutOfRangeException(nameof(port));
        byte atyp; byte[] body;
        // IP literals become type 1 (4 bytes) or type 4 (16 bytes); any other host is IDN-mapped
        // to ASCII and sent as type 3 with a length prefix.
        if (IPAddress.TryParse(host, out var ip)) { body = ip.GetAddressBytes(); atyp = body.Length == 4 ? (byte)1 : (byte)4; }
        else
        {
            byte[] hostBytes = System.Text.Encoding.ASCII.GetBytes(new IdnMapping().GetAscii(host));
            // The name's length must fit in the one-byte prefix.
            if (hostBytes.Length is < 1 or > 255) throw new InvalidDataException();
            body = [(byte)hostBytes.Length, .. hostBytes];
            atyp = 3;
        }
        var destination = new byte[body.Length + 3];
        destination[0] = atyp; body.CopyTo(destination, 1);
        BinaryPrimitives.WriteUInt16BigEndian(destination.AsSpan(destination.Length - 2), (ushort)port);
        return destination;
    }

    public static async Task<(TcpClient client, IPEndPoint bound)> RequestAsync(int proxyPort, byte command, string host, int port, CancellationToken ct)
    {
        var client = new TcpClient(AddressFamily.InterNetwork) { NoDelay = true };
        // On any failure the client is disposed before rethrowing, so only a successful handshake
        // hands it to the caller.
        try
        {
            await client.ConnectAsync(IPAddress.Loopback, proxyPort, ct).ConfigureAwait(false);
            var stream = client.GetStream();
            // Version 5, one method offered, method 0 (no authentication); the reply must choose
            // method 0.
            await stream.WriteAsync(new byte[] { 5, 1, 0 }, ct).ConfigureAwait(false);
            var greeting = new byte[2]; await stream.ReadExactlyAsync(greeting, ct).ConfigureAwait(false);
            if (greeting[0] != 5 || greeting[1] != 0) throw new IOException("SOCKS method rejected.");
            await stream.WriteAsync(new byte[] { 5, command, 0 }.Concat(Socks5.Address(host, port)).ToArray(), ct).ConfigureAwait(false);
            var response = new byte[4]; await stream.ReadExactlyAsync(response, ct).ConfigureAwait(false);
            // The reply is version, status 0 for success, reserved 0, then an address type that
            // decides how many address bytes follow.
            if (response[0] != 5 || response[1] != 0 || response[2] != 0) throw new IOException("SOCKS request rejected.");
            int addressLength = response[3] switch { 1 => 4, 4 => 16, 3 => await ReadByteAsync(stream, ct).ConfigureAwait(false), _ => throw new IOException("Unsupported SOCKS address.") };
            var address = new byte[addressLength]; await stream.ReadExactlyAsync(address, ct).ConfigureAwait(false);
            var portBytes = new byte[2]; await stream.ReadExactlyAsync(portBytes, ct).ConfigureAwait(false);
            // A bound address sent as a domain name is resolved, and the first result is used.
            IPAddress boundAddress = response[3] == 3
                ? (await Dns.GetHostAddressesAsync(System.Text.Encoding.ASCII.GetString(address), ct).ConfigureAwait(false)).First()
                : new IPAddress(address);
            return (client, new IPEndPoint(boundAddress, BinaryPrimitives.ReadUInt16BigEndian(portBytes)));
        }
        catch { client.Dispose(); throw; }
    }

    public static byte[] UdpDatagram(IPEndPoint destination, ReadOnlySpan<byte> payload)
    {
        // Two reserved zero bytes and fragment number 0 precede the address; the address is given
        // as an IP string, so it encodes as type 1 or 4.
        var list = new List<byte> { 0, 0, 0 };
        list.AddRange(Address(destination.Address.ToString(), destination.Port));
        foreach (var b in payload) list.Add(b);
        return list.ToArray();
    }

    public static (IPEndPoint source, byte[] payload) ParseUdp(ReadOnlySpan<byte> bytes)
    {
        // Only unfragmented datagrams with an IPv4 or IPv6 source are accepted.
        if (bytes.Length < 4 || bytes[0] != 0 || bytes[1] != 0 || bytes[2] != 0) throw new InvalidDataException();
        int length = bytes[3] switch { 1 => 4, 4 => 16, _ => throw new InvalidDataException() };
        // Four header bytes, the address and two port bytes must all be present; an IPv4 datagram
        // needs at least 10 bytes, and the remaining bytes are the payload.
        if (bytes.Length < 6 + length) throw new InvalidDataException();
        var endpoint = new IPEndPoint(new IPAddress(bytes.Slice(4, length)), BinaryPrimitives.ReadUInt16BigEndian(bytes.Slice(4 + length, 2)));
        return (endpoint, bytes[(6 + length)..].ToArray());
    }

    private static async Task<byte> ReadByteAsync(Stream stream, CancellationToken ct)
    {
        var value = new byte[1]; await stream.ReadExactlyAsync(value, ct).ConfigureAwait(false); return value[0];
    }

    public static async Task CopyDuplexAsync(TcpClient local, TcpClient remote, Action<int> upload, Action<int> download, CancellationToken ct)
    {
        // Sharing one linked token lets a failure in one direction cancel the other.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        async Task Copy(TcpClient source, TcpClient destination, Action<int> count)
        {
            var buffer = new byte[32768];
            try
            {
                while (true)
                {
                    int n = await source.GetStream().ReadAsync(buffer, linked.Token).ConfigureAwait(false);
                    // A zero-byte read means the peer finished sending; the destination's send
                    // side is then shut down while the reverse direction keeps running.
                    if (n <= 0) break;
                    await destination.GetStream().WriteAsync(buffer.AsMemory(0, n), linked.Token).ConfigureAwait(false);
                    // The counter receives each chunk's size only after it has been written.
                    count(n);
                }
                try { destination.Client.Shutdown(SocketShutdown.Send); } catch (SocketException) { }
            }
            catch { linked.Cancel(); throw; }
        }
        // Finishes when both directions end; an exception from either direction is rethrown.
        await Task.WhenAll(Copy(local, remote, upload), Copy(remote, local, download)).ConfigureAwait(false);
    }
}
