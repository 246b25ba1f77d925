/*
 * Runs a real ServerHost on the loopback address with the base content and drives it by hand. It
 * checks room admission (password lockout, closed spectator seats, kick bans), per-session and
 * per-address rate limits, room setting rules, start conditions, the restart budget, the input
 * queue and chunked content transfer. ServerRig owns a TestClock that the host and every connected
 * peer read, so time moves only when a test advances it. Pump advances that clock, lets each peer
 * exchange packets and then steps the host. Several tests use the rule classes directly, with no
 * server.
 */
using System.Net;
using GameCommons.CustomContent;
using NoQuarter.Model;
using NoQuarter.Net;
using NoQuarter.Scripting;
using NoQuarter.Server;
using Xunit;

namespace NoQuarterServer.Tests;

/// <summary>A clock the test moves by hand; the network and the rooms both read it.</summary>
sealed class TestClock : IServerClock
{
    public double Now { get; set; } = 1;
    /// <summary>
    /// UnixTime is a fixed offset plus the whole seconds of Now, so it advances with the hand-moved
    /// clock.
    /// </summary>
    public uint UnixTime => 1_700_000_000u + (uint)Now;
}

/// <summary>A real server on 127.0.0.1 with the base content, and players who connect to it with the
/// project's own peer.</summary>
sealed class ServerRig : IDisposable
{
    /// <summary>
    /// Shared by every rig, so the base content is parsed once per test run.
    /// </summary>
    static StandardContent standard;
    /// <summary>
    /// Kept so the host's services get the same source the shared content was built from.
    /// </summary>
    static MemorySource baseSource;
    public readonly TestClock Clock = new();
    public readonly ServerHost Host;
    readonly List<NetPeer> peers = new();

    public static StandardContent Content
    {
        get
        {
            if (standard == null)
            {
                baseSource = ContentSources.LoadBase(Built.Data);
                standard = StandardContent.Load(baseSource);
            }
            return standard;
        }
    }

    /// <summary>
    /// Port 0 lets the system choose a free port, read back later as Host.Port. tune runs after the
    /// defaults are set, so a test can override any of them.
    /// </summary>
    public ServerRig(Action<ServerConfig> tune = null)
    {
        var config = new ServerConfig
        {
            Kind = ServerKind.Dedicated, Port = 0, BindAddress = IPAddress.Loopback, BaseHash = Content.BaseHash,
            CreateGameSeconds = 0, JoinGameSeconds = 0, MaxHostedRooms = 0,
        };
        tune?.Invoke(config);
        Host = new ServerHost(config, new ServerServices(Clock, null, Content, baseSource: baseSource));
        Host.Start();
    }

    /// <summary>Connects one player and returns their session on the server.</summary>
    public Session Connect(string name)
    {
        // Each player's key is derived from their name, which is how the session is found at the
        // end.
        var setup = TestClient.Setup.For(name, Content.BaseHash, () => Clock.Now);
        var peer = new NetPeer(setup.Net);
        peers.Add(peer);
        peer.Connect(new IPEndPoint(IPAddress.Loopback, Host.Port), MessageCodec.EncodeHello(setup.Hello));
        // Pumps up to 200 times, 2 s of test time, until the host holds one session per peer; if
        // the player never arrives, Single throws.
        for (int i = 0; i < 200 && Host.Sessions.Count < peers.Count; i++) Pump();
        return Host.Sessions.Single(s => s.Key == setup.Hello.PlayerKey);
    }

    public void Pump()
    {
        // Each pump is 10 ms of test time; the 1 ms real sleep gives the loopback sockets a chance
        // to deliver.
        Clock.Now += 0.01;
        foreach (var peer in peers) { peer.Update(); while (peer.Poll(out _)) { } peer.Flush(); }
        Host.Step();
        Thread.Sleep(1);
    }

    public Room CreateRoom(Session host, string password = "")
    {
        var content = Content;
        // The room is read back from the creator's session, which CreateGame has placed in the new
        // room.
        Host.Directory.CreateGame(host, new CreateGame { Seq = 1, Settings = Settings(content), Password = password });
        return host.Room;
    }

    /// <summary>
    /// Valid settings that the rule tests change one field at a time.
    /// </summary>
    public static RoomSettings Settings(GameTypeContent content) => new()
    {
        Name = "Arena night", ArenaId = content.DefaultArenaId(), MatchType = (int)NoQuarter.Model.MatchType.Deathmatch,
        CustomMode = "", ScoreToWin = 10, Lives = 3, RespawnSeconds = 3, MaxPlayers = 8, TeamCount = 2,
        AllowSpectators = true, RequireAllReady = true,
    };

    public void Dispose()
    {
        Host.Dispose();
        foreach (var peer in peers) peer.Dispose();
    }
}

