using System.Net;
using System.Security.Cryptography;
using NoQuarter.Net;

namespace NoQuarter.Server;

/// <summary>
/// The service a public server runs so that a game hosted on someone's own PC can be listed
/// and joined <b>without that PC accepting connections</b>: NAT hole punching, with a relay slot
/// reserved for the pairs it can't punch.
///
/// This service brokers the meeting; the host's own machine runs the game.
/// </summary>
public sealed class RendezvousService : IRelayForwarder
{
    /// <summary>How long a host link may go without a successful registration.</summary>
    public const double UnlistedSeconds = 10;

    /// <summary>How long an unused relay slot survives.</summary>
    public const double RelayUnusedSeconds = 30;

    /// <summary>How long a used relay slot survives without being used.</summary>
    public const double RelayIdleSeconds = 30;

    /// <summary>The most relay slots one hosted game may have.</summary>
    public const int MaxRelaysPerGame = 16;

    /// <summary>The most relay slots the server has; an introduction beyond it goes out relay-less.</summary>
    public const int MaxRelays = 256;

    private const double LinkMessagesPerSecond = 4;
    private const int LinkFloodPerSecond = 40;

    private readonly ServerConfig config;
    private readonly NetPeer peer;
    private readonly DirectoryService directory;
    private readonly IServerClock clock;
    private readonly IServerLog log;
    private readonly ServerStats stats;
    private readonly Func<bool> draining;

    private readonly List<HostLink> links = [];
    private readonly Dictionary<NetConnection, HostLink> byConnection = [];
    private readonly Dictionary<uint, RelayEntry> relays = [];
    private readonly List<uint> expired = [];                   // scratch: relays to drop this tick
    private readonly RandomNumberGenerator random = RandomNumberGenerator.Create();
    private readonly byte[] randomBytes = new byte[4];

    private ByteBudget serverBudget;

    public RendezvousService(ServerConfig config, NetPeer peer, DirectoryService directory,
        IServerClock clock, IServerLog? log, ServerStats stats, Func<bool> draining)
    {
        this.config = config;
        this.peer = peer;
        this.directory = directory;
        this.clock = clock;
        this.log = log ?? NullServerLog.Instance;
        this.stats = stats;
        this.draining = draining;
        serverBudget = new ByteBudget(config.RelayServerBytesPerSecond, clock.Now);
    }

    /// <summary>How many hosts have a live rendezvous link — one socket each, the whole of their cost.</summary>
    public int LinkCount => links.Count;

    /// <summary>How many relay slots are open.</summary>
    public int RelayCount => relays.Count;

    // ---- admission ------------------------------------------------------------------

    /// <summary>
    /// Whether a connection may open a host link — checked against the <i>whole service</i>, not
    /// per room. The same player returning isn't counted as a new link.
    /// </summary>
    public string? CheckHello(IPEndPoint from, in Hello hello)
    {
        if (draining())
            return Reasons.Make("shutdown", "the server is shutting down");

        HostLink? mine = FindByKey(hello.PlayerKey);
        // A key already online from a different address is refused outright rather than replacing
        // the link there.
        if (mine is not null && !mine.EndPoint.Address.Equals(from.Address))
            return Reasons.Make("duplicate", "this host is already online from another address");

        int fromThisAddress = 0;
        foreach (HostLink link in links)
            if (link != mine && link.EndPoint.Address.Equals(from.Address))
                fromThisAddress++;

        if (fromThisAddress >= config.HostedRoomsPerIp)
            return Reasons.Make("busy", $"your network already hosts {fromThisAddress} games");

        // The player's own existing link is left out of the total, because it will be replaced
        // rather than added to.
        if (links.Count - (mine is not null ? 1 : 0) >= config.MaxHostedRooms)
            return Reasons.Make("full", "too many games on players' PCs right now");

        return null;
    }

