using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SecureRandom = NoQuarter.Server.SecureRandom;

namespace NoQuarter.Net
{
    /// <summary>
    /// One UDP socket that is both ends of the protocol: it can host, it can connect, and the same
    /// peer can do both at once - a listen server that connects to another host as a client.
    /// Everything is polled: the game owns the clock, `Update` reads the socket, `Flush` writes it.
    /// No threads, no timers.
    /// </summary>
    public sealed class NetPeer : IDisposable
    {
        /// <summary>
        /// Every datagram starts with these two bytes, then one kind byte. Anything shorter than
        /// three bytes, or with other leading bytes, is ignored before any parsing.
        /// </summary>
        private const ushort Magic = 0x514E;
        // connect request carries the app hash, the version, the nonce and a 16-byte cookie, and is
        // padded to at least this size
        internal const int MinConnectRequestBytes = 256;
        // a discovery request is padded to at least this size, and an answer is never bigger than
        // the request that asked for it
        internal const int MinDiscoveryRequestBytes = 512;
        internal const int MaxAdvertisementBytes = 512;
        private const int DiscoveryResponseHeaderBytes = 7; // magic + kind + app hash.
        /// <summary>
        /// Seven header bytes plus 512 of padding, which keeps it at or above
        /// MinDiscoveryRequestBytes. Because an answer is never larger than its request, an
        /// advertisement of up to 512 bytes plus its 7-byte header always fits.
        /// </summary>
        internal const int DiscoveryRequestBytes = 519;     // header + 512 bytes of padding.
        /// <summary>
        /// This caps both the hail a client sends and the approval payload a server returns in its
        /// accept.
        /// </summary>
        public const int MaxHailBytes = 1024;
        /// <summary>
        /// This limit counts UTF-8 bytes, not characters. WriteReason trims back to a character
        /// boundary, so a sent reason can come out shorter than this.
        /// </summary>
        public const int MaxReasonBytes = 128;

        // drop if the very first ack has not come after this long
        internal const double FirstAckTimeoutSeconds = 3.0;
        // a duplicate request repeats the stored answer; one within this of the last is not answered
        // at all
        internal const double MinAcceptRepeatSeconds = 0.25;
        // challenges answered at once; past this the periodic handshake resend carries on
        internal const int MaxImmediateChallengeAnswers = 4;
        // how long an advertisement is reused, how often one source is answered, how many sources
        // are tracked, and for how long and how many answers a local search listens
        private const double DiscoveryAdvertCacheSeconds = 1.0;
        private const double DiscoveryReplySeconds = 1.0;
        private const int MaxDiscoverySources = 1024;
        private const double DiscoveryListenSeconds = 5.0;
        private const int MaxDiscoveryAnswers = 64;
        // Drains bounded by cost only: a flood can occupy this long and no longer, and what arrives past
        // it is taken on the next pass
        private const int MaxDatagramsPerUpdate = 4096;
        // the most packets one connection writes per flush
        private const int MaxPacketsPerFlush = 64;
        // room a data packet keeps back from the MTU for its count and lengths
        private const int PartHeaderRoom = 64;

        // marks a punch that answers another; answers are not answered again, so two hosts do not
        // keep trading punches
        private const byte PunchAnswerFlag = 1;
        // the most introductions this peer will hold open at once, and the most packets it will
        // answer per second per introduction id
        private const int MaxPunchIntros = 64;
        /// <summary>
        /// This sets both the refill rate and the bucket size. A fresh introduction can absorb a
        /// burst of 20 punches, then 20 a second after that.
        /// </summary>
        private const double PunchesPerSecond = 20.0;
        // the most relay routes held at once
        private const int MaxRelayRoutes = 64;
        // an idle route is forgotten
        private const double RelayRouteIdleSeconds = 60.0;

        public readonly NetConfig Config;

        public IRelayForwarder Relay;

        /// <summary>
        /// When set, every outgoing datagram goes here instead of the socket, even after Dispose.
        /// Simulated loss and delay are still applied first.
        /// </summary>
        internal Action<IPEndPoint, byte[], int> SendHook;

        private readonly Socket socket;
        private readonly Func<double> clock;

        public IReadOnlyList<NetConnection> Connections => connections;

        public int LocalPort => ((IPEndPoint)socket.LocalEndPoint).Port;
        public double Now => clock();

        /// <summary>Approves or refuses an incoming connection. The hail is the request payload.
        /// Runs before the peer is registered anywhere, so it must not call back into this peer.</summary>
        public Func<IPEndPoint, byte[], Approval> Approve = (_, _) => Approval.Accept();

        /// <summary>Bytes this peer's copy of itself answers a local-search request with - who it is and
        /// how to reach it. Read at most once a second, whatever the request rate.</summary>
        public Func<byte[]> DiscoveryAdvertisement = () => Array.Empty<byte>();

        public NetStats Stats { get; } = new NetStats();

        private readonly SecureRandom secureRandom = new SecureRandom();
        /// <summary>
        /// This allows one reply per second to each source, and tracks at most 1024 sources.
        /// </summary>
        private readonly ReplyLimiter discoveryReplies = new ReplyLimiter(DiscoveryReplySeconds, MaxDiscoverySources);
        // network condition simulation only; seeded from system randomness so casual testing does not
        // replay the same decisions
        private readonly Random simulationRandom = new Random();

        private readonly List<NetConnection> connections = new List<NetConnection>();
        /// <summary>
        /// This is keyed by endpoint value. A new connect or accept from the same address and port
        /// replaces the old entry, so Drop only removes the entry if it still maps to the
        /// connection being dropped.
        /// </summary>
        private readonly Dictionary<IPEndPoint, NetConnection> byEndPoint = new Dictionary<IPEndPoint, NetConnection>();
        // handshake sources are admitted to `sources` only after they prove they can receive UDP
        private readonly ConnectCookies cookies;
        private readonly SourceTable sources;
        private readonly Queue<NetEvent> events = new Queue<NetEvent>();
        /// <summary>
        /// This is cleared and refilled for each data packet. The byte arrays inside it are handed
        /// straight to events, so they must not be reused.
        /// </summary>
        private readonly List<(byte[] Data, Delivery Delivery)> delivered = new List<(byte[], Delivery)>();
        private readonly List<DelayedPacket> delayedPackets = new List<DelayedPacket>();
        /// <summary>
        /// This is the largest possible UDP payload, so ReceiveFrom never truncates a datagram into
        /// this buffer.
        /// </summary>
        private readonly byte[] receiveBuffer = new byte[65536];
        private readonly byte[] cookieScratch = new byte[16];
        // reused for outbound packets (cleared per send); one per peer instead of a heap box per send
        private readonly BitWriter writer = new BitWriter(2048);
        // reused for inbound packets; Reset onto each datagram instead of a fresh reader per receive
        private readonly BitReader reader = new BitReader(Array.Empty<byte>());

