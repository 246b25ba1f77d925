/*
 * Turns messages into byte arrays and checks and decodes arrays that arrive. Ordinary messages
 * start with one type byte. Match traffic also puts the MatchWire's serial right after that byte,
 * so it can only be encoded or decoded with that MatchWire. TryDecode first checks the header: the
 * type must be known, the array must fit that type's size cap, and the direction and delivery must
 * match. It then reads an ordinary body into an Envelope, while a match packet is passed on whole
 * for TryDecodeMatch. Hello and LAN adverts carry no type byte and are capped at 512 bytes, and
 * every decode path ends in CheckEnd.
 */
namespace NoQuarter.Net;

// Encodes and decodes the messages both ends exchange.
public static class MessageCodec {
    public static byte[] Encode<T>(in T message) where T : struct, INetMessage {
        MessageInfo info = MessageInfo.Get(((INetMessage)message).Type);
        // Match traffic needs a serial and quantization from a MatchWire, so it is refused here
        // instead of being written without them.
        if (info.IsMatchTraffic)
            throw new ArgumentException($"{info.Type} is match traffic: encode it with its MatchWire");
        // Layout is the type byte followed by the body; Finish then holds the result to the type's
        // own maximum size.
        var w = new BitWriter(64);
        w.WriteByte((byte)info.Type);
        ((INetMessage)message).Write(w);
        return Finish(w, info);
    }

    public static byte[] Encode<T>(in T message, MatchWire wire) where T : IMatchMessage {
        if (wire == null) throw new ArgumentNullException(nameof(wire));
        MessageInfo info = MessageInfo.Get(message.Type);
        if (!info.IsMatchTraffic) throw new ArgumentException($"{info.Type} is not match traffic");
        var w = new BitWriter(256);
        w.WriteByte((byte)info.Type);
        // The serial sits at byte offset 1. TryDecode reads it from there, and TryDecodeMatch
        // skips past it before reading the body.
        w.WriteUShort(wire.MatchSerial);
        ((IMatchMessage)message).Write(w, wire);
        return Finish(w, info);
    }

    // One envelope arrives at a time and the caller switches on its Type.
    public static bool TryDecode(byte[] data, Delivery delivery, Side receiver, out Envelope message, out string error) {
        message = default;
        // CheckHeader returns null when the header passes, and sets info from the type byte.
        error = CheckHeader(data, delivery, receiver, out MessageInfo info);
        if (error != null) return false;
        message.Type = info.Type;
        try {
            // Reading starts past the type byte.
            var r = new BitReader(data, 1);
            if (info.IsMatchTraffic) {
                // Match traffic is handed over whole with its MatchSerial and decoded later
                // with TryDecodeMatch.
                message.Match = new MatchPacket { Type = info.Type, MatchSerial = r.ReadUShort(), Data = data };
                return true;
            }
            ReadBody(r, ref message);
            CheckEnd(r);
            return true;
        } catch (Exception ex) {
            // Any failure while reading, including a trailing-byte error from CheckEnd, clears the
            // envelope so the caller never sees a half-filled one.
            message = default;
            error = info.Type + ": " + ex.Message;
            return false;
        }
    }

    // Decodes a match packet into an existing instance. A packet from another match is reported
    // as Stale, apart from Invalid.
    public static MatchDecode TryDecodeMatch<T>(in MatchPacket packet, MatchWire wire, ref T into, out string error) where T : IMatchMessage {
        if (wire == null) throw new ArgumentNullException(nameof(wire));
        if (into == null) throw new ArgumentNullException(nameof(into));
        // Passing a packet into an instance of a different type is a caller error, so it throws
        // instead of returning Invalid.
        if (packet.Type != into.Type)
            throw new ArgumentException($"a {packet.Type} packet cannot decode into a {into.Type}");
        error = null;
        // The serial is compared before the body is read, so a packet from an earlier match costs
        // no decoding. For example, serial 7 against a wire at 8 returns Stale.
        if (packet.MatchSerial != wire.MatchSerial) {
            error = $"{packet.Type}: match {packet.MatchSerial} is not the current match {wire.MatchSerial}";
            return MatchDecode.Stale;
        }
        try {
            var r = new BitReader(packet.Data, 1);
            // The serial was already compared through packet.MatchSerial; this read only moves the
            // reader past it.
            r.ReadUShort();
            into.Read(r, wire);
            CheckEnd(r);
            return MatchDecode.Ok;
        } catch (Exception ex) {
            error = packet.Type + ": " + ex.Message;
            return MatchDecode.Invalid;
        }
    }

