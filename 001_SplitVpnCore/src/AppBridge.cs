using System.Buffers;
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Nodes;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace SplitVpn.Core;

/// <summary>
/// Port and Id are value-compared, as with any record.
/// </summary>
public sealed record AppBridge(int Port, Guid Id);
