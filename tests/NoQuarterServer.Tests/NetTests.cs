/*
 * Checks the message codec and the UDP peer layer. NetCodecTests builds one sample message per
 * type, encodes it, decodes it and encodes it again, requiring byte-identical output. It also
 * requires that the samples cover all types MessageInfo lists. Match messages are encoded and
 * decoded against a MatchWire carrying a match serial, a quantization table, a content index and
 * var keys. A wire with another serial refuses those packets as stale. A second test feeds the
 * decoder truncated, padded, misrouted and out-of-range bytes, and over-deep or oversized var
 * data. NetPeerTests drives real loopback peers from a fake clock that only its Run loop advances.
 */
using System.Net;
using GameCommons.CustomContent;
using NoQuarter.Model;
using NoQuarter.Net;
using NoQuarter.Scripting;
using UnityEngine;
using Xunit;

namespace NoQuarterServer.Tests;

public class NetCodecTests
{
    /// <summary>
    /// Fixed 32-byte hash reused by every sample that carries a content hash, so both encodings of
    /// a message see the same value.
    /// </summary>
    static readonly Hash32 H = new(Enumerable.Range(1, 32).Select(i => (byte)i).ToArray());
    /// <summary>
    /// One quantization table is shared by the MatchStart sample and every MatchWire, so positions
    /// are quantized the same way when encoding and when decoding.
    /// </summary>
    static readonly QuantTable Quant = QuantTable.Build(Rect.MinMaxRect(0, 0, 3200, 1800), 100, 100);
    static readonly WireEndPoint Ep = WireEndPoint.From(new IPEndPoint(IPAddress.Parse("10.0.0.1"), 5000));

    /// <summary>
    /// Returns a fresh wire for match serial 7 with a small content index and the var keys "hp" and
    /// "mode". The stale check builds a wire with serial 8 instead and expects these packets to be
    /// refused.
    /// </summary>
    static MatchWire NewWire() => new(7, Quant, ContentIndex.From(
        new[] { new DefEntry("knight", 4, 2) }, new[] { new DefEntry("arrow", 1, 1) }, new[] { "burn" }, new[] { "spark" }, new[] { "hit" },
        hudKeysByClass: new Dictionary<string, IEnumerable<string>> { ["knight"] = new[] { "hp" } },
        hudKeysByMode: new Dictionary<string, IEnumerable<string>> { ["ctf"] = new[] { "flags" } }),
        4, new VarKeyList(new[] { "hp", "mode" }), "ctf");

    /// <summary>
    /// A property, not a field, so CreateGame, RoomState and RoomCommand each get their own
    /// settings instance.
    /// </summary>
    static RoomSettings Settings => new()
    {
        Name = "Room", ArenaId = "pit", MatchType = 9, CustomMode = "ctf", ScoreToWin = 5, Lives = 3, RespawnSeconds = 4,
        MaxPlayers = 8, TeamCount = 2, AllowSpectators = true, GameType = H, Mode = new ModeTuning { Fog = 1, FogConeDegrees = 90 },
    };

    /// <summary>
    /// GameTypeHashPrefix is taken from H so the summary agrees with the hash used elsewhere;
    /// GameList and HostRegister both embed this summary.
    /// </summary>
    static RoomSummary Room => new()
    {
        RoomId = 3, Name = "Room", HostName = "Ann", Phase = RoomPhase.InMatch, MatchType = 9, ModeName = "Flags", ArenaName = "Pit",
        Players = 2, MaxPlayers = 8, HasPassword = true, GameTypeHashPrefix = H.Prefix, GameTypeName = "Pack", GameTypeArchiveBytes = 900, Hosted = true,
    };

    static GameTypeRef Ref => new() { ContentHash = H, Name = "Pack", Author = "Bo", Version = "1", ArchiveBytes = 900, HasScripts = true, LuaFiles = 2, Views = GameTypeViews.Only3D };

    /// <summary>
    /// Mixes an integer key, the listed string keys "mode" and "hp", and a nested table holding an
    /// entity value. This makes var encoding handle number, string, entity and nested values.
    /// </summary>
    static VarTable Vars()
    {
        var t = new VarTable();
        t.Set(new VarEntry(1, VarValue.Number(2.5)));
        t.Set(new VarEntry("mode", VarValue.String("ctf")));
        var inner = new VarTable();
        inner.Set(new VarEntry(2, VarValue.Entity(9)));
        t.Set(new VarEntry("hp", VarValue.Nested(inner)));
        return t;
    }

