using System;
using System.Collections.Generic;
using UnityEngine;

namespace NoQuarter.Model
{
    // The bot's tactical picture of the world. Remembers what it has seen, projects that knowledge
    // forward a little, and decides which hazards are actually dangerous right now.
    //
    // Dodging is not a function of distance. A volley on its way is what matters, so this predicts
    // projectile positions far enough ahead for a bot to swing clear of them. The skill level
    // decides whether it commits to the side-step at all.
    public sealed class BotSenses
    {
        public readonly List<BotTrack> Tracks = new List<BotTrack>();
        public readonly List<BotThreat> Threats = new List<BotThreat>();
        public readonly List<Entity> Obstacles = new List<Entity>();

        private readonly Dictionary<Fighter, BotTrack> byFighter = new Dictionary<Fighter, BotTrack>();
        private readonly Dictionary<object, ThreatMemory> memory = new Dictionary<object, ThreatMemory>();
        private readonly List<object> staleKeys = new List<object>();
        private readonly List<BotThreat> pool = new List<BotThreat>();
        private readonly List<BotZone> zones = new List<BotZone>();
        private int stamp;

        public BotTrack Track(Fighter f)
        {
            return f != null && byFighter.TryGetValue(f, out BotTrack t) ? t : null;
        }

        public void Reset()
        {
            Tracks.Clear();
            byFighter.Clear();
            memory.Clear();
            Threats.Clear();
            hasSelfPos = false;
        }

        public const int MemoryTicks = 90;

        public const int Horizon = 60;
        const float Margin = 12f;
        // How much nearer an ally's zone is read than it really is.
        const float AllyZoneMargin = 40f;

        public Vector2 SelfVelocity;
        Vector2 lastSelfPos;
        bool hasSelfPos;

        public void Update(PlayerBot bot)
        {
            stamp++;
            Fighter self = bot.Self;
            World w = bot.World;
            int tick = bot.Tick;

            // What the self is actually doing, so predictions of threats fired at it can account for
            // it moving rather than staying still.
            Vector2 dv = self.Position - (hasSelfPos ? lastSelfPos : self.Position);
            // A jump of more than 60 per tick is treated as a teleport or respawn, not movement,
            // so it does not poison the smoothed velocity.
            if (dv.sqrMagnitude > 60f * 60f) dv = Vector2.zero;
            // Exponential smoothing: each tick moves the estimate 35% of the way to the latest
            // displacement.
            SelfVelocity = Vector2.Lerp(SelfVelocity, dv, 0.35f);
            lastSelfPos = self.Position;
            hasSelfPos = true;

            UpdateTracks(bot, self, w, tick);
            UpdateObstacles(self, w);
            UpdateThreats(bot, self, w, tick);
        }

        void UpdateTracks(PlayerBot bot, Fighter self, World world, int tick)
        {
            foreach (Fighter f in world.Fighters)
            {
                if (f == self || f.Def.NonCombatant || f.IsDead) continue;
                if (!byFighter.TryGetValue(f, out BotTrack t))
                {
                    // LastSeen starts far in the past so a fighter first met while hidden is never
                    // dead-reckoned.
                    t = new BotTrack { Fighter = f, FirstSeen = tick, LastSeen = tick - 1000, Position = f.Position };
                    byFighter[f] = t;
                    Tracks.Add(t);
                }
                t.Stamp = stamp;
                t.Enemy = f.Team != self.Team;

                bool visible = f.IsVisible && f.IsGhost == self.IsGhost;
                if (visible)
                {
                    // A fighter that reappears after more than 20 ticks out of sight counts as
                    // newly seen, so reaction delays start again.
                    if (!t.Visible && tick - t.LastSeen > 20) t.FirstSeen = tick;
                    Vector2 dv = t.HasRaw ? f.Position - t.LastRaw : Vector2.zero;
                    if (dv.sqrMagnitude > 60f * 60f) dv = Vector2.zero;
                    t.Velocity = Vector2.Lerp(t.Velocity, dv, 0.3f);
                    t.Position = f.Position;
                    t.LastRaw = f.Position;
                    t.HasRaw = true;
                    t.LastSeen = tick;
                }
                else
                {
                    // Clearing HasRaw makes the first visible tick afterwards start from zero
                    // displacement, so the jump from the guessed position is not read as speed.
                    t.HasRaw = false;
                    // Dead reckoning, but only briefly and only along the last known heading.
                    if (tick - t.LastSeen < 40) t.Position += t.Velocity;
                    // Velocity decays even after dead reckoning stops, so a long-hidden track
                    // settles to rest.
                    t.Velocity *= 0.97f;
                    t.Position = ClampToBounds(world, t.Position);
                }
                t.Visible = visible;
                t.Distance = (t.Position - self.Position).magnitude;
            }

            // Backwards so RemoveAt does not skip entries; any track not stamped this update
            // belongs to a fighter that is gone, dead or no longer a combatant.
            for (int i = Tracks.Count - 1; i >= 0; i--)
            {
                if (Tracks[i].Stamp != stamp)
                {
                    byFighter.Remove(Tracks[i].Fighter);
                    Tracks.RemoveAt(i);
                }
            }
        }