        private readonly uint appHash;
        private readonly InboundLimits inbound;
        private EndPoint receiveFrom = new IPEndPoint(IPAddress.Any, 0);

        /// <summary>
        /// This is set only for the datagram being processed, and only once its token or nonce has
        /// matched. A parse failure can then drop that connection, and no other.
        /// </summary>
        private NetConnection authenticated;

        private byte[] advertPacket;
        /// <summary>
        /// Negative infinity makes the first discovery request build the advertisement straight
        /// away.
        /// </summary>
        private double advertBuiltAt = double.NegativeInfinity;
        /// <summary>
        /// Negative infinity means responses are ignored until DiscoverLocal has been called.
        /// </summary>
        private double lastDiscoveryRequest = double.NegativeInfinity;
        private int discoveryAnswersLeft;
        private double lastSourcePrune;
        private bool disposed;

        // introductions this peer has expected or made, by id, each with the punching budget for it
        private readonly Dictionary<uint, PunchIntro> punchIntros = new Dictionary<uint, PunchIntro>();
        // routes this peer reaches the internet through, by relay id, and the same routes by the
        // address originators see them under
        private readonly Dictionary<uint, RelayRoute> relayRoutes = new Dictionary<uint, RelayRoute>();
        /// <summary>
        /// Both maps are changed together. RemoveRelayRoute clears the virtual entry only if it
        /// still points at the route being removed.
        /// </summary>
        private readonly Dictionary<IPEndPoint, RelayRoute> relayByVirtual = new Dictionary<IPEndPoint, RelayRoute>();
        // scratch, reused every time entries are dropped
        private readonly List<uint> expiredIds = new List<uint>();

        internal uint AppHash => appHash;
        internal int TrackedSourceCount => sources.Count;
        internal InboundLimits InboundLimits => inbound;

        private sealed class PunchIntro
        {
            public double Until;
            public TokenBucket Budget;
        }

        private sealed class RelayRoute
        {
            public uint RelayId;
            public IPEndPoint Server;
            // the address any originator routed through this relay sees as the other end
            public IPEndPoint Virtual;
            public double LastUsed;
        }

        /// <summary>
        /// These values are on the wire. Renumbering one breaks every peer built with the old
        /// numbers.
        /// </summary>
        internal enum Kind : byte
        {
            ConnectRequest = 1,
            ConnectAccept = 2,
            ConnectDeny = 3,
            Data = 4,
            Disconnect = 5,
            DiscoveryRequest = 6,
            DiscoveryResponse = 7,
            ConnectChallenge = 8,
            Punch = 9,
            Relay = 10,
        }

        public NetPeer(NetConfig config)
        {
            Config = config ?? throw new ArgumentNullException(nameof(config));
            // The data payload budget is Mtu minus PartHeaderRoom. The lower bound keeps that
            // budget positive and leaves room for a padded connect request.
            if (config.Mtu < 256 || config.Mtu > 65000) throw new ArgumentOutOfRangeException(nameof(config), $"Mtu {config.Mtu} is outside 256..65000");

            if (config.Clock is not null) clock = config.Clock;
            else
            {
                var timer = Stopwatch.StartNew();
                clock = () => timer.Elapsed.TotalSeconds;
            }

            // A peer with a different AppId produces a different hash. Its connect and discovery
            // packets are then dropped without any reply.
            appHash = Fnv1a(config.AppId);
            inbound = config.Inbound ?? (config.AcceptConnections ? InboundLimits.Server() : InboundLimits.Client());
            cookies = new ConnectCookies(this.secureRandom);
            sources = new SourceTable(config.HandshakeWindowSeconds);

            // The socket is IPv4 only, which is why Connect rejects other address families.
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Non-blocking mode lets Update drain what has arrived and return. A WouldBlock error
            // ends the drain instead of stalling the game loop.
            socket.Blocking = false;
            socket.EnableBroadcast = true; // local discovery
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                // don't let a closed port reply to us with ICMP and abort a later receive
                try { socket.IOControl(-1744830452, new byte[] { 0 }, null); } catch (Exception) { }
            }
            socket.Bind(new IPEndPoint(config.BindAddress ?? IPAddress.Any, config.Port));

            // This runs last, so the callback sees a bound socket and can read LocalPort.
            config.Created?.Invoke(this);
        }

        public void Dispose()
        {
            if (disposed) return;
            // The loop runs backwards because Disconnect removes the connection from this list.
            for (int i = connections.Count - 1; i >= 0; i--) Disconnect(connections[i], "shutting down");
            // This flush goes out before disposed is set, so goodbyes and delayed packets that are
            // due still reach the socket.
            Flush();
            disposed = true;
            socket.Dispose();
            cookies.Dispose();
            secureRandom.Dispose();
        }

        /// <summary>Start connecting. The state arrives as an event; until then the connection exists in
        /// `ConnectionState.Connecting`.</summary>
        public NetConnection Connect(IPEndPoint server, byte[] hail)
        {
            if (server is null) throw new ArgumentNullException(nameof(server));
            if (server.AddressFamily != AddressFamily.InterNetwork) throw new ArgumentException("the transport is IPv4 only", nameof(server));
            hail ??= Array.Empty<byte>();
            if (hail.Length > MaxHailBytes) throw new ArgumentException($"hail of {hail.Length} bytes is over {MaxHailBytes}", nameof(hail));

            // Only one connection per endpoint is tracked. A second Connect to the same server
            // first ends the earlier one, with no event raised.
            if (byEndPoint.TryGetValue(server, out var existing)) Disconnect(existing, "reconnecting");

            // The endpoint is copied so the caller can reuse or change theirs without corrupting
            // the lookup key.
            var c = AddConnection(new IPEndPoint(server.Address, server.Port), Now);
            c.Hail = hail;
            // The nonce ties challenges, accepts and denies to this attempt. Answers carrying any
            // other nonce are ignored.
            c.Nonce = secureRandom.NextUInt();
            SendConnectRequest(c);
            return c;
        }

