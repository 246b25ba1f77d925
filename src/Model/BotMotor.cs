using System.Collections.Generic;
using UnityEngine;

namespace NoQuarter.Model;

/// <summary>
/// From a desired world direction to eight-way key bits and an aim point: the keys are the
/// direction rounded to an octant and held.
/// </summary>
internal sealed class BotMotor
{
    private const float Octant = Mathf.PI / 4f;
    private const float WallMargin = 120f, RingMargin = 140f;
    private const int DodgeWindow = 26;
    /// <summary>Below this a motive presses no key.</summary>
    private const float KeyThreshold = 0.22f;
    /// <summary>How far a goal may move before the route is redrawn.</summary>
    private const float ReplanMove = 96f;
    private const int ReplanTicks = 90;
    private const int MinReplanTicks = 10;
    private const float WaypointReach = 40f;
    /// <summary>How close a threat may pass and still be walked around, and how close it is
    /// pushed against at full strength.</summary>
    private const float SkirtBand = 48f, SkirtEdge = 14f;
    /// <summary>How long a chosen way round stays fixed, so the bot does not reverse with every
    /// change of the threat's line. In ticks.</summary>
    private const int SkirtMemoryTicks = 30;
    private readonly PlayerBot bot;

    private int octant = -1, keyChangedAt = -1000;
    private int strafeSign = 1, strafeUntil;
    private int forcedFlipAt = -1000;

    private Vector2 roamPoint;
    private int roamUntil = -1, pauseUntil;
    private Vector2 home;
    private bool hasHome;

    private Vector2 stuckAnchor;
    private int stuckCheckAt;
    private int stuckCount;
    private Vector2 escapeDir;
    private int escapeUntil = -1;
    /// <summary>The answer for the threat being dodged, kept while it is the same one, so the
    /// bot keeps dodging away from the thing rather than from where it has got to.</summary>
    private Actor dodgeActor;
    private Fighter dodgeOwner;
    private Vector2 dodgeDir;
    private int avoidSign = 1;

    private bool hasGoal;
    private Vector2 goal;
    private float goalReach;
    private int skirtSign = 1, skirtAt = -1000;
    private bool skirtTurned, skirtSqueezed;
    private readonly List<Vector2> path = new();
    private int pathNext;
    private int pathPlannedAt = -1000;
    private Vector2 pathGoal;

    private bool aimReady;
    private float aimAngle, aimDist = 120f, noise;
    private int aimSubject = -1, aimSubjectSince;

    public BotMotor(PlayerBot bot) => this.bot = bot;

    public void Reset()
    {
        octant = -1;
        keyChangedAt = -1000;
        roamUntil = -1;
        escapeUntil = -1;
        stuckCount = 0;
        dodgeActor = null;
        dodgeOwner = null;
        aimReady = false;
        // The bot wanders around wherever it comes to rest, so a match starts it from where it stands.
        hasHome = false;
        strafeSign = bot.Personality.StrafeSign;
        skirtSign = strafeSign;
        skirtAt = -1000;
        skirtTurned = skirtSqueezed = false;
        path.Clear();
        pathPlannedAt = -1000;
    }

    public InputFrame Produce()
    {
        Vector2 pos = bot.Self.Position;
        // home is taken on the first frame after Reset.
        if (!hasHome) { home = pos; hasHome = true; }
        Vector2 desired = Desired(pos, out bool urgent);
        Quantize(desired, urgent, out float mx, out float my);
        Vector2 aim = Aim(pos, out float facing);
        return new InputFrame { MoveX = mx, MoveY = my, Aim = aim, Facing = facing,
            Action = bot.Mode == BotMode.Command ? bot.Intent.Action : 0,
        };
    }

    // --- Movement ---

