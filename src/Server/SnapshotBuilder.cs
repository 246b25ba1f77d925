using System;
using System.Collections.Generic;
using NoQuarter.Model;
using NoQuarter.Net;
using UnityEngine;

namespace NoQuarter.Server;

/// <summary>
/// Turns the world into one wire frame per recipient. The shared work is
/// done once per tick: the live entities inside the quantizers' position
/// range, in id order, and for each of them either its full record or,
/// for a pose tick, its grid form. The view-dependent work is the
/// visibility rules and filling the frame.
/// </summary>
public sealed class SnapshotBuilder
{
    private readonly MatchWire wire;
    private readonly EventLog events;
    private readonly HudSampler hud;
    private readonly VisibilityOptions options;
    private readonly IServerLog log;

    private World world;
    private int tick;
    private bool statsDue;
    private readonly WorldFrame frame = new WorldFrame();
    private readonly List<Entity> sorted = new List<Entity>(256);
    private readonly List<EntityRecord> records = new List<EntityRecord>(256);
    private readonly List<FrameGrid> grids = new List<FrameGrid>(256);
    private readonly List<bool> known = new List<bool>(256);
    private readonly List<Entity> visible = new List<Entity>(256);
    private readonly List<int> visibleSlots = new List<int>(256);
    private readonly HashSet<int> dropped = new HashSet<int>();
    private readonly ModeHudSampler modeHud;
    private readonly HashSet<string> warned = new HashSet<string>();
    private readonly Comparison<Entity> byId = (a, b) => a.Id.CompareTo(b.Id);
    private readonly StatsBlock stats = new StatsBlock();
    private int statsTick = -1;
    private int statsSentTick = int.MinValue / 2;
    private int statsSentVersion = -1;

    public SnapshotBuilder(MatchWire wire, EventLog events, HudSampler hud, VisibilityOptions options, IServerLog log,
                           ModeHudSampler modeHud = null)
    {
        this.wire = wire ?? throw new System.ArgumentNullException(nameof(wire));
        this.events = events ?? throw new System.ArgumentNullException(nameof(events));
        this.hud = hud ?? throw new System.ArgumentNullException(nameof(hud));
        this.modeHud = modeHud ?? new ModeHudSampler(wire.ModeHud);
        this.options = options ?? new VisibilityOptions();
        this.log = log ?? NullServerLog.Instance;
    }

    /// <summary>What this tick's snapshots carry.</summary>
    public FrameKind Kind { get; private set; }

    /// <summary>Every snapshot size measured so far.</summary>
    public SnapshotSizes Sizes { get; } = new SnapshotSizes();

    /// <summary>Once per tick, before the visibility phase. Every
    /// <paramref name="fullEvery"/>-th tick is a full frame, the others carry
    /// poses; a full tick also resets the HUD samplers.</summary>
    public void BeginTick(World world, int tick, int fullEvery)
    {
        this.world = world;
        this.tick = tick;
        // The divisor is at least 1, so a zero or negative fullEvery makes every tick full.
        // Example: fullEvery 5 gives full frames at ticks 0, 5, 10.
        Kind = tick % System.Math.Max(1, fullEvery) == 0 ? FrameKind.Full : FrameKind.Pose;

        sorted.Clear();
        foreach (var e in world.AllEntities())
            if (!e.IsDead && InsidePositionRange(e))
                sorted.Add(e);
        // Id order makes the slot of an entity in sorted, records, grids and known the same index,
        // which visibleSlots relies on.
        sorted.Sort(byId);
        MakeRecords();
        // Only a full tick resets the HUD samplers; a pose tick keeps the samplings of the last
        // full one.
        if (Kind != FrameKind.Full) return;
        hud.Clear();
        modeHud.BeginTick(tick, fullEvery);
    }

    private void MakeRecords()
    {
        records.Clear();
        grids.Clear();
        known.Clear();
        foreach (var e in sorted)
        {
            bool ok;
            if (Kind == FrameKind.Full)
            {
                ok = EntityRecords.TryFull(e, wire.Index, out var record);
                // The record is added even when the lookup fails, so the lists stay aligned with
                // sorted; known marks it as unusable.
                records.Add(record);
            }
            else
            {
                ok = EntityRecords.TryGridOf(e, wire.Index, out var grid);
                grids.Add(grid);
            }
            // Once per entity definition id, because the message has no parenthesis and the whole
            // text is its shape.
            if (!ok) WarnOnce($"{e.Definition.Id} is not in the content index: it is not sent");
            known.Add(ok);
        }
    }

