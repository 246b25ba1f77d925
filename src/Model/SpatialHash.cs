using System;
using System.Collections.Generic;
using UnityEngine;

namespace NoQuarter.Model
{
    /// <summary>
    /// The spatial-hash broadphase. Buckets every registered Entity by the cells its HitBox's AABB
    /// overlaps, on one uniform grid with a configurable cell size.
    ///
    /// Sorted query results are ordered by cell (X, then Y) and then by the entity's
    /// CollisionOrder.
    ///
    /// Fallback: any query whose cell range is oversized, or partially outside the stored area,
    /// scans every registered entity instead — conservative, never lossy. Large entities also
    /// register in a separate set consulted by every query.
    /// </summary>
    /// <remarks>
    /// Not thread-safe: callers must never overlap.
    ///
    /// CELL INDEX CONTRACT: a HitBox AABB becomes cell indices
    /// cell = floor(coord / cellSize), clamped to ±2^24. NaN coordinates map to the far end of
    /// that range, so such a range always takes the fallback.
    /// </remarks>
    public sealed class SpatialHash
    {
        readonly Dictionary<long, List<Entity>> buckets = new Dictionary<long, List<Entity>>();
        readonly Stack<List<Entity>> pool = new Stack<List<Entity>>();
        readonly float cellSize;
        readonly CellRange area;

        CellRange RangeOf(Vector2 min, Vector2 max) => new CellRange
        {
            X0 = Cell(min.x, -CellLimit), X1 = Cell(max.x, CellLimit),
            Y0 = Cell(min.y, -CellLimit), Y1 = Cell(max.y, CellLimit)
        };

        /// <summary>
        /// ifNaN lets one NaN endpoint open the range outward, to -CellLimit for a minimum and
        /// +CellLimit for a maximum, so the range always reaches the area edge and fails the SameAs
        /// test.
        /// </summary>
        int Cell(float v, int ifNaN)
        {
            float ratio = v / cellSize;
            if (float.IsNaN(ratio)) return ifNaN;
            // Clamping the ratio before FloorToInt keeps huge or infinite coordinates from
            // overflowing the int conversion.
            if (ratio <= -CellLimit) return -CellLimit;
            if (ratio >= CellLimit) return CellLimit;
            return Mathf.FloorToInt(ratio);
        }
        /// <summary>
        /// Packs x into the high 32 bits and y, reinterpreted as unsigned, into the low 32, so
        /// (int)(key &gt;&gt; 32) and (int)key give x and y back. For example, x = -1, y = 2 gives
        /// 0xFFFFFFFF_00000002.
        /// </summary>
        static long Key(int x, int y) => ((long)x << 32) ^ (uint)y;

        // ±2^24: covers every legitimate map; 24 bits each fit the 32 packed in the key.
        const int CellLimit = 16777216;

        // Entities whose clamped footprint exceeds this many cells go to the large set.
        const int MaxCells = 256;

        const int DebugCellCap = 100000;
        Dictionary<long, int> debugCounts;

        // One copy of each query result while scanning buckets: overlapping cells and large
        // entities must NOT put the same entity into one result list twice.
        readonly HashSet<Entity> seen = new HashSet<Entity>();

        // Every registered entity keeps the range it was registered under — the cheap scan and
        // the whole-list fallback make the identical decision.
        readonly List<Registered> all = new List<Registered>();
        readonly List<Registered> large = new List<Registered>();

        public SpatialHash(float cellSize, Rect area)
        {
            // The negated test also catches NaN, because NaN > 0 is false.
            if (!(cellSize > 0f) || !SimLimits.IsFinite(cellSize)) cellSize = 100f;
            this.cellSize = cellSize;
            this.area = RangeOf(new Vector2(area.xMin, area.yMin), new Vector2(area.xMax, area.yMax));
        }

        // -- maintenance --------------------------------------------------------------------

        public void Clear()
        {
            // Lists are emptied before pooling, so a popped list always starts empty.
            foreach (var cell in buckets.Values) { cell.Clear(); pool.Push(cell); }
            buckets.Clear(); all.Clear(); large.Clear();
        }

