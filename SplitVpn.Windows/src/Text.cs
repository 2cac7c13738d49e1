namespace SplitVpn.Windows;

/// <summary>The app's text table in English and Czech; any other language gets English.</summary>
public static class Text
{
    private static readonly Dictionary<string, Dictionary<string, string>> Tables = new(StringComparer.OrdinalIgnoreCase)
    {
        ["en"] = new() { ["latencyBatchSize"] = "Too many servers to measure at once." },
        ["cs"] = new() { ["latencyBatchSize"] = "Příliš mnoho serverů k měření najednou." },
    };

    public static string Get(string language, string key) =>
        (Tables.GetValueOrDefault(language) ?? Tables["en"])[key];
}
