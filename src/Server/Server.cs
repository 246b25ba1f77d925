using System;
using System.Collections.Generic;
using NoQuarter.Model;
using NoQuarter.Net;
using UnityEngine;

namespace NoQuarter.Server
{
    /// <summary>Counters for the server's periodic report.</summary>
    public sealed class ServerStats
    {
        public int Sessions, PeakSessions;
        public long SessionsOpened;            // Ever: with Sessions, a rate.
        public long Denied, ChatLines, ChatRejected, MessagesDropped, ProtocolErrors;
        public long HandlerErrors;             // A message handler that threw: the session closed.
        public long Floods;                    // Sessions closed for sending too often.
        public int Rooms, PeakRooms;
        public long RoomsCreated, MatchesStarted, MatchesEnded, SavesRefused;
        public long MatchLoadsStarted;          // Entered load, ever: a rising counter is a match startup loop.
        public int MatchLoadsRunning, PeakMatchLoads; // How many reservations loaded their mode now, and over the window.
        public int MatchLoadsWaiting;           // Waiting for a load slot.
        public long MatchLoadsAbandoned;        // Failed before loading (mode copy, open failed, or cancelled while waiting).
        public long StartsTooSoon;             // Starts blocked by the floor between them.
        public long EngineErrors;              // Simulation or engine failures while a match ran.
        public long StaleInputs;               // Frames already seen, re-sent by the unreliable channel.
        public long ContentIgnored;            // Events whose content the client did not have: the match did not stop.
        public long ClientFaultsReported;      // A client saying it could not load our content.
        public int HostLinks;                  // Torvorio instances linked to this relay now.
        public int HostedRooms;                // Rooms those instances are hosting now.
        public long HostLinksOpened;           // Ever: with HostLinks, a rate.
        public long Introductions;             // Introductions relayed.
        public int Relays;                     // Peer relays open now.
        public long RelaysMade, RelaysRefused; // Ever.
        public long RelayOverBudget;           // Datagrams refused because one relay was over the router's per-peer rate.
        public long Behind;                    // A client running behind the match, by how far, added up.

        private readonly float[] tickMs = new float[3600];
        private int tickCount;

        /// <summary>One tick's cost, for the report. Once the window is full, further samples are
        /// dropped until it is taken.</summary>
        public void RecordTick(double milliseconds)
        {
            // Samples past the 3600th are dropped, not wrapped, so a late report still describes
            // the window's start.
            if (tickCount < tickMs.Length) { tickMs[tickCount++] = (float)milliseconds; }
        }

        /// <summary>Median and 99th percentile of the window, and it starts again.</summary>
        public (double Median, double P99) TakeTickPercentiles()
        {
            // An empty window reports zeros rather than indexing an empty array.
            if (tickCount == 0) { return (0, 0); }
            // Only the filled prefix is sorted; slots past tickCount hold samples from an earlier
            // window.
            Array.Sort(tickMs, 0, tickCount);
            // The lower median for an even count: with 4 samples, index 1.
            var median = tickMs[(tickCount - 1) / 2];
            // Nearest-rank percentile: with 100 samples, ceil(99) - 1 = index 98; with 1 sample,
            // index 0. The Min keeps the index inside the filled prefix.
            var p99 = tickMs[(int)Math.Min(tickCount - 1, Math.Ceiling(tickCount * 0.99) - 1)];
            // Resetting the count reopens the window; old values are overwritten rather than
            // cleared.
            tickCount = 0;
            return (median, p99);
        }
    }

    public static class EntityRecords
    {
        /// <summary>The class author opts their HUD into showing the shape as a sprite: the replicated
        /// shape becomes a map the client turns into a picture, so no image rides the wire. With no
        /// ViewHints the shape is a primitive and its value is ignored.</summary>
        private const string ShapeSpriteHint = "shapeSprite";

