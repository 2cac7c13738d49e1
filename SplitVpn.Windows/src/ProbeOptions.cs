/*
 * Holds the settings for a latency probe, with a timeout of 10 seconds and a batch size of 20
 * unless set otherwise, and rejects unusable values.
 */
using SplitVpn.Core;

namespace SplitVpn.Windows;

public sealed class ProbeOptions
{
    public ProbeMethod Method { get; init; }
    public int TimeoutSeconds { get; init; } = 10;
    public int BatchSize { get; init; } = 20;

    /// <summary>
    /// Throws before any probing starts when either value is zero or negative; for example, a
    /// TimeoutSeconds of 0 fails here.
    /// </summary>
    public void Validate()
    {
        if (TimeoutSeconds < 1) throw new ArgumentOutOfRangeException(nameof(TimeoutSeconds));
        if (BatchSize < 1) throw new ArgumentOutOfRangeException(nameof(BatchSize));
    }
}

/// <summary>Times in milliseconds; null where a measurement got no answer.</summary>
public sealed record ProbeResult(ProbeOptions Options, int? ProxyMs, int? TcpMs, int? IcmpMs);
