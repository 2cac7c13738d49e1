/*
 * Turns a packaged app's path into a short key so two paths to the same package file compare
 * equal. The key is built from the text after a "pkg:" pattern with eight numeric groups. Matches
 * compares by file name, by exact path, or by this key.
 */
using System.Text.RegularExpressions;
namespace SplitVpn.Core;

public static class AppIdentity
{
    static readonly Regex Package = new(
        @"pkg:S-1-15-2-(\d+)-(\d+)-(\d+)-(\d+)-(\d+)-(\d+)-(\d+)-(\d+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Canonicalize a packaged app's path to a package-relative key so equality holds.
    public static string? PackageKey(string path)
    {
        var p = path.Replace('/', '\\');
        var pkg = Package.Match(p);
        if (!pkg.Success) return null;
        string rest = p[pkg.Index..];
        int cut = rest.IndexOf('\\');
        // Returns null when there is no separator after the pattern, or when any segment is empty,
        // "." or "..". A doubled or trailing backslash also gives null.
        if (cut <= 0 || rest.Split('\\').Any(s => s is "." or ".." or "")) return null;
        var match = Package.Match(rest[..cut]);
        // For example, "...\pkg:S-1-15-2-1-2-3-4-5-6-7-8\app\a.exe" yields "1-2\app\a.exe", since
        // only the first two groups are kept.
        return match.Success
            ? match.Groups[1].Value + "-" + match.Groups[2].Value + "\\" + rest[(cut + 1)..]
            : null;
    }

    public static bool Matches(AppRule rule, string path) =>
        rule.MatchName
            ? Path.GetFileName(rule.Path).Equals(Path.GetFileName(path), StringComparison.OrdinalIgnoreCase)
            : rule.Path.Equals(path, StringComparison.OrdinalIgnoreCase)
              || (PackageKey(rule.Path) is { } rulePackage && PackageKey(path) is { } opened
                  && rulePackage.Equals(opened, StringComparison.OrdinalIgnoreCase));
}
