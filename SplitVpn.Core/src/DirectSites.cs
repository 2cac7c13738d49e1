/*
 * Validates and canonicalizes user-entered host names, given either bare or as URLs. It also turns
 * lists or free text into an ordered, deduplicated list capped at MaxCount. Any invalid entry
 * throws InvalidDataException.
 */
using System.Globalization;
using System.IO;
using System.Net;

namespace SplitVpn.Core;

public static class DirectSites
{
    public const int MaxCount = 500;

    public static string Normalize(string input)
    {
        string value = input.Trim();
        // After trimming, input must be 1 to 2048 characters long.
        if (value.Length is > 2048 or 0) throw new InvalidDataException(fa.ft.aW());
        if (value.StartsWith(fa.ft.aw(), StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith(fa.ft.aX(), StringComparison.OrdinalIgnoreCase))
        {
            // URL forms must parse as absolute and carry no user info, and only the IDN host is
            // kept.
            if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.UserInfo.Length != 0)
                throw new InvalidDataException(fa.ft.ax());
            value = uri.IdnHost;
        }
        if (value.StartsWith(fa.ft.aY())) value = value[2..];
        // A single trailing dot is dropped, e.g. "example.com." becomes "example.com".
        if (value.EndsWith('.')) value = value[..^1];
        // Unicode labels are mapped to ASCII, then lowercased, e.g. "Example.COM" ends as
        // "example.com".
        try { value = new IdnMapping().GetAscii(value).ToLowerInvariant(); }
        catch (ArgumentException) { throw new InvalidDataException(fa.ft.ay()); }
        // Rejects IP literals, dotless names, and names over 253 characters. Also rejects labels
        // that are empty, over 63 characters, hyphen-edged, or contain anything but ASCII letters,
        // digits and hyphens.
        if (value.Length > 253 || IPAddress.TryParse(value, out _) || !value.Contains('.') ||
            value.Split('.').Any(a => a.Length is 0 or > 63 || a[0] == '-' || a[^1] == '-' || a.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-')))
            throw new InvalidDataException(fa.ft.aZ());
        return value;
    }

    /// <summary>
    /// Splits on CR, LF, commas and semicolons, trimming entries and dropping empty ones.
    /// </summary>
    public static List<string> Parse(string text) => NormalizeAll(text.Split(['\r', '\n', ',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    public static List<string> NormalizeAll(IEnumerable<string> values)
    {
        var hosts = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var value in values)
        {
            string host = Normalize(value);
            if (seen.Add(host)) hosts.Add(host);
            // Duplicates are skipped case-insensitively and are not counted. Exactly 500 distinct
            // hosts pass, and the 501st throws.
            if (hosts.Count > MaxCount) throw new InvalidDataException(fa.ft.az() + MaxCount + fa.ft.BA());
        }
        return hosts;
    }
}
