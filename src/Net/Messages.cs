/*
 * Defines the bit-packed network messages for chat, custom-content transfer, content validation
 * and the room list. Each struct writes its fields in a fixed order and reads them back in that
 * same order, and its MaxBits adds up the worst case of those same fields, so changing Write means
 * changing Read and MaxBits with it. Write throws InvalidOperationException for values the format
 * cannot carry, while Read throws NetProtocolException for input that breaks a rule. The content
 * messages carry a TransferId so that each request, chunk, credit and result can be matched to one
 * transfer.
 */
namespace NoQuarter.Net;

public struct ChatSend : INetMessage
{
    public ChatChannel Channel;
    public string Text;

    public MsgType Type => MsgType.ChatSend;
    /// <summary>
    /// One bit-range for the two channels plus the worst case of a string bounded by the same 480
    /// that Write and Read pass.
    /// </summary>
    public static int MaxBits => Wire.RangeBits(0, 1) + Wire.StrMaxBits(480);
    public void Write(BitWriter w) { Wire.WriteRange(w, (byte)Channel, 0, 1); Wire.WriteStr(w, Text, 480, 160); }
    public void Read(BitReader r)
    {
        Channel = (ChatChannel)(byte)Wire.ReadRange(r, 0, 1);
        Text = Wire.ReadStr(r, 480, 160);
        // Only the reading side refuses empty text, and only after the whole string has been
        // consumed, so the receiver treats the entire message as a protocol error.
        if (Text.Length == 0) throw new NetProtocolException("empty chat text");
    }
}

/// <summary>One buffered chat line as the server broadcasts it.</summary>
public struct ChatLine : System.IEquatable<ChatLine>
{
    public uint UnixTime;
    public ChatLineKind Kind;
    public ushort FromPlayerId;
    public string Name;
    public string Text;

    /// <summary>
    /// Terms follow Write's order: 32-bit time, kind in 0..2, 16-bit sender id, then the name and
    /// text strings.
    /// </summary>
    public static int MaxBits => 32 + Wire.RangeBits(0, 2) + 16 + Wire.StrMaxBits(48) + Wire.StrMaxBits(480);
    public void Write(BitWriter w)
    {
        w.WriteBits(UnixTime, 32);
        Wire.WriteRange(w, (byte)Kind, 0, 2);
        w.WriteUShort(FromPlayerId);
        Wire.WriteStr(w, Name, 48, int.MaxValue);
        Wire.WriteStr(w, Text, 480, int.MaxValue);
    }
    public void Read(BitReader r)
    {
        UnixTime = r.ReadBits(32);
        Kind = (ChatLineKind)(byte)Wire.ReadRange(r, 0, 2);
        FromPlayerId = r.ReadUShort();
        Name = Wire.ReadStr(r, 48, int.MaxValue);
        Text = Wire.ReadStr(r, 480, int.MaxValue);
    }
    /// <summary>
    /// Equality compares all five fields, using ordinal string comparison for the strings.
    /// </summary>
    public bool Equals(ChatLine o) => UnixTime == o.UnixTime && Kind == o.Kind
        && FromPlayerId == o.FromPlayerId && Name == o.Name && Text == o.Text;
    public override bool Equals(object obj) => obj is ChatLine l && Equals(l);
    /// <summary>
    /// Uses only the time, the sender and the text, which equal lines always share; lines that
    /// differ only in Kind or Name hash alike but Equals still tells them apart.
    /// </summary>
    public override int GetHashCode() => (int)(UnixTime ^ FromPlayerId) ^ (Text?.GetHashCode() ?? 0);
    /// <summary>
    /// Player lines render as "Name: Text"; every other kind renders as the kind in brackets
    /// followed by the text.
    /// </summary>
    public override string ToString() => Kind == ChatLineKind.Player ? Name + ": " + Text : $"[{Kind}] {Text}";
}

/// <summary>
/// The rolling chat buffer of a channel: up to 20 lines in one message.
/// </summary>
public struct ChatLines : INetMessage
{
    public ChatChannel Channel;
    public ChatLine[] Lines;

