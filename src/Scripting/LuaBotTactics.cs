using System.Collections.Generic;
using MoonSharp.Interpreter;
using NoQuarter.Model;
using GameCommons.CustomContent;
 
namespace NoQuarter.Scripting
{
    /// <summary>
    /// What a bot's `bot` module declared: the strategy coroutines and the style.
    /// It implements the tactics contract so the model never sees Lua: the
    /// style values in one object and the four hooks (onSpawn, think, defend,
    /// telegraph) behind one safe-call surface.
    /// </summary>
    internal sealed class LuaBotTactics : IBotTactics
    {
        private readonly BotLibrary library;
        private readonly BotScriptHost host;
        private readonly string classId;
 
        // The behaviour hooks (each may be null).
        private readonly DynValue onSpawn, think, defend, telegraph;
 
        // How far ahead the defend hook looks for an urgent threat.
        private const float DefendWindow = 30f;
 
        // The RunPlans loop's safety cap: a malformed script (say, one plan handing
        // off to another forever) still yields once a tick instead of hanging the
        // sim.
        private const int MaxPlanPasses = 4;
 
        // ── Construction & style ──────────────────────────────────────────────
 
        public LuaBotTactics(BotLibrary library, BotScriptHost host, string classId, Table module)
        {
            this.library = library;
            this.host = host;
            this.classId = classId;
 
            onSpawn = BotScriptHost.Hook(module, "onSpawn");
            think = BotScriptHost.Hook(module, "think");
            defend = BotScriptHost.Hook(module, "defend");
            telegraph = BotScriptHost.Hook(module, "telegraph");
 
            Style = ReadStyle(module.Get("style"));
 
        }
 
        /// <summary>Unknown style fields are the script author's problem, not the
        /// sim's: a table reads as defaults plus whatever it sets.</summary>
        private static BotStyle ReadStyle(DynValue v)
        {
            BotStyle s = new BotStyle();
            if (v.Type != DataType.Table)
            {
                return s;
            }
 
            Table t = v.Table;
            s.Range = (float)BotLua.Num(t, "range", s.Range);
            s.MinRange = (float)BotLua.Num(t, "minRange", s.MinRange);
            s.MaxRange = (float)BotLua.Num(t, "maxRange", s.MaxRange);
            s.Strafe = (float)BotLua.Num(t, "strafe", s.Strafe);
            s.Melee = t.Get("melee").Type == DataType.Boolean && t.Get("melee").Boolean;
            s.Reach = (float)BotLua.Num(t, "reach", s.Reach);
            s.Lead = (float)BotLua.Num(t, "lead", s.Lead);
            s.TelegraphWidth = (float)BotLua.Num(t, "telegraphWidth", s.TelegraphWidth);
            return s;
        }
 
        public string ClassId { get { return classId; } }
 
        // ── IBotTactics ───────────────────────────────────────────────────────
 
        public BotStyle Style { get; }
 
        /// <summary>A fresh life (round start or respawn).</summary>
        public void Start(PlayerBot bot)
        {
            BotLua view = BotLua.For(bot, library);
            view.ResetForFighter();
            if (onSpawn != null)
            {
                Invoke(view, onSpawn, "onSpawn", view.Boxed);
            }
        }
 
        public void Abort(PlayerBot bot)
        {
            BotLua view = bot.ScriptState as BotLua;
            if (view == null)
            {
                return; // never started: no plan table, no pending offer to close
            }
            view.HasPending = false;
            view.EndPlan();
        }
 
