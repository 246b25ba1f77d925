using System.Net;
using NoQuarter.Net;

namespace NoQuarter.Server;

/// <summary>
/// The host's connection to the listing server.
///
/// It holds one ordinary connection — the same kind a joiner uses — and registers the game on it
/// (with the LAN addresses riding along), sending the registration again only when it changes.
/// For each joiner the server introduces, it punches toward that joiner for a few seconds.
/// </summary>
public sealed class RendezvousLink
{
    /// <summary>How long an introduced joiner is punched toward.</summary>
    public const double PunchSeconds = 5;

    /// <summary>How often an introduction gets pokes, so a pair answers in well under a second.</summary>
    public const double PunchInterval = 0.2;

    /// <summary>
    /// How long the socket keeps expecting punches from an introduced joiner.
    /// </summary>
    public const double ExpectSeconds = 20;

    /// <summary>
    /// The setup must carry both the server and a hail; the constructor refuses one without them,
    /// so later uses assume neither is null.
    /// </summary>
    private readonly RendezvousSetup setup;
    private readonly NetPeer peer;
    private readonly IServerClock clock;
    private readonly IServerLog log;

    private NetConnection? connection;
    private byte[]? lastRegister;
    private readonly List<Intro> intros = [];
    private double nextRegisterCheck;
    private double retryAt = double.PositiveInfinity;
    private int failures;
    private bool connected;
    private bool stopped;
    /// <summary>
    /// Replaced whole rather than mutated, so a reader on another thread sees one consistent
    /// snapshot of state, text, endpoint and id.
    /// </summary>
    private volatile RendezvousStatus status = new(RendezvousState.Connecting, "Connecting to the online server…", null, 0);

    public RendezvousLink(RendezvousSetup setup, NetPeer peer, IServerClock clock, IServerLog? log)
    {
        this.setup = setup ?? throw new ArgumentNullException(nameof(setup));
        if (setup.Server is null || setup.Hail is null)
            throw new ArgumentException("the rendezvous link needs the server and a hail");
        this.peer = peer;
        this.clock = clock;
        this.log = log ?? NullServerLog.Instance;
    }

    /// <summary>What the settings panel shows — safe to read from any thread.</summary>
    public RendezvousStatus Current => status;

    /// <summary>How many joiners it has introduced — a log line's worth, not a protocol stat.</summary>
    public long Introductions { get; private set; }

    /// <summary>Whether this connection is the copy to the server — for routing its events here.</summary>
    public bool Owns(NetConnection c) => c is not null && ReferenceEquals(c, connection);

    /// <summary>Says hello, shown as "connecting" until the server's answer arrives.</summary>
    public void Start() => Connect();

    /// <summary>Says goodbye, so the listing closes at once instead of aging out.</summary>
    public void Stop()
    {
        if (stopped) return;
        stopped = true;
        if (connection is not null)
            peer.Disconnect(connection, "bye");
        connection = null;
        connected = false;
        SetStatus(RendezvousState.Offline, "Not listed on the online server.");
    }

    // ---- per tick -------------------------------------------------------------------

    /// <summary>Reconnects, re-announces when the room changes, and punches the pending intros.</summary>
    public void Tick(double now, Room? room)
    {
        if (stopped) return;

        // retryAt stays at infinity while a connection exists or a connect is pending, so this
        // fires only after Lost scheduled a retry.
        if (connection is null && now >= retryAt)
            Connect();

        // Registration is only attempted once the server's Connected event arrives; sending
        // earlier would go out on a connection not yet up.
        if (connected && room is not null && now >= nextRegisterCheck)
        {
            nextRegisterCheck = now + RegisterCheckSeconds;
            Register(room);
        }

        // Walks backwards so RemoveAt doesn't skip the entry that slides into the removed slot.
        for (int n = intros.Count - 1; n >= 0; n--)
        {
            Intro intro = intros[n];
            // An intro stops being punched PunchSeconds after it arrived, whether or not the
            // joiner was ever reached; with a 0.2 s interval that is about 25 pokes.
            if (now > intro.Until) { intros.RemoveAt(n); continue; }
            if (now < intro.NextPunchAt) continue;

            intro.NextPunchAt = now + PunchInterval;
            peer.SendPunch(intro.Joiner, intro.Id);
        }
    }

    private const double RegisterCheckSeconds = 1.0;   // cheap: compares the bytes it built last time

    // ---- events ---------------------------------------------------------------------

    /// <summary>Handles one event from this node's socket if it's the link's own.</summary>
    public void Handle(in NetEvent e)
    {
        switch (e.Type)
        {
            case NetEventType.Connected:
                connected = true;
                // Clearing the last bytes forces the next Register to send even if the room hasn't
                // changed, since the new connection has never heard it.
                lastRegister = null;                       // say it all again, on the new connection
                // Makes the registration check due on the very next tick instead of waiting out
                // the one-second interval.
                nextRegisterCheck = clock.Now;
                log.Info($"rendezvous: connected to {setup.Server}");
                break;

            case NetEventType.Data:
                HandleMessage(e.Data!, e.Delivery);
                break;

            case NetEventType.Disconnected:
                Lost(e.Reason!);
                break;

            case NetEventType.Punched:
                // A joiner the server introduced has reached this node — stop punching them.
                for (int i = intros.Count - 1; i >= 0; i--)
                    if (intros[i].Id == e.Tag)
                        intros.RemoveAt(i);
                break;

            case NetEventType.DiscoveryResponse:
                break;
        }
    }

    // ---- internals ------------------------------------------------------------------

