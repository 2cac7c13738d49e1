/*
 * Holds a set of trusted subscription hosts and a map that renames old hosts to new ones, and
 * checks subscription URLs against both. The constructor normalizes every host through Host and
 * rejects conflicting renames, rename cycles and chains that end outside the trusted set, so later
 * lookups need no such checks. ValidateUrl accepts only a strict HTTPS URL with a trusted host,
 * while ResolveUrl first follows the rename chain and rewrites the host. Parse reads bounded JSON,
 * and ToJson writes the same shape back.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
namespace SplitVpn.Core;

/// <summary>Strict app-owned policy for official subscription hosts and their exact canonical renewals.</summary>
public sealed class SubscriptionDomainPolicy
{
    public static readonly SubscriptionDomainPolicy BuiltIn = new(["subscribe.v2rayse.com", "api.skykiwi.com", "api.console.dog"]);
    private readonly HashSet<string> domains;
    private readonly Dictionary<string, string> migrations = new(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyCollection<string> Domains => domains.ToArray();
    private SubscriptionDomainPolicy(IEnumerable<string> values, IEnumerable<KeyValuePair<string,string>>? replacements = null)
    {
        domains = new HashSet<string>(values.Select(Host), StringComparer.OrdinalIgnoreCase);
        foreach (var replacement in replacements ?? [])
        {
            var oldHost = Host(replacement.Key); var newHost = Host(replacement.Value);
            // The same old host may repeat only with the same target; hosts are already
            // lowercased, so ordinal comparison suffices.
            if (migrations.TryGetValue(oldHost, out var existing) && existing != newHost) throw new InvalidDataException("duplicate domain migration target");
            migrations[oldHost] = newHost;
        }
        foreach (var start in migrations.Keys)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var current = start;
            // With a->b and b->a the walk revisits a and throws, while a self-mapping ends the
            // loop at once.
            while (migrations.TryGetValue(current, out var next) && next != current) { if (!seen.Add(current)) throw new InvalidDataException("cyclic domain migration"); current = next; }
            if (!domains.Contains(current)) throw new InvalidDataException("migration target is not trusted");
        }
    }
    private static string Host(string value)
    {
        // Blanks, names over 253 characters, surrounding spaces, a trailing dot, wildcards and URL
        // delimiters are refused before IDN mapping.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 253 || value != value.Trim() || value.EndsWith('.') || value.Contains('*') || value.IndexOfAny(['/', '\\', ':', '@', '?', '#']) >= 0) throw new InvalidDataException("unsafe subscription domain");
        // Internationalized names become their lowercase ASCII xn-- form, so stored keys and
        // comparisons use one spelling.
        string normalized; try { normalized = new IdnMapping().GetAscii(value).ToLowerInvariant(); } catch (ArgumentException) { throw new InvalidDataException("unsafe subscription domain"); }
        // Needs at least two labels, each 1 to 63 ASCII letters, digits or hyphens, with no hyphen
        // at either end; IP addresses fail the Dns check.
        if (Uri.CheckHostName(normalized) != UriHostNameType.Dns || !normalized.Contains('.') || normalized.Split('.').Any(l => l.Length is < 1 or > 63 || l.StartsWith('-') || l.EndsWith('-') || l.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c!='-'))) throw new InvalidDataException("unsafe subscription domain");
        return normalized;
    }
    private static Uri ParseUrl(string url)
    {
        // An explicit :443 still counts as the default port, which is why ResolveUrl keeps any
        // port text.
        if (url != url.Trim() || url.Any(char.IsControl) || url.Contains('\\') || !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || !Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.UserInfo != "" || !uri.IsDefaultPort || uri.Fragment != "") throw new InvalidDataException("unsafe subscription URL");
        Host(uri.IdnHost); return uri;
    }
    public Uri ValidateUrl(string url)
    {
        var uri = ParseUrl(url); var host = Host(uri.IdnHost);
        if (!domains.Contains(host)) throw new InvalidDataException("subscription domain rejected: " + host);
        return uri;
    }
    public Uri ResolveUrl(string url)
    {
        var host = Host(ParseUrl(url).IdnHost); var current = host;
        while (migrations.TryGetValue(current, out var next) && next != current) current = next;
        if (host == current) return ValidateUrl(url);
        var authorityStart = url.IndexOf("://", StringComparison.Ordinal) + 3;
        var authorityEnd = url.AsSpan(authorityStart).IndexOfAny('/', '?', '#');
        var end = authorityEnd < 0 ? url.Length : authorityStart + authorityEnd;
        var authority = url[authorityStart..end];
        var colon = authority.IndexOf(':');
        var replacement = url[..authorityStart] + current + (colon >= 0 ? authority[colon..] : "") + url[end..];
        return ValidateUrl(replacement);
    }
    /// <summary>
    /// Compact output with domains in ordinal order; SubscriptionPolicySource requires a fetched
    /// body to equal it exactly.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(new { version=1, domains = domains.Order(StringComparer.Ordinal).ToArray(), migrations });
    public static SubscriptionDomainPolicy Parse(string json)
    {
        // Limits are 64 KiB of UTF-8, nesting depth 4, version exactly 1 and 1 to 500 domains.
        if (Encoding.UTF8.GetByteCount(json) > 64 * 1024) throw new InvalidDataException("oversized domain policy");
        using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 4 });
        var root = document.RootElement;
        if (root.ValueKind is not JsonValueKind.Object || !root.TryGetProperty("version", out var version) || version.ValueKind is not JsonValueKind.Number || !version.TryGetInt32(out var value) || value is not 1 || !root.TryGetProperty("domains", out var array) || array.ValueKind is not JsonValueKind.Array || array.GetArrayLength() is < 1 or > 500) throw new InvalidDataException("invalid domain policy");
        // A property name repeated in any case rejects the whole document.
        if (root.EnumerateObject().GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1)) throw new InvalidDataException("duplicate domain policy property");
        var values = new List<string>();
        foreach (var item in array.EnumerateArray()) { if (item.ValueKind is not JsonValueKind.String) throw new InvalidDataException("invalid domain entry"); values.Add(item.GetString()!); }
        var replacements = new List<KeyValuePair<string,string>>();
        if (root.TryGetProperty("migrations", out var map))
        {
            if (map.ValueKind is not JsonValueKind.Object) throw new InvalidDataException("invalid domain migrations");
            // The count is checked before each add, so at most 500 migrations are read.
            foreach (var item in map.EnumerateObject()) { if (item.Value.ValueKind is not JsonValueKind.String || replacements.Count >= 500) throw new InvalidDataException("invalid domain migration"); replacements.Add(new(item.Name, item.Value.GetString()!)); }
        }
        return new SubscriptionDomainPolicy(values, replacements);
    }
}
