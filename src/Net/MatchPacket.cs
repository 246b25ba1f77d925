/*
 * Carries a MsgType, a MatchSerial and raw Data; a default instance has null Data.
 */
using System.Security.Cryptography;

namespace NoQuarter.Net;

public struct MatchPacket
{
    public MsgType Type;
    public ushort MatchSerial;
    public byte[] Data;
}
