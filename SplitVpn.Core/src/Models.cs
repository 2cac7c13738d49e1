/*
 * Declares the option enums for traffic mode, split backend, probe method, status and metric, and
 * engine kind, plus a proxy-settings interface.
 */
namespace SplitVpn.Core;

public enum TrafficMode { SelectedApps, ExceptSelectedApps, AllTraffic }
public enum SplitBackend { WinDivert, SingBoxTun }
public enum ProbeMethod { KeepSecure, Https, Tcp, Icmp }
public enum ProbeStatus { NotMeasured, Queued, Measuring, Success, Unreachable, Unsupported, Error }
public enum ProbeMetric { None, Https, Tcp, Icmp }
public enum EngineKind { Xray, SingBox }

/// <summary>
/// Reading returns one snapshot, while user and service proxies are written through separate calls.
/// </summary>
public interface IProxySettings
{
    ProxySnapshot Read();
    void WriteUser(UserProxy value);
    void WriteServices(ServiceProxy value);
    void Notify();
    void FlushDns();
}