        public void Register(Entity e)
        {
            // Stores the unclamped range, so QueryAll tests overlap against the true footprint
            // rather than the area-clipped one.
            var r = new Registered { Entity = e, Cells = RangeOf(e, 0) };
            all.Add(r);
            var clamped = r.Cells.ClampTo(area); // overflowing ranges live in the large set only
            // The threshold uses the clamped count, so a huge entity that lies mostly off the area
            // can still go into buckets when its visible part is small.
            if (clamped.Count > MaxCells) { large.Add(r); return; }
            for (var x = clamped.X0; x <= clamped.X1; x++)
            for (var y = clamped.Y0; y <= clamped.Y1; y++)
            {
                var k = Key(x, y);
                List<Entity> b;
                // Reuses bucket lists that Clear returned to the pool, to avoid allocating every
                // frame.
                if (!buckets.TryGetValue(k, out b)) { b = pool.Count > 0 ? pool.Pop() : new List<Entity>(8); buckets[k] = b; }
                b.Add(e);
            }
        }

        /// <summary>`results` is cleared first; the caller owns and reuses it.
        /// `grow` inflates the HitBox AABB by that many world units per side before the range
        /// math. Growing the range only ADDS candidates, so every bail check stays correct;
        /// pass 0 for exact HitBox-overlap queries.</summary>
        public void QueryNearby(Entity e, List<Entity> results, float grow = 0f) =>
            Query(RangeOf(e, grow), results);

        struct Found { public Entity Entity; public int X, Y; }
        readonly List<Found> found = new List<Found>();

        /// <summary>Every entity whose HitBox AABB overlaps [min, max]. Same operation as
        /// QueryNearby — cell scan, dedup, large/fallback handling — but the caller owns the
        /// rectangle instead of borrowing one HitBox's AABB.</summary>
        public void QueryRect(Vector2 min, Vector2 max, List<Entity> results) => Query(RangeOf(min, max), results);

        void Query(CellRange q, List<Entity> results)
        {
            var clamped = q.ClampTo(area);
            // The fast path runs only on a fully covered query; every other query — oversized,
            // empty after clamping, or half outside the area (where the clamp would drop real
            // neighbours) — takes the conservative scan-everything fallback.
            if (clamped.Count > MaxCells || !clamped.SameAs(q) || !TryScan(q, results)) QueryAll(q, results);
        }

        bool TryScan(CellRange q, List<Entity> results)
        {
            results.Clear();
            seen.Clear();
            bool haveLarge = false;
            // Only large entities that overlap this query switch the scan into the sorted path.
            foreach (var r in large) if (r.Cells.Overlaps(q)) { haveLarge = true; break; }
            // Large entities carry their first shared cell beside the entity; ordinary scans stay entity-only.
            if (haveLarge) found.Clear();
            // Dense rows can make q.Count small while the query visits many bucket entries.
            // Refuse to walk more than the registered population.
            var budget = all.Count;
            for (var x = q.X0; x <= q.X1; x++)
            for (var y = q.Y0; y <= q.Y1; y++)
            {
                List<Entity> bucket;
                if (!buckets.TryGetValue(Key(x, y), out bucket)) continue;
                // The budget counts bucket entries, not distinct entities. An entity spanning k
                // visited cells costs k, so a scan can bail even when fewer than all.Count
                // entities would be returned.
                budget -= bucket.Count;
                // Bailing leaves results partly filled. QueryAll still rebuilds them correctly,
                // because SortInto clears results before writing.
                if (budget <= 0) return false;
                foreach (var e in bucket)
                    if (seen.Add(e))
                    {
                        results.Add(e);
                        // Records the cell where the entity was first seen; because the loop runs
                        // x outer, y inner, that is its lowest shared (x, y).
                        if (haveLarge) found.Add(new Found { Entity = e, X = x, Y = y });
                    }
            }
            // With no overlapping large entity, results stay in scan order: cell x, then y, then
            // insertion order inside each bucket. CollisionOrder is not applied on this path.
            if (!haveLarge) return true;
            foreach (var r in large)
            {
                // seen.Add skips a large entity that already came out of a bucket, keeping one
                // copy per result.
                if (!r.Cells.Overlaps(q) || !seen.Add(r.Entity)) continue;
                found.Add(FirstShared(r, q));
            }
            SortInto(results);
            return true;
        }