        /// <summary>The look of one entity. False when the class is not in the content: the entity is
        /// not replicated, and the match continues without it.</summary>
        public static bool TryFull(Entity e, ContentIndex index, out EntityRecord r)
        {
            r = default;
            // Anything that is not a fighter is looked up as an actor, in its own table.
            bool isActor = !e.IsFighter;
            int def = (isActor ? index.Actors : index.Classes).IndexOf(e.Definition.Id);
            // A class missing from the content means the client could not draw it, so the entity
            // is left out.
            if (def < 0) { return false; }
            var grid = index.FramesOf(isActor, def);
            r = new EntityRecord
            {
                Id = e.Id, IsActor = isActor, Def = def,
                X = e.Position.x, Y = e.Position.y, Rotation = e.Rotation, Team = Mathf.Clamp((int)e.Team, 0, 6),
                FrameCol = Mathf.Clamp(e.FrameCol, 0, grid.Columns - 1), FrameRow = Mathf.Clamp(e.FrameRow, 0, grid.Rows - 1),
                FinalSize = e.FinalSizeMultiplier, Visible = e.IsVisible, Invulnerable = e.IsInvulnerable,
                LevelObject = e is Actor la && la.IsLevelObject,
            };
            // Look, overlays and shape fill fields of the record built above, so they run after
            // it.
            SetLook(e, ref r);
            r.Overlays = OverlaysOf(e, index);
            SetShape(e, ref r);
            // Only fighters carry health, lives and the name fields.
            if (e is Fighter f) { SetFighter(f, ref r); }
            return true;
        }

        /// <summary>Where and how it was looking: what every normal update carries, and all a pose has.</summary>
        public static PoseRecord Pose(Entity e, FrameGrid grid)
        {
            return new PoseRecord
            {
                Id = e.Id,
                X = e.Position.x, Y = e.Position.y, Rotation = e.Rotation,
                FrameCol = Mathf.Clamp(e.FrameCol, 0, grid.Columns - 1),
                FrameRow = Mathf.Clamp(e.FrameRow, 0, grid.Rows - 1),
            };
        }

        /// <summary>What the client knows the grid by, so it can build a record the update changes. An
        /// unknown class has no grid of its own and gets a single cell.</summary>
        public static bool TryGridOf(Entity e, ContentIndex index, out FrameGrid grid)
        {
            bool isActor = !e.IsFighter;
            int def = (isActor ? index.Actors : index.Classes).IndexOf(e.Definition.Id);
            // An unknown class answers a 1x1 grid so callers always have a grid to clamp against.
            grid = def < 0 ? new FrameGrid(1, 1) : index.FramesOf(isActor, def);
            return def >= 0;
        }

        /// <summary>The grid a replicated entity plays on.</summary>
        public static FrameGrid GridOf(Entity e, ContentIndex index)
        {
            TryGridOf(e, index, out var grid);
            return grid;
        }

        /// <summary>The energy, charge and respawn timer a watching seat shows for another fighter.</summary>
        public static WatchedBlock Watched(Fighter f)
        {
            return new WatchedBlock
            {
                WatchedId = f.Id, Energy = Mathf.Max(0, f.Energy), Charge = Mathf.Max(0, f.Charge),
                HasMaxEnergy = f.MaxEnergy != f.Def.MaxEnergy, MaxEnergy = Mathf.Max(0, f.MaxEnergy),
                HasMaxCharge = f.MaxCharge != f.Def.MaxCharge, MaxCharge = Mathf.Max(0, f.MaxCharge),
                RespawnTimer = Mathf.Max(0, f.RespawnTimer), Flash = f.Flash, Flags = PrivateFlagsOf(f),
            };
        }

