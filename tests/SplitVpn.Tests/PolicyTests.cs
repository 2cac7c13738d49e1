using System.Net;
using SplitVpn.Core;
using Xunit;

namespace SplitVpn.Tests;

public class ProxyRepairTests
{
    static readonly ProxySnapshot Proxied = new(new UserProxy(3, "127.0.0.1:8080", "<local>", ""), new ServiceProxy(3, "127.0.0.1:8080", ""));

    sealed class Settings(ProxySnapshot state) : IProxySettings
    {
        public ProxySnapshot State = state;
        public Action<ServiceProxy>? OnWriteServices;
        public bool FailFlush, Notified;
        public ProxySnapshot Read() => State;
        public void WriteUser(UserProxy value) => State = State with { User = value };
        public void WriteServices(ServiceProxy value) { OnWriteServices?.Invoke(value); State = State with { Services = value }; }
        public void Notify() => Notified = true;
        public void FlushDns() { if (FailFlush) throw new InvalidOperationException("flush"); }
    }

    [Fact]
    public async Task ResetTurnsBothProxiesDirectAfterSavingABackup()
    {
        var settings = new Settings(Proxied);
        ProxySnapshot? backup = null;
        var result = await ProxyRepair.ResetAsync(settings, Proxied, true, saved => { backup = saved; return Task.CompletedTask; });
        Assert.Equal(new ProxyRepairResult(true, false), result);
        Assert.Equal(Proxied, backup);
        Assert.Equal(new ProxySnapshot(UserProxy.Direct, ServiceProxy.Direct), settings.State);
        Assert.True(settings.Notified);
    }

    [Fact]
    public async Task AFailedFlushIsReportedNotThrown()
    {
        var result = await ProxyRepair.ResetAsync(new Settings(Proxied) { FailFlush = true }, Proxied, true, _ => Task.CompletedTask);
        Assert.Equal(new ProxyRepairResult(false, true), result);
    }

    [Fact]
    public async Task SettingsChangedSinceConfirmationAreLeftAlone()
    {
        var settings = new Settings(Proxied with { User = UserProxy.Direct });
        await Assert.ThrowsAsync<InvalidOperationException>(() => ProxyRepair.ResetAsync(settings, Proxied, false, _ => Task.CompletedTask));
        Assert.Equal(ServiceProxy.Direct with { AccessType = 3, Server = "127.0.0.1:8080" }, settings.State.Services);
    }

    [Fact]
    public async Task AFailedServiceWriteRollsTheUserProxyBack()
    {
        var settings = new Settings(Proxied) { OnWriteServices = value => { if (value == ServiceProxy.Direct) throw new UnauthorizedAccessException(); } };
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => ProxyRepair.ResetAsync(settings, Proxied, false, _ => Task.CompletedTask));
        Assert.Equal(Proxied, settings.State);
    }
}

public class PolicyTests
{
    [Fact]
    public async Task CleanupRunsEveryStepAndReportsFailuresInOrder()
    {
        var ran = new List<int>();
        var error = await Assert.ThrowsAsync<AggregateException>(() => CleanupSteps.RunAsync(
            () => { ran.Add(1); throw new IOException("one"); },
            () => { ran.Add(2); return Task.CompletedTask; },
            () => { ran.Add(3); throw new InvalidOperationException("three"); }));
        Assert.Equal([1, 2, 3], ran);
        Assert.Equal(["one", "three"], error.InnerExceptions.Select(e => e.Message));
    }

    [Fact]
    public void DeviceIdsAreStableHashesWithAShortDisplayCode()
    {
        var id = DeviceIdentity.Create("board-123");
        Assert.Equal(id, DeviceIdentity.Create("board-123"));
        Assert.Matches("^[0-9a-f]{64}$", id);
        Assert.NotEqual(id, DeviceIdentity.Create("board-124"));
        Assert.Equal("VPN-AB12-CD34-EF56-7890", DeviceIdentity.DisplayCode("ab12cd34ef567890ffff"));
        Assert.Equal("VPN-AB12-C", DeviceIdentity.DisplayCode("ab12c"));
    }

    [Fact]
    public void AppRulesMatchByNameByPathOrByPackage()
    {
        const string Package = @"C:\Program Files\WindowsApps\pkg:S-1-15-2-1-2-3-4-5-6-7-8\App\app.exe";
        Assert.Equal(@"1-2\App\app.exe", AppIdentity.PackageKey(Package));
        Assert.Equal(AppIdentity.PackageKey(Package), AppIdentity.PackageKey(Package.Replace('\\', '/')));
        Assert.Null(AppIdentity.PackageKey(@"C:\pkg:S-1-15-2-1-2-3-4-5-6-7-8\..\other.exe"));
        Assert.Null(AppIdentity.PackageKey(@"C:\Apps\app.exe"));
        Assert.True(AppIdentity.Matches(new AppRule("D:/x/Browser.EXE", MatchName: true), "C:/y/browser.exe"));
        Assert.False(AppIdentity.Matches(new AppRule(@"D:\x\Browser.EXE"), @"C:\y\browser.exe"));
        Assert.True(AppIdentity.Matches(new AppRule(@"c:\y\BROWSER.exe"), @"C:\y\browser.exe"));
        Assert.True(AppIdentity.Matches(new AppRule(Package), @"E:\Other\pkg:S-1-15-2-1-2-9-9-9-9-9-9\App\app.exe"));
    }