        /// <summary>
        /// Tests every registered range directly, so its output does not depend on buckets, the
        /// area, or the budget.
        /// </summary>
        void QueryAll(CellRange q, List<Entity> results)
        {
            seen.Clear();
            found.Clear();
            foreach (var r in all)
            {
                if (!r.Cells.Overlaps(q) || !seen.Add(r.Entity)) continue;
                found.Add(FirstShared(r, q));
            }
            SortInto(results);
        }

        /// <summary>Debug bucket census: the live buckets, plus large-entity footprints; a
        /// footprint of more than DebugCellCap cells is skipped.</summary>
        public void GetCells(List<BroadphaseCell> into)
        {
            into.Clear();
            // With no large entities, every registration lives in a bucket, so the bucket sizes
            // are already the counts.
            if (large.Count == 0)   // without them the bucket lists are already exact
            {
                foreach (var kv in buckets) into.Add(new BroadphaseCell((int)(kv.Key >> 32), (int)kv.Key, kv.Value.Count));
                return;
            }
            if (debugCounts == null) debugCounts = new Dictionary<long, int>();
            debugCounts.Clear();
            foreach (var kv in buckets) debugCounts[kv.Key] = kv.Value.Count;
            foreach (var r in large)
            {
                var clamped = r.Cells.ClampTo(area);
                // This cap only bounds debug iteration; it does not affect queries.
                if (clamped.Count > DebugCellCap) continue;
                for (var x = clamped.X0; x <= clamped.X1; x++)
                for (var y = clamped.Y0; y <= clamped.Y1; y++)
                {
                    var k = Key(x, y); int count;
                    debugCounts.TryGetValue(k, out count); debugCounts[k] = count + 1;
                }
            }
            foreach (var kv in debugCounts) into.Add(new BroadphaseCell((int)(kv.Key >> 32), (int)kv.Key, kv.Value));
        }

        /// <summary>
        /// The corner (max X0, max Y0) is the lowest cell of the intersection. For example, an
        /// entity at cells 2..9 queried with 5..7 sorts as x = 5.
        /// </summary>
        static Found FirstShared(Registered r, CellRange q) => new Found
        {
            Entity = r.Entity, X = Mathf.Max(r.Cells.X0, q.X0), Y = Mathf.Max(r.Cells.Y0, q.Y0)
        };

        void SortInto(List<Entity> results)
        {
            // The tie-break on CollisionOrder gives a fixed order among entities whose first
            // shared cell is the same.
            found.Sort((a, b) => a.X != b.X ? a.X.CompareTo(b.X) :
                a.Y != b.Y ? a.Y.CompareTo(b.Y) :
                a.Entity.CollisionOrder.CompareTo(b.Entity.CollisionOrder));
            results.Clear();
            foreach (var f in found) results.Add(f.Entity);
        }

        // -- internals ----------------------------------------------------------------------

        struct CellRange
        {
            public int X0, X1, Y0, Y1;
            /// <summary>
            /// Computed as long because a full clamped span is 2^25 + 1 cells per axis, and its
            /// square does not fit in an int. An inverted range counts as 0.
            /// </summary>
            public long Count => X1 < X0 || Y1 < Y0 ? 0L : (long)(X1 - X0 + 1) * (Y1 - Y0 + 1);
            /// <summary>
            /// An empty range overlaps nothing, even when its bounds happen to interleave with the
            /// other range.
            /// </summary>
            public bool Overlaps(CellRange o) => Count > 0 && o.Count > 0 && X0 <= o.X1 && o.X0 <= X1 && Y0 <= o.Y1 && o.Y0 <= Y1;
            public bool SameAs(CellRange o) => X0 == o.X0 && X1 == o.X1 && Y0 == o.Y0 && Y1 == o.Y1;
            public CellRange ClampTo(CellRange area) => new CellRange
            {
                X0 = Mathf.Clamp(X0, area.X0, area.X1), X1 = Mathf.Clamp(X1, area.X0, area.X1),
                Y0 = Mathf.Clamp(Y0, area.Y0, area.Y1), Y1 = Mathf.Clamp(Y1, area.Y0, area.Y1)
            };
        }

        struct Registered { public Entity Entity; public CellRange Cells; }

