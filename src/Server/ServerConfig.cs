using System.Net;
using NoQuarter.Net;

namespace NoQuarter.Server;

/// <summary>
/// Everything a server process is told when it starts and keeps for its lifetime.
/// </summary>
public sealed class ServerConfig
{
    /// <summary>Listen, dedicated and the like; a listen room goes with ServerKind.Listen only.</summary>
    public ServerKind Kind;
    public GameCommons.CustomContent.Hash32 BaseHash;
    /// <summary>The one room a listen server has (null for every other kind).</summary>
    public ListenRoomSetup ListenRoom;
    public bool AnswerDiscovery;
    public NoQuarter.Scripting.SaveStore Saves;
    /// <summary>The link to the rendezvous service (listen servers only).</summary>
    public RendezvousSetup Rendezvous;
    public Action<NetConfig> TuneNet;

    /// <summary>
    /// Validate accepts 0..65535.
    /// </summary>
    public int Port = 8088;
    public IPAddress BindAddress = IPAddress.Any;
    /// <summary>Hard transport ceiling (1..4096).</summary>
    public int MaxConnections = 128;

    /// <summary>What clients show: the server list and <c>ServerInfo.name</c>.</summary>
    public string ServerName = "No Quarter";
    public string Motd = "";
    /// <summary>The binary's version string, checked against the client's in Hello.
    /// Left empty, the server doesn't check.</summary>
    public string ServerVersion = "";

    /// <summary>Protocol policy for custom game types.</summary>
    public GameTypePolicy GameTypePolicy = GameTypePolicy.Off;

    /// <summary>
    /// Validate accepts 2..16.
    /// </summary>
    public int MaxRoomPlayers = 16;
    /// <summary>
    /// Validate accepts 0..1000.
    /// </summary>
    public int MaxRooms = 16;
    /// <summary>0 disables the per-IP cap.</summary>
    public int RoomsPerIp = 2;

    public double CreateGameSeconds = 10;
    public double JoinGameSeconds = 2;
    /// <summary>Wrong passwords from one address, per room, before that address is locked out of it.</summary>
    public int WrongPasswordsPerRoom = 5;
    public double PasswordLockSeconds = 60;

    /// <summary>The countdown on the wire rides in a byte and the client counts to zero in whole
    /// seconds; zero skips the countdown.</summary>
    public int CountdownSeconds = 3;
    /// <summary>How long LoadingGame waits for a roster that never sends RunnerReady.</summary>
    public double RunnerReadySeconds = 10;
    /// <summary>After launch with someone still in the room.</summary>
    public double AutoReturnSeconds = 60;
    /// <summary>How long the host may stay away before the room is dissolved.</summary>
    public double HostIdleSeconds = 600;

    /// <summary>Engine errors (Lua traps, rule faults) a room may run into.</summary>
    public int MaxEngineErrors = 3;
    /// <summary>How stale a ping may be before a status tick re-measures it.</summary>
    public double PingRefreshSeconds = 2;
    /// <summary>A re-measure has to move a ping this far before anyone hears about it.</summary>
    public int PingChangeMs = 20;

    /// <summary>Every Nth snapshot is a full tier, the rest carry only what moved
    /// (2 = half the bytes).</summary>
    public int FullEvery = 2;
    /// <summary>The event section's window in snapshots (four).</summary>
    public int EventWindow = 4;
    /// <summary>The floor of the interpolation delay the jitter estimate may settle at, in ticks.</summary>
    public int MinInterpTicks = 2;
    /// <summary>Client-side movement prediction with reconciliation, advertised in the welcome;
    /// scripted rooms alone can opt out via <see cref="PredictScriptedRooms"/>.</summary>
    public bool AllowPrediction = true;
    /// <summary><see cref="AllowPrediction"/> speaks for rooms with custom scripts behind them;
    /// false forces the plain interpolated render on those rooms.</summary>
    public bool PredictScriptedRooms = true;

    /// <summary>Mailbox backlog a client is offered (0..100).</summary>
    public int ChatHistoryLines = 20;

    /// <summary>Join/leave persistence window: a player toggling between two rooms announces
    /// once, then shows up in the roster.</summary>
    public double JoinLeaveRepeatSeconds = 10;

    /// <summary>Room chat anti-spam: past this many lines in <see cref="ChatWindowSeconds"/> the
    /// sender's lines are dropped, and the same limit per source IP. 0 disables either bucket.</summary>
    public int ChatLinesPerSession = 5;
    /// <summary>
    /// Per source IP, counted over the same ChatWindowSeconds; 0 disables this bucket.
    /// </summary>
    public int ChatLinesPerIp = 10;
    public double ChatWindowSeconds = 5;

    /// <summary>The server's word filter (BadWords.None turns it off).</summary>
    public BadWords BadWords = BadWords.None;

    /// <summary>Hosted relayed-game rooms, server-wide (0 = off).</summary>
    public int MaxHostedRooms = 64;
    /// <summary>Per-IP cap on hosted rooms (0 = off).</summary>
    public int HostedRoomsPerIp = 2;
    /// <summary>Inbound budgets across hosted rooms (0 = off).</summary>
    public int RelayBytesPerSecond = 96 * 1024;
    public int RelayRoomBytesPerSecond = 768 * 1024;
    /// <summary>The whole thread's forwarding (0 = off).</summary>
    public int RelayServerBytesPerSecond = 1024 * 1024;

