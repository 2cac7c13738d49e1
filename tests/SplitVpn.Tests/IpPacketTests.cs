/*
 * Checks IpPacket against packets built byte by byte. Tcp4 and Udp6 write minimal IPv4/TCP and
 * IPv6/UDP headers, the latter optionally behind a fragment header. The tests check that parsing
 * reads ports, flags and payload offsets, and that flow keys put the chosen end first. They also
 * cover what parsing refuses, in-place rewriting, TCP reset replies and synthesized UDP replies.
 */
using System.Buffers.Binary;
using System.Net;
using SplitVpn.Core;
using SplitVpn.Windows;
using Xunit;

namespace SplitVpn.Tests;

public class IpPacketTests
{
    static readonly IPAddress App = IPAddress.Parse("192.0.2.10"), Server = IPAddress.Parse("198.51.100.5");

    /// <summary>An IPv4 TCP packet by hand: 20-byte IP header, 20-byte TCP header, payload.</summary>
    static byte[] Tcp4(byte flags, uint sequence, uint acknowledgement, byte[] payload, ushort fragment = 0)
    {
        var packet = new byte[40 + payload.Length];
        // 0x45 is IP version 4 with a 5-word (20-byte) header; byte 8 is the TTL and byte 9
        // protocol 6, TCP.
        packet[0] = 0x45;
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
        // The flags and fragment-offset word: 0x2000 sets More Fragments at offset 0, while 0x0010
        // means offset 16, a later fragment.
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(6), fragment);
        packet[8] = 128; packet[9] = 6;
        App.TryWriteBytes(packet.AsSpan(12), out _);
        Server.TryWriteBytes(packet.AsSpan(16), out _);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(20), 50000);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(22), 443);
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(24), sequence);
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(28), acknowledgement);
        // A data offset of 5 words gives a 20-byte TCP header. The flags are 0x02 for SYN, 0x10
        // for ACK and 0x18 for PSH+ACK.
        packet[32] = 5 << 4; packet[33] = flags;
        payload.CopyTo(packet, 40);
        return packet;
    }

    /// <summary>An IPv6 UDP packet by hand, optionally behind a fragment header.</summary>
    static byte[] Udp6(byte[] payload, ushort? fragmentOffset = null)
    {
        var extension = fragmentOffset is null ? 0 : 8;
        var packet = new byte[48 + extension + payload.Length];
        // Version 6; the payload length counts everything after the 40-byte base header, including
        // the 8-byte fragment header when present.
        packet[0] = 0x60;
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(4), (ushort)(8 + extension + payload.Length));
        // Next header 17 is UDP directly, 44 is a fragment header that then names UDP in its own
        // first byte.
        packet[6] = fragmentOffset is null ? (byte)17 : (byte)44; packet[7] = 64;
        IPAddress.Parse("2001:db8::10").TryWriteBytes(packet.AsSpan(8), out _);
        IPAddress.Parse("2001:db8::53").TryWriteBytes(packet.AsSpan(24), out _);
        if (fragmentOffset is { } offset)
        {
            packet[40] = 17;
            // The fragment offset sits above three low bits, and bit 0 is More Fragments, so
            // offset 0 here is a first fragment with more to come.
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(42), (ushort)((offset << 3) | 1));
        }
        var udp = 40 + extension;
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(udp), 40000);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(udp + 2), 53);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(udp + 4), (ushort)(8 + payload.Length));
        payload.CopyTo(packet, udp + 8);
        return packet;
    }

    [Fact]
    public void ParsesTcpOverIpv4AndKeysTheLocalEndFirst()
    {
        var packet = IpPacket.Parse(Tcp4(0x02, 1000, 0, []))!;
        // PayloadOffset 40 is the 20-byte IP header plus the 20-byte TCP header.
        Assert.Equal((6, 50000, 443, true, false, 1000u, false, 40), (packet.Protocol, packet.SourcePort, packet.DestinationPort, packet.Syn, packet.Reset, packet.Sequence, packet.Fragmented, packet.PayloadOffset));
        var outbound = new FlowKey(6, App, 50000, Server, 443);
        // Key(true) puts the packet's source first, and Key(false) swaps the two ends, so a reply
        // maps to the same flow.
        Assert.Equal(outbound, packet.Key(true));
        Assert.Equal(new FlowKey(6, Server, 443, App, 50000), packet.Key(false));
    }

    [Fact]
    public void ParsesUdpOverIpv6AndAFirstFragment()
    {
        var packet = IpPacket.Parse(Udp6("q"u8.ToArray()))!;
        Assert.Equal((17, IPAddress.Parse("2001:db8::10"), (ushort)53, 48), (packet.Protocol, packet.Source, packet.DestinationPort, packet.PayloadOffset));
        var first = IpPacket.Parse(Udp6("q"u8.ToArray(), fragmentOffset: 0))!;
        Assert.True(first.Fragmented);
        // The 8-byte fragment header moves the payload from 48 to 56.
        Assert.Equal(56, first.PayloadOffset);
    }

    [Fact]
    public void GivesNullForWhatItCannotRead()
    {
        var truncated = Tcp4(0x10, 1, 1, [1, 2, 3]);
        // Expected to be null: a packet one byte short of its stated length, ICMP (protocol 1), a
        // non-first IPv4 or IPv6 fragment, and version 5.
        Assert.Null(IpPacket.Parse(truncated[..^1]));
        var icmp = Tcp4(0x10, 1, 1, []);
        icmp[9] = 1;
        Assert.Null(IpPacket.Parse(icmp));
        Assert.Null(IpPacket.Parse(Tcp4(0x10, 1, 1, [], fragment: 0x0010)));
        Assert.Null(IpPacket.Parse(Udp6([], fragmentOffset: 3)));
        Assert.Null(IpPacket.Parse([0x50, .. new byte[39]]));
        Assert.True(IpPacket.Parse(Tcp4(0x10, 1, 1, [], fragment: 0x2000))!.Fragmented);
    }

    [Fact]
    public void RewriteChangesTheBytesInPlace()
    {
        var bytes = Tcp4(0x02, 1, 0, []);
        var packet = IpPacket.Parse(bytes)!;
        // Rewrite writes into the array that Parse was given, and the same IpPacket object reports
        // the new values.
        packet.Rewrite(Server, 10001, App, 12003);
        var again = IpPacket.Parse(bytes)!;
        Assert.Equal((Server, (ushort)10001, App, (ushort)12003), (again.Source, again.SourcePort, again.Destination, again.DestinationPort));
        Assert.Equal((Server, (ushort)12003), (packet.Source, packet.DestinationPort));
    }

    [Fact]
    public void ResetReplyAcknowledgesWhatThePacketCarried()
    {
        // The reset goes back from server to app; its sequence is the incoming ack, 777, and its
        // ack is 5000 plus the 3 payload bytes, 5003.
        var reset = IpPacket.Parse(IpPacket.Parse(Tcp4(0x18, 5000, 777, [1, 2, 3]))!.TcpResetReply())!;
        Assert.Equal((Server, (ushort)443, App, (ushort)50000), (reset.Source, reset.SourcePort, reset.Destination, reset.DestinationPort));
        Assert.True(reset.Reset);
        Assert.Equal(777u, reset.Sequence);
        Assert.Equal(5003u, BinaryPrimitives.ReadUInt32BigEndian(reset.Bytes.AsSpan(28)));
        var synReset = IpPacket.Parse(IpPacket.Parse(Tcp4(0x02, 5000, 0, []))!.TcpResetReply())!;
        // A bare SYN counts as one sequence number, so the ack is 5001.
        Assert.Equal(5001u, BinaryPrimitives.ReadUInt32BigEndian(synReset.Bytes.AsSpan(28)));
    }

    [Fact]
    public void UdpReplyComesFromTheRemoteEnd()
    {
        var key = new FlowKey(17, IPAddress.Parse("2001:db8::10"), 40000, IPAddress.Parse("2001:db8::53"), 53);
        var reply = IpPacket.Parse(IpPacket.UdpReply(key, "answer"u8.ToArray()))!;
        // UdpReply is built as coming from the key's remote end, so Key(false) recovers the
        // original key.
        Assert.Equal(key, reply.Key(false));
        Assert.Equal("answer"u8.ToArray(), reply.Bytes[reply.PayloadOffset..]);
        var reply4 = IpPacket.Parse(IpPacket.UdpReply(new FlowKey(17, App, 40000, Server, 53), [9]))!;
        // 29 bytes is a 20-byte IPv4 header, an 8-byte UDP header and the single payload byte.
        Assert.Equal((Server, App, 29), (reply4.Source, reply4.Destination, reply4.Bytes.Length));
    }
}
