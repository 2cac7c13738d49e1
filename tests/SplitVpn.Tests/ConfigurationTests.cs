/*
 * Checks the engine configs that ConfigurationBuilder produces and the host handling of
 * DirectSites and DirectSiteRouting. The tests build Xray configs from a VLESS share link and
 * sing-box configs from a Hysteria 2 link. They also cover the TUN config for selected apps, raw
 * Xray input, port clashes and how direct-site hosts are normalised, deduplicated and limited.
 * Inbound finds a listener by its tag and fails the test unless exactly one matches.
 */
using System.Text.Json.Nodes;
using SplitVpn.Core;
using Xunit;

namespace SplitVpn.Tests;

public class ConfigurationTests
{
    static readonly NodeProfile Vless = ShareLinks.Parse("vless://b831381d-6324-4d53-ad4f-8cda48b30811@v.example.com:443?security=tls#v");
    static readonly NodeProfile Hysteria = ShareLinks.Parse("hy2://pw@hy.example.com:443#h");

    /// <summary>
    /// Single throws if a tag is missing or repeated, so a duplicated client listener also fails
    /// the calling test.
    /// </summary>
    static JsonObject Inbound(JsonObject config, string tag) => config["inbounds"]!.AsArray().OfType<JsonObject>().Single(i => i["tag"]?.ToString() == tag);

    [Fact]
    public void XrayConfigAddsTheClientListenersAroundTheNodeOutbound()
    {
        // With default ClientSettings the socks listener lands on 12001, and the node's own
        // outbound is copied unchanged as the first outbound.
        var config = ConfigurationBuilder.Core(Vless, new ClientSettings());
        Assert.Equal(12001, (int)Inbound(config, "phantom-socks")["port"]!);
        Assert.Equal("http", Inbound(config, "phantom-http")["protocol"]!.ToString());
        Assert.Equal("none", config["log"]!["loglevel"]!.ToString());
        Assert.True(JsonNode.DeepEquals(Vless.Outbound, config["outbounds"]![0]));
        // Without an AppBridge argument no relay inbound is added.
        Assert.DoesNotContain(config["inbounds"]!.AsArray(), i => i!["tag"]!.ToString() == "phantom-relay");
    }

    [Fact]
    public void ABridgeAddsTheRelayThatAcceptsOnlyItsId()
    {
        // The relay takes the bridge's port, and its VLESS client list holds only the bridge's
        // Guid.
        var bridge = new AppBridge(12010, Guid.NewGuid());
        var relay = Inbound(ConfigurationBuilder.Core(Vless, new ClientSettings(), bridge), "phantom-relay");
        Assert.Equal(bridge.Id.ToString(), relay["settings"]!["clients"]![0]!["id"]!.ToString());
        Assert.Equal("vless", relay["protocol"]!.ToString());
        Assert.True((bool)relay["streamSettings"]!["tcpSettings"]!["acceptProxyProtocol"]!);
        var settings = new ClientSettings();
        // A bridge port that equals the settings' RedirectPort, or port 80, makes Core throw
        // instead of producing a config.
        Assert.Throws<InvalidDataException>(() => ConfigurationBuilder.Core(Vless, settings, new AppBridge(settings.RedirectPort, Guid.NewGuid())));
        Assert.Throws<InvalidDataException>(() => ConfigurationBuilder.Core(Vless, settings, new AppBridge(80, Guid.NewGuid())));
    }