    private Vector2 Desired(Vector2 pos, out bool urgent)
    {
        urgent = false;
        // The goal is set afresh each tick; only point moves, stance and standing set it, and
        // Skirt reads it.
        hasGoal = false;
        bool wantedPoint = false;
        BotIntent cmd = bot.Intent;
        Vector2 seek = Vector2.zero;

        switch (bot.Mode)
        {
            case BotMode.Lobby:
            case BotMode.Idle:
                seek = Wander(pos, home, 260f, 0.55f);
                break;
            case BotMode.Ghost:
                seek = Wander(pos, bot.World.Config.Bounds.center, 420f, 0.8f, aroundWalls: false);
                break;
            case BotMode.Locked:
                // Locked skips every other motive, unsticking included.
                return Vector2.zero;
            default:
                if (bot.Mode is BotMode.Disabled || cmd.Move == BotMoveMode.None)
                { seek = Stance(pos); break; }
                if (cmd.Move == BotMoveMode.Direction)
                    seek = SimMath.NormalizeOrZero(cmd.MoveVector);
                else if (cmd.Move == BotMoveMode.Point)
                {
                    seek = Arrive(pos, cmd.MoveVector);
                    SetGoal(cmd.MoveVector, 12f);
                    wantedPoint = seek == Vector2.zero;
                }
                else
                { seek = Vector2.zero; SetGoal(pos, 0f); }
                break;
        }

        bool freeChoice = bot.Mode is BotMode.Command or BotMode.Disabled;
        if (freeChoice)
        {
            // Zones and allies are added before the dodge so it damps them. Walls and the ring
            // come after and are never damped.
            seek += Zones(pos) + Allies(pos);
            if (!cmd.NoDodge && Dodge(pos, out Vector2 away))
            { seek = seek * 0.3f + away * 2.2f; urgent = true; }
        }
        seek += Walls(pos) + Ring(pos);
        // A dodge already in progress is not bent by skirting.
        if (freeChoice && !urgent) seek = Skirt(pos, seek, out urgent);
        // Escape overrides every motive, and obstacle avoidance runs last so it bends the escape
        // too.
        seek = Unstick(pos, seek);
        seek = AvoidObstacles(pos, seek);
        // The point has been reached, so the key is released at once rather than held past it.
        if (wantedPoint && seek.magnitude < KeyThreshold) urgent = true;
        return seek;
    }

    /// <summary>Hold a distance from the target and strafe around it.</summary>
    private Vector2 Stance(Vector2 pos)
    {
        BotTrack t = bot.Target;
        if (t is null) return Wander(pos, bot.World.Config.Bounds.center, 500f, 0.9f);
        Vector2 to = t.Position - pos;
        float d = to.magnitude;
        if (d < 1f) return new Vector2(strafeSign, 0);
        Vector2 inward = to / d;

        BotStyle style = bot.Style;
        float aggression = Mathf.Clamp01(bot.Skill.Aggression + bot.Personality.Aggression);
        // The range a tactic asks for is taken as it is; otherwise the style's range, scaled by
        // the personality and closed in by aggression.
        float desired = bot.Intent.Range >= 0
            ? bot.Intent.Range
            : style.Range * bot.Personality.RangeScale * (1.15f - aggression * 0.3f);
        SetGoal(t.Position, desired);
        // The band is widened to at least ±20 around the desired range, so that range always lies
        // inside it.
        float minRange = Mathf.Min(style.MinRange, desired - 20f);
        float maxRange = Mathf.Max(style.MaxRange, desired + 20f);

        // Beyond maxRange close in fully, inside minRange back off fully, otherwise scale. For
        // example, desired 200 with band 150..250 at d = 230: 30 / max(30, 50) · 0.85 = 0.51.
        float range = d > maxRange ? 1f : d < minRange ? -1f
            : Mathf.Clamp((d - desired) / Mathf.Max(30f, (maxRange - minRange) * 0.5f), -1f, 1f) * 0.85f;
        if (range > -0.9f && d > 60f)
        {
            // The way to the target steers round what is in between.
            Vector2 route = Steer(pos, t.Position);
            // Steer returns the target itself when the line is open or no route exists, so a
            // differing point means a waypoint is being followed.
            if (route != t.Position) return SimMath.NormalizeOrZero(route - pos);
        }

        if (bot.Tick >= strafeUntil) FlipStrafe(false);
        Vector2 sideways = new Vector2(-inward.y, inward.x) * strafeSign;
        float weave = style.Strafe;
        if (d > maxRange + 80f)
        {
            var subjectTactics = bot.Knowledge?.Tactics(t.Fighter.Def.Id)?.Style;
            // Far out of range, a melee opponent is approached almost straight, while others are
            // approached weaving.
            weave = subjectTactics is { Melee: true } ? 0.15f : 0.9f * bot.Personality.Weave;
        }
        // A wall or an obstacle to the side flips the strafe rather than running into it.
        if (bot.WallDistance(pos + sideways * 90f) < WaypointReach || bot.Senses.Blocked(pos + sideways * 60f, bot.Self.HitBox.Radius))
            FlipStrafe(forced: true);
        // Out of view the sidestep is damped.
        if (!t.Visible) weave *= 0.3f;
        // The direction is recomputed rather than reusing sideways, so a flip made just above
        // takes effect this tick.
        return inward * range + new Vector2(-inward.y, inward.x) * strafeSign * weave;
    }