    /// <summary>
    /// Fields are set to non-default values, so a field the codec skips or misreads shows up as a
    /// byte difference on re-encode. The coverage check requires that MessageInfo's types all
    /// appear here or among the match samples.
    /// </summary>
    static IEnumerable<INetMessage> Samples() => new INetMessage[]
    {
        new ServerWelcome { PlayerId = 7, Name = "Ann", ServerKind = ServerKind.Listen, ServerName = "S", Motd = "M", ServerVersion = "1", ServerUnixTime = 9, ListenRoomId = 3, GameTypePolicy = GameTypePolicy.Curated, MaxRoomPlayers = 8 },
        new ServerNotice { Kind = NoticeKind.ShutdownSoon, Seconds = 30, Text = "bye" },
        new CommandResult { Seq = 5, Code = ErrorCode.UnknownMessage, Detail = "what" },
        new OnlineCount { Players = 12 },
        new ChatSend { Channel = ChatChannel.Game, Text = "hi" },
        new ChatLines { Channel = ChatChannel.General, Lines = new[] { new ChatLine { UnixTime = 1, Kind = ChatLineKind.Error, FromPlayerId = 2, Name = "a", Text = "b" } } },
        new ListGames { Cursor = 2 },
        new GameList { Cursor = 1, NextCursor = 2, Total = 3, Rooms = new[] { Room } },
        new ListGameTypes { Cursor = 4 },
        new GameTypeList { Total = 1, Types = new[] { Ref } },
        new CreateGame { Seq = 1, Settings = Settings, Password = "pw" },
        new JoinGame { Seq = 2, RoomId = 3, Password = "pw", AsSpectator = true },
        new QuickMatch { Seq = 3, SkipScripted = true },
        new LeaveGame(),
        new GameJoined { Seq = 4, RoomId = 3, IsHost = true, GameType = Ref },
        new GameLeft { RoomId = 3, Reason = GameLeftReason.Error, Text = "oops" },
        new GetGameTypeInfo { Seq = 5, ContentHash = H },
        new GameTypeInfo { Seq = 5, GameType = Ref, Description = "about" },
        new ReportGameType { Seq = 6, ContentHash = H, Reason = ReportReason.Other, Text = "bad" },
        new RoomState
        {
            RoomId = 3, Serial = 8, HostPlayerId = 7, Phase = RoomPhase.Countdown, CountdownSeconds = 5, Settings = Settings, GameType = Ref, ActiveTeams = 3,
            Players = new[] { new RoomPlayer { PlayerId = 7, Name = "Ann", Slot = 2, ClassId = "knight", Ready = true, Content = MemberContent.Downloading, Percent = 40, PingMs = 80 } },
        },
        new RoomCommand { Seq = 7, Kind = RoomCommandKind.UpdateSettings, Settings = Settings, PasswordMode = PasswordMode.Set, Password = "new" },
        new ContentWanted { TransferId = 1, ContentHash = H },
        new ContentOffer { TransferId = 1, ContentHash = H, BlobHash = H, BlobSize = 5000, ChunkSize = 1024, LuaApi = 3 },
        new ContentRequest { TransferId = 1, Ranges = new[] { new ChunkRange(0, 2), new ChunkRange(4, 1) }, Credit = 8 },
        new ContentChunk { TransferId = 1, Index = 3, Data = new byte[] { 1, 2, 3 } },
        new ContentCredit { TransferId = 1, Credit = 4 },
        new ContentDone { TransferId = 1, Status = ContentStatus.Cancelled, Code = ContentCode.Timeout, Detail = "late" },
        new ValidationStatus { TransferId = 1, State = ValidationState.Rejected, QueuePosition = 3, Report = "no" },
        new MatchStart
        {
            MatchSerial = 7, RoomId = 3, StartTick = 100, YourPlayerId = 7, ContentKey = H, SchemaHash = 42, ArenaId = "pit", MatchType = 9, CustomMode = "ctf",
            ScoreToWin = 5, Lives = 3, RespawnTicks = 120, Mode = new ModeTuning { RoundWins = 1 }, BaseSizeMultiplier = 1, XMin = 0, YMin = 0, XMax = 3200, YMax = 1800,
            TickRate = 60, Quant = Quant, FullEvery = 2, EventWindow = 4, MinInterpTicks = 3, PredictAllowed = true, LevelObjects = new[] { 2, 5 },
            Roster = new[] { new RosterEntry { PlayerId = 7, Name = "Ann", ClassId = "knight", Slot = 2 } },
        },
        new MatchEnd { MatchSerial = 7, Reason = MatchEndReason.ContentFault, HasWinner = true, WinTeam = 2 },
        new PredictionFault { Kind = PredictionFaultKind.Exception, PackageHash = H },
        new ModeUi { MatchSerial = 7, Entries = new[] { new ModeUiEntry("score", HudValue.Of(3.5f)), new ModeUiEntry("label", HudValue.Of("go")) } },
        new ModeCommand { MatchSerial = 7, Command = "pick", Arg = "red" },
        new HostRegister { Room = Room, LanEndPoints = new[] { Ep } },
        new HostRegistered { Code = ErrorCode.Ok, Detail = "", ListedRoomId = 4, Public = Ep },
        new JoinerIntro { IntroId = 1, RelayId = 2, Joiner = Ep },
        new HostIntro { Seq = 1, RoomId = 3, IntroId = 4, RelayId = 5, HostName = "Ann", Host = Ep, LanEndPoints = new[] { Ep } },
        new PublishGameType { Seq = 1, ContentHash = H },
        new DownloadGameType { Seq = 2, ContentHash = H },
    };