    /// <summary>A host link opened — holds it until a registration or the deadline.</summary>
    public void Open(NetConnection connection, in Hello hello)
    {
        // An unusable name doesn't refuse the link; it falls back to "Host".
        if (!PlayerNames.TryNormalize(hello.Name, out string? name, out _))
            name = "Host";

        // The same player again replaces the old link rather than being refused.
        HostLink? mine = FindByKey(hello.PlayerKey);
        if (mine is not null)
            Close(mine, Reasons.Make("replaced", "the host connected again"));

        var link = new HostLink
        {
            Connection = connection,
            EndPoint = new IPEndPoint(connection.EndPoint.Address, connection.EndPoint.Port),
            Key = hello.PlayerKey,
            Name = name!,
            OpenedAt = clock.Now,
            RelayBudget = new ByteBudget(config.RelayRoomBytesPerSecond, clock.Now),
            MessageTokens = LinkMessagesPerSecond,
            TokensAt = clock.Now,
        };
        links.Add(link);
        byConnection[connection] = link;
        stats.HostLinksOpened++;
        stats.HostLinks = links.Count;
        log.Info($"host link from {link.EndPoint} for {LogText.Clean(name, 400)} (key {link.Key.Short})");
    }

    // ---- messages -------------------------------------------------------------------

    /// <summary>A datagram on a host link: only a registration means anything here.</summary>
    public void HandleMessage(NetConnection connection, byte[] data, Delivery delivery)
    {
        if (!byConnection.TryGetValue(connection, out HostLink? link))
            return;

        double now = clock.Now;
        if (!Admit(link, now))
        {
            // Messages beyond the token budget are dropped quietly; only more than 40 arrivals
            // within one window close the link.
            if (link.MessagesInWindow > LinkFloodPerSecond)
                Close(link, Reasons.Make("flood", "too many messages"));
            return;
        }

        if (!MessageCodec.TryDecode(data, delivery, Side.Server, out Envelope envelope, out string error))
        {
            stats.ProtocolErrors++;
            Close(link, Reasons.Make("protocol", error));
            return;
        }

        if (envelope.Type != MsgType.HostRegister)
        {
            stats.ProtocolErrors++;
            Close(link, Reasons.Make("protocol", envelope.Type + " is not for a host link"));
            return;
        }

        Register(link, in envelope.HostRegister);
    }

    /// <summary>A host link went away — the game leaves the list at once, not after timing out.</summary>
    public void Closed(NetConnection connection, string reason)
    {
        if (byConnection.TryGetValue(connection, out HostLink? link))
            Remove(link, reason);
    }

    /// <summary>Every host link closed — the server is shutting down.</summary>
    public void CloseAll()
    {
        foreach (HostLink link in new List<HostLink>(links))
            Close(link, Reasons.Make("shutdown", "the server stopped"));
    }

    // ---- per tick -------------------------------------------------------------------

    /// <summary>Drops links that never registered, and relays that lost their users.</summary>
    public void Tick(double now)
    {
        for (int i = links.Count - 1; i >= 0; i--)
        {
            HostLink link = links[i];
            // A link that hasn't registered within UnlistedSeconds of opening is closed; once
            // listed, this deadline no longer applies.
            if (!link.Listed && now - link.OpenedAt > UnlistedSeconds)
                Close(link, Reasons.Make("protocol", "no registration"));
        }

        if (relays.Count == 0) return;

        // expired is shared scratch, also used by Remove; it's filled and consumed within one
        // call, so relays is never changed while being enumerated.
        expired.Clear();
        foreach (KeyValuePair<uint, RelayEntry> pair in relays)
        {
            RelayEntry r = pair.Value;
            // A relay that carried traffic is timed from its last use; one that never did is timed
            // from its creation.
            bool died = r.Used
                ? now - r.LastUsed > RelayIdleSeconds
                : now - r.CreatedAt > RelayUnusedSeconds;
            if (died) expired.Add(pair.Key);
        }

        foreach (uint id in expired)
            DropRelay(id);
    }

    // ---- registration ---------------------------------------------------------------

