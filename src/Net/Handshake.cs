using System.Security.Cryptography;

namespace NoQuarter.Net;

/// <summary>A token bucket: refills at a steady rate up to its burst, and starts full.</summary>
public sealed class TokenBucket
{
    private readonly double rate, burst;
    private double tokens, at;

    public TokenBucket(double ratePerSecond, double burst, double now)
    {
        rate = ratePerSecond;
        this.burst = burst;
        tokens = burst;
        at = now;
    }

    /// <summary>Refills to <paramref name="now"/>, then says whether <paramref name="amount"/> is there.</summary>
    public bool Has(double amount, double now)
    {
        // A clock that steps back refills nothing.
        if (now > at) { tokens = Math.Min(burst, tokens + (now - at) * rate); at = now; }
        return tokens >= amount;
    }

    public void Take(double amount) => tokens -= amount;
}

/// <summary>At most one reply per interval to each source, over at most a fixed number of sources.</summary>
public sealed class ReplyLimiter
{
    private readonly double interval;
    private readonly int maxSources;
    private readonly Dictionary<uint, double> lastReply = new Dictionary<uint, double>();

    public ReplyLimiter(double intervalSeconds, int maxSources)
    {
        interval = intervalSeconds;
        this.maxSources = maxSources;
    }

    public bool TryReply(uint address, double now)
    {
        if (lastReply.TryGetValue(address, out double last))
        {
            if (now - last < interval) return false;
        }
        // A full table answers no new source until Prune makes room.
        else if (lastReply.Count >= maxSources) return false;
        lastReply[address] = now;
        return true;
    }

    public void Prune(double now)
    {
        foreach (var kv in lastReply.Where(kv => now - kv.Value >= interval).ToList()) lastReply.Remove(kv.Key);
    }
}

/// <summary>
/// Stateless connect cookies: four bytes of time slot and twelve of an HMAC over the slot, the
/// address, the port and the nonce, keyed by a secret drawn per peer. A cookie verifies at the
/// same address, port and nonce within its slot or the next one.
/// </summary>
public sealed class ConnectCookies : IDisposable
{
    public const int Bytes = 16;
    private const double SlotSeconds = 10.0;
    private readonly HMACSHA256 mac;
    private readonly byte[] input = new byte[14];

    /// <summary>The cookies' key, 32 bytes drawn from the peer's own random source.</summary>
    public ConnectCookies(NoQuarter.Server.SecureRandom random)
    {
        byte[] key = new byte[32];
        for (int i = 0; i < key.Length; i += 4) BitConverter.TryWriteBytes(new Span<byte>(key, i, 4), random.NextUInt());
        mac = new HMACSHA256(key);
    }

    public void Write(BitWriter w, uint address, int port, uint nonce, double now)
    {
        uint slot = SlotOf(now);
        byte[] cookie = new byte[Bytes];
        for (int i = 0; i < 4; i++) cookie[i] = (byte)(slot >> (8 * i));
        Buffer.BlockCopy(Mac(slot, address, port, nonce), 0, cookie, 4, Bytes - 4);
        w.WriteBytes(cookie, 0, Bytes);
    }

    public bool Verify(byte[] cookie, uint address, int port, uint nonce, double now)
    {
        uint slot = (uint)(cookie[0] | cookie[1] << 8 | cookie[2] << 16 | cookie[3] << 24);
        uint current = SlotOf(now);
        if (slot != current && slot + 1 != current) return false;
        byte[] expected = Mac(slot, address, port, nonce);
        return CryptographicOperations.FixedTimeEquals(new ReadOnlySpan<byte>(cookie, 4, Bytes - 4), new ReadOnlySpan<byte>(expected, 0, Bytes - 4));
    }

    private static uint SlotOf(double now) => (uint)(long)Math.Floor(now / SlotSeconds);

    private byte[] Mac(uint slot, uint address, int port, uint nonce)
    {
        for (int i = 0; i < 4; i++)
        {
            input[i] = (byte)(slot >> (8 * i));
            input[4 + i] = (byte)(address >> (8 * i));
            input[8 + i] = (byte)(nonce >> (8 * i));
        }
        input[12] = (byte)port;
        input[13] = (byte)(port >> 8);
        return mac.ComputeHash(input);
    }

    public void Dispose() => mac.Dispose();
}

/// <summary>
/// The addresses that have proved they receive UDP, with what each may still spend: handshakes in
/// a window, live connections, denials. The table is bounded and never evicts a live entry.
/// </summary>
public sealed class SourceTable
{
    public const int MaxSources = 4096;
    private readonly double window;
    private readonly Dictionary<uint, Source> byAddress = new Dictionary<uint, Source>();

    public sealed class Source
    {
        public int LiveConnections;
        public double LastUsed;
        internal double WindowStart;
        internal int Handshakes;
        internal TokenBucket Denials;
    }

    public SourceTable(double handshakeWindowSeconds) { window = handshakeWindowSeconds; }

    public int Count => byAddress.Count;

    /// <summary>Null when the table is full and the address is not in it.</summary>
    public Source GetOrAdd(uint address, double now)
    {
        if (!byAddress.TryGetValue(address, out Source s))
        {
            if (byAddress.Count >= MaxSources) return null;
            // One denial a second, three at once.
            s = new Source { WindowStart = now, Denials = new TokenBucket(1, 3, now) };
            byAddress.Add(address, s);
        }
        s.LastUsed = now;
        return s;
    }

    /// <summary>Counts one handshake, unless the source already spent <paramref name="max"/> in this window.</summary>
    public bool TryCountHandshake(Source s, double now, int max)
    {
        if (now - s.WindowStart >= window) { s.WindowStart = now; s.Handshakes = 0; }
        if (s.Handshakes >= max) return false;
        s.Handshakes++;
        return true;
    }

    public static bool TryDeny(Source s, double now)
    {
        if (!s.Denials.Has(1, now)) return false;
        s.Denials.Take(1);
        return true;
    }

    /// <summary>Forgets sources with no live connection that have been quiet for a whole window.</summary>
    public void Prune(double now)
    {
        foreach (var kv in byAddress.Where(kv => kv.Value.LiveConnections <= 0 && now - kv.Value.LastUsed >= window).ToList())
            byAddress.Remove(kv.Key);
    }
}