    /// <summary>An entity outside either position field's quantizer range
    /// is not sent at all rather than sent with a clamped coordinate.</summary>
    private bool InsidePositionRange(Entity e)
    {
        var qx = wire.Quant[QuantField.PosX];
        var qy = wire.Quant[QuantField.PosY];
        return e.Position.x >= qx.Lo && e.Position.x <= qx.Hi
            && e.Position.y >= qy.Lo && e.Position.y <= qy.Hi;
    }

    public byte[] Build(Match match, in Recipient recipient, uint ackSeq)
    {
        var view = ViewPoint.For(match, recipient, options);
        CollectVisible(view);
        // Nothing is dropped until something does not fit: the first
        // encode is with every visible record.
        dropped.Clear();
        // Null means the codec refused the frame, which Trim takes as too large.
        byte[] bytes = Encode(match, view, ackSeq);
        if (bytes == null) bytes = Trim(match, view, ackSeq);
        if (bytes != null) Measure(bytes, view);
        return bytes;
    }

    private void Measure(byte[] bytes, in ViewPoint view)
    {
        Sizes.Add(Kind, bytes.Length);
        // A full frame over 1100 bytes is logged only the first time; SnapshotSizes counts every
        // one.
        if (Kind == FrameKind.Full && bytes.Length > 1100)
            WarnOnce($"full snapshots over {1100} bytes fragment " +
                $"(first: {bytes.Length} bytes for player {view.PlayerId} at tick {tick})");
        // The quantizer clamp counters are read after each encode; any field with a nonzero count
        // is warned about once.
        if (wire.Stats.Total == 0) return;
        for (int f = 0; f < QuantTable.FieldCount; f++)
            if (wire.Stats[(QuantField)f] > 0)
                WarnOnce($"quantizer {(QuantField)f} clamped a value or a NaN (first by tick {tick})");
    }

    private void CollectVisible(in ViewPoint view)
    {
        visible.Clear();
        visibleSlots.Clear();
        for (int i = 0; i < sorted.Count; i++)
            if (known[i] && Visibility.Allows(view, sorted[i])) { visible.Add(sorted[i]); visibleSlots.Add(i); }
        CapEntityCount(view);
    }

    /// <summary>The id fields hold 1023. When more entities are visible than
    /// that, the excess is dropped from the farthest non-fighter actors.</summary>
    private void CapEntityCount(in ViewPoint view)
    {
        // Example: 1030 visible entities give an excess of 7, so the 7 farthest non-fighters are
        // removed. If fewer non-fighters exist, the count can stay above 1023.
        int excess = visible.Count - 1023;
        if (excess <= 0) return;
        foreach (var e in FarthestActors(view, excess)) dropped.Add(e.Id);
        RemoveDropped();
        // Dropped is cleared because the capped entities were removed from visible itself; Build
        // clears it again anyway.
        dropped.Clear();
    }

    private byte[] Encode(Match match, in ViewPoint view, uint ackSeq)
    {
        Fill(match, view, ackSeq);
        return SnapshotCodec.TryEncode(frame, wire, out var bytes) ? bytes : null;
    }

    /// <summary>The wire view of the world for one recipient, rebuilt for
    /// every recipient.</summary>
    private void Fill(Match match, in ViewPoint view, uint ackSeq)
    {
        // Clear empties every array without releasing it: the frame is
        // refilled for each recipient, and its events belong to the
        // view they were selected for.
        frame.Clear();
        frame.Kind = Kind;
        frame.Tick = (uint)tick;
        frame.AckInputSeq = ackSeq;
        if (Kind == FrameKind.Full)
        {
            FillHeader(match);
            FillOwn(view);
            FillEntities(view);
            FillWatched(view);
            FillModeHud(match, view);
        }
        else
            FillPoses();
        // Events are selected for every kind of frame, after the entities, per view and per
        // acknowledged input.
        events.Select(tick, view, ackSeq, world, frame.Events);
    }

