using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using SplitVpn.Core;

namespace SplitVpn.Windows;

/// <summary>
/// A diverted IPv4 or IPv6 packet carrying TCP or UDP. Rewrites change Bytes in place; checksums
/// are left to WinDivert.CalculateChecksums.
/// </summary>
public sealed class IpPacket
{
    private readonly int transport, end;
    private readonly bool v6;

    public byte[] Bytes { get; }
    public byte Protocol { get; }
    public IPAddress Source { get; private set; }
    public IPAddress Destination { get; private set; }
    public ushort SourcePort { get; private set; }
    public ushort DestinationPort { get; private set; }
    public bool Syn { get; }
    public bool Reset { get; }
    public uint Sequence { get; }
    public bool Fragmented { get; }
    public int PayloadOffset { get; }

    private IpPacket(byte[] bytes, bool v6, byte protocol, int transport, int end, bool fragmented)
    {
        Bytes = bytes; this.v6 = v6; Protocol = protocol; this.transport = transport; this.end = end; Fragmented = fragmented;
        int address = v6 ? 8 : 12, size = v6 ? 16 : 4;
        Source = new IPAddress(bytes.AsSpan(address, size));
        Destination = new IPAddress(bytes.AsSpan(address + size, size));
        SourcePort = BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(transport));
        DestinationPort = BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(transport + 2));
        if (protocol == 6)
        {
            Sequence = BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(transport + 4));
            Syn = (bytes[transport + 13] & 0x02) != 0;
            Reset = (bytes[transport + 13] & 0x04) != 0;
            PayloadOffset = transport + (bytes[transport + 12] >> 4) * 4;
        }
        else PayloadOffset = transport + 8;
    }

    /// <summary>Null for anything but TCP or UDP over IP, a later fragment, or a truncated packet.</summary>
    public static IpPacket? Parse(byte[] bytes)
    {
        if (bytes.Length < 20) return null;
        int offset, end; byte protocol; bool fragmented = false;
        switch (bytes[0] >> 4)
        {
            case 4:
                offset = (bytes[0] & 0x0f) * 4;
                end = BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(2));
                if (offset < 20 || end < offset || end > bytes.Length) return null;
                protocol = bytes[9];
                var fragment = BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(6));
                fragmented = (fragment & 0x3fff) != 0;
                // Only the first fragment carries the ports.
                if ((fragment & 0x1fff) != 0) return null;
                break;
            case 6:
                if (bytes.Length < 40) return null;
                offset = 40;
                end = 40 + BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(4));
                if (end > bytes.Length) return null;
                protocol = bytes[6];
                // Hop-by-hop, routing and destination options are skipped; a fragment header marks
                // the packet, and a later fragment has no ports.
                while (protocol is 0 or 43 or 60 or 44)
                {
                    if (offset + 8 > end) return null;
                    var next = bytes[offset];
                    if (protocol == 44)
                    {
                        fragmented = true;
                        if ((BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(offset + 2)) & 0xfff8) != 0) return null;
                        offset += 8;
                    }
                    else offset += (bytes[offset + 1] + 1) * 8;
                    protocol = next;
                }
                break;
            default: return null;
        }
        if (protocol == 6 ? offset + 20 > end || offset + (bytes[offset + 12] >> 4) * 4 > end || bytes[offset + 12] >> 4 < 5
            : protocol != 17 || offset + 8 > end) return null;
        return new IpPacket(bytes, bytes[0] >> 4 == 6, protocol, offset, end, fragmented);
    }

    /// <summary>The flow with the local end first: the source when outbound, else the destination.</summary>
    public FlowKey Key(bool outbound) => outbound
        ? new(Protocol, Source, SourcePort, Destination, DestinationPort)
        : new(Protocol, Destination, DestinationPort, Source, SourcePort);

    public void Rewrite(IPAddress source, ushort sourcePort, IPAddress destination, ushort destinationPort)
    {
        int address = v6 ? 8 : 12, size = v6 ? 16 : 4;
        source.TryWriteBytes(Bytes.AsSpan(address, size), out _);
        destination.TryWriteBytes(Bytes.AsSpan(address + size, size), out _);
        BinaryPrimitives.WriteUInt16BigEndian(Bytes.AsSpan(transport), sourcePort);
        BinaryPrimitives.WriteUInt16BigEndian(Bytes.AsSpan(transport + 2), destinationPort);
        (Source, SourcePort, Destination, DestinationPort) = (source, sourcePort, destination, destinationPort);
    }

    /// <summary>
    /// A RST from the destination back to the source whose sequence is the packet's acknowledgement
    /// and which acknowledges what the packet carried, SYN and FIN counting one each.
    /// </summary>
    public byte[] TcpResetReply()
    {
        var flags = Bytes[transport + 13];
        var carried = (uint)(end - PayloadOffset) + ((flags & 0x02) != 0 ? 1u : 0) + ((flags & 0x01) != 0 ? 1u : 0);
        var reply = Build(6, Destination, Source, 20, out var tcp);
        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(tcp), DestinationPort);
        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(tcp + 2), SourcePort);
        BinaryPrimitives.WriteUInt32BigEndian(reply.AsSpan(tcp + 4), BinaryPrimitives.ReadUInt32BigEndian(Bytes.AsSpan(transport + 8)));
        BinaryPrimitives.WriteUInt32BigEndian(reply.AsSpan(tcp + 8), Sequence + carried);
        reply[tcp + 12] = 5 << 4;
        reply[tcp + 13] = 0x14; // RST and ACK
        return reply;
    }

    /// <summary>A UDP packet from the key's remote end to its local end.</summary>
    public static byte[] UdpReply(FlowKey key, byte[] payload)
    {
        var reply = Build(17, key.Remote, key.Local, 8 + payload.Length, out var udp);
        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(udp), key.RemotePort);
        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(udp + 2), key.LocalPort);
        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(udp + 4), (ushort)(8 + payload.Length));
        payload.CopyTo(reply, udp + 8);
        return reply;
    }

    /// <summary>An IP header for the source's family with a zeroed transport part of that length.</summary>
    private static byte[] Build(byte protocol, IPAddress source, IPAddress destination, int length, out int transport)
    {
        var v6 = source.AddressFamily == AddressFamily.InterNetworkV6;
        transport = v6 ? 40 : 20;
        var packet = new byte[transport + length];
        if (v6)
        {
            packet[0] = 0x60;
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(4), (ushort)length);
            packet[6] = protocol;
            packet[7] = 64;
        }
        else
        {
            packet[0] = 0x45;
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
            packet[6] = 0x40; // don't fragment
            packet[8] = 64;
            packet[9] = protocol;
        }
        int address = v6 ? 8 : 12, size = v6 ? 16 : 4;
        source.TryWriteBytes(packet.AsSpan(address, size), out _);
        destination.TryWriteBytes(packet.AsSpan(address + size, size), out _);
        return packet;
    }
}
