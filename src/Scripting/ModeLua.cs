using MoonSharp.Interpreter;
using NoQuarter.Model;

namespace NoQuarter.Scripting
{
    /// <summary>`mode` in a gametype's script, present only for a custom-gametype match: a per-match
    /// memory (`mode.vars`) plus the scoreboard, rounds, respawns, saves and HUD values. Built on the
    /// match's LuaHost once, lazily, the first time anything asks for it.</summary>
    public sealed class ModeLua
    {
        /// <summary>
        /// Only ever the match that created this instance; every call below reads and writes
        /// through it.
        /// </summary>
        readonly Match match;
        readonly LuaHost host;
        Table memory;

        /// <summary>The match's `mode` value: nil for anything that is not a custom-gametype match,
        /// the same UserData for every script in it, so `mode.vars` is one table a match shares.</summary>
        [MoonSharpHidden]
        public static DynValue Of(Match match, LuaHost host)
        {
            // Built-in match types get nil, so a script can test `if gm.mode then` before touching
            // anything here.
            if (match == null || match.Rules.Type != MatchType.Custom) return DynValue.Nil;
            // The UserData is cached on the match itself, so every script in the match gets the
            // same instance and therefore the same `vars` table.
            if (!(match.ModeState is DynValue d))
            {
                d = UserData.Create(new ModeLua(match, host));
                match.ModeState = d;
            }
            return d;
        }

        /// <summary>
        /// Private: the only way in is Of(), which keeps one instance per match.
        /// </summary>
        ModeLua(Match match, LuaHost host) { this.match = match; this.host = host; }

        public string id => match.Rules.Custom.Id;
        public int round => match.Round;
        /// <summary>Score to win.</summary>
        public int target => match.Rules.ScoreToWin;
        /// <summary>"lobby", "fighting", ... - the match's phase.</summary>
        public string state => WorldLua.StateName(match.State);

        /// <summary>Scratch memory for the match, shared by every script that runs in it.</summary>
        public Table vars => memory ?? (memory = host.NewTable());

        // - The scoreboard. One score per team; `win` ends the match for a team, and `lose` hands
        //   it to black. Only the authoritative match changes anything; an invalid team is a no-op.

        public void score(int team, int points = 1)
        {
            // Zero points is skipped here rather than passed on, so a no-op call never reaches
            // AddScore.
            if (!Authoritative || points == 0 || !ValidTeam(team)) return;
            match.World.AddScore((Team)team, points);
        }

        /// <summary>
        /// An invalid team or a team with no entry yet reads as 0, never as an error.
        /// </summary>
        public int scoreOf(int team) => ValidTeam(team) && match.Scores.TryGetValue((Team)team, out int v) ? v : 0;

        public void win(int team) { if (Authoritative && ValidTeam(team)) match.EndMatchCustom((Team)team); }
        /// <summary>The match went the wrong way: it is handed to black.</summary>
        public void lose() { if (Authoritative) match.EndMatchCustom(Team.Black); }

        // - The round. `endRound()` ends the current round, optionally for a team.

        public void endRound(DynValue team = null) { if (Authoritative) match.EndRoundCustom(IsTeam(team) ? (Team)(int)team.Number : null); }

        /// <summary>A team's remaining fighters (no team: everyone's).</summary>
        public int alive(DynValue team = null)
        {
            // A missing or nil team counts everyone; a number outside 0..6 counts nobody rather
            // than everyone.
            if (team == null || team.IsNil()) return match.PlayersInFight(null);
            return IsTeam(team) ? match.PlayersInFight((Team)(int)team.Number) : 0;
        }

        /// <summary>The fighters themselves. Nil/absent team returns everyone alive; a team returns
        /// that team's alive fighters.</summary>
        public Table players(DynValue team = null)
        {
            bool any = team == null || team.IsNil();
            // -2 matches no team, so an invalid non-nil team gives an empty table instead of
            // falling back to everyone.
            int t = IsTeam(team) ? (int)team.Number : -2;
            var tb = host.NewTable();
            int i = 1;
            foreach (MatchPlayer p in match.Players)
            {
                Fighter f = p.Fighter;
                // Dead, eliminated and non-combatant fighters are left out, so this list agrees
                // with what alive() counts.
                if (f == null || f.IsDead || p.Eliminated || f.Def.NonCombatant) continue;
                // The index only advances on a kept fighter, so the result is always a gapless Lua
                // array.
                if (any || (int)p.Team == t) tb.Set(i++, EntityLua.Box(f));
            }
            return tb;
        }

        /// <summary>The round's NPCs (optional classId) - the same live-NPC list gm.npcs() reads.</summary>
        public Table npcs(string classId = null) => WorldLua.NpcTable(host, match.World, classId);

        /// <summary>Spawn an NPC (the same rules as gm.spawnFighter).</summary>
        public DynValue spawn(string classId, int team, float x, float y, DynValue opts = null)
            => WorldLua.SpawnNpc(host, match.World, classId, team, x, y, opts);

