using System;
using System.Collections.Generic;
using UnityEngine;

namespace NoQuarter.Model
{
    /// <summary>
    /// One match's arena and everything in it: fighters (players' and NPCs), their actors, the
    /// level's own objects. Hands out ids, steps entities for the match, registers them with the
    /// spatial hash and resolves their contacts once everything has moved.
    /// </summary>
    public sealed class World
    {
        public readonly IContent Content;
        public readonly WorldConfig Config;
        public readonly WorldMode Mode;
        /// <summary>The match's shared random stream.</summary>
        public readonly SimRandom Random;
        public readonly SimEventQueue Events = new SimEventQueue();
        public readonly BotNavigation Navigation;

        /// <summary>Every fighter in the world, NPCs included, in the order they came in.</summary>
        public readonly List<Fighter> Fighters = new List<Fighter>();
        public readonly List<Fighter> Npcs = new List<Fighter>();
        /// <summary>Actors that belong to no fighter: the arena's objects and unowned spawns.</summary>
        public readonly List<Actor> LevelObjects = new List<Actor>();
        /// <summary>Unowned actors copied in from another world.</summary>
        public readonly List<Actor> ReplicaActors = new List<Actor>();
        /// <summary>Objective points scored since the match last counted them.</summary>
        public readonly List<(Team, int)> PendingScores = new List<(Team, int)>();

        public int Tick { get; private set; }

        /// <summary>The match running this world (authoritative worlds only), and its stats.</summary>
        public Match Match;
        public MatchStats Stats;
        public MatchState MatchState;
        public Team Attackers;
        public DeathRing Ring;
        /// <summary>A lobby world: fighters practise, nothing counts.</summary>
        public bool Harmless;

        /// <summary>Lag compensation: where fighters are tested against other fighters' actors.</summary>
        public IHitBoxSource HitBoxSource;

        /// <summary>Whether changes scripts make to entities outside their own are tagged (ExtCause).</summary>
        public bool ReportsExternalCauses { get; set; } = true;

        public MatchType MatchType { get; private set; }
        public ModeDef CustomMode { get; private set; }
        public bool MountsAllowed { get; private set; }
        public bool GhostsWaitAtBase { get; private set; }
        /// <summary>Damage between teammates, percent; 0 with friendly fire off.</summary>
        public int FriendlyFirePercent { get; private set; }
        /// <summary>Ticks between respawn waves; 0 when fallen fighters respawn on their own timer.</summary>
        public int RespawnWaveTicks { get; private set; }

        /// <summary>Only the server's own world decides deaths; a copy holds a fighter at zero health
        /// until the server's word comes.</summary>
        public bool PredictDeaths => Mode == WorldMode.Authoritative;

        /// <summary>Ticks until the next respawn wave, 1..RespawnWaveTicks; 0 without waves.</summary>
        public int TicksToNextWave => RespawnWaveTicks > 0 ? RespawnWaveTicks - Tick % RespawnWaveTicks : 0;

        private readonly ulong seed;
        private int nextId = 1;
        private int nextProvisionalId = SimLimits.FirstProvisionalId;
        private int actorCount;
        private ModeTuning tuning;
        private readonly Dictionary<int, Entity> byId = new Dictionary<int, Entity>();
        private readonly Dictionary<int, Entity> tombstones = new Dictionary<int, Entity>();
        private readonly Dictionary<Fighter, BotBrain> brains = new Dictionary<Fighter, BotBrain>();
        private readonly SpatialHash hash;
        private readonly CollisionCache collisions = new CollisionCache();
        private readonly SolidEscape escape = new SolidEscape();
        /// <summary>This tick's registrations, in CollisionOrder.</summary>
        private readonly List<Entity> registered = new List<Entity>();
        private readonly List<Entity> nearby = new List<Entity>();
        private readonly List<HitShape> solids = new List<HitShape>();
        private readonly List<Actor> solidActors = new List<Actor>();

        public World(IContent content, WorldConfig config, int seed, WorldMode mode)
        {
            Content = content;
            Config = config ?? new WorldConfig();
            Mode = mode;
            this.seed = (ulong)(uint)seed;
            Random = new SimRandom(seed);
            Navigation = new BotNavigation(this);
            hash = new SpatialHash(Config.CellSize, Config.Bounds);
        }