    /// <summary>Operator block list: addresses refused entry.</summary>
    public HashSet<IPAddress> BannedAddresses = new();

    /// <summary>Drain times: the stop notice goes out at once, and live sockets close
    /// <see cref="DrainFinalSeconds"/> after the notice.</summary>
    public double DrainFinalSeconds = 10;
    public double DrainNoticeSeconds = 30;

    /// <summary>One status line per this many seconds (0 disables the periodic line; creation,
    /// joins, starts and drains always log).</summary>
    public double StatusLineSeconds = 60;

    /// <summary>
    /// Prediction needs AllowPrediction; a room with scripts also needs PredictScriptedRooms, while
    /// a room without scripts ignores it.
    /// </summary>
    public bool PredictsIn(bool hasScripts) => AllowPrediction && (PredictScriptedRooms || !hasScripts);

    /// <summary>
    /// Checks ranges and kind rules and throws on the first one broken; it doesn't change any
    /// value.
    /// </summary>
    public void Validate()
    {
        if (Port < 0 || Port > ushort.MaxValue) throw new ArgumentOutOfRangeException(nameof(Port), $"port {Port} is outside 0..65535");
        if (MaxConnections < 1 || MaxConnections > 4096) throw new ArgumentOutOfRangeException(nameof(MaxConnections), $"max connections {MaxConnections} is outside 1..4096");
        if (ChatHistoryLines < 0 || ChatHistoryLines > 100) throw new ArgumentOutOfRangeException(nameof(ChatHistoryLines), $"chat history {ChatHistoryLines} is outside 0..100");
        if (MaxRoomPlayers < 2 || MaxRoomPlayers > 16) throw new ArgumentOutOfRangeException(nameof(MaxRoomPlayers));
        if (BindAddress == null) throw new ArgumentNullException(nameof(BindAddress));
        if (MaxRooms < 0 || MaxRooms > 1000) throw new ArgumentOutOfRangeException(nameof(MaxRooms), $"max rooms {MaxRooms} is outside 0..1000");
        if (CountdownSeconds < 0 || CountdownSeconds > 9) throw new ArgumentOutOfRangeException(nameof(CountdownSeconds), $"countdown {CountdownSeconds} is outside 0..9");
        if (FullEvery < 1 || FullEvery > 4) throw new ArgumentOutOfRangeException(nameof(FullEvery));
        if (EventWindow < 1 || EventWindow > 8) throw new ArgumentOutOfRangeException(nameof(EventWindow));
        if (MinInterpTicks < 1 || MinInterpTicks > 12) throw new ArgumentOutOfRangeException(nameof(MinInterpTicks));
        if (MaxEngineErrors < 1) throw new ArgumentOutOfRangeException(nameof(MaxEngineErrors));
        // Listen kind and a listen room go together both ways; a rendezvous link without a listen
        // kind is refused too.
        if (Kind == ServerKind.Listen && ListenRoom == null) throw new ArgumentNullException(nameof(ListenRoom), "a listen server needs its room");
        if (Kind != ServerKind.Listen && (ListenRoom != null || Rendezvous != null)) throw new ArgumentException("only a listen server has a listen room or a rendezvous link");
        if (MaxHostedRooms < 0 || MaxHostedRooms > 1000) throw new ArgumentOutOfRangeException(nameof(MaxHostedRooms), $"hosted rooms {MaxHostedRooms} is outside 0..1000");
        // Zero turns a relay budget off, so only negative values are refused; the exception names
        // the server budget whichever one was negative.
        if (RelayBytesPerSecond < 0 || RelayRoomBytesPerSecond < 0 || RelayServerBytesPerSecond < 0) throw new ArgumentOutOfRangeException(nameof(RelayServerBytesPerSecond), "relay budgets can't be negative");
    }
}

/// <summary>The room a listen server always has; the host starts in it.</summary>
public sealed class ListenRoomSetup
{
    /// <summary>The host's room settings, already checked as a client's would be.</summary>
    public RoomSettings Settings;
    /// <summary>The host's key (ListenHost.Start fills it in).</summary>
    public PlayerKey HostKey;
    /// <summary>Empty means open.</summary>
    public string Password = "";
}

/// <summary>How a player's PC links to the rendezvous service.</summary>
public sealed class RendezvousSetup
{
    public IPEndPoint Server;
    /// <summary>The hail: an encoded Hello identifying the host (see <see cref="HailFor"/>).</summary>
    public byte[] Hail;
    /// <summary>The host's private v4 addresses for the invite's lan list (ListenHost.Start fills
    /// them in when the list is empty).</summary>
    public List<System.Net.IPAddress> LanAddresses = new();

    /// <summary>Encodes the hail: a Hello carrying the build id, base hash, the host key
    /// derivation and the host's name.</summary>
    public static byte[] HailFor(string hostName, GameCommons.CustomContent.Hash32 baseHash,
        string buildId, byte[] installSecret, string serverHost, int serverPort)
    {
        var hello = new Hello
        {
            BuildId = buildId ?? "",
            BaseHash = baseHash,
            PlayerKey = PlayerKey.Derive(installSecret, "host-link/" + serverHost, serverPort),
            Name = hostName ?? "",
            Role = HelloRole.Host,
        };
        return MessageCodec.EncodeHello(hello);
    }
}