        public static PrivateFlags PrivateFlagsOf(Fighter f)
        {
            var flags = PrivateFlags.None;
            var tf = f.TickViewFlags;
            if (tf.Contains("blind")) { flags |= PrivateFlags.Blind; }
            if (tf.Contains("blind_cursor")) { flags |= PrivateFlags.BlindCursor; }
            if (tf.Contains("drunk_camera")) { flags |= PrivateFlags.DrunkCamera; }
            if (tf.Contains("dumb_spin_cw")) { flags |= PrivateFlags.DumbSpinCw; }
            if (tf.Contains("dumb_spin_ccw")) { flags |= PrivateFlags.DumbSpinCcw; }
            if (f.CanRotate) { flags |= PrivateFlags.CanRotate; }
            if (f.IsControlled) { flags |= PrivateFlags.IsControlled; }
            return flags;
        }

        private static void SetLook(Entity e, ref EntityRecord r)
        {
            // Each mask bit marks a field that differs from its default; the values are written
            // either way.
            var mask = LookMask.None;
            if (e.SpriteSpin != 0) { mask |= LookMask.Spin; }
            if (e.VisualScale != 1) { mask |= LookMask.VisualScale; }
            if (e.VisualAlpha != 1) { mask |= LookMask.VisualAlpha; }
            if (e.TintRed != 0) { mask |= LookMask.TintRed; }
            if (!IsWhite(e.Tint)) { mask |= LookMask.Tint; }
            if (!string.IsNullOrEmpty(e.TickLabel)) { mask |= LookMask.Label; }
            r.Look = mask;
            r.Spin = e.SpriteSpin;
            r.VisualScale = e.VisualScale;
            r.VisualAlpha = e.VisualAlpha;
            r.TintRed = e.TintRed;
            r.TintR = e.Tint.r;
            r.TintG = e.Tint.g;
            r.TintB = e.Tint.b;
            r.TintA = e.Tint.a;
            r.Label = e.TickLabel;
            // Label colour rides as bytes, unlike the tint, which rides as floats.
            r.LabelR = ColorByte(e.TickLabelColor.r);
            r.LabelG = ColorByte(e.TickLabelColor.g);
            r.LabelB = ColorByte(e.TickLabelColor.b);
        }

        private static bool IsWhite(Color c) => c.r == 1 && c.g == 1 && c.b == 1 && c.a == 1;

        /// <summary>
        /// Rounds to the nearest step and clamps, so 1.2 gives 255 and -0.1 gives 0.
        /// </summary>
        public static byte ColorByte(float channel) => (byte)Mathf.Clamp(Mathf.RoundToInt(channel * 255), 0, 255);

        /// <summary>The live effects an entity carries that draw over it, by their place in the
        /// registry. Null when there are none.</summary>
        private static int[] OverlaysOf(Entity e, ContentIndex index)
        {
            List<int> found = null;
            foreach (var status in e.Statuses)
            {
                // An effect is listed only while live and when it draws or is otherwise shown: an
                // overlay, a replicated flag or a cast bar.
                if (status.Expired || (status.Def.Overlay == null && !status.Def.Replicated && !status.Def.HasCastBar)) { continue; }
                int at = index.Statuses.IndexOf(status.Def.Id);
                // An effect the clients were not given is skipped rather than failing the entity.
                if (at < 0) { continue; }
                // The list is made only on the first hit, so the common case of no overlays
                // allocates nothing.
                found ??= new List<int>(2);
                // Duplicate effects share one index, and at most 8 are sent.
                if (!found.Contains(at) && found.Count < 8) { found.Add(at); }
            }
            return found?.ToArray();
        }

        private static void SetShape(Entity e, ref EntityRecord r)
        {
            var definition = e.Definition;
            bool sprite = definition.ViewHints != null && definition.ViewHints.ContainsKey(ShapeSpriteHint);
            // The shape is sent when the sprite hint asks for it or when anything differs from the
            // definition; otherwise the client uses the definition's.
            r.HasShape = sprite || e.BaseSize != definition.BaseSize || e.Shape != definition.Shape || e.HitBoxResize != 1;
            r.ShapeCircle = e.Shape == ShapeKind.Circle;
            r.BaseW = e.BaseSize.x; r.BaseL = e.BaseSize.y;
            r.HitBoxResize = e.HitBoxResize;
        }