        /// <summary>Takes the match's settings that the world itself applies.</summary>
        public void ApplyMode(MatchRules rules)
        {
            MatchType = rules.Type;
            CustomMode = rules.Type == MatchType.Custom ? rules.Custom : null;
            tuning = rules.Mode;
            MountsAllowed = MatchModes.AllowsMount(rules.Type, rules.Mode, rules.Custom);
            GhostsWaitAtBase = MatchModes.GhostsWaitAtBase(rules.Type, rules.Custom);
            FriendlyFirePercent = rules.Mode.FriendlyFireOn ? rules.Mode.FriendlyFireDamage : 0;
            RespawnWaveTicks = MatchModes.RespawnsInWaves(rules.Type, rules.Custom) ? Mathf.Max(1, rules.RespawnTicks) : 0;
        }

        public void AddScore(Team team, int points)
        {
            PendingScores.Add((team, points));
        }

        public void SetTick(int tick)
        {
            Tick = tick;
        }

        // -- lookup -----------------------------------------------------------------------

        public Entity Find(int id)
        {
            return byId.TryGetValue(id, out Entity e) ? e : null;
        }

        /// <summary>Everything in the world: level objects, replicas, fighters and their live actors
        /// (actors still pending for their owner are not in yet).</summary>
        public IEnumerable<Entity> AllEntities()
        {
            foreach (Actor a in LevelObjects) yield return a;
            foreach (Actor a in ReplicaActors) yield return a;
            foreach (Fighter f in Fighters)
            {
                yield return f;
                foreach (Actor a in f.OwnedActors) yield return a;
            }
        }

        /// <summary>The live entities whose hit box reaches into the circle, in the order AllEntities
        /// gives them.</summary>
        public void EntitiesInRadius(Vector2 center, float radius, List<Entity> into)
        {
            into.Clear();
            if (!SimLimits.IsFinite(center.x) || !SimLimits.IsFinite(center.y) || !(radius >= 0f)) return;
            HitShape probe = new HitShape { Kind = ShapeKind.Circle, Center = center, HalfWidth = radius, HalfLength = radius };
            foreach (Entity e in AllEntities())
            {
                if (!e.IsDead && Collision.Overlaps(in probe, in e.HitBox)) into.Add(e);
            }
        }

        public bool Overlaps(Entity a, Entity b)
        {
            return a != null && b != null && Collision.Overlaps(in a.HitBox, in b.HitBox);
        }

        /// <summary>Teammates under friendly fire who answer to different fighters: one may hurt the other.</summary>
        public bool TeammatesAtOdds(Entity a, Entity b)
        {
            if (a == null || b == null || a.Team != b.Team || FriendlyFirePercent <= 0) return false;
            Fighter rootA = a as Fighter ?? a.Owner;
            Fighter rootB = b as Fighter ?? b.Owner;
            return rootA != null && rootB != null && rootA != rootB;
        }

        /// <summary>On one team, and not at odds through friendly fire.</summary>
        public bool Friendly(Entity a, Entity b)
        {
            return a.Team == b.Team && !TeammatesAtOdds(a, b);
        }

        // -- entities in and out ------------------------------------------------------------

        public Fighter AddFighter(FighterDef def, Team team, int playerId, string name, Vector2 position)
        {
            Fighter f = new Fighter(def) { PlayerId = playerId };
            if (name != null) f.Name = name;
            Place(f, NewId(), team, position);
            Fighters.Add(f);
            def.Behaviour?.OnInit(f);
            return f;
        }

        /// <summary>A computer-driven fighter; null past SimLimits.MaxNpcs.</summary>
        public Fighter AddNpc(FighterDef def, Team team, Vector2 position, BotBrain brain)
        {
            if (def == null || Npcs.Count >= SimLimits.MaxNpcs) return null;
            Fighter f = AddFighter(def, team, 0, def.DisplayName ?? def.Id, position);
            Npcs.Add(f);
            if (brain != null) brains[f] = brain;
            return f;
        }