    private void FillHeader(Match match)
    {
        frame.State = match.State;
        // Clamped to the ranges the wire fields carry: timer 0 to 1023, winning team 0 to 6,
        // sixtieths 0 to 59.
        frame.Timer = Mathf.Clamp(match.Timer, 0, 1023);
        frame.HasWinner = match.State == MatchState.GameOver || match.State == MatchState.Win;
        frame.WinTeam = frame.HasWinner ? Mathf.Clamp((int)match.WinTeam, 0, 6) : 0;
        // Teams 0 to 6 are sent only when the match has a score for them; a team without one is
        // left out, not sent as zero.
        for (int t = 0; t < 7; t++)
            if (match.Scores.TryGetValue((Team)t, out int score))
                frame.Scores.Add(new NoQuarter.Net.TeamScore(t, score,
                    Mathf.Clamp(match.ScoreSixtieths.TryGetValue((Team)t, out int sixtieths) ? sixtieths : 0,
                        0, 59)));
        var r = match.World.Ring;
        frame.HasRing = r.Active;
        if (r.Active) { frame.RingX = r.Center.x; frame.RingY = r.Center.y; frame.RingRadius = r.Radius; }
        FillStats(match);
    }

    /// <summary>The stats travel when they have changed (at most every 30 ticks)
    /// and at least every 180 ticks (every 30 once the match is over). The
    /// decision is made once per tick: the builder runs per recipient, and every
    /// one of them must carry the same summary.</summary>
    private void FillStats(Match match)
    {
        if (statsTick != tick)
        {
            statsTick = tick;
            int age = tick - statsSentTick;
            // A negative age, such as the first tick after the initial sent tick of int.MinValue /
            // 2 or a tick counter that went back, always sends. A version change waits until 30
            // ticks have passed.
            statsDue = age < 0 || age >= (match.State == MatchState.GameOver || match.State == MatchState.Win ? 30 : 180)
                || match.Stats.Version != statsSentVersion && age >= 30;
            if (statsDue)
            {
                stats.Fill(match, wire.Index.Actors);
                statsSentTick = tick;
                statsSentVersion = match.Stats.Version;
            }
        }
        if (!statsDue) return;
        frame.HasStats = true;
        // Copied rather than shared, since the frame is cleared and refilled for every recipient.
        frame.Stats.CopyFrom(stats);
    }

    private void FillOwn(in ViewPoint view)
    {
        frame.OwnFighterId = view.Own?.Id ?? 0;
        // The camera's target travels next to the fighter it is for.
        frame.ViewTargetId = view.Own?.ViewTargetId ?? 0;
        // The origin the fighter aims from.
        frame.AimOriginId = view.Own?.AimOriginId ?? 0;
    }

    private void FillEntities(in ViewPoint view)
    {
        for (int i = 0; i < visible.Count; i++)
        {
            var e = visible[i];
            if (dropped.Contains(e.Id)) continue;
            // Records are looked up through the sorted slot, since visible is a subset of sorted.
            var record = records[visibleSlots[i]];
            // The cursor depends on the view, so it is set on this copy of the shared record,
            // never on the shared one.
            if (e is Fighter f) SetCursor(view, f, ref record);
            frame.Entities.Add(record);
        }
    }

    private static void SetCursor(in ViewPoint view, Fighter f, ref EntityRecord record)
    {
        record.Cursor = Visibility.CursorOf(view, f);
        record.CursorX = f.Cursor.x;
        record.CursorY = f.Cursor.y;
    }

    private void FillWatched(in ViewPoint view)
    {
        // A private camera shows the watched fighter; otherwise only the own fighter, and a
        // non-combatant's own fighter gets no watched block.
        var watched = view.Private ? view.Watched : (view.Own != null && !view.Own.Def.NonCombatant ? view.Own : null);
        // No watched block for a fighter the frame does not carry, for instance one that was
        // trimmed.
        if (watched == null || frame.IndexOfEntity(watched.Id) < 0) return;
        frame.HasWatched = true;
        frame.Watched = EntityRecords.Watched(watched);
        var cells = hud.Of(watched);
        if (cells == null) return;
        frame.HasHud = true;
        frame.Hud.AddRange(cells);
    }

    private void FillModeHud(Match match, in ViewPoint view)
    {
        if (!modeHud.Active) return;
        var watched = view.Private && view.Watched != null ? view.Watched : view.Own;
        // -1 means no team, for a missing watcher or a non-combatant.
        int watchedTeam = watched != null && !watched.Def.NonCombatant ? (int)watched.Team : -1;
        var cells = modeHud.For(match, view.PlayerId, watchedTeam);
        if (cells == null) return;
        frame.HasModeHud = true;
        frame.ModeHud.AddRange(cells);
    }