        static Vector2 ClampToBounds(World world, Vector2 p)
        {
            Rect r = world.Config.Bounds;
            return new Vector2(Mathf.Clamp(p.x, r.xMin, r.xMax), Mathf.Clamp(p.y, r.yMin, r.yMax));
        }

        void UpdateObstacles(Fighter self, World world)
        {
            Obstacles.Clear();
            foreach (Actor a in world.LevelObjects)
                if (!a.IsDead && (a.HasTag("rock") || a.HasTag("portal"))) Obstacles.Add(a);
            // Enemy prisms count as walls: they block shots and bodies, so the bot plans around them.
            foreach (Fighter f in world.Fighters)
            {
                if (f.Team == self.Team) continue;
                foreach (Actor a in f.OwnedActors)
                    if (!a.IsDead && a.HasTag("prism")) Obstacles.Add(a);
            }
        }

        public bool Blocked(Vector2 p, float radius)
        {
            HitShape probe = new HitShape { Kind = ShapeKind.Circle, Center = p, HalfWidth = radius, HalfLength = radius };
            foreach (Entity o in Obstacles)
                if (Collision.Overlaps(in probe, in o.HitBox)) return true;
            return false;
        }

        // Does anything block moving from here to there? Portals are not counted.
        public bool LineBlocked(Vector2 from, Vector2 to, float radius)
        {
            Vector2 d = to - from;
            float len = d.magnitude;
            if (len < 1f) return false;
            Vector2 dir = d / len;
            // The probe step is the radius but never under 8, so tiny radii do not make the walk
            // take thousands of steps; the end point is only probed when len lands on a step.
            for (float t = 0f; t <= len; t += Mathf.Max(8f, radius))
            {
                HitShape probe = new HitShape { Kind = ShapeKind.Circle, Center = from + dir * t, HalfWidth = radius, HalfLength = radius };
                foreach (Entity o in Obstacles)
                    if (!o.HasTag("portal") && Collision.Overlaps(in probe, in o.HitBox)) return true;
            }
            return false;
        }

        void UpdateThreats(PlayerBot bot, Fighter self, World world, int tick)
        {
            // Last tick's threats go back to the pool before clearing, so Rent can reuse them
            // instead of allocating.
            foreach (BotThreat old in Threats) pool.Add(old);
            Threats.Clear();
            // A ghost is skipped, so a ghost self sees no threats at all.
            if (self.IsGhost) return;

            float myR = self.HitBox.Radius;

            foreach (Fighter owner in world.Fighters)
            {
                bool mine = owner == self;
                bool ally = owner.Team == self.Team;
                // Teammates are only scanned when friendly fire matters between them and the self.
                if (ally && !mine && !(bot.MindsFriendlyFire && world.TeammatesAtOdds(self, owner))) continue;

                // Threats added for this owner start at this index, so the ally pass below only
                // touches them.
                int before = Threats.Count;
                foreach (Actor a in owner.OwnedActors) ConsiderActor(bot, self, a, myR, tick, ally, mine);
                foreach (Actor a in owner.PendingActors) ConsiderActor(bot, self, a, myR, tick, ally, mine);
                if (!mine && !owner.IsGhost && owner.IsVisible && !owner.Def.NonCombatant)
                    ConsiderTelegraphs(bot, self, owner, myR, tick);

                if (ally)
                {
                    for (int i = before; i < Threats.Count; i++)
                    {
                        BotThreat t = Threats[i];
                        t.FromAlly = true;
                        if (t.Zone && t.Actor != null)
                        {
                            t.Lasting = true;
                            // Lowering Miss makes an ally zone look 40 closer than it is, so the
                            // bot keeps a wider berth.
                            t.Miss -= AllyZoneMargin;
                        }
                    }
                }
            }

            // Ascending urgency: sooner, closer and heavier threats come first. For example, Eta
            // 10, Miss 20, Weight 1 scores 10 + 7 - 4 = 13.
            Threats.Sort((a, b) => Urgency(a).CompareTo(Urgency(b)));

            staleKeys.Clear();
            // Memory entries not refreshed for over 30 ticks are dropped, so a threat that comes
            // back gets a fresh dodge roll.
            foreach (var kv in memory)
                if (tick - kv.Value.LastSeen > 30) staleKeys.Add(kv.Key);
            foreach (object k in staleKeys) memory.Remove(k);
        }