        public BotBrain BrainOf(Fighter f)
        {
            return f != null && brains.TryGetValue(f, out BotBrain b) ? b : null;
        }

        /// <summary>Takes the fighter out with every actor it owns.</summary>
        public void RemoveFighter(Fighter f)
        {
            if (f == null) return;
            Fighters.Remove(f);
            Npcs.Remove(f);
            brains.Remove(f);
            if (byId.TryGetValue(f.Id, out Entity held) && held == f) byId.Remove(f.Id);
            f.IsDead = true;
            DiscardAll(f.OwnedActors);
            DiscardAll(f.PendingActors);
        }

        public void RemoveNpc(Fighter f)
        {
            RemoveFighter(f);
        }

        public void ClearNpcs()
        {
            foreach (Fighter f in Npcs.ToArray()) RemoveFighter(f);
        }

        /// <summary>Takes out every fighter's actors, and the level's own too when asked.</summary>
        public void ClearActors(bool levelObjects)
        {
            foreach (Fighter f in Fighters)
            {
                DiscardAll(f.OwnedActors);
                DiscardAll(f.PendingActors);
            }
            if (levelObjects) DiscardAll(LevelObjects);
        }

        /// <summary>
        /// Puts an actor into the world; an actor without an owner is a level object. An owner busy
        /// in its own update takes it at once, otherwise it waits in the owner's pending list until
        /// the owner's next update. Null past the actor cap.
        /// </summary>
        public Actor Spawn(ActorDef def, Fighter owner, Vector2 position, float rotation, object args)
        {
            if (def == null || actorCount >= Mathf.Min(Config.MaxActors, SimLimits.MaxActors)) return null;
            Actor a = new Actor(def) { Owner = owner, IsLevelObject = owner == null };
            // The owner's size at spawn is kept for actors that size by it (OwnerSizeMode.Spawn).
            a.OwnerSizeFactor = owner != null ? owner.SizeMultiplier : 1f;
            Place(a, NewId(), owner != null ? owner.Team : Team.Neutral, position);
            a.SetRotation(rotation);
            a.UpdateHitBox();
            actorCount++;
            if (owner == null) LevelObjects.Add(a);
            else if (owner.IsUpdatingSelf) owner.OwnedActors.Add(a);
            else owner.PendingActors.Add(a);
            def.Behaviour?.OnSpawn(a, args);
            a.SpawnHandled = true;
            return a;
        }

        /// <summary>Moves the actors a fighter spawned outside its own update into its live list.</summary>
        public void FlushPendingActors(Fighter f)
        {
            if (f.PendingActors.Count == 0) return;
            f.OwnedActors.AddRange(f.PendingActors);
            f.PendingActors.Clear();
        }

        // -- copies of another world ------------------------------------------------------------

        /// <summary>A fighter under an id the server gave it.</summary>
        public Fighter AdoptFighter(FighterDef def, int id, int playerId, string name)
        {
            Fighter f = new Fighter(def) { PlayerId = playerId };
            if (name != null) f.Name = name;
            Place(f, id, Team.Neutral, Vector2.zero);
            Fighters.Add(f);
            return f;
        }

        /// <summary>An actor under an id the server gave it; the caller files it with its owner.</summary>
        public Actor AdoptActor(ActorDef def, int id, Fighter owner)
        {
            Actor a = new Actor(def) { Owner = owner, IsLevelObject = owner == null };
            Place(a, id, owner != null ? owner.Team : Team.Neutral, Vector2.zero);
            actorCount++;
            if (owner == null) ReplicaActors.Add(a);
            return a;
        }

        /// <summary>Takes an actor out of the world, wherever it is filed.</summary>
        public void DropActor(Actor a)
        {
            if (a == null) return;
            if (a.Owner != null)
            {
                a.Owner.OwnedActors.Remove(a);
                a.Owner.PendingActors.Remove(a);
            }
            LevelObjects.Remove(a);
            ReplicaActors.Remove(a);
            Discard(a);
        }

