/*
 * Turns proxy share-link text into a NodeProfile whose Outbound is a JSON object. Parse hands
 * vmess and ss links to Vmess and Ss, and reads every other link with System.Uri. Hysteria2 and
 * TUIC links get a flat type/server/server_port/tls outbound with Engine set to SingBox. VLESS,
 * Trojan, VMess and Shadowsocks links get a protocol/settings outbound, and all but Shadowsocks
 * add a transport block built by Stream from a case-insensitive query dictionary, which Vmess
 * fills from its JSON fields. Unsupported features throw NotSupportedException, malformed data
 * throws InvalidDataException, and each path ends by returning p.Identify().
 */
using System.Text.Json.Nodes;

namespace SplitVpn.Core;

public static class ShareLinks
{
    public static string Decode64(string s)
    {
        // Maps the URL-safe alphabet back to standard base64, because Convert.FromBase64String
        // accepts only '+' and '/'.
        s = s.Trim().Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of four: a 6-character body becomes (6+3)/4*4 = 8 characters with two
        // '='. Invalid base64 throws FormatException.
        return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(s.PadRight((s.Length + 3) / 4 * 4, '=')));
    }

    /// <summary>
    /// Keys and values are percent-decoded and keys compare case-insensitively. Duplicate keys keep
    /// the last value and a pair with no '=' maps to empty, so "?a=1&amp;A=2&amp;b" yields a=2 and
    /// b="". '+' is not turned into a space.
    /// </summary>
    public static Dictionary<string, string> Query(string text) =>
        text.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2))
            .GroupBy(p => Uri.UnescapeDataString(p[0]), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => Uri.UnescapeDataString(g.Last().ElementAtOrDefault(1) ?? string.Empty), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The default is used only when the key is absent, so "sni=" returns "" rather than the
    /// fallback.
    /// </summary>
    private static string Get(this Dictionary<string, string> q, string k, string d = "") => q.GetValueOrDefault(k, d);
    /// <summary>
    /// Splits comma lists such as ALPN and drops empty entries, so "h2,,http/1.1" becomes
    /// ["h2","http/1.1"].
    /// </summary>
    private static JsonArray Strings(string s) => new(s.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => (JsonNode?)JsonValue.Create(x)).ToArray());

    public static NodeProfile Parse(string text)
    {
        text = text.Trim();
        // The vmess body is base64 JSON, not a host and port, so it is handled before new Uri is
        // attempted.
        if (text.StartsWith("vmess://", StringComparison.OrdinalIgnoreCase)) return Vmess(text[8..]);
        if (text.StartsWith("ss://", StringComparison.OrdinalIgnoreCase)) return Ss(text[5..]);
        // new Uri throws UriFormatException for text it cannot parse.
        var u = new Uri(text); var q = Query(u.Query); var scheme = u.Scheme.ToLowerInvariant();
        if (scheme is not ("vless" or "trojan" or "hysteria2" or "hy2" or "tuic")) throw new NotSupportedException("Unsupported link");
        // Uri reports -1 for these schemes when no port is written, so 443 is used.
        var port = u.Port > 0 ? u.Port : 443;
        var name = Uri.UnescapeDataString(u.Fragment.TrimStart('#'));
        var user = Uri.UnescapeDataString(u.UserInfo);
        // Protocol starts as the raw lower-cased scheme. The hy2 alias is normalised below only
        // for the sing-box branch.
        var p = new NodeProfile { Name = name, Host = u.IdnHost, Port = port, Protocol = scheme };

        if (scheme is "hy2" or "hysteria2" or "tuic")
        {
            p.Engine = EngineKind.SingBox;
            p.Protocol = scheme == "hy2" ? "hysteria2" : scheme;
            // server_name falls back to the link host when sni is absent.
            var stream = new JsonObject { ["enabled"] = true, ["server_name"] = q.Get("sni", u.IdnHost) };
            var insecure = q.Get("insecure");
            // Only the exact strings "1" and "true" enable insecure. "True" or "yes" leave it
            // false.
            stream["insecure"] = insecure is "1" or "true";
            if (q.ContainsKey("alpn")) stream["alpn"] = Strings(q["alpn"]);
            p.Outbound = new JsonObject { ["type"] = p.Protocol, ["tag"] = "proxy", ["server"] = p.Host, ["server_port"] = port, ["tls"] = stream };
            if (p.Protocol == "tuic")
            {
                // The split happens at the first colon only, so the TUIC password may itself
                // contain colons.
                var up = user.Split(':', 2);
                if (up.Length != 2 || !Guid.TryParse(up[0], out _)) throw new InvalidDataException("TUIC userinfo must be UUID:password");
                p.Outbound["uuid"] = up[0]; p.Outbound["password"] = up[1]; p.Outbound["congestion_control"] = q.Get("congestion_control", "bbr"); p.Outbound["udp_relay_mode"] = q.Get("udp_relay_mode", "native"); p.Outbound["zero_rtt_handshake"] = q.Get("zero_rtt_handshake") is "1" or "true";
            }
            else
            {
                p.Outbound["password"] = user;
                // Get returning non-empty guarantees the key exists, so the q["obfs"] indexer
                // cannot throw.
                if (q.Get("obfs") != "") p.Outbound["obfs"] = new JsonObject { ["type"] = q["obfs"], ["password"] = q.Get("obfs-password") };
            }
        }
        else
        {
            if (scheme == "vless" && !Guid.TryParse(user, out _)) throw new InvalidDataException("VLESS user id is not a UUID");
            // This writes into q so that Stream sees tls for Trojan links without an explicit
            // security parameter.
            if (scheme == "trojan" && !q.ContainsKey("security")) q["security"] = "tls";
            var vlessUser = new JsonObject { ["id"] = user, ["encryption"] = q.Get("encryption", "none") };
            if (q.Get("flow") != "") vlessUser["flow"] = q["flow"];
            var outbound = new JsonObject { ["address"] = p.Host, ["port"] = port };
            // VLESS nests the user under vnext/users; Trojan puts the password directly on the
            // server entry, so vlessUser is only used for VLESS.
            if (scheme == "vless") outbound["users"] = new JsonArray { vlessUser };
            else outbound["password"] = user;
            // Xray-style layout: VLESS servers go under settings.vnext and Trojan servers under
            // settings.servers, each with one entry.
            p.Outbound = new JsonObject { ["protocol"] = scheme, ["tag"] = "proxy", ["settings"] = new JsonObject { [scheme == "vless" ? "vnext" : "servers"] = new JsonArray { outbound } },
                ["streamSettings"] = Stream(q) };
            // Mux is enabled only by "true" or "1", with a fixed concurrency of 8.
            if (q.Get("mux") is "true" or "1") p.Outbound["mux"] = new JsonObject { ["enabled"] = true, ["concurrency"] = 8 };
        }
        return p.Identify();
    }

    private static NodeProfile Vmess(string enc)
    {
        var o = Json.Object(Decode64(enc));
        // Renames VMess JSON fields to share-link query names so Stream can be reused. net becomes
        // type, type becomes headerType, and a tls value other than "tls" becomes none. sni falls
        // back to host, and path also serves as the gRPC serviceName.
        var q = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["type"] = V(o, "net", "tcp"), ["security"] = V(o, "tls", "") == "tls" ? "tls" : "none",
            ["sni"] = V(o, "sni", V(o, "host", "")), ["host"] = V(o, "host", ""), ["path"] = V(o, "path", "/"), ["fp"] = V(o, "fp", "chrome"), ["alpn"] = V(o, "alpn", ""), ["serviceName"] = V(o, "path", ""), ["headerType"] = V(o, "type", "none")
        };
        var id = V(o, "id", ""); if (!Guid.TryParse(id, out _)) throw new InvalidDataException("VMess ID is not a UUID");
        // int.Parse throws FormatException when port is missing, because V then returns "".
        var port = int.Parse(V(o, "port", "")); if (port is < 1 or > 65535) throw new InvalidDataException("Invalid port");
        // alterId defaults to 0 and the cipher to "auto".
        var user = new JsonObject { ["id"] = id, ["alterId"] = int.Parse(V(o, "aid", "0")), ["security"] = V(o, "scy", "auto") };
        var p = new NodeProfile { Name = V(o, "ps", ""), Host = V(o, "add", ""), Port = port, Protocol = "vmess" };
        p.Outbound = new JsonObject { ["tag"] = "proxy", ["protocol"] = "vmess", ["settings"] = new JsonObject { ["vnext"] = new JsonArray { new JsonObject { ["address"] = V(o, "add", ""), ["port"] = port, ["users"] = new JsonArray { user } } } }, ["streamSettings"] = Stream(q) };
        return p.Identify();
    }

    private static NodeProfile Ss(string rest)
    {
        // The name after '#' is cut off first so that later '?' and '@' searches ignore it.
        var hash = rest.IndexOf('#'); var name = hash >= 0 ? Uri.UnescapeDataString(rest[(hash + 1)..]) : ""; if (hash >= 0) rest = rest[..hash];
        var qm = rest.IndexOf('?'); if (qm >= 0 && Query(rest[(qm + 1)..]).ContainsKey("plugin")) throw new NotSupportedException("SIP003 SS plugins are unsupported");
        // With no '@' left, the whole body is treated as base64 of "method:password@host:port".
        if (qm >= 0) rest = rest[..qm]; if (!rest.Contains('@')) rest = Decode64(rest); // SIP002 may be base64-wrapped
        // The last '@' marks the host. at < 1 rejects both a missing '@' and empty userinfo.
        var at = rest.LastIndexOf('@'); if (at < 1) throw new InvalidDataException("Invalid SS link");
        // Userinfo is either percent-encoded "method:password" or base64 of it. A missing colon
        // selects the base64 case.
        var up = Uri.UnescapeDataString(rest[..at]); if (!up.Contains(':')) up = Decode64(up);
        var pw = up.Split(':', 2); if (pw.Length != 2) throw new InvalidDataException("Invalid SS username:password");
        // A host with no port gives Port -1, which the next check rejects.
        var u = new Uri("tcp://" + rest[(at + 1)..]); // borrow URL parser for host/port
        if (u.Port is < 1 or > 65535) throw new InvalidDataException("Invalid port");
        var p = new NodeProfile { Name = name, Host = u.IdnHost, Port = u.Port, Protocol = "shadowsocks" };
        p.Outbound = new JsonObject { ["tag"] = "proxy", ["protocol"] = "shadowsocks", ["settings"] = new JsonObject { ["servers"] = new JsonArray { new JsonObject { ["address"] = u.IdnHost, ["port"] = u.Port,
            ["method"] = pw[0], ["password"] = pw[1] } } } };
        return p.Identify();
    }

    public static JsonObject Stream(Dictionary<string, string> q)
    {
        // Lower-cases the transport and maps aliases: tcp to raw, websocket to ws, splithttp to
        // xhttp.
        var type = q.Get("type", "tcp").ToLowerInvariant(); type = type == "tcp" ? "raw" : type == "websocket" ? "ws" : type == "splithttp" ? "xhttp" : type;
        if (type is not ("raw" or "ws" or "grpc" or "xhttp" or "httpupgrade")) throw new NotSupportedException("Unsupported transport");
        // security is not lower-cased, so "TLS" falls through to the Unsupported security
        // exception.
        var security = q.Get("security", "none");
        var s = new JsonObject { ["network"] = type, ["security"] = security };
        if (security == "tls")
        {
            // Each setting tries the short parameter name first and then the long one, for example
            // sni before serverName. fingerprint defaults to chrome.
            var tlsSettings = new JsonObject { ["serverName"] = q.Get("sni", q.Get("serverName")), ["fingerprint"] = q.Get("fp", q.Get("fingerprint", "chrome")) };
            var insecure = q.Get("allowInsecure", q.Get("insecure"));
            tlsSettings["allowInsecure"] = insecure is "true" or "1";
            if (q.Get("alpn") != "") tlsSettings["alpn"] = Strings(q["alpn"]);
            s["tlsSettings"] = tlsSettings;
        }
        else if (security == "reality")
        {
            if (q.Get("pbk", q.Get("publicKey")) == "") throw new InvalidDataException("REALITY public key is missing");
            // The REALITY public key is written under the "password" field name.
            s["realitySettings"] = new JsonObject { ["serverName"] = q.Get("sni", q.Get("serverName")), ["fingerprint"] = q.Get("fp", "chrome"), ["password"] = q.Get("pbk", q.Get("publicKey")), ["shortId"] = q.Get("sid", q.Get("shortId")), ["spiderX"] = q.Get("spx", q.Get("spiderX", "/")) };
        }
        else if (security != "none") throw new NotSupportedException("Unsupported security");
        switch (type)
        {
            // An absent host parameter yields an empty Host header rather than omitting it.
            case "ws": s["wsSettings"] = new JsonObject { ["path"] = q.Get("path", "/"), ["headers"] = new JsonObject { ["Host"] = q.Get("host") } }; break;
            // multiMode is true only for mode=multi. Any other or missing mode gives false.
            case "grpc": s["grpcSettings"] = new JsonObject { ["serviceName"] = q.Get("serviceName"), ["authority"] = q.Get("authority"), ["multiMode"] = q.Get("mode") == "multi" }; break;
            case "xhttp":
                var xhttpSettings = new JsonObject { ["path"] = q.Get("path", "/"), ["host"] = q.Get("host"), ["mode"] = q.Get("mode", "auto") };
                // extra holds an embedded JSON object, parsed with Json.Object and nested as-is.
                if (q.Get("extra") != "") xhttpSettings["extra"] = Json.Object(q["extra"]);
                s["xhttpSettings"] = xhttpSettings; break;
            case "httpupgrade": s["httpupgradeSettings"] = new JsonObject { ["path"] = q.Get("path", "/"), ["host"] = q.Get("host") }; break;
            // Raw TCP accepts only headerType none, so a VMess entry with type "http" is rejected.
            case "raw": if (q.Get("headerType", "none") != "none") throw new NotSupportedException("Header obfuscation is unsupported"); break;
        } return s;
    }

    /// <summary>
    /// A missing key or a JSON null yields the default. Other values, including numbers, come back
    /// as ToString text.
    /// </summary>
    private static string V(JsonObject o, string k, string defaultValue = "") => o[k]?.ToString() ?? defaultValue;
}
