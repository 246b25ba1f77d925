using System;
using System.Collections.Generic;
using UnityEngine;

namespace NoQuarter.Model
{
    /// <summary>What a bot is doing, as its motor reads it.</summary>
    public enum BotMode
    {
        /// <summary>The match has not started: wander about home.</summary>
        Lobby,
        /// <summary>Between fights: wander about home.</summary>
        Idle,
        /// <summary>Dead and waiting: drift about the arena.</summary>
        Ghost,
        /// <summary>Cannot move: no keys at all.</summary>
        Locked,
        /// <summary>Fighting under its class's tactics, which steer through the intent.</summary>
        Command,
        /// <summary>Fighting with no tactics: it moves and dodges, and never presses an action.</summary>
        Disabled,
    }

    /// <summary>How the intent wants the bot to move this tick.</summary>
    public enum BotMoveMode
    {
        /// <summary>The motor's own stance about the target.</summary>
        None,
        Direction,
        Point,
        Stop,
    }

    /// <summary>What the tactics ask of the motor this tick; cleared before every think.</summary>
    public sealed class BotIntent
    {
        public int Action;
        public BotMoveMode Move;
        public Vector2 MoveVector;
        /// <summary>The range to hold from the target; negative leaves it to the style.</summary>
        public float Range = -1f;
        public bool NoDodge;
        public bool HasAim;
        public Vector2 Aim;
        public bool SnapAim;

        internal void Clear()
        {
            Action = 0;
            Move = BotMoveMode.None;
            MoveVector = Vector2.zero;
            Range = -1f;
            NoDodge = HasAim = SnapAim = false;
            Aim = Vector2.zero;
        }
    }

    /// <summary>
    /// A bot playing a seat: each tick it updates what it senses, picks a target, lets its class's
    /// tactics fill the intent, and the motor turns all that into keys and an aim. Its own random
    /// stream keeps a seeded bot's play the same from run to run.
    /// </summary>
    public sealed class PlayerBot : BotBrain
    {
        /// <summary>How close another enemy must be, as a share of the current target's distance, to
        /// take the bot's attention from it.</summary>
        private const float SwitchShare = 0.75f;

        public readonly IBotKnowledge Knowledge;
        public readonly BotSkill Skill;
        public readonly BotPersonality Personality;
        public readonly SimRandom Random;
        public readonly BotSenses Senses = new BotSenses();
        public readonly BotIntent Intent = new BotIntent();

        /// <summary>This fighter's own copy of its class's style, which its tactics may change.</summary>
        public BotStyle Style { get; private set; } = new BotStyle();
        public Fighter Self { get; private set; }
        public World World { get; private set; }
        public BotMode Mode { get; private set; }
        public BotTrack Target { get; private set; }
        /// <summary>Whatever the tactics keep for this bot.</summary>
        public object ScriptState;

        private readonly BotMotor motor;
        private IBotTactics tactics;
        private bool living;
        private Fighter forced;
        private int forcedUntil;

        public PlayerBot(IBotKnowledge knowledge, BotSkill skill, int seed)
        {
            Knowledge = knowledge;
            Skill = skill ?? BotSkill.Default;
            Random = new SimRandom(seed);
            Personality = BotPersonality.Roll(Random);
            motor = new BotMotor(this);
        }

        public int Tick => World != null ? World.Tick : 0;

        /// <summary>Whether the bot steers clear of hurting teammates: with friendly fire on, every
        /// skill but the easiest does.</summary>
        public bool MindsFriendlyFire => World != null && World.FriendlyFirePercent > 0 && Skill.Level >= BotSkill.Medium.Level;

        /// <summary>The tick the fighter was last struck; far in the past when never.</summary>
        public int LastHurtTick => Self != null && Self.LastHitTick >= 0 ? Self.LastHitTick : int.MinValue / 2;

        /// <summary>The player's fighter that last hurt this one, or null.</summary>
        public Fighter LastHurtByFighter
        {
            get
            {
                if (Self == null || Self.LastHitByPlayer == 0) return null;
                foreach (Fighter f in World.Fighters)
                    if (f.PlayerId == Self.LastHitByPlayer) return f;
                return null;
            }
        }