    // ---- Hello and the LAN advert: no type header, and their own size cap ----

    public static byte[] EncodeHello(in Hello hello) {
        var w = new BitWriter(160);
        Hello m = hello;
        m.Write(w);
        // This cap equals the one TryDecodeHello uses, so a Hello that encodes without error will
        // not be refused by the decoder for its size.
        if (w.ByteLength > 512)
            throw new InvalidOperationException($"Hello encoded to {w.ByteLength} bytes, over 512");
        return w.ToArray();
    }

    public static bool TryDecodeHello(byte[] hail, out Hello hello, out string error) {
        Hello result = default;
        // The lambda fills the local result, and it reaches hello only when the whole read and the
        // end check succeed.
        bool ok = TryReadPayload(hail, 512, "hello", r => { result.Read(r); }, out error);
        hello = ok ? result : default;
        return ok;
    }

    public static byte[] EncodeLanAdvert(in LanAdvert advert) {
        var w = new BitWriter(256);
        LanAdvert m = advert;
        m.Write(w);
        if (w.ByteLength > 512)
            throw new InvalidOperationException($"LanAdvert encoded to {w.ByteLength} bytes, over 512");
        return w.ToArray();
    }

    public static bool TryDecodeLanAdvert(byte[] data, out LanAdvert advert, out string error) {
        LanAdvert result = default;
        bool ok = TryReadPayload(data, 512, "lan advert", r => { result.Read(r); }, out error);
        advert = ok ? result : default;
        return ok;
    }

    private static bool TryReadPayload(byte[] data, int maxBytes, string what, Action<BitReader> read, out string error) {
        error = null;
        // A null or empty array and an oversized one each get their own message; when the array is
        // too big, nothing is read.
        if (data == null || data.Length == 0) error = "no " + what;
        else if (data.Length > maxBytes) error = $"{what} of {data.Length} bytes is over {maxBytes}";
        if (error != null) return false;
        try {
            // The reader starts at offset 0 because these payloads have no type byte.
            var r = new BitReader(data);
            read(r);
            CheckEnd(r);
            return true;
        } catch (Exception ex) {
            error = what + ": " + ex.Message;
            return false;
        }
    }

    private static byte[] Finish(BitWriter w, MessageInfo info) {
        // An oversized message throws on the sending side; it is not cut short, since the receiver
        // would reject it in CheckHeader anyway.
        if (w.ByteLength > info.MaxBytes)
            throw new InvalidOperationException($"{info.Type} encoded to {w.ByteLength} bytes, over its maximum of {info.MaxBytes}");
        return w.ToArray();
    }

    private static string CheckHeader(byte[] data, Delivery delivery, Side receiver, out MessageInfo info) {
        info = default;
        if (data == null || data.Length == 0) return "empty message";
        // The type must be known before its size cap can be looked up, so this check comes before
        // the length check.
        if (!MessageInfo.TryGet((MsgType)data[0], out info)) return $"unknown message type {data[0]}";
        if (data.Length > info.MaxBytes) return $"{info.Type}: {data.Length} bytes is over its maximum of {info.MaxBytes}";
        if (!info.IsReceivedBy(receiver)) return $"{info.Type}: wrong direction";
        // Delivery must equal the type's declared delivery exactly; a message that arrives on the
        // other channel is rejected.
        if (info.Delivery != delivery) return $"{info.Type}: must arrive {info.Delivery}";
        return null;
    }