        /// <summary>
        /// Ask the local network for peers: one request is broadcast and one goes to the loopback.
        /// Answers arrive as `NetEventType.DiscoveryResponse`, and only for a few seconds after this
        /// call, so asking again is how a later answer is got.
        /// </summary>
        public void DiscoverLocal(int port)
        {
            // This opens a five-second window for up to 64 answers. Calling again restarts both
            // limits.
            lastDiscoveryRequest = Now;
            discoveryAnswersLeft = MaxDiscoveryAnswers;
            writer.Reset();
            WriteHeader(Kind.DiscoveryRequest);
            writer.WriteBits(appHash, 32);
            // The request is padded so the responder is allowed to answer with an advertisement of
            // up to 512 bytes.
            writer.PadToBytes(DiscoveryRequestBytes);
            TransmitWriter(new IPEndPoint(IPAddress.Broadcast, port));
            TransmitWriter(new IPEndPoint(IPAddress.Loopback, port));
        }

        /// <summary>
        /// Register an introduction: accept punches for <c>introId</c>, and for how long. Re-registering
        /// the same id only extends it.
        /// </summary>
        public void ExpectPunches(uint introId, double seconds)
        {
            if (introId == 0) throw new ArgumentOutOfRangeException(nameof(introId), "introduction ids are never 0");
            var now = Now;
            if (!punchIntros.TryGetValue(introId, out var intro))
            {
                // At the cap, the introduction closest to expiry is evicted to make room.
                if (punchIntros.Count >= MaxPunchIntros) ForgetSoonestIntro();
                intro = new PunchIntro { Budget = new TokenBucket(PunchesPerSecond, PunchesPerSecond, now) };
                punchIntros.Add(introId, intro);
            }
            // The end time only ever moves later. A shorter or negative duration leaves an
            // existing one unchanged.
            intro.Until = Math.Max(intro.Until, now + Math.Max(0, seconds));
        }

        /// <summary>
        /// A punch already in flight for this id is then ignored on arrival.
        /// </summary>
        public void ForgetPunches(uint introId) => punchIntros.Remove(introId);

        /// <summary>One punch packet for the introduction <c>introId</c>.</summary>
        public void SendPunch(IPEndPoint to, uint introId)
        {
            if (to is null) throw new ArgumentNullException(nameof(to));
            // a relayed endpoint needs no punching
            if (NatWire.IsVirtual(to)) return;
            SendPunchPacket(to, introId, answer: false);
        }

        /// <summary>
        /// Register a relay route: the server behind <c>relayServer</c> knows this host by
        /// <c>relayId</c>. Returns the address that routes through it appear under - connect to
        /// that and every byte goes through the server, wrapped with <c>relayId</c>. All of it rides
        /// the one socket, shares its simulation settings and mtu, and arrives through the same Poll.
        /// </summary>
        public IPEndPoint AddRelayRoute(uint relayId, IPEndPoint relayServer)
        {
            if (relayId == 0) throw new ArgumentOutOfRangeException(nameof(relayId), "relay ids are never 0");
            if (relayServer is null) throw new ArgumentNullException(nameof(relayServer));
            if (NatWire.IsVirtual(relayServer)) throw new ArgumentException("a relay server must be a real endpoint", nameof(relayServer));
            if (relayRoutes.TryGetValue(relayId, out var existing))
            {
                // the same route may be announced again from another server address
                existing.Server = new IPEndPoint(relayServer.Address, relayServer.Port);
                existing.LastUsed = Now;
                return existing.Virtual;
            }
            // At the cap, the route used least recently makes room for the new one.
            if (relayRoutes.Count >= MaxRelayRoutes) ForgetIdlestRoute();
            var route = new RelayRoute { RelayId = relayId, Server = new IPEndPoint(relayServer.Address, relayServer.Port),
                Virtual = NatWire.VirtualEndPoint(relayId), LastUsed = Now };
            relayRoutes.Add(relayId, route);
            // The virtual endpoint comes from relayId alone, so each id maps to exactly one
            // virtual address.
            relayByVirtual[route.Virtual] = route;
            return route.Virtual;
        }

        public void RemoveRelayRoute(uint relayId)
        {
            if (!relayRoutes.TryGetValue(relayId, out var route)) return;
            relayRoutes.Remove(relayId);
            // This is checked by reference, so a route registered later under the same virtual
            // address is not removed by mistake.
            if (relayByVirtual.TryGetValue(route.Virtual, out var r) && ReferenceEquals(r, route)) relayByVirtual.Remove(route.Virtual);
        }

        public int RelayRouteCount => relayRoutes.Count;

        /// <summary>Queue a message to one peer.</summary>
        public void Send(NetConnection c, byte[] message, Delivery delivery)
        {
            if (message is null) throw new ArgumentNullException(nameof(message));
            if (message.Length == 0) throw new ArgumentException("empty messages are not sent", nameof(message));
            // Sends to a connection that is not connected, or is already marked for dropping, are
            // discarded without an error.
            if (c is null || c.State != ConnectionState.Connected || c.PendingDropReason != null) return;
            // Messages are split to fit Mtu minus PartHeaderRoom. A full queue does not drop the
            // connection at once; the next update tick does that and raises the event.
            if (!c.Enqueue(message, delivery, Config.Mtu - PartHeaderRoom))
                c.PendingDropReason = "send queue full: the peer stopped acknowledging";
        }

        public void Disconnect(NetConnection c, string reason)
        {
            if (c is null || c.State == ConnectionState.Disconnected) return;
            // A goodbye needs a token, which only a connected peer has. A still-connecting attempt
            // is dropped without telling the server.
            if (c.State == ConnectionState.Connected)
            {
                // small, sent unreliably; a few copies in case they matter
                for (int i = 0; i < 3; i++) SendGoodbye(c, reason);
            }
            // The application asked for this, so no Disconnected event is raised.
            Drop(c, reason, raiseEvent: false);
        }

        public bool Poll(out NetEvent e)
        {
            if (events.Count > 0) { e = events.Dequeue(); return true; }
            e = default;
            return false;
        }

        /// <summary>Read every datagram that has arrived, do time-based connection housekeeping, then
        /// flush.</summary>
        public void Update()
        {
            // The order matters. Receiving first refreshes LastReceiveTime before the timeout
            // checks, and the flush afterwards carries any acks and goodbyes those steps produced.
            Receive();
            var now = Now;
            CheckConnections(now);
            PruneSources(now);
            Flush();
        }