    private void FillPoses()
    {
        for (int i = 0; i < visible.Count; i++)
        {
            var e = visible[i];
            if (dropped.Contains(e.Id)) continue;
            frame.Poses.Add(EntityRecords.Pose(e, grids[visibleSlots[i]]));
        }
    }

    /// <summary>
    /// When a frame does not fit: a full frame first drops the actors' looks.
    /// If that is not enough, the farthest actors are dropped, doubling the
    /// count each round; fighters are never among them.
    /// </summary>
    private byte[] Trim(Match match, in ViewPoint view, uint ackSeq)
    {
        Sizes.Trimmed++;
        WarnOnce($"snapshots over {16384} bytes " +
            $"(first: player {view.PlayerId}, tick {tick}): actors' looks and the farthest actors are left out");
        if (Kind == FrameKind.Full)
        {
            StripActorLooks(match, view, ackSeq);
            if (SnapshotCodec.TryEncode(frame, wire, out var stripped))
                return stripped;
        }
        // Example: keep runs 8, 16, 32 and so on while it stays no more than twice the visible
        // count, so the last round drops every non-fighter.
        for (int keep = 8; keep <= visible.Count * 2; keep *= 2)
        {
            dropped.Clear();
            foreach (var e in FarthestActors(view, keep)) dropped.Add(e.Id);
            Fill(match, view, ackSeq);
            // Fill rebuilds the records with their looks, so a full frame is stripped again each
            // round.
            if (Kind == FrameKind.Full) StripActorLooks();
            if (SnapshotCodec.TryEncode(frame, wire, out var small))
                return small;
        }
        // Null reaches the caller, and Measure is skipped for it.
        log.Error($"[Match] a snapshot for player {view.PlayerId} at tick {tick} does not fit even without actors");
        return null;
    }

    private void StripActorLooks(Match match, in ViewPoint view, uint ackSeq)
    {
        Fill(match, view, ackSeq);
        StripActorLooks();
    }

    private void StripActorLooks()
    {
        for (int i = 0; i < frame.Entities.Count; i++)
        {
            var record = frame.Entities[i];
            if (!record.IsActor) continue;
            record.Look = LookMask.None;
            // Clearing the look and overlays keeps the actor and its position in the frame.
            record.Overlays = null;
            frame.Entities[i] = record;
        }
    }

    /// <summary>The visible non-fighters farthest from the watched (or own) fighter, up to <paramref name="count"/>.</summary>
    private System.Collections.Generic.List<Entity> FarthestActors(in ViewPoint view, int count)
    {
        // Distance is measured from the watched fighter, then the own one, then the world's centre
        // when the recipient has neither.
        Vector2 from = view.Watched?.Position ?? view.Own?.Position ?? world.Config.Bounds.center;
        var ranked = new System.Collections.Generic.List<Entity>();
        foreach (var e in visible)
            if (!e.IsFighter) ranked.Add(e);
        // Descending squared distance: the farthest come first, so the range below keeps them.
        ranked.Sort((a, b) => (b.Position - from).sqrMagnitude.CompareTo((a.Position - from).sqrMagnitude));
        if (ranked.Count > count) ranked.RemoveRange(count, ranked.Count - count);
        return ranked;
    }

    private void RemoveDropped()
    {
        // Walks backwards so RemoveAt does not shift entries not yet checked, and keeps
        // visibleSlots aligned.
        for (int i = visible.Count - 1; i >= 0; i--)
            if (dropped.Contains(visible[i].Id)) { visible.RemoveAt(i); visibleSlots.RemoveAt(i); }
    }

    /// <summary>A warning is logged once per message shape (up to 100 shapes):
    /// the shape is the message up to its first parenthesis, so a warning with
    /// per-tick details is logged once instead of every tick.</summary>
    private void WarnOnce(string message)
    {
        int p = message.IndexOf('(');
        // A parenthesis at index 0 does not count, so the whole message is the shape.
        string shape = p > 0 ? message.Substring(0, p) : message;
        // Once 100 shapes are known, new shapes are never logged.
        if (warned.Count < 100 && warned.Add(shape)) log.Warn("[Match] " + message);
    }
}