        /// <summary>
        /// A dead stand-in for an entity that is gone, so a saved reference to it still has its
        /// definition and id; the same one for the same id. It is in no list and never steps.
        /// </summary>
        public Entity Tombstone(EntityDef def, int id)
        {
            if (tombstones.TryGetValue(id, out Entity e) && e.Definition == def) return e;
            e = def is FighterDef fd ? new Fighter(fd) : new Actor((ActorDef)def);
            e.World = this;
            e.Id = id;
            e.IsDead = true;
            tombstones[id] = e;
            return e;
        }

        public void RemoveReplica(int id)
        {
            Entity e = Find(id);
            if (e is Fighter f) RemoveFighter(f);
            else if (e is Actor a) DropActor(a);
        }

        private int NewId()
        {
            return Mode == WorldMode.Prediction ? nextProvisionalId++ : nextId++;
        }

        private void Place(Entity e, int id, Team team, Vector2 position)
        {
            e.World = this;
            e.Id = id;
            e.Role = Mode == WorldMode.Authoritative ? EntityRole.Local : Mode == WorldMode.Replica ? EntityRole.Replica : EntityRole.Predicted;
            e.Team = e.FirstTeam = team;
            e.Position = e.LastPosition = position;
            e.RngSeed = StreamRng.Derive(seed, (ulong)(uint)id);
            e.RecomputeSize();
            e.UpdateHitBox();
            byId[id] = e;
            if (id >= nextId && id < SimLimits.FirstProvisionalId) nextId = id + 1;
        }

        private void DiscardAll(List<Actor> actors)
        {
            foreach (Actor a in actors) Discard(a);
            actors.Clear();
        }

        private void Discard(Actor a)
        {
            a.IsDead = true;
            if (byId.TryGetValue(a.Id, out Entity held) && held == a)
            {
                byId.Remove(a.Id);
                actorCount--;
            }
        }

        // -- the tick -------------------------------------------------------------------------

        /// <summary>Opens a tick: the clock moves, last tick's registrations go, and the level's own
        /// objects take their turn.</summary>
        public void BeginTick()
        {
            Tick++;
            foreach (Entity e in registered) e.CollisionOrder = -1;
            registered.Clear();
            hash.Clear();
            for (int i = 0; i < LevelObjects.Count; i++)
            {
                Actor a = LevelObjects[i];
                if (!a.IsDead) RunActor(a);
                Register(a);
            }
            SweepDead(LevelObjects);
        }

        /// <summary>
        /// One tick of a fighter: held while hit-paused, otherwise its pre-tick and as many updates as
        /// its time budget holds (the time scale set last tick adds to the budget, then goes back to 1).
        /// </summary>
        public FighterTickResult UpdateFighter(Fighter f)
        {
            f.HitPausedThisTick = false;
            if (f.HitPauseTicks > 0)
            {
                f.HitPauseTicks--;
                f.HitPausedThisTick = true;
                return FighterTickResult.None;
            }
            f.PreTick();
            f.UpdateBudget += SimLimits.ClampTimeScale(f.TimeScale);
            f.TimeScale = 1f;
            FighterTickResult result = FighterTickResult.None;
            for (int runs = 0; f.UpdateBudget >= 1f && runs < SimLimits.MaxLoopCount; runs++)
            {
                f.UpdateBudget -= 1f;
                result = f.Update();
                if (result == FighterTickResult.Died)
                {
                    f.UpdateBudget = 0f;
                    break;
                }
            }
            return result;
        }

        /// <summary>Exactly one pre-tick and update, whatever the time scale (outside the fight).</summary>
        public FighterTickResult UpdateFighterOnce(Fighter f)
        {
            f.HitPausedThisTick = false;
            f.TimeScale = 1f;
            f.PreTick();
            return f.Update();
        }

        /// <summary>Steps the fighter's actors (when runLogic), registers the live ones and takes the
        /// dead ones out.</summary>
        public void UpdateOwnedActors(Fighter f, bool runLogic)
        {
            List<Actor> actors = f.OwnedActors;
            for (int i = 0; i < actors.Count; i++)
            {
                Actor a = actors[i];
                if (runLogic && !a.IsDead) RunActor(a);
                Register(a);
            }
            SweepDead(actors);
        }