    /// <summary>
    /// These messages depend on the MatchWire's tables and serial, so they go through the
    /// two-argument Encode and TryDecodeMatch rather than the plain codec.
    /// </summary>
    static IEnumerable<IMatchMessage> MatchSamples()
    {
        yield return new Input { NewestSeq = 9, PredMode = PredMode.Full, Frames = new[] { new InputSample { MoveX = 1, Action = 3, AimX = 10, AimY = 20, Facing = 1, ViewLag = 4, HasPos = true, PosX = 5, PosY = 6 }, new InputSample { MoveY = -1 } } };
        // Cursor, look label and tint, and shape are switched on so that their conditional fields
        // get written.
        var fighter = new EntityRecord { Id = 3, Def = 0, X = 100, Y = 200, FrameCol = 3, FrameRow = 1, FinalSize = 1, Visible = true, PlayerId = 7, Health = 50, ShowLives = true, Lives = 2, Cursor = CursorMode.Show, CursorX = 40, CursorY = 50, Look = LookMask.Label | LookMask.Tint, Label = "A", TintR = 1, TintG = 0.5f, TintB = 0, TintA = 1, HasShape = true, BaseW = 25, BaseL = 25, HitBoxResize = 1 };
        var arrow = new EntityRecord { Id = 8, IsActor = true, Def = 0, X = 5, Y = 6, Overlays = new[] { 0 }, LevelObject = true };
        // Every Has flag is set so that ring, stats, watched block, HUD and mode HUD are all
        // present in the full frame.
        var full = new WorldFrame { Kind = FrameKind.Full, Tick = 50, AckInputSeq = 9, State = MatchState.Fighting, Timer = 60, HasRing = true, RingX = 10, RingY = 20, RingRadius = 37.5f, HasStats = true, OwnFighterId = 3, HasWatched = true, Watched = new WatchedBlock { WatchedId = 3, Energy = 10, Flags = PrivateFlags.Blind }, HasHud = true, HasModeHud = true };
        // The second score uses the three-argument TeamScore form, so both forms are encoded.
        full.Scores.Add(new TeamScore(0, 3)); full.Scores.Add(new TeamScore(1, 2, 30));
        full.Stats.Lines.Add(new StatLine { PlayerId = 7, Kills = 2, Damage = 40, FirstShare = 0, ShareCount = 1 });
        full.Stats.Shares.Add(new StatShare { Line = 0, Source = 1, Amount = 40 });
        full.Entities.Add(fighter); full.Entities.Add(arrow);
        full.Hud.Add(HudValue.Of(true)); full.ModeHud.Add(HudValue.Of(70000f));
        // A negative Amount and a negative ContextSeqDelta check that signed fields keep their
        // sign.
        full.Events.Add(new EventRecord { Age = 0, Seq = 1, Type = WireEvent.Hit, X = 1, Y = 2, Amount = -5, SourceId = 3, Melee = true, HasContext = true, ContextId = 2, ContextSeqDelta = -1 });
        full.Events.Add(new EventRecord { Age = 1, Seq = 0, Type = WireEvent.Sound, Id = 0, Pitch = 0.5f, Volume = 1 });
        yield return full;
        // A pose frame carries only pose records; its decode target needs the same Kind, which the
        // round-trip loop copies across.
        var pose = new WorldFrame { Kind = FrameKind.Pose, Tick = 51 };
        pose.Poses.Add(new PoseRecord { Id = 3, X = 1, Y = 2, FrameCol = 2 });
        yield return pose;
        // Vars here and on the status are nested tables, so nested vars pass through the
        // prediction codec as well as the var tests.
        var pred = new PredictionState { Kind = PredKind.Full, Tick = 50, OwnFighterId = 3, LifeSeed = 77, CanMove = true, TickSpeed = 4, ExtTimeScale = 0.5f, TimeSources = new[] { 4 }, HitPause = 3, X = 1, Y = 2, HasBox = true, BoxX = 3, BoxY = 4, Flags = PredFlags.Ghost | PredFlags.Busy, RespawnTimer = 30, Health = 80, TintR = 10, Overrides = OverrideMask.MaxHealth | OverrideMask.Shape, MaxHealth = 120, ShapeCircle = true, Flash = 0.5f, ViewTarget = 4, Vars = Vars() };
        pred.Forces.Add(new ForceWire(1, 0, 5, 0.9f));
        pred.Statuses.Add(new StatusPred { Def = 0, TicksLeft = 30, Value = 2, Source = StatusSource.Own, Vars = Vars() });
        pred.Tracks.Add(new TrackPrint { Name = TrackName.Action(3), Exclusive = true, Steps = 2, SiteHash = 99 });
        // A keyed child actor with a negative SpawnSeqDelta and Dy, next to a hidden actor that
        // sets almost nothing.
        pred.Actors.Add(new ActorPred { Id = 5, Def = 0, Keyed = true, SpawnSeqDelta = -2, Key = new SpawnKeyWire { Kind = SpawnKeyKind.Child, ParentId = 3, ChildOrdinal = 1 }, Dx = 4, Dy = -4, HasDir = true, Dir = 1, Speed = 3, SmallVars = new VarTable() });
        pred.Actors.Add(new ActorPred { Id = 6, Def = 0, Hidden = true });
        yield return pred;
        // A lite state sets only a position and one external force, checking the reduced layout.
        var lite = new PredictionState { Kind = PredKind.Lite, Tick = 51, X = 4 };
        lite.ExtForces.Add(new ForceWire(0, 1, 2, 0.5f));
        yield return lite;
        var own = new OwnStateMessage { Tick = 50, AckInputSeq = 9, QueueDepth = 2, ExtCause = 1 };
        own.State = new OwnState { Tick = 50, FighterId = 3, ClassId = "knight", PlayerId = 7, Name = "Ann", Fighter = new FighterState { Health = 50, Lives = 2 }, Vars = LuaData.Of("x") };
        // A TicksLeft of -1 checks that a negative tick count survives the own-state codec.
        own.State.Statuses.Add(new OwnStatus { DefId = "burn", SourceId = 4, TicksLeft = -1, Value = 2 });
        yield return own;
        var statics = new MatchStatics();
        statics.Records.Add(new StaticRecord { Record = new EntityRecord { Id = 2, IsActor = true, Def = 0, LevelObject = true }, X = 1, Y = 2, FinalSize = 1, BaseW = 3, BaseL = 4, HitBoxResize = 1 });
        yield return statics;
    }