        // - Respawns. If the fighter is already a ghost with a running clock, the clock AND the
        //   shown total are set; otherwise the next respawn takes the new delay.

        public bool respawnIn(DynValue who, double seconds)
        {
            // NaN is refused outright, because clamping it with Min/Max would not yield a usable
            // tick count.
            if (!Authoritative || double.IsNaN(seconds) || !FighterOf(who, out Fighter f)) return false;
            // Seconds become 60-per-second ticks, clamped to 30..18000: for example 2.5 s gives
            // 150 ticks, 0 gives 30 and 1000 gives 18000.
            int ticks = (int)System.Math.Round(System.Math.Max(MinRespawnTicks, System.Math.Min(MaxRespawnTicks, seconds * 60d)));
            // A ghost that is already counting down is re-timed at once, and the total is reset
            // with it so the shown countdown starts full.
            if (f.IsGhost && f.RespawnTimer > 0) { f.RespawnTimer = ticks; f.RespawnTotal = ticks; }
            else f.NextRespawnTicks = ticks;
            return true;
        }

        /// <summary>A living player's fighter, from what a script passed in: a given id or the fighter.</summary>
        bool FighterOf(DynValue who, out Fighter fighter)
        {
            fighter = null;
            if (who == null) return false;
            if (who.Type == DataType.Number)
            {
                int id = (int)who.Number;
                // Ids of zero or below never resolve, so no lookup is made for them.
                fighter = id > 0 ? match.FindPlayer(id)?.Fighter : null;
            }
            else if (who.Type == DataType.UserData)
            {
                // Only a player's fighter, not an NPC.
                if (who.UserData?.Object is EntityLua e && e.Entity is Fighter f && f.PlayerId > 0 && !f.IsNpc) fighter = f;
            }
            // A dead fighter never resolves, whether it was given by id or as a fighter.
            return fighter != null && !fighter.IsDead;
        }

        /// <summary>Half a second and five minutes: a match re-times a respawn, it does not switch
        /// it off.</summary>
        const int MinRespawnTicks = 30;
        /// <summary>
        /// 18000 ticks is 300 s at 60 ticks per second.
        /// </summary>
        const int MaxRespawnTicks = 18000;

        // - Saves. A player's stored values for this gametype: only an authoritative match's
        //   scripts get here at all, and `load`/`save` refuse anything that is not a keeping
        //   player - a bot, a creature, a match with the feature off - with the reason string,
        //   the same shape as `ui`.

        /// <summary>True when this match keeps a store at all, so a script branches first.</summary>
        public bool saves => match.Saves != null && Authoritative;

        /// <summary>`mode.load(player [, slot])` - the player's stored value for the slot (default
        /// "main"), or nil when there is no such player/feature/slot.</summary>
        public DynValue load(DynValue who, string slot = null)
        {
            // Refusals here come back as a bare nil, with no reason; only save() gives the reason
            // string.
            if (!saves || !PlayerOf(who, out ushort id)) return DynValue.Nil;
            string json = match.Saves.Load(id, slot ?? "main");
            return json == null ? DynValue.Nil : SaveJson.ToLua(host, json);
        }

        /// <summary>`mode.save(player, value [, slot])` - write the player's value (or clear the
        /// slot, with value nil): true on success, else false plus the reason string.</summary>
        public DynValue save(DynValue who, DynValue data, string slot = null)
        {
            // The two cases are told apart so the script learns whether the feature is off or the
            // match is not authoritative.
            if (!saves) return Refused(match.Saves == null ? "this match keeps no saves (gametype.json needs \"saves\": true)" : "only the match's own world saves");
            if (!PlayerOf(who, out ushort id)) return Refused("that is not a player (bots and creatures keep nothing)");
            string json = null;
            // Nil data serializes to nothing, and passing null to Store clears the slot.
            if (data != null && !data.IsNil())
            {
                json = SaveJson.FromLua(data, out string bad);
                // FromLua returns null with the reason set when a value cannot be stored; nothing
                // is written in that case.
                if (json == null) return Refused(bad);
            }
            string err = match.Saves.Store(id, slot ?? "main", json);
            return err == null ? DynValue.True : Refused(err);
        }

        /// <summary>`mode.slots(player)` - the player's slot names in this gametype's store ({} for
        /// anyone who cannot keep).</summary>
        public Table slots(DynValue who)
        {
            Table t = host.NewTable();
            if (!saves || !PlayerOf(who, out ushort id)) return t;
            int i = 1;
            foreach (string name in match.Saves.SlotsOf(id)) t.Set(i++, DynValue.NewString(name));
            return t;
        }

        /// <summary>
        /// Returns two values to Lua, false and the reason, so `ok, why = mode.save(...)` works.
        /// </summary>
        static DynValue Refused(string why) => DynValue.NewTuple(DynValue.False, DynValue.NewString(why));

        // - Per-player HUD values: what a match writes for one person and that person's client
        //   draws. Writable only where the match runs; elsewhere a script gets false plus the
        //   reason string.