        CellRange RangeOf(Entity e, float grow)
        {
            e.HitBox.GetBounds(out var min, out var max);
            if (grow > 0f)
            {
                // Unclamped on purpose: RangeOf bounds each endpoint into the cell limits, so a
                // huge grow still reads whole as "everything from there on".
                min.x -= grow; min.y -= grow; max.x += grow; max.y += grow;
            }
            return RangeOf(min, max);
        }
    }

    // -- snapshots --------------------------------------------------------------------------
    //
    // Per-entity state copied wholesale for dev snapshot/rewind.

    /// <summary>The Entity-level half of a snapshot.</summary>
    public struct EntityState
    {
        public Team Team, FirstTeam;
        public Fighter Owner;
        public Vector2 Position, LastPosition;
        public float Rotation, LastRotation;
        public float SpriteSpin;
        public float VisualScale, VisualAlpha;
        public float TintRed;
        public Color Tint;
        public string TickLabel;
        public Color TickLabelColor;
        public int FrameCol, FrameRow;
        public float FrameTimerMs;
        public Vector2 BaseSize;
        public ShapeKind Shape;
        public float SizeMultiplier, OwnerSizeFactor, FinalSizeMultiplier, HitBoxResize;
        public HitShape HitBox;
        public bool IsDead, Visible, TeamSight, Invulnerable, TickInvulnerable, TickHidden;
        public int SightPlayer;
        public LockFlags Locks, TickLocks;
        public int ImmunityTime;
        public float TimeScale, UpdateBudget;
        public ExtCause ExtCause;
        public ulong RngSeed;
        public LookWriters LookWriters;

        public static EntityState Capture(Entity e) => new EntityState
        {
            Team = e.Team, FirstTeam = e.FirstTeam, Owner = e.Owner, SightPlayer = e.SightPlayer,
            Position = e.Position, LastPosition = e.LastPosition, Rotation = e.Rotation, LastRotation = e.LastRotation,
            SpriteSpin = e.SpriteSpin, VisualScale = e.VisualScale, VisualAlpha = e.VisualAlpha, TintRed = e.TintRed,
            Tint = e.Tint, TickLabel = e.TickLabel, TickLabelColor = e.TickLabelColor,
            FrameCol = e.FrameCol, FrameRow = e.FrameRow, FrameTimerMs = e.FrameTimerMs,
            BaseSize = e.BaseSize, Shape = e.Shape, SizeMultiplier = e.SizeMultiplier,
            OwnerSizeFactor = e.OwnerSizeFactor, FinalSizeMultiplier = e.FinalSizeMultiplier,
            HitBoxResize = e.HitBoxResize, HitBox = e.HitBox, IsDead = e.IsDead, Visible = e.Visible,
            TeamSight = e.TeamSight, Invulnerable = e.Invulnerable, TickInvulnerable = e.TickInvulnerable,
            TickHidden = e.TickHidden, Locks = e.Locks, TickLocks = e.TickLocks,
            ImmunityTime = e.ImmunityTime, TimeScale = e.TimeScale, UpdateBudget = e.UpdateBudget,
            ExtCause = e.ExtCause, RngSeed = e.RngSeed, LookWriters = e.LookWriters
        };

        public void Restore(Entity e)
        {
            e.Team = Team; e.FirstTeam = FirstTeam; e.Owner = Owner; e.SightPlayer = SightPlayer;
            e.Position = Position; e.LastPosition = LastPosition; e.Rotation = Rotation; e.LastRotation = LastRotation;
            e.SpriteSpin = SpriteSpin; e.VisualScale = VisualScale; e.VisualAlpha = VisualAlpha; e.TintRed = TintRed;
            e.Tint = Tint; e.TickLabel = TickLabel; e.TickLabelColor = TickLabelColor;
            e.FrameCol = FrameCol; e.FrameRow = FrameRow; e.FrameTimerMs = FrameTimerMs;
            e.BaseSize = BaseSize; e.Shape = Shape; e.SizeMultiplier = SizeMultiplier;
            e.OwnerSizeFactor = OwnerSizeFactor; e.FinalSizeMultiplier = FinalSizeMultiplier;
            e.HitBoxResize = HitBoxResize; e.HitBox = HitBox; e.IsDead = IsDead; e.Visible = Visible;
            e.TeamSight = TeamSight; e.Invulnerable = Invulnerable; e.TickInvulnerable = TickInvulnerable;
            e.TickHidden = TickHidden; e.Locks = Locks; e.TickLocks = TickLocks;
            e.ImmunityTime = ImmunityTime; e.TimeScale = TimeScale; e.UpdateBudget = UpdateBudget;
            e.ExtCause = ExtCause; e.RngSeed = RngSeed; e.LookWriters = LookWriters;
        }
    }