        /// <summary>Write queued messages and anything that is still outstanding.</summary>
        public void Flush()
        {
            var now = Now;
            foreach (var c in connections)
            {
                if (c.State != ConnectionState.Connected) continue;
                c.BeginFlush();
                int packets = 0;
                // A connection with more queued than 64 packets sends the rest on later flushes.
                // Keep-alives go out when it has nothing else to send.
                while (packets < MaxPacketsPerFlush && c.HasSomethingToSend(now, Config.KeepAliveSeconds))
                {
                    writer.Reset();
                    WriteHeader(Kind.Data);
                    // Every data packet carries the connection's token. The receiver drops packets
                    // whose token does not match, so spoofing the source address is not enough.
                    writer.WriteBits(c.Token, 32);
                    c.WriteDataPacket(writer, now, Config.Mtu);
                    TransmitWriter(c.EndPoint);
                    packets++;
                }
            }
            // Delayed packets are checked only when flushing, so simulated latency is rounded up
            // to the update rate.
            SendDelayedPackets(now);
        }

        private void CheckConnections(double now)
        {
            // The loop runs backwards because Drop removes entries from connections.
            for (int i = connections.Count - 1; i >= 0; i--)
            {
                var c = connections[i];
                var drop = c.State == ConnectionState.Connecting ? CheckConnecting(c, now) : CheckConnected(c, now);
                if (drop != null)
                {
                    // A goodbye is sent only for the connected state, since a connecting peer has
                    // no token to put in it.
                    if (c.State == ConnectionState.Connected) SendGoodbye(c, drop);
                    Drop(c, drop, raiseEvent: true);
                }
            }
        }

        private string CheckConnecting(NetConnection c, double now)
        {
            if (now - c.CreatedTime > Config.ConnectTimeoutSeconds) return "connection timed out";
            // Resending the connect request also carries any cookie received since the last send.
            // This is the periodic path past MaxImmediateChallengeAnswers.
            if (now - c.LastHandshakeSend >= Config.HandshakeResendSeconds) SendConnectRequest(c);
            return null;
        }

        private string CheckConnected(NetConnection c, double now)
        {
            if (c.PendingDropReason != null) return c.PendingDropReason;
            // Any accepted data, a duplicate connect, or MarkConnected moves LastReceiveTime
            // forward.
            if (now - c.LastReceiveTime > Config.TimeoutSeconds) return "timed out";

            // accepted but nothing ever acknowledged: keep resending for a while, then give up
            if (!c.AnyAcked && now - c.AcceptedTime > FirstAckTimeoutSeconds) return "timed out: nothing acknowledged";

            // a reliable burst that stopped growing somewhere it cannot be resent from is a corrupt
            // stream; fail it deliberately rather than key a retransmit timer off garbage
            if (c.ReliableAssemblyStalled(now)) return "protocol error: reliable message incomplete";

            // bursts whose later parts never arrive expire rather than holding memory for the
            // connection's lifetime
            c.ExpireUnreliableAssemblies(now);

            return null;
        }

        /// <summary>
        /// The source, discovery and NAT tables are pruned on the ordinary update tick. It runs once a
        /// second, not on every poll.
        /// </summary>
        private void PruneSources(double now)
        {
            // Example: at 60 updates a second, the prune runs about once every 60 ticks.
            if (now - lastSourcePrune < 1.0) return;
            lastSourcePrune = now;
            sources.Prune(now);
            discoveryReplies.Prune(now);
            PruneNat(now);
        }

        /// <summary>
        /// Forget what the NAT work has stopped needing. Introductions expire on their own times; a
        /// route goes when nothing has come through it for a while.
        /// </summary>
        private void PruneNat(double now)
        {
            if (punchIntros.Count > 0)
            {
                expiredIds.Clear();
                // The ids are collected first, because a Dictionary cannot be changed while it is
                // being enumerated.
                foreach (var kv in punchIntros) if (now > kv.Value.Until) expiredIds.Add(kv.Key);
                foreach (var id in expiredIds) punchIntros.Remove(id);
            }
            if (relayRoutes.Count > 0)
            {
                expiredIds.Clear();
                foreach (var kv in relayRoutes) if (now - kv.Value.LastUsed > RelayRouteIdleSeconds) expiredIds.Add(kv.Key);
                // RemoveRelayRoute is used so that the virtual-address map is cleaned as well.
                foreach (var id in expiredIds) RemoveRelayRoute(id);
            }
        }

        private void ForgetSoonestIntro()
        {
            // O(intros); this only runs at the cap
            uint soonest = 0; var end = double.PositiveInfinity;
            foreach (var kv in punchIntros)
            {
                // With an empty dictionary, soonest stays 0. Id 0 is never registered, so the
                // Remove that follows does nothing.
                if (kv.Value.Until < end) { end = kv.Value.Until; soonest = kv.Key; }
            }
            punchIntros.Remove(soonest);
        }

        private void ForgetIdlestRoute()
        {
            RelayRoute idlest = null;
            foreach (var r in relayRoutes.Values)
                if (idlest is null || r.LastUsed < idlest.LastUsed) idlest = r;
            if (idlest != null) RemoveRelayRoute(idlest.RelayId);
        }

