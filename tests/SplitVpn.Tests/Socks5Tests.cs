using System.Net;
using SplitVpn.Core;
using Xunit;

namespace SplitVpn.Tests;

public class Socks5Tests
{
    [Fact]
    public async Task ConnectsThroughMicrosocksAndRelaysBothWays()
    {
        var (server, proxyPort) = await Loopback.MicrosocksAsync();
        var echo = Loopback.Echo();
        try
        {
            var (upstream, bound) = await Socks5.RequestAsync(proxyPort, 1, "127.0.0.1", echo.Port(), CancellationToken.None);
            Assert.Equal(System.Net.Sockets.AddressFamily.InterNetwork, bound.Address.AddressFamily);
            var (app, local) = await Loopback.PairAsync();
            int up = 0, down = 0;
            var relay = Socks5.CopyDuplexAsync(local, upstream, n => up += n, n => down += n, CancellationToken.None);
            var stream = app.GetStream();
            await stream.WriteAsync("ping"u8.ToArray());
            var reply = new byte[4];
            await stream.ReadExactlyAsync(reply);
            Assert.Equal("ping"u8.ToArray(), reply);
            // The app's half-close reaches the echo server, which closes, and both copies end.
            app.Client.Shutdown(System.Net.Sockets.SocketShutdown.Send);
            await relay.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(0, await stream.ReadAsync(new byte[1]));
            Assert.Equal((4, 4), (up, down));
        }
        finally { server.Kill(); echo.Stop(); }
    }

    [Fact]
    public async Task ARefusedTargetIsReportedAsARejectedRequest()
    {
        var (server, proxyPort) = await Loopback.MicrosocksAsync();
        try { await Assert.ThrowsAsync<IOException>(() => Socks5.RequestAsync(proxyPort, 1, "127.0.0.1", Loopback.FreePort(), CancellationToken.None)); }
        finally { server.Kill(); }
    }

    [Fact]
    public void AddressesAreEncodedByType()
    {
        Assert.Equal(new byte[] { 1, 127, 0, 0, 1, 0x04, 0x38 }, Socks5.Address("127.0.0.1", 1080));
        Assert.Equal(4, Socks5.Address("::1", 80)[0]);
        Assert.Equal([3, 11, .. "example.com"u8.ToArray(), 0, 80], Socks5.Address("example.com", 80));
        Assert.Throws<ArgumentOutOfRangeException>(() => Socks5.Address("example.com", 70000));
    }

    [Fact]
    public void UdpDatagramsRoundTripAndBadHeadersAreRejected()
    {
        var destination = new IPEndPoint(IPAddress.IPv6Loopback, 5353);
        var datagram = Socks5.UdpDatagram(destination, "dns"u8);
        var (source, payload) = Socks5.ParseUdp(datagram);
        Assert.Equal((destination, "dns"), (source, System.Text.Encoding.ASCII.GetString(payload)));
        datagram[2] = 1;
        Assert.Throws<InvalidDataException>(() => Socks5.ParseUdp(datagram));
        Assert.Throws<InvalidDataException>(() => Socks5.ParseUdp(Socks5.UdpDatagram(new IPEndPoint(IPAddress.Loopback, 1), []).AsSpan(0, 9)));
        Assert.Throws<InvalidDataException>(() => Socks5.ParseUdp([0, 0, 0, 3, 1, (byte)'a', 0, 53]));
    }
}