    private static void ReadBody(BitReader r, ref Envelope m) {
        // Each case reads into the Envelope field named for its type. Match types never get here,
        // because TryDecode returns before this call. A known type with no case throws, and
        // TryDecode reports that as an error.
        switch (m.Type) {
            case MsgType.ServerWelcome:    m.ServerWelcome.Read(r); break;
            case MsgType.ServerNotice:     m.ServerNotice.Read(r); break;
            case MsgType.CommandResult:    m.CommandResult.Read(r); break;
            case MsgType.OnlineCount:      m.OnlineCount.Read(r); break;
            case MsgType.ChatSend:         m.ChatSend.Read(r); break;
            case MsgType.ChatLines:        m.ChatLines.Read(r); break;
            case MsgType.ListGames:        m.ListGames.Read(r); break;
            case MsgType.GameList:         m.GameList.Read(r); break;
            case MsgType.ListGameTypes:    m.ListGameTypes.Read(r); break;
            case MsgType.GameTypeList:     m.GameTypeList.Read(r); break;
            case MsgType.CreateGame:       m.CreateGame.Read(r); break;
            case MsgType.JoinGame:         m.JoinGame.Read(r); break;
            case MsgType.QuickMatch:       m.QuickMatch.Read(r); break;
            case MsgType.LeaveGame:        m.LeaveGame.Read(r); break;
            case MsgType.GameJoined:       m.GameJoined.Read(r); break;
            case MsgType.GameLeft:         m.GameLeft.Read(r); break;
            case MsgType.GetGameTypeInfo:  m.GetGameTypeInfo.Read(r); break;
            case MsgType.GameTypeInfo:     m.GameTypeInfo.Read(r); break;
            case MsgType.ReportGameType:   m.ReportGameType.Read(r); break;
            case MsgType.RoomState:        m.RoomState.Read(r); break;
            case MsgType.RoomCommand:      m.RoomCommand.Read(r); break;
            case MsgType.ContentWanted:    m.ContentWanted.Read(r); break;
            case MsgType.ContentOffer:     m.ContentOffer.Read(r); break;
            case MsgType.ContentRequest:   m.ContentRequest.Read(r); break;
            case MsgType.ContentChunk:     m.ContentChunk.Read(r); break;
            case MsgType.ContentCredit:    m.ContentCredit.Read(r); break;
            case MsgType.ContentDone:      m.ContentDone.Read(r); break;
            case MsgType.ValidationStatus: m.ValidationStatus.Read(r); break;
            case MsgType.MatchStart:       m.MatchStart.Read(r); break;
            case MsgType.MatchEnd:         m.MatchEnd.Read(r); break;
            case MsgType.PredictionFault:  m.PredictionFault.Read(r); break;
            case MsgType.ModeUi:           m.ModeUi.Read(r); break;
            case MsgType.ModeCommand:      m.ModeCommand.Read(r); break;
            case MsgType.HostRegister:     m.HostRegister.Read(r); break;
            case MsgType.HostRegistered:   m.HostRegistered.Read(r); break;
            case MsgType.JoinerIntro:      m.JoinerIntro.Read(r); break;
            case MsgType.HostIntro:        m.HostIntro.Read(r); break;
            case MsgType.PublishGameType:  m.PublishGameType.Read(r); break;
            case MsgType.DownloadGameType: m.DownloadGameType.Read(r); break;
            default: throw new NetProtocolException("no reader");
        }
    }

    private static void CheckEnd(BitReader r) {
        int left = r.BitsRemaining;
        // Eight or more bits left means whole unread bytes. For example, 17 bits left reports "2
        // trailing bytes".
        if (left >= 8) throw new NetProtocolException($"{left / 8} trailing bytes");
        // Fewer than 8 bits left are padding in the last byte and must all be zero. For example, 3
        // leftover bits holding 0b010 are rejected.
        if (left > 0 && r.ReadBits(left) != 0)
            throw new NetProtocolException("non-zero padding bits");
    }
}