    private void Register(HostLink link, in HostRegister register)
    {
        if (draining())
        {
            Refuse(link, ErrorCode.ServerShutdown, "The server is restarting.");
            return;
        }

        RoomSummary room = register.Room;
        string? problem = CheckRoom(ref room);
        if (problem is not null)
        {
            Refuse(link, ErrorCode.BadSettings, problem);
            return;
        }

        room.HostName = link.Name;
        // Whatever the host sent for these fields is overwritten, so a host can't claim another
        // name or pose as a server-run game.
        room.Hosted = true;                                    // only the server sets this
        link.Lan = LanEndPoints(register.LanEndPoints);

        // A second registration reports the game (players left, someone started) without moving it.
        if (!link.Listed)
        {
            ushort id = directory.AllocateListedId();
            // An id of 0 from the directory means none is free; 0 is also the "not listed" marker
            // on a link.
            if (id == 0)
            {
                Refuse(link, ErrorCode.ServerRoomLimit, "The server's list is full.");
                return;
            }

            link.ListedId = id;
            room.RoomId = id;
            link.Room = room;
            stats.HostedRooms++;

            Send(link, new HostRegistered
            {
                Code = ErrorCode.Ok,
                Detail = "",
                ListedRoomId = id,
                Public = WireEndPoint.From(link.EndPoint),
            });
            log.Info($"hosted game {id} '{LogText.Clean(room.Name, 400)}' listed for {LogText.Clean(link.Name, 400)} at {link.EndPoint}");
        }
        else
        {
            // Later registrations keep the id handed out first, so joiners and the list keep
            // pointing at the same game.
            room.RoomId = link.ListedId;
            link.Room = room;
        }

        directory.HostedChanged();
    }

    /// <summary>
    /// Checks the room a host registers — a name, no disallowed words, no more players than
    /// seats — and resets its game type to the stock one.
    /// </summary>
    private string? CheckRoom(ref RoomSummary room)
    {
        string name = (room.Name ?? "").Trim();
        if (name.Length == 0) return "The game needs a name.";
        // Names are checked whole against the bad-word set, not searched for words inside them.
        if (config.BadWords.Contains(name)) return "That game name isn't allowed.";
        if (config.BadWords.Contains(room.ArenaName ?? "")) return "That arena name isn't allowed.";
        if (config.BadWords.Contains(room.ModeName ?? "")) return "That mode name isn't allowed.";
        if (room.Players > room.MaxPlayers) return "More players than seats.";

        room.Name = name;
        room.GameTypeName = "Standard";                        // the server runs the stock game
        room.GameTypeHashPrefix = 0;
        room.GameTypeHasScripts = false;
        room.GameTypeArchiveBytes = 0;

        return null;
    }

    /// <summary>A host's private addresses that really are private, deduplicated.</summary>
    private static WireEndPoint[] LanEndPoints(WireEndPoint[]? given)
    {
        var result = new List<WireEndPoint>();
        if (given is null) return [.. result];

        foreach (WireEndPoint endpoint in given)
        {
            IPEndPoint address = endpoint.ToEndPoint();
            // Only private addresses are kept; duplicates are skipped, and a null array yields an
            // empty one.
            if (!LocalAddresses.IsPrivate(address.Address)) continue;     // never store a public address as "LAN"
            if (result.Contains(endpoint)) continue;
            result.Add(endpoint);
        }
        return [.. result];
    }

    private void Refuse(HostLink link, ErrorCode code, string detail)
    {
        Send(link, new HostRegistered { Code = code, Detail = detail, ListedRoomId = 0, Public = WireEndPoint.From(link.EndPoint) });
        log.Info($"host link {link.EndPoint} refused: {code} {LogText.Clean(detail, 400)}");
        // Refusal answers with the reply first, then closes; Close flushes so that reply leaves
        // before the disconnect.
        Close(link, Reasons.Make("busy", detail));
    }

    private void Close(HostLink link, string reason)
    {
        // Flushed first so any message queued for this host, such as a refusal, goes out before
        // the disconnect.
        peer.Flush();
        peer.Disconnect(link.Connection, reason);
        Remove(link, reason);
    }

    private void Remove(HostLink link, string reason)
    {
        // Removing a link twice (a Close followed by the Closed event) does nothing the second
        // time.
        if (!links.Remove(link))
            return;

        byConnection.Remove(link.Connection);

        // Only a listed link holds an id and counts as a hosted room, so only it gives them back.
        if (link.Listed)
        {
            directory.FreeListedId(link.ListedId);
            stats.HostedRooms--;
        }

        expired.Clear();
        foreach (KeyValuePair<uint, RelayEntry> pair in relays)
            if (pair.Value.Link == link) expired.Add(pair.Key);
        foreach (uint id in expired)
            DropRelay(id);

        stats.HostLinks = links.Count;
        log.Info($"host link {link.EndPoint} ({LogText.Clean(link.Name, 400)}) closed: {LogText.Clean(reason, 200)}");
    }