/// <summary>
/// The sizes of the snapshots sent: a histogram per frame kind, so the
/// percentiles do not need the packets themselves, plus how often a full
/// frame went over one datagram and how often trimming ran.
/// </summary>
public sealed class SnapshotSizes
{
    /// <summary>
    /// One slot per byte size 0 to 16384, one array per frame kind indexed by the kind's value.
    /// </summary>
    private readonly long[][] histogram = { new long[16385],
                                            new long[16385] };
    private readonly long[] count = new long[2];
    private readonly long[] total = new long[2];
    private readonly int[] max = new int[2];

    /// <summary>How many full snapshots went over one datagram's worth.</summary>
    public long Fragmented { get; private set; }

    /// <summary>How often a frame had to be trimmed to fit.</summary>
    public long Trimmed { get; set; }

    public void Add(FrameKind kind, int bytes)
    {
        int k = (int)kind;
        // Sizes are clamped into the histogram range, so a larger frame counts as 16384 in the
        // histogram, the total and the max.
        bytes = Math.Max(0, Math.Min(bytes, 16384));
        histogram[k][bytes]++;
        count[k]++;
        total[k] += bytes;
        if (bytes > max[k]) max[k] = bytes;
        if (kind == FrameKind.Full && bytes > 1100) Fragmented++;
    }

    public long Count(FrameKind kind) => count[(int)kind];
    public long TotalBytes(FrameKind kind) => total[(int)kind];
    public int Max(FrameKind kind) => max[(int)kind];
    public double Mean(FrameKind kind) => count[(int)kind] == 0 ? 0d : (double)total[(int)kind] / count[(int)kind];

    /// <summary>The smallest size that the given fraction of snapshots does not exceed, from the histogram.</summary>
    public int Percentile(FrameKind kind, double fraction)
    {
        long n = count[(int)kind];
        if (n == 0) return 0;
        // The rank is at least 1. Example: 10 snapshots at fraction 0.95 give rank ceil(9.5) = 10,
        // the largest.
        long rank = Math.Max(1, (long)Math.Ceiling(fraction * n));
        long seen = 0;
        var h = histogram[(int)kind];
        for (int s = 0; s < h.Length; s++)
        {
            seen += h[s];
            if (seen >= rank) return s;
        }
        // Reached only if a fraction above 1 asks for a rank past the count.
        return max[(int)kind];
    }

    public override string ToString()
        => $"full p50 {Percentile(FrameKind.Full, 0.5)} / p95 {Percentile(FrameKind.Full, 0.95)} / max {Max(FrameKind.Full)} B, " +
           $"pose p50 {Percentile(FrameKind.Pose, 0.5)} / p95 {Percentile(FrameKind.Pose, 0.95)} / max {Max(FrameKind.Pose)} B, " +
           $"{Fragmented} fragmented, {Trimmed} trimmed";
}

/// <summary>The knobs the visibility rules read.</summary>
public sealed class VisibilityOptions
{
    /// <summary>Whether actors already sent once are sent again.</summary>
    public bool SendStaticsInSnapshots;

    /// <summary>The radius of the circle a blinded fighter can see.</summary>
    public float BlindRadius = 126f;

    /// <summary>Extra reach added to the blind circle, on top of each
    /// entity's own half size.</summary>
    public float BlindSlack = 32f;

    /// <summary>Half of the camera's visible area, in world units. The AOI rectangle
    /// is this much to either side of the watched fighter's position, widened by
    /// <see cref="AoiMargin"/>.</summary>
    public float ViewHalfWidth = 6400f;
    public float ViewHalfHeight = 3600f;
    public float AoiMargin = 400f;

    /// <summary>Added to the world's stealth shadow radius when it is positive.</summary>
    public float StealthShadowSlack = 32f;
}

