/*
 * Builds the JSON configurations for a split-VPN session. Core produces the proxy engine config: a
 * fresh sing-box document, or an Xray document derived from the node. In both cases it adds local
 * SOCKS and HTTP listeners on the client's ports, and DirectSiteRouting.Apply adds direct-site
 * rules last. Tun produces a sing-box TUN config that sends only the selected applications to a
 * SOCKS outbound at the same SocksPort. That traffic therefore lands on Core's listener, and
 * everything else goes direct.
 */
using System.IO;
using System.Net;
using System.Text.Json.Nodes;

namespace SplitVpn.Core;

public static class ConfigurationBuilder
{
    public static JsonObject Core(NodeProfile node, ClientSettings s, AppBridge? bridge = null)
    {
        // Settings are validated before any JSON is built, so invalid settings throw without
        // producing a config.
        s.Validate();
        if (node.Engine == EngineKind.SingBox)
        {
            // sing-box selects outbounds by tag, and the subscription outbound
            // normally has none. Tag it so the route's final outbound resolves.
            var singbox = node.Outbound.DeepClone();
            singbox["tag"] = "proxy";
            // The route's default_domain_resolver names the "bootstrap" tag that ClientDnsConfig
            // gives its only DNS server, so the two strings must stay in step.
            var sbConfig = new JsonObject
            {
                ["log"] = new JsonObject { ["disabled"] = true },
                ["dns"] = ClientDnsConfig(),
                ["inbounds"] = new JsonArray(
                    new JsonObject
                    {
                        ["type"] = "socks", ["tag"] = "phantom-socks", ["listen"] = "127.0.0.1",
                        ["listen_port"] = s.SocksPort
                    },
                    new JsonObject
                    {
                        ["type"] = "http", ["tag"] = "phantom-http", ["listen"] = "127.0.0.1",
                        ["listen_port"] = s.HttpPort
                    }),
                ["outbounds"] = new JsonArray(singbox),
                ["route"] = new JsonObject { ["final"] = "proxy", ["auto_detect_interface"] = true, ["default_domain_resolver"] = "bootstrap" }
            };
            return DirectSiteRouting.Apply(sbConfig, node.Engine, s.DirectDomains);
        }
        // The node's JSON is deep-cloned so the edits below never alter the node itself. Without a
        // raw Xray document, the config starts as a single-outbound wrapper.
        var config = node.RawXray?.DeepClone().AsObject() ?? new JsonObject { ["outbounds"] = new JsonArray(node.Outbound.DeepClone()) };
        // Replaces any imported log settings.
        config["log"] = new JsonObject { ["loglevel"] = "none" };
        var inbounds = config["inbounds"] as JsonArray;
        if (inbounds == null) config["inbounds"] = inbounds = new JsonArray();
        // The primary inbound is the first SOCKS inbound, or else the first HTTP one. Its tag and
        // sniffing settings are reused for the client's own listeners.
        var selected = inbounds.OfType<JsonObject>().FirstOrDefault(o => o["protocol"]?.ToString() == "socks")
            ?? inbounds.OfType<JsonObject>().FirstOrDefault(o => o["protocol"]?.ToString() == "http");
        string? primaryTag = selected?["tag"]?.ToString();
        var sniffing = selected?["sniffing"]?.DeepClone() ?? new JsonObject
        {
            ["enabled"] = true,
            ["destOverride"] = new JsonArray("http", "tls", "quic"),
            ["routeOnly"] = true
        };
        // ToArray takes a snapshot so inbounds can be removed while looping. Only SOCKS or HTTP
        // inbounds already on the client's ports are dropped. Ports are compared as text, so 12001
        // and "12001" both match. Other protocols on those ports are not dropped, and they throw
        // in the check below.
        foreach (var oldInbound in inbounds.OfType<JsonObject>().ToArray())
        {
            string? existingPort = oldInbound["port"]?.ToString();
            bool socksOrHttp = oldInbound["protocol"]?.ToString() is "socks" or "http";
            if (socksOrHttp && (existingPort == s.SocksPort.ToString() || existingPort == s.HttpPort.ToString()))
                inbounds.Remove(oldInbound);
        }
        // The local listeners are a firewall and engine boundary; selecting a
        // nonloopback address would turn the proxy into a LAN proxy.
        foreach (var inbound in inbounds)
        {
            // TryParse fails on a missing listen value, so an inbound without an address is
            // rejected like a non-loopback one.
            if (!IPAddress.TryParse(inbound?["listen"]?.ToString(), out var listen) || !IPAddress.IsLoopback(listen))
                throw new InvalidDataException("Xray listeners must use a loopback bind address.");
            // The client's own listener tags and ports are reserved.
            string? imported = inbound?["tag"]?.ToString();
            if (imported is "phantom-socks" or "phantom-http" ||
                inbound?["port"]?.ToString() == s.SocksPort.ToString() ||
                inbound?["port"]?.ToString() == s.HttpPort.ToString())
                throw new InvalidDataException("Imported config may not use reserved ports 12001, 12002, or relay.");
        }
        // Each listener gets its own clone of the sniffing settings, because a JsonNode can belong
        // to only one parent.
        inbounds.Add(new JsonObject { ["tag"] = "phantom-socks", ["listen"] = "127.0.0.1", ["port"] = s.SocksPort, ["protocol"] = "socks", ["settings"] = new JsonObject { ["auth"] = "noauth", ["udp"] = true, ["ip"] = "127.0.0.1" }, ["sniffing"] = sniffing.DeepClone() });
        inbounds.Add(new JsonObject { ["tag"] = "phantom-http", ["listen"] = "127.0.0.1", ["port"] = s.HttpPort, ["protocol"] = "http", ["settings"] = new JsonObject(), ["sniffing"] = sniffing.DeepClone() });
        // This check runs after the client listeners are added, so a relay port equal to SocksPort
        // or HttpPort is also rejected. Port 80, for example, fails the range test.
        if (bridge != null)
        {
            // The relay port must be unprivileged and clash with neither the
            // redirect port nor an existing listener.
            if (bridge.Port is < 1024 or > 65535 || bridge.Port == s.RedirectPort
                || inbounds.Any(inbound => inbound?["port"]?.ToString() == bridge.Port.ToString()
                    || inbound?["tag"]?.ToString() == "phantom-relay"))
                throw new InvalidDataException("Invalid relay bridge port in client profile.");
            // The relay accepts VLESS from the one bridge client id, and acceptProxyProtocol makes
            // it read a PROXY protocol header on each TCP connection.
            inbounds.Add(new JsonObject
            {
                ["tag"] = "phantom-relay", ["listen"] = "127.0.0.1", ["port"] = bridge.Port, ["protocol"] = "vless",
                ["settings"] = new JsonObject { ["decryption"] = "none", ["clients"] = new JsonArray(new JsonObject { ["id"] = bridge.Id.ToString() }) },
                ["streamSettings"] = new JsonObject { ["network"] = "tcp", ["tcpSettings"] = new JsonObject { ["acceptProxyProtocol"] = true } },
                ["sniffing"] = sniffing.DeepClone()
            });
        }
        // Rules that name the primary inbound's tag also get the client's listener tags, added
        // only when absent. Traffic entering those listeners then follows the same imported rules.
        if (primaryTag != null)
            if (config["routing"]?["rules"] is JsonArray rules)
                foreach (var rule in rules.OfType<JsonObject>())
                    if (rule["inboundTag"] is JsonArray tags && tags.Any(item => item?.ToString() == primaryTag))
                    {
                        string[] additional = bridge == null
                            ? ["phantom-socks", "phantom-http"]
                            : ["phantom-socks", "phantom-http", "phantom-relay"];
                        foreach (var tag in additional)
                            if (!tags.Any(item => item?.ToString() == tag)) tags.Add(tag);
                    }
        return DirectSiteRouting.Apply(config, node.Engine, s.DirectDomains);
    }

