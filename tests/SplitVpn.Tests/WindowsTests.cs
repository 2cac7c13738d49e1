using System.IO.Compression;
using System.Net;
using SplitVpn.Windows;
using Xunit;

namespace SplitVpn.Tests;

public class DivertAddressTests
{
    [Fact]
    public void FlagBitsReadAndWriteOnlyTheirOwnBits()
    {
        // 0x0703 puts 7 in bits 8–15, which Event reads. Outbound is bit 17 (0x20000) and IPv6 is
        // bit 20 (0x100000), so toggling Outbound must leave the other bits as they are.
        var address = new DivertAddress { Flags = 0x0000_0703 };
        Assert.Equal(7, address.Event);
        Assert.False(address.Outbound);
        address.Outbound = true;
        Assert.Equal(0x0002_0703u, address.Flags);
        address.Flags |= 0x0010_0000;
        Assert.True(address.IPv6);
        address.Outbound = false;
        Assert.Equal(0x0010_0703u, address.Flags);
    }

    [Fact]
    public void FlowTurnsMappedAddressesBackToIpv4()
    {
        // Host-order words, the last the most significant: ::ffff:192.0.2.7 and 2001:db8::1.
        var address = new DivertAddress
        {
            Protocol = 6, LocalPort = 50000, RemotePort = 443,
            L0 = 0xC000_0207, L1 = 0x0000_FFFF,
            R0 = 1, R3 = 0x2001_0DB8,
        };
        Assert.Equal(new SplitVpn.Core.FlowKey(6, IPAddress.Parse("192.0.2.7"), 50000, IPAddress.Parse("2001:db8::1"), 443), address.Flow);
    }
}

public class TrafficStatsTests
{
    [Fact]
    public void TotalsAddEveryAppAndPathsIgnoreCase()
    {
        var stats = new TrafficStats();
        stats.Add(@"C:\App\a.exe", 100, true);
        stats.Add(@"c:\app\A.EXE", 50, false);
        stats.Add(@"C:\b.exe", 7, true);
        Assert.Equal(2, stats.Apps.Count);
        // 100 + 7 = 107 bytes flagged true and 50 flagged false.
        Assert.Equal((107L, 50L), stats.Totals());
    }
}

public class DiagnosticLogTests
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own temp root.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory().FullName;
    string Active => Path.Combine(root, "polaris-support", "diagnostics.ndjson");

    [Fact]
    public void WritesCodesAndErrorTypesButDropsFreeText()
    {
        var log = new DiagnosticLog(root);
        log.Write("split.start_ok");
        log.Write("split.failed", new IOException("C:\\secret path"));
        log.Write("free text with spaces");
        // A code one character too long is dropped like free text.
        log.Write(new string('a', 81));
        var lines = File.ReadAllLines(Active);
        Assert.Equal(2, lines.Length);
        Assert.EndsWith("\tsplit.start_ok\t\t", lines[0]);
        Assert.Contains("\tIOException\t", lines[1]);
        Assert.DoesNotContain("secret", lines[1]);
    }

    [Fact]
    public void RotatesPastOneMebibyteAndExportsAZip()
    {
        var log = new DiagnosticLog(root);
        // This is one byte past 1 MiB (1_048_576), so the next write rotates: .1 moves to .2, the
        // full file becomes .1, and a fresh active file gets the single new line.
        File.WriteAllText(Active, new string('x', 1_048_577));
        File.WriteAllText(Active + ".1", "older");
        log.Write("after.rotation");
        Assert.Equal("older", File.ReadAllText(Active + ".2"));
        Assert.Equal(1_048_577, new FileInfo(Active + ".1").Length);
        Assert.Single(File.ReadAllLines(Active));
        var zip = Path.Combine(root, "export.zip");
        log.Export(zip);
        using var archive = ZipFile.OpenRead(zip);
        Assert.Equal(["diagnostics.ndjson", "diagnostics.ndjson.1", "diagnostics.ndjson.2"], archive.Entries.Select(e => e.Name).Order());
    }
}

public class AppTests
{
    [Fact]
    public async Task ARefusedShareLinkEndsTheStartWithCodeOne() =>
        Assert.Equal(1, await App.Main(["vless://not-a-uuid@h.example:1", "app.exe"]));
}