/// <summary>Who one connection's snapshot describes: the client it goes to,
/// the fighter it acts as, the fighter its camera watches and the limits of
/// what it may see. Computed once per connection per tick.</summary>
public readonly struct ViewPoint
{
    public readonly ushort PlayerId;

    /// <summary>The recipient's live fighter (null when it has none or it is dead):
    /// always visible to itself.</summary>
    public readonly Fighter Own;

    /// <summary>Who the recipient's camera follows: its own fighter, or the
    /// live fighter its view target names.</summary>
    public readonly Fighter Watched;

    /// <summary>The watched fighter is a ghost, so the camera looks at
    /// the ghost world.</summary>
    public readonly bool GhostWorld;

    /// <summary>The camera is the watched fighter's own: it is the recipient's
    /// fighter, or the recipient is in a spectator slot.</summary>
    public readonly bool Private;

    /// <summary>Whether the recipient's own fighter is blinded, and where its
    /// circle of sight is centred: its own position when blind, its cursor when
    /// only the cursor is.</summary>
    public readonly bool Blind;
    public readonly Vector2 BlindCenter;
    public readonly float BlindRadius;
    public readonly float BlindSlack;

    /// <summary>An entity outside this rectangle is not sent (the own and the
    /// watched fighter always are). Without it nothing is culled.</summary>
    public readonly bool Culls;
    public readonly Rect Aoi;

    /// <summary>How far a stealthed fighter's shadow may reach
    /// (<see cref="Fighter.StealthShadowShowsTo"/>): zero when the world has no
    /// shadow radius.</summary>
    public readonly float ShadowReach;

    /// <summary>Whether actors already sent once are sent again.</summary>
    public readonly bool SendsStatics;

    private ViewPoint(ushort playerId, Fighter own, Fighter watched, bool inSpectatorSlot,
                      Rect? aoi, VisibilityOptions options, float shadowRadius)
    {
        PlayerId = playerId;
        Own = own;
        Watched = watched;
        GhostWorld = watched != null && watched.IsGhost;
        // Private needs a watched fighter: a spectator slot without one is not private.
        Private = watched != null && (ReferenceEquals(watched, own) || inSpectatorSlot);
        Blind = own != null
            && (own.TickViewFlags.Contains("blind")
                || own.TickViewFlags.Contains("blind_cursor"));
        BlindCenter = own == null ? Vector2.zero
            : own.TickViewFlags.Contains("blind") ? own.Position : own.Cursor;
        BlindRadius = options.BlindRadius;
        BlindSlack = options.BlindSlack;
        Culls = aoi != null;
        Aoi = aoi ?? new Rect();
        // Zero reach means no shadow radius; the slack is added only to a positive one.
        ShadowReach = shadowRadius > 0f ? shadowRadius + options.StealthShadowSlack : 0f;
        SendsStatics = options.SendStaticsInSnapshots;
    }

    /// <summary>One view per connection this tick: the recipient's live fighter,
    /// the fighter it watches, and the area of interest about that one.</summary>
    public static ViewPoint For(Match match, in Recipient recipient, VisibilityOptions options)
    {
        var own = match.FindPlayer(recipient.PlayerId)?.Fighter;
        // A dead fighter counts as none, so it neither watches nor is always sent.
        if (own != null && own.IsDead) own = null;
        Fighter watched = WatchedBy(match.World, own);
        return new ViewPoint(
            recipient.PlayerId, own, watched, recipient.InSpectatorSlot,
            AreaOfInterest(match.World, watched, options), options, match.World.Config.StealthShadowRadius);
    }

    /// <summary>What the recipient's camera is pointed at: its own fighter,
    /// or the one its view target names, falling back to its own when
    /// there is none or it is dead.</summary>
    private static Fighter WatchedBy(World world, Fighter own)
    {
        if (own == null) return null;
        if (own.ViewTargetId == 0) return own;
        return world.Find(own.ViewTargetId) is Fighter f && !f.IsDead ? f : own;
    }

    /// <summary>The rectangle about the watched fighter: the view's half size plus
    /// the margin to either side. Null when the whole world fits in it or nobody
    /// is watched.</summary>
    private static Rect? AreaOfInterest(World world, Fighter watched, VisibilityOptions options)
    {
        float hw = options.ViewHalfWidth + options.AoiMargin;
        float hh = options.ViewHalfHeight + options.AoiMargin;
        var bounds = world.Config.Bounds;
        // Example with the defaults: 6800 by 4000 half sizes, so a world up to 13600 by 8000 is
        // never culled.
        if (bounds.width <= 2f * hw && bounds.height <= 2f * hh)
            return null; // The whole world fits in the rectangle: nothing is cut away.
        if (watched == null) return null;
        return Rect.MinMaxRect(watched.Position.x - hw, watched.Position.y - hh,
            watched.Position.x + hw, watched.Position.y + hh);
    }
}

