/*
 * Carries node profiles, warning messages and an optional source URL.
 */
namespace SplitVpn.Core;

public sealed record SubscriptionResult(List<NodeProfile> Nodes, List<string> Warnings)
{
    public string? SourceUrl { get; init; }
}
