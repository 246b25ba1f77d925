/*
 * Runs the authoritative game server on one thread. Start builds the network peer, then the chat,
 * directory, content and relay services around a shared outbox and session table. Each Step then
 * pulls every network event, routes it either to a player session's handler or to the relay, ticks
 * the services and flushes what they queued. A connection is vetted twice: once in Approve, and
 * again when its connect event arrives, because both can land in the same step. Every session ends
 * through EndSession. Shutdown is either immediate through StopNow or Dispose, or staged through
 * BeginDrain, whose phases Step advances until Drained; a listen server instead stops when its
 * listen room closes.
 */
using System;
using System.Collections.Generic;
using System.Net;
using NoQuarter.Net;

namespace NoQuarter.Server
{
    /// <summary>
    /// The authoritative server. Create it with its services, start it, then call
    /// Step from the serving thread. Everything runs on one thread: networking, handlers,
    /// match games, the periodic tasks. ServerLoop paces the ticks and ServerRunner runs
    /// that on its own thread when a game hosts the server.
    /// </summary>
    public sealed class ServerHost : IDisposable
    {
        /// <summary>How often reconnect state is forgotten.</summary>
        private const double PruneSeconds = 60.0;

        /// <summary>The wire protocol version this server speaks.</summary>
        private const byte WireProtocol = 22;

        /// <summary>
        /// Shared with the chat service and, through its player ids, the room services; it can look
        /// a session up by connection or by player key, and EndSession is the only place that
        /// removes one.
        /// </summary>
        private readonly SessionTable sessions = new SessionTable();
        private readonly IServerClock clock;
        private readonly IServerLog log;
        /// <summary>
        /// Built in the constructor rather than in Start so chat and directory share one set of
        /// per-address counters; FlushState prunes it every PruneSeconds.
        /// </summary>
        private readonly IpLimits ipLimits;
        private readonly IServerServices services;

        /// <summary>
        /// Null before Start and again after Dispose; Step throws and StopNow and Dispose return
        /// early while it is null.
        /// </summary>
        private NetPeer peer;
        private Outbox outbox;
        /// <summary>
        /// This and the services below stay null until Start, and gameTypes, rendezvous and
        /// rendezvousLink stay null when their conditions in Start are not met, so every use of
        /// them is null-checked.
        /// </summary>
        private ChatService chat;
        private DirectoryService directory;
        private RendezvousService rendezvous;
        private RendezvousLink rendezvousLink;
        /// <summary>
        /// Keeps its room object after the room closes, so null means it never opened while
        /// IsClosed means it closed; CheckHello and OpenSession both rely on that difference.
        /// </summary>
        private Room listenRoom;
        private ContentService gameTypes;

        /// <summary>
        /// Set by every session open and end so FlushState sends at most one OnlineCount broadcast
        /// per step, however many sessions changed in it.
        /// </summary>
        private bool onlineCountChanged;
        /// <summary>
        /// Both timers are absolute times on the server clock, moved forward each time they fire.
        /// </summary>
        private double nextStatusAt;
        private double nextPruneAt;

        /// <summary>
        /// Advances None, WaitingForMatches, FinalNotice, Done through UpdateDrain, but StopNow,
        /// EndListenServer and FinishDrain jump straight to Done.
        /// </summary>
        private DrainPhase drain;
        /// <summary>
        /// Set once by BeginDrain; matches may keep the server waiting only until this time.
        /// </summary>
        private double drainDeadline;
        private double nextDrainNoticeAt;
        /// <summary>
        /// When the final notice expires; UpdateDrain shuts rooms down shortly before it and
        /// disconnects everyone at it.
        /// </summary>
        private double disconnectAllAt;

        /// <summary>
        /// Runs before a decoded message is handled. A test stages a handler exception here so the
        /// test server proves the handler-error path ends the session.
        /// </summary>
        internal Action<Session, Envelope> BeforeHandle;

        /// <summary>
        /// Built once and used both when a listen server stops and as the listen server's
        /// StopReason.
        /// </summary>
        private static readonly string HostQuitReason = Reasons.Make(Reasons.HostQuit, "the host closed the game");
        /// <summary>
        /// Used by both CheckHello and OpenSession, so a duplicate refused at either point gets the
        /// same reason.
        /// </summary>
        private static readonly string DuplicateDeny = Reasons.Make(Reasons.Duplicate, "this player is already online from another address");

        /// <summary>
        /// Only None counts as not draining, so Draining stays true once the server is Done.
        /// </summary>
        private enum DrainPhase
        {
            None,
            WaitingForMatches,
            FinalNotice,
            Done,
        }

        /// <summary>Throughput and error figures for tests and the status line.</summary>
        public ServerStats Stats { get; } = new ServerStats();