    /// <summary>A flip of the bot's own choosing comes up some of the time rather than every time,
    /// and a forced flip waits a short while rather than reversing on every tick a wall refuses.</summary>
    /// <param name="forced">True when a wall refused the current strafe direction, not a flip of the bot's own choosing.</param>
    private void FlipStrafe(bool forced)
    {
        if (forced)
        {
            // A forced flip happens at most once per 20 ticks. A forced flip always reverses; a
            // chosen one reverses 75% of the time.
            if (bot.Tick - forcedFlipAt < 20) return;
            forcedFlipAt = bot.Tick;
        }
        strafeSign = forced || bot.Random.Value() < 0.75f ? -strafeSign : strafeSign;
        BotPersonality persona = bot.Personality;
        strafeUntil = bot.Tick + bot.Random.Range(persona.StrafeMin, persona.StrafeMax + 1);
    }

    /// <summary>Walk toward a point, steering round a wall rather than into it; close up the last bit so key-holding does not circle it.</summary>
    private Vector2 Arrive(Vector2 pos, Vector2 point, bool aroundWalls = true)
    {
        if (aroundWalls)
        {
            Vector2 route = Steer(pos, point);
            if (route != point) return SimMath.NormalizeOrZero(route - pos);
        }
        Vector2 to = point - pos;
        float d = to.magnitude;
        if (d < 12f) return Vector2.zero;
        // Stops inside 12. The scale reaches 1 from 28 on; for example d = 20 gives 0.8.
        return to / d * Mathf.Clamp01(d / WaypointReach + 0.3f);
    }

    /// <summary>The next stopping-point along the way to a goal, which is the goal itself when the
    /// way is straight, so a bot that can see where it is going is unaffected by the navigation.
    /// The route is followed a waypoint at a time, and a new one is only drawn when the goal has
    /// moved on or the one being followed has gone stale.</summary>
    private Vector2 Steer(Vector2 pos, Vector2 goal)
    {
        var grid = bot.World.Navigation.Grid(bot.Self.HitBox.Radius);
        // Clearing here means the next blocked line replans straight away.
        if (grid is null || grid.LineOpen(pos, goal)) { path.Clear(); return goal; }

        bool replan = path.Count == 0
            || (goal - pathGoal).sqrMagnitude > ReplanMove * ReplanMove
            || bot.Tick - pathPlannedAt > ReplanTicks
            || !grid.LineOpen(pos, path[pathNext], 255);
        // Even a stale route is redrawn at most once per MinReplanTicks, so for a few ticks a
        // blocked waypoint may still be followed. The -1000 start allows the first plan at once.
        if (replan && bot.Tick - pathPlannedAt >= MinReplanTicks)
        {
            pathPlannedAt = bot.Tick;
            pathGoal = goal;
            pathNext = 0;
            if (!grid.FindPath(pos, goal, path)) path.Clear();
        }
        if (path.Count == 0) return goal;

        // Skip waypoints already reached or whose successor is in straight view; this never passes
        // the last one.
        while (pathNext < path.Count - 1
            && ((path[pathNext] - pos).sqrMagnitude < WaypointReach * WaypointReach || grid.LineOpen(pos, path[pathNext + 1])))
            pathNext++;
        return path[pathNext];
    }

