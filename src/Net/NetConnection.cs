using System.Net;

namespace NoQuarter.Net;

public enum ConnectionState : byte { Connecting, Connected, Disconnected }

/// <summary>
/// One end of a <see cref="NetPeer"/> link: its handshake state, and its two streams. Reliable
/// messages are cut into parts numbered in one ordered stream, resent until acknowledged and
/// delivered in order; unreliable ones go once. A message longer than a part is cut into fragments
/// and put back together at the other end within the <see cref="InboundLimits"/>.
/// <para>
/// A data packet, after the peer's header and token: its own number, the newest packet number
/// received, the next reliable part expected and a mask of the 32 after it that are held, then the
/// parts. A part: a reliable bit and a fragment bit, the part number (reliable) or the message
/// number (unreliable fragment), the fragment index and count, and the bytes.</para>
/// </summary>
public sealed class NetConnection
{
    private const int MaxQueuedParts = 4096;
    private const int MaxQueuedUnreliable = 256;
    private const int AckWindow = 32;
    private const double MinResendSeconds = 0.05, MaxResendSeconds = 1.0;

    public readonly IPEndPoint EndPoint;
    public ConnectionState State;
    public readonly double CreatedTime;
    /// <summary>Smoothed round trip in seconds, from acknowledged packets.</summary>
    public double RoundTrip { get; private set; }
    public string DisconnectReason;

    internal byte[] Hail = Array.Empty<byte>();
    internal uint Nonce, Token;
    internal byte[] Cookie;
    internal int ChallengesAnswered;
    internal double LastHandshakeSend, AcceptedTime, LastReceiveTime, LastAcceptSent;
    internal byte[] AcceptPayload;
    internal SourceTable.Source Source;
    internal bool AnyAcked;
    internal string PendingDropReason;

    private sealed class Part
    {
        public bool Reliable;
        public uint Number;          // the reliable part number, or the unreliable message number
        public int Index, Count;     // fragment index and count; Count 1 is a whole message
        public byte[] Data;
        public double LastSent = double.NegativeInfinity;
    }

    private sealed class Assembly
    {
        public double Started;
        public int Count, Received, Bytes;
        public byte[][] Pieces;
    }

    private readonly InboundLimits limits;
    private readonly TokenBucket packets, bytes;

    // sending
    private readonly List<Part> unacked = new List<Part>();     // sent or not, in part order
    private readonly Queue<Part> unreliable = new Queue<Part>();
    private uint nextPart, nextUnreliable, nextPacket = 1, lastAcked;
    private readonly double[] packetSentAt = new double[64];
    private double lastSend = double.NegativeInfinity;
    private double resendAfter = 0.2;

    // receiving
    private uint newestPacket;
    private ulong seen;             // bit i: packet newestPacket - i arrived
    private uint expectedPart;
    private readonly Dictionary<uint, Part> early = new Dictionary<uint, Part>();
    private Assembly reliableAssembly;
    private readonly Dictionary<uint, Assembly> unreliableAssemblies = new Dictionary<uint, Assembly>();
    private int bufferedBytes;
    private bool ackOwed;

    internal NetConnection(IPEndPoint endPoint, double now, InboundLimits inbound)
    {
        EndPoint = endPoint;
        CreatedTime = now;
        LastReceiveTime = now;
        limits = inbound;
        packets = new TokenBucket(inbound.PacketsPerSecond, inbound.PacketBurst, now);
        bytes = new TokenBucket(inbound.BytesPerSecond, inbound.ByteBurst, now);
    }

    public override string ToString() => EndPoint + " " + State;

    /// <summary>Cuts the message into parts of at most <paramref name="maxPartBytes"/>; false when the queue is full.</summary>
    internal bool Enqueue(byte[] message, Delivery delivery, int maxPartBytes)
    {
        int count = (message.Length + maxPartBytes - 1) / maxPartBytes;
        bool reliable = delivery == Delivery.Reliable;
        if (reliable && unacked.Count + count > MaxQueuedParts) return false;
        uint number = reliable ? 0 : nextUnreliable++;
        for (int i = 0; i < count; i++)
        {
            int at = i * maxPartBytes, length = Math.Min(maxPartBytes, message.Length - at);
            var data = new byte[length];
            Buffer.BlockCopy(message, at, data, 0, length);
            var part = new Part { Reliable = reliable, Number = reliable ? nextPart++ : number, Index = i, Count = count, Data = data };
            if (reliable) unacked.Add(part);
            else unreliable.Enqueue(part);
        }
        return true;
    }

    /// <summary>Unreliable traffic that piled up past the cap since the last flush loses its oldest parts.</summary>
    internal void BeginFlush()
    {
        while (unreliable.Count > MaxQueuedUnreliable) unreliable.Dequeue();
    }

    internal bool HasSomethingToSend(double now, double keepAliveSeconds)
        => ackOwed || unreliable.Count > 0 || now - lastSend >= keepAliveSeconds || unacked.Any(p => Due(p, now));

