/*
 * Holds the client's listener ports, direct domains, app rules, mode, backend and kill-switch
 * settings. Validate checks the three ports, and Clone gives a copy whose lists can be edited
 * apart from the original.
 */
namespace SplitVpn.Core;

public sealed record AppRule(string Path, bool MatchName = false, bool Enabled = true, bool IncludeChildren = true);

public sealed class ClientSettings
{
    public int SocksPort { get; set; } = 12001;
    public int HttpPort { get; set; } = 12002;
    public int RedirectPort { get; set; } = 12003;
    public List<string> DirectDomains { get; set; } = [];
    public bool BlockQuic { get; set; } = true;
    public TrafficMode Mode { get; set; }
    public SplitBackend Backend { get; set; }
    public List<AppRule> Apps { get; set; } = [];
    public bool KillSwitch { get; set; } = true;
    public string TunnelDnsAddress { get; set; } = "1.1.1.1";

    public void Validate()
    {
        int[] ports = [SocksPort, HttpPort, RedirectPort];
        if (ports.Any(port => port is < 1024 or > 65535)) throw new InvalidDataException("Ports must be between 1024 and 65535.");
        // Distinct drops repeats, so ports 12001, 12001, 12003 give a count of two against a
        // length of three and are rejected.
        if (ports.Distinct().Count() != ports.Length) throw new InvalidDataException("Ports must differ.");
    }

    public ClientSettings Clone()
    {
        var copy = (ClientSettings)MemberwiseClone();
        copy.DirectDomains = [.. DirectDomains];
        // AppRule is a positional record with init-only properties, so the copy can share the
        // elements and only needs a new list.
        copy.Apps = [.. Apps];
        return copy;
    }
}
