using System.Net;
using GameCommons.CustomContent;
using NoQuarter.DedicatedServer;
using NoQuarter.Net;
using NoQuarter.Scripting;
using NoQuarter.Server;

namespace NoQuarterServer.Tests;

/// <summary>The server as the program starts it (ServerOptions, its config, MatchHosting, ServerHost with
/// its services) on 127.0.0.1 and a free port, stepped by the test: one tick of a test clock per Pump.</summary>
sealed class TestServer : IDisposable
{
    public readonly TestClock Clock = new();
    public readonly ServerHost Host;
    public readonly GameTypeContent Content;
    /// <summary>A fresh folder for this server's files (logs; saves or a store when a test names it).</summary>
    public readonly string Folder = Directory.CreateTempSubdirectory("nq-test-").FullName;
    readonly List<TestClient> clients = new();

    /// <summary>Starts with `--data`, `--bind 127.0.0.1`, a free `--port` and `--logs`, then the given options.</summary>
    public TestServer(params string[] options)
    {
        string[] args = Built.ServerArgs(Built.FreePort(), Folder).Concat(options).ToArray();
        if (!ServerOptions.TryParse(args, out ServerOptions parsed, out string problem)) throw new ArgumentException(problem);
        ServerConfig config = parsed.ToConfig("test");
        MatchHosting hosting = MatchHosting.Load(parsed, config, NullServerLog.Instance);
        config.BaseHash = hosting.Content.BaseHash;
        config.GameTypePolicy = hosting.Store.Policy;
        Content = hosting.Content;
        Host = new ServerHost(config, new ServerServices(Clock, NullServerLog.Instance, hosting.Content, hosting.Runners, hosting.Store, hosting.Validation, hosting.BaseSource));
        Host.Start();
    }

    /// <summary>A client that says Hello as `name`; `tune` may change the hello or the client's net config.
    /// Returns once it is welcomed or refused.</summary>
    public TestClient Connect(string name, Action<TestClient.Setup> tune = null)
    {
        var setup = TestClient.Setup.For(name, Content.BaseHash, () => Clock.Now);
        tune?.Invoke(setup);
        var client = new TestClient(new IPEndPoint(IPAddress.Loopback, Host.Port), setup, Pump, Content.Index);
        clients.Add(client);
        client.Until(() => client.Welcome.PlayerId != 0 || client.Refused != null);
        return client;
    }

    /// <summary>One tick: the clients read and send, then the server steps.</summary>
    public void Pump()
    {
        Clock.Now += 1.0 / ServerLoop.TickRate;
        foreach (TestClient client in clients) client.Update();
        Host.Step();
        // Real time for the match loader's thread.
        Thread.Sleep(1);
    }

    /// <summary>Pumps through this many seconds of server time.</summary>
    public void Wait(double seconds)
    {
        for (double end = Clock.Now + seconds; Clock.Now < end;) Pump();
    }

    public void Dispose()
    {
        Host.Dispose();
        foreach (TestClient client in clients) client.Dispose();
        Directory.Delete(Folder, true);
    }
}

/// <summary>One game client, played with the project's own NetPeer and messages: connects with a Hello, sends,
/// and keeps what the server sends until a test takes it. It uploads <see cref="Offering"/> when the server
/// asks for it and takes every offered download.</summary>
sealed class TestClient : IDisposable
{
    public sealed class Setup
    {
        public Hello Hello;
        public NetConfig Net;

        /// <summary>The player `name` with this base content, on 127.0.0.1; on the real clock unless one is given.</summary>
        public static Setup For(string name, Hash32 baseHash, Func<double> clock = null) => new()
        {
            Hello = new Hello { BuildId = "test", BaseHash = baseHash, Name = name, PlayerKey = PlayerKey.Derive(new byte[16], "test/" + name, 1) },
            Net = new NetConfig { BindAddress = IPAddress.Loopback, ProtocolVersion = Protocol.WireVersion, Clock = clock },
        };
    }

    public readonly NetPeer Peer;
    public readonly NetConnection Connection;
    public readonly Hello Hello;
    /// <summary>Everything received and not yet taken, in order of arrival.</summary>
    public readonly List<Envelope> Inbox = new();
    public ServerWelcome Welcome;
    /// <summary>Why the server refused or dropped this client, once it has.</summary>
    public string Refused;
    /// <summary>The wire of the match last started (MatchStart), for match traffic.</summary>
    public MatchWire Wire;
    /// <summary>The room this client is in (GameJoined), 0 after GameLeft.</summary>
    public ushort RoomId;
    /// <summary>The last RoomState received.</summary>
    public RoomState Room;
    /// <summary>The game type this client uploads when the server wants it.</summary>
    public PackageSnapshot Offering;
    /// <summary>The last game type the server offered, once downloaded and verified.</summary>
    public byte[] Downloaded;
    ContentProvider upload;
    ContentNeeder download;
    readonly Action pump;
    readonly ContentIndex index;
    ushort seq;

    /// <summary>`pump` steps the test's world once; without one the client runs on real time, and a pump reads,
    /// sends and sleeps 25 ms (so the 1200 pumps of a wait are over 30 s).</summary>
    public TestClient(IPEndPoint server, Setup setup, Action pump, ContentIndex index)
    {
        this.pump = pump ?? (() => { Update(); Thread.Sleep(25); });
        this.index = index;
        Hello = setup.Hello;
        Peer = new NetPeer(setup.Net);
        Connection = Peer.Connect(server, MessageCodec.EncodeHello(Hello));
    }

