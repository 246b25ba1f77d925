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