    /// <summary>Drift between random points around a centre, pausing now and then.</summary>
    private Vector2 Wander(Vector2 pos, Vector2 center, float radius, float pace, bool aroundWalls = true)
    {
        if (bot.Tick < pauseUntil) return Vector2.zero;
        if (roamUntil < 0 || bot.Tick >= roamUntil || (roamPoint - pos).magnitude < 24f)
        {
            // The first pick after a reset never pauses.
            if (roamUntil >= 0 && bot.Random.Value() < 0.45f)
                pauseUntil = bot.Tick + bot.Random.Range(30, 110);
            var bounds = bot.World.Config.Bounds;
            // Up to eight tries; if all are blocked, the last candidate is kept anyway.
            for (int i = 0; i < 8; i++)
            {
                Vector2 candidate = center + SimMath.Direction(bot.Random.Value() * Mathf.PI * 2f) * bot.Random.Range(radius * 0.2f, radius);
                candidate = new Vector2(Mathf.Clamp(candidate.x, bounds.xMin + 80f, bounds.xMax - 80f),
                    Mathf.Clamp(candidate.y, bounds.yMin + 80f, bounds.yMax - 80f));
                roamPoint = candidate;
                if (!bot.Senses.Blocked(candidate, bot.Self.HitBox.Radius + 10f)) break;
            }
            roamUntil = bot.Tick + bot.Random.Range(90, 240);
        }
        return Arrive(pos, roamPoint, aroundWalls) * pace;
    }

    private void SetGoal(Vector2 at, float reach)
    { hasGoal = true; goal = at; goalReach = reach; }

    /// <summary>Away from a zone or line that will close, with the strength of how near it threatens.</summary>
    private Vector2 Zones(Vector2 pos)
    {
        var push = Vector2.zero;
        foreach (var threat in bot.Senses.Threats)
        {
            if (!threat.Zone && !threat.Line) continue;
            if (threat.Lasting) continue;
            if (!threat.Noticed(bot.Tick, bot.Skill.ReactionTicks)) continue;
            if (threat.Miss > WaypointReach) continue;
            // A Miss of 40 gives zero, 10 gives half the weight, and -20 or less gives the full
            // weight.
            float nearness = threat.Weight * (1f - Mathf.Clamp01((threat.Miss + 20f) / 60f));
            push += threat.AwayFrom(pos) * nearness * 1.4f;
        }
        return push;
    }