    public MsgType Type => MsgType.ChatLines;
    /// <summary>
    /// Worst case is a full buffer: the channel, a count in 0..20, and 20 lines each at
    /// ChatLine.MaxBits.
    /// </summary>
    public static int MaxBits => Wire.RangeBits(0, 1) + Wire.RangeBits(0, 20) + 20 * ChatLine.MaxBits;
    public void Write(BitWriter w)
    {
        int n = Lines?.Length ?? 0;
        // The count field can only carry 0..20, so more lines are refused; a null array is written
        // as zero lines.
        if (n > 20) throw new System.InvalidOperationException($"{n} chat lines in one message; the limit is {20}");
        Wire.WriteRange(w, (byte)Channel, 0, 1);
        Wire.WriteRange(w, n, 0, 20);
        for (int i = 0; i < n; i++) Lines[i].Write(w);
    }
    public void Read(BitReader r)
    {
        Channel = (ChatChannel)(byte)Wire.ReadRange(r, 0, 1);
        int n = Wire.ReadRange(r, 0, 20);
        Lines = new ChatLine[n];
        // ChatLine is a struct, so Read is called on the array element itself to fill it in place;
        // reading into a copy would leave the array holding default lines.
        for (int i = 0; i < n; i++) Lines[i].Read(r);
    }
}

// content transfer ------------------------------------

/// <summary>
/// Client to server: "give me this hash".
/// </summary>
public struct ContentWanted : INetMessage
{
    public ushort TransferId;
    public GameCommons.CustomContent.Hash32 ContentHash;

    public MsgType Type => MsgType.ContentWanted;
    /// <summary>
    /// 16-bit transfer id plus a 256-bit content hash.
    /// </summary>
    public static int MaxBits => 16 + 256;
    public void Write(BitWriter w)
    {
        w.WriteUShort(TransferId); Wire.WriteHash(w, ContentHash);
    }
    public void Read(BitReader r)
    {
        TransferId = r.ReadUShort(); ContentHash = Wire.ReadHash(r);
    }
}

/// <summary>
/// Server to client: "this is what I serve".
/// </summary>
public struct ContentOffer : INetMessage
{
    public ushort TransferId;
    public GameCommons.CustomContent.Hash32 ContentHash, BlobHash;
    public int BlobSize, ChunkSize;
    public ushort LuaApi;
    /// <summary>
    /// Ceiling division: a 1000-byte blob with 256-byte chunks gives (1000 + 255) / 256 = 4 chunks.
    /// A ChunkSize of zero or less, as in a default struct, gives 0.
    /// </summary>
    public int ChunkCount => ChunkSize > 0 ? (BlobSize + ChunkSize - 1) / ChunkSize : 0;

    public MsgType Type => MsgType.ContentOffer;
    /// <summary>
    /// 528 covers the 16-bit transfer id and two 256-bit hashes; then come the blob size range, the
    /// chunk size range and the 16-bit LuaApi.
    /// </summary>
    public static int MaxBits => 528 + Wire.RangeBits(1, 8388608)
        + Wire.RangeBits(256, 1024) + 16;
    public void Write(BitWriter w)
    {
        // The size ranges alone allow too many chunks: 8388608 bytes at 256 per chunk is 32768
        // chunks, so the product is capped at 8192 on both sides.
        if (ChunkCount > 8192)
            throw new System.InvalidOperationException($"{ChunkCount} chunks is over {8192}");
        w.WriteUShort(TransferId); Wire.WriteHash(w, ContentHash); Wire.WriteHash(w, BlobHash);
        Wire.WriteRange(w, BlobSize, 1, 8388608);
        Wire.WriteRange(w, ChunkSize, 256, 1024);
        w.WriteUShort(LuaApi);
    }
    public void Read(BitReader r)
    {
        TransferId = r.ReadUShort(); ContentHash = Wire.ReadHash(r); BlobHash = Wire.ReadHash(r);
        BlobSize = Wire.ReadRange(r, 1, 8388608);
        ChunkSize = Wire.ReadRange(r, 256, 1024);
        LuaApi = r.ReadUShort();
        // Checked only after every field is read, since ChunkCount needs both sizes.
        if (ChunkCount > 8192)
            throw new NetProtocolException($"{ChunkCount} chunks is over {8192}");
    }
}

/// <summary>A run of chunk indices: <see cref="Count"/> chunks starting at <see cref="First"/>.</summary>
public struct ChunkRange
{
    public int First, Count;
    public ChunkRange(int first, int count) { First = first; Count = count; }
}

/// <summary>
/// Client to server: "I need these chunk ranges", and how many more chunks the client will
/// accept as <see cref="Credit"/>.
/// </summary>
public struct ContentRequest : INetMessage
{
    public ushort TransferId;
    public ChunkRange[] Ranges;
    public int Credit;