    private bool Due(Part p, double now) => now - p.LastSent >= resendAfter;

    internal void WriteDataPacket(BitWriter w, double now, int mtu)
    {
        uint seq = nextPacket++;
        packetSentAt[seq % packetSentAt.Length] = now;
        Wire.WriteU32(w, seq);
        Wire.WriteU32(w, newestPacket);
        w.WriteVarUInt(expectedPart);
        uint mask = 0;
        for (int i = 0; i < AckWindow; i++) if (early.ContainsKey(expectedPart + 1 + (uint)i)) mask |= 1u << i;
        Wire.WriteU32(w, mask);

        var chosen = new List<Part>();
        int room = mtu - w.ByteLength - 5;
        foreach (Part p in unacked)
        {
            if (!Due(p, now)) continue;
            int size = p.Data.Length + 16;
            if (size > room) break;
            room -= size;
            chosen.Add(p);
        }
        while (unreliable.Count > 0 && unreliable.Peek().Data.Length + 16 <= room)
        {
            room -= unreliable.Peek().Data.Length + 16;
            chosen.Add(unreliable.Dequeue());
        }
        w.WriteVarUInt((uint)chosen.Count);
        foreach (Part p in chosen)
        {
            w.WriteBool(p.Reliable);
            w.WriteBool(p.Count > 1);
            if (p.Reliable) Wire.WriteU32(w, p.Number);
            else if (p.Count > 1) w.WriteVarUInt(p.Number);
            if (p.Count > 1) { w.WriteVarUInt((uint)p.Index); w.WriteVarUInt((uint)p.Count); }
            w.WriteVarUInt((uint)p.Data.Length);
            w.WriteBytes(p.Data, 0, p.Data.Length);
            if (p.Reliable) p.LastSent = now;
        }
        lastSend = now;
        ackOwed = false;
    }

    /// <summary>The packet and byte budgets of this connection's inbound traffic.</summary>
    internal bool AdmitInbound(int length, double now)
    {
        if (!packets.Has(1, now) || !bytes.Has(length, now)) return false;
        packets.Take(1);
        bytes.Take(length);
        return true;
    }

    /// <summary>Takes one data packet; complete messages go to <paramref name="delivered"/>. A packet breaking the limits throws.</summary>
    internal void ReadDataPacket(BitReader r, double now, List<(byte[] Data, Delivery Delivery)> delivered)
    {
        uint seq = Wire.ReadU32(r);
        uint ack = Wire.ReadU32(r);
        uint ackNext = r.ReadVarUInt();
        uint mask = Wire.ReadU32(r);
        int count = (int)r.ReadVarUInt();
        if (count > 1024) throw new NetProtocolException($"{count} parts in one packet");
        var parts = new Part[count];
        for (int i = 0; i < count; i++) parts[i] = ReadPart(r);

        // A repeated packet, or one older than the 64 last, is dropped whole; a late one still
        // carries good parts, but only the newest carries the acks.
        if (seq > newestPacket)
        {
            seen = seq - newestPacket >= 64 ? 1 : seen << (int)(seq - newestPacket) | 1;
            newestPacket = seq;
            Acknowledged(ack, ackNext, mask, now);
        }
        else if (newestPacket - seq >= 64 || (seen >> (int)(newestPacket - seq) & 1) != 0) return;
        else seen |= 1UL << (int)(newestPacket - seq);
        LastReceiveTime = now;
        foreach (Part p in parts)
        {
            if (p.Reliable) TakeReliable(p, now, delivered);
            else TakeUnreliable(p, now, delivered);
        }
        if (parts.Any(p => p.Reliable)) ackOwed = true;
    }

    private Part ReadPart(BitReader r)
    {
        var p = new Part { Reliable = r.ReadBool(), Count = 1 };
        bool fragment = r.ReadBool();
        if (p.Reliable) p.Number = Wire.ReadU32(r);
        else if (fragment) p.Number = r.ReadVarUInt();
        if (fragment)
        {
            p.Index = (int)r.ReadVarUInt();
            p.Count = (int)r.ReadVarUInt();
            if (p.Count < 2 || p.Index >= p.Count) throw new NetProtocolException($"fragment {p.Index} of {p.Count}");
            if (p.Count > limits.MaxFragments) throw new NetProtocolException($"{p.Count} fragments is over {limits.MaxFragments}");
            if (!p.Reliable && !limits.AcceptUnreliableFragments) throw new NetProtocolException("an unreliable fragment");
        }
        int length = (int)r.ReadVarUInt();
        int max = p.Reliable ? limits.MaxReliableMessageBytes : limits.MaxUnreliableMessageBytes;
        if (length == 0 || length > max) throw new NetProtocolException($"a part of {length} bytes");
        p.Data = r.ReadBytes(length);
        return p;
    }