        private void RunActor(Actor a)
        {
            a.UpdateBudget += SimLimits.ClampTimeScale(a.TimeScale);
            a.TimeScale = 1f;
            if (a.UpdateBudget < 1f) return;
            a.PreTick();
            for (int runs = 0; a.UpdateBudget >= 1f && runs < SimLimits.MaxLoopCount && !a.IsDead; runs++)
            {
                a.UpdateBudget -= 1f;
                a.Update();
                CheckBounds(a);
            }
        }

        private void CheckBounds(Actor a)
        {
            if (!a.Def.BoundsCheck || a.IsDead) return;
            Rect b = Config.Bounds;
            bool hitX = a.Position.x < b.xMin || a.Position.x > b.xMax;
            bool hitY = a.Position.y < b.yMin || a.Position.y > b.yMax;
            if (hitX || hitY) a.Def.Behaviour?.OnBounds(a, hitX, hitY);
        }

        /// <summary>Dead actors leave the world here, each with its death hook.</summary>
        private void SweepDead(List<Actor> actors)
        {
            for (int i = actors.Count - 1; i >= 0; i--)
            {
                Actor a = actors[i];
                if (!a.IsDead) continue;
                actors.RemoveAt(i);
                Discard(a);
                a.Def.Behaviour?.OnDeath(a);
            }
        }

        /// <summary>Holds the entity's position inside the arena.</summary>
        public void ClampToBounds(Entity e)
        {
            Rect b = Config.Bounds;
            Vector2 p = new Vector2(Mathf.Clamp(e.Position.x, b.xMin, b.xMax), Mathf.Clamp(e.Position.y, b.yMin, b.yMax));
            if (p.x == e.Position.x && p.y == e.Position.y) return;
            e.Position = p;
            e.UpdateHitBox();
        }

        /// <summary>Enters the entity into this tick's collisions, once, after repairing broken state.</summary>
        public void Register(Entity e)
        {
            if (e == null || e.IsDead || e.CollisionOrder >= 0) return;
            e.Sanitize(Config.Bounds);
            e.CollisionOrder = registered.Count;
            registered.Add(e);
            hash.Register(e);
        }

        // -- contacts ---------------------------------------------------------------------------

        /// <summary>
        /// Every registered pair whose profiles collide and whose shapes meet, once per pair in
        /// registration order: a body against a solid is pushed out and both touch; anything else
        /// overlaps, and an attacking actor on a fighter lands its hit. Bodies left inside a solid
        /// escape to the nearest clear point.
        /// </summary>
        public void ResolveCollisions()
        {
            float grow = HitBoxSource != null ? Mathf.Max(0f, HitBoxSource.Reach) : 0f;
            for (int i = 0; i < registered.Count; i++)
            {
                Entity a = registered[i];
                if (a.IsDead) continue;
                hash.QueryNearby(a, nearby, grow);
                foreach (Entity b in nearby)
                {
                    if (a.IsDead) break;
                    if (b.CollisionOrder > a.CollisionOrder && !b.IsDead) Check(a, b);
                }
            }
            EscapeSolids();
        }

        private void Check(Entity a, Entity b)
        {
            bool friendly = Friendly(a, b);
            if (!collisions.CanCollide(a.Collision, b.Collision, friendly)) return;
            HitShape boxA = a.HitBox;
            HitShape boxB = b.HitBox;
            if (HitBoxSource != null)
            {
                if (a is Fighter) HitBoxSource.TryGetHitBox(a, b, out boxA);
                else if (b is Fighter) HitBoxSource.TryGetHitBox(b, a, out boxB);
            }
            if (!Collision.Intersect(in boxA, in boxB, out Vector2 normal, out float depth)) return;
            Contact ca = new Contact
            {
                Normal = normal,
                Depth = depth,
                Relation = friendly ? Relation.Friend : Relation.Foe,
                IsOwn = a.Owner == b || b.Owner == a || (a.Owner != null && a.Owner == b.Owner),
            };
            Contact cb = ca.Flipped();
            bool solidA = a is Actor sa && sa.Def.Solid;
            bool solidB = b is Actor sb && sb.Def.Solid;
            if (solidA != solidB)
            {
                // The contact normal is the push that takes its side clear of the other.
                Entity body = solidA ? b : a;
                Contact push = solidA ? cb : ca;
                if (body is Fighter)
                {
                    body.Position += push.Normal * push.Depth;
                    body.UpdateHitBox();
                }
                Touch(a, b, ca);
                Touch(b, a, cb);
                return;
            }
            Overlap(a, b, ca);
            Overlap(b, a, cb);
            if (a is Actor attackA && b is Fighter targetB) TryHit(attackA, targetB, ca);
            else if (b is Actor attackB && a is Fighter targetA) TryHit(attackB, targetA, cb);
        }