    public MsgType Type => MsgType.ContentRequest;
    /// <summary>
    /// Up to 16 ranges, each two varints bounded by 8192 (hence 32 of them), plus a credit in
    /// 1..64.
    /// </summary>
    public static int MaxBits => 16 + Wire.RangeBits(0, 16) + 32 * Wire.VarBits(8192u) + Wire.RangeBits(1, 64);

    public void Write(BitWriter w)
    {
        int n = Wire.ListCount(Ranges, 16);
        // A request with no ranges is refused on both sides.
        if (n == 0) throw new System.InvalidOperationException("a request needs at least one range");
        string why = RangesProblem(Ranges, n);
        if (why != null) throw new System.InvalidOperationException(why);
        w.WriteUShort(TransferId);
        Wire.WriteRange(w, n, 0, 16);
        for (int i = 0; i < n; i++)
        {
            Wire.WriteVarInt(w, Ranges[i].First);             // ascending and disjoint, checked above
            Wire.WriteVarInt(w, Ranges[i].Count);
        }
        Wire.WriteRange(w, Credit, 1, 64);
    }
    public void Read(BitReader r)
    {
        TransferId = r.ReadUShort();
        Ranges = new ChunkRange[Wire.ReadRange(r, 0, 16)];
        if (Ranges.Length == 0) throw new NetProtocolException("no ranges");
        for (int i = 0; i < Ranges.Length; i++)
            Ranges[i] = new ChunkRange(Wire.ReadVarInt(r, 8191),
                Wire.ReadVarInt(r, 8192));
        string why = RangesProblem(Ranges, Ranges.Length);
        // Ranges are validated before the credit is read, so a bad list fails the message without
        // reading further.
        if (why != null) throw new NetProtocolException(why);
        Credit = Wire.ReadRange(r, 1, 64);
    }

    // Shared by both ends.
    private static string RangesProblem(ChunkRange[] ranges, int count)
    {
        int end = 0;
        for (int i = 0; i < count; i++)
        {
            if (ranges[i].Count <= 0) return "empty range";
            if (ranges[i].First < end) return "ranges must be sorted and must not overlap";
            end = ranges[i].First + ranges[i].Count;
            // The bound is the fixed 8192 chunk limit, not the ChunkCount of any particular offer.
            if (end > 8192) return $"range ends at {end}, past {8192}";
        }
        return null;
    }
}

/// <summary>One chunk of the blob, in its own message. <see cref="TransferId"/> keeps a chunk
/// of an old transfer out of the next transfer's blob.</summary>
public struct ContentChunk : INetMessage
{
    public ushort TransferId;
    public int Index;
    public byte[] Data;

    public MsgType Type => MsgType.ContentChunk;
    /// <summary>
    /// 16-bit transfer id, an index varint up to 8191, and a blob of at most 1024 bytes, which is
    /// the largest ChunkSize an offer allows.
    /// </summary>
    public static int MaxBits => 16 + Wire.VarBits(8191u) + Wire.BlobMaxBits(1024);
    public void Write(BitWriter w)
    {
        // Matches the 8191 limit Read uses for the index.
        if (Index < 0 || Index >= 8192)
            throw new System.InvalidOperationException($"chunk index {Index} is outside 0..{8191}");
        // A chunk must carry at least one byte; Read enforces the same with its minimum length of
        // 1.
        if (Wire.ListCount(Data, 1024) == 0) throw new System.InvalidOperationException("an empty chunk");
        w.WriteUShort(TransferId);
        Wire.WriteVarInt(w, Index);
        Wire.WriteBlob(w, Data);
    }
    public void Read(BitReader r)
    {
        TransferId = r.ReadUShort();
        Index = Wire.ReadVarInt(r, 8191);
        Data = Wire.ReadBlob(r, 1, 1024);
    }
}

/// <summary>
/// Client to server: "and give me this many more", with no other content at all.
/// </summary>
public struct ContentCredit : INetMessage
{
    public ushort TransferId;
    public int Credit;

    public MsgType Type => MsgType.ContentCredit;
    /// <summary>
    /// Same 1..64 credit bounds as ContentRequest.Credit.
    /// </summary>
    public static int MaxBits => 16 + Wire.RangeBits(1, 64);
    public void Write(BitWriter w)
    {
        w.WriteUShort(TransferId);
        Wire.WriteRange(w, Credit, 1, 64);
    }
    public void Read(BitReader r)
    {
        TransferId = r.ReadUShort();
        Credit = Wire.ReadRange(r, 1, 64);
    }
}

/// <summary>The end of a transfer: its status, code and a bounded <see cref="Detail"/> text.</summary>
public struct ContentDone : INetMessage
{
    public ushort TransferId;
    public ContentStatus Status;
    public ContentCode Code;
    public string Detail;