        /// <summary>
        /// Negative Miss (already overlapping) adds nothing; only positive clearance pushes a
        /// threat down the list.
        /// </summary>
        static float Urgency(BotThreat t) { return t.Eta + Mathf.Max(0f, t.Miss) * 0.35f - t.Weight * 4f; }

        /// <summary>
        /// Every field the shown callers may leave unset is reset here; Kind, Position, Eta and
        /// Miss are always assigned after renting.
        /// </summary>
        BotThreat Rent()
        {
            if (pool.Count == 0) return new BotThreat();
            BotThreat t = pool[pool.Count - 1];
            pool.RemoveAt(pool.Count - 1);
            t.Actor = null;
            t.Owner = null;
            t.Zone = t.FaceAway = t.Telegraph = t.Line = t.Lasting = t.FromAlly = false;
            t.Weight = 1f;
            t.Damage = 0f;
            t.Blast = 0f;
            t.Velocity = Vector2.zero;
            return t;
        }

        sealed class ThreatMemory
        {
            public int FirstSeen;
            public int LastSeen;
            public bool WillDodge;
        }

        bool Remember(PlayerBot bot, object key, int tick, float dodgeScale, out ThreatMemory m)
        {
            bool fresh = !memory.TryGetValue(key, out m);
            if (fresh)
            {
                // The dodge decision is rolled once per threat and kept, so the bot does not
                // flicker between dodging and not dodging each tick.
                m = new ThreatMemory { FirstSeen = tick, WillDodge = bot.Random.Value() < bot.Skill.DodgeChance * dodgeScale };
                memory[key] = m;
            }
            m.LastSeen = tick;
            return fresh;
        }