    /// <summary>Lasting threats are not walked away from: they are walked round, to a side that still
    /// keeps the way to the goal. The choice of side is remembered while the threat is up, so the
    /// bot goes round rather than weaving. A side that runs out is swapped once; when both are
    /// shut the bot is squeezed and goes through or stays back.</summary>
    /// <returns>The motive with the close threats folded in.</returns>
    private Vector2 Skirt(Vector2 pos, Vector2 desired, out bool atEdge)
    {
        atEdge = false;
        foreach (var threat in bot.Senses.Threats)
        {
            // Only a threat that stands somewhere and will still be there.
            if (!threat.Lasting || threat.Actor is null || !threat.Noticed(bot.Tick, bot.Skill.ReactionTicks)) continue;
            HitShape shape = threat.Actor.HitBox;
            // The outward normal of the area, taken from its nearest point.
            Vector2 outward = SimMath.NormalizeOrZero(pos - BotSenses.ClosestPoint(shape, pos));
            if (outward == Vector2.zero) outward = threat.AwayFrom(pos);
            if (outward == Vector2.zero) continue;
            Vector2 along = new Vector2(-outward.y, outward.x);
            float pressing = -Vector2.Dot(desired, outward);
            bool toward = true, blocked = false;
            if (hasGoal)
            {
                // How far the goal lies from the shape against how far the bot does now.
                float gain = threat.Miss
                    + BotSenses.DistanceToShape(shape, goal) - BotSenses.DistanceToShape(shape, pos);
                // The goal lies further inside than its reach allows. A hostile blast widens the
                // threat by its radius and it is treated as impassable.
                if (gain < -goalReach && threat.Blast > 0 && !threat.FromAlly) { blocked = true; gain += threat.Blast; }
                toward = gain >= 0;
            }
            bool engagedThreat = pressing > 0 && threat.Miss <= SkirtBand;
            if (engagedThreat && toward && !blocked)
            {
                // skirtAt is refreshed on every engaged tick, so a gap longer than the memory
                // means a new encounter.
                if (bot.Tick - skirtAt > SkirtMemoryTicks)
                {
                    // A different threat entirely: the way round is worked out again rather than
                    // inherited from one that has gone.
                    float lean = Vector2.Dot(desired, along);
                    // A near head-on approach (lean under 15% of the motive) keeps the previous
                    // side.
                    if (Mathf.Abs(lean) > 0.15f * desired.magnitude) skirtSign = lean > 0 ? 1 : -1;
                    skirtTurned = skirtSqueezed = false;
                }
                // A wall in that direction turns the bot the other way once; when that is shut
                // too, the bot is squeezed.
                if (!skirtSqueezed && Shut(pos, along * skirtSign))
                {
                    // The side swaps once. If that side is shut too, or a swap was already used,
                    // the bot is squeezed.
                    if (!skirtTurned && !Shut(pos, along * -skirtSign)) { skirtSign = -skirtSign; skirtTurned = true; }
                    else skirtSqueezed = true;
                }
                if (skirtSqueezed)
                {
                    // Squeezed: a hostile blast is kept further off, and anything else is only
                    // pushed out of, with no going round.
                    if (threat.Blast > 0 && !threat.FromAlly) blocked = true;
                    else toward = false;
                }
            }
            if (engagedThreat) skirtAt = bot.Tick;
            float reckoned = blocked ? threat.Miss - threat.Blast : threat.Miss;
            if (reckoned > SkirtBand) continue;
            // Edge is 1 at a reckoned 14, 0.5 at 31 and 0 at 48.
            float edge = 1f - Mathf.Clamp01((reckoned - SkirtEdge) / (SkirtBand - SkirtEdge));
            if (pressing > 0)
            {
                if (toward) desired += along * (skirtSign * pressing * edge);
                // At full edge this cancels the whole inward part of the motive.
                desired += outward * (pressing * edge);
                // Full strength makes the key change at once instead of waiting out the hold.
                if (edge >= 1) atEdge = true;
            }
            // Inside the edge an extra outward push grows to 1 when 30 further in.
            if (reckoned < SkirtEdge) desired += outward * Mathf.Clamp01((SkirtEdge - reckoned) / 30f);
        }
        return desired;
    }

    /// <summary>Walking that way runs into something solid barely ahead; over open ground it does not.</summary>
    private bool Shut(Vector2 pos, Vector2 dir)
    {
        float r = bot.Self.HitBox.Radius;
        Vector2 ahead = pos + dir * Mathf.Max(34f, bot.Self.RunSpeed * 8f);
        return bot.WallDistance(ahead) < r || bot.Senses.Blocked(ahead, r + 4f);
    }

