/*
 * Supplies loopback peers for the tests. FreePort picks a port that nobody is listening on,
 * MicrosocksAsync starts an external SOCKS server and waits until it accepts connections, and
 * Serve runs one handler per accepted connection for the echo and HTTP servers. Port reads a
 * listener's bound port, and PairAsync returns both ends of one connection.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace SplitVpn.Tests;

/// <summary>Loopback peers for the tests: free ports, a microsocks server and an echo server.</summary>
static class Loopback
{
    public static int FreePort()
    {
        // Binding to port 0 lets the OS pick a port; it is released right away, so it usually
        // refuses connections until something else claims it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>microsocks on 127.0.0.1, killed when the handle is disposed.</summary>
    public static async Task<(Process Server, int Port)> MicrosocksAsync()
    {
        var port = FreePort();
        var server = Process.Start(new ProcessStartInfo("microsocks", $"-i 127.0.0.1 -p {port}") { RedirectStandardOutput = true })!;
        // Up to 100 connect attempts with a 50 ms pause between failures, about five seconds,
        // before the process is killed and the wait gives up.
        for (var attempt = 0; attempt < 100; attempt++)
        {
            try { using var probe = new TcpClient(); await probe.ConnectAsync(IPAddress.Loopback, port); return (server, port); }
            catch (SocketException) { await Task.Delay(50); }
        }
        server.Kill();
        throw new TimeoutException("microsocks did not listen");
    }

    /// <summary>Echoes each connection's bytes back until the peer half-closes, then closes.</summary>
    public static TcpListener Echo() => Serve(async client => await client.GetStream().CopyToAsync(client.GetStream()));

    /// <summary>Answers every request on a connection with an empty 200 OK.</summary>
    public static TcpListener Http() => Serve(async client =>
    {
        using var reader = new StreamReader(client.GetStream());
        // A blank line ends a request's headers, so each request gets one response; the loop ends
        // when the peer closes.
        while (await reader.ReadLineAsync() is { } line)
            if (line.Length == 0) await client.GetStream().WriteAsync("HTTP/1.1 200 OK\r\nContent-Length: 0\r\n\r\n"u8.ToArray());
    });

    static TcpListener Serve(Func<TcpClient, Task> connection)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Each client is handled on its own task and disposed afterwards. Stopping the listener
        // makes the accept throw, which ends the loop quietly.
        _ = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(async () => { using (client) await connection(client); });
                }
            }
            catch (Exception) { }
        });
        return listener;
    }

    public static int Port(this TcpListener listener) => ((IPEndPoint)listener.LocalEndpoint).Port;

    /// <summary>Both ends of one loopback TCP connection.</summary>
    public static async Task<(TcpClient Outer, TcpClient Inner)> PairAsync()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var outer = new TcpClient();
        await outer.ConnectAsync(IPAddress.Loopback, listener.Port());
        var inner = await listener.AcceptTcpClientAsync();
        // Stopping the listener only stops new accepts; the accepted connection stays open.
        listener.Stop();
        return (outer, inner);
    }
}
