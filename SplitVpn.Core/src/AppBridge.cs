/*
 * Immutable record pairing a port number with a Guid; equality compares both values.
 */
namespace SplitVpn.Core;

public sealed record AppBridge(int Port, Guid Id);