    private void Connect()
    {
        if (stopped) return;
        // Cleared before connecting so Tick won't start a second attempt; a failure below sets it
        // again through Lost.
        retryAt = double.PositiveInfinity;
        connected = false;
        try
        {
            connection = peer.Connect(setup.Server!, setup.Hail!);
        }
        catch (Exception ex) when (ex is ArgumentException or System.Net.Sockets.SocketException)
        {
            connection = null;
            Lost("unreachable: " + ex.Message);
            return;
        }

        // No point saying "connecting" over top of a listing that's already standing.
        if (status.State != RendezvousState.Listed)
            SetStatus(RendezvousState.Connecting, "Connecting to the online server…");
    }

    private void Lost(string reason)
    {
        connection = null;
        connected = false;
        // Once refused, retryAt stays at infinity, so the link stays offline until restarted; a
        // stop likewise schedules nothing.
        if (stopped || status.State == RendezvousState.Refused) return;   // a refusal isn't retried — it's an answer

        // Delays climb 2, 4, 8, 16, then hold at 30 s: the fifth and every later failure wait 30
        // s. Only a successful registration resets the count.
        double wait = Backoff[Math.Min(failures, Backoff.Length - 1)];
        failures++;
        retryAt = clock.Now + wait;
        SetStatus(RendezvousState.Offline, "Not listed on the online server right now (retrying): " + Reasons.DetailOf(reason));
        log.Info($"rendezvous: lost ({LogText.Clean(reason, 200)}), retrying in {wait} s");
    }

    private void HandleMessage(byte[] data, Delivery delivery)
    {
        if (!MessageCodec.TryDecode(data, delivery, Side.Client, out Envelope envelope, out string error))
        {
            log.Warn("rendezvous: bad message: " + LogText.Clean(error, 400));
            return;
        }

        switch (envelope.Type)
        {
            case MsgType.HostRegistered:
                OnRegistered(in envelope.HostRegistered);
                break;
            case MsgType.JoinerIntro:
                OnJoiner(in envelope.JoinerIntro);
                break;
        }
    }

    private void OnRegistered(in HostRegistered reply)
    {
        // A refusal status is what makes Lost skip its retry when the server then disconnects.
        if (reply.Code != ErrorCode.Ok)
        {
            SetStatus(RendezvousState.Refused,
                "The online server won't list this game: " + (!string.IsNullOrEmpty(reply.Detail) ? reply.Detail : reply.Code.ToString()));
            log.Info($"rendezvous: refused ({reply.Code} {LogText.Clean(reply.Detail, 400)})");
            return;
        }

        failures = 0;
        IPEndPoint publicEndPoint = reply.Public.ToEndPoint();
        SetStatus(RendezvousState.Listed, "Listed on the online server: anyone can join, no port forwarding needed.", publicEndPoint, reply.ListedRoomId);
        log.Info($"rendezvous: listed as game {reply.ListedRoomId}, reachable at {publicEndPoint}");
    }

    private void OnJoiner(in JoinerIntro intro)
    {
        Introductions++;
        double now = clock.Now;
        IPEndPoint joiner = intro.Joiner.ToEndPoint();

        // Open the pen first, and let "late" rather than "not expected" be what the join gets.
        peer.ExpectPunches(intro.IntroId, ExpectSeconds);

        intros.Add(new Intro
        {
            Id = intro.IntroId,
            Joiner = joiner,
            Until = now + PunchSeconds,
            NextPunchAt = now,                       // straight away
        });

        // Set up the relay route through the server now, rather than in the middle of a join.
        if (intro.RelayId != 0)
            peer.AddRelayRoute(intro.RelayId, setup.Server!);

        log.Info($"rendezvous: a joiner at {joiner}{(intro.RelayId != 0 ? " (relay ready)" : "")}");
    }

    // ---- register -------------------------------------------------------------------

    private void Register(Room room)
    {
        // Our private addresses, each with this very socket's port (every interface was bound to it).
        var lan = new List<WireEndPoint>();
        foreach (IPAddress address in setup.LanAddresses)
        {
            // At most four LAN addresses are sent, taken in the order the setup lists them.
            if (lan.Count >= 4) break;
            lan.Add(WireEndPoint.From(new IPEndPoint(address, peer.LocalPort)));
        }

        var message = new HostRegister
        {
            Room = room.Summary(),
            LanEndPoints = [.. lan],
        };
        byte[] packet = MessageCodec.Encode(in message);

        // The registration is rebuilt every second but resent only when its encoded bytes differ,
        // so an unchanged room costs no traffic.
        if (lastRegister is not null && Same(packet, lastRegister))
            return;

        lastRegister = packet;
        peer.Send(connection!, packet, Delivery.Reliable);
    }

    private void SetStatus(RendezvousState state, string text, IPEndPoint? publicEndPoint = null, ushort listedId = 0)
        => status = new RendezvousStatus(state, text, publicEndPoint, listedId);

    private static bool Same(byte[] a, byte[] b)
    {
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++)
            if (a[i] != b[i]) return false;
        return true;
    }

    // ---- types ----------------------------------------------------------------------

    private static readonly double[] Backoff = [2, 4, 8, 16, 30];

    private sealed class Intro
    {
        public uint Id;
        public IPEndPoint Joiner = null!;
        public double Until;
        public double NextPunchAt;
    }
}

/// <summary>What the host's settings panel shows about being listed.</summary>
public sealed class RendezvousStatus
{
    public RendezvousStatus(RendezvousState state, string text, IPEndPoint? publicEndPoint, ushort listedId)
    {
        State = state;
        Text = text;
        PublicEndPoint = publicEndPoint;
        ListedId = listedId;
    }

    public RendezvousState State { get; }
    public string Text { get; }
    public IPEndPoint? PublicEndPoint { get; }
    public ushort ListedId { get; }
}