    private static bool Admit(HostLink link, double now)
    {
        // Two separate meters: a one-second arrival count used to spot floods, and a token bucket
        // for admission.
        if (now - link.WindowStart >= 1)
        {
            link.WindowStart = now;
            link.MessagesInWindow = 0;
        }
        link.MessagesInWindow++;

        // Tokens refill at 4 per second up to a cap of 4; e.g. 0.5 s after emptying there are 2,
        // so two messages pass.
        link.MessageTokens = Math.Min(LinkMessagesPerSecond, link.MessageTokens + (now - link.TokensAt) * LinkMessagesPerSecond);
        link.TokensAt = now;
        if (link.MessageTokens < 1)
            return false;
        link.MessageTokens -= 1;
        return true;
    }

    private HostLink? FindByKey(PlayerKey key)
    {
        foreach (HostLink link in links)
            if (link.Key == key)
                return link;
        return null;
    }

    private HostLink? FindListed(ushort id)
    {
        // 0 means unlisted, so it never matches a link.
        if (id == 0) return null;
        foreach (HostLink link in links)
            if (link.ListedId == id)
                return link;
        return null;
    }

    private void Send<T>(HostLink link, in T message) where T : struct, INetMessage
        => peer.Send(link.Connection, MessageCodec.Encode(in message), MessageInfo.Get(message.Type).Delivery);

    // ---- answers to the browser -----------------------------------------------------

    /// <summary>The listed hosted games, for the room list.</summary>
    public void AddRows(List<RoomSummary> rows)
    {
        foreach (HostLink link in links)
            if (link.Listed)
                rows.Add(link.Room);
    }

    /// <summary>Whether an id belongs to a hosted game — the directory asks, so the two can't both claim one.</summary>
    public bool IsListed(ushort id) => FindListed(id) is not null;

    /// <summary>The first hosted game a matchmaker may put someone into, if any.</summary>
    public ushort FirstOpen(bool skipScripted)
    {
        foreach (HostLink link in links)
        {
            if (!link.Listed) continue;
            RoomSummary r = link.Room;
            // Only lobbies with no password and a free seat qualify; 0 means none does.
            if (r.Phase != RoomPhase.Lobby) continue;
            if (r.HasPassword) continue;
            if (r.Players >= r.MaxPlayers) continue;
            if (skipScripted && r.GameTypeHasScripts) continue;
            return link.ListedId;
        }
        return 0;
    }

    // ---- joining --------------------------------------------------------------------

    /// <summary>
    /// Tells the host who's coming and tells the joiner where the host is — the whole point of
    /// the service. A relay slot is reserved first, so both answers can carry its id.
    /// </summary>
    public ErrorCode Introduce(Session joiner, ushort id, ushort seq, bool asSpectator)
    {
        HostLink? host = FindListed(id);
        if (host is null) return ErrorCode.RoomNotFound;

        // Intro ids are only random and non-zero; unlike relay ids they aren't checked against ids
        // in use.
        uint introId = NewId(null);
        var joinerEndPoint = new IPEndPoint(joiner.Connection.EndPoint.Address, joiner.Connection.EndPoint.Port);
        // The relay is reserved before either message, so both can carry its id; 0 means none was
        // made.
        uint relayId = MakeRelay(host, joinerEndPoint);

        Send(host, new JoinerIntro { IntroId = introId, RelayId = relayId, Joiner = WireEndPoint.From(joinerEndPoint) });

        peer.Send(joiner.Connection, MessageCodec.Encode(new HostIntro
        {
            Seq = seq,
            RoomId = id,
            IntroId = introId,
            RelayId = relayId,
            HostName = host.Name,
            Host = WireEndPoint.From(host.EndPoint),
            LanEndPoints = host.Lan,
        }), Delivery.Reliable);

        stats.Introductions++;
        log.Info($"introduced {joiner} to hosted game {id} ({host.EndPoint}){(relayId != 0 ? ", relay ready" : ", no relay")}{(asSpectator ? " as a spectator" : "")}");

        return ErrorCode.Ok;
    }