    public struct FighterState
    {
        public EntityState Entity;
        public float Health, MaxHealth, LastHealth, Energy, MaxEnergy, Charge, MaxCharge;
        public float RunSpeed, DamageMultiplier;
        public int Lives;
        public bool ShowLives, ShowName, IsGhost;
        public int RespawnTimer, RespawnTotal;
        public bool IsUlt, IsWinner, Busy, IdleBlocked, WasIdle, IsControlled;
        public Team LastHitBy;
        public int LastHitByPlayer;
        public int LastHitTick;
        public bool PendingPoint;
        public InputFrame RawInput, Input;
        public int Action, LastAction;
        public Vector2 Cursor;
        public float TickSpeed, Flash;
        public int ViewTargetId, AimOriginId;
        public uint InputSeq;
        public uint InputOrdinal;
        public int SpawnOrdinal, HitPauseTicks;

        public static FighterState Capture(Fighter f) => new FighterState
        {
            Entity = EntityState.Capture(f),
            Health = f.Health, MaxHealth = f.MaxHealth, LastHealth = f.LastHealth,
            Energy = f.Energy, MaxEnergy = f.MaxEnergy, Charge = f.Charge, MaxCharge = f.MaxCharge,
            RunSpeed = f.RunSpeed, DamageMultiplier = f.DamageMultiplier,
            Lives = f.Lives, ShowLives = f.ShowLives, ShowName = f.ShowName, IsGhost = f.IsGhost,
            RespawnTimer = f.RespawnTimer, RespawnTotal = f.RespawnTotal,
            IsUlt = f.IsUlt, IsWinner = f.IsWinner, Busy = f.Busy, IdleBlocked = f.IdleBlocked,
            WasIdle = f.WasIdle, IsControlled = f.IsControlled, LastHitBy = f.LastHitBy,
            LastHitByPlayer = f.LastHitByPlayer, LastHitTick = f.LastHitTick, PendingPoint = f.PendingPoint,
            RawInput = f.RawInput, Input = f.Input, Action = f.Action, LastAction = f.LastAction,
            Cursor = f.Cursor, TickSpeed = f.TickSpeed, Flash = f.Flash,
            ViewTargetId = f.ViewTargetId, AimOriginId = f.AimOriginId,
            InputSeq = f.InputSeq, InputOrdinal = f.InputOrdinal, SpawnOrdinal = f.SpawnOrdinal, HitPauseTicks = f.HitPauseTicks
        };

        public void Restore(Fighter f)
        {
            Entity.Restore(f);
            f.Health = Health; f.MaxHealth = MaxHealth; f.LastHealth = LastHealth;
            f.Energy = Energy; f.MaxEnergy = MaxEnergy; f.Charge = Charge; f.MaxCharge = MaxCharge;
            f.RunSpeed = RunSpeed; f.DamageMultiplier = DamageMultiplier; f.Lives = Lives;
            f.ShowLives = ShowLives; f.ShowName = ShowName; f.IsGhost = IsGhost;
            f.RespawnTimer = RespawnTimer; f.RespawnTotal = RespawnTotal;
            f.IsUlt = IsUlt; f.IsWinner = IsWinner; f.Busy = Busy; f.IdleBlocked = IdleBlocked;
            f.WasIdle = WasIdle; f.IsControlled = IsControlled; f.LastHitBy = LastHitBy;
            f.LastHitByPlayer = LastHitByPlayer; f.LastHitTick = LastHitTick; f.PendingPoint = PendingPoint;
            f.RawInput = RawInput; f.Input = Input; f.Action = Action; f.LastAction = LastAction;
            f.Cursor = Cursor; f.TickSpeed = TickSpeed; f.Flash = Flash;
            f.ViewTargetId = ViewTargetId; f.AimOriginId = AimOriginId;
            f.InputSeq = InputSeq; f.InputOrdinal = InputOrdinal; f.SpawnOrdinal = SpawnOrdinal; f.HitPauseTicks = HitPauseTicks;
        }
    }