        private static void SetFighter(Fighter f, ref EntityRecord r)
        {
            r.PlayerId = f.PlayerId;
            r.Health = Mathf.Max(0, f.Health);
            r.Ghost = f.IsGhost;
            r.ShowName = f.ShowName;
            r.ShowLives = f.ShowLives;
            r.HasMaxHealth = f.MaxHealth != f.Def.MaxHealth;
            r.MaxHealth = Mathf.Max(0, f.MaxHealth);
            r.Lives = Mathf.Clamp(f.Lives, 0, 255);
        }
    }

    /// <summary>The tick's events in the form a message carries, with what each recipient may see of
    /// them worked out once per tick. A sound, a hit's blood or a smoke puff an entity emits is held back
    /// from anyone its own visibility rule would not have drawn it for.</summary>
    public sealed class EventLog
    {
        /// <summary>How many distinct warnings the log keeps before it stops logging new ones, so a mod
        /// hammering a missing id does not grow the log with every hit.</summary>
        public const int MaxWarnings = 100;

        /// <summary>One event in the window. <see cref="SeenBy"/> remembers each recipient's verdict the
        /// first time it is asked for, so a busy tick is not answered once per seat. The verdict rides
        /// with the event rather than the tick: several ticks are in flight, and each has its own
        /// recipients.</summary>
        private struct Entry
        {
            public EventRecord Record;
            /// <summary>
            /// 0 means no emitter: the event is then visible to everyone.
            /// </summary>
            public int EmitterId;              // The live entity that gave it off, or 0.
            public int ContextId;              // What the record names when it takes one: the copied effect, the owner's shot, the smoke's owner.
            public int ContextPlayer;
            public uint ContextSeq;            // That player's latest frame when the event was made, for deciding whether the record will still find its context.
            public int TargetPlayer;
            public int OnlyForPlayer;          // -1 for no one, for events local to one entity.
            public Dictionary<int, bool> SeenBy;
        }

        private readonly ContentIndex index;
        private readonly int window;
        private readonly IServerLog log;
        private readonly List<Entry>[] ring;
        private readonly int[] tickOf;
        private readonly HashSet<string> warned = new HashSet<string>();
        private readonly Stack<Dictionary<int, bool>> verdictPool = new Stack<Dictionary<int, bool>>();
        private Dictionary<int, int> ownerOf = new Dictionary<int, int>();      // For events whose source despawned.
        private Dictionary<int, int> ownerScratch = new Dictionary<int, int>();

        public EventLog(ContentIndex index, int window, IServerLog log)
        {
            // The window is limited to 1..8 ticks.
            if (window < 1 || window > 8) { throw new ArgumentOutOfRangeException(nameof(window)); }
            this.index = index ?? throw new ArgumentNullException(nameof(index));
            this.window = window;
            this.log = log ?? NullServerLog.Instance;
            ring = new List<Entry>[window];
            tickOf = new int[window];
            for (int i = 0; i < window; i++)
            {
                ring[i] = new List<Entry>();
                // MinValue marks a slot that holds no tick yet, so no real tick matches it.
                tickOf[i] = int.MinValue;
            }
        }

        /// <summary>Events left out for naming content the clients were not given. The event did not
        /// fail, and the match did not stop.</summary>
        public int DroppedUnknown { get; private set; }

        /// <summary>The record table stands on <paramref name="seqOfPlayer"/>: the latest frame from each
        /// seat, as of the moment the tick was simulated. A context is copied immediately, but its live
        /// entity may vanish before the selected frame is serialized.</summary>
        public void Add(int tick, List<SimEvent> events, World world, IReadOnlyDictionary<int, uint> seqOfPlayer)
        {
            int slot = Slot(tick);
            var entries = ring[slot];
            // The slot's previous tick is overwritten; its verdict dictionaries go back to the
            // pool first.
            Recycle(entries);
            tickOf[slot] = tick;
            foreach (var e in events)
            {
                if (!TryRecord(in e, out var record)) { continue; }
                // Seq is the event's place within its own tick.
                record.Seq = entries.Count;
                entries.Add(Describe(in e, in record, world, seqOfPlayer));
            }
            // Owners are remembered after the events are described, so this tick's descriptions
            // still see the previous tick's owners for entities that are gone.
            RememberOwners(world);
        }