        /// <summary>
        /// Nothing networked is created here; the peer and services wait for Start.
        /// </summary>
        public ServerHost(ServerConfig config, IServerServices services)
        {
            Config = config ?? throw new ArgumentNullException(nameof(config));
            if (services == null)
            {
                throw new ArgumentNullException(nameof(services));
            }

            // Validation runs before any service is stored, so an invalid config throws before the
            // host holds anything.
            config.Validate();

            this.services = services;
            clock = services.Clock;
            // A missing log falls back to a log that does nothing, so every later log call can
            // skip a null check.
            log = services.Log ?? NullServerLog.Instance;
            ipLimits = new IpLimits(config);
        }

        public ServerConfig Config { get; }

        /// <summary>The number of completed steps.</summary>
        public int Tick { get; private set; }

        /// <summary>
        /// Reports the port the peer actually bound, which the start log and the LAN advert print,
        /// and 0 before Start or after Dispose.
        /// </summary>
        public int Port => peer?.LocalPort ?? 0;

        public IReadOnlyList<Session> Sessions => sessions.All;

        public ChatService Chat => chat;

        public DirectoryService Directory => directory;

        public ContentService GameTypes => gameTypes;

        /// <summary>
        /// Null before Start and after Dispose.
        /// </summary>
        public NetStats NetStats => peer?.Stats;

        /// <summary>One party per connection: the invariant the tests watch.</summary>
        internal int LivePlayerIds => sessions.LivePlayerIds;

        internal int LiveConnections => peer?.Connections.Count ?? 0;

        public RendezvousService Rendezvous => rendezvous;

        public RendezvousLink RendezvousLink => rendezvousLink;

        /// <summary>
        /// The listen room, null once it has closed. In a Listen server it is also the whole server: when
        /// it goes the server stops.
        /// </summary>
        public Room ListenRoom => listenRoom is { IsClosed: false } ? listenRoom : null;

        internal NetPeer Peer => peer;

        /// <summary>
        /// Also true after StopNow or a listen server ending, since Done is not None; CheckHello
        /// then refuses every hello.
        /// </summary>
        public bool Draining => drain != DrainPhase.None;

        /// <summary>
        /// ServerLoop.Run leaves its loop once this turns true.
        /// </summary>
        public bool Drained => drain == DrainPhase.Done;

        /// <summary>
        /// Order matters: the peer comes first because the outbox, relay and link all take it, and
        /// the room services must exist before the content and directory services that use them.
        /// </summary>
        public void Start()
        {
            // A second Start would replace a live peer and its socket, so it throws instead.
            if (peer != null)
            {
                throw new InvalidOperationException("the server is already started");
            }

            // The clock delegate reads the server clock on every call, so the network layer keeps
            // the same time as the server, including a test clock.
            var netConfig = new NetConfig
            {
                AcceptConnections = true,
                AnswerDiscovery = Config.AnswerDiscovery,
                Port = Config.Port,
                BindAddress = Config.BindAddress,
                MaxConnections = Config.MaxConnections,
                ProtocolVersion = WireProtocol,
                Clock = () => clock.Now,
            };
            // The tuning hook runs after the defaults are set, so it can override any of them
            // before the peer is built.
            Config.TuneNet?.Invoke(netConfig);

            // With Approve set here, every connection attempt passes through CheckHello before it
            // opens.
            peer = new NetPeer(netConfig)
            {
                Approve = Approve,
            };
            if (Config.AnswerDiscovery)
            {
                // A method group, not bytes: the advert is rebuilt per discovery request, so it
                // follows the listen room opening and closing.
                peer.DiscoveryAdvertisement = LanAdvertBytes;
            }

            outbox = new Outbox(peer);
            chat = new ChatService(Config, sessions, ipLimits, outbox, clock, log, Stats);

            // The last argument is a delegate so the room services read Draining live instead of a
            // value frozen at Start.
            var roomServices = new RoomServices(
                Config, services, outbox, sessions.PlayerIds, Stats,
                () => Draining);

            // The content service runs only when the server has content and a base source.
            if (services.Content != null && services.BaseSource != null)
            {
                // ContentService takes roomServices itself, so the link back through
                // roomServices.GameTypes can only be set after it exists.
                gameTypes = new ContentService(
                    roomServices, services.GameTypes, services.Validation, services.BaseSource);
                roomServices.GameTypes = gameTypes;
                gameTypes.RenewPublished();
            }

            // Built after the content service is wired in, so the room services it receives
            // already carry GameTypes when there is content.
            directory = new DirectoryService(roomServices, ipLimits);

            // A dedicated server relays and lists the games hosted on players' PCs.
            if (Config.Kind == ServerKind.Dedicated && Config.MaxHostedRooms > 0)
            {
                // Only a dedicated server that allows hosted rooms gets a relay; peer.Relay and
                // directory.Hosted are then both pointed at it.
                rendezvous = new RendezvousService(
                    Config, peer, directory, clock, log, Stats, () => Draining);
                peer.Relay = rendezvous;
                directory.Hosted = rendezvous;
            }

            if (Config.Rendezvous != null)
            {
                // Separate from the relay above: this is this server's own outgoing link, created
                // whenever the config names a rendezvous.
                rendezvousLink = new RendezvousLink(Config.Rendezvous, peer, clock, log);
                rendezvousLink.Start();
            }

            // Timers start counting from Start, so the first status line comes StatusLineSeconds
            // later, not on the first step.
            nextStatusAt = clock.Now + Config.StatusLineSeconds;
            nextPruneAt = clock.Now + PruneSeconds;

            // Port is read after the peer exists, so the log shows the bound port rather than the
            // configured one.
            log.Info($"listening on {Config.BindAddress}:{Port} ({Config.Kind}, wire version {WireProtocol}, max {Config.MaxConnections} connections, " +
                     $"base hash {(Config.BaseHash.IsZero ? "none yet" : Config.BaseHash.Short)}, version '{Config.ServerVersion}')");
            log.Info(services.Content != null
                ? $"rooms: up to {Config.MaxRooms}, Standard content {services.Content.BaseHash.Short}, matches {(services.Runners == null ? "off (no runner)" : "on")}"
                : "rooms: off (no content)");
            if (rendezvous != null)
            {
                log.Info(
                    $"hosted games: up to {Config.MaxHostedRooms} ({Config.HostedRoomsPerIp} per address), " +
                    $"relays up to {Config.RelayBytesPerSecond / 1024} KB/s each way, {Config.RelayRoomBytesPerSecond / 1024} KB/s per game, {Config.RelayServerBytesPerSecond / 1024} KB/s in all");
            }
        }