    /// <summary>A fresh request sequence number.</summary>
    public ushort NextSeq() => ++seq;

    public void Update()
    {
        Peer.Update();
        while (Peer.Poll(out NetEvent e))
        {
            if (e.Type == NetEventType.Disconnected) Refused = e.Reason;
            if (e.Type != NetEventType.Data) continue;
            if (!MessageCodec.TryDecode(e.Data, e.Delivery, Side.Client, out Envelope message, out string error))
                throw new InvalidDataException(error);
            if (message.Type == MsgType.ServerWelcome) Welcome = message.ServerWelcome;
            if (message.Type == MsgType.GameJoined) RoomId = message.GameJoined.RoomId;
            if (message.Type == MsgType.GameLeft) RoomId = 0;
            if (message.Type == MsgType.RoomState) Room = message.RoomState;
            Content(in message);
            if (message.Type == MsgType.MatchStart) Wire = MatchWire.For(in message.MatchStart, index);
            Inbox.Add(message);
        }
        Peer.Flush();
    }

    /// <summary>Uploads the Offering when the server wants it, and takes every game type the server offers, as a
    /// client without it does.</summary>
    void Content(in Envelope message)
    {
        switch (message.Type)
        {
            case MsgType.ContentWanted:
                upload = new ContentProvider(message.ContentWanted.TransferId, message.ContentWanted.ContentHash, Offering.ToArchive(), (ushort)Offering.Manifest.LuaApi, 0);
                Send(upload.Offer);
                break;
            case MsgType.ContentRequest:
                upload.OnRequest(message.ContentRequest, 0);
                while (upload.TryNextChunk(out ContentChunk chunk)) Send(chunk);
                break;
            case MsgType.ContentCredit:
                upload.OnCredit(message.ContentCredit, 0);
                while (upload.TryNextChunk(out ContentChunk chunk)) Send(chunk);
                break;
            case MsgType.ContentOffer:
                download = new ContentNeeder(message.ContentOffer, 0);
                Send(download.FirstRequest());
                break;
            case MsgType.ContentChunk when download != null:
                string problem = download.OnChunk(message.ContentChunk, 0, out ContentCredit? credit);
                if (problem != null) throw new InvalidDataException(problem);
                if (credit.HasValue) Send(credit.Value);
                if (!download.Complete) break;
                Downloaded = download.VerifiedBlob();
                Send(new ContentDone { TransferId = message.ContentChunk.TransferId, Status = Downloaded != null ? ContentStatus.Ready : ContentStatus.Failed, Detail = "" });
                download = null;
                break;
        }
    }

    public void Send<T>(in T message) where T : struct, INetMessage
        => Peer.Send(Connection, MessageCodec.Encode(in message), MessageInfo.Get(message.Type).Delivery);

    /// <summary>Match traffic, encoded against the current match's wire.</summary>
    public void SendMatch<T>(in T message) where T : IMatchMessage
        => Peer.Send(Connection, MessageCodec.Encode(message, Wire), MessageInfo.Get(message.Type).Delivery);

    /// <summary>Pumps until the condition holds; false when it never did within the pumps.</summary>
    public bool Until(Func<bool> done, int pumps = 1200)
    {
        for (int i = 0; i < pumps && !done(); i++) pump();
        return done();
    }

    /// <summary>Pumps until a message of this type (passing the test, if one is given) is in the inbox; takes and
    /// returns the first such message. Messages before it stay.</summary>
    public Envelope Next(MsgType type, Func<Envelope, bool> test = null, int pumps = 1200)
    {
        int found = -1;
        Until(() => (found = Inbox.FindIndex(m => m.Type == type && (test == null || test(m)))) >= 0, pumps);
        if (found < 0) throw new TimeoutException($"no {type} came; the inbox holds {string.Join(", ", Inbox.Select(m => m.Type))}; refused: {Refused}");
        Envelope message = Inbox[found];
        Inbox.RemoveAt(found);
        return message;
    }

    /// <summary>Whether a message of this type is in the inbox now (no pumping).</summary>
    public bool Has(MsgType type, Func<Envelope, bool> test = null) => Inbox.Exists(m => m.Type == type && (test == null || test(m)));

    /// <summary>The CommandResult that answers the request with this sequence number.</summary>
    public CommandResult ResultOf(ushort requestSeq) => Next(MsgType.CommandResult, m => m.CommandResult.Seq == requestSeq).CommandResult;

    /// <summary>Sends a room command with a fresh seq and returns the server's CommandResult.</summary>
    public CommandResult Command(RoomCommand command)
    {
        command.Seq = NextSeq();
        command.Password ??= "";
        command.ClassId ??= "";
        Send(in command);
        return ResultOf(command.Seq);
    }

    /// <summary>Decodes a match message that arrived against the current match's wire.</summary>
    public T Decode<T>(in Envelope message, T into) where T : IMatchMessage
    {
        MatchDecode result = MessageCodec.TryDecodeMatch(in message.Match, Wire, ref into, out string error);
        if (result != MatchDecode.Ok) throw new InvalidDataException(result + ": " + error);
        return into;
    }

    public void Dispose() => Peer.Dispose();
}