    /// <summary>A touch of distance from friendlies, so a crowded fight is not a pile.</summary>
    private Vector2 Allies(Vector2 pos)
    {
        Vector2 push = Vector2.zero;
        foreach (var track in bot.Senses.Tracks)
        {
            // Near-coincident allies are skipped so the division stays away from zero.
            if (track.Enemy || track.Fighter.IsGhost || track.Distance > 80f || track.Distance < 0.5f) continue;
            // The push is 0.8 at contact, falling linearly to 0 at 80; for example 0.4 at 40.
            push += (pos - track.Fighter.Position) / track.Distance * (1f - track.Distance / 80f) * 0.8f;
        }
        return push;
    }

    // --- Evasion ---

    /// <summary>Get out of a threat that is arriving and cannot be waited out.</summary>
    private bool Dodge(Vector2 pos, out Vector2 away)
    {
        away = Vector2.zero;
        BotThreat threat = bot.Senses.Urgent(bot.Tick, bot.Skill.ReactionTicks, DodgeWindow, true);
        // Clearing here makes the next threat count as new.
        if (threat is null) { dodgeActor = null; dodgeOwner = null; return false; }
        // A threat's direction is resolved once and then carried while it is the same threat;
        // a new one is dodged in its own right.
        bool sameThreat = threat.Actor is not null
            ? ReferenceEquals(threat.Actor, dodgeActor)
            : dodgeActor is null && ReferenceEquals(threat.Owner, dodgeOwner);
        if (!sameThreat)
        {
            dodgeActor = threat.Actor;
            dodgeOwner = threat.Owner;
            dodgeDir = threat.AwayFrom(pos);
            // A side already walled or blocked is swapped for the other. Zones take their live
            // direction below instead of this fixed one.
            if (!threat.Zone && (bot.WallDistance(pos + dodgeDir * 70f) < 20f || bot.Senses.Blocked(pos + dodgeDir * 50f, bot.Self.HitBox.Radius)))
                dodgeDir = -dodgeDir;
            if (dodgeDir == Vector2.zero) dodgeDir = new Vector2(strafeSign, 0);
        }
        away = threat.Zone ? threat.AwayFrom(pos) : dodgeDir;
        return away != Vector2.zero;
    }

    private Vector2 Walls(Vector2 pos)
    {
        var b = bot.World.Config.Bounds;
        Vector2 push = Vector2.zero;
        float dl = pos.x - b.xMin, dr = b.xMax - pos.x, db = pos.y - b.yMin, dt = b.yMax - pos.y;
        // Quadratic: 60 from an edge gives 0.25 · 1.6 = 0.4, and the edge itself gives 1.6.
        if (dl < WallMargin) push.x += Sq(1f - dl / WallMargin);
        if (dr < WallMargin) push.x -= Sq(1f - dr / WallMargin);
        if (db < WallMargin) push.y += Sq(1f - db / WallMargin);
        if (dt < WallMargin) push.y -= Sq(1f - dt / WallMargin);
        return push * 1.6f;
    }

    private Vector2 Ring(Vector2 pos)
    {
        var ring = bot.World.Ring;
        if (!ring.Active) return Vector2.zero;
        Vector2 toward = ring.Center - pos;
        float dist = toward.magnitude, clearance = ring.Radius - dist;
        if (clearance >= RingMargin || dist < 1f) return Vector2.zero;
        Vector2 inward = toward / dist;
        // Inside the margin, a clearance of 70 pulls 0.5. Outside the ring the pull is a constant
        // 3.
        return clearance > 0 ? inward * (Sq(1f - clearance / RingMargin) * 2f) : inward * 3f;
    }

    private static float Sq(float x) => x * x;

    // --- Keys and aim ---