    private uint MakeRelay(HostLink link, IPEndPoint joiner)
    {
        // No slots, or the host's game is out of them: leave both ends to punching alone.
        if (relays.Count >= MaxRelays
            || link.Relays >= MaxRelaysPerGame
            || config.RelayServerBytesPerSecond <= 0)
        {
            stats.RelaysRefused++;
            return 0;
        }

        double now = clock.Now;
        uint id = NewId(relays);
        relays[id] = new RelayEntry
        {
            Id = id,
            Link = link,
            Host = link.EndPoint,
            Joiner = joiner,
            ToHost = new ByteBudget(config.RelayBytesPerSecond, now),
            ToJoiner = new ByteBudget(config.RelayBytesPerSecond, now),
            CreatedAt = now,
            LastUsed = now,
        };
        link.Relays++;
        stats.RelaysMade++;
        stats.Relays = relays.Count;
        return id;
    }

    /// <summary>
    /// A relayed datagram: the other end of its relay, or null to drop it. Only the relay's two ends
    /// may use it, and each datagram must fit its direction's, its game's and the server's budgets.
    /// </summary>
    public IPEndPoint? Forward(IPEndPoint from, uint relayId, int length, double now)
    {
        if (!relays.TryGetValue(relayId, out RelayEntry? r)) return null;
        bool toHost = from.Equals(r.Joiner);
        if (!toHost && !from.Equals(r.Host)) return null;
        ref ByteBudget own = ref toHost ? ref r.ToHost : ref r.ToJoiner;
        if (!own.Has(length, now) || !r.Link.RelayBudget.Has(length, now) || !serverBudget.Has(length, now))
        {
            stats.RelayOverBudget++;
            return null;
        }
        own.Take(length);
        r.Link.RelayBudget.Take(length);
        serverBudget.Take(length);
        r.Used = true;
        r.LastUsed = now;
        return toHost ? r.Host : r.Joiner;
    }

    private void DropRelay(uint id)
    {
        if (!relays.TryGetValue(id, out RelayEntry? entry))
            return;
        relays.Remove(id);
        // Keeps the host's per-game count in step, so MaxRelaysPerGame frees up as its slots
        // expire.
        entry.Link.Relays--;
        stats.Relays = relays.Count;
    }

    private uint NewId(Dictionary<uint, RelayEntry>? taken)
    {
        uint id;
        do
        {
            random.GetBytes(randomBytes);
            id = BitConverter.ToUInt32(randomBytes, 0);
        }
        while (id == 0 || (taken is not null && taken.ContainsKey(id)));
        return id;
    }

    // ---- types ----------------------------------------------------------------------

    private sealed class HostLink
    {
        public NetConnection Connection = null!;
        public IPEndPoint EndPoint = null!;
        public PlayerKey Key;
        public string Name = null!;
        public double OpenedAt;
        public ushort ListedId;                              // 0 until registered
        public bool Listed => ListedId != 0;
        public RoomSummary Room;
        public WireEndPoint[] Lan = [];
        public ByteBudget RelayBudget;
        public int Relays;

        public double WindowStart, MessageTokens, TokensAt;
        public int MessagesInWindow;
    }

    private sealed class RelayEntry
    {
        public uint Id;
        public HostLink Link = null!;
        public IPEndPoint Host = null!;
        public IPEndPoint Joiner = null!;
        public ByteBudget ToHost, ToJoiner;
        public double CreatedAt, LastUsed;
        public bool Used;
    }

    private struct ByteBudget
    {
        private readonly double rate;
        private double tokens, at;

        public ByteBudget(double bytesPerSecond, double now)
        {
            rate = Math.Max(0, bytesPerSecond);
            tokens = rate;
            at = now;
        }

        public bool Has(int bytes, double now)
        {
            // Refills only when time has moved forward, capped at one second's worth; a clock
            // going back leaves the tokens unchanged.
            if (now > at)
            {
                tokens = Math.Min(rate, tokens + (now - at) * rate);
                at = now;
            }
            // Has only checks; the caller must Take separately, and Take can drive tokens below
            // zero.
            return tokens >= bytes;
        }

        public void Take(int bytes) => tokens -= bytes;
    }
}