    /// <summary>
    /// Closes the single one-parameter generic Encode over the message's runtime type, because the
    /// variable is typed as the interface. Single throws if that overload is not unique.
    /// </summary>
    static byte[] Encode(INetMessage m) => (byte[])typeof(MessageCodec).GetMethods()
        .Single(x => x.Name == nameof(MessageCodec.Encode) && x.GetParameters().Length == 1).MakeGenericMethod(m.GetType()).Invoke(null, new object[] { m });

    /// <summary>
    /// Same as above for the overload that also takes the MatchWire.
    /// </summary>
    static byte[] Encode(IMatchMessage m, MatchWire wire) => (byte[])typeof(MessageCodec).GetMethods()
        .Single(x => x.Name == nameof(MessageCodec.Encode) && x.GetParameters().Length == 2).MakeGenericMethod(m.GetType()).Invoke(null, new object[] { m, wire });

    /// <summary>
    /// Takes the delivery and the receiving side from the type's route, so the decoder's direction
    /// and channel checks pass. Client-to-server types decode as the server; all others decode as
    /// the client.
    /// </summary>
    static Envelope Decode(byte[] bytes, MsgType type)
    {
        MessageInfo info = MessageInfo.Get(type);
        Side to = info.Route == Route.ClientToServer ? Side.Server : Side.Client;
        Assert.True(MessageCodec.TryDecode(bytes, info.Delivery, to, out Envelope e, out string error), error);
        Assert.Equal(type, e.Type);
        return e;
    }