    /// <summary>Back off at an angle for a while when the bot has stopped moving against something.</summary>
    private Vector2 Unstick(Vector2 pos, Vector2 desired)
    {
        if (bot.Tick < escapeUntil) return escapeDir;
        if (bot.Tick >= stuckCheckAt)
        {
            stuckCheckAt = bot.Tick + 20;
            // Checked every 20 ticks: a key is held and TickSpeed exceeds 1.5, yet the bot moved
            // under 8. Two checks in a row start an escape.
            var stalledHere = octant >= 0 && bot.Self.TickSpeed > 1.5f
                && bot.Mode != BotMode.Locked
                && (pos - stuckAnchor).magnitude < 8f;
            stuckCount = stalledHere ? stuckCount + 1 : 0;
            stuckAnchor = pos;
            if (stuckCount >= 2)
            {
                stuckCount = 0;
                Vector2 back = -SimMath.NormalizeOrZero(desired);
                // The back-off is turned by up to ±1.2 rad, so repeated escapes do not retrace one
                // line.
                escapeDir = SimMath.Rotate(back == Vector2.zero ? Vector2.right : back, bot.Random.Range(-1.2f, 1.2f));
                escapeUntil = bot.Tick + bot.Random.Range(18, 36);
                // This forces a fresh roam point after escaping.
                roamUntil = -1;
                return escapeDir;
            }
        }
        return desired;
    }

    /// <summary>Swing a forward that runs into an obstacle round to either side.</summary>
    private Vector2 AvoidObstacles(Vector2 pos, Vector2 desired)
    {
        if (desired.sqrMagnitude < 0.01f || bot.Senses.Obstacles.Count == 0) return desired;
        float r = bot.Self.HitBox.Radius + 4f;
        float look = Mathf.Max(34f, bot.Self.RunSpeed * 8f);
        Vector2 dir = desired.normalized;
        if (!bot.Senses.Blocked(pos + dir * look, r)) return desired;

        // Tries 45°, 90° and 135°, the side that last worked first, so the bot keeps turning the
        // same way.
        for (int step = 1; step <= 3; step++)
            for (int side = 0; side < 2; side++)
            {
                int sign = side == 0 ? avoidSign : -avoidSign;
                Vector2 alt = SimMath.Rotate(dir, sign * step * Octant);
                if (!bot.Senses.Blocked(pos + alt * look, r))
                {
                    avoidSign = sign;
                    return alt * desired.magnitude;
                }
            }
        // With every side blocked, back away at 0.6, which is above KeyThreshold.
        return -dir * 0.6f;
    }

    /// <summary>Snap to eight directions and hang on to them, so the key does not judder.</summary>
    private void Quantize(Vector2 desired, bool urgent, out float mx, out float my)
    {
        int target = -1;
        if (desired.magnitude >= KeyThreshold)
        {
            float angle = Mathf.Atan2(desired.y, desired.x);
            // Atan2 gives -π..π, so this yields -4..4, and C#'s % keeps the sign. For example,
            // -3π/4 gives -3, which becomes 5 below, and both π and -π give octant 4.
            target = Mathf.RoundToInt(angle / Octant) % 8;
            if (target < 0) target += 8;
            // Hysteresis: the held octant stays while the motive is within half an octant plus 0.2
            // rad of it, about 0.59 rad rather than 0.39, so a motive on a boundary does not
            // flicker between two keys.
            if (octant >= 0 && target != octant && Mathf.Abs(SimMath.AngleDelta(octant * Octant, angle)) < Octant * 0.5f + 0.2f)
                target = octant;
        }
        // A change, including letting go (-1), waits KeyHoldTicks unless urgent. keyChangedAt
        // starting at -1000 lets the first press through at once.
        if (target != octant && (urgent || bot.Tick - keyChangedAt >= bot.Skill.KeyHoldTicks))
        {
            octant = target;
            keyChangedAt = bot.Tick;
        }
        mx = my = 0;
        if (octant < 0) return;
        Vector2 dir = SimMath.Direction(octant * Octant);
        // A diagonal has both components near 0.707 and presses two keys. A cardinal's other
        // component is near zero and presses none.
        if (Mathf.Abs(dir.x) > 0.3f) mx = Mathf.Sign(dir.x);
        if (Mathf.Abs(dir.y) > 0.3f) my = Mathf.Sign(dir.y);
    }