public class RoomAdmissionTests
{
    [Fact]
    public void WrongPasswordsLockTheAddressOutUntilTheLockRunsOut()
    {
        // Three wrong tries lock the address for 60 s.
        using var rig = new ServerRig(c => { c.WrongPasswordsPerRoom = 3; c.PasswordLockSeconds = 60; });
        var room = rig.CreateRoom(rig.Connect("Hana"), "secret");
        var guest = rig.Connect("Gus");

        Assert.Equal(ErrorCode.WrongPassword, room.CheckJoin(guest, "nope", false));
        Assert.Equal(ErrorCode.WrongPassword, room.CheckJoin(guest, "", false));
        Assert.Equal(ErrorCode.WrongPassword, room.CheckJoin(guest, "still no", false));
        // Locked now: even the right password is refused, and it adds no strike.
        Assert.Equal(ErrorCode.PasswordLocked, room.CheckJoin(guest, "secret", false));
        // 61 s takes the clock past the 60 s lock.
        rig.Clock.Now += 61;
        Assert.Equal(ErrorCode.Ok, room.CheckJoin(guest, "secret", false));
    }

    [Fact]
    public void ClosedSpectatorSeatsAndAKickRefuseJoins()
    {
        using var rig = new ServerRig();
        var hostSession = rig.Connect("Hana");
        var room = rig.CreateRoom(hostSession);
        var guest = rig.Connect("Gus");
        var other = rig.Connect("Tia");
        // Spectating is allowed while AllowSpectators is on, though the guest then joins as a
        // player.
        Assert.Equal(ErrorCode.Ok, room.CheckJoin(guest, null, true));
        room.Join(guest, asSpectator: false);
        Assert.Same(room, guest.Room);

        var settings = room.Settings;
        settings.AllowSpectators = false;
        room.Command(hostSession, new RoomCommand { Seq = 2, Kind = RoomCommandKind.UpdateSettings, Settings = settings, PasswordMode = PasswordMode.Keep });
        Assert.Equal(ErrorCode.SpectatorsDisabled, room.CheckJoin(other, null, true));
        // The settings-change line is posted to chat on Flush, so the chat history is checked only
        // after it.
        room.Flush();
        Assert.Equal("Host Hana changed the settings: Allow Spectators off.", room.Chat.History.Last().Text);
        // With spectators off, a player seat is still open to the same member.
        Assert.Equal(ErrorCode.Ok, room.CheckJoin(other, null, false));

        room.Command(hostSession, new RoomCommand { Seq = 3, Kind = RoomCommandKind.Kick, PlayerId = guest.PlayerId });
        Assert.Null(guest.Room);
        Assert.Equal(SessionState.Free, guest.State);
        // A kick bans the key and the address, ahead of every other check: the other player here
        // shares the address.
        Assert.Equal(ErrorCode.Banned, room.CheckJoin(guest, null, false));
        Assert.Equal(ErrorCode.Banned, room.CheckJoin(other, null, false));
    }

    [Fact]
    public void SessionBudgetsDropOverTheRateAndEndAFlood()
    {
        var limits = new SessionLimits(new ServerConfig(), 0);
        // ReliableBurst messages at one instant use up the burst, so the next one is dropped.
        for (int i = 0; i < RateLimits.ReliableBurst; i++) Assert.Equal(Admission.Accept, limits.Admit(0.5, Delivery.Reliable));
        Assert.Equal(Admission.Drop, limits.Admit(0.5, Delivery.Reliable));
        // 0.1 s refills two messages at 20 a second.
        Assert.Equal(Admission.Accept, limits.Admit(0.6, Delivery.Reliable));
        var last = Admission.Accept;
        // FloodPerSecond more within the same second end on a Flood verdict.
        for (int i = 0; i < RateLimits.FloodPerSecond; i++) last = limits.Admit(0.7, Delivery.Reliable);
        Assert.Equal(Admission.Flood, last);

        // Chat: five lines a session and ten an address in five seconds.
        var config = new ServerConfig();
        var ip = new IpLimits(config);
        var address = IPAddress.Loopback;
        var a = new SessionLimits(config, 0);
        var b = new SessionLimits(config, 0);
        // Session a spends its five lines, and the address counts the same five.
        for (int i = 0; i < 5; i++) Assert.True(a.TryChat(1) && ip.TryChat(address, 1));
        Assert.False(a.TryChat(1));
        for (int i = 0; i < 5; i++) Assert.True(b.TryChat(2) && ip.TryChat(address, 2));
        var c = new SessionLimits(config, 0);
        Assert.True(c.TryChat(3));
        // Session c still has its own five lines, but the address has already spent ten.
        Assert.False(ip.TryChat(address, 3));
        // At 6.5 s, the lines a sent at 1 s have left the five-second window for both budgets.
        Assert.True(a.TryChat(6.5) && ip.TryChat(address, 6.5));
    }
}