        void ConsiderActor(PlayerBot bot, Fighter self, Actor a, float myRadius, int tick, bool ally = false, bool own = false)
        {
            if (a.IsDead || !a.HasTag("attack")) return;
            BotThreatHint hint = bot.Knowledge?.Hint(a.Def.Id) ?? BotThreatHint.Default;
            // A fighter's own actors are ignored unless the hint marks them as dangerous to their
            // owner.
            if (hint.Ignore || own && !hint.Owner) return;
            if (hint.MinSpeed > 0f && a.Speed < hint.MinSpeed) return;
            // A pure effect with no body of its own doesn't hurt anything - except a blast.
            if (a.HitBox.HalfWidth <= 0f && hint.Blast <= 0f) return;

            // Projectiles report their intended motion; other actors are measured by how far they
            // moved since the last tick.
            Vector2 vel = a.Def.Movement == MovementMode.Projectile
                ? (a.Moving ? a.Direction * a.Speed : Vector2.zero)
                : a.Position - a.LastPosition;
            // A velocity over 64 per tick is taken as a teleport and treated as standing still.
            if (vel.sqrMagnitude > 64f * 64f) vel = Vector2.zero;

            // Fused actors count down their remaining time, converted to ticks.
            float fuse = -1f;
            // Milliseconds to ticks at 16 ms per tick; 800 ms remaining becomes a fuse of 50
            // ticks.
            if (hint.FuseMs) fuse = Mathf.Max(0f, a.Time) / 16f;

            float gap, eta;
            // Near-still actors (under 0.8 per tick) and anything fused are judged as zones rather
            // than swept paths.
            bool zone = hint.Zone || vel.sqrMagnitude < 0.8f * 0.8f || fuse >= 0f;
            if (zone)
            {
                // A sliding fused zone is judged where it will come to rest.
                Vector2 centre = a.Position;
                if (fuse >= 0f && vel.sqrMagnitude > 0.01f) centre = SlideStop(a.Position, vel, a.Deceleration, fuse);
                // Blast threats are measured to the field's edge, not its centre.
                gap = DistanceToShape(in a.HitBox, centre - a.Position + self.Position) - myRadius - hint.Blast;
                // A fused zone's countdown is its ETA.
                eta = fuse >= 0f ? fuse : 0f;
                // An enemy fuse more than 50 ticks out is not worth reacting to yet; ally fused
                // zones are kept.
                if (fuse >= 0f && fuse > 50f && !ally) return;
            }
            else
            {
                // A shot that expires soon is only swept for as long as it lasts.
                float horizon = 60f;
                // A shot with 20 ticks left is swept for 22, not the full 60.
                if (!hint.FuseMs && a.Time > 0f && a.Time < horizon) horizon = a.Time + 2f;
                gap = SweepGap(a, vel, self.Position, SelfVelocity, myRadius + hint.Blast, horizon, out eta);
            }
            // Anything that never comes within 90 is dropped before a threat is rented.
            if (gap > 90f) return;

            BotThreat t = Rent();
            t.Actor = a;
            t.Owner = a.Owner;
            t.Kind = a.Def.Id;
            t.Position = a.Position;
            t.Velocity = vel;
            t.Eta = eta;
            t.Miss = gap;
            t.Damage = a.Damage;
            t.Weight = hint.Weight;
            t.Zone = zone;
            t.FaceAway = hint.FaceAway;
            t.Lasting = zone && hint.Lasting;
            t.Blast = hint.Blast;
            ThreatMemory m;
            // FaceAway threats roll with a 1.3x dodge chance, so Hard's 0.8 becomes 1.04 and
            // always dodges.
            Remember(bot, a, tick, hint.FaceAway ? 1.3f : 1f, out m);
            t.FirstSeen = m.FirstSeen;
            t.WillDodge = m.WillDodge;
            Threats.Add(t);
        }

        void ConsiderTelegraphs(PlayerBot bot, Fighter self, Fighter enemy, float myRadius, int tick)
        {
            zones.Clear();
            IBotTactics tactics = bot.Knowledge?.Tactics(enemy.Def.Id);
            // A teaching if there is one; otherwise the generic read of a charging attack.
            if (!(tactics != null && tactics.Telegraph(bot, enemy, zones)))
                GenericTelegraph(enemy, tactics?.Style, zones);
            for (int i = 0; i < zones.Count; i++)
            {
                BotZone z = zones[i];
                float gap = z.Gap(self.Position, myRadius);
                // Anything too far off is not a threat yet.
                if (gap > Horizon) continue;

                BotThreat t = Rent();
                t.Owner = enemy;
                t.Kind = "telegraph:" + enemy.Def.Id;
                t.Telegraph = true;
                // A line is stepped out of sideways; anything else is a zone to avoid.
                t.Zone = !z.Line;
                t.Line = z.Line;
                t.LineOrigin = z.Origin;
                t.LineDirection = z.Direction;
                t.Position = z.Line ? z.Origin : z.Origin;
                t.Eta = Mathf.Max(0f, z.Eta);
                t.Miss = gap;
                t.Weight = z.Weight;
                t.FaceAway = z.FaceAway;
                ThreatMemory m;
                // The key pairs the enemy with the zone index, so each telegraph slot keeps its
                // own dodge roll across ticks, as long as the order stays stable.
                Remember(bot, (enemy, i), tick, 0.8f, out m);
                t.FirstSeen = m.FirstSeen;
                t.WillDodge = m.WillDodge;
                Threats.Add(t);
            }
        }

        // The fallback telegraph for anything that has no teaching. An enemy that is charging a shot
        // is a line of danger from where it is along where it is facing, so the bot can step out of
        // the aim before the projectile exists.
        static void GenericTelegraph(Fighter enemy, BotStyle style, List<BotZone> into)
        {
            // Only an enemy busy and at least 10 into its charge gets a read, so a tap is not
            // taken for a wind-up.
            if (!enemy.Busy || enemy.Charge < 10f) return;
            float reach = style != null ? style.Reach : 300f;
            into.Add(new BotZone
            {
                Line = true,
                Origin = enemy.Position,
                Direction = enemy.Facing,
                Length = reach,
                Width = style != null ? style.TelegraphWidth : 60f,
                Eta = enemy.MaxCharge > 0f ? Mathf.Max(0f, (enemy.MaxCharge - enemy.Charge) * 0.5f) : 10f,
                Weight = 0.7f,
            });
        }