        /// <summary>
        /// Advances one server step: drains the network queue, runs the handlers, ticks every
        /// running match, runs the timers, then flushes the queued traffic.
        /// </summary>
        public void Step()
        {
            // Step before Start has no peer to poll, so it throws rather than doing nothing
            // silently.
            if (peer == null)
            {
                throw new InvalidOperationException("Start the server first");
            }

            // Incremented first, so directory.Tick sees 1 on the first step.
            Tick++;
            peer.Update();

            // Every queued event is handled before the services tick, so the ticks of this step
            // already see what the handlers changed.
            while (peer.Poll(out var e))
            {
                Dispatch(e);
            }

            directory.Tick((uint)Tick);
            rendezvous?.Tick(clock.Now);
            // Gets the open listen room or null, never a closed one.
            rendezvousLink?.Tick(clock.Now, ListenRoom);
            gameTypes?.Pump();
            // Runs before peer.Flush so what chat, the directory, the online count and drain
            // notices queue in this step goes out in this same step.
            FlushState();
            peer.Flush();
        }

        /// <summary>The ordered shutdown of a dedicated server: for up to seconds, then a final notice.</summary>
        public void BeginDrain(int seconds)
        {
            // A repeated call is ignored, so the first deadline stands; so is a call after StopNow
            // or a listen server ending, since those set Done.
            if (drain != DrainPhase.None)
            {
                return;
            }

            drain = DrainPhase.WaitingForMatches;
            directory.BeginDrain();
            // A negative value clamps to 0: with seconds -5 the deadline is now, so the next
            // UpdateDrain skips waiting and sends the final notice, or finishes at once when no
            // session is left.
            drainDeadline = clock.Now + Math.Max(0, seconds);
            // Due immediately, so the first drain notice goes out in the next step.
            nextDrainNoticeAt = clock.Now;
            log.Info($"draining: {sessions.Count} sessions, up to {seconds} s for matches");
        }

        /// <summary>Stops everything now: closes rooms, disconnects everyone and closes the socket.</summary>
        public void StopNow()
        {
            if (peer == null)
            {
                return;
            }

            // Rooms shut down first while players are still connected to get their room messages,
            // then sessions end; Done makes ServerLoop exit, but the socket stays open until
            // Dispose.
            CloseRooms();
            DisconnectEveryone(StopReason);
            rendezvousLink?.Stop();
            drain = DrainPhase.Done;
            peer.Flush();
        }

        /// <summary>
        /// Same teardown as StopNow, then the peer is disposed and nulled, so a second Dispose
        /// returns early and a later Step throws.
        /// </summary>
        public void Dispose()
        {
            if (peer == null)
            {
                return;
            }

            CloseRooms();
            DisconnectEveryone(StopReason);
            rendezvousLink?.Stop();
            peer.Dispose();
            peer = null;
        }

        private bool IsListen => Config.Kind == ServerKind.Listen;

        /// <summary>
        /// A listen server reports the host quitting; any other kind reports a plain shutdown.
        /// </summary>
        private string StopReason => IsListen ? HostQuitReason : Reasons.Make(Reasons.Shutdown, "the server stopped");

        /// <summary>
        /// Called by the peer for each connection attempt; a refusal is counted in Stats.Denied,
        /// logged with its text cut to 400 characters and sent back as the deny reason.
        /// </summary>
        private Approval Approve(IPEndPoint from, byte[] hail)
        {
            var refusal = CheckHello(from, hail);
            if (refusal == null)
            {
                return Approval.Accept();
            }

            Stats.Denied++;
            log.Info($"denied {from.Address}: {LogText.Clean(refusal, 400)}");
            return Approval.Deny(refusal);
        }

