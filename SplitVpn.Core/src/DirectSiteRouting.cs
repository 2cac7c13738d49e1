/*
 * Adds direct-routing entries for user hosts to an engine's JSON config, mutating the given object
 * and returning it. Hosts are normalized and deduplicated first, and an empty result leaves the
 * config untouched. A route entry with a unique tag is appended. For SingBox, a DNS server is
 * prepended and rules carrying one of three managed tags are adjusted. Any other engine gets two
 * DNS servers inserted ahead of existing ones.
 */
using System.Text.Json.Nodes;

namespace SplitVpn.Core;

public static class DirectSiteRouting
{
    public static JsonObject Apply(JsonObject config, EngineKind engine, IEnumerable<string> input)
    {
        var hosts = DirectSites.NormalizeAll(input);
        if (hosts.Count == 0) return config;
        // A missing or non-array value here aborts with InvalidDataException before anything is
        // changed.
        var route = config[fa.ft.k()] as JsonArray ?? throw new InvalidDataException(fa.ft.ap());
        var tag = fa.ft.aQ();
        // Loops until no route entry carries the tag, retrying with a fixed prefix plus an
        // increasing counter, e.g. prefix1, then prefix2.
        for (int i = 0; route.Any(n => n?[fa.ft.d()]?.ToString() == tag);) tag = fa.ft.aq() + ++i;
        var managedTags = new HashSet<string>(new[] { fa.ft.h(), fa.ft.K(), fa.ft.w() });
        if (engine is EngineKind.SingBox)
        {
            route.Add(new JsonObject { [fa.ft.d()] = tag, [fa.ft.r()] = fa.ft.aR(), [fa.ft.t()] = new JsonObject() });
            var dns = config[fa.ft.ab()] as JsonObject;
            if (dns == null) config[fa.ft.ab()] = dns = new JsonObject();
            if (dns[fa.ft.aC()] is not JsonArray servers) dns[fa.ft.aC()] = servers = new JsonArray();
            // Inserted at index 0 so it precedes every existing server, listing the managed tags
            // and each host with a prefix.
            servers.Insert(0, new JsonObject { [fa.ft.g()] = fa.ft.ar(), [fa.ft.ac()] = new JsonArray([.. managedTags.Select(managed => JsonValue.Create(managed))]), [fa.ft.aS()] = new JsonArray([.. hosts.Select(host => JsonValue.Create(fa.ft.Fc() + host))]), [fa.ft.@as()] = tag });
            // Only object-valued rules whose tag is in managedTags are modified. The rules array
            // is assumed to exist.
            foreach (var rule in config[fa.ft.G()]!.AsArray().OfType<JsonObject>().Where(rule => managedTags.Contains(rule[fa.ft.d()]?.ToString() ?? fa.ft.BE())))
            {
                if (rule[fa.ft.o()] is not JsonObject action) rule[fa.ft.o()] = action = new JsonObject();
                action[fa.ft.P()] = true;
                action[fa.ft.R()] = true;
                action[fa.ft.aT()] = false;
                if (action[fa.ft.p()] is not JsonArray protocols) action[fa.ft.p()] = protocols = new JsonArray();
                // Each protocol is appended only if absent, so applying twice adds no duplicates.
                foreach (var protocol in new[] { fa.ft.j(), fa.ft.Q(), fa.ft.q() })
                    if (!protocols.Any(p => p?.ToString() == protocol)) protocols.Add(protocol);
            }
            return config;
        }
        route.Add(new JsonObject { [fa.ft.g()] = fa.ft.aO(), [fa.ft.d()] = tag });
        // Assumes this DNS object is already present in the config.
        var xrayDns = (JsonObject)config[fa.ft.L()]!;
        if (xrayDns[fa.ft.aC()] is not JsonArray xrayServers) xrayDns[fa.ft.aC()] = xrayServers = new JsonArray();
        xrayServers.Insert(0, new JsonObject { [fa.ft.aF()] = fa.ft.at(), [fa.ft.aU()] = new JsonArray(fa.ft.j(), fa.ft.Q(), fa.ft.q()), [fa.ft.au()] = fa.ft.aV() });
        // Inserted at index 1, right after the server above. Each host appears once bare and once
        // with a prefix.
        xrayServers.Insert(1, new JsonObject { [fa.ft.aS()] = new JsonArray([.. hosts.Select(host => JsonValue.Create(host))]), [fa.ft.av()] = new JsonArray([.. hosts.Select(host => JsonValue.Create(fa.ft.FB() + host))]), [fa.ft.aF()] = fa.ft.L(), [fa.ft.aG()] = tag });
        return config;
    }
}