        // Where a body at `p`, sliding along `vel` and losing `decel` per tick until it stops, comes
        // to rest - after at most `maxTicks`. Distance s = v·t − ½·a·t², with t capped at v/a.
        static Vector2 SlideStop(Vector2 p, Vector2 vel, float decel, float maxTicks)
        {
            float speed = vel.magnitude;
            if (speed <= 0f) return p;
            float t = decel > 0f ? Mathf.Min(maxTicks, speed / decel) : maxTicks;
            // With speed 10 and decel 2, t = 5 and the body slides 10·5 − ½·2·25 = 25.
            float dist = speed * t - 0.5f * decel * t * t;
            return p + (vel / speed) * dist;
        }

        // The closest a projectile comes to a point over the next `horizon` ticks, and when.
        // Slide-to-stop, not constant velocity: a decelerating shot covers s = v·t − ½·a·t²
        // (capped at v/a, where it stops).
        static float SweepGap(Actor a, Vector2 vel, Vector2 me, Vector2 myVel, float radius, float horizon, out float eta)
        {
            float speed = vel.magnitude;
            float decel = a.Def.Movement == MovementMode.Projectile ? Mathf.Max(0f, a.Deceleration - a.Acceleration) : 0f;
            Vector2 dir = speed > 0f ? vel / speed : Vector2.zero;
            HitShape shape = a.HitBox;
            float best = float.MaxValue;
            eta = 0f;
            // Sampled every 2 ticks, so eta is always even and a very thin, fast shot could pass
            // between samples.
            for (float t = 0f; t <= horizon; t += 2f)
            {
                float st = decel > 0f ? Mathf.Min(t, speed / decel) : t;
                float sTravel = speed * st - 0.5f * decel * st * st;
                shape.Center = a.Position + dir * sTravel;
                // The self's own drift is projected too, so the sweep runs against where it will be.
                float g = DistanceToShape(in shape, me + myVel * t) - radius;
                if (g < best) { best = g; eta = t; }
                // Stops at the first touch, so eta is the earliest hit, not the deepest overlap.
                if (best <= 0f) break;
            }
            return best;
        }

        public static float DistanceToShape(in HitShape s, Vector2 p)
        {
            Vector2 local = p - s.Center;
            if (s.Kind == ShapeKind.Circle)
                return Mathf.Max(0f, local.magnitude - s.HalfWidth);
            float dx = Mathf.Max(Mathf.Abs(Vector2.Dot(local, s.AxisX)) - s.HalfWidth, 0f);
            float dy = Mathf.Max(Mathf.Abs(Vector2.Dot(local, s.AxisY)) - s.HalfLength, 0f);
            return Mathf.Sqrt(dx * dx + dy * dy);
        }

        public static Vector2 ClosestPoint(in HitShape s, Vector2 p)
        {
            Vector2 local = p - s.Center;
            if (s.Kind == ShapeKind.Circle)
                return local.magnitude <= s.HalfWidth ? p : s.Center + local / local.magnitude * s.HalfWidth;
            Vector2 ax = s.AxisX, ay = s.AxisY;
            return s.Center + ax * Mathf.Clamp(Vector2.Dot(local, ax), -s.HalfWidth, s.HalfWidth)
                            + ay * Mathf.Clamp(Vector2.Dot(local, ay), -s.HalfLength, s.HalfLength);
        }

        // The most urgent threat the bot has noticed and means to dodge, re-derived from the live
        // list - the list is rebuilt and sorted every tick.
        public BotThreat Urgent(int tick, int reaction, float window, bool allies = false)
        {
            foreach (BotThreat t in Threats)
            {
                // Threats the bot chose not to dodge, and lasting zones, are never returned here.
                if (!t.WillDodge || t.Lasting) continue;
                // Ally hazards only count when asked for.
                if (t.FromAlly && !allies) continue;
                // A threat is only used after the bot has had its reaction time to notice it.
                if (!t.Noticed(tick, reaction)) continue;
                if (t.Miss > 20f) continue; // a near-graze, not a reason to drop everything
                if (t.Eta > window) continue;
                return t;
            }
            return null;
        }
    }
}