        /// <summary>`mode.ui(player, { key = value, ... })` - set several of a player's HUD values at
        /// once. True when every key was kept, else false plus the first reason it was not (the ones
        /// before it are kept - this is the same as N setUi() calls). Only a human has a UI.</summary>
        public DynValue ui(DynValue who, Table values)
        {
            // A nil table, a bot and a non-authoritative world all get the same refusal.
            if (!Authoritative || values == null || !HumanOf(who, out ushort id)) return Refused("only a player has a UI, set where the match runs");
            string first = null;
            foreach (TablePair p in values.Pairs)
            {
                // A non-string key is skipped, but only the first failure is reported; the later
                // keys are still tried.
                if (p.Key.Type != DataType.String) { first ??= "UI keys are text"; continue; }
                string err = match.Ui.Set(id, p.Key.String, UiValueOf(p.Value));
                // ??= keeps the earliest error and ignores the rest.
                first ??= err;
            }
            return first == null ? DynValue.True : Refused(first);
        }

        /// <summary>`mode.setUi(player, key [, value])` - one value, value omitted or nil clearing it:
        /// true when kept, else false plus the reason string.</summary>
        public DynValue setUi(DynValue who, string key, DynValue value = null)
        {
            if (!Authoritative || !HumanOf(who, out ushort id)) return Refused("only a player has a UI, set where the match runs");
            string err = match.Ui.Set(id, key, UiValueOf(value));
            return err == null ? DynValue.True : Refused(err);
        }

        /// <summary>Whether what a script passed in stands for a human player.</summary>
        public bool isHuman(DynValue who) => HumanOf(who, out _);

        /// <summary>`mode.uiOf(player, key)` - a player's HUD value: a boolean, number or text, or nil
        /// when unset or not a human.</summary>
        public DynValue uiOf(DynValue who, string key)
        {
            if (!HumanOf(who, out ushort id)) return DynValue.Nil;
            UiValue v = match.Ui.Get(id, key);
            switch (v.Kind)
            {
                case UiValue.Kinds.Bool: return DynValue.NewBoolean(v.Bool);
                case UiValue.Kinds.Number: return DynValue.NewNumber(v.Number);
                case UiValue.Kinds.Text: return DynValue.NewString(v.Text);
                default: return DynValue.Nil;
            }
        }

        /// <summary>What `value` is as a HUD value: nil/unknown types are Absent (a clear), the rest
        /// is passed on as-is for the store to keep or refuse.</summary>
        static UiValue UiValueOf(DynValue v)
        {
            // An omitted argument arrives as null and counts as a clear, the same as nil.
            if (v == null) return UiValue.Absent;
            switch (v.Type)
            {
                case DataType.Boolean: return UiValue.Of(v.Boolean);
                // Lua numbers are doubles and are narrowed to float here, so large or very precise
                // values lose precision.
                case DataType.Number: return UiValue.Of((float)v.Number);
                case DataType.String: return UiValue.Of(v.String);
                default: return UiValue.Absent;
            }
        }

        /// <summary>A human player's id, from what a script passed to a UI function: a given id or
        /// the fighter's PlayerId - bots do not resolve.</summary>
        bool HumanOf(DynValue who, out ushort id)
        {
            id = 0;
            if (who == null) return false;
            int pid;
            if (who.Type == DataType.Number) pid = (int)who.Number;
            else if (who.Type == DataType.UserData && who.UserData?.Object is EntityLua e && e.Entity is Fighter f) pid = f.PlayerId;
            else return false;
            // The range check comes before the ushort cast so that out-of-range ids are refused
            // and not wrapped.
            if (pid <= 0 || pid > ushort.MaxValue) return false;
            MatchPlayer p = match.FindPlayer(pid);
            if (p == null || p.IsBot) return false;
            id = (ushort)pid;
            return true;
        }

        /// <summary>A keeping human player's id, from what a script passed to a store function: a
        /// match-player id given directly, or the fighter's PlayerId - bots resolve to false, as does
        /// anyone the store does not keep.</summary>
        bool PlayerOf(DynValue who, out ushort id)
        {
            id = 0;
            if (who == null) return false;
            int pid;
            if (who.Type == DataType.Number) pid = (int)who.Number;
            else if (who.Type == DataType.UserData && who.UserData?.Object is EntityLua e && e.Entity is Fighter f) pid = f.PlayerId;
            else return false;
            // Same resolution as HumanOf; this one also asks the store whether it keeps that
            // player.
            if (pid <= 0 || pid > ushort.MaxValue) return false;
            MatchPlayer p = match.FindPlayer(pid);
            if (p == null || p.IsBot) return false;
            id = (ushort)pid;
            // Saves is only read on this path after the `saves` check in every caller, so it is
            // non-null here.
            return match.Saves.Keeps(id);
        }

        bool Authoritative => match.World.Mode == WorldMode.Authoritative;

        /// <summary>
        /// Teams 0..6, the same range that SpawnNpc checks.
        /// </summary>
        static bool ValidTeam(int team) => team >= 0 && team <= 6;
        static bool IsTeam(DynValue v) => v != null && v.Type == DataType.Number && ValidTeam((int)v.Number);
    }
}