        /// <summary>The reason to refuse a connection with this hello, or null to accept it.</summary>
        private string CheckHello(IPEndPoint from, byte[] hail)
        {
            // Checked before anything is decoded, so draining, stopped and listen-ended servers
            // refuse every hello cheaply.
            if (Draining)
            {
                return Reasons.Make(Reasons.Shutdown, IsListen ? "the host is closing the game" : "the server is shutting down");
            }

            if (Config.BannedAddresses.Contains(from.Address))
            {
                return Reasons.Make(Reasons.Banned, "you can't join this server");
            }

            // The decoder's own reason is passed on inside the hello refusal.
            if (!MessageCodec.TryDecodeHello(hail, out var hello, out var reason))
            {
                return Reasons.Make(Reasons.Hello, reason);
            }

            // The refusal carries the server's version so the client can show which server it
            // failed to match.
            if (hello.BaseHash != Config.BaseHash)
            {
                return Reasons.Make(Reasons.Content, "server " + Config.ServerVersion);
            }

            // The reserved and bad-word checks below test the normalized name, not the raw one
            // from the hello.
            if (!PlayerNames.TryNormalize(hello.Name, out var name, out var nameProblem))
            {
                return Reasons.Make(Reasons.Name, nameProblem);
            }

            if (Identity.LooksReserved(name))
            {
                return Reasons.Make(Reasons.Name, "That name is reserved.");
            }

            if (Config.BadWords.Contains(name))
            {
                return Reasons.Make(Reasons.Name, "That name isn't allowed.");
            }

            // A hosted game's host is checked by the relay service; a server without one refuses it.
            if (hello.Role == HelloRole.Host)
            {
                if (rendezvous == null)
                {
                    return Reasons.Make(Reasons.Busy, IsListen
                        ? "this game runs on a player's PC"
                        : "this server doesn't list games on players' PCs");
                }

                // A host hello's verdict belongs wholly to the relay; the listen and duplicate-key
                // checks below never apply to it.
                return rendezvous.CheckHello(from, hello);
            }

            // A listen server exists for its host: until the listen room is open, anyone but that host is
            // turned away.
            if (IsListen && ListenRoom == null && !IsListenHost(from, hello.PlayerKey))
            {
                // listenRoom null means the room has not opened yet; non-null with ListenRoom null
                // means it opened and closed.
                return Reasons.Make(Reasons.Busy, listenRoom == null ? "the host's game is still starting" : "the host closed the game");
            }

            // A different address owns a live session with this key: refuse rather than take over the
            // player's room and chat seat. A returning address is expected and simply takes over its own session.
            var owner = sessions.FindByKey(hello.PlayerKey);
            // Only the IP address is compared, not the port, so the same machine reconnecting from
            // a new port passes and later replaces its old session in OpenSession.
            if (owner != null && !owner.Address.Equals(from.Address))
            {
                return DuplicateDeny;
            }

            return null;
        }

        /// <summary>True when a completed hello from this endpoint belongs to the listen room's host.</summary>
        private bool IsListenHost(IPEndPoint from, PlayerKey key)
        {
            // The host must come from a loopback address and match a configured, non-zero host
            // key; a zero key makes nobody the host.
            return IsListen
                && IPAddress.IsLoopback(from.Address)
                && Config.ListenRoom != null
                && !Config.ListenRoom.HostKey.IsZero
                && key == Config.ListenRoom.HostKey;
        }

        private void Dispatch(NetEvent e)
        {
            // Each event gets its own try, so one failing handler costs only its connection and
            // the rest of the queue is still handled in this step.
            try
            {
                // Punches and the events of the host's own link to a rendezvous server go to that link.
                if (rendezvousLink != null && (e.Type == NetEventType.Punched || rendezvousLink.Owns(e.Connection)))
                {
                    // Punch events go to the link whatever connection they carry; player handling
                    // never sees them.
                    rendezvousLink.Handle(e);
                    return;
                }

                switch (e.Type)
                {
                    case NetEventType.Connected:
                        // The connect event's data is the hello the client sent, checked again in
                        // Connected.
                        Connected(e.Connection, e.Data);
                        break;
                    case NetEventType.Data:
                        // On a dedicated server some connections are ordinary players and some are
                        // hosted games' hosts. A game's host never opened a session, so the message
                        // belongs to the relay.
                        HandleMessage(e.Connection, e.Data, e.Delivery);
                        break;
                    case NetEventType.Disconnected:
                        // The peer's reason becomes the session's end reason.
                        ConnectionLost(e.Connection, e.Reason);
                        break;
                }
            }
            catch (Exception ex)
            {
                // One session's bad handling never crashes the server: its connection closes.
                Stats.HandlerErrors++;
                log.Error($"handler error on {e.Type} from {e.EndPoint}: {LogText.Clean(ex.ToString(), 2000)}");
                // A failing player session ends through EndSession with its leave announced; a
                // connection without a session is just disconnected, and an event with no
                // connection closes nothing.
                if (sessions.Find(e.Connection) is { } session)
                {
                    EndSession(session, "internal error", announce: true);
                }
                else if (e.Connection != null)
                {
                    peer.Disconnect(e.Connection, "internal error");
                }
            }
        }