        private void Receive()
        {
            // At most 4096 datagrams are read per update. Anything beyond that waits in the OS
            // buffer until the next call.
            for (int i = 0; i < MaxDatagramsPerUpdate; i++)
            {
                int n;
                try
                {
                    // This is a zero-timeout check, so an empty socket ends the loop without
                    // raising a WouldBlock exception.
                    if (!socket.Poll(0, SelectMode.SelectRead)) break;
                    n = socket.ReceiveFrom(receiveBuffer, ref receiveFrom);
                }
                catch (SocketException e) when (e.SocketErrorCode == SocketError.WouldBlock) { break; }
                // windows reports an ICMP rejection of an earlier send as ConnectionReset and
                // MessageSize as a truncation; both are about another datagram, not this one
                catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset || e.SocketErrorCode == SocketError.MessageSize) { continue; }
                // the socket itself is unusable (closed under us during shutdown); stop rather than spin
                catch (SocketException) { break; }

                // receiveFrom is overwritten by the next receive. Anything kept beyond this call
                // must copy the endpoint, as the handlers here do.
                ProcessDatagram((IPEndPoint)receiveFrom, receiveBuffer, n);
            }
        }

        /// <summary>The receive path on its own, with no socket behind it: what the socket hands to
        /// <see cref="Receive"/> goes through here too. Tests and simulators call this directly.</summary>
        internal void ProcessDatagram(IPEndPoint from, byte[] data, int length)
        {
            // These count every datagram, including ones later rejected as foreign or malformed.
            Stats.DatagramsReceived++;
            Stats.BytesReceived += length;

            // This is cleared before and after each datagram, so a connection authenticated on an
            // earlier datagram is never blamed for this one.
            authenticated = null;
            try { HandleDatagram(from, data, 0, length); }
            catch (Exception ex)
            {
                // only a connection that proved itself on this datagram is dropped for it
                Stats.Malformed++;
                var c = authenticated;
                if (c != null && c.State != ConnectionState.Disconnected)
                {
                    // nothing unhandled escapes the receive path: anything malformed or out of range
                    // from the wire lands here as a disconnect rather than crashing the host
                    var reason = (ex is NetProtocolException ? "protocol error: " : "internal error: ") + ex.Message;
                    if (c.State == ConnectionState.Connected) SendGoodbye(c, reason);
                    Drop(c, reason, raiseEvent: true);
                }
            }
            authenticated = null;
        }

        private void HandleDatagram(IPEndPoint from, byte[] data, int offset, int length, bool relayed = false)
        {
            // Three bytes is the smallest header: two magic bytes and the kind.
            if (length < 3) return;
            reader.Reset(data, offset, length);
            // A foreign datagram is discarded before its kind is read. An unknown kind falls
            // through the switch and is discarded too.
            if (reader.ReadUShort() != Magic) return;
            var kind = (Kind)reader.ReadByte();
            var now = Now;

            switch (kind)
            {
                case Kind.ConnectRequest: HandleConnectRequest(from, length, now); break;
                case Kind.ConnectChallenge: HandleChallenge(from); break;
                case Kind.ConnectAccept: HandleAccept(from, now); break;
                case Kind.ConnectDeny: HandleDeny(from); break;
                case Kind.Data: HandleData(from, length, now); break;
                case Kind.Disconnect: HandleDisconnect(from); break;
                // the kinds below are never taken from inside a relayed packet
                case Kind.DiscoveryRequest: if (!relayed) HandleDiscoveryRequest(from, length, now); break;
                case Kind.DiscoveryResponse: if (!relayed) HandleDiscoveryResponse(from, now); break;
                case Kind.Punch: if (!relayed) HandlePunch(from, length, now); break;
                case Kind.Relay: if (!relayed) HandleRelay(from, data, offset, length, now); break;
            }
        }

        /// <summary>
        /// A relayed datagram. With a forwarder set, this peer passes it on as a relay server;
        /// otherwise it is a tunnel's copy of a datagram from its relay server, whose inner datagram
        /// goes through the receive path again from the route's virtual endpoint.
        /// </summary>
        private void HandleRelay(IPEndPoint from, byte[] data, int offset, int length, double now)
        {
            // the wrapper and at least one byte of it
            if (length < 10) return;
            // The relay id is read after the 3-byte header; the inner datagram starts at offset +
            // 7.
            var relayId = reader.ReadBits(32);

            if (Relay is not null)
            {
                // this peer relays for others: the forwarder picks where the datagram goes
                var endpoint = Relay.Forward(from, relayId, length, now);
                // A null endpoint from the forwarder means the datagram is counted as dropped and
                // not sent.
                if (endpoint is null) { Stats.RelayDropped++; return; }
                Stats.RelayForwarded++;
                // The whole wrapped datagram is forwarded, relay id included, so the receiving
                // tunnel can match it to its route.
                if (offset == 0) Transmit(endpoint, data, length);
                else
                {
                    // Transmit reads from index 0, so a datagram inside a larger buffer is copied out
                    var copy = new byte[length];
                    System.Buffer.BlockCopy(data, offset, copy, 0, length);
                    Transmit(endpoint, copy, length);
                }
                return;
            }

            // otherwise only a registered route, arriving from its own server, is unwrapped
            if (!relayRoutes.TryGetValue(relayId, out var route) || !route.Server.Equals(from)) return;
            route.LastUsed = now;
            Stats.RelayedIn++;
            // The inner datagram appears to come from the virtual endpoint. The connection and
            // handshake code then works on it like any other address. The relayed flag stops
            // discovery, punches and nested relays from being taken from inside it.
            HandleDatagram(route.Virtual, data, offset + 7, length - 7, relayed: true);
        }

        private void TransmitRelayed(IPEndPoint to, byte[] data, int length)
        {
            // A virtual endpoint with no route, for example after it went idle, drops the send
            // without an error.
            if (!relayByVirtual.TryGetValue(to, out var route)) return;
            route.LastUsed = Now;
            // magic and kind, then the relay id in four little-endian bytes
            var wrapped = new byte[7 + length];
            wrapped[0] = (byte)'N'; wrapped[1] = (byte)'Q'; wrapped[2] = (byte)Kind.Relay;
            // Example: relay id 0x01020304 becomes the bytes 04 03 02 01.
            for (int i = 0; i < 4; i++) wrapped[3 + i] = (byte)(route.RelayId >> (8 * i));
            System.Buffer.BlockCopy(data, 0, wrapped, 7, length);
            Stats.RelayedOut++;
            Transmit(route.Server, wrapped, wrapped.Length);
        }

        private void HandleData(IPEndPoint from, int length, double now)
        {
            // Data from an unknown endpoint, or from one that is still connecting, is dropped
            // before the token is read.
            if (!byEndPoint.TryGetValue(from, out var c) || c.State != ConnectionState.Connected) return;
            if (reader.ReadBits(32) != c.Token) return; // wrong or stale answer
            // The rate limit is checked only after the token matches, so spoofed packets cannot
            // use up a real connection's allowance.
            if (!c.AdmitInbound(length, now)) { Stats.RateLimited++; return; }

            // From here on, a parse failure drops this connection in ProcessDatagram.
            authenticated = c;
            delivered.Clear();
            c.ReadDataPacket(reader, now, delivered);
            foreach (var (bytes, delivery) in delivered)
                events.Enqueue(new NetEvent { Type = NetEventType.Data, Connection = c, EndPoint = c.EndPoint, Data = bytes, Delivery = delivery });
        }

        private void HandleDisconnect(IPEndPoint from)
        {
            if (!byEndPoint.TryGetValue(from, out var c) || c.State != ConnectionState.Connected) return;
            // A disconnect needs the token, so a spoofed source address alone cannot end a
            // connection.
            if (reader.ReadBits(32) != c.Token) return;
            authenticated = c;
            var reason = reader.ReadString(MaxReasonBytes);
            // An empty reason is given a default, so the Disconnected event always carries some
            // text.
            Drop(c, string.IsNullOrEmpty(reason) ? "disconnected" : reason, raiseEvent: true);
        }

        // --- handshake ----------------------------------------------------------------------------

        private void SendConnectRequest(NetConnection c)
        {
            writer.Reset();
            WriteHeader(Kind.ConnectRequest);
            writer.WriteBits(appHash, 32);
            writer.WriteByte(Config.ProtocolVersion);
            writer.WriteBits(c.Nonce, 32);
            // Before any challenge arrives, 16 zero bytes take the cookie's place. The server
            // treats all zeros as having no cookie and answers with a challenge.
            if (c.Cookie != null) writer.WriteBytes(c.Cookie, 0, 16);
            else writer.PadToBytes(writer.ByteLength + 16);
            // The hail length is written as a ushort. MaxHailBytes, checked in Connect, keeps it
            // in range.
            writer.WriteUShort((ushort)c.Hail.Length);
            writer.WriteBytes(c.Hail, 0, c.Hail.Length);
            // Short requests are padded to 256 bytes, so a spoofed request can never draw a reply
            // larger than itself.
            writer.PadToBytes(MinConnectRequestBytes);
            TransmitWriter(c.EndPoint);
            // The clock is read here, so every send path restarts the resend timer, including
            // immediate answers to challenges.
            c.LastHandshakeSend = Now;
        }

        private void HandleChallenge(IPEndPoint from)
        {
            if (!byEndPoint.TryGetValue(from, out var c) || c.State != ConnectionState.Connecting) return;
            // A challenge with the wrong nonce is ignored, so a challenge from anyone without the
            // nonce cannot replace the cookie.
            if (reader.ReadBits(32) != c.Nonce) return;
            reader.ReadBytes(cookieScratch, 0, 16);
            // A repeated identical cookie is not answered again, which keeps duplicate challenges
            // from causing extra requests.
            if (c.Cookie != null && SameBytes(c.Cookie, cookieScratch)) return;
            c.Cookie ??= new byte[16];
            Buffer.BlockCopy(cookieScratch, 0, c.Cookie, 0, 16);
            // a few challenges are answered at once; past that the periodic handshake resend is the
            // bounded recovery
            if (c.ChallengesAnswered++ < MaxImmediateChallengeAnswers) SendConnectRequest(c);
        }

        private void HandleAccept(IPEndPoint from, double now)
        {
            if (!byEndPoint.TryGetValue(from, out var c) || c.State != ConnectionState.Connecting) return;
            if (reader.ReadBits(32) != c.Nonce) return;
            authenticated = c;
            // The token is whatever the server chose. Every later data and disconnect packet must
            // carry it.
            c.Token = reader.ReadBits(32);
            // The payload is everything after the token, up to the end of the datagram.
            var payload = reader.ReadBytes(reader.BitsRemaining / 8);
            MarkConnected(c, now);
            events.Enqueue(new NetEvent { Type = NetEventType.Connected, Connection = c, EndPoint = c.EndPoint, Data = payload });
        }

        private void HandleDeny(IPEndPoint from)
        {
            if (!byEndPoint.TryGetValue(from, out var c) || c.State != ConnectionState.Connecting) return;
            if (reader.ReadBits(32) != c.Nonce) return;
            authenticated = c;
            var reason = reader.ReadString(MaxReasonBytes);
            Drop(c, string.IsNullOrEmpty(reason) ? "refused" : reason, raiseEvent: true);
        }

        private void HandleConnectRequest(IPEndPoint from, int length, double now)
        {
            // Requests under 256 bytes are dropped without a reply. This is the other half of the
            // padding rule in SendConnectRequest.
            if (!Config.AcceptConnections || length < MinConnectRequestBytes) return;
            if (reader.ReadBits(32) != appHash) return;
            var version = reader.ReadByte();
            var nonce = reader.ReadBits(32);
            reader.ReadBytes(cookieScratch, 0, 16);
            // The cookie is bound to address, port and nonce. A cookie taken from another source
            // or another attempt fails to verify and only draws a new challenge.
            var address = IPv4.Key(from.Address);
            // A challenge is only ever answered with a request that is padded to at least its own
            // size, so unverified sources cannot use the reply for amplification.
            if (IsZero(cookieScratch) || !cookies.Verify(cookieScratch, address, from.Port, nonce, now))
            {
                // No state is stored for an unverified source; the cookie carries everything
                // needed to check it later.
                SendChallenge(from, address, nonce, now);
                return;
            }
            HandleVerifiedRequest(from, address, version, nonce, now);
        }

        private void HandleVerifiedRequest(IPEndPoint from, uint address, byte version, uint nonce, double now)
        {
            if (byEndPoint.TryGetValue(from, out var existing))
            {
                // Same endpoint and same nonce means the same attempt. The original accept is
                // re-sent without creating a second connection.
                if (existing.Nonce == nonce)
                {
                    // our answer was lost: repeat it
                    if (existing.State != ConnectionState.Connected || existing.AcceptPayload is null) return;
                    // a repeat within MinAcceptRepeatSeconds of the last answer is not answered
                    existing.LastReceiveTime = now;
                    if (now - existing.LastAcceptSent < MinAcceptRepeatSeconds) return;
                    // Until something is acked, the first-ack deadline restarts with each re-sent
                    // accept.
                    if (!existing.AnyAcked) existing.AcceptedTime = now;
                    SendAccept(existing, now);
                    return;
                }
                // a new connection from the same address supersedes the old one
                Drop(existing, "replaced by a new connection from the same address", raiseEvent: true);
            }

            // Cookie demonstrated possession of the address/port. Only now may the address consume
            // the table's finite handshake/host capacity.
            SourceTable.Source source = null;
            // Loopback sources skip the per-source limits, and their connections have no Source to
            // count.
            if (!IPv4.IsLoopback(address))
            {
                source = sources.GetOrAdd(address, now);
                // A null result means the table is full. The request is dropped rather than
                // pushing out an address that is already tracked.
                if (source is null) return; // draining: an address may not evict another by arriving
                var sourceFailure = CheckSourceLimits(source, now);
                if (sourceFailure != null) { Refuse(from, source, nonce, sourceFailure, now); return; }
            }

            if (version != Config.ProtocolVersion)
            {
                // The reason is sent back to the client inside the deny, trimmed to 128 bytes.
                Refuse(from, source, nonce, $"version: version mismatch (server {Config.ProtocolVersion}, client {version}) - update your game", now);
                return;
            }

            // This is checked before the hail is read or Approve is called, so a full server never
            // runs the approval callback.
            if (connections.Count >= Config.MaxConnections) { Refuse(from, source, nonce, "full: the server is full", now); return; }

            // The hail is read only once the request has passed every cheap check. A declared
            // length over 1024 throws, and that counts as malformed.
            var hail = ReadHail();
            var verdict = Approve(from, hail);
            if (!verdict.Accepted)
            {
                Refuse(from, source, nonce, string.IsNullOrEmpty(verdict.Reason) ? "refused" : verdict.Reason, now);
                return;
            }

            AcceptConnection(from, source, nonce, hail, verdict.Payload ?? Array.Empty<byte>(), now);
        }

        private string CheckSourceLimits(SourceTable.Source source, double now)
        {
            if (!sources.TryCountHandshake(source, now, Config.MaxHandshakesPerSource))
                return "busy: too many connection attempts from your address, try again in a few seconds";
            if (source.LiveConnections >= Config.MaxConnectionsPerSource)
                return "busy: too many connections from your address";
            return null;
        }

        private byte[] ReadHail()
        {
            // The hail length is the ushort that follows the 16-byte cookie in the request layout.
            var length = reader.ReadUShort();
            if (length > MaxHailBytes) throw new NetProtocolException("hail over the size limit");
            return reader.ReadBytes(length);
        }

        private void AcceptConnection(IPEndPoint from, SourceTable.Source source, uint nonce, byte[] hail, byte[] payload, double now)
        {
            // A payload over the limit is a bug in the Approve callback, not bad wire data. It
            // throws before any connection is created.
            if (payload.Length > MaxHailBytes) throw new InvalidOperationException($"approval payload of {payload.Length} bytes is over {MaxHailBytes}");

            var c = AddConnection(new IPEndPoint(from.Address, from.Port), now);
            c.Nonce = nonce;
            // The token is never zero and is unrelated to the client's nonce. Only someone who
            // received the accept can send data.
            c.Token = secureRandom.NextNonZeroUInt();
            c.AcceptPayload = payload;
            c.Source = source;
            // This count is taken back down in Drop, which keeps MaxConnectionsPerSource accurate.
            if (source != null) source.LiveConnections++;
            MarkConnected(c, now);
            SendAccept(c, now);
            // OnConnection fires before the application's first Send
            events.Enqueue(new NetEvent { Type = NetEventType.Connected, Connection = c, EndPoint = c.EndPoint, Data = hail });
        }

        private void Refuse(IPEndPoint to, SourceTable.Source source, uint nonce, string reason, double now)
        {
            Stats.ConnectsRefused++;
            // Denials to a tracked source are rate limited. Past the limit, the request is refused
            // without any reply.
            if (source != null && !SourceTable.TryDeny(source, now)) return;
            writer.Reset();
            WriteHeader(Kind.ConnectDeny);
            writer.WriteBits(nonce, 32);
            WriteReason(reason);
            TransmitWriter(to);
        }

        private void SendChallenge(IPEndPoint to, uint address, uint nonce, double now)
        {
            writer.Reset();
            WriteHeader(Kind.ConnectChallenge);
            writer.WriteBits(nonce, 32);
            // The cookie is derived from address, port, nonce and time, so the server keeps
            // nothing per challenge.
            cookies.Write(writer, address, to.Port, nonce, now);
            Stats.ChallengesSent++;
            TransmitWriter(to);
        }

        private void SendAccept(NetConnection c, double now)
        {
            // The time is recorded first so a duplicate request within 0.25 s of this send is not
            // answered again.
            c.LastAcceptSent = now;
            writer.Reset();
            WriteHeader(Kind.ConnectAccept);
            writer.WriteBits(c.Nonce, 32);
            writer.WriteBits(c.Token, 32);
            writer.WriteBytes(c.AcceptPayload, 0, c.AcceptPayload.Length);
            TransmitWriter(c.EndPoint);
        }

        // --- discovery ----------------------------------------------------------------------------

        private void HandleDiscoveryRequest(IPEndPoint from, int length, double now)
        {
            if (!Config.AnswerDiscovery || length < MinDiscoveryRequestBytes) return;
            if (reader.ReadBits(32) != appHash) return;

            var address = IPv4.Key(from.Address);
            // Only private and loopback addresses are answered, so the internet cannot use
            // discovery as a reflector.
            if (!IPv4.IsPrivateOrLoopback(address)) return;
            // each private source is answered at most once per DiscoveryReplySeconds: a local-search
            // reply is only useful at the instant it is heard
            if (!discoveryReplies.TryReply(address, now)) return;

            var packet = BuildDiscoveryAnswer(now);
            // An answer is never larger than the request that asked for it.
            if (packet is null || packet.Length > length) return;
            Transmit(from, packet, packet.Length);
        }

        /// <summary>The advertisement packet, rebuilt at most once per DiscoveryAdvertCacheSeconds
        /// whatever the request rate; null while the advertisement is too large.</summary>
        private byte[] BuildDiscoveryAnswer(double now)
        {
            // Within one second the cached packet is reused, including a cached null while the
            // advertisement is too large.
            if (now - advertBuiltAt < DiscoveryAdvertCacheSeconds) return advertPacket;
            advertBuiltAt = now;

            var advert = DiscoveryAdvertisement?.Invoke() ?? Array.Empty<byte>();
            // A null result is cached for a second like any other, so a too-large callback result
            // is not rebuilt on every request.
            if (advert.Length > MaxAdvertisementBytes) { advertPacket = null; return null; }

            writer.Reset();
            WriteHeader(Kind.DiscoveryResponse);
            writer.WriteBits(appHash, 32);
            writer.WriteBytes(advert, 0, advert.Length);
            // ToArray copies the bytes, because the shared writer is reused by the very next send.
            advertPacket = writer.ToArray();
            return advertPacket;
        }

        private void HandleDiscoveryResponse(IPEndPoint from, double now)
        {
            // Answers outside the listening window, or past the answer cap, are dropped.
            // DiscoverLocal resets both.
            if (now - lastDiscoveryRequest > DiscoveryListenSeconds) return;
            if (discoveryAnswersLeft <= 0) return;
            if (reader.ReadBits(32) != appHash) return;
            var n = reader.BitsRemaining / 8;
            if (n > MaxAdvertisementBytes) return;

            discoveryAnswersLeft--;
            // copied out of the packet buffer, which is reused by the next receive before this is read
            events.Enqueue(new NetEvent { Type = NetEventType.DiscoveryResponse, EndPoint = new IPEndPoint(from.Address, from.Port), Data = reader.ReadBytes(n) });
        }

        // --- peer to peer punching ----------------------------------------------------------------

        private void HandlePunch(IPEndPoint from, int length, double now)
        {
            // A punch is exactly 8 bytes: a 3-byte header, a 4-byte id and one flags byte.
            if (length != 8) return;
            var introId = reader.ReadBits(32);
            var flags = reader.ReadByte();

            // A punch for an unknown or expired introduction gets no reply, so punches cannot be
            // used to probe this host.
            if (!punchIntros.TryGetValue(introId, out var intro) || now > intro.Until) return;
            if (!intro.Budget.Has(1, now)) return;
            intro.Budget.Take(1);

            if ((flags & PunchAnswerFlag) == 0)
            {
                Stats.PunchesAnswered++;
                // The reply carries the answer flag, so the far side does not answer it again.
                SendPunchPacket(from, introId, answer: true);
            }
            // Every accepted punch raises an event, answers included, so both ends learn the path
            // is open.
            events.Enqueue(new NetEvent { Type = NetEventType.Punched, EndPoint = new IPEndPoint(from.Address, from.Port), Tag = introId });
        }

        private void SendPunchPacket(IPEndPoint to, uint introId, bool answer)
        {
            writer.Reset();
            WriteHeader(Kind.Punch);
            writer.WriteBits(introId, 32);
            writer.WriteByte(answer ? PunchAnswerFlag : (byte)0);
            Stats.PunchesSent++;
            TransmitWriter(to);
        }

        // --- connections and writing --------------------------------------------------------------

        private NetConnection AddConnection(IPEndPoint endPoint, double now)
        {
            // byEndPoint[] overwrites any existing entry for this endpoint. Callers drop the
            // previous connection first.
            var c = new NetConnection(endPoint, now, inbound);
            byEndPoint[endPoint] = c;
            connections.Add(c);
            return c;
        }

        private static void MarkConnected(NetConnection c, double now)
        {
            c.State = ConnectionState.Connected;
            c.AcceptedTime = now;
            c.LastReceiveTime = now;
        }

        private void Drop(NetConnection c, string reason, bool raiseEvent)
        {
            // A second Drop does nothing, so the source count is never decremented twice.
            if (c.State == ConnectionState.Disconnected) return;
            c.State = ConnectionState.Disconnected;
            c.DisconnectReason = reason;
            connections.Remove(c);
            if (byEndPoint.TryGetValue(c.EndPoint, out var mapped) && ReferenceEquals(mapped, c))
                byEndPoint.Remove(c.EndPoint);
            if (c.Source != null)
            {
                // The per-source count is only released here, so every path that ends a connection
                // must go through Drop.
                c.Source.LiveConnections--;
                // the source is remembered from its last disconnect onwards
                c.Source.LastUsed = Now;
                c.Source = null;
            }
            if (raiseEvent)
                events.Enqueue(new NetEvent { Type = NetEventType.Disconnected, Connection = c, EndPoint = c.EndPoint, Reason = reason });
        }

        private void SendGoodbye(NetConnection c, string reason)
        {
            writer.Reset();
            WriteHeader(Kind.Disconnect);
            writer.WriteBits(c.Token, 32);
            WriteReason(reason);
            TransmitWriter(c.EndPoint);
        }

        private void WriteHeader(Kind kind)
        {
            writer.WriteUShort(Magic);
            writer.WriteByte((byte)kind);
        }

        private void WriteReason(string reason)
        {
            // A null reason is sent as empty, and the receiver replaces it with its default text.
            var bytes = Encoding.UTF8.GetBytes(reason ?? "");
            var length = Math.Min(bytes.Length, MaxReasonBytes);
            // do not split a multi-byte character at the cut
            while (length > 0 && length < bytes.Length && (bytes[length] & 0xc0) == 0x80) length--;
            // The length is written plus one, so a varint of zero is kept apart from an empty
            // reason. ReadString depends on that encoding.
            writer.WriteVarUInt((uint)(length + 1));
            writer.WriteBytes(bytes, 0, length);
        }

        private void TransmitWriter(IPEndPoint to) => Transmit(to, writer.Buffer, writer.ByteLength);

        private void Transmit(IPEndPoint to, byte[] data, int length)
        {
            // a virtual endpoint is reached through its relay server
            if (NatWire.IsVirtual(to)) { TransmitRelayed(to, data, length); return; }

            // Each datagram is lost independently with probability SimulatedLoss.
            if (Config.SimulatedLoss > 0 && simulationRandom.NextDouble() < Config.SimulatedLoss) return;
            // Example: with 0.05 latency and 0.02 jitter, each packet is delayed between 0.05 and
            // 0.07 seconds. Since jitter varies per packet, later packets can overtake earlier
            // ones.
            var delay = Config.SimulatedLatency + (Config.SimulatedJitter > 0 ? simulationRandom.NextDouble() * Config.SimulatedJitter : 0);
            if (delay > 0)
            {
                // the write happens later, so the caller's buffer (the shared writer) must not be held
                var copy = new byte[length];
                Buffer.BlockCopy(data, 0, copy, 0, length);
                delayedPackets.Add(new DelayedPacket { Due = Now + delay, To = new IPEndPoint(to.Address, to.Port), Data = copy });
                return;
            }
            SendNow(to, data, length);
        }

        private void SendDelayedPackets(double now)
        {
            for (int i = delayedPackets.Count - 1; i >= 0; i--)
            {
                var p = delayedPackets[i];
                if (p.Due > now) continue;
                // Swap-remove is O(1). Order within a tick is not kept, and walking backwards
                // keeps the swapped-in packet from being skipped.
                delayedPackets[i] = delayedPackets[delayedPackets.Count - 1];
                delayedPackets.RemoveAt(delayedPackets.Count - 1);
                SendNow(p.To, p.Data, p.Data.Length);
            }
        }

        private void SendNow(IPEndPoint to, byte[] data, int length)
        {
            Stats.DatagramsSent++;
            Stats.BytesSent += length;
            if (SendHook != null) { SendHook(to, data, length); return; }
            // Once disposed, socket sends are silently skipped, so a late flush does not throw.
            if (disposed) return;
            try { socket.SendTo(data, 0, length, SocketFlags.None, to); }
            catch (SocketException) { }
        }

        // --- helpers ------------------------------------------------------------------------------

        private static bool IsZero(byte[] bytes)
        {
            foreach (var b in bytes) if (b != 0) return false;
            return true;
        }

        private static bool SameBytes(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        private static uint Fnv1a(string s)
        {
            unchecked
            {
                // This is the standard 32-bit FNV-1a offset basis and prime, applied to UTF-16
                // code units. Any peer that must match has to hash the same way.
                uint h = 2166136261u;
                foreach (var ch in s) { h ^= ch; h *= 16777619u; }
                return h;
            }
        }

        private struct DelayedPacket
        {
            public double Due;
            public IPEndPoint To;
            public byte[] Data;
        }
    }
}