public class RoomRuleTests
{
    [Fact]
    public void SettingsAreRefusedForABlankOrBadNameAnUnknownArenaOrTooFewSeats()
    {
        var content = ServerRig.Content;
        var bad = new BadWords(new[] { "darn" });
        var settings = ServerRig.Settings(content);
        settings.Name = "  Arena \t night ";
        // Normalize returns null when the settings pass, trimming the name and collapsing its
        // inner whitespace to single spaces.
        Assert.Null(RoomSettingsRules.Normalize(ref settings, content, bad));
        Assert.Equal("Arena night", settings.Name);

        // Starts from valid settings, changes one field and passes the current member count as
        // players.
        string Problem(Func<RoomSettings, RoomSettings> change, int players = 0)
        {
            var s = change(ServerRig.Settings(content));
            return RoomSettingsRules.Normalize(ref s, content, bad, players);
        }
        Assert.Equal("The game needs a name.", Problem(s => { s.Name = "   "; return s; }));
        Assert.Equal("That game name isn't allowed.", Problem(s => { s.Name = "darn room"; return s; }));
        Assert.StartsWith("There is no arena", Problem(s => { s.ArenaId = "nowhere"; return s; }));
        // MaxPlayers below the 5 players already in the game is refused.
        Assert.Equal("There are already 5 players in the game.", Problem(s => { s.MaxPlayers = 4; return s; }, players: 5));
    }

    [Fact]
    public void AMatchStartsOnlyWithEveryoneSeatedClassedAndReadyOnTwoTeams()
    {
        using var rig = new ServerRig();
        var host = new RoomMember(rig.Connect("Hana")) { Slot = RoomSlot.ForTeam((Team)0), ClassId = "x" };
        var guest = new RoomMember(rig.Connect("Gus"));
        var bot = new RoomMember(900, "Bot 1", 1) { Slot = RoomSlot.ForTeam((Team)0) };
        var members = new List<RoomMember> { host, guest, bot };

        // FirstProblem reports one problem at a time, so each fix below exposes the next.
        Assert.Equal("Gus has no team", StartConditions.FirstProblem(members, host, true));
        guest.Slot = RoomSlot.ForTeam((Team)0);
        Assert.Equal("Gus has no class", StartConditions.FirstProblem(members, host, true));
        guest.ClassId = bot.ClassId = "x";
        // Every member is on team 0, and one team is not enough.
        Assert.Equal("at least two teams need players", StartConditions.FirstProblem(members, host, true));
        bot.Slot = RoomSlot.ForTeam((Team)1);
        Assert.Equal("Gus is not ready", StartConditions.FirstProblem(members, host, true));
        // The host's own readiness never holds the start, and without RequireAllReady nobody's does.
        Assert.Null(StartConditions.FirstProblem(members, host, false));
        guest.Ready = true;
        Assert.Null(StartConditions.FirstProblem(members, host, true));
        guest.Content = MemberContent.Downloading;
        Assert.Equal("Gus is still downloading", StartConditions.FirstProblem(members, host, true));
    }

    [Fact]
    public void CancelledCountdownsSpendTheRestartBudget()
    {
        // Two cancellations at 10 s cost nothing; after the third spend the wait is the full
        // cooldown, and it shrinks as time passes. The wait is 1.5 s at 11.5 s and gone by 13 s,
        // which puts CooldownSeconds at 3 s.
        var budget = new RestartBudget();
        Assert.Equal(0, budget.WaitSeconds(10));
        budget.Spend(10);
        Assert.Equal(0, budget.WaitSeconds(10));
        budget.Spend(10);
        Assert.Equal(RestartBudget.CooldownSeconds, budget.WaitSeconds(10), 6);
        Assert.Equal(1.5, budget.WaitSeconds(11.5), 6);
        Assert.Equal(0, budget.WaitSeconds(13));
    }
}

public class InputQueueTests
{
    /// <summary>
    /// Frame i carries seq newest - i, so frames run newest first, and its Action is that seq mod
    /// 4.
    /// </summary>
    static Input Packet(uint newest, int frames) => new()
    {
        NewestSeq = newest,
        Frames = Enumerable.Range(0, frames).Select(i => new InputSample { MoveX = 1, Action = (int)(newest - i) % 4 }).ToArray(),
    };