        private void Recycle(List<Entry> entries)
        {
            foreach (var entry in entries)
            {
                if (entry.SeenBy == null) { continue; }
                entry.SeenBy.Clear();
                verdictPool.Push(entry.SeenBy);
            }
            entries.Clear();
        }

        private Entry Describe(in SimEvent e, in EventRecord record, World world, IReadOnlyDictionary<int, uint> seqOfPlayer)
        {
            int contextPlayer = OwnerOf(e.ContextId, world), emitter = EmitterOf(in e);
            return new Entry
            {
                Record = record, EmitterId = emitter,
                SeenBy = emitter != 0 ? (verdictPool.Count > 0 ? verdictPool.Pop() : new Dictionary<int, bool>()) : null,
                ContextId = e.ContextId, ContextPlayer = contextPlayer,
                ContextSeq = contextPlayer != 0 && seqOfPlayer != null && seqOfPlayer.TryGetValue(contextPlayer, out var seq) ? seq : 0,
                TargetPlayer = OwnerOf(e.TargetId, world),
                OnlyForPlayer = e.LocalOnly ? ListenerOf(e.EntityId, world) : 0,           // A local event for an entity no one owns is heard by no one.
            };
        }

        /// <summary>The seat a locally-scoped event belongs to: the one its entity is. Negative when no
        /// one does, so it is heard by no one.</summary>
        private int ListenerOf(int entityId, World world)
        {
            int owner = OwnerOf(entityId, world);
            // -1 rather than 0, because 0 in OnlyForPlayer means everyone.
            return owner == 0 ? -1 : owner;
        }

        /// <summary>The live entity whose visibility decides whether the event is sent. Blood and effects
        /// name their emitter in the entity field; smoke puts its owner in the context field and the
        /// entity it came off in the target field. A hit and a combat number name the fighter hit in
        /// the target field, so that fighter decides.</summary>
        private static int EmitterOf(in SimEvent e)
        {
            switch (e.Type)
            {
                case SimEventType.CombatNumber: return e.TargetId != 0 ? e.TargetId : e.EntityId;
                case SimEventType.Smoke: return e.TargetId != 0 ? e.TargetId : e.ContextId;
                case SimEventType.Hit: return e.TargetId;
                case SimEventType.Blood: case SimEventType.Effect: return e.EntityId;
                default: return 0;
            }
        }

        private int OwnerOf(int entityId, World world)
        {
            if (entityId == 0) { return 0; }
            var live = world.Find(entityId);
            // A despawned entity falls back to the owner remembered at the end of the last Add.
            return live != null ? PlayerOf(live) : (ownerOf.TryGetValue(entityId, out var owner) ? owner : 0);
        }

        private static int PlayerOf(Entity e) => (e as Fighter)?.PlayerId ?? e.Owner?.PlayerId ?? 0;

        private void RememberOwners(World world)
        {
            ownerScratch.Clear();
            // Swapped rather than rebuilt: this runs every simulated tick, and two buffers
            // alternate, so the server does not churn a dictionary per tick.
            foreach (var e in world.AllEntities()) { ownerScratch[e.Id] = PlayerOf(e); }
            foreach (var f in world.Fighters)
            {
                // Actors a fighter has queued but not yet spawned are counted as that fighter's,
                // so their events find an owner.
                foreach (var a in f.PendingActors) { ownerScratch[a.Id] = f.PlayerId; }
            }
            (ownerScratch, ownerOf) = (ownerOf, ownerScratch);
        }