    [Fact]
    public void EveryMessageTypeRoundTripsThroughItsCodec()
    {
        var samples = Samples().ToList();
        var match = MatchSamples().ToList();
        var covered = samples.Select(s => s.Type).Concat(match.Select(m => m.Type)).ToHashSet();
        // Fails if MessageInfo lists a type that has no sample in either list.
        Assert.All(MessageInfo.All(), info => Assert.Contains(info.Type, covered));

        foreach (INetMessage m in samples)
        {
            byte[] bytes = Encode(m);
            // Envelope has one field per message type, named like the MsgType value; reflection
            // reads the field that Decode filled.
            var decoded = (INetMessage)typeof(Envelope).GetField(m.Type.ToString()).GetValue(Decode(bytes, m.Type));
            // Bytes are compared rather than objects, so any field lost or altered between decode
            // and encode fails the test.
            Assert.True(bytes.SequenceEqual(Encode(decoded)), m.Type + " changed on the way");
        }

        foreach (IMatchMessage m in match)
        {
            // A new wire per message keeps each round trip independent of the ones before it.
            MatchWire wire = NewWire();
            byte[] bytes = Encode(m, wire);
            MatchPacket packet = Decode(bytes, m.Type).Match;
            // TryDecodeMatch fills the given target. Through the args array, the filled target
            // comes back in args[2] and the out error text in args[3].
            var into = (IMatchMessage)Activator.CreateInstance(m.GetType());
            // A freshly created WorldFrame would carry the default kind, so the sample's kind is
            // set on the target before decoding.
            if (into is WorldFrame frame) frame.Kind = ((WorldFrame)m).Kind;
            var args = new object[] { packet, wire, into, null };
            var result = (MatchDecode)typeof(MessageCodec).GetMethod(nameof(MessageCodec.TryDecodeMatch)).MakeGenericMethod(m.GetType()).Invoke(null, args);
            Assert.True(result == MatchDecode.Ok, m.Type + ": " + args[3]);
            Assert.True(bytes.SequenceEqual(Encode((IMatchMessage)args[2], wire)), m.Type + " changed on the way");
            // Another match's packet is stale, never read with this match's tables.
            Assert.Equal(MatchDecode.Stale, (MatchDecode)typeof(MessageCodec).GetMethod(nameof(MessageCodec.TryDecodeMatch)).MakeGenericMethod(m.GetType())
                .Invoke(null, new object[] { packet, new MatchWire(8, Quant, wire.Index), into, null }));
        }

        // Hello goes through its own EncodeHello/TryDecodeHello pair, so it is round-tripped here
        // separately. The tuple compares key, name and role in one assertion.
        var hello = new Hello { BuildId = "b1", BaseHash = H, PlayerKey = PlayerKey.Derive(new byte[16], "host", 1), Name = "Ann", Role = HelloRole.Host };
        Assert.True(MessageCodec.TryDecodeHello(MessageCodec.EncodeHello(hello), out Hello back, out string error), error);
        Assert.Equal((hello.PlayerKey, hello.Name, hello.Role), (back.PlayerKey, back.Name, back.Role));
    }