    /// <summary>
    /// A single local resolver tagged "bootstrap", referenced by the sing-box route's
    /// default_domain_resolver.
    /// </summary>
    static JsonObject ClientDnsConfig()
    {
        return new JsonObject
        {
            ["servers"] = new JsonArray(
                new JsonObject { ["type"] = "local", ["tag"] = "bootstrap" })
        };
    }

    public static JsonObject Tun(ClientSettings s, IEnumerable<string> selectedPaths, bool enableIpv6 = true)
    {
        // Duplicate paths are dropped case-insensitively. An empty selection throws, since there
        // would be no rule to route.
        var applications = selectedPaths
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(path => JsonValue.Create(path)!)
            .ToArray();
        if (applications.Length == 0)
            throw new InvalidDataException("A protected split-VPN session requires at least one application.");
        var rules = new JsonArray();

        // This rule is added before the proxy rule because sing-box applies the first matching
        // rule. Its path list holds clones, since the original nodes are placed in the proxy rule.
        if (s.BlockQuic)
        {
            // Reject QUIC (UDP 443) so browsers fall back to TCP+TLS.
            rules.Add(new JsonObject
            {
                ["process_path"] = new JsonArray(applications.Select(application => application!.DeepClone()).ToArray()),
                ["network"] = "udp",
                ["port"] = 443,
                ["action"] = "reject"
            });
        }
        rules.Add(new JsonObject
        {
            ["process_path"] = new JsonArray(applications),
            ["action"] = "route",
            ["outbound"] = "proxy"
        });
        // The IPv6 address is added only when enableIpv6 is set.
        var addresses = new JsonArray("172.19.0.1/30");
        if (enableIpv6) addresses.Add("fdfe:dcba:9876::1/126");
        // With final set to "direct" and strict_route off, unselected applications keep their
        // normal path. The "proxy" outbound forwards to SocksPort on loopback.
        var config = new JsonObject
        {
            ["log"] = new JsonObject { ["disabled"] = true },
            ["inbounds"] = new JsonArray(
                new JsonObject
                {
                    ["type"] = "tun", ["tag"] = "phantom-tun", ["address"] = addresses,
                    ["mtu"] = 1500, ["auto_route"] = true, ["strict_route"] = false,
                    ["stack"] = "mixed", ["interface_name"] = "phantom-tun0"
                }),
            ["outbounds"] = new JsonArray(
                new JsonObject
                {
                    ["type"] = "socks", ["tag"] = "proxy", ["server"] = "127.0.0.1",
                    ["server_port"] = s.SocksPort, ["version"] = "5"
                },
                new JsonObject { ["type"] = "direct", ["tag"] = "direct" }),
            ["route"] = new JsonObject { ["rules"] = rules, ["final"] = "direct", ["auto_detect_interface"] = true }
        };
        return config;
    }
}