        public override InputFrame Think(Fighter self, World world)
        {
            if (self != Self || world != World)
            {
                if (living) tactics?.Abort(this);
                Self = self;
                World = world;
                living = false;
                tactics = Knowledge?.Tactics(self.Def.Id);
                Style = tactics?.Style?.Clone() ?? new BotStyle();
                forced = null;
                Target = null;
                Senses.Reset();
            }
            Senses.Update(this);
            Intent.Clear();
            Mode = ModeNow();
            // A life starts when the fighter stands, and ends when it falls.
            bool alive = !self.IsGhost && !self.IsDead;
            if (alive && !living)
            {
                living = true;
                motor.Reset();
                tactics?.Start(this);
            }
            else if (!alive && living)
            {
                living = false;
                tactics?.Abort(this);
            }
            Target = PickTarget();
            if (Mode == BotMode.Command) tactics.Tick(this);
            return motor.Produce();
        }

        private BotMode ModeNow()
        {
            if (Self.IsGhost) return BotMode.Ghost;
            if (World.MatchState == MatchState.Lobby) return BotMode.Lobby;
            if (!Self.CanMove) return BotMode.Locked;
            if (World.MatchState != MatchState.Fighting) return BotMode.Idle;
            return tactics != null ? BotMode.Command : BotMode.Disabled;
        }

        /// <summary>The forced target while it lasts and can be seen; else the nearest enemy the bot has
        /// had time to notice, holding on to the current one unless another is clearly nearer.</summary>
        private BotTrack PickTarget()
        {
            if (forced != null)
            {
                BotTrack t = Senses.Track(forced);
                if ((forcedUntil == 0 || Tick < forcedUntil) && t != null && !forced.IsGhost) return t;
                forced = null;
            }
            BotTrack best = null;
            foreach (BotTrack t in Senses.Tracks)
            {
                if (!t.Enemy || t.Fighter.IsGhost || !t.Remembered(Tick, BotSenses.MemoryTicks)) continue;
                if (Tick - t.FirstSeen < Skill.ReactionTicks) continue;
                if (best == null || t.Distance < best.Distance) best = t;
            }
            BotTrack current = Target != null ? Senses.Track(Target.Fighter) : null;
            if (current != null && best != null && current != best && current.Enemy && !current.Fighter.IsGhost
                && current.Remembered(Tick, BotSenses.MemoryTicks) && best.Distance > current.Distance * SwitchShare)
                return current;
            return best;
        }

        /// <summary>Makes the fighter the target for the given ticks (0: until cleared).</summary>
        public void ForceTarget(Fighter f, int ticks)
        {
            forced = f;
            forcedUntil = ticks > 0 ? Tick + ticks : 0;
        }

        public void ClearForcedTarget()
        {
            forced = null;
        }

        /// <summary>The enemies (or allies) the bot knows of, nearest first.</summary>
        public void Enemies(List<BotTrack> into) => Known(true, into);

        public void Allies(List<BotTrack> into) => Known(false, into);

        private void Known(bool enemies, List<BotTrack> into)
        {
            into.Clear();
            foreach (BotTrack t in Senses.Tracks)
                if (t.Enemy == enemies && !t.Fighter.IsGhost && t.Remembered(Tick, BotSenses.MemoryTicks)) into.Add(t);
            into.Sort((a, b) => a.Distance.CompareTo(b.Distance));
        }

        /// <summary>Where to shoot at a track with the style's lead (0..1 of a full lead for the
        /// fastest shot), as well as the skill leads.</summary>
        public Vector2 Lead(BotTrack t, float amount)
        {
            return t.Predict(amount * Skill.LeadAccuracy * t.Distance / Actor.MaxProjectileSpeed);
        }

        /// <summary>Where a shot of this speed, fired after the delay, meets the track, as well as the
        /// skill leads; the track's position for a shot that does not move.</summary>
        public Vector2 Lead(BotTrack t, float speed, float delay)
        {
            if (!(speed > 0f)) return t.Position;
            float ticks = Mathf.Max(0f, delay) + t.Distance / speed;
            // Once more from where that puts the target, which is close enough for a straight runner.
            ticks = Mathf.Max(0f, delay) + (t.Predict(ticks) - Self.Position).magnitude / speed;
            return t.Predict(ticks * Skill.LeadAccuracy);
        }