        /// <summary>
        /// The hail is decoded again here, since Approve's result is not kept; an undecodable hail
        /// falls through to OpenSession, which disconnects it.
        /// </summary>
        private void Connected(NetConnection connection, byte[] hail)
        {
            // On a dedicated server the hail decides: a game's host opens a hosted room's link, anything
            // else is an ordinary player and opens a session.
            if (rendezvous != null && MessageCodec.TryDecodeHello(hail, out var arrived, out _)
                && arrived.Role == HelloRole.Host)
            {
                // A connection that is already closing opens nothing.
                if (connection.State == ConnectionState.Connected)
                {
                    // A host connection already closing opens no hosted room, but still returns
                    // without opening a player session.
                    rendezvous.Open(connection, arrived);
                }
                return;
            }

            OpenSession(connection, hail);
        }

        private void OpenSession(NetConnection connection, byte[] hail)
        {
            // The drain disconnect can land in the same step as this connect event: never admit
            // a session onto a connection that is already being closed.
            if (connection.State != ConnectionState.Connected)
            {
                // Without this check, a drain or other disconnect in the same step could leave a
                // session on a dead connection.
                return;
            }

            if (!MessageCodec.TryDecodeHello(hail, out var hello, out _)
                || !PlayerNames.TryNormalize(hello.Name, out var name, out _))
            {
                peer.Disconnect(connection, Reasons.Make(Reasons.Hello, "bad hello"));
                return;
            }

            // Two hails with the same key can both pass Approve before either session exists, so
            // the key check runs again here against the now current table.
            var existing = sessions.FindByKey(hello.PlayerKey);
            if (existing != null && !existing.Address.Equals(connection.EndPoint.Address))
            {
                // Applied again for a hail that slipped past Approve in the same step: the key
                // would otherwise own two parties. A returning address takes over its own session.
                Stats.Denied++;
                peer.Disconnect(connection, DuplicateDeny);
                return;
            }

            if (existing != null)
            {
                // The returning player's old session ends quietly, and PlayerJoined is skipped
                // below, so chat shows no leave and join pair for a reconnect.
                EndSession(existing, Reasons.Make(Reasons.Replaced, "you connected again"), announce: false);
            }

            // The old session has been removed by now, so its name is no longer taken when the
            // unique name is picked.
            var displayName = Identity.UniqueName(name, sessions.IsNameTaken);
            var session = sessions.Add(connection, hello, displayName, new SessionLimits(Config, clock.Now), clock.Now);
            // Add returns null when every player id is in use; the connection is then refused as
            // full.
            if (session == null)
            {
                peer.Disconnect(connection, Reasons.Make(Reasons.Full, "no player id is free"));
                return;
            }

            Stats.SessionsOpened++;
            Stats.Sessions = sessions.Count;
            Stats.PeakSessions = Math.Max(Stats.PeakSessions, sessions.Count);

            log.Info($"session {session} connected: key {session.Key.Short}, build '{LogText.Clean(session.BuildId, 40)}'");

            // The welcome goes before the chat history so the client has its id and name before
            // any chat arrives.
            outbox.Send(session, BuildWelcome(session));
            chat.SendHistory(session);

            if (existing == null)
            {
                chat.PlayerJoined(session);
            }

            onlineCountChanged = true;

            // A listen server opens its room when its host connects.
            if (listenRoom == null && IsListenHost(connection.EndPoint, session.Key))
            {
                // Only while listenRoom is null: once the room has opened, even if it later
                // closed, a reconnecting host never reopens it.
                OpenListenRoom(session);
            }
        }

        private ServerWelcome BuildWelcome(Session session)
        {
            // ListenRoomId is 0 when there is no open listen room.
            return new ServerWelcome
            {
                PlayerId = session.PlayerId,
                Name = session.Name,
                ServerKind = Config.Kind,
                ServerName = Config.ServerName,
                Motd = Config.Motd,
                ServerVersion = Config.ServerVersion,
                ServerUnixTime = clock.UnixTime,
                ListenRoomId = ListenRoom?.Id ?? 0,
                GameTypePolicy = Config.GameTypePolicy,
                MaxRoomPlayers = Config.MaxRoomPlayers,
            };
        }

        private void OpenListenRoom(Session host)
        {
            var setup = Config.ListenRoom;
            // Settings is copied into a local because OpenListenRoom takes it by ref.
            var settings = setup.Settings;
            listenRoom = directory.OpenListenRoom(host, ref settings, setup.Password, out var problem);
            if (listenRoom == null)
            {
                log.Error("the listen room could not open: " + LogText.Clean(problem, 400));
                // A listen server without its room has nothing to serve, so a failed open stops
                // the whole server.
                EndListenServer();
            }
        }

        /// <summary>
        /// The description of the listen room a LAN browse reads: nothing, closed, while the room is
        /// not open.
        /// </summary>
        private byte[] LanAdvertBytes()
        {
            var room = ListenRoom;
            if (room == null)
            {
                // An empty advert is returned while the room is not open.
                return Array.Empty<byte>();
            }

            // The advert carries the bound port cast to ushort and the listen room's current
            // summary.
            return MessageCodec.EncodeLanAdvert(new LanAdvert
            {
                WireVersion = WireProtocol,
                ServerName = Config.ServerName,
                Port = (ushort)Port,
                Room = room.Summary(),
            });
        }

