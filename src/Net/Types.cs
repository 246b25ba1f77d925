namespace NoQuarter.Net;

/// <summary>Application messages, decoded by the caller.</summary>
public interface INetMessage
{
    MsgType Type { get; }
    /// <summary>
    /// Write and Read must handle the same fields in the same order.
    /// </summary>
    void Write(BitWriter w);
    void Read(BitReader r);
}

public interface IVarKeys
{
    ulong Digest { get; }
    bool TryGetHash(string key, out ushort hash);
    bool TryGetKey(ushort hash, out string key);
}
