using System.Net;

namespace SplitVpn.Core;

/// <summary>A flow with its local end first.</summary>
public record struct FlowKey(byte Protocol, IPAddress Local, ushort LocalPort, IPAddress Remote, ushort RemotePort);
