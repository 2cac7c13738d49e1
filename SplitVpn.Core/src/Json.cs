/*
 * Parses text into a JsonObject. Malformed JSON, a literal null, or valid JSON of another kind,
 * such as an array, all become InvalidDataException.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SplitVpn.Core;

public static class Json
{
    public static JsonObject Object(string text)
    {
        try { return JsonNode.Parse(text) as JsonObject ?? throw new InvalidDataException("JSON object expected."); }
        catch (JsonException error) { throw new InvalidDataException("JSON object expected.", error); }
    }
}
