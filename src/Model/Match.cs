/*
 * Runs one match on top of a World: it tracks players and team scores and moves through lobby,
 * round start, fighting, round over, game over and win states, one Tick at a time. Tick syncs the
 * world, applies objective scores, then runs the current state's handler, and in the fighting
 * state updates fighters and NPCs and turns deaths into points, eliminations and win checks. Most
 * score changes push a Scored event, and every state change goes through SetState, which resets
 * the per-state counters and announces the new state. On an authoritative world the match
 * registers itself and its stats with the World and forwards spawns, deaths and commands to the
 * rules' mode script.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using NoQuarter;
using NoQuarter.Model;
using UnityEngine;

namespace NoQuarter.Model
{
    public sealed class Match
    {
        /// <summary>
        /// Counts fighting ticks while the death ring is enabled, and SetState zeroes it, so the
        /// ring's start delay and closing run again from each new state.
        /// </summary>
        private int ringTicks;
        public readonly World World;
        public readonly MatchRules Rules;
        public const int RoundStartTicks = 200;
        public const int RoundOverTicks = 60;
        public const int GameOverTicks = 60;
        /// <summary>
        /// Number of parts in one point, so ScoreSixtieths holds fractional scores in units of
        /// 1/60.
        /// </summary>
        public const int ScoreParts = 60;
        public const int SpawnEtheralTicks = 75;
        public FighterDef SpectatorClass;
        /// <summary>
        /// Set only through SetState or ApplyReplica, which also mirror it into World.MatchState.
        /// </summary>
        public MatchState State { get; private set; }
        public int Timer { get; private set; }
        public float TimePercent { get; private set; }
        public int Round { get; private set; }
        public Team WinTeam { get; private set; }
        /// <summary>
        /// Left to the mode script to fill, and cleared by ReturnToLobby.
        /// </summary>
        public object ModeState;
        public MatchSaves Saves;
        /// <summary>
        /// False until TickMode has called the script's OnStart; SetState resets it on Lobby and
        /// RoundStart, so OnStart runs once per round.
        /// </summary>
        private bool modeStarted;
        /// <summary>
        /// Used as WinTeam when a co-op team is wiped out, marking a match that no one won.
        /// </summary>
        public const Team CoopDefeatTeam = Team.Black;

        public bool RunModeCommand(int playerId, string command, string arg)
        {
            // Commands are only handled by an authoritative world with a mode script, and both
            // command and arg must pass the ModeCommands checks, with a null arg checked and
            // passed on as an empty string.
            if (World.Mode != WorldMode.Authoritative || Rules.ModeScript == null) return false;
            if (!ModeCommands.IsCommand(command) || !ModeCommands.IsArg(arg ?? "")) return false;
            MatchPlayer player = FindPlayer(playerId);
            // Bots and players with no current fighter can't issue commands; true is returned only
            // after the script got the command.
            if (player == null || player.IsBot || player.Fighter == null) return false;
            Rules.ModeScript.OnCommand(this, player.Fighter, command, arg ?? "");
            return true;
        }

        public readonly List<MatchPlayer> Players = new List<MatchPlayer>();
        public readonly Dictionary<Team, int> Scores = new Dictionary<Team, int>();
        /// <summary>
        /// Leftover fractions of a point per team, always below ScoreParts after SplitRingKill adds
        /// to them; ScoreOf adds them to the whole points.
        /// </summary>
        public readonly Dictionary<Team, int> ScoreSixtieths = new Dictionary<Team, int>();
        public readonly MatchStats Stats = new MatchStats();
        public readonly List<Vector2> SpawnPoints = new List<Vector2>();

        /// <summary>
        /// Fighters brought to zero health by the ring this tick, so AwardPendingPoint can share
        /// their point out instead of crediting the last hitter.
        /// </summary>
        private readonly HashSet<Fighter> ringKills = new HashSet<Fighter>();
        /// <summary>
        /// Set by win checks during a fighting tick and consumed by SettleRound at the end of that
        /// tick, once every fighter has been updated.
        /// </summary>
        private bool roundSettling;
        public readonly MatchUi Ui = new MatchUi();

        public Match(World world, MatchRules rules)
        {
            World = world;
            Rules = rules;
            // An authoritative custom match cannot run without its ModeDef, so this fails at
            // construction rather than on the first tick.
            if (rules.Type == MatchType.Custom && rules.Custom == null && world.Mode == WorldMode.Authoritative)
                throw new ArgumentException("a custom mode's match needs its ModeDef (MatchRules.Custom)", "rules");
            // Competitive matches wait in the lobby, where the world is harmless and stats don't
            // record; other matches start fighting at once.
            State = rules.Competitive ? MatchState.Lobby : MatchState.Fighting;
            World.Harmless = State == MatchState.Lobby;
            World.ApplyMode(rules);
            // Only the authoritative world links the match and its stats, which is how fighter
            // code can report stats for this match.
            if (world.Mode == WorldMode.Authoritative) world.Match = this;
            if (world.Mode == WorldMode.Authoritative) world.Stats = Stats;
            Stats.Recording = State == MatchState.Fighting;
        }

        public MatchPlayer FindPlayer(int playerId)
        {
            return Players.FirstOrDefault(p => p.PlayerId == playerId);
        }

        /// <summary>
        /// The player is spawned at once at its team's spawn point, and the score table is
        /// refreshed so a new team gets a zero score entry.
        /// </summary>
        public MatchPlayer AddPlayer(int playerId, string name, string classId, Team team, bool isBot = false)
        {
            MatchPlayer player = new MatchPlayer { PlayerId = playerId, Name = name, ClassId = classId, Team = team, IsBot = isBot };
            Players.Add(player);
            // If the class id is unknown, SpawnFighter only logs, so the player is still listed
            // but has no fighter.
            SpawnFighter(player, SpawnPointFor(team));
            RefreshScoreTeams();
            return player;
        }

        public void RemovePlayer(int playerId)
        {
            MatchPlayer player = FindPlayer(playerId);
            if (player == null) return;
            if (player.Fighter != null) World.RemoveFighter(player.Fighter);
            Players.Remove(player);
            // When the last player of a team leaves, RefreshScoreTeams also drops that team's
            // score and fractions.
            RefreshScoreTeams();
        }

        public void ChangeLoadout(int playerId, string classId, Team team)
        {
            MatchPlayer player = FindPlayer(playerId);
            if (player == null) return;
            // A swap keeps the old fighter's position, so changing class or team doesn't move the
            // player; with no fighter the new team's spawn point is used.
            Vector2 position = player.Fighter != null ? player.Fighter.Position : SpawnPointFor(team);
            if (player.Fighter != null) World.RemoveFighter(player.Fighter);
            player.ClassId = classId;
            player.Team = team;
            // Respawning clears Eliminated, so a loadout change brings an eliminated player back.
            SpawnFighter(player, position);
            RefreshScoreTeams();
        }

        private void SpawnFighter(MatchPlayer player, Vector2 position)
        {
            // Returns early on an unknown class, before Eliminated and the watch flag are reset.
            FighterDef def = World.Content.GetFighter(player.ClassId);
            if (def == null)
            {
                Debug.LogError("[Match] Unknown fighter class '" + player.ClassId + "'");
                return;
            }
            player.Fighter = World.AddFighter(def, player.Team, player.PlayerId, player.Name, position);
            player.Fighter.RespawnTotal = Rules.RespawnTicks;
            // In lives modes every spawn starts with the per-round lives count and shows it.
            if (Rules.UsesLives)
            {
                player.Fighter.Lives = LivesEachRound;
                player.Fighter.ShowLives = true;
            }
            player.Eliminated = false;
            player.WatchesWhileDead = false;
            // Non-combatant classes, such as the spectator class, are not reported to the mode
            // script as spawns.
            if (!def.NonCombatant) ModeSpawned(player.Fighter);
        }

        private void ModeSpawned(Fighter f)
        {
            // Only the authoritative side runs the mode script, so replicas never see OnSpawn.
            if (World.Mode == WorldMode.Authoritative) Rules.ModeScript?.OnSpawn(this, f);
        }

        /// <summary>
        /// Keeps Scores keyed by exactly the teams that have a non-spectator player: new teams
        /// start at zero and existing teams keep their points.
        /// </summary>
        private void RefreshScoreTeams()
        {
            HashSet<Team> present = new HashSet<Team>(
                Players.Where(p => !p.IsSpectator(World.Content)).Select(p => p.Team));
            foreach (Team team in present)
            {
                if (!Scores.ContainsKey(team)) Scores[team] = 0;
            }
            // Iterates over a copied key list because entries are removed inside the loop.
            foreach (Team team in Scores.Keys.ToList())
            {
                if (!present.Contains(team))
                {
                    Scores.Remove(team);
                    ScoreSixtieths.Remove(team);
                }
            }
        }

        /// <summary>
        /// Whole points plus fractions: 3 points and 30 sixtieths give 3.5, and a team with no
        /// entry scores 0.
        /// </summary>
        public float ScoreOf(Team team)
        {
            return (Scores.TryGetValue(team, out int points) ? points : 0)
                + (ScoreSixtieths.TryGetValue(team, out int sixtieths) ? sixtieths : 0) / 60f;
        }

        public string ScoreLabel(Team team)
        {
            // Invariant culture with at most two decimals, so 3 points and 20 sixtieths show as
            // "3.33" on any locale.
            return ScoreOf(team).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        public Vector2 SpawnPointFor(Team team)
        {
            // With no spawn points every team spawns at the arena centre.
            if (SpawnPoints.Count == 0) return World.Config.Bounds.center;
            // In sided modes red and blue are remapped by role: the current attackers always use
            // red's spawn and the defenders blue's, so the sides swap spawns when the attackers
            // change; other teams keep their own.
            if (Rules.HasSides) team = team == Team.Red || team == Team.Blue ? (team == Attackers ? Team.Red : Team.Blue) : team;
            // Picks by team value modulo the point count, so with two points a team whose value is
            // 3 uses point 1.
            return SpawnPoints[(int)team % SpawnPoints.Count];
        }

        /// <summary>
        /// A custom mode's positive RoundLives overrides the rules' Lives; zero or less falls back
        /// to Rules.Lives.
        /// </summary>
        private int LivesEachRound => Rules.Type == MatchType.Custom && Rules.Custom != null && Rules.Custom.RoundLives > 0
            ? Rules.Custom.RoundLives : Rules.Lives;

        /// <summary>
        /// Recomputed from the rounds played, so the attacking side follows the round count;
        /// without sides red is always the attacker.
        /// </summary>
        public Team Attackers => Rules.HasSides
            ? MatchModes.SideAttackers(Rules.ScoreToWin, RoundsPlayed) : Team.Red;

        /// <summary>
        /// Sum of the red and blue whole points; fractions are not counted.
        /// </summary>
        public int RoundsPlayed => (Scores.TryGetValue(Team.Red, out int r) ? r : 0)
            + (Scores.TryGetValue(Team.Blue, out int b) ? b : 0);

        /// <summary>
        /// Copies replicated state into a non-authoritative match and fails on an authoritative
        /// one, which drives its own states.
        /// </summary>
        public void ApplyReplica(MatchState state, int timer, Team winTeam)
        {
            if (World.Mode == WorldMode.Authoritative)
                throw new InvalidOperationException("an authoritative match runs its own states");
            State = state;
            Timer = timer;
            WinTeam = winTeam;
            // Only the round start countdown has a progress value here: a timer of 100 gives 0.5.
            TimePercent = state == MatchState.RoundStart ? timer / (float)RoundStartTicks : 0f;
            World.Harmless = state == MatchState.Lobby;
            World.MatchState = state;
            World.Attackers = Attackers;
        }

        public void BeginRounds()
        {
            // Rounds can begin only from the lobby or after a win; score keys stay in place but
            // are zeroed.
            if (State != MatchState.Lobby && State != MatchState.Win) return;
            foreach (Team team in Scores.Keys.ToList()) Scores[team] = 0;
            ScoreSixtieths.Clear();
            Stats.Clear();
            SetState(MatchState.RoundStart);
        }

        /// <summary>
        /// Resets scores, stats, mode state and round count, clears NPCs and actors, and respawns
        /// every player at a spawn point before entering the starting state.
        /// </summary>
        public void ReturnToLobby()
        {
            foreach (Team team in Scores.Keys.ToList()) Scores[team] = 0;
            ScoreSixtieths.Clear();
            Stats.Clear();
            ModeState = null;
            Round = 0;
            World.ClearNpcs();
            World.ClearActors(false);
            foreach (MatchPlayer player in Players)
            {
                if (player.Fighter != null) World.RemoveFighter(player.Fighter);
                SpawnFighter(player, SpawnPointFor(player.Team));
            }
            SetState(Rules.Competitive ? MatchState.Lobby : MatchState.Fighting);
            World.Attackers = Attackers;
        }

        /// <summary>
        /// Every state change also clears the timer, ring, ring kills and round settling, and
        /// pushes a MatchState event with the state's name as its id.
        /// </summary>
        private void SetState(MatchState state)
        {
            State = state;
            Timer = 0;
            TimePercent = 0f;
            World.Harmless = state == MatchState.Lobby;
            Stats.Recording = state == MatchState.Fighting;
            ringTicks = 0;
            ringKills.Clear();
            roundSettling = false;
            // Only a fresh lobby or round start lets the mode script start again; GameOver, Win
            // and RoundOver keep modeStarted as it is.
            if (state == MatchState.Lobby || state == MatchState.RoundStart) modeStarted = false;
            World.Ring = default;
            World.MatchState = state;
            World.Events.Push(new SimEvent { Type = SimEventType.MatchState, Id = state.ToString() });
        }

        /// <summary>
        /// One simulation step: world flags are synced first, objective scores are applied before
        /// the state handler so they count while the state is still Fighting, and spectators and
        /// dead watchers are handled in every state.
        /// </summary>
        public void Tick()
        {
            World.MatchState = State;
            World.Attackers = Attackers;
            CountObjectiveScores();
            switch (State)
            {
                case MatchState.Lobby:
                    LobbyTick();
                    break;
                case MatchState.RoundStart:
                    RoundStartTick();
                    break;
                case MatchState.RoundOver:
                    RoundOverTick();
                    break;
                case MatchState.GameOver:
                    GameOverTick();
                    break;
                case MatchState.Win:
                    WinTick();
                    break;
                default:
                    FightingTick();
                    break;
            }
            // Outside fighting NPCs are not updated but stay registered in the world while alive.
            if (State != MatchState.Fighting) HoldNpcs();
            TickSpectators();
            TickDeadWatchers();
        }

        /// <summary>
        /// Ghosts count as active; players without a fighter, eliminated players and non-combatant
        /// classes do not.
        /// </summary>
        private IEnumerable<MatchPlayer> ActivePlayers =>
            Players.Where(p => p.Fighter != null && !p.Eliminated && !p.Fighter.Def.NonCombatant);

        /// <summary>
        /// Non-combatant fighters such as spectators skip ActivePlayers, so they are updated and
        /// kept inside the arena here, in every state.
        /// </summary>
        private void TickSpectators()
        {
            foreach (MatchPlayer player in Players)
            {
                Fighter f = player.Fighter;
                if (f == null || !f.Def.NonCombatant) continue;
                World.UpdateFighter(f);
                World.ClampToBounds(f);
            }
        }

        /// <summary>
        /// Lets a dead human who waits at base watch living teammates: action 1 steps forward and 2
        /// or 11 step back, but only on the tick the action changes, so holding a button steps
        /// once.
        /// </summary>
        private void TickDeadWatchers()
        {
            foreach (MatchPlayer player in Players)
            {
                Fighter f = player.Fighter;
                int held = f != null ? f.Input.Action : 0;
                bool fresh = held != player.HeldAction;
                player.HeldAction = held;
                // Spectators and fighterless players never watch; the held action was recorded
                // first, so the edge check stays correct for the next tick.
                if (f == null || f.Def.NonCombatant) { player.WatchesWhileDead = false; continue; }
                // Leaving ghost state, waiting away from base or being a bot ends any watching.
                if (!f.IsGhost || !World.GhostsWaitAtBase || player.IsBot)
                {
                    if (player.WatchesWhileDead) StopWatching(player);
                    continue;
                }
                int step = fresh ? (held == 1 ? 1 : held == 2 || held == 11 ? -1 : 0) : 0;
                // Any movement input ends watching so the view returns to the player's own
                // fighter.
                if (f.Input.MoveX != 0f || f.Input.MoveY != 0f) { if (player.WatchesWhileDead) StopWatching(player); continue; }
                if (step != 0) { WatchTeammate(player, step); continue; }
                // If the watched teammate died, left or became a ghost, the view moves to the next
                // one.
                if (player.WatchesWhileDead)
                {
                    Fighter who = World.Find(f.ViewTargetId) as Fighter;
                    if (who == null || !WatchableBy(f, who)) WatchTeammate(player, 1);
                }
            }
        }

        /// <summary>
        /// A valid watch target is another living, non-ghost, combatant fighter on the same team.
        /// </summary>
        private static bool WatchableBy(Fighter f, Fighter other)
        {
            return other != f && other.Team == f.Team && !other.Def.NonCombatant && !other.IsDead && !other.IsGhost;
        }

        /// <summary>
        /// Cycles through the world's fighter list from the current target, or from before either
        /// end when not yet watching, and picks the first valid teammate in the step direction.
        /// </summary>
        private void WatchTeammate(MatchPlayer p, int step)
        {
            Fighter f = p.Fighter;
            var all = World.Fighters;
            int n = all.Count;
            // With four fighters, step 1 from -1 tries indices 0, 1, 2, 3, and step -1 from 4
            // tries 3, 2, 1, 0.
            int start = step > 0 ? -1 : n;
            if (p.WatchesWhileDead)
                for (int i = 0; i < n; i++) if (all[i].Id == f.ViewTargetId) start = i;
            for (int k = 1; k <= n; k++)
            {
                // The double modulo keeps negative positions in range: watching index 0 with step
                // -1 gives ((0 - 1) % 4 + 4) % 4 = 3.
                Fighter candidate = all[((start + step * k) % n + n) % n];
                if (!WatchableBy(f, candidate)) continue;
                f.ViewTargetId = candidate.Id;
                p.WatchesWhileDead = true;
                return;
            }
            // With no valid teammate, or no fighters at all, watching stops.
            if (p.WatchesWhileDead) StopWatching(p);
        }

        private static void StopWatching(MatchPlayer p)
        {
            p.WatchesWhileDead = false;
            if (p.Fighter != null) p.Fighter.ViewTargetId = 0;
        }

        /// <summary>
        /// Lobby fighters move freely but can't be hurt: health is refilled before and after the
        /// update, and lives are reset each tick.
        /// </summary>
        private void LobbyTick()
        {
            // Iterates a snapshot so changes made during updates don't affect the loop.
            foreach (MatchPlayer player in ActivePlayers.ToList())
            {
                Fighter f = player.Fighter;
                f.Health = f.MaxHealth;
                World.UpdateFighterOnce(f);
                f.Health = f.MaxHealth;
                if (Rules.UsesLives) f.Lives = LivesEachRound;
                World.ClampToBounds(f);
                World.Register(f);
                World.UpdateOwnedActors(f, runLogic: true);
            }
        }

        /// <summary>
        /// The first tick of a round start clears NPCs and actors and respawns every non-spectator
        /// at its spawn point; then all fighters are locked for the countdown.
        /// </summary>
        private void RoundStartTick()
        {
            if (Timer == 0)
            {
                World.ClearNpcs();
                World.ClearActors(false);
                foreach (MatchPlayer player in Players)
                {
                    if (player.IsSpectator(World.Content)) continue;
                    if (player.Fighter != null) World.RemoveFighter(player.Fighter);
                    player.Fighter = null;
                    player.Eliminated = false;
                    SpawnFighter(player, SpawnPointFor(player.Team));
                }
                // Refreshed after respawning because players may have changed team since the last
                // round.
                RefreshScoreTeams();
            }
            foreach (MatchPlayer player in ActivePlayers)
            {
                Fighter f = player.Fighter;
                f.Locks |= LockFlags.All;
                if (Rules.UsesLives) f.Lives = LivesEachRound;
                World.Register(f);
                World.UpdateFighterOnce(f);
            }
            Timer++;
            TimePercent = Timer / (float)RoundStartTicks;
            // The fight starts once the timer passes RoundStartTicks, so the countdown lasts 201
            // ticks.
            if (Timer > RoundStartTicks)
            {
                SetState(MatchState.Fighting);
                StatusDef etheral = World.Content.GetStatus("etheral");
                foreach (MatchPlayer player in ActivePlayers)
                {
                    Fighter f = player.Fighter;
                    // Fighters are put back on their spawn points and unlocked; the status with id
                    // "etheral" is applied for SpawnEtheralTicks only if the content defines it.
                    f.Position = SpawnPointFor(f.Team);
                    f.Locks &= ~LockFlags.All;
                    if (etheral != null) f.AddStatus(etheral, f, SpawnEtheralTicks);
                }
            }
        }

        private void FightingTick()
        {
            // The mode script runs first and may end the round or match, in which case this tick
            // skips the fighter updates.
            TickMode();
            if (State != MatchState.Fighting) return;
            // The ring deals its damage before fighters update, so a ring kill is in ringKills
            // when AwardPendingPoint runs for that fighter this tick.
            TickDeathRing();
            foreach (MatchPlayer player in ActivePlayers.ToList())
            {
                Fighter f = player.Fighter;
                bool wasGhost = f.IsGhost;
                FighterTickResult result = World.UpdateFighter(f);
                // Runs every update, not only on death, so any PendingPoint the fighter carries is
                // settled in the same tick.
                AwardPendingPoint(f);
                if (result == FighterTickResult.Died)
                {
                    // With respawn waves the ghost time is aligned to a wave, otherwise it is the
                    // rules' fixed respawn time.
                    f.StartGhost(RespawnDelay());
                    if (World.GhostsWaitAtBase) f.Position = SpawnPointFor(f.Team);
                    // Only non-free modes that use lives eliminate; the player's fighter is then
                    // replaced or removed.
                    if (Rules.Type != MatchType.Free && Rules.UsesLives && f.Lives <= 0)
                        Eliminate(player);
                    CheckWinState();
                }
                else if (wasGhost && !f.IsGhost)
                {
                    ModeSpawned(f);
                }
                // Eliminate has replaced or removed the fighter, so it gets no further processing.
                if (player.Eliminated) continue;
                if (Rules.UsesLives) f.ShowLives = true;
                World.ClampToBounds(f);
                // Ghosts are not registered in the world this tick.
                if (!f.IsGhost) World.Register(f);
                World.UpdateOwnedActors(f, runLogic: true);
            }
            TickNpcs();
            // Deferred round settling runs after all fighters and NPCs, so deaths on the same tick
            // are all seen before deciding the round.
            if (roundSettling) SettleRound();
        }

        private void TickMode()
        {
            IModeBehaviour script = Rules.ModeScript;
            if (script == null || World.Mode != WorldMode.Authoritative) return;
            if (!modeStarted)
            {
                modeStarted = true;
                // The round counter rises when the script starts, on the first fighting tick after
                // a lobby or round start.
                Round++;
                script.OnStart(this);
                // OnStart may change state, for example by ending the round, and then OnTick is
                // skipped.
                if (State != MatchState.Fighting) return;
            }
            script.OnTick(this);
        }

        private void TickNpcs()
        {
            List<Fighter> npcs = World.Npcs;
            if (npcs.Count == 0) return;
            // Iterates a copy because RemoveNpc changes the NPC list during the loop.
            foreach (Fighter npc in npcs.ToArray())
            {
                if (npc.IsDead)
                {
                    World.RemoveNpc(npc);
                    continue;
                }
                BotBrain brain = World.BrainOf(npc);
                // A brain drives the NPC's input only while nothing else controls it.
                if (brain != null && !npc.IsControlled) npc.RawInput = brain.Think(npc, World);
                FighterTickResult result = World.UpdateFighter(npc);
                // An NPC that dies or turns ghost is removed for good rather than respawned.
                if (result == FighterTickResult.Died || npc.IsGhost)
                {
                    NpcDied(npc);
                    continue;
                }
                World.ClampToBounds(npc);
                World.Register(npc);
                World.UpdateOwnedActors(npc, runLogic: true);
            }
        }

        private void HoldNpcs()
        {
            foreach (Fighter npc in World.Npcs)
            {
                if (!npc.IsDead && !npc.IsGhost) World.Register(npc);
            }
        }

        /// <summary>
        /// NPC deaths never score for a team: the pending point is dropped, while stats and the
        /// script still learn of the death on the authoritative side.
        /// </summary>
        private void NpcDied(Fighter f)
        {
            f.PendingPoint = false;
            // The killer is resolved before the NPC is removed from the world.
            Fighter killer = KillerOf(f);
            if (World.Mode == WorldMode.Authoritative)
                Stats.Death(f, f.LastHitByPlayer, f.LastHitBy);
            World.RemoveNpc(f);
            if (World.Mode == WorldMode.Authoritative)
                Rules.ModeScript?.OnDeath(this, f, killer);
        }

        /// <summary>
        /// Returns null when nobody hit the fighter or it hit itself, and also when the last hitter
        /// isn't a listed player or has no fighter.
        /// </summary>
        private Fighter KillerOf(Fighter f)
        {
            if (f.LastHitByPlayer == 0 || f.LastHitByPlayer == f.PlayerId) return null;
            return FindPlayer(f.LastHitByPlayer)?.Fighter;
        }

        /// <summary>
        /// Lets a custom mode script end the whole match with a chosen winner; ignored outside
        /// fighting or in other match types.
        /// </summary>
        public void EndMatchCustom(Team winner)
        {
            if (Rules.Type != MatchType.Custom || State != MatchState.Fighting) return;
            WinTeam = winner;
            SetState(MatchState.GameOver);
        }

        /// <summary>
        /// A null winner, or a team without a score entry, ends the round with no point; reaching
        /// ScoreToWin ends the match instead of the round.
        /// </summary>
        public void EndRoundCustom(Team? winner)
        {
            if (Rules.Type != MatchType.Custom || State != MatchState.Fighting) return;
            if (winner is Team team && Scores.ContainsKey(team))
            {
                Scores[team] += 1;
                World.Events.Push(new SimEvent { Type = SimEventType.Scored, Team = team });
            }
            if (Scores.Count > 0 && Scores.Values.Max() >= Rules.ScoreToWin) EndGame();
            else SetState(MatchState.RoundOver);
        }

        /// <summary>
        /// Counts active non-spectators, ghosts included, optionally limited to one team.
        /// </summary>
        public int PlayersInFight(Team? team = null)
        {
            int count = 0;
            foreach (MatchPlayer player in ActivePlayers)
            {
                if (player.IsSpectator(World.Content)) continue;
                if (team is Team t && player.Team != t) continue;
                count++;
            }
            return count;
        }

        /// <summary>
        /// Fighters get a full update only on every third tick and just PreTick on the others, so
        /// the 61-tick pause gives about 20 full updates.
        /// </summary>
        private void RoundOverTick()
        {
            Timer++;
            bool animate = Timer % 3 == 0;
            foreach (MatchPlayer player in ActivePlayers)
            {
                Fighter f = player.Fighter;
                if (animate) World.UpdateFighterOnce(f);
                else f.PreTick();
                World.ClampToBounds(f);
                if (!f.IsGhost) World.Register(f);
                World.UpdateOwnedActors(f, runLogic: animate);
            }
            if (Timer > RoundOverTicks)
            {
                SetState(MatchState.RoundStart);
                // Spawn points are shuffled between rounds, except in custom modes whose ModeDef
                // is missing or doesn't ask for it.
                if (Rules.Type != MatchType.Custom || (Rules.Custom != null && Rules.Custom.ShuffleSpawns))
                    ShuffleSpawnPoints();
            }
        }

        /// <summary>
        /// During the game over pause eliminated players return and health is set to half of
        /// maximum each tick; after 61 ticks the win state follows.
        /// </summary>
        private void GameOverTick()
        {
            Timer++;
            RestoreEliminated();
            foreach (MatchPlayer player in ActivePlayers)
            {
                Fighter f = player.Fighter;
                f.Health = f.MaxHealth / 2f;
                World.UpdateFighterOnce(f);
                World.ClampToBounds(f);
                if (!f.IsGhost) World.Register(f);
                World.UpdateOwnedActors(f, runLogic: true);
            }
            if (Timer > GameOverTicks) SetState(MatchState.Win);
        }

        /// <summary>
        /// The win state has no timer and lasts until the lobby or new rounds are started: losers
        /// are locked and spun, winners are marked and grow.
        /// </summary>
        private void WinTick()
        {
            RestoreEliminated();
            foreach (MatchPlayer player in ActivePlayers)
            {
                Fighter f = player.Fighter;
                if (f.Team != WinTeam)
                {
                    f.TickLocks |= LockFlags.Act | LockFlags.Rotate;
                    f.Locks |= LockFlags.Act | LockFlags.Rotate;
                    f.SpriteSpin = SimMath.WrapAngle(f.SpriteSpin + 0.05f);
                }
                else
                {
                    f.IsWinner = true;
                    // Each tick moves the size a hundredth of the way towards 2: from 1 it becomes
                    // 102/101, about 1.0099, and it never passes 2.
                    if (f.SizeMultiplier <= 2f) f.SizeMultiplier = (f.SizeMultiplier * 100f + 2f) / 101f;
                }
                if (World.UpdateFighterOnce(f) == FighterTickResult.Died)
                {
                    // Deaths here respawn after the rules' fixed time, and lives are kept at least
                    // 1 so nobody is eliminated in the win state.
                    f.StartGhost(Rules.RespawnTicks);
                    if (f.Lives <= 0) f.Lives = 1;
                }
                World.ClampToBounds(f);
                if (!f.IsGhost) World.Register(f);
                World.UpdateOwnedActors(f, runLogic: true);
            }
        }

        /// <summary>
        /// The ring runs in lives modes, or for custom modes only when their ModeDef enables it,
        /// and only if the world config has it enabled.
        /// </summary>
        private void TickDeathRing()
        {
            ringKills.Clear();
            DeathRingTuning tuning = World.Config.DeathRing;
            if (!(Rules.Type == MatchType.Custom ? Rules.UsesLives && Rules.Custom?.DeathRing == true : Rules.UsesLives)) return;
            if (tuning == null || !tuning.Enabled) return;
            ringTicks++;
            // The ring waits StartTicks ticks into the state, then shrinks.
            int age = ringTicks - tuning.StartTicks;
            if (age <= 0) return;
            Rect b = World.Config.Bounds;
            Vector2 arena = new Vector2(b.width, b.height);
            // The radius starts at half the arena diagonal and closes linearly to MinRadius,
            // capped at that half, over CloseTicks: a 300 by 400 arena gives 250, and with
            // MinRadius 100 and CloseTicks 1000 an age of 500 gives 175.
            float half = arena.magnitude / 2f;
            float t = Mathf.Clamp01(age / (float)tuning.CloseTicks);
            World.Ring = new DeathRing
            {
                Active = true,
                Center = b.center,
                Radius = Mathf.Lerp(half, Mathf.Min(tuning.MinRadius, half), t)
            };
            // Damage is dealt every DamageEveryTicks ticks of ring age, only to non-ghosts outside
            // it.
            if (age % tuning.DamageEveryTicks != 0) return;
            foreach (MatchPlayer player in ActivePlayers)
            {
                Fighter f = player.Fighter;
                if (f.IsGhost || !World.Ring.Outside(f.Position)) continue;
                bool wasAlive = f.Health > 0;
                // The damage is credited to the team that last hit the fighter, pushing it away
                // from the ring centre.
                f.TakeDamage(tuning.HitDamage, f.LastHitBy, SimMath.NormalizeOrZero(f.Position - World.Ring.Center));
                // Only a hit that takes a fighter from above zero to zero or below counts as a
                // ring kill.
                if (wasAlive && f.Health <= 0) ringKills.Add(f);
            }
        }

        /// <summary>
        /// Shares one point from a ring death among every other team still fighting that has a
        /// score entry, carrying fractions in ScoreSixtieths.
        /// </summary>
        private void SplitRingKill(Fighter f)
        {
            List<Team> others = ActivePlayers
                .Where(p => p.Fighter != f && p.Team != f.Team && !p.IsSpectator(World.Content))
                .Select(p => p.Team).Distinct().Where(Scores.ContainsKey).ToList();
            if (others.Count == 0) return;
            // Integer division: two other teams get 30 sixtieths each, seven get 8 each.
            int shareSixtieths = ScoreParts / others.Count;
            foreach (Team team in others)
            {
                int total = (ScoreSixtieths.TryGetValue(team, out int h) ? h : 0) + shareSixtieths;
                // A team holding 45 sixtieths that gets 30 reaches 75: one whole point is added
                // and 15 stay as fraction.
                Scores[team] += total / ScoreParts;
                ScoreSixtieths[team] = total % ScoreParts;
                World.Events.Push(new SimEvent { Type = SimEventType.Scored, Team = team });
            }
        }

        /// <summary>
        /// Settles a fighter's pending point: stats and the mode script always learn of the death
        /// on the authoritative side, and then a team's score may change.
        /// </summary>
        private void AwardPendingPoint(Fighter f)
        {
            if (!f.PendingPoint) return;
            f.PendingPoint = false;
            if (World.Mode == WorldMode.Authoritative)
            {
                Stats.Death(f, f.LastHitByPlayer, f.LastHitBy);
                Rules.ModeScript?.OnDeath(this, f, KillerOf(f));
            }
            // Custom modes score kills only if their ModeDef says so and only while fighting;
            // other modes give no kill points when they score round wins.
            if (Rules.Type == MatchType.Custom ? Rules.Custom?.KillsScore != true || State != MatchState.Fighting : Rules.ScoresRoundWins) return;
            // A ring kill's point is split among the other teams instead of going to the last
            // hitter.
            if (ringKills.Remove(f)) { SplitRingKill(f); return; }
            Fighter killer = KillerOf(f);
            // Killing a teammate costs that team one point, and the score may go below zero here.
            if (killer != null && killer.Team == f.Team)
            {
                if (Scores.ContainsKey(killer.Team))
                {
                    Scores[killer.Team] -= 1;
                    World.Events.Push(new SimEvent { Type = SimEventType.Scored, Team = killer.Team });
                }
                return;
            }
            // A self-kill gives no team a point.
            if (f.LastHitByPlayer == f.PlayerId) return;
            // Shows a +1 effect just above and left of the victim, drawn even when the credited
            // team has no score entry.
            World.Events.Effect("plus_one", new Vector2(f.Position.x - 10f, f.Position.y - 50f), 0f, 1f, f.LastHitBy, 0);
            if (Scores.ContainsKey(f.LastHitBy))
            {
                Scores[f.LastHitBy] += 1;
                World.Events.Push(new SimEvent { Type = SimEventType.Scored, Team = f.LastHitBy });
            }
        }

        /// <summary>
        /// Applies score changes queued in the world, only for objective modes while fighting;
        /// queued changes are discarded in every other case, and scores never drop below zero.
        /// </summary>
        private void CountObjectiveScores()
        {
            List<(Team, int)> pending = World.PendingScores;
            if (pending.Count == 0) return;
            bool active = MatchModes.IsObjective(Rules.Type) && State == MatchState.Fighting;
            foreach ((Team team, int delta) in pending)
            {
                if (!active || !Scores.ContainsKey(team)) continue;
                // A team with 1 point and a delta of -3 ends at 0.
                Scores[team] = Math.Max(0, Scores[team] + delta);
                World.Events.Push(new SimEvent { Type = SimEventType.Scored, Team = team });
            }
            pending.Clear();
            if (!active) return;
            CheckWinState();
            // Custom modes may end the round on any score, but only if the win check did not
            // already end the match.
            if (Rules.Type == MatchType.Custom && Rules.Custom != null && Rules.Custom.ScoreEndsRound && State == MatchState.Fighting)
                SetState(MatchState.RoundOver);
        }

        /// <summary>
        /// With respawn waves the delay is the time to the next wave, pushed on by whole waves
        /// until it is at least 180: wave 60 and 50 ticks left give 50 + 3 × 60 = 230.
        /// </summary>
        private int RespawnDelay()
        {
            int wave = World.RespawnWaveTicks;
            if (wave <= 0) return Rules.RespawnTicks;
            int wait = World.TicksToNextWave;
            if (wait < 180)
                wait += (180 - wait + wave - 1) / wave * wave;
            return wait;
        }

        /// <summary>
        /// Humans are kept in the world as a spectator-class fighter at the spot where they fell,
        /// if one is configured; bots and players without it are left with no fighter.
        /// </summary>
        private void Eliminate(MatchPlayer p)
        {
            p.Eliminated = true;
            if (p.Fighter == null)
                return;

            Vector2 position = p.Fighter.Position;
            World.RemoveFighter(p.Fighter);
            p.Fighter = SpectatorClass != null && !p.IsBot
                ? World.AddFighter(SpectatorClass, p.Team, p.PlayerId, p.Name, position)
                : null;
        }

        /// <summary>
        /// Respawns every eliminated non-spectator; SpawnFighter clears Eliminated, so this acts
        /// once per player.
        /// </summary>
        private void RestoreEliminated()
        {
            foreach (MatchPlayer player in Players)
            {
                if (!player.Eliminated || player.IsSpectator(World.Content)) continue;
                if (player.Fighter != null) World.RemoveFighter(player.Fighter);
                SpawnFighter(player, SpawnPointFor(player.Team));
            }
        }

        /// <summary>
        /// Counts the teams that still have active non-spectators, ghosts included, and applies the
        /// match type's end rule; free matches never end here.
        /// </summary>
        private void CheckWinState()
        {
            if (Rules.Type == MatchType.Free) return;
            HashSet<Team> remainingTeams = new HashSet<Team>(
                ActivePlayers.Where(p => !p.IsSpectator(World.Content)).Select(p => p.Team));
            bool oneTeamLeft = remainingTeams.Count <= 1;
            int best = Scores.Count > 0 ? Scores.Values.Max() : 0;
            switch (Rules.Type)
            {
                case MatchType.Deathmatch:
                    if (best >= Rules.ScoreToWin) EndGame();
                    break;
                case MatchType.Rounds:
                    if (Rules.ScoresRoundWins)
                    {
                        // Rounds scored by round wins don't end here: once a single team is left,
                        // SettleRound decides at the end of the tick.
                        roundSettling |= oneTeamLeft && State == MatchState.Fighting;
                    }
                    else if (best >= Rules.ScoreToWin)
                    {
                        EndGame();
                    }
                    else if (oneTeamLeft)
                    {
                        SetState(MatchState.RoundOver);
                    }
                    break;
                case MatchType.Stock:
                    if (oneTeamLeft) EndGame();
                    break;
                case MatchType.Custom:
                    CheckCustomWin(best, remainingTeams);
                    break;
            }
        }

        /// <summary>
        /// Ends the match on reaching ScoreToWin, otherwise applies the ModeDef's last-standing
        /// rule when it uses lives.
        /// </summary>
        private void CheckCustomWin(int best, HashSet<Team> remainingTeams)
        {
            if (State != MatchState.Fighting) return;
            if (Scores.Count > 0 && best >= Rules.ScoreToWin) { EndGame(); return; }
            ModeDef def = Rules.Custom;
            if (def == null || !def.UsesLives || def.LastStanding == ModeEnding.None) return;
            // In co-op everyone shares one team, so the fight is lost only once nobody is left standing.
            bool empty = def.Teams == ModeTeams.Coop;
            if (!(empty ? remainingTeams.Count == 0 : remainingTeams.Count <= 1)) return;
            // A round ending only marks the round for settling later in the tick.
            if (def.LastStanding == ModeEnding.Round) { roundSettling = true; return; }
            // The co-op team was beaten: no one wins.
            if (empty) { WinTeam = CoopDefeatTeam; SetState(MatchState.GameOver); }
            else EndGame();
        }

        /// <summary>
        /// Rechecks the teams still standing; if more than one remain, for example after a respawn,
        /// the round goes on.
        /// </summary>
        private void SettleRound()
        {
            roundSettling = false;
            if (State != MatchState.Fighting) return;
            List<Team> present = ActivePlayers.Where(p => !p.IsSpectator(World.Content))
                .Select(p => p.Team).Distinct().ToList();
            if (present.Count > 1) return;
            // A surviving co-op team means the fight isn't over.
            if (Rules.Type == MatchType.Custom && Rules.Custom?.Teams == ModeTeams.Coop && present.Count == 1) return;
            // The lone surviving team wins the round point; if nobody is left, no point is given
            // and the round still ends.
            if (present.Count == 1 && Scores.ContainsKey(present[0]))
            {
                Scores[present[0]] += 1;
                World.Events.Push(new SimEvent { Type = SimEventType.Scored, Team = present[0] });
            }
            if (Scores.Count > 0 && Scores.Values.Max() >= Rules.ScoreToWin) EndGame();
            else SetState(MatchState.RoundOver);
        }

        private void EndGame()
        {
            WinTeam = LeadingTeam();
            SetState(MatchState.GameOver);
        }

        /// <summary>
        /// Picks the team with the highest score including fractions; ties keep the first in
        /// enumeration order, and with no scores the current WinTeam is returned.
        /// </summary>
        public Team LeadingTeam()
        {
            Team best = WinTeam;
            float bestScore = float.MinValue;
            foreach (Team team in Scores.Keys.OrderByDescending(ScoreOf))
            {
                if (ScoreOf(team) > bestScore) { bestScore = ScoreOf(team); best = team; }
            }
            // In stock matches and custom team modes that end the match on last standing, a single
            // surviving team wins regardless of points.
            if (Rules.Type == MatchType.Stock ||
                (Rules.Type == MatchType.Custom && Rules.Custom != null && Rules.Custom.UsesLives &&
                 Rules.Custom.LastStanding == ModeEnding.Match && Rules.Custom.Teams != ModeTeams.Coop))
            {
                List<Team> survivors = ActivePlayers.Where(p => !p.IsSpectator(World.Content))
                    .Select(p => p.Team).Distinct().ToList();
                if (survivors.Count == 1) best = survivors[0];
            }
            return best;
        }

        /// <summary>
        /// Makes as many random pair swaps as there are spawn points, using the world's random
        /// source.
        /// </summary>
        private void ShuffleSpawnPoints()
        {
            for (int i = 0; i < SpawnPoints.Count; i++)
            {
                int a = World.Random.Range(0, SpawnPoints.Count - 1);
                int b = World.Random.Range(0, SpawnPoints.Count - 1);
                Vector2 tmp = SpawnPoints[a];
                SpawnPoints[a] = SpawnPoints[b];
                SpawnPoints[b] = tmp;
            }
        }
    }
}