    public struct ActorState
    {
        public EntityState Entity;
        public float Damage, Energy, Force, ForceDecay;
        public float Time, TotalTime;
        public float Speed, Acceleration, Deceleration;
        public Vector2 Direction;
        public bool Guardable, Reflectable, Reflected, Moving;
        public int ChildSpawns;
        public bool TentativeDead;
        public float FollowCursorRate;

        public static ActorState Capture(Actor a) => new ActorState
        {
            Entity = EntityState.Capture(a),
            Damage = a.Damage, Energy = a.Energy, Force = a.Force, ForceDecay = a.ForceDecay,
            Time = a.Time, TotalTime = a.TotalTime, Speed = a.Speed, Acceleration = a.Acceleration,
            Deceleration = a.Deceleration, FollowCursorRate = a.FollowCursorRate, Direction = a.Direction,
            Guardable = a.Guardable, Reflectable = a.Reflectable, Reflected = a.Reflected, Moving = a.Moving,
            ChildSpawns = a.ChildSpawns, TentativeDead = a.TentativeDead
        };

        public void Restore(Actor a)
        {
            Entity.Restore(a);
            a.Damage = Damage; a.Energy = Energy; a.Force = Force; a.ForceDecay = ForceDecay;
            a.Time = Time; a.TotalTime = TotalTime; a.Speed = Speed; a.Acceleration = Acceleration;
            a.Deceleration = Deceleration; a.FollowCursorRate = FollowCursorRate; a.Direction = Direction;
            a.Guardable = Guardable; a.Reflectable = Reflectable; a.Reflected = Reflected; a.Moving = Moving;
            a.ChildSpawns = ChildSpawns; a.TentativeDead = TentativeDead;
        }
    }

    /// <summary>Holds the StatusInstance by reference; a restore reuses the captured instance
    /// object when there is one and rewrites its fields.</summary>
    public struct StatusState
    {
        public StatusInstance Instance;
        public StatusDef Def;
        public Entity Source;
        public int TicksLeft;
        public float Value;

        public static void CaptureAll(Entity e, List<StatusState> into)
        {
            into.Clear();
            foreach (var s in e.Statuses)
                into.Add(new StatusState { Instance = s, Def = s.Def, Source = s.Source, TicksLeft = s.TicksLeft, Value = s.Value });
        }

        public static void RestoreAll(Entity e, IReadOnlyList<StatusState> from)
        {
            // Restoring replaces the whole list, so statuses added after the capture are dropped.
            e.Statuses.Clear();
            foreach (var s in from)
            {
                // A captured null instance gets a fresh object; otherwise the same instance comes
                // back with its fields overwritten.
                var inst = s.Instance ?? new StatusInstance();
                // Target is set to the entity being restored, not read from the snapshot.
                inst.Def = s.Def; inst.Target = e; inst.Source = s.Source;
                inst.TicksLeft = s.TicksLeft; inst.Value = s.Value;
                e.Statuses.Add(inst);
            }
        }
    }

    /// <summary>Force is a class with mutable fields; Step() decays in place.</summary>
    public struct ForceState
    {
        public Vector2 Direction;
        public float Speed, Decay;

        public ForceState(Vector2 direction, float speed, float decay)
        {
            Direction = direction; Speed = speed; Decay = decay;
            // Normalises a negative speed by flipping the direction, so that Speed >= 0 and the
            // displacement is the same. For example, (1,0) at -3 becomes (-1,0) at 3.
            if (Speed < 0f) { Direction = -Direction; Speed = -Speed; }
            if (Decay < 0f) Decay = -Decay;
        }

        public void Step() => Speed = Force.Decayed(Speed, Decay);

        public static void CaptureAll(Entity e, List<ForceState> into)
        {
            into.Clear();
            foreach (var f in e.Forces) into.Add(new ForceState { Direction = f.Direction, Speed = f.Speed, Decay = f.Decay });
        }