    [Fact]
    public void FramesComeOutInSeqOrderOnceAndARepeatFillsTheGaps()
    {
        var queue = new InputQueue(0);
        // Packet(2, 2) carries seqs 2 and 1.
        Assert.Equal(InputVerdict.Accepted, queue.Receive(Packet(2, 2), 0.1));
        // A redundant copy of frames already queued adds nothing.
        Assert.Equal(InputVerdict.Accepted, queue.Receive(Packet(3, 3), 0.1));
        Assert.Equal(1u, queue.Next().Seq);
        Assert.Equal(InputRepeat.Fresh, queue.LastRepeat);
        Assert.Equal(2u, queue.Next().Seq);
        Assert.Equal(3u, queue.Next().Seq);
        // With the queue empty, Next repeats the last frame and marks the repeat as starved.
        Assert.Equal(3u, queue.Next().Seq);
        Assert.Equal(InputRepeat.Starved, queue.LastRepeat);
        Assert.Equal(3u, queue.AckSeq);
        Assert.Equal(1, queue.Stats.Starved);
    }

    [Fact]
    public void SeqsFarAheadAreStrikesAndThreeInTheWindowAreABadSeq()
    {
        var queue = new InputQueue(0);
        uint far = 5000;
        Assert.Equal(InputVerdict.Accepted, queue.Receive(Packet(far, 1), 0.1));
        Assert.Equal(InputVerdict.Accepted, queue.Receive(Packet(far, 1), 0.2));
        // The third far-ahead packet in the window turns the verdict into BadSeq, and none of
        // those frames are queued.
        Assert.Equal(InputVerdict.BadSeq, queue.Receive(Packet(far, 1), 0.3));
        Assert.Equal(3, queue.Stats.FarFuture);
        Assert.Equal(0, queue.Depth);
    }
}

public class ContentTransferTests
{
    [Fact]
    public void ABlobCrossesInCreditedChunksAndOnlyAWholeMatchingOneIsGiven()
    {
        var blob = new byte[5000];
        new Random(3).NextBytes(blob);
        // Transfer id 7 is the id the hand-built chunks and request below must carry.
        var provider = new ContentProvider(7, PackageHash.OfBytes(new byte[] { 1 }), blob, 1, 0);
        var needer = new ContentNeeder(in provider.Offer, 0);
        // A valid first request gets null back, meaning no error.
        Assert.Null(provider.OnRequest(needer.FirstRequest(), 1));
        var chunks = new List<ContentChunk>();
        while (provider.TryNextChunk(out var chunk)) chunks.Add(chunk);
        // 5000 bytes cross in five chunks, and the provider then reports 100 percent sent.
        Assert.Equal(5, chunks.Count);
        Assert.Equal(100, provider.Percent);
        // Fed last chunk first, the needer still completes, so chunks are placed by their index.
        foreach (var chunk in chunks.AsEnumerable().Reverse()) Assert.Null(needer.OnChunk(chunk, 2, out _));
        Assert.True(needer.Complete);
        Assert.Equal(blob, needer.VerifiedBlob());

        // A chunk of the wrong size is refused; a damaged one leaves no verified blob.
        var other = new ContentNeeder(in provider.Offer, 0);
        Assert.NotNull(other.OnChunk(new ContentChunk { TransferId = 7, Index = 4, Data = new byte[10] }, 1, out _));
        foreach (var chunk in chunks)
        {
            var data = (byte[])chunk.Data.Clone();
            // One bit of chunk 0 is flipped: every chunk arrives, yet the blob fails verification.
            if (chunk.Index == 0) data[0] ^= 1;
            other.OnChunk(new ContentChunk { TransferId = 7, Index = chunk.Index, Data = data }, 1, out _);
        }
        Assert.True(other.Complete);
        Assert.Null(other.VerifiedBlob());
        // Asking past the end is an error the sender is removed for.
        Assert.NotNull(provider.OnRequest(new ContentRequest { TransferId = 7, Ranges = new[] { new ChunkRange(4, 2) }, Credit = 1 }, 3));
    }

    [Fact]
    public void TheSenderStopsAtTheCreditAndGoesOnWithMore()
    {
        // A 100 KiB blob has more chunks than one grant of credit covers.
        var blob = new byte[100 * 1024];
        var provider = new ContentProvider(1, default, blob, 1, 0);
        var needer = new ContentNeeder(in provider.Offer, 0);
        provider.OnRequest(needer.FirstRequest(), 0);
        int sent = 0;
        ContentCredit? credit = null;
        while (provider.TryNextChunk(out var chunk))
        {
            sent++;
            needer.OnChunk(chunk, 0, out var back);
            // Only the first credit the needer hands back is kept.
            credit ??= back;
        }
        // The sender stops after MaxCredit chunks, the credit from the first request.
        Assert.Equal(Limits.MaxCredit, sent);
        Assert.NotNull(credit);
        provider.OnCredit(credit.Value, 1);
        // The returned credit lets the sender go on.
        Assert.True(provider.TryNextChunk(out _));
    }
}