    [Fact]
    public void RawXrayListenersAreReplacedCheckedAndTheirRulesExtended()
    {
        var node = ShareLinks.Parse("vless://b831381d-6324-4d53-ad4f-8cda48b30811@v.example.com:443#v");
        // This raw config has a socks inbound "in" on 1080 with sniffing off, an http inbound
        // "old" on 12002, and a rule bound to "in".
        node.RawXray = Json.Object("""
            {"inbounds":[{"tag":"in","protocol":"socks","listen":"127.0.0.1","port":1080,"sniffing":{"enabled":false}},
                         {"tag":"old","protocol":"http","listen":"127.0.0.1","port":12002}],
             "outbounds":[{"protocol":"freedom"}],
             "routing":{"rules":[{"inboundTag":["in"],"outboundTag":"direct"}]}}
            """);
        var config = ConfigurationBuilder.Core(node, new ClientSettings(), new AppBridge(12010, Guid.NewGuid()));
        // The "old" listener is dropped from the result, while the socks listener is expected to
        // carry sniffing disabled like the raw socks inbound.
        Assert.DoesNotContain(config["inbounds"]!.AsArray(), i => i!["tag"]!.ToString() == "old");
        Assert.False((bool)Inbound(config, "phantom-socks")["sniffing"]!["enabled"]!);
        // The existing rule keeps "in" first and gains the three client tags in the order socks,
        // http, relay.
        Assert.Equal(["in", "phantom-socks", "phantom-http", "phantom-relay"], config["routing"]!["rules"]![0]!["inboundTag"]!.AsArray().Select(t => t!.ToString()));
        // The node's RawXray is left untouched: its first inbound still listens on 1080 after Core
        // has run.
        Assert.Equal(1080, (int)node.RawXray["inbounds"]![0]!["port"]!);

        node.RawXray["inbounds"]![0]!["listen"] = "0.0.0.0";
        Assert.Throws<InvalidDataException>(() => ConfigurationBuilder.Core(node, new ClientSettings()));
        node.RawXray["inbounds"]![0]!["listen"] = "127.0.0.1";
        // A raw inbound that takes port 12001, the default socks port, with a different protocol
        // is refused as well.
        node.RawXray["inbounds"]![0]!["protocol"] = "vless";
        node.RawXray["inbounds"]![0]!["port"] = 12001;
        Assert.Throws<InvalidDataException>(() => ConfigurationBuilder.Core(node, new ClientSettings()));
    }

    [Fact]
    public void SingBoxConfigTagsTheOutboundAndRoutesToIt()
    {
        // sing-box names the port field listen_port, tags the node's outbound "proxy" and sends
        // unmatched traffic there through route.final.
        var config = ConfigurationBuilder.Core(Hysteria, new ClientSettings { SocksPort = 2000, HttpPort = 2001 });
        Assert.Equal(2000, (int)Inbound(config, "phantom-socks")["listen_port"]!);
        Assert.Equal("proxy", config["outbounds"]![0]!["tag"]!.ToString());
        Assert.Equal("proxy", config["route"]!["final"]!.ToString());
        Assert.Equal("bootstrap", config["dns"]!["servers"]![0]!["tag"]!.ToString());
    }

    [Fact]
    public void UnusablePortsAreRefused()
    {
        // Setting HttpPort to 12001 collides with the default socks port, so the build fails.
        Assert.Throws<InvalidDataException>(() => ConfigurationBuilder.Core(Vless, new ClientSettings { HttpPort = 12001 }));
        Assert.Throws<InvalidDataException>(() => ConfigurationBuilder.Core(Hysteria, new ClientSettings { SocksPort = 80 }));
    }

    [Fact]
    public void TunConfigRoutesTheSelectedAppsAndRejectsQuicFirst()
    {
        // The first two paths differ only in case, so the route rule keeps two distinct process
        // paths out of three.
        var config = ConfigurationBuilder.Tun(new ClientSettings(), [@"C:\App\a.exe", @"c:\app\A.EXE", @"C:\b.exe"], enableIpv6: false);
        var rules = config["route"]!["rules"]!.AsArray();
        // When QUIC blocking is on, the reject rule comes before the routing rule, so it wins for
        // matching traffic.
        Assert.Equal(("reject", "route"), (rules[0]!["action"]!.ToString(), rules[1]!["action"]!.ToString()));
        Assert.Equal(2, rules[1]!["process_path"]!.AsArray().Count);
        // With enableIpv6 false the TUN inbound gets a single address.
        Assert.Single(config["inbounds"]![0]!["address"]!.AsArray());
        Assert.Contains(config["inbounds"]![0]!["stack"]!.ToString(), new[] { "system", "gvisor", "mixed" });
        // With BlockQuic off, only the routing rule remains; an empty app list throws.
        Assert.Single(ConfigurationBuilder.Tun(new ClientSettings { BlockQuic = false }, ["a"])["route"]!["rules"]!.AsArray());
        Assert.Throws<InvalidDataException>(() => ConfigurationBuilder.Tun(new ClientSettings(), []));
    }
}

/// <summary>
/// Checks how direct-site hosts are cleaned up, refused and limited, and where DirectSiteRouting
/// puts its entries in sing-box and Xray configs.
/// </summary>
public class DirectSiteTests
{
    [Fact]
    public void HostsAreNormalisedToLowercaseAscii()
    {
        // The expected result trims spaces and a trailing dot and lowercases the name; a non-ASCII
        // label becomes its punycode form.
        Assert.Equal("example.com", DirectSites.Normalize(" Example.COM. "));
        Assert.Equal("xn--bcher-kva.example", DirectSites.Normalize("bücher.example"));
        Assert.Equal("example.com", DirectSites.Normalize(fa.ft.aY() + "example.com"));
        Assert.Equal("example.com", DirectSites.Normalize(fa.ft.aX() + "://Example.com/path"));
        // Parse splits on newline, semicolon and comma, drops empty entries and lowercases, so the
        // repeated "a.example" appears once, in first-seen order.
        Assert.Equal(["a.example", "b.example"], DirectSites.Parse("a.example\nB.example;a.example,"));
    }