    [Fact]
    public void MalformedOrOversizedMessagesAreRefused()
    {
        // A valid reliable ChatSend to the server is the baseline. Each call below changes one
        // thing about its bytes or its routing.
        byte[] chat = MessageCodec.Encode(new ChatSend { Channel = ChatChannel.General, Text = "hi" });
        void Refused(byte[] data, Delivery delivery = Delivery.Reliable, Side to = Side.Server)
            => Assert.False(MessageCodec.TryDecode(data, delivery, to, out _, out _));
        Refused(Array.Empty<byte>());
        Refused(new byte[] { 250, 0 });
        // The right bytes, but decoded as if arriving at a client, against the message's route.
        Refused(chat, to: Side.Client);
        // The right bytes on unreliable delivery, which ChatSend does not use.
        Refused(chat, Delivery.Unreliable);
        // Dropping the last byte and appending a stray byte are both refused, so the decoder
        // requires the buffer to be consumed exactly.
        Refused(chat[..^1]);
        Refused(chat.Append((byte)0).ToArray());
        // A buffer one byte over ChatSend's MaxBytes with a valid type byte, refused on its size
        // alone.
        var oversized = new byte[MessageInfo.Get(MsgType.ChatSend).MaxBytes + 1];
        oversized[0] = (byte)MsgType.ChatSend;
        Refused(oversized);
        // A value past its range, and a command result's code past the last one.
        Refused(MessageCodec.Encode(new ContentCredit { Credit = 4 }).Select((b, i) => i == 3 ? (byte)0xFF : b).ToArray());
        // Built field by field as the test lays out a CommandResult: type byte, 16-bit Seq, a
        // 6-bit code, then the detail string.
        var code = new BitWriter();
        code.WriteByte((byte)MsgType.CommandResult); code.WriteUShort(1); code.WriteBits((uint)ErrorCode.UnknownMessage + 1, 6); Wire.WriteStr(code, "", 8);
        Assert.False(MessageCodec.TryDecode(code.ToArray(), Delivery.Reliable, Side.Client, out _, out _));
        // Twenty-one lines are more than the encoder accepts, and it throws instead of producing a
        // message.
        Assert.Throws<InvalidOperationException>(() => MessageCodec.Encode(new ChatLines { Lines = new ChatLine[21] }));
        // A 513-byte hello buffer is refused.
        Assert.False(MessageCodec.TryDecodeHello(new byte[513], out _, out _));
        // Lua tables nested deeper than a reader takes are refused where they are written.
        var deep = LuaData.Of("x");
        // Nine wrappings put the string under nine table levels, each level keyed by 1.0.
        for (int i = 0; i < 9; i++) { var t = LuaData.NewTable(); t.Keys.Add(LuaData.Of(1.0)); t.Values.Add(deep); deep = t; }
        var state = new OwnState { Tick = 50, FighterId = 3, ClassId = "knight", PlayerId = 7, Name = "Ann", Vars = deep };
        // The depth check runs in OwnStateCodec.Write, so an over-deep table throws before any
        // bytes are produced.
        Assert.Throws<InvalidOperationException>(() => OwnStateCodec.Write(new BitWriter(), state));

        // A var table over its byte budget, or naming a key the match does not list.
        var wire = NewWire();
        // The table is written under the match's key list and read back under changed limits.
        var w = new BitWriter();
        Vars().Write(w, wire.VarKeys);
        // A byte budget of 4 is smaller than the encoded table, so reading throws.
        Assert.Throws<NetProtocolException>(() => VarTable.Read(new BitReader(w.ToArray()), wire.VarKeys, 4));
        // The budget is ample here, but the list lacks "mode", which the table uses as a key, so
        // reading throws.
        Assert.Throws<NetProtocolException>(() => VarTable.Read(new BitReader(w.ToArray()), new VarKeyList(new[] { "hp" }), 384));
        var big = Vars();
        // Adds 98 entries of ten-character strings, far over a 48-byte budget.
        for (int i = 2; i < 100; i++) big.Set(new VarEntry(i, VarValue.String("0123456789")));
        // FitTo works on the table in place and returns a positive value here. Afterwards its
        // encoding is at most 48 × 8 = 384 bits.
        Assert.True(big.FitTo(48, wire.VarKeys) > 0);
        Assert.True(big.EncodedBits(wire.VarKeys) <= 48 * 8);
    }
}

public sealed class NetPeerTests : IDisposable
{
    /// <summary>
    /// Fake clock read by every peer through NetConfig.Clock. Only Run advances it, by 0.01 per
    /// step, so its 3000 steps span 30 clock units.
    /// </summary>
    double now = 1;
    readonly List<NetPeer> peers = new();
    /// <summary>
    /// Events are gathered per peer by Run, so assertions can count and filter them afterwards.
    /// </summary>
    readonly Dictionary<NetPeer, List<NetEvent>> events = new();

    /// <summary>
    /// The tune callback runs after the defaults, so it can override loopback binding or the clock.
    /// </summary>
    NetPeer Peer(bool server, Action<NetConfig> tune = null)
    {
        var config = new NetConfig { AcceptConnections = server, BindAddress = IPAddress.Loopback, Clock = () => now };
        tune?.Invoke(config);
        var peer = new NetPeer(config);
        peers.Add(peer);
        events[peer] = new List<NetEvent>();
        return peer;
    }