        /// <summary>Rewrites the EXISTING node objects in place; the reconstruction only extends or
        /// truncates at the tail.</summary>
        public static void RestoreAll(Entity e, IReadOnlyList<ForceState> from)
        {
            var to = e.Forces;
            // Trims the tail first, so the loop below only overwrites or appends.
            if (to.Count > from.Count) to.RemoveRange(from.Count, to.Count - from.Count);
            for (int i = 0; i < from.Count; i++)
            {
                var s = from[i];
                // Appends only when i reaches the list's end, which keeps existing Force objects
                // and their identity for indices below the old count.
                if (i == to.Count) to.Add(new Force(s.Direction, 0f, 0f)); // Direction/Speed/Decay set below
                to[i].Direction = s.Direction; to[i].Speed = s.Speed; to[i].Decay = s.Decay;
            }
        }
    }

    public struct ImmunityState
    {
        public Entity Source;
        public int TicksLeft;

        public static void CaptureAll(Entity e, List<ImmunityState> into)
        {
            into.Clear();
            foreach (var i in e.Immunities) into.Add(new ImmunityState { Source = i.Source, TicksLeft = i.TicksLeft });
        }

        public static void RestoreAll(Entity e, IReadOnlyList<ImmunityState> from)
        {
            e.Immunities.Clear();
            foreach (var i in from) e.Immunities.Add(new Immunity { Source = i.Source, TicksLeft = i.TicksLeft });
        }
    }

    /// <summary>Dev snapshot/rewind container.</summary>
    public sealed class EntitySnapshot
    {
        public EntityKind? Kind { get; private set; }
        public FighterState Fighter;
        public ActorState Actor;
        public readonly List<StatusState> Statuses = new List<StatusState>();
        public readonly List<ForceState> Forces = new List<ForceState>();
        public readonly List<ImmunityState> Immunities = new List<ImmunityState>();

        public void Capture(Entity e)
        {
            Kind = e.Kind;
            // Any entity that is not a Fighter is cast to Actor; that cast throws for other types.
            if (e is Fighter fighter) Fighter = FighterState.Capture(fighter);
            else Actor = ActorState.Capture((Actor)e);
            StatusState.CaptureAll(e, Statuses);
            ForceState.CaptureAll(e, Forces);
            ImmunityState.CaptureAll(e, Immunities);
        }

        /// <summary>Restores in place (the live entity objects keep their identity).</summary>
        public void Restore(Entity e)
        {
            // Kind is null until the first Capture, so restoring an unused snapshot always throws
            // here.
            if (Kind != e.Kind) throw new InvalidOperationException($"this snapshot holds {Kind?.ToString() ?? "nothing"}, not {e.Kind}");
            if (e is Fighter fighter) Fighter.Restore(fighter);
            else Actor.Restore((Actor)e);
            StatusState.RestoreAll(e, Statuses);
            ForceState.RestoreAll(e, Forces);
            ImmunityState.RestoreAll(e, Immunities);
        }
    }

    // -- as-executed recording -------------------------------------------------------------
    //
    // What each update actually did to an entity's motion, recorded as data so it can be
    // replayed later.

    /// <summary>Motion ledger for the current update plus the update count. Script holds the
    /// displacement per script track; BeginUpdate counts updates and resets the phase.</summary>
    public sealed class MotionRecord
    {
        /// <summary>
        /// Hooks and BeforeForces share the value 0: the hook phase and the before-forces phase are
        /// logged as the same phase.
        /// </summary>
        public const int Hooks = 0,
                         BeforeForces = 0,
                         AfterForces = 1,
                         Collisions = 2;
        public Vector2 ForceDisp, InputDisp, ClampDisp, ContactOwn, ContactLevel, ContactProxy;
        public readonly List<TrackMotion> Script = new List<TrackMotion>();
        public int Updates;
        public bool CanMove = true;
        public float TickSpeed, TimeScale = 1f, ExtScale = 1f;
        public readonly List<ForceOp> ForceOps = new List<ForceOp>();
        public int Track;
        public int Phase { get; internal set; }

        public void Clear()
        {
            ForceDisp = InputDisp = ClampDisp = ContactOwn = ContactLevel = ContactProxy = Vector2.zero;
            // TimeScale and ExtScale reset to 1, not 0, matching their initialisers, because they
            // act as multipliers.
            Script.Clear(); Updates = 0; CanMove = true; TickSpeed = 0f; TimeScale = ExtScale = 1f;
            ForceOps.Clear(); Track = 0; Phase = 0;
        }

