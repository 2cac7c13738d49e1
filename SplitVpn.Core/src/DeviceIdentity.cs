using System.Text;
using System.Security.Cryptography;

namespace SplitVpn.Core;

public static class DeviceIdentity
{
    // Device ids are a prefixed SHA-256 of the hardware fingerprint;
    // changing the prefix changes every existing id.
    public static string Create(string hardware) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("phantom-vpn-device:v2\0" + hardware))).ToLowerInvariant();
    /// <summary>
    /// The display code uses at most the first 16 hex digits in groups of four, e.g.
    /// "ab12cd34ef56..." gives "VPN-AB12-CD34-EF56-..."; a shorter id yields fewer groups.
    /// </summary>
    public static string DisplayCode(string id) => "VPN-" + string.Join('-', id[..Math.Min(16, id.Length)].ToUpperInvariant().Chunk(4).Select(chunk => new string(chunk)));
}