    public MsgType Type => MsgType.ContentDone;
    /// <summary>
    /// Status in 0..4, code in 0..14, and detail text bounded by 128.
    /// </summary>
    public static int MaxBits => 16 + Wire.RangeBits(0, 4) + Wire.RangeBits(0, 14) + Wire.StrMaxBits(128);
    public void Write(BitWriter w)
    {
        w.WriteUShort(TransferId);
        Wire.WriteRange(w, (byte)Status, 0, 4);
        // The enums are cast to byte, so any value added to ContentStatus or ContentCode has to
        // fit these ranges, or the ranges and MaxBits have to grow.
        Wire.WriteRange(w, (byte)Code, 0, 14);
        Wire.WriteStr(w, Detail, 128, int.MaxValue);
    }
    public void Read(BitReader r)
    {
        TransferId = r.ReadUShort();
        Status = (ContentStatus)(byte)Wire.ReadRange(r, 0, 4);
        Code = (ContentCode)(byte)Wire.ReadRange(r, 0, 14);
        Detail = Wire.ReadStr(r, 128, int.MaxValue);
    }
}

/// <summary>
/// Content validation state and queue position.
/// </summary>
public struct ValidationStatus : INetMessage
{
    public ushort TransferId;
    public ValidationState State;
    public int QueuePosition;
    public string Report;

    public MsgType Type => MsgType.ValidationStatus;
    public static int MaxBits => 16 + Wire.RangeBits(0, 3) + Wire.RangeBits(0, 63)
        + Wire.StrMaxBits(2048);
    public void Write(BitWriter w)
    {
        w.WriteUShort(TransferId);
        Wire.WriteRange(w, (byte)State, 0, 3);
        // The field carries only 0..63, so a caller must keep QueuePosition within that range.
        Wire.WriteRange(w, QueuePosition, 0, 63);
        Wire.WriteStr(w, Report, 2048, int.MaxValue);
    }
    public void Read(BitReader r)
    {
        TransferId = r.ReadUShort();
        State = (ValidationState)(byte)Wire.ReadRange(r, 0, 3);
        QueuePosition = Wire.ReadRange(r, 0, 63);
        Report = Wire.ReadStr(r, 2048, int.MaxValue);
    }
}

/// <summary>A content pack's description on the wire.</summary>
public struct GameTypeRef
{
    public GameCommons.CustomContent.Hash32 ContentHash;
    public string Name, Author, Version;
    public uint ArchiveBytes;
    public bool HasScripts;
    public ushort TuningChanges;
    public byte LuaFiles, JsonFiles, Removed, SpriteFiles;
    public GameTypeViews Views;

    public bool HasArt => SpriteFiles > 0;
    /// <summary>
    /// Returns null for any other Views value.
    /// </summary>
    public string ViewsLabel => Views == GameTypeViews.Only2D ? "2D only"
        : Views == GameTypeViews.Only3D ? "3D only" : null;

    /// <summary>
    /// In Write's order: the 256-bit hash, three strings, 32-bit archive size, 1-bit script flag,
    /// 16-bit tuning count, four bytes (32 bits), then views in 0..2.
    /// </summary>
    public static int MaxBits => 256 + Wire.StrMaxBits(96) + Wire.StrMaxBits(72) + Wire.StrMaxBits(48)
        + 32 + 1 + 16 + 32 + Wire.RangeBits(0, 2);
    public void Write(BitWriter w)
    {
        Wire.WriteHash(w, ContentHash);
        Wire.WriteStr(w, Name, 96, int.MaxValue);
        Wire.WriteStr(w, Author, 72, int.MaxValue);
        Wire.WriteStr(w, Version, 48, int.MaxValue);
        Wire.WriteU32(w, ArchiveBytes);
        w.WriteBool(HasScripts);
        w.WriteUShort(TuningChanges);
        w.WriteByte(LuaFiles);
        w.WriteByte(JsonFiles);
        w.WriteByte(Removed);
        w.WriteByte(SpriteFiles);
        Wire.WriteRange(w, (byte)Views, 0, 2);
    }
    public void Read(BitReader r)
    {
        ContentHash = Wire.ReadHash(r);
        Name = Wire.ReadStr(r, 96, int.MaxValue);
        Author = Wire.ReadStr(r, 72, int.MaxValue);
        Version = Wire.ReadStr(r, 48, int.MaxValue);
        ArchiveBytes = Wire.ReadU32(r);
        HasScripts = r.ReadBool();
        TuningChanges = r.ReadUShort();
        LuaFiles = r.ReadByte();
        JsonFiles = r.ReadByte();
        Removed = r.ReadByte();
        SpriteFiles = r.ReadByte();
        Views = (GameTypeViews)(byte)Wire.ReadRange(r, 0, 2);
    }
}

