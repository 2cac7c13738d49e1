/*
 * Serializes firewall changes behind one lock: blocking the given paths is handed to a
 * DynamicNetworkGuard, while a relay allow rule is added through the Windows Firewall COM API.
 * Clear disposes the guard, then deletes every firewall rule whose name starts with the per-user
 * prefix, plus the relay rule when asked. Each COM object obtained is released in a finally block,
 * so a failing call does not leave references held.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace SplitVpn.Windows;

public sealed class EmergencyFirewall
{
    private readonly object gate = new();
    private readonly DynamicNetworkGuard dynamicGuard = new();
    /// <summary>
    /// The current user's SID makes rule names differ between accounts, so Clear under one account
    /// does not match another account's rules.
    /// </summary>
    private readonly string prefix = "SplitVPN-Kill-v1-" + WindowsIdentity.GetCurrent().User!.Value + "-";
    private readonly string relayName = "SplitVPN-Relay-v1-" + WindowsIdentity.GetCurrent().User!.Value;

    /// <summary>
    /// Passing true makes an unknown ProgID throw instead of yielding null.
    /// </summary>
    private static dynamic Factory(string progId) =>
        Activator.CreateInstance(Type.GetTypeFromProgID(progId, true)!)!;

    private static void Release(object? value)
    {
        // Null and non-COM values are ignored; FinalReleaseComObject drops every reference the
        // runtime wrapper holds.
        if (value is not null && Marshal.IsComObject(value))
            Marshal.FinalReleaseComObject(value);
    }

    public void Block(IEnumerable<string> paths)
    {
        lock (gate) dynamicGuard.Block(paths);
    }

    public void AllowRelay(string executable, int port)
    {
        lock (gate)
        {
            dynamic? policy = null;
            dynamic? rules = null;
            dynamic? rule = null;
            try
            {
                policy = Factory("HNetCfg.FwPolicy2");
                rules = policy.Rules;
                rule = Factory("HNetCfg.FWRule");
                rule.Name = relayName;
                rule.Description = "SplitVPN relay";
                rule.ApplicationName = executable;
                rule.Protocol = 6;        // TCP
                // The firewall API takes ports as text, so port 8080 is stored as "8080".
                rule.LocalPorts = port.ToString();
                rule.Direction = 1;
                rule.Profiles = 0x7fffffff;
                rule.Action = 1;          // Allow
                rule.Enabled = true;
                rules.Add(rule);
            }
            finally { Release(rule); Release(rules); Release(policy); }
        }
    }

    public void Clear(bool includeRelay = false)
    {
        lock (gate)
        {
            dynamicGuard.Dispose();
            dynamic? policy = null;
            dynamic? rules = null;
            try
            {
                policy = Factory("HNetCfg.FwPolicy2");
                rules = policy.Rules;
                // Names are gathered first and removed after the loop, so the rules collection is
                // not changed while it is being enumerated.
                List<string> names = [];
                foreach (var item in rules)
                {
                    try
                    {
                        // Each enumerated rule is released even when reading its name throws.
                        string name = item.Name;
                        if (name.StartsWith(prefix, StringComparison.Ordinal) ||
                            (includeRelay && name == relayName))
                            names.Add(name);
                    }
                    finally { Release(item); }
                }
                foreach (var name in names) rules.Remove(name);
            }
            finally { Release(rules); Release(policy); }
        }
    }
}
