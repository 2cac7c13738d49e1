using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace SplitVpn.Core;

public sealed class NodeProfile
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public string Protocol { get; set; } = "";
    public EngineKind Engine { get; set; }
    public JsonObject Outbound { get; set; } = new();
    /// <summary>A raw Xray config the node may carry.</summary>
    public JsonObject? RawXray { get; set; }

    /// <summary>The id is a hash of the content, so the same node imported twice keeps one id.</summary>
    public NodeProfile Identify()
    {
        Id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{Protocol}\0{Host}\0{Port}\0{Outbound.ToJsonString()}"))).ToLowerInvariant();
        return this;
    }
}