/// <summary>One room's row in the matching list, with the content pack it plays.</summary>
public struct RoomSummary
{
    public ushort RoomId;
    public string Name, HostName;
    public RoomPhase Phase;
    public int MatchType;
    /// <summary>The mode's display name; only sent when <see cref="MatchType"/> is 9.</summary>
    public string ModeName;
    public string ArenaName;
    public int Players, MaxPlayers;
    public bool HasPassword, AllowSpectators;
    /// <summary>The installed pack's content hash prefix as a raw 64-bit value.</summary>
    public ulong GameTypeHashPrefix;
    public string GameTypeName;
    public bool GameTypeHasScripts;
    /// <summary>The cached pack's archive size in bytes.</summary>
    public uint GameTypeArchiveBytes;
    public bool Hosted;
    public bool GameTypeHasArt;

    /// <summary>
    /// In Write's order: room id, room and host names, phase, match type, mode name, arena name,
    /// both player counts, two flags, the 64-bit hash prefix, pack name, scripts flag, 32-bit
    /// archive size, then the last two flags.
    /// </summary>
    public static int MaxBits => 16 + Wire.StrMaxBits(96) + Wire.StrMaxBits(48)
        + Wire.RangeBits(0, 2) + Wire.RangeBits(0, 9) + Wire.StrMaxBits(72) + Wire.StrMaxBits(48)
        + Wire.RangeBits(0, 16) + Wire.RangeBits(2, 16) + 2 + 64
        + Wire.StrMaxBits(96) + 1 + 32 + 2;
    public void Write(BitWriter w)
    {
        w.WriteUShort(RoomId);
        Wire.WriteStr(w, Name, 96, 32);
        Wire.WriteStr(w, HostName, 48, int.MaxValue);
        Wire.WriteRange(w, (byte)Phase, 0, 2);
        Wire.WriteRange(w, MatchType, 0, 9);
        // For any match type other than 9 an empty string is written, so the reader gets an empty
        // ModeName in that case.
        Wire.WriteStr(w, MatchType == 9 ? ModeName ?? "" : "", 72, 24);
        Wire.WriteStr(w, ArenaName, 48, int.MaxValue);
        Wire.WriteRange(w, Players, 0, 16);
        // MaxPlayers must lie in 2..16, unlike Players, which may be 0.
        Wire.WriteRange(w, MaxPlayers, 2, 16);
        w.WriteBool(HasPassword);
        w.WriteBool(AllowSpectators);
        Wire.WriteU64(w, GameTypeHashPrefix);
        Wire.WriteStr(w, GameTypeName, 96, int.MaxValue);
        w.WriteBool(GameTypeHasScripts);
        Wire.WriteU32(w, GameTypeArchiveBytes);
        w.WriteBool(Hosted);
        w.WriteBool(GameTypeHasArt);
    }
    public void Read(BitReader r)
    {
        RoomId = r.ReadUShort();
        Name = Wire.ReadStr(r, 96, 32);
        HostName = Wire.ReadStr(r, 48, int.MaxValue);
        Phase = (RoomPhase)(byte)Wire.ReadRange(r, 0, 2);
        MatchType = Wire.ReadRange(r, 0, 9);
        // Match types that MatchModes.IsRetired reports are refused while reading, which fails the
        // whole row.
        if (NoQuarter.Model.MatchModes.IsRetired(MatchType)) throw new NetProtocolException($"match type {MatchType} is retired");
        ModeName = Wire.ReadStr(r, 72, 24);
        ArenaName = Wire.ReadStr(r, 48, int.MaxValue);
        Players = Wire.ReadRange(r, 0, 16);
        MaxPlayers = Wire.ReadRange(r, 2, 16);
        HasPassword = r.ReadBool();
        AllowSpectators = r.ReadBool();
        GameTypeHashPrefix = Wire.ReadU64(r);
        GameTypeName = Wire.ReadStr(r, 96, int.MaxValue);
        GameTypeHasScripts = r.ReadBool();
        GameTypeArchiveBytes = Wire.ReadU32(r);
        Hosted = r.ReadBool();
        GameTypeHasArt = r.ReadBool();
    }
}