        /// <summary>The host closed their game: the server stops serving it and everyone is disconnected.</summary>
        private void EndListenServer()
        {
            // FlushState checks this phase too, but the guard also covers OpenListenRoom failing,
            // so the stop runs at most once.
            if (drain == DrainPhase.Done)
            {
                return;
            }

            // Queued traffic is flushed before the disconnects follow.
            peer.Flush();
            DisconnectEveryone(HostQuitReason);
            rendezvousLink?.Stop();
            // Done makes ServerLoop exit and makes CheckHello refuse every later hello.
            drain = DrainPhase.Done;
            log.Info("the listen room closed: the server stops");
        }

        private void HandleMessage(NetConnection connection, byte[] data, Delivery delivery)
        {
            // Data from a connection without a session is offered to the relay when there is one,
            // and dropped otherwise.
            if (sessions.Find(connection) is not { } session)
            {
                // Not a player. On a dedicated server the relay handles what its hosts send on their own
                // links; anything else gets nothing.
                rendezvous?.HandleMessage(connection, data, delivery);
                return;
            }

            // The rate check runs before decoding, so a flooding session is ended without its
            // bytes being parsed.
            var admission = session.Limits.Admit(clock.Now, delivery);
            if (admission == Admission.Flood)
            {
                Stats.Floods++;
                EndSession(session, Reasons.Make(Reasons.Flood, "too many messages"), announce: true);
                return;
            }

            // An over-rate reliable message is still decoded below, so its request number can be
            // answered instead of being lost.
            if (admission == Admission.Drop && delivery == Delivery.Unreliable)
            {
                // An unreliable message over the rate is dropped unread.
                Stats.MessagesDropped++;
                return;
            }

            // Check the bytes, then the value and state: anything malformed or not allowed ends this session.
            if (!MessageCodec.TryDecode(data, delivery, Side.Server, out var message, out var decodeError))
            {
                Stats.ProtocolErrors++;
                EndSession(session, Reasons.Make(Reasons.Protocol, decodeError), announce: true);
                return;
            }

            if (admission == Admission.Drop)
            {
                // Over-rate reliable messages are refused after the decode, so a malformed one
                // still ends the session as a protocol error.
                RefuseOverRate(session, message);
                return;
            }

            // Only messages that passed the rate and decode checks count as activity.
            session.LastActivity = clock.Now;
            // Called inside Dispatch's try, so a throw here ends the session as a handler error,
            // the path the tests exercise.
            BeforeHandle?.Invoke(session, message);
            Route(session, message);
        }

        /// <summary>Replies to a reliable request the session sent too fast, so its wait ends.</summary>
        private void RefuseOverRate(Session session, in Envelope message)
        {
            // Counted for every over-rate reliable message, including those below that get no
            // reply.
            Stats.MessagesDropped++;
            ushort seq;
            switch (message.Type)
            {
                case MsgType.CreateGame:
                    seq = message.CreateGame.Seq;
                    break;
                case MsgType.JoinGame:
                    seq = message.JoinGame.Seq;
                    break;
                case MsgType.QuickMatch:
                    seq = message.QuickMatch.Seq;
                    break;
                case MsgType.GetGameTypeInfo:
                    seq = message.GetGameTypeInfo.Seq;
                    break;
                case MsgType.ReportGameType:
                    seq = message.ReportGameType.Seq;
                    break;
                case MsgType.RoomCommand:
                    seq = message.RoomCommand.Seq;
                    break;
                case MsgType.PublishGameType:
                    seq = message.PublishGameType.Seq;
                    break;
                case MsgType.DownloadGameType:
                    seq = message.DownloadGameType.Seq;
                    break;
                // Message types without a request number get no reply; the sender has no request
                // waiting on one.
                default:
                    return;
            }

            // The reply uses the request's own number, so the client matches it to its pending
            // request and stops waiting.
            outbox.Send(session, new CommandResult { Seq = seq, Code = ErrorCode.RateLimited, Detail = "" });
        }

