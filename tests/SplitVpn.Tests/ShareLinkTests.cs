using System.Text;
using SplitVpn.Core;
using Xunit;

namespace SplitVpn.Tests;

public class ShareLinkTests
{
    const string Id = "b831381d-6324-4d53-ad4f-8cda48b30811";

    static string Base64Url(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    [Fact]
    public void VlessBuildsAnXrayOutboundWithItsTransport()
    {
        var node = ShareLinks.Parse($"vless://{Id}@edge.example.com:8443?security=tls&sni=cdn.example.com&type=ws&path=%2Fws&host=h.example.com&flow=xtls-rprx-vision#My%20Node");
        Assert.Equal(("My Node", "edge.example.com", 8443, "vless", EngineKind.Xray), (node.Name, node.Host, node.Port, node.Protocol, node.Engine));
        var user = node.Outbound["settings"]!["vnext"]![0]!["users"]![0]!;
        Assert.Equal(Id, user["id"]!.ToString());
        Assert.Equal("xtls-rprx-vision", user["flow"]!.ToString());
        var stream = node.Outbound["streamSettings"]!;
        Assert.Equal("ws", stream["network"]!.ToString());
        Assert.Equal("/ws", stream["wsSettings"]!["path"]!.ToString());
        Assert.Equal("cdn.example.com", stream["tlsSettings"]!["serverName"]!.ToString());
        Assert.NotEmpty(node.Id);
    }

    [Fact]
    public void TrojanDefaultsToTlsAndPort443()
    {
        var node = ShareLinks.Parse("trojan://secret@t.example.com?mux=1#t");
        Assert.Equal(443, node.Port);
        Assert.Equal("secret", node.Outbound["settings"]!["servers"]![0]!["password"]!.ToString());
        Assert.Equal("tls", node.Outbound["streamSettings"]!["security"]!.ToString());
        Assert.Equal(8, (int)node.Outbound["mux"]!["concurrency"]!);
    }

    [Fact]
    public void VmessReadsItsBase64Json()
    {
        var body = $$"""{"v":"2","ps":"vm","add":"vm.example.com","port":"2053","id":"{{Id}}","aid":"0","net":"grpc","path":"svc","tls":"tls","sni":"s.example.com"}""";
        var node = ShareLinks.Parse("vmess://" + Base64Url(body));
        Assert.Equal(("vm", "vm.example.com", 2053, "vmess"), (node.Name, node.Host, node.Port, node.Protocol));
        Assert.Equal("svc", node.Outbound["streamSettings"]!["grpcSettings"]!["serviceName"]!.ToString());
        Assert.Throws<InvalidDataException>(() => ShareLinks.Parse("vmess://" + Base64Url(body.Replace(Id, "not-a-uuid"))));
    }

    [Fact]
    public void ShadowsocksAcceptsPlainAndBase64UserInfo()
    {
        var plain = ShareLinks.Parse("ss://aes-256-gcm:pa%3Ass@ss.example.com:8388#s");
        var wrapped = ShareLinks.Parse("ss://" + Base64Url("aes-256-gcm:pa:ss") + "@ss.example.com:8388#s");
        var whole = ShareLinks.Parse("ss://" + Base64Url("aes-256-gcm:pa:ss@ss.example.com:8388") + "#s");
        foreach (var node in new[] { plain, wrapped, whole })
        {
            var server = node.Outbound["settings"]!["servers"]![0]!;
            Assert.Equal(("aes-256-gcm", "pa:ss", 8388), (server["method"]!.ToString(), server["password"]!.ToString(), (int)server["port"]!));
        }
        Assert.Equal(plain.Id, wrapped.Id);
        Assert.Throws<NotSupportedException>(() => ShareLinks.Parse("ss://YWVzOnB3@ss.example.com:8388?plugin=obfs"));
        Assert.Throws<InvalidDataException>(() => ShareLinks.Parse("ss://aes:pw@ss.example.com"));
    }

    [Fact]
    public void Hysteria2BuildsASingBoxOutbound()
    {
        var node = ShareLinks.Parse("hy2://pw@hy.example.com:4443?sni=s.example.com&insecure=1&obfs=salamander&obfs-password=op#h");
        Assert.Equal((EngineKind.SingBox, "hysteria2"), (node.Engine, node.Protocol));
        Assert.Equal("hysteria2", node.Outbound["type"]!.ToString());
        Assert.Equal("pw", node.Outbound["password"]!.ToString());
        Assert.Equal("op", node.Outbound["obfs"]!["password"]!.ToString());
        Assert.True((bool)node.Outbound["tls"]!["insecure"]!);
    }

    [Fact]
    public void TuicSplitsUuidAndPasswordAtTheFirstColon()
    {
        var node = ShareLinks.Parse($"tuic://{Id}:p%3Aw@tu.example.com:443?alpn=h3,h2");
        Assert.Equal(("tuic", Id, "p:w", "bbr"), (node.Protocol, node.Outbound["uuid"]!.ToString(), node.Outbound["password"]!.ToString(), node.Outbound["congestion_control"]!.ToString()));
        Assert.Equal(2, node.Outbound["tls"]!["alpn"]!.AsArray().Count);
        Assert.Throws<InvalidDataException>(() => ShareLinks.Parse("tuic://nouuid:pw@tu.example.com:443"));
    }

    [Fact]
    public void UnsupportedOrBrokenLinksAreRejected()
    {
        Assert.Throws<NotSupportedException>(() => ShareLinks.Parse("http://example.com"));
        Assert.Throws<InvalidDataException>(() => ShareLinks.Parse("vless://not-a-uuid@v.example.com:443"));
        Assert.Throws<InvalidDataException>(() => ShareLinks.Parse($"vless://{Id}@v.example.com:443?security=reality"));
        Assert.Throws<NotSupportedException>(() => ShareLinks.Parse($"vless://{Id}@v.example.com:443?type=kcp"));
        Assert.Throws<NotSupportedException>(() => ShareLinks.Parse($"vless://{Id}@v.example.com:443?headerType=http"));
        Assert.Throws<InvalidDataException>(() => ShareLinks.Parse($"vless://{Id}@v.example.com:443?type=xhttp&extra=%5B1%5D"));
    }

    [Fact]
    public void QueryKeysIgnoreCaseAndTheLastValueWins()
    {
        var query = ShareLinks.Query("?SNI=a&sni=b&flag");
        Assert.Equal("b", query["sni"]);
        Assert.Equal("", query["FLAG"]);
    }
}