    [Fact]
    public void RoutingFollowsTheModeAndOnlyPlainAllTrafficKeepsItsBackend()
    {
        Assert.Equal([true, false], new[] { true, false }.Select(matches => RoutingPolicy.Routes(TrafficMode.SelectedApps, matches)));
        Assert.Equal([false, true], new[] { true, false }.Select(matches => RoutingPolicy.Routes(TrafficMode.ExceptSelectedApps, matches)));
        Assert.True(RoutingPolicy.Routes(TrafficMode.AllTraffic, false));
        Assert.Throws<ArgumentOutOfRangeException>(() => RoutingPolicy.Routes((TrafficMode)9, true));
        var node = ShareLinks.Parse("hy2://pw@hy.example.com:443");
        Assert.Equal(SplitBackend.SingBoxTun, RoutingPolicy.Backend(new ClientSettings { Mode = TrafficMode.AllTraffic, Backend = SplitBackend.SingBoxTun }, node));
        Assert.Equal(SplitBackend.WinDivert, RoutingPolicy.Backend(new ClientSettings { Backend = SplitBackend.SingBoxTun }, node));
        node.RawXray = new();
        Assert.Equal(SplitBackend.WinDivert, RoutingPolicy.Backend(new ClientSettings { Mode = TrafficMode.AllTraffic, Backend = SplitBackend.SingBoxTun }, node));
        Assert.True(RoutingPolicy.IsDhcp(new FlowKey(17, IPAddress.Any, 68, IPAddress.Broadcast, 67)));
        Assert.False(RoutingPolicy.IsDhcp(new FlowKey(6, IPAddress.Any, 68, IPAddress.Broadcast, 67)));
    }

    [Fact]
    public void SystemDnsQueriesAreSentToTheTunnelResolver()
    {
        Assert.True(TunnelDnsRouting.IsLocalResolver(IPAddress.Parse("172.31.0.1")));
        Assert.False(TunnelDnsRouting.IsLocalResolver(IPAddress.Parse("172.32.0.1")));
        Assert.True(TunnelDnsRouting.IsLocalResolver(IPAddress.Parse("fd12::1")));
        Assert.True(TunnelDnsRouting.IsLocalResolver(IPAddress.Parse("fe80::1")));
        Assert.False(TunnelDnsRouting.IsLocalResolver(IPAddress.Parse("::ffff:10.0.0.1")));
        var resolvers = new HashSet<IPAddress> { IPAddress.Parse("192.168.1.1") };
        var tunnel = IPAddress.Parse("9.9.9.9");
        var query = new FlowKey(17, IPAddress.Parse("192.168.1.20"), 50000, IPAddress.Parse("192.168.1.1"), 53);
        Assert.Equal(query with { Remote = tunnel }, TunnelDnsRouting.Destination(query, resolvers, tunnel));
        Assert.Equal(query with { RemotePort = 443 }, TunnelDnsRouting.Destination(query with { RemotePort = 443 }, resolvers, tunnel));
        Assert.Equal(query with { Protocol = 1 }, TunnelDnsRouting.Destination(query with { Protocol = 1 }, resolvers, tunnel));
    }

    [Fact]
    public void OnlyUpRoutingVpnAdaptersAndKnownClientsConflict()
    {
        Assert.True(VpnConflictPolicy.IsActiveTunnel(new("wg0", "WireGuard Tunnel", true, true)));
        Assert.False(VpnConflictPolicy.IsActiveTunnel(new("wg0", "WireGuard Tunnel", false, true)));
        Assert.False(VpnConflictPolicy.IsActiveTunnel(new("wg0", "WireGuard Tunnel", true, false)));
        Assert.False(VpnConflictPolicy.IsActiveTunnel(new("wg0", "WireGuard Tunnel", true, true, IsOwnTunnel: true)));
        Assert.False(VpnConflictPolicy.IsActiveTunnel(new("vEthernet", "Hyper-V VPN switch", true, true)));
        Assert.False(VpnConflictPolicy.IsActiveTunnel(new("Ethernet", "Intel Gigabit", true, true)));
        Assert.True(VpnConflictPolicy.IsVpnProcess("OpenVPNConnect"));
        Assert.False(VpnConflictPolicy.IsVpnProcess("chrome"));
    }
}