        private void Route(Session session, in Envelope message)
        {
            // Each case hands the decoded message to one service; a message that reaches no case
            // ends the session.
            switch (message.Type)
            {
                case MsgType.ChatSend:
                {
                    chat.Say(session, in message.ChatSend);
                    break;
                }

                case MsgType.ListGames:
                {
                    directory.ListGames(session, message.ListGames);
                    break;
                }

                case MsgType.ListGameTypes:
                {
                    directory.ListGameTypes(session, message.ListGameTypes);
                    break;
                }

                case MsgType.CreateGame:
                {
                    directory.CreateGame(session, in message.CreateGame);
                    break;
                }

                case MsgType.JoinGame:
                {
                    directory.JoinGame(session, in message.JoinGame);
                    break;
                }

                case MsgType.QuickMatch:
                {
                    directory.QuickMatch(session, in message.QuickMatch);
                    break;
                }

                case MsgType.LeaveGame:
                {
                    directory.LeaveGame(session);
                    break;
                }

                case MsgType.GetGameTypeInfo:
                {
                    directory.GetGameTypeInfo(session, in message.GetGameTypeInfo);
                    break;
                }

                case MsgType.ReportGameType:
                {
                    directory.ReportGameType(session, in message.ReportGameType);
                    break;
                }

                case MsgType.PublishGameType:
                {
                    directory.PublishGameType(session, in message.PublishGameType);
                    break;
                }

                case MsgType.DownloadGameType:
                {
                    directory.DownloadGameType(session, in message.DownloadGameType);
                    break;
                }

                case MsgType.RoomCommand:
                {
                    directory.RoomCommand(session, in message.RoomCommand);
                    break;
                }

                case MsgType.PredictionFault:
                {
                    directory.PredictionFault(session, in message.PredictionFault);
                    break;
                }

                case MsgType.ModeCommand:
                {
                    directory.ModeCommand(session, in message.ModeCommand);
                    break;
                }

                case MsgType.Input:
                {
                    // A bad input is a protocol error that ends the session.
                    if (!directory.Input(session, message.Match, out var inputError))
                    {
                        Stats.ProtocolErrors++;
                        EndSession(session, Reasons.Make(Reasons.Protocol, inputError), announce: true);
                    }

                    break;
                }

                case MsgType.ContentOffer:
                case MsgType.ContentRequest:
                case MsgType.ContentChunk:
                case MsgType.ContentCredit:
                case MsgType.ContentDone:
                {
                    // All five content message types share one handler, which reports failure with
                    // a reason that becomes a protocol error.
                    if (gameTypes == null)
                    {
                        // No content service: count it rather than end the session.
                        Stats.ContentIgnored++;
                    }
                    else if (!gameTypes.Handle(session, message, out var contentError))
                    {
                        Stats.ProtocolErrors++;
                        EndSession(session, Reasons.Make(Reasons.Protocol, contentError), announce: true);
                    }

                    break;
                }

                default:
                {
                    // A type the decoder accepts on the server side but that has no case here ends
                    // the session, so a new client message type needs its own case.
                    EndSession(
                        session,
                        Reasons.Make(Reasons.Protocol, $"{message.Type} is not handled"),
                        announce: true);
                    break;
                }
            }
        }

        private void ConnectionLost(NetConnection connection, string reason)
        {
            // The peer has already dropped the connection, so EndSession below skips its own
            // disconnect.
            if (sessions.Find(connection) is { } session)
            {
                EndSession(session, reason, announce: true);
                return;
            }

            // Not a player: a hosted game's host link, which the relay closes.
            rendezvous?.Closed(connection, reason);
        }

        private void EndSession(Session session, string reason, bool announce = true)
        {
            // Idempotent: a room leave or handler error can trigger EndSession again for the same
            // session, and the second call returns here.
            if (session.Ended)
            {
                return;
            }

            // Marked ended first, so any re-entrant call while the room is left returns early.
            session.State = SessionState.Ended;

            // The room is left while the session is still in the table and connected, so the room
            // can still reach the player.
            LeaveRoom(session);
            gameTypes?.SessionLeft(session);

            // Skipped when the peer reported the disconnect itself, as in ConnectionLost.
            if (session.Connection.State != ConnectionState.Disconnected)
            {
                peer.Disconnect(session.Connection, reason);
            }

            sessions.Remove(session);
            Stats.Sessions = sessions.Count;

            // Replacements and mass shutdowns pass false, so chat gets no leave line for each of
            // them.
            if (announce)
            {
                chat.PlayerLeft(session);
            }

            onlineCountChanged = true;

            log.Info($"session {session} ended: {LogText.Clean(reason, 200)}");
        }

        private void LeaveRoom(Session session)
        {
            try
            {
                // Wrapped so the session is still disconnected and removed even if its room
                // throws.
                directory.SessionEnded(session);
            }
            catch (Exception ex)
            {
                // One room failing while it closes must not strand the session being ended.
                Stats.HandlerErrors++;
                log.Error($"the room of {session} failed while it left: {LogText.Clean(ex.ToString(), 2000)}");
                // The failed room is marked failed with the exception rather than left
                // half-closed.
                session.Room?.Fail(ex);
            }
        }

        private void CloseRooms()
        {
            if (IsListen)
            {
                // A listen server tells the players the host left; a dedicated server shuts rooms
                // down with the directory's defaults.
                directory.ShutDownAll(GameLeftReason.HostLeft, "The host closed the game.");
            }
            else
            {
                directory.ShutDownAll();
            }

            rendezvous?.CloseAll();
            // Flushed here so the room-closing traffic leaves before the callers' disconnects
            // follow.
            peer.Flush();
        }

        private void DisconnectEveryone(string reason)
        {
            // Copied first because EndSession removes each session from the table being iterated.
            foreach (var session in new List<Session>(sessions.All))
            {
                EndSession(session, reason, announce: false);
            }
        }