    private void Acknowledged(uint ack, uint ackNext, uint mask, double now)
    {
        if (ack != 0 && ack < nextPacket && ack > lastAcked)
        {
            AnyAcked = true;
            lastAcked = ack;
            // Only a recent packet's send time is still in the ring.
            if (nextPacket - ack <= packetSentAt.Length)
            {
                double sample = now - packetSentAt[ack % packetSentAt.Length];
                RoundTrip = RoundTrip == 0 ? sample : RoundTrip + (sample - RoundTrip) / 8;
                resendAfter = Math.Clamp(2 * RoundTrip + 0.02, MinResendSeconds, MaxResendSeconds);
            }
        }
        if (ackNext > nextPart) throw new NetProtocolException($"part {ackNext} acknowledged before it was sent");
        unacked.RemoveAll(p => p.Number < ackNext
            || (p.Number > ackNext && p.Number - ackNext <= AckWindow && (mask & 1u << (int)(p.Number - ackNext - 1)) != 0));
    }

    private void TakeReliable(Part p, double now, List<(byte[] Data, Delivery Delivery)> delivered)
    {
        if (p.Number < expectedPart || early.ContainsKey(p.Number)) return;
        if (p.Number != expectedPart)
        {
            // Held only within the window the acks can describe; the sender resends the rest.
            if (p.Number - expectedPart > AckWindow) return;
            Hold(p.Data.Length);
            early.Add(p.Number, p);
            return;
        }
        Assemble(p, now, delivered);
        while (early.Remove(expectedPart, out Part next))
        {
            bufferedBytes -= next.Data.Length;
            Assemble(next, now, delivered);
        }
    }

    /// <summary>Reliable parts come in order, so one message at a time is open.</summary>
    private void Assemble(Part p, double now, List<(byte[] Data, Delivery Delivery)> delivered)
    {
        expectedPart++;
        if (p.Count == 1 && reliableAssembly == null) { delivered.Add((p.Data, Delivery.Reliable)); return; }
        if (reliableAssembly == null)
        {
            if (p.Index != 0) throw new NetProtocolException($"a message starting at fragment {p.Index}");
            reliableAssembly = new Assembly { Started = now, Count = p.Count, Pieces = new byte[p.Count][] };
        }
        Assembly a = reliableAssembly;
        if (p.Count != a.Count || p.Index != a.Received) throw new NetProtocolException("fragments out of order");
        Add(a, p, Delivery.Reliable);
        if (a.Received == a.Count) { reliableAssembly = null; delivered.Add((Join(a), Delivery.Reliable)); }
    }

    private void TakeUnreliable(Part p, double now, List<(byte[] Data, Delivery Delivery)> delivered)
    {
        if (p.Count == 1) { delivered.Add((p.Data, Delivery.Unreliable)); return; }
        if (!unreliableAssemblies.TryGetValue(p.Number, out Assembly a))
        {
            if (unreliableAssemblies.Count + (reliableAssembly != null ? 1 : 0) >= limits.MaxOpenReassemblies)
                throw new NetProtocolException("too many messages open at once");
            a = new Assembly { Started = now, Count = p.Count, Pieces = new byte[p.Count][] };
            unreliableAssemblies.Add(p.Number, a);
        }
        if (p.Count != a.Count) throw new NetProtocolException("fragment counts disagree");
        if (a.Pieces[p.Index] != null) return;
        Add(a, p, Delivery.Unreliable);
        if (a.Received == a.Count)
        {
            unreliableAssemblies.Remove(p.Number);
            delivered.Add((Join(a), Delivery.Unreliable));
        }
    }

    private void Add(Assembly a, Part p, Delivery delivery)
    {
        int max = delivery == Delivery.Reliable ? limits.MaxReliableMessageBytes : limits.MaxUnreliableMessageBytes;
        if (a.Bytes + p.Data.Length > max) throw new NetProtocolException($"a message over {max} bytes");
        Hold(p.Data.Length);
        a.Pieces[p.Index] = p.Data;
        a.Bytes += p.Data.Length;
        a.Received++;
    }

    private void Hold(int length)
    {
        bufferedBytes += length;
        if (bufferedBytes > limits.MaxBufferedBytes) throw new NetProtocolException($"over {limits.MaxBufferedBytes} bytes held for reassembly");
    }

    private byte[] Join(Assembly a)
    {
        var message = new byte[a.Bytes];
        int at = 0;
        foreach (byte[] piece in a.Pieces) { Buffer.BlockCopy(piece, 0, message, at, piece.Length); at += piece.Length; }
        bufferedBytes -= a.Bytes;
        return message;
    }

    internal bool ReliableAssemblyStalled(double now)
        => reliableAssembly != null && now - reliableAssembly.Started > limits.ReliableReassemblySeconds;

    internal void ExpireUnreliableAssemblies(double now)
    {
        foreach (var kv in unreliableAssemblies.Where(kv => now - kv.Value.Started > limits.UnreliableReassemblySeconds).ToList())
        {
            bufferedBytes -= kv.Value.Bytes;
            unreliableAssemblies.Remove(kv.Key);
        }
    }
}