        public void Tick(PlayerBot bot)
        {
            BotLua view = BotLua.For(bot, library);
            view.BeginTick();
            // Checked before any hook runs, so a faulted script skips defend, plans and think
            // alike until the window passes.
            if (bot.Tick < view.ErrorUntil)
            {
                return; // the script faulted recently: idle, not flailing
            }
 
            // 1. DEFEND: the hook sees the urgent primitive itself.
            if (defend != null)
            {
                // Only one urgent threat per tick is offered, and Offer decides whether the bot
                // may act on it; a refused offer skips the defend hook entirely.
                BotThreat urgent = bot.Senses.Urgent(bot.Tick, bot.Skill.ReactionTicks, DefendWindow, false);
                if (urgent != null && view.Offer(urgent))
                {
                    // InDefend is set only while the hook runs, so calls it makes can tell they
                    // come from the defend path.
                    view.InDefend = true;
                    Invoke(view, defend, "defend", view.Boxed, view.ThreatValue(urgent));
                    view.InDefend = false;
                }
            }
 
            // 2. An offered plan (by either hook) always gets its tick this tick.
            RunPlans(view);
 
            // 3. Idle: think. A plan the thinking starts runs this same tick
            //    (its first segment is its call for the tick).
            if (view.Planning)
            {
                return;
            }
            if (think != null && bot.Tick >= view.NextThink)
            {
                // The next think lands ThinkTicks plus zero to two extra ticks later (Range(0, 3)
                // with an int upper bound), so bots of one skill do not all think on the same
                // tick.
                view.NextThink = bot.Tick + bot.Skill.ThinkTicks + bot.Random.Range(0, 3);
                Invoke(view, think, "think", view.Boxed);
                // Runs again so a plan that think just offered takes its first step this tick
                // rather than the next.
                RunPlans(view);
            }
        }
 
        /// <summary>Resume the running plan if it has not moved this tick, and
        /// follow any handoffs inside the same tick — MaxPlanPasses bounds a
        /// pathological chain outright. A fresh plan resumes immediately on its
        /// first tick. A faulted plan ends and costs the bot a window of thought.
        /// The pass where the plan finishes may still run the pending replacement,
        /// so the handoff chain resolves within the same tick.</summary>
        private void RunPlans(BotLua b)
        {
            int now = b.Bot.Tick;
            for (int pass = 0; pass < MaxPlanPasses; pass++)
            {
                if (b.HasPending)
                {
                    b.HasPending = false;
                    b.PlanName = b.PendingName;
                    b.PlanDefends = b.PendingDefends;
                    b.PlanCo = host.CreateCoroutine(b.PendingFn);
                    b.PlanArgs = b.PendingArgs;
                    b.PlanStarted = false;
                    // -1 never equals a real tick, so the guard below lets the new plan run even
                    // if the old one already ran this tick.
                    b.PlanRanTick = -1; // a fresh plan resumes right away
                }
                if (b.PlanCo == null || b.PlanRanTick == now)
                {
                    return; // already moved this tick (each handoff target moves once)
                }
 
                b.PlanRanTick = now;
                DynValue co = b.PlanCo;
                // Only the first resume passes the bot and the plan arguments; later resumes pass
                // nothing, because the coroutine picks up where it yielded.
                DynValue[] args = b.PlanStarted ? System.Array.Empty<DynValue>() : new DynValue[] { b.Boxed, b.PlanArgs ?? DynValue.Nil };
                b.PlanStarted = true;
                ResumeResult result = host.Resume(co, classId + " plan '" + b.PlanName + "'", args, out bool faulted);
                if (faulted)
                {
                    b.EndPlan();
                    b.HasPending = false;
                    // The 30-tick lockout matches the one in Invoke, so a fault in a plan and a
                    // fault in a hook idle the bot for the same time.
                    b.ErrorUntil = now + 30;
                    return;
                }
                // ReferenceEquals guards against ending a different plan: if the coroutine
                // replaced PlanCo while it ran, only its own end clears state.
                if (result == ResumeResult.Ended && ReferenceEquals(b.PlanCo, co))
                {
                    b.EndPlan();
                }
                // A pending plan left by this pass is promoted on the next pass, up to
                // MaxPlanPasses.
                if (!b.HasPending)
                {
                    return; // yielded or ended with nothing to run in its place
                }
            }
        }
 
        private void Invoke(BotLua b, DynValue fn, string hook, params DynValue[] args)
        {
 
            // A failed call does not throw here; it only pushes ErrorUntil 30 ticks ahead, and
            // Tick then idles the bot.
            if (!host.Call(fn, classId + "." + hook, out _, args))
            {
                b.ErrorUntil = b.Bot.Tick + 30;
            }
        }
 