        private void FlushState()
        {
            chat.Flush();
            directory.Flush();

            // A closed listen room is noticed here once per step, and ends the server only if it
            // is not already stopped.
            if (listenRoom is { IsClosed: true } && drain != DrainPhase.Done)
            {
                EndListenServer();
            }

            if (onlineCountChanged)
            {
                onlineCountChanged = false;
                // Clamped so counts above 65535 report 65535 rather than wrapping.
                outbox.Broadcast(sessions.All, new OnlineCount { Players = (ushort)Math.Min(ushort.MaxValue, sessions.Count) });
            }

            // Runs after the count broadcast, so a drain that finishes here ends sessions without
            // their changed count being broadcast.
            UpdateDrain();

            var now = clock.Now;
            // Runs at most once per PruneSeconds; a step late by a few seconds shifts later prunes
            // rather than catching up.
            if (now >= nextPruneAt)
            {
                nextPruneAt = now + PruneSeconds;
                ipLimits.Prune(now);
                chat.Prune();
            }

            if (now >= nextStatusAt)
            {
                nextStatusAt = now + Config.StatusLineSeconds;
                LogStatus();
            }
        }

        private void UpdateDrain()
        {
            var now = clock.Now;

            switch (drain)
            {
                case DrainPhase.WaitingForMatches:
                {
                    // With no sessions left there is nobody to warn, so the drain finishes at
                    // once.
                    if (sessions.Count == 0)
                    {
                        FinishDrain();
                        break;
                    }

                    // Waits only while a match runs and the deadline has not passed; either
                    // condition failing moves to the final notice.
                    if (AnyMatchRunning() && now < drainDeadline)
                    {
                        RepeatDrainNotice(now);
                        break;
                    }

                    SendFinalNotice(now);
                    break;
                }

                case DrainPhase.FinalNotice:
                {
                    // Ends at the final deadline even if sessions remain; they are disconnected in
                    // FinishDrain.
                    if (sessions.Count == 0 || now >= disconnectAllAt)
                    {
                        FinishDrain();
                        break;
                    }

                    // This runs on every step inside the lead window, not once.
                    if (now >= disconnectAllAt - RoomsCloseLead)
                    {
                        // Shortly before the last disconnect the remaining rooms are shut down.
                        directory.ShutDownAll();
                    }
                    break;
                }
            }
        }

        private bool AnyMatchRunning()
        {
            return directory.AnyMatchRunning;
        }

        /// <summary>
        /// With DrainFinalSeconds 10 the lead is 1.0 s, so rooms close 9 s into the final notice;
        /// with 1 s it is 0.5 s.
        /// </summary>
        private double RoomsCloseLead => Math.Min(1.0, Config.DrainFinalSeconds / 2.0);

        private void RepeatDrainNotice(double now)
        {
            if (now < nextDrainNoticeAt)
            {
                return;
            }

            nextDrainNoticeAt = now + Config.DrainNoticeSeconds;
            // The announced time covers the wait plus the final period: deadline 30.2 s away and
            // DrainFinalSeconds 10 give ceil(40.2) = 41.
            Notice((int)Math.Ceiling(drainDeadline - now + Config.DrainFinalSeconds));
        }

        private void SendFinalNotice(double now)
        {
            drain = DrainPhase.FinalNotice;
            disconnectAllAt = now + Config.DrainFinalSeconds;
            // Rounds up, so 2.5 final seconds are announced as 3.
            Notice((int)Math.Ceiling(Config.DrainFinalSeconds));
        }

        private void Notice(int seconds)
        {
            var notice = new ServerNotice
            {
                Kind = NoticeKind.ShutdownSoon,
                Seconds = (ushort)Math.Max(0, Math.Min(ushort.MaxValue, seconds)),
                Text = "The server is restarting for an update.",
            };
            outbox.Broadcast(sessions.All, notice);
            log.Info($"shutdown notice: {notice.Seconds} s");
        }

        private void FinishDrain()
        {
            CloseRooms();
            // Ends sessions with an update reason, after rooms have closed.
            DisconnectEveryone(Reasons.Make(Reasons.Shutdown, "update"));
            drain = DrainPhase.Done;
            log.Info("drained");
        }

        private void LogStatus()
        {
            // The tick percentiles come from the step times ServerLoop records; byte counts below
            // are shown in whole KB.
            var (p50, p99) = Stats.TakeTickPercentiles();
            var net = peer.Stats;
            log.Info(
                $"status: {sessions.Count} sessions (peak {Stats.PeakSessions}), {Stats.Rooms} rooms (peak {Stats.PeakRooms}), {Stats.MatchesStarted} matches, {Stats.EngineErrors} engine errors, {Stats.ChatLines} chat lines, {net.BytesReceived / 1024} KB in / {net.BytesSent / 1024} KB out, {Stats.ProtocolErrors} protocol errors, {Stats.HandlerErrors} handler errors, {Stats.Denied} denied, tick p50 {p50:0.00} ms p99 {p99:0.00} ms");
        }
    }
}