    static IPEndPoint At(NetPeer server) => new(IPAddress.Loopback, server.LocalPort);

    /// <summary>Runs the given peers until <paramref name="done"/> holds, or fails.</summary>
    void Run(Func<bool> done, params NetPeer[] running)
    {
        // Each step advances the clock, updates each running peer and drains its events.
        // Thread.Sleep gives loopback datagrams time to arrive, and the final assert fails if 3000
        // steps were not enough.
        for (int i = 0; i < 3000 && !done(); i++)
        {
            now += 0.01;
            foreach (NetPeer p in running) { p.Update(); while (p.Poll(out NetEvent e)) events[p].Add(e); }
            Thread.Sleep(1);
        }
        Assert.True(done());
    }

    List<NetEvent> Of(NetPeer p, NetEventType type) => events[p].Where(e => e.Type == type).ToList();

    public void Dispose() { foreach (NetPeer p in peers) p.Dispose(); }

    [Fact]
    public void PeersConnectOverLoopbackExchangeReliableMessagesBothWaysAndADroppedPeerTimesOut()
    {
        // A simulated loss of 0.2 on both peers makes the reliable channel retransmit for delivery
        // to complete.
        Action<NetConfig> lossy = c => c.SimulatedLoss = 0.2;
        NetPeer server = Peer(true, lossy), client = Peer(false, lossy);
        // The connect payload travels with the handshake and shows up as the Data of the server's
        // Connected event.
        NetConnection toServer = client.Connect(At(server), new byte[] { 1, 2, 3 });
        Run(() => Of(server, NetEventType.Connected).Count == 1 && Of(client, NetEventType.Connected).Count == 1, server, client);
        NetEvent accepted = Of(server, NetEventType.Connected)[0];
        Assert.Equal(new byte[] { 1, 2, 3 }, accepted.Data);

        // Twenty messages each way, one of the server's long enough to travel in fragments.
        var down = Enumerable.Range(0, 20).Select(i => Enumerable.Repeat((byte)i, i == 7 ? 5000 : 10 + i).ToArray()).ToList();
        var up = Enumerable.Range(0, 20).Select(i => new[] { (byte)i, (byte)(i * 3) }).ToList();
        foreach (byte[] m in down) server.Send(accepted.Connection, m, Delivery.Reliable);
        foreach (byte[] m in up) client.Send(toServer, m, Delivery.Reliable);
        // The round trip is measured once an acknowledgement gets back, which the loss may delay past the data.
        Run(() => Of(client, NetEventType.Data).Count == 20 && Of(server, NetEventType.Data).Count == 20 && toServer.RoundTrip > 0, server, client);
        // Sequence equality shows the messages arrive complete and in sending order despite the
        // loss.
        Assert.Equal(down, Of(client, NetEventType.Data).Select(e => e.Data));
        Assert.Equal(up, Of(server, NetEventType.Data).Select(e => e.Data));
        Assert.All(Of(server, NetEventType.Data), e => Assert.Equal(Delivery.Reliable, e.Delivery));

        // The client goes silent: the server times it out, and the client raised nothing.
        Run(() => Of(server, NetEventType.Disconnected).Count == 1, server);
        Assert.Equal("timed out", Of(server, NetEventType.Disconnected)[0].Reason);
        // A timed-out connection is marked Disconnected and removed from the server's list.
        Assert.Equal(ConnectionState.Disconnected, accepted.Connection.State);
        Assert.Empty(server.Connections);
    }

    [Fact]
    public void AReliableMessageOverTheServersCapDropsTheConnection()
    {
        NetPeer server = Peer(true), first = Peer(false);
        // Null connect data is allowed.
        NetConnection link = first.Connect(At(server), null);
        Run(() => Of(first, NetEventType.Connected).Count == 1, server, first);

        // Over the server's 2048-byte reliable cap: the connection is dropped, nothing delivered.
        first.Send(link, new byte[3000], Delivery.Reliable);
        // Both peers keep running so the oversized message actually reaches the server.
        Run(() => Of(server, NetEventType.Disconnected).Count == 1, server, first);
        // The reason only has to start with "protocol error", so its detail can vary.
        Assert.StartsWith("protocol error", Of(server, NetEventType.Disconnected)[0].Reason);
        Assert.Empty(Of(server, NetEventType.Data));
    }
}