        /// <summary>A name the registry does not have is one the clients lack too: sounds and effects
        /// with such a name are dropped, and a death goes out without its effect.</summary>
        private bool TryRecord(in SimEvent e, out EventRecord r)
        {
            r = new EventRecord { Type = WireEvents.FromSim(e.Type), Team = TeamOf(e.Team) };
            switch (e.Type)
            {
                case SimEventType.Sound:
                    r.Pitch = e.A; r.Volume = e.B;
                    return TryIndex(index.Sounds, e.Id, "sound", out r.Id);
                case SimEventType.CombatNumber:
                    SetPosition(ref r, in e); r.Amount = (int)e.A;
                    r.SourceId = Math.Max(0, e.EntityId);
                    return true;
                case SimEventType.Blood:
                    SetPosition(ref r, in e); r.Dir = AngleOf(e.Direction); r.Power = e.A; r.Size = e.B;
                    return true;
                case SimEventType.Smoke:
                    SetPosition(ref r, in e); r.Dir = AngleOf(e.Direction); r.Speed = e.A;
                    return true;
                case SimEventType.Effect:
                    SetPosition(ref r, in e); r.Rotation = e.A; r.Scale = e.B;
                    return TryIndex(index.Effects, e.Id, "effect", out r.Id);
                case SimEventType.FighterDied:
                    SetPosition(ref r, in e); r.Rotation = e.A; r.Size = e.B; r.Id = DeathEffectIndex(e.Id);
                    return true;                                 // A missing effect is not a missing death.
                case SimEventType.Scored:
                    return true;
                case SimEventType.MatchState:
                    return TryState(e.Id, out r.State);
                case SimEventType.Hit:
                    // Hits with no target entity are dropped.
                    if (e.TargetId <= 0) { return false; }       // Arena geometry has no entity to point at: nothing sensible crosses.
                    SetPosition(ref r, in e); r.Dir = AngleOf(e.Direction);
                    // Non-finite damage becomes 0; finite values are clamped to 0..1e6 before
                    // rounding, so the int cast cannot overflow.
                    r.Amount = SimLimits.IsFinite(e.A) ? (int)Math.Round(Math.Max(0f, Math.Min(e.A, 1e6f))) : 0;
                    r.SourceId = e.TargetId;
                    r.Melee = e.B > 0;
                    return true;
                default: return false;
            }
        }

        private static void SetPosition(ref EventRecord r, in SimEvent e) => (r.X, r.Y) = (e.Position.x, e.Position.y);

        /// <summary>A sim event's direction as the angle the record carries. A zero direction reads as 0.</summary>
        private static float AngleOf(Vector2 direction) =>
            direction == Vector2.zero ? 0f : SimMath.Angle(direction);

        /// <summary>Clamped to the teams the wire carries.</summary>
        private static int TeamOf(Team team) => Mathf.Clamp((int)team, 0, 6);

        /// <summary>False when the content does not have the item: the event is dropped and counted.</summary>
        private bool TryIndex(IdTable table, string id, string what, out int at)
        {
            at = table.IndexOf(id);
            if (at >= 0) { return true; }
            ++DroppedUnknown;
            WarnOnce($"{what} '{id}' is not in the content: its events are not sent");
            return false;
        }

        /// <summary>Death ids may be empty because the mode takes the dead body off. A non-empty unknown
        /// id still sends the death: clients can remove the body and continue the round.</summary>
        private int DeathEffectIndex(string id)
        {
            if (string.IsNullOrEmpty(id)) { return -1; }
            int at = index.Effects.IndexOf(id);
            if (at < 0) { WarnOnce($"death effect '{id}' is not in the content: deaths are sent without it"); }
            return at;
        }

        /// <summary>A match state by name, when the protocol knows it; false for any other.</summary>
        private static bool TryState(string name, out int state)
        {
            state = 0;
            // Only the first six states (0..5) are on the wire; later enum values are refused.
            if (!Enum.TryParse(name, out MatchState parsed) || (int)parsed > 5) { return false; }
            state = (int)parsed;
            return true;
        }