    /// <summary>
    /// An empty value, an IPv4 literal, localhost, a leading hyphen and an underscore are each
    /// refused with InvalidDataException.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("1.2.3.4")]
    [InlineData("localhost")]
    [InlineData("-bad.example")]
    [InlineData("under_score.example")]
    public void NonHostsAreRejected(string value) => Assert.Throws<InvalidDataException>(() => DirectSites.Normalize(value));

    [Fact]
    public void UrlsWithUserInfoAreRejected() =>
        Assert.Throws<InvalidDataException>(() => DirectSites.Normalize(fa.ft.aw() + "://user@example.com"));

    [Fact]
    public void OnlyDistinctHostsCountTowardsTheLimit()
    {
        // 600 copies of one host reduce to one entry, while 501 distinct hosts throw, so
        // duplicates are removed before the limit is counted.
        Assert.Single(DirectSites.NormalizeAll(Enumerable.Repeat("a.example", 600)));
        Assert.Throws<InvalidDataException>(() => DirectSites.NormalizeAll(Enumerable.Range(0, 501).Select(i => $"h{i}.example")));
    }

    [Fact]
    public void SingBoxRoutingGetsADnsServerAndSniffingOnManagedRules()
    {
        var config = new JsonObject
        {
            [fa.ft.k()] = new JsonArray(new JsonObject { [fa.ft.d()] = fa.ft.aQ() }),
            [fa.ft.G()] = new JsonArray(new JsonObject { [fa.ft.d()] = fa.ft.h() }, new JsonObject { [fa.ft.d()] = "other" }),
        };
        // The input "Example.com" is expected back in lowercase in the server's host list.
        DirectSiteRouting.Apply(config, EngineKind.SingBox, ["Example.com"]);
        var tag = fa.ft.aq() + "1";
        Assert.Equal(tag, config[fa.ft.k()]![1]![fa.ft.d()]!.ToString());
        var server = config[fa.ft.ab()]![fa.ft.aC()]![0]!;
        Assert.Equal(tag, server[fa.ft.@as()]!.ToString());
        Assert.Equal(fa.ft.Fc() + "example.com", server[fa.ft.aS()]![0]!.ToString());
        var action = config[fa.ft.G()]![0]![fa.ft.o()]!;
        Assert.True((bool)action[fa.ft.P()]!);
        // Only the first of the two rules gains the added object, with three entries in its list;
        // the rule marked "other" stays without it.
        Assert.Equal(3, action[fa.ft.p()]!.AsArray().Count);
        Assert.Null(config[fa.ft.G()]![1]![fa.ft.o()]);
    }

    [Fact]
    public void XrayRoutingPutsItsTwoServersFirst()
    {
        var config = new JsonObject { [fa.ft.k()] = new JsonArray(), [fa.ft.L()] = new JsonObject { [fa.ft.aC()] = new JsonArray("existing") } };
        DirectSiteRouting.Apply(config, EngineKind.Xray, ["example.com"]);
        // For Xray, the pre-existing "existing" server is pushed to third place behind the two
        // servers that Apply inserts.
        Assert.Equal(fa.ft.aQ(), config[fa.ft.k()]![0]![fa.ft.d()]!.ToString());
        var servers = config[fa.ft.L()]![fa.ft.aC()]!.AsArray();
        Assert.Equal(fa.ft.at(), servers[0]![fa.ft.aF()]!.ToString());
        Assert.Equal(fa.ft.FB() + "example.com", servers[1]![fa.ft.av()]![0]!.ToString());
        Assert.Equal("existing", servers[2]!.ToString());
    }

    [Fact]
    public void NoHostsLeaveTheConfigAloneAndAMissingRouteThrows()
    {
        var config = new JsonObject();
        // An empty host list returns the very same object, unchanged. With hosts, an empty config
        // throws because it has nothing to route through.
        Assert.Same(config, DirectSiteRouting.Apply(config, EngineKind.Xray, []));
        Assert.Empty(config);
        Assert.Throws<InvalidDataException>(() => DirectSiteRouting.Apply(config, EngineKind.Xray, ["example.com"]));
    }
}
