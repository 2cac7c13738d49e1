/*
 * Intercepts outbound, non-loopback TCP and UDP packets through a WinDivert handle, works out
 * which process owns each one, and then reinjects it unchanged, drops it, or diverts it into a
 * local proxy. For a diverted TCP SYN it creates a Mapping with a spare "shadow" port and rewrites
 * the packet so it arrives inbound at the local redirect listener. Accept matches that connection
 * back to its Mapping, and Relay pipes it to the app bridge or the SOCKS5 port; Run rewrites the
 * listener's replies back to the original endpoints. Each diverted UDP flow gets a UdpFlow that
 * queues payloads, forwards them, and injects synthesized reply packets. The Online flag gates
 * forwarding, Sweep expires idle state, and DisposeAsync cancels the shared token and waits for
 * every task.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using SplitVpn.Core;

namespace SplitVpn.Windows;

public sealed class WinDivertSplit : IAsyncDisposable
{
    readonly ClientSettings settings;
    readonly ProcessCatalog processes;
    readonly EmergencyFirewall firewall;
    readonly EndpointOwners owners;
    readonly DivertHandle network;
    readonly TcpListener v4;
    readonly TcpListener v6;
    readonly CancellationTokenSource stop = new();
    /// <summary>
    /// TCP mappings keyed by the application's original flow. The same Mapping objects also sit in
    /// shadows, and both dictionaries are kept in step by the code that adds and removes them.
    /// </summary>
    readonly ConcurrentDictionary<FlowKey, Mapping> tcp = new();
    /// <summary>
    /// The same Mapping objects keyed by the shadow port that becomes the source port of the
    /// rewritten SYN. This lets both the listener's replies and the accepted sockets find their
    /// flow.
    /// </summary>
    readonly ConcurrentDictionary<ushort, Mapping> shadows = new();
    readonly ConcurrentDictionary<FlowKey, UdpFlow> udp = new();
    /// <summary>
    /// Relay and UDP tasks, held so that DisposeAsync can await them. Track removes each entry when
    /// its task finishes.
    /// </summary>
    readonly ConcurrentDictionary<int, Task> workers = new();
    /// <summary>
    /// Last shadow port handed out. Because AllocatePort increments before use, the first port
    /// returned is 10001.
    /// </summary>
    int shadowCounter = 10000;
    int taskId;
    readonly Task reader;
    readonly Task accepter4;
    readonly Task accepter6;
    readonly Task sweeper;
    volatile bool online;
    public bool Online { get => online; set => online = value; }
    volatile SplitBackend backend;
    AppBridge? appBridge;
    volatile bool tunIpv6;
    /// <summary>
    /// Maps a pid to its process creation time. This stops a later process that reuses the pid from
    /// inheriting the exclusion.
    /// </summary>
    readonly ConcurrentDictionary<uint, long> excluded = new();
    /// <summary>
    /// Never changed in place. SetTunPaths swaps in a whole new set, so the reader thread always
    /// sees a complete set.
    /// </summary>
    HashSet<string> tunPaths = new(StringComparer.OrdinalIgnoreCase);

    readonly IPAddress tunnelDns;

    HashSet<IPAddress> localDns = new();
    /// <summary>
    /// Collects DNS servers from interfaces that are up and keeps those TunnelDnsRouting treats as
    /// local resolvers. Rebuilding each address from its bytes leaves any IPv6 scope id at zero, so
    /// later equality checks compare addresses alone.
    /// </summary>
    public void RefreshSystemDns() => Volatile.Write(ref localDns, NetworkInterface.GetAllNetworkInterfaces()
        .Where(x => x.OperationalStatus == OperationalStatus.Up)
        .SelectMany(x => x.GetIPProperties().DnsAddresses)
        .Where(TunnelDnsRouting.IsLocalResolver)
        .Select(x => new IPAddress(x.GetAddressBytes())).ToHashSet());

    /// <summary>
    /// The result is used as the proxied destination by Relay and UdpFlow, using the current local
    /// resolver set and the tunnel DNS address.
    /// </summary>
    FlowKey Remap(FlowKey f) => TunnelDnsRouting.Destination(f, Volatile.Read(in localDns), tunnelDns);

    public Exception? Failure { get; private set; }
    public Exception? HealthFailure => Failure ?? owners.Failure;

    public TrafficStats Stats { get; } = new();

    /// <summary>
    /// The listeners are bound before the WinDivert handle opens, so nothing is rewritten toward
    /// the redirect port before something is listening there. If any step throws, everything opened
    /// so far is released and the firewall rules are cleared before the exception is rethrown.
    /// </summary>
    public WinDivertSplit(ClientSettings settings, ProcessCatalog processes, EmergencyFirewall firewall)
    {
        SessionSafety.BeforeNetworkChange();
        this.settings = settings.Clone();
        backend = settings.Backend;
        this.processes = processes;
        this.firewall = firewall;
        tunnelDns = IPAddress.Parse(settings.TunnelDnsAddress);
        RefreshSystemDns();
        // The client's own process is excluded, so its outbound proxy connections are reinjected
        // directly rather than diverted again.
        Exclude(Environment.ProcessId);
        owners = new();
        v4 = new TcpListener(IPAddress.Any, settings.RedirectPort);
        // With DualMode off, the IPv6 listener takes only IPv6, which lets the IPv4 listener bind
        // the same port.
        v6 = new TcpListener(IPAddress.IPv6Any, settings.RedirectPort) { Server = { DualMode = false } };
        DivertHandle? opened = null;
        try
        {
            v4.ExclusiveAddressUse = true;
            v6.ExclusiveAddressUse = true;
            v4.Start(256);
            v6.Start(256);
            // Only outbound traffic is captured. Packets meant for the listener or the app are
            // injected with Outbound cleared.
            opened = WinDivert.Open("outbound and not loopback and (tcp or udp)", DivertLayer.Network, 0, 0);
            network = opened;
            if (!WinDivert.SetParam(network, DivertParam.QueueLength, 8192) ||
                !WinDivert.SetParam(network, DivertParam.QueueTime, 2000) ||
                !WinDivert.SetParam(network, DivertParam.QueueSize, 16777216))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            firewall.AllowRelay(Environment.ProcessPath, settings.RedirectPort);
            // LongRunning gives Run its own thread, because it blocks in Receive for the life of
            // the object.
            reader = Task.Factory.StartNew(Run, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            accepter4 = Accept(v4);
            accepter6 = Accept(v6);
            sweeper = Sweep();
        }
        catch
        {
            opened?.Dispose();
            v4.Stop();
            v6.Stop();
            owners.Dispose();
            firewall.Clear(true);
            stop.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The continuation reads the exception so a faulted worker is never reported as unobserved,
    /// then drops the task from workers.
    /// </summary>
    void Track(Task task)
    {
        var id = Interlocked.Increment(ref taskId);
        workers[id] = task;
        task.ContinueWith(done => { _ = done.Exception; workers.TryRemove(id, out _); }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    /// <summary>
    /// A checksum is required whenever headers were rewritten or a packet was built here. Send
    /// failures are ignored once stopping, since the handle is being shut down.
    /// </summary>
    void Inject(byte[] packet, DivertAddress address, bool needChecksum)
    {
        if (needChecksum && !WinDivert.CalculateChecksums(packet, (uint)packet.Length, ref address, 0)) throw new IOException(ClientText.DivertChecksumCalculationFailed);
        if (!WinDivert.Send(network, packet, (uint)packet.Length, out _, ref address) && !stop.IsCancellationRequested)
            throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    void Run()
    {
        // Each packet is copied out of this buffer, because rewritten packets and queued payloads
        // must outlive the next Receive.
        var buffer = new byte[65575];
        try
        {
            while (!stop.IsCancellationRequested)
            {
                if (!WinDivert.Receive(network, buffer, (uint)buffer.Length, out var length, out var address))
                {
                    if (stop.IsCancellationRequested) break;
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                var packet = buffer.AsSpan(0, (int)length).ToArray();
                var parsed = IpPacket.Parse(packet);
                // Unparsed packets go direct in SelectedApps mode and are dropped in every other
                // mode.
                if (parsed == null)
                {
                    Interlocked.Increment(ref Stats.Unattributed);
                    if (settings.Mode == TrafficMode.SelectedApps) Inject(packet, address, false);
                    else Interlocked.Increment(ref Stats.Blocked);
                    continue;
                }
                if (parsed.Protocol == 6 && address.Outbound && parsed.SourcePort == settings.RedirectPort && shadows.TryGetValue(parsed.DestinationPort, out var reply) && parsed.Source.Equals(reply.Key.Local) && parsed.Destination.Equals(reply.Key.Remote))
                {
                    if (!Online)
                    {
                        Interlocked.Increment(ref Stats.Blocked);
                        continue;
                    }
                    parsed.Rewrite(reply.Key.Remote, reply.Key.RemotePort, reply.Key.Local, reply.Key.LocalPort);
                    address.Outbound = false;
                    Inject(packet, address, true);
                    continue;
                }
                // Inbound TCP aimed at the redirect port is dropped, so only packets rewritten
                // here reach the listener.
                if (parsed.Protocol == 6 && !address.Outbound && parsed.DestinationPort == settings.RedirectPort)
                {
                    Interlocked.Increment(ref Stats.Blocked);
                    continue;
                }
                var flow = parsed.Key(address.Outbound);
                // DHCP always passes untouched, whatever the mode or connection state.
                if (RoutingPolicy.IsDhcp(flow))
                {
                    Inject(packet, address, false);
                    continue;
                }
                // A retransmitted SYN carries the stored sequence number and reuses its mapping. A
                // SYN with a new sequence number, or any packet on a closed mapping, discards the
                // old mapping and is classified again below.
                if (backend == SplitBackend.WinDivert && tcp.TryGetValue(flow, out var existing))
                {
                    if (!Online || !address.Outbound)
                    {
                        Interlocked.Increment(ref Stats.Blocked);
                        continue;
                    }
                    if (existing.Closed || (parsed.Syn && parsed.Sequence != existing.Sequence)) Remove(existing);
                    else
                    {
                        Redirect(parsed, address, existing);
                        continue;
                    }
                }
                // The SYN flag is passed along with the flow to owners.Find.
                var processId = owners.Find(flow, parsed.Syn);
                ProcessIdentity? owner = processId is { } pid ? processes.Identity(pid) : null;
                // System DNS queries that have no owner get a pseudo identity with pid 4, so they
                // follow the app rules instead of being dropped as unattributed. SelectedApps mode
                // skips this because unattributed traffic already goes direct there.
                if (owner is null && settings.Mode != TrafficMode.SelectedApps && address.Outbound && TunnelDnsRouting.IsSystemDns(flow, Volatile.Read(in localDns)))
                    owner = new ProcessIdentity(4, 0, ClientText.DirectDnsPseudoProcessPath, 0);
                if (owner is null)
                {
                    Interlocked.Increment(ref Stats.Unattributed);
                    if (settings.Mode == TrafficMode.SelectedApps) Inject(packet, address, false);
                    else Interlocked.Increment(ref Stats.Blocked);
                    continue;
                }
                // Excluded only when the creation time matches the one recorded by Exclude.
                if (excluded.TryGetValue(owner.Pid, out var marked) && marked == owner.Created)
                {
                    Inject(packet, address, false);
                    continue;
                }
                var matched = processes.Match(owner, settings.Apps);
                if (!RoutingPolicy.Routes(settings.Mode, matched != null))
                {
                    Inject(packet, address, false);
                    continue;
                }
                // The path used for statistics is the matched rule's path in SelectedApps mode and
                // the owner's own path otherwise.
                var path = settings.Mode == TrafficMode.SelectedApps ? matched!.Path : owner.Path;
                // While offline, the kill switch drops routed traffic. Fragments cannot be
                // rewritten and are dropped. Optionally, UDP to port 443 is blocked as well.
                if ((!Online && settings.KillSwitch) || parsed.Fragmented || (settings.BlockQuic && parsed.Protocol == 17 && flow.RemotePort == 443))
                {
                    Interlocked.Increment(ref Stats.Blocked);
                    continue;
                }
                // Offline without the kill switch, routed traffic goes out directly.
                if (!Online)
                {
                    Inject(packet, address, false);
                    continue;
                }
                // In the SingBoxTun backend, packets are reinjected unchanged but only for
                // processes listed in tunPaths. IPv6 is refused when the tun was set up without
                // it.
                if (backend == SplitBackend.SingBoxTun)
                {
                    if (!tunIpv6 && flow.Remote.AddressFamily == AddressFamily.InterNetworkV6) Interlocked.Increment(ref Stats.Blocked);
                    else if (owner.Path is not { } ownerPath || !Volatile.Read(in tunPaths).Contains(ownerPath)) Interlocked.Increment(ref Stats.Blocked);
                    else
                    {
                        Stats.Add(path, packet.Length - parsed.PayloadOffset, address.Outbound);
                        Inject(packet, address, false);
                    }
                    continue;
                }
                if (!address.Outbound) Interlocked.Increment(ref Stats.Blocked);
                else if (parsed.Protocol == 6)
                {
                    // A non-SYN TCP packet with no mapping belongs to a connection that cannot be
                    // diverted mid-stream. The app gets a reset so it reconnects through a fresh
                    // SYN; incoming resets are not answered, which avoids a reset loop.
                    if (!parsed.Syn)
                    {
                        if (!parsed.Reset)
                        {
                            var reverse = address;
                            reverse.Outbound = false;
                            Inject(parsed.TcpResetReply(), reverse, true);
                        }
                        Interlocked.Increment(ref Stats.Blocked);
                    }
                    else if (tcp.Count >= 30000) Interlocked.Increment(ref Stats.Blocked);
                    else
                    {
                        // A new diverted connection is registered under both its shadow port and
                        // its flow. If either insert fails, the SYN is dropped.
                        var port = AllocatePort();
                        var mapping = new Mapping(flow, port, path, parsed.Sequence);
                        if (!shadows.TryAdd(port, mapping) || !tcp.TryAdd(flow, mapping))
                        {
                            shadows.TryRemove(port, out _);
                            Interlocked.Increment(ref Stats.Blocked);
                        }
                        else Redirect(parsed, address, mapping);
                    }
                }
                else
                {
                    // The first datagram of a UDP flow starts its relay task, up to 4096 flows.
                    // Only the payload after the headers is queued, and a full queue counts the
                    // datagram as blocked.
                    if (!udp.TryGetValue(flow, out var relay))
                    {
                        if (udp.Count >= 4096) Interlocked.Increment(ref Stats.Blocked);
                        else
                        {
                            relay = new UdpFlow(this, flow, address, path);
                            udp[flow] = relay;
                            Track(relay.Run());
                        }
                    }
                    if (relay is { } opened && !opened.Enqueue(packet.AsSpan(parsed.PayloadOffset).ToArray())) Interlocked.Increment(ref Stats.Blocked);
                }
            }
        }
        catch (Exception ex)
        {
            if (!stop.IsCancellationRequested)
            {
                Failure = ex;
                Online = false;
                try { if (settings.KillSwitch) firewall.Block(GuardPaths()); }
                catch (Exception cleanupEx) { Failure = new AggregateException(ex, cleanupEx); }
                finally { network.Dispose(); }
            }
        }
    }

    public void SetTunPaths(IEnumerable<string> paths, bool ipv6 = true)
    {
        tunIpv6 = ipv6;
        Volatile.Write(ref tunPaths, new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The backend and bridge can change only while offline, so packets already in flight keep a
    /// consistent route.
    /// </summary>
    public void Configure(SplitBackend value, AppBridge? bridge)
    {
        if (Online) throw new InvalidOperationException(ClientText.LocalSplitBackendConfigurationWhileOnline);
        backend = value;
        Volatile.Write(ref appBridge, bridge);
    }

    /// <summary>
    /// Called only from the reader loop, so the counter needs no synchronization. Ports in use, and
    /// the redirect port, are skipped; after 65535 the counter wraps back to 10000.
    /// </summary>
    ushort AllocatePort()
    {
        for (var i = 0; i < 55535; i++)
        {
            if (++shadowCounter > 65535) shadowCounter = 10000;
            if (shadowCounter != settings.RedirectPort && !shadows.ContainsKey((ushort)shadowCounter)) return (ushort)shadowCounter;
        }
        throw new IOException(ClientText.LocalRedirectPortsExhausted);
    }

    /// <summary>
    /// Last is refreshed so Sweep keeps the mapping. The packet becomes remote:shadow to
    /// local:RedirectPort and is injected inbound.
    /// </summary>
    void Redirect(IpPacket parsed, DivertAddress address, Mapping mapping)
    {
        Interlocked.Exchange(ref mapping.Last, Environment.TickCount64);
        parsed.Rewrite(mapping.Key.Remote, mapping.Shadow, mapping.Key.Local, (ushort)settings.RedirectPort);
        address.Outbound = false;
        Inject(parsed.Bytes, address, true);
    }

    /// <summary>
    /// A connection is accepted only when its remote port names a live mapping and both addresses
    /// match it. The exchange on Accepted allows a single relay per mapping, and any other
    /// connection is closed.
    /// </summary>
    async Task Accept(TcpListener listener)
    {
        try
        {
            while (!stop.IsCancellationRequested)
            {
                var client = await listener.AcceptTcpClientAsync(stop.Token);
                var remote = (IPEndPoint)client.Client.RemoteEndPoint!;
                if (!shadows.TryGetValue((ushort)remote.Port, out var mapping) ||
                    !remote.Address.Equals(mapping.Key.Remote) ||
                    !((IPEndPoint)client.Client.LocalEndPoint!).Address.Equals(mapping.Key.Local) ||
                    Interlocked.Exchange(ref mapping.Accepted, 1) != 0)
                {
                    client.Dispose();
                    continue;
                }
                Track(Relay(client, mapping));
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
        {
            // Exceptions caused by stop are expected during shutdown. Any other listener failure
            // takes the splitter offline.
            if (!stop.IsCancellationRequested) { Failure = ex; Online = false; }
        }
    }

    /// <summary>
    /// The 10-second guard limits only connection setup; the copy itself runs until stop. The
    /// finally block marks the mapping closed and stamps Last, so Run and Sweep can discard it.
    /// </summary>
    async Task Relay(TcpClient client, Mapping mapping)
    {
        using (client)
        {
            try
            {
                using var guard = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                guard.CancelAfter(TimeSpan.FromSeconds(10));
                var bridge = Volatile.Read(in appBridge);
                if (bridge is not null)
                {
                    using var remote = await LocalVless.OpenAsync(bridge, Remap(mapping.Key), guard.Token);
                    await remote.CopyDuplexAsync(client, uploaded => Stats.Add(mapping.Path, uploaded, true), downloaded => Stats.Add(mapping.Path, downloaded, false), stop.Token);
                    return;
                }
                var target = Remap(mapping.Key);
                // SOCKS5 command 1 is CONNECT to the remapped destination.
                using var upstream = (await Socks5.RequestAsync(settings.SocksPort, 1, target.Remote.ToString(), target.RemotePort, guard.Token)).client;
                await Socks5.CopyDuplexAsync(client, upstream, uploaded => Stats.Add(mapping.Path, uploaded, true), downloaded => Stats.Add(mapping.Path, downloaded, false), stop.Token);
            }
            catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException) { }
            finally
            {
                mapping.Closed = true;
                Interlocked.Exchange(ref mapping.Last, Environment.TickCount64);
            }
        }
    }

    /// <summary>
    /// These overloads remove an entry only if it still holds this exact Mapping, so a newer
    /// mapping under the same key survives.
    /// </summary>
    void Remove(Mapping mapping)
    {
        tcp.TryRemove(new KeyValuePair<FlowKey, Mapping>(mapping.Key, mapping));
        shadows.TryRemove(new KeyValuePair<ushort, Mapping>(mapping.Shadow, mapping));
    }

    /// <summary>
    /// Last holds Environment.TickCount64 milliseconds. Accepted is 0 until the listener claims the
    /// mapping. Sequence is the SYN's initial sequence number.
    /// </summary>
    sealed class Mapping
    {
        public FlowKey Key;
        public ushort Shadow;
        public string? Path;
        public uint Sequence;
        public long Last;
        public int Accepted;
        public bool Closed;
        public Mapping(FlowKey key, ushort shadow, string? path, uint sequence) { Key = key; Shadow = shadow; Path = path; Sequence = sequence; Last = Environment.TickCount64; }
    }

    /// <summary>
    /// One diverted UDP flow. Run owns its lifetime, and the flow removes itself from parent.udp
    /// when Run ends.
    /// </summary>
    sealed class UdpFlow(WinDivertSplit parent, FlowKey key, DivertAddress address, string? path)
    {
        readonly FlowKey destination = parent.Remap(key);
        /// <summary>
        /// In Wait mode TryWrite returns false when the queue holds 128 datagrams, so Enqueue fails
        /// instead of blocking the reader thread.
        /// </summary>
        readonly Channel<byte[]> queue = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(128) { SingleReader = true, SingleWriter = true, FullMode = BoundedChannelFullMode.Wait });
        readonly CancellationTokenSource stop = CancellationTokenSource.CreateLinkedTokenSource(parent.stop.Token);
        public long Last = Environment.TickCount64;
        public bool Enqueue(byte[] payload)
        {
            Interlocked.Exchange(ref Last, Environment.TickCount64);
            return queue.Writer.TryWrite(payload);
        }
        public void Stop()
        {
            // The token source is disposed when Run ends, so a late Stop from Sweep or
            // DisposeAsync is ignored.
            try { stop.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Whichever direction ends first cancels the flow, and the other direction is then awaited
        /// until it unwinds.
        /// </summary>
        async Task Bridge(AppBridge bridge)
        {
            using var guard = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
            guard.CancelAfter(10000);
            using var remote = await LocalVless.OpenAsync(bridge, destination, guard.Token);
            var tasks = new[] { Up(remote), Down(remote) };
            await Task.WhenAny(tasks);
            stop.Cancel();
            try { await Task.WhenAll(tasks); } catch (OperationCanceledException) { }
        }

        public async Task Run()
        {
            try
            {
                var bridge = Volatile.Read(in parent.appBridge);
                if (bridge is not null)
                {
                    await Bridge(bridge);
                    return;
                }
                using var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
                using var guard = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                guard.CancelAfter(10000);
                var local = (IPEndPoint)socket.Client.LocalEndPoint!;
                var associated = await Socks5.RequestAsync(parent.settings.SocksPort, 3, local.Address.ToString(), local.Port, guard.Token);
                using var tcp = associated.client;
                var endpoint = associated.bound;
                if (endpoint.Address.Equals(IPAddress.Any)) endpoint = new IPEndPoint(IPAddress.Loopback, endpoint.Port);
                if (!IPAddress.IsLoopback(endpoint.Address)) throw new IOException(ClientText.UdpRelayNotLoopback);
                socket.Connect(endpoint);
                // The one-byte read on the control connection completes when the association ends,
                // which also ends the flow.
                var useTasks = new[] { Up(socket), Down(socket), tcp.GetStream().ReadAsync(new byte[1], stop.Token).AsTask() };
                await Task.WhenAny(useTasks);
                stop.Cancel();
                try { await Task.WhenAll(useTasks); } catch (OperationCanceledException) { }
            }
            catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException or InvalidDataException or Win32Exception) { }
            finally { stop.Cancel(); parent.udp.TryRemove(new KeyValuePair<FlowKey, UdpFlow>(key, this)); stop.Dispose(); }
        }

        async Task Up(LocalVless remote)
        {
            await foreach (var payload in queue.Reader.ReadAllAsync(stop.Token))
            {
                // While offline, queued payloads are consumed and discarded.
                if (!parent.Online) continue;
                await remote.WriteDatagramAsync(payload, stop.Token);
                parent.Stats.Add(path, payload.Length, true);
            }
        }

        async Task Down(LocalVless remote)
        {
            while (true)
            {
                var payload = await remote.ReadDatagramAsync(stop.Token);
                if (!parent.Online) continue;
                // A reply packet is built addressed back to the app's original flow and injected
                // inbound with checksums.
                var reply = IpPacket.UdpReply(key, payload);
                var replyAddress = address;
                replyAddress.Outbound = false;
                parent.Inject(reply, replyAddress, true);
                parent.Stats.Add(path, payload.Length, false);
                Interlocked.Exchange(ref Last, Environment.TickCount64);
            }
        }

        async Task Up(UdpClient socket)
        {
            await foreach (var payload in queue.Reader.ReadAllAsync(stop.Token))
            {
                if (!parent.Online) continue;
                // Each payload is wrapped in a SOCKS5 UDP header naming the remapped destination.
                await socket.SendAsync(Socks5.UdpDatagram(new IPEndPoint(destination.Remote, destination.RemotePort), payload), stop.Token);
                parent.Stats.Add(path, payload.Length, true);
            }
        }

        async Task Down(UdpClient socket)
        {
            while (true)
            {
                var result = await socket.ReceiveAsync(stop.Token);
                if (!parent.Online) continue;
                // The SOCKS5 UDP header is stripped before the reply is built.
                var payload = Socks5.ParseUdp(result.Buffer).payload;
                var reply = IpPacket.UdpReply(key, payload);
                var replyAddress = address;
                replyAddress.Outbound = false;
                parent.Inject(reply, replyAddress, true);
                parent.Stats.Add(path, payload.Length, false);
                Interlocked.Exchange(ref Last, Environment.TickCount64);
            }
        }
    }

    /// <summary>
    /// Every 5 seconds, mappings closed and idle for 120 s, or never accepted for 30 s, are
    /// removed. UDP flows idle for 120 s are stopped, and their Run removes them.
    /// </summary>
    async Task Sweep()
    {
        try
        {
            while (true)
            {
                await Task.Delay(TimeSpan.FromSeconds(5), stop.Token);
                var now = Environment.TickCount64;
                foreach (var mapping in tcp.Values)
                {
                    if ((mapping.Closed && now - mapping.Last > 120000) ||
                        (mapping.Accepted == 0 && now - mapping.Last > 30000)) Remove(mapping);
                }
                foreach (var flow in udp.Values) { if (now - flow.Last > 120000) flow.Stop(); }
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// The kill switch excludes this process and the engine binaries, so blocking routed paths
    /// never cuts off the relay itself.
    /// </summary>
    public string[] GuardPaths() => [.. processes.RoutedPaths(settings).Where(path => !path.Equals(Environment.ProcessPath, StringComparison.OrdinalIgnoreCase) &&
        !Enum.GetValues<EngineKind>().Any(kind => path.Equals(EngineProcess.Binary(kind), StringComparison.OrdinalIgnoreCase)))];

    /// <summary>
    /// Nothing is recorded if the pid cannot be resolved to an identity.
    /// </summary>
    public void Exclude(int pid)
    {
        var identity = processes.Identity((uint)pid);
        if (identity != null) excluded[(uint)pid] = identity.Created;
    }

    /// <summary>
    /// Going offline and cancelling first stop forwarding. Stopping the listeners and shutting down
    /// receive unblocks Accept and the blocked Receive in Run, so every awaited task can finish.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Online = false;
        stop.Cancel();
        v4.Stop();
        v6.Stop();
        foreach (var flow in udp.Values) flow.Stop();
        if (!network.IsClosed) WinDivert.Shutdown(network, DivertShutdown.Receive);
        network.Dispose();
        try
        {
            await Task.WhenAll(reader, accepter4, accepter6, sweeper);
            await Task.WhenAll(workers.Values.ToArray());
        }
        finally { network.Dispose(); owners.Dispose(); stop.Dispose(); }
    }
}