    /// <summary>Where to point, and the angle to turn toward.</summary>
    private Vector2 Aim(Vector2 pos, out float facing)
    {
        Vector2 target = AimTarget(pos, out int subject, out bool snap);
        if (subject != aimSubject) { aimSubject = subject; aimSubjectSince = bot.Tick; }

        // Judgement: an error that is smooth between ticks, and a reaction penalty right after
        // the subject changes.
        noise = noise * 0.92f + bot.Gaussian() * bot.Skill.AimError * Mathf.Sqrt(0.16f);
        float since = bot.Tick - aimSubjectSince;
        // The aim is 1.4× worse in the first 20 ticks on a subject and 0.75× after 90.
        float reaction = since < 20 ? 1.4f : since > 90 ? 0.75f : 1f;

        Vector2 off = target - pos;
        float wanted = off.sqrMagnitude > 1f ? Mathf.Atan2(off.y, off.x) : aimAngle;
        float dist = Mathf.Clamp(off.magnitude, 24f, 2400f);
        float want = wanted + noise * reaction;

        // The aim jumps straight to the target on the first tick after Reset or when asked to
        // snap.
        if (!aimReady || snap)
        {
            aimAngle = SimMath.WrapAngle(want);
            aimDist = dist;
            aimReady = true;
        }
        else
        {
            float gap = SimMath.AngleDelta(aimAngle, want);
            // Within 0.02 rad the gap closes outright. Otherwise the aim turns 45% of the gap,
            // capped at AimTurnRate; for example a 1 rad gap with a 0.2 rate turns 0.2.
            float step = Mathf.Abs(gap) < 0.02f ? gap : Mathf.Clamp(gap * 0.45f, -bot.Skill.AimTurnRate, bot.Skill.AimTurnRate);
            aimAngle = SimMath.WrapAngle(aimAngle + step);
            aimDist += (dist - aimDist) * 0.35f;
        }
        facing = aimAngle;
        return pos + SimMath.Direction(aimAngle) * aimDist;
    }

    /// <summary>The point the bot wants to look at, and an id for the subject it belongs to.</summary>
    private Vector2 AimTarget(Vector2 pos, out int subject, out bool snap)
    {
        snap = false;
        subject = -1;
        // A threat that has to be faced away from takes the whole aim.
        foreach (var threat in bot.Senses.Threats)
        {
            if (!threat.FaceAway || !threat.Noticed(bot.Tick, bot.Skill.ReactionTicks) || threat.Miss > 160f) continue;
            if (threat.Actor is not null && bot.Self.IsImmuneTo(threat.Actor)) continue;
            // -2 and -3 are subject ids that cannot be fighters, so switching to or from them
            // resets the reaction penalty.
            subject = -2;
            Vector2 away = SimMath.NormalizeOrZero(pos - threat.Position);
            return pos + (away == Vector2.zero ? Vector2.down : away) * 200f;
        }
        if (bot.Mode == BotMode.Command && bot.Intent.HasAim)
        { snap = bot.Intent.SnapAim; subject = bot.Target is not null ? bot.Target.Fighter.Id : -3; return bot.Intent.Aim; }
        BotTrack focus = bot.Target;
        if (focus is not null && bot.Mode is not (BotMode.Lobby or BotMode.Ghost or BotMode.Idle))
        { subject = focus.Fighter.Id; return bot.Style.Lead > 0 ? bot.Lead(focus, bot.Style.Lead) : focus.Position; }
        // Free will: look where the bot is going, else at a visible target close by.
        if (octant >= 0) return pos + SimMath.Direction(octant * Octant) * 160f;
        foreach (var track in bot.Senses.Tracks)
            if (track.Visible && track.Distance < 400f) { subject = track.Fighter.Id; return track.Position; }
        // With nothing to look at, the current aim is held.
        return pos + SimMath.Direction(aimAngle) * aimDist;
    }
}
