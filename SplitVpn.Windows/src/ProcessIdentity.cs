/*
 * An immutable process record, whose creation time tells apart processes that reuse an id.
 */
namespace SplitVpn.Windows;

public sealed record ProcessIdentity(uint Pid, uint ParentPid, string Path, long Created);