        private static void Touch(Entity self, Entity other, Contact c)
        {
            if (self.IsDead) return;
            if (self is Fighter f) f.Def.Behaviour?.OnTouch(f, other, c);
            else if (self is Actor a) a.Def.Behaviour?.OnTouch(a, other, c);
        }

        private static void Overlap(Entity self, Entity other, Contact c)
        {
            if (self.IsDead) return;
            if (self is Fighter f) f.Def.Behaviour?.OnOverlap(f, other, c);
            else if (self is Actor a) a.Def.Behaviour?.OnOverlap(a, other, c);
        }

        /// <summary>
        /// An actor that carries damage or force lands on a fighter that is neither immune to it nor
        /// invulnerable, if both sides allow: the attack applies, the actor's immunity time starts,
        /// hit pause (when the mode has it) holds both, and both hear of it.
        /// </summary>
        private void TryHit(Actor attack, Fighter target, Contact c)
        {
            if (attack.IsDead || target.IsDead || target.IsGhost || target.IsInvulnerable || target.IsImmuneTo(attack)) return;
            if (attack.Damage <= 0f && attack.Force == 0f) return;
            Contact back = c.Flipped();
            if (attack.Def.Behaviour != null && !attack.Def.Behaviour.AllowHit(attack, target, c)) return;
            if (target.Def.Behaviour != null && !target.Def.Behaviour.AllowHit(target, attack, back)) return;
            float before = target.Health;
            target.ApplyAttack(attack);
            target.AddImmunity(attack, attack.ImmunityTime);
            bool melee = attack.Def.Movement != MovementMode.Projectile;
            if (tuning.HitPauseOn)
            {
                target.HitPauseTicks = Mathf.Max(target.HitPauseTicks, melee ? tuning.MeleePause : tuning.RangedPause);
                if (attack.Owner != null && attack.Owner != target)
                    attack.Owner.HitPauseTicks = Mathf.Max(attack.Owner.HitPauseTicks, tuning.AttackerPause);
            }
            Events.Push(new SimEvent
            {
                Type = SimEventType.Hit,
                Position = target.Position,
                Direction = attack.Direction,
                A = before - target.Health,
                B = melee ? 1f : 0f,
                Team = attack.Team,
                EntityId = attack.Id,
                TargetId = target.Id,
                ContextId = attack.Id,
            });
            attack.Def.Behaviour?.OnHit(attack, target, c);
            target.Def.Behaviour?.OnHit(target, attack, back);
        }

        /// <summary>A body whose centre ended inside a solid it collides with goes to the nearest
        /// clear point.</summary>
        private void EscapeSolids()
        {
            solidActors.Clear();
            foreach (Entity e in registered)
            {
                if (e is Actor a && a.Def.Solid && !a.IsDead) solidActors.Add(a);
            }
            if (solidActors.Count == 0) return;
            foreach (Entity e in registered)
            {
                if (!(e is Fighter f) || f.IsDead || f.IsGhost) continue;
                solids.Clear();
                foreach (Actor a in solidActors)
                {
                    if (collisions.CanCollide(a.Collision, f.Collision, Friendly(a, f))) solids.Add(a.HitBox);
                }
                if (solids.Count > 0 && escape.TryEscape(in f.HitBox, solids, Config.Bounds, out Vector2 to))
                {
                    f.Position = to;
                    f.UpdateHitBox();
                }
            }
        }
    }
}