        /// <summary>Every content mismatch shows every tick of the match otherwise, so each distinct
        /// warning is logged once. Capped rather than silenced: a later, different one still lands, and
        /// <see cref="DroppedUnknown"/> still counts every dropped event.</summary>
        private void WarnOnce(string message)
        {
            // Once 100 distinct warnings have been logged, new ones are not logged; a repeat never
            // is.
            if (warned.Count >= MaxWarnings || !warned.Add(message)) { return; }
            log.Warn($"[Match] {message}");
        }

        /// <summary>The window's events for one recipient, newest first. <paramref name="frameTick"/> is
        /// the frame the events ride in, so an event from tick F-k is k frames old.</summary>
        public void Select(int frameTick, in ViewPoint view, uint ackSeq, World world, List<EventRecord> into)
        {
            for (int age = 0; age < window; age++)
            {
                int tick = frameTick - age;
                int slot = Slot(tick);
                // A slot whose stored tick differs holds a tick outside the window, so it is
                // skipped.
                if (tickOf[slot] != tick) { continue; }             // This tick predates the match, or the server has not reached it.
                foreach (var entry in ring[slot])
                {
                    // At most 64 events per recipient per frame; newer ticks are taken first, so
                    // the oldest are cut.
                    if (into.Count >= 64) { return; }
                    if (IsFor(in entry, in view, world)) { into.Add(ForRecipient(in entry, age, view.PlayerId, ackSeq)); }
                }
            }
        }

        private static bool IsFor(in Entry entry, in ViewPoint view, World world)
        {
            // A local event goes only to its owner, and with -1 to no one.
            if (entry.OnlyForPlayer != 0 && entry.OnlyForPlayer != view.PlayerId) { return false; }
            if (entry.EmitterId == 0) { return true; }               // Arena geometry: heard and seen everywhere.
            if (entry.SeenBy.TryGetValue(view.PlayerId, out var allowed)) { return allowed; }
            var emitter = world.Find(entry.EmitterId);
            // An emitter already gone is allowed, since its visibility can no longer be judged.
            allowed = emitter == null || Visibility.AllowsEmitter(in view, emitter);
            // The verdict is cached so later frames repeating this event skip the visibility
            // check.
            entry.SeenBy[view.PlayerId] = allowed;
            return allowed;
        }

        /// <summary>The same event as this recipient should see it: how old it is, whether it hit the
        /// recipient's own, and its context when that context is the recipient's.</summary>
        private static EventRecord ForRecipient(in Entry entry, int age, ushort playerId, uint ackSeq)
        {
            var record = entry.Record;
            record.Age = age;
            // OnOwn and context are worked out per recipient; the stored record stays shared.
            record.OnOwn = entry.TargetPlayer != 0 && entry.TargetPlayer == playerId;
            record.HasContext = EventRecord.TakesContext(record.Type) && entry.ContextPlayer != 0
                && entry.ContextPlayer == playerId && entry.ContextId > 0;
            record.ContextId = record.HasContext ? entry.ContextId : 0;
            record.ContextSeqDelta = record.HasContext ? SeqDelta(entry.ContextSeq, ackSeq) : 0;
            return record;
        }

        /// <summary>The delta can span the whole sequence domain when old frames predate reconnection.
        /// Saturate rather than wrap.</summary>
        private static int SeqDelta(uint contextSeq, uint ackSeq)
        {
            // Done in long so uint subtraction cannot wrap: 5 minus 10 gives -5, not about 4.29
            // billion.
            long delta = contextSeq - (long)ackSeq;
            return (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, delta));
        }

        /// <summary>
        /// Keeps the slot non-negative for negative ticks: with a window of 4, tick -1 goes to slot
        /// 3.
        /// </summary>
        private int Slot(int tick) => ((tick % window) + window) % window;
    }
}