        /// <summary>The sum of every recorded displacement term, all script tracks included.</summary>
        public Vector2 Total
        {
            get
            {
                var total = ForceDisp + InputDisp + ClampDisp + ContactOwn + ContactLevel + ContactProxy;
                foreach (var s in Script) total += s.Disp;
                return total;
            }
        }

        public Vector2 ScriptDisp(int track)
        {
            foreach (var s in Script) if (s.Track == track) return s.Disp;
            return Vector2.zero;
        }

        public void AddScript(int track, Vector2 disp)
        {
            // Keeps at most one entry per track by summing into an existing entry. TrackMotion is
            // a struct, so it is copied out, changed, and written back.
            for (int i = 0; i < Script.Count; i++)
                if (Script[i].Track == track) { var s = Script[i]; s.Disp += disp; Script[i] = s; return; }
            Script.Add(new TrackMotion { Track = track, Disp = disp });
        }

        /// <summary>Moves a displacement out of the base track (0) and into the given track.</summary>
        public void ClaimForTrack(int track, Vector2 disp) { AddScript(track, disp); AddScript(0, -disp); }

        /// <summary>Called at the top of each Entity.Update.</summary>
        internal void BeginUpdate() { Updates++; Phase = Hooks; }
        /// <summary>Records whether the entity could move and its tick speed for this update.</summary>
        internal void RecordRegime(bool canMove, float tickSpeed) { CanMove = canMove; TickSpeed = tickSpeed; }
        /// <summary>
        /// Each op is stamped with the current update count, phase and track, so replay can place
        /// it in order.
        /// </summary>
        internal void LogForceOp(ForceOpKind kind, Vector2 direction = default, float speed = 0f, float decay = 0f, int n = 0)
            => ForceOps.Add(new ForceOp { Kind = kind, Update = Updates, Phase = Phase, Track = Track, Direction = direction, Speed = speed, Decay = decay, N = n });
    }

    /// <summary>Replays recorded force motion on captured force lists: each force moves the
    /// position first and is decayed after; a force whose speed reaches zero is removed.</summary>
    public static class ForceReplay
    {
        /// <summary>
        /// Replay drops Add ops beyond this many forces.
        /// </summary>
        const int MaxForces = 64;

        public static void ApplyForces(System.Collections.Generic.List<ForceState> forces, ref Vector2 position)
        {
            // Reverse index loop so removals do not skip entries.
            for (int i = forces.Count - 1; i >= 0; i--)
            {
                var f = forces[i];
                // The position moves by the current speed before decay, so a force contributes
                // even in the step that exhausts it.
                position += f.Direction * f.Speed;
                f.Step();
                // ForceState is a struct, so the stepped copy must be written back, or the decay
                // is lost.
                if (f.Speed <= 0f) forces.RemoveAt(i); else forces[i] = f;
            }
        }

        /// <summary>Replays one recorded force op against a captured force list.</summary>
        public static void Apply(System.Collections.Generic.List<NoQuarter.Model.ForceState> forces, in ForceOp op)
        {
            switch (op.Kind)
            {
                // A zero-speed Add is ignored, matching the rule that forces at zero speed are
                // removed.
                case ForceOpKind.Add: if (op.Speed != 0f && forces.Count < MaxForces) forces.Add(new NoQuarter.Model.ForceState(op.Direction, op.Speed, op.Decay)); break;
                case ForceOpKind.ClearForces: forces.Clear(); break;
                // An out-of-range index is ignored rather than throwing.
                case ForceOpKind.Remove: if (op.N >= 0 && op.N < forces.Count) forces.RemoveAt(op.N); break;
                case ForceOpKind.ForceDecay:
                    for (int i = forces.Count - 1; i >= 0; i--)
                    {
                        var f = forces[i];
                        // Applies up to N decay steps and stops early once the speed reaches zero.
                        // N <= 0 leaves every force unchanged.
                        for (int s = 0; s < op.N && f.Speed > 0f; s++) f.Step();
                        if (f.Speed <= 0f) forces.RemoveAt(i); else forces[i] = f;
                    }
                    break;
            }
        }
    }
}