        /// <summary>How far a point is inside the arena's nearest edge (negative outside).</summary>
        public float WallDistance(Vector2 p)
        {
            Rect b = World.Config.Bounds;
            return Mathf.Min(Mathf.Min(p.x - b.xMin, b.xMax - p.x), Mathf.Min(p.y - b.yMin, b.yMax - p.y));
        }

        /// <summary>A standard normal draw from the bot's stream.</summary>
        public float Gaussian()
        {
            float u1 = 1f - Random.Value();
            float u2 = Random.Value();
            return Mathf.Sqrt(-2f * (float)Math.Log(u1)) * Mathf.Cos(2f * Mathf.PI * u2);
        }

        /// <summary>No obstacle stands between the fighter and the point for a shot this wide.</summary>
        public bool ClearShot(Vector2 at, float width)
        {
            return !Senses.LineBlocked(Self.Position, at, Mathf.Max(0f, width) * 0.5f);
        }

        /// <summary>The nearest seen ally in the line from the fighter toward the point (out to reach when
        /// that is further), within half the width of it.</summary>
        public Fighter AllyInLine(Vector2 at, float width, float reach)
        {
            Vector2 from = Self.Position;
            Vector2 d = at - from;
            float len = d.magnitude;
            if (len < 1f) return null;
            Vector2 dir = d / len;
            if (reach > len) len = reach;
            Fighter best = null;
            float bestAlong = float.MaxValue;
            foreach (BotTrack t in Senses.Tracks)
            {
                if (t.Enemy || !t.Visible || t.Fighter.IsGhost) continue;
                Vector2 rel = t.Position - from;
                float along = Vector2.Dot(rel, dir);
                if (along <= 0f || along > len) continue;
                float off = (rel - dir * along).magnitude;
                if (off <= width * 0.5f + t.Fighter.HitBox.Radius && along < bestAlong)
                {
                    bestAlong = along;
                    best = t.Fighter;
                }
            }
            return best;
        }

        /// <summary>The nearest seen ally within the radius of a point.</summary>
        public Fighter AllyNear(Vector2 p, float radius)
        {
            Fighter best = null;
            float bestD = radius;
            foreach (BotTrack t in Senses.Tracks)
            {
                if (t.Enemy || !t.Visible || t.Fighter.IsGhost) continue;
                float d = (t.Position - p).magnitude;
                if (d <= bestD)
                {
                    bestD = d;
                    best = t.Fighter;
                }
            }
            return best;
        }

        /// <summary>How much the threats the bot knows of bear on a point: each adds its weight in full
        /// when the fighter's body there would touch it, falling to nothing 60 away.</summary>
        public float DangerAt(Vector2 p)
        {
            float r = Self.HitBox.Radius;
            float danger = 0f;
            foreach (BotThreat t in Senses.Threats)
            {
                float gap;
                if (t.Line)
                {
                    float along = Mathf.Max(0f, Vector2.Dot(p - t.LineOrigin, t.LineDirection));
                    gap = (p - (t.LineOrigin + t.LineDirection * along)).magnitude - r;
                }
                else if (t.Actor != null)
                {
                    gap = BotSenses.DistanceToShape(in t.Actor.HitBox, p) - r - t.Blast;
                }
                else
                {
                    gap = (p - t.Position).magnitude - r - t.Blast;
                }
                danger += t.Weight * Mathf.Clamp01(1f - gap / 60f);
            }
            return danger;
        }

        /// <summary>The least dangerous of sixteen points the distance away, kept inside the arena,
        /// preferring ones the way to is open and that are off the walls.</summary>
        public Vector2 EscapePoint(float distance)
        {
            Vector2 me = Self.Position;
            Rect b = World.Config.Bounds;
            float r = Self.HitBox.Radius;
            Vector2 best = me;
            float bestScore = float.MaxValue;
            for (int k = 0; k < 16; k++)
            {
                Vector2 p = me + SimMath.Direction(k * SimMath.TwoPi / 16f) * distance;
                p = new Vector2(Mathf.Clamp(p.x, b.xMin + r, b.xMax - r), Mathf.Clamp(p.y, b.yMin + r, b.yMax - r));
                float score = DangerAt(p) * 100f + (Senses.LineBlocked(me, p, r) ? 50f : 0f) + (WallDistance(p) < r * 2f ? 10f : 0f);
                if (score < bestScore)
                {
                    bestScore = score;
                    best = p;
                }
            }
            return best;
        }
    }
}