/// <summary>
/// What a recipient's snapshot may carry: the rules for blindness, the area
/// of interest, teams, ghosts and stealth, applied per entity against one
/// <see cref="ViewPoint"/>.
/// </summary>
public static class Visibility
{
    public static bool Allows(in ViewPoint v, Entity e)
    {
        if (e.IsDead) return false;
        // An actor already sent once is skipped unless statics are resent; emitters do not take
        // this check.
        if (e is Actor a && a.SentOnce && !v.SendsStatics) return false;
        return AllowsAlive(v, e, shadows: true);
    }

    /// <summary>An emitter's visibility for the things it emits: the same rules,
    /// without stealth shadows.</summary>
    public static bool AllowsEmitter(in ViewPoint v, Entity emitter) => AllowsAlive(v, emitter, shadows: false);

    private static bool AllowsAlive(in ViewPoint v, Entity e, bool shadows)
    {
        // Blindness comes first: even the watched fighter is hidden outside the circle, and only
        // the own fighter is exempt.
        if (v.Blind && !ReferenceEquals(e, v.Own) && !InsideBlindCircle(v, e)) return false;
        if (v.Culls && !Inside(v.Aoi, e.Position)
            && !ReferenceEquals(e, v.Own) && !ReferenceEquals(e, v.Watched))
            return false;
        if (e is Fighter f)
        {
            if (ReferenceEquals(f, v.Own)) return true;
            if (f.Def.NonCombatant) return false;
            // The watched fighter is sent when the camera is private or it is
            // on the recipient's team.
            if (ReferenceEquals(f, v.Watched) && (v.Private || v.Own != null && f.Team == v.Own.Team))
                return true;
            // Outside the cases above, a fighter is seen only from its own world, ghost or living.
            if (v.GhostWorld != f.IsGhost) return false;
            if (v.Own != null && !v.Own.Def.NonCombatant && f.Team == v.Own.Team) return true;
            if (!f.IsVisible)
                return shadows
                    && f.StealthShadowShowsTo(v.Watched, f.Position, v.Watched?.Position ?? Vector2.zero, v.ShadowReach);
            return true;
        }
        // In the ghost world only actors marked ghost-visible show.
        if (v.GhostWorld && (e is not Actor ga || !ga.Def.GhostVisible))
            return false;
        return e.IsVisible && e.SeenBy(v.Own);
    }

    /// <summary>How the recipient draws this fighter's cursor: the fighter's own
    /// line and cursor flags, plus its cursor when it is the watched fighter of a
    /// recipient whose own fighter is a non-combatant or a ghost. Ghosts show
    /// nothing.</summary>
    public static CursorMode CursorOf(in ViewPoint v, Fighter f)
    {
        if (f.IsGhost || v.GhostWorld) return CursorMode.None;
        var mode = CursorMode.None;
        if (f.TickViewFlags.Contains("cursor_line")) mode |= CursorMode.Line;
        if (f.TickViewFlags.Contains("show_cursor")) mode |= CursorMode.Show;
        // A reference comparison against the own fighter, so a recipient watching another fighter
        // sees its cursor.
        if (ReferenceEquals(f, v.Watched) && f != v.Own
            && (v.Own?.Def.NonCombatant == true || v.Own?.IsGhost == true)) mode |= CursorMode.Show;
        return mode;
    }

    private static bool Inside(Rect r, Vector2 p)
        => p.x >= r.xMin && p.x <= r.xMax && p.y >= r.yMin && p.y <= r.yMax;

    /// <summary>A blinded fighter sees only what stands in its circle: the
    /// blind radius plus the slack, widened by the entity's own half size
    /// (its hit box's half diagonal).</summary>
    private static bool InsideBlindCircle(in ViewPoint v, Entity e)
    {
        var h = e.HitBox;
        float halfSize = Mathf.Sqrt(h.HalfWidth * h.HalfWidth + h.HalfLength * h.HalfLength);
        // A non-finite half size adds nothing, so a broken hit box does not widen the circle
        // without bound.
        float range = v.BlindRadius + v.BlindSlack + (SimLimits.IsFinite(halfSize) ? halfSize : 0f);
        // Compared squared. Example: 126 + 32 + 5 = 163, so squared distances up to 26569 are
        // inside.
        return (e.Position - v.BlindCenter).sqrMagnitude <= range * range;
    }
}