        // ── The telegraph seam ────────────────────────────────────────────────
 
        /// <summary>A fighter's danger zones as the script reads them, computed at
        /// most once per tick: every asker in the same tick gets the same
        /// answer.</summary>
        public bool Telegraph(PlayerBot observer, Fighter f, List<BotZone> into)
        {
            if (telegraph == null)
            {
                return false;
            }
            TelegraphCache cache;
            // Keyed by fighter id, so every observer of the same fighter shares one cached answer
            // per tick.
            if (!telegraphs.TryGetValue(f.Id, out cache))
            {
                cache = new TelegraphCache();
                telegraphs[f.Id] = cache;
                // Pruning runs only when a new fighter is added and the map goes over 64 entries,
                // and it drops only entries more than 120 ticks old, so the map can stay above 64.
                if (telegraphs.Count > 64)
                {
                    Prune(f.World.Tick); // keep the dict from growing without bound
                }
            }

            int tick = f.World.Tick;
            if (cache.Tick != tick)
            {
                cache.Tick = tick;
                cache.Zones.Clear();
                cache.Handled = false;
                // The hook runs once per fighter per tick through the first asker's view; later
                // observers in that tick get this result, not one computed for themselves.
                BotLua view = BotLua.For(observer, library);
                // A failed call or a non-table result leaves Handled false and the zone list
                // empty, and that result is still cached for the tick.
                if (host.Call(telegraph, classId + ".telegraph", out DynValue r, view.View(f))
                    && r.Type == DataType.Table)
                {
                    cache.Handled = true;
                    foreach (DynValue entry in r.Table.Values)
                    {
                        if (entry.Type == DataType.Table)
                        {
                            cache.Zones.Add(ReadZone(entry.Table));
                        }
                    }
                }
            }
            into.AddRange(cache.Zones);
            // The zones are appended, never replacing what the caller already put in into.
            return cache.Handled;
        }

        private readonly Dictionary<int, TelegraphCache> telegraphs = new Dictionary<int, TelegraphCache>();

        /// <summary>One fighter's computed zones for one tick: kept so
        /// every ask in that tick gets the same answer.</summary>
        private sealed class TelegraphCache
        {
            public int Tick = -1;
            public bool Handled;
            public readonly List<BotZone> Zones = new List<BotZone>();
        }

        /// <summary>Forget cached telegraphs older than 120 ticks.</summary>
        private void Prune(int tick)
        {
            List<int> stale = new List<int>();
            foreach (KeyValuePair<int, TelegraphCache> kv in telegraphs)
            {
                if (tick - kv.Value.Tick > 120)
                {
                    stale.Add(kv.Key);
                }
            }
            foreach (int id in stale)
            {
                telegraphs.Remove(id);
            }
        }

        private static BotZone ReadZone(Table t)
        {
            BotZone z = new BotZone
            {
                Origin = new UnityEngine.Vector2((float)BotLua.Num(t, "x", 0), (float)BotLua.Num(t, "y", 0)),
                Length = (float)BotLua.Num(t, "length", 300),
                Width = (float)BotLua.Num(t, "width", 60),
                Radius = (float)BotLua.Num(t, "radius", 100),
                Eta = (float)BotLua.Num(t, "eta", 0),
                Weight = (float)BotLua.Num(t, "weight", 1),
            };
            DynValue line = t.Get("line");
            // Only a real Lua boolean true counts; a number or a string reads as false.
            z.Line = line.Type == DataType.Boolean && line.Boolean;
            DynValue away = t.Get("faceAway");
            z.FaceAway = away.Type == DataType.Boolean && away.Boolean;
            float angle = (float)BotLua.Num(t, "angle", 0);
            // angle defaults to 0 when missing, so a zone with no angle still gets a direction.
            z.Direction = SimMath.Direction(angle);
            return z;
        }
    }
}
