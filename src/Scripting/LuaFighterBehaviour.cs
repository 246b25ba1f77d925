using GameCommons.Lua;
using MoonSharp.Interpreter;
using NoQuarter.Model;
using UnityEngine;

namespace NoQuarter.Scripting;

/// <summary>
/// Calls one character module. A hook the module does not define is skipped;
/// a missing allowHit lets the hit through.
/// </summary>
public sealed class LuaFighterBehaviour : IFighterBehaviour
{
    private const int MaxRunnerPasses = 8;

    public Table Module { get; }

    private readonly string id;
    private readonly LuaHost lua;
    private readonly Table actions;
    private readonly DynValue onInit, onPreTick, onTick, onPostTick, onInterrupt, onHardInterrupt,
                              allowHit, onTouch, onOverlap, onHit, onDeath, onRespawn, hud, brain;

    public LuaFighterBehaviour(string id, Table module, LuaHost lua)
    {
        this.id = id;
        this.lua = lua;
        Module = module;
        var actionsValue = module.Get("actions");
        actions = actionsValue.Type == DataType.Table ? actionsValue.Table : null;
        onInit = LuaHost.Hook(module, "onInit");
        onPreTick = LuaHost.Hook(module, "onPreTick");
        onTick = LuaHost.Hook(module, "onTick");
        onPostTick = LuaHost.Hook(module, "onPostTick");
        onInterrupt = LuaHost.Hook(module, "onInterrupt");
        onHardInterrupt = LuaHost.Hook(module, "onHardInterrupt");
        allowHit = LuaHost.Hook(module, "allowHit");
        onTouch = LuaHost.Hook(module, "onTouch");
        onOverlap = LuaHost.Hook(module, "onOverlap");
        onHit = LuaHost.Hook(module, "onHit");
        onDeath = LuaHost.Hook(module, "onDeath");
        onRespawn = LuaHost.Hook(module, "onRespawn");
        hud = LuaHost.Hook(module, "hud");
        brain = LuaHost.Hook(module, "brain");
    }

    public bool HasBrain => brain != null;

    /// <summary>
    /// One NPC frame from the module's brain; a missing or invalid answer leaves the
    /// fighter idle, and each invalid field keeps its idle value.
    /// </summary>
    public InputFrame Think(Fighter f)
    {
        var frame = InputFrame.Idle(f.Position, f.Rotation);
        if (brain == null) return frame;

        DynValue r;
        using (lua.StreamOf(f))
            r = lua.Call(brain, id + ".brain", Self(f));
        if (r == null || r.Type != DataType.Table) return frame;

        var t = r.Table;
        var mx = Number(t, "moveX");
        var my = Number(t, "moveY");
        frame.MoveX = Mathf.Clamp(mx, -1f, 1f);
        frame.MoveY = Mathf.Clamp(my, -1f, 1f);

        var action = t.Get("action");
        // Only 0 through 11 are taken; anything else leaves the idle action. Fractions are
        // truncated by the cast.
        if (action.Type == DataType.Number && action.Number >= 0 && action.Number <= 11)
            frame.Action = (int)action.Number;

        var ax = t.Get("aimX");
        var ay = t.Get("aimY");
        if (ax.Type == DataType.Number && ay.Type == DataType.Number &&
            SimLimits.IsFinite((float)ax.Number) && SimLimits.IsFinite((float)ay.Number))
        {
            frame.Aim = new Vector2((float)ax.Number, (float)ay.Number);
            var to = frame.Aim - f.Position;
            // An aim point almost on the fighter gives no usable angle, so facing keeps its idle
            // value.
            if (to.sqrMagnitude > 0.0001f)
                frame.Facing = Mathf.Atan2(to.y, to.x);
        }
        return frame;
    }

    private static float Number(Table t, string key)
    {
        var v = t.Get(key);
        if (v.Type != DataType.Number) return 0f;
        var n = (float)v.Number;
        return SimLimits.IsFinite(n) ? n : 0f;
    }

    /// <summary>The fighter's action with this name, or null when the module has none.</summary>
    public DynValue GetAction(string name)
    {
        if (actions == null) return null;
        var v = actions.Get(name);
        if (v.Type == DataType.Function) return v;
        // A table with its own start is a phased action too
        if (v.Type == DataType.Table && v.Table.Get("start").Type == DataType.Function) return v;
        return null;
    }

    private static DynValue Self(Fighter f) => FighterLua.Of(f).Boxed;

    public void OnInit(Fighter f)
    {
        using (lua.StreamOf(f)) lua.Call(onInit, id + ".onInit", Self(f));
    }

    public void OnPreTick(Fighter f)
    {
        using (lua.StreamOf(f)) lua.Call(onPreTick, id + ".onPreTick", Self(f));
    }

    public void OnPostTick(Fighter f)
    {
        using (lua.StreamOf(f)) lua.Call(onPostTick, id + ".onPostTick", Self(f));
    }

    public void OnInterrupt(Fighter f)
    {
        using (lua.StreamOf(f)) lua.Call(onInterrupt, id + ".onInterrupt", Self(f));
    }

    public void OnDeath(Fighter f)
    {
        using (lua.StreamOf(f)) lua.Call(onDeath, id + ".onDeath", Self(f));
    }

    public void OnRespawn(Fighter f)
    {
        using (lua.StreamOf(f)) lua.Call(onRespawn, id + ".onRespawn", Self(f));
    }

    /// <summary>
    /// Once per tick: bump the update serial, run onTick, then step the fighter's action tracks.
    /// </summary>
    public void OnAct(Fighter f)
    {
        var proxy = FighterLua.Of(f);

        // Bumped before onTick, so a track run this tick carries a serial no earlier tick could
        // have set.
        proxy.UpdateSerial++;
        using (lua.StreamOf(f))
        {
            lua.Call(onTick, id + ".onTick", proxy.Boxed);
            RunTracks(proxy);
        }
    }

    /// <summary>
    /// Stops the fighter's action tracks and drops the stopped ones, then runs onHardInterrupt.
    /// </summary>
    public void OnHardInterrupt(Fighter f)
    {
        var proxy = FighterLua.Of(f);
        proxy.StopTracks(false);
        // Stopped tracks are dropped before the hook, so onHardInterrupt sees only the surviving
        // ones.
        proxy.Tracks.RemoveAll(t => t.Stopped);
        using (lua.StreamOf(f)) lua.Call(onHardInterrupt, id + ".onHardInterrupt", proxy.Boxed);
    }

    public bool AllowHit(Fighter f, Entity other, Contact contact)
    {
        if (allowHit == null) return true;
        using (lua.StreamOf(f))
        {
            var r = lua.Call(allowHit, id + ".allowHit",
                             Self(f), EntityLua.Box(other), UserData.Create(new ContactLua(contact)));
            // A hook that returns nothing allows the hit; only an explicit false-like value blocks
            // it.
            return r.IsNil() || r.CastToBool();
        }
    }

    public void OnTouch(Fighter f, Entity other, Contact c)
    {
        if (onTouch == null) return;
        using (lua.StreamOf(f))
            lua.Call(onTouch, id + ".onTouch", Self(f), EntityLua.Box(other),
                     UserData.Create(new ContactLua(c)));
    }

    public void OnOverlap(Fighter f, Entity other, Contact c)
    {
        if (onOverlap == null) return;
        using (lua.StreamOf(f))
            lua.Call(onOverlap, id + ".onOverlap", Self(f), EntityLua.Box(other),
                     UserData.Create(new ContactLua(c)));
    }

    public void OnHit(Fighter f, Entity other, Contact c)
    {
        if (onHit == null) return;
        using (lua.StreamOf(f))
            lua.Call(onHit, id + ".onHit", Self(f), EntityLua.Box(other), UserData.Create(new ContactLua(c)));
    }

    public object GetHudState(Fighter f)
    {
        if (hud == null) return null;
        DynValue r;
        // Bound to no fighter, so the HUD read is kept apart from any fighter's stream.
        using (lua.StreamOf(null))
            r = lua.Call(hud, id + ".hud", Self(f));
        return r.Type == DataType.Table ? r.Table : null;
    }

    private void RunTracks(FighterLua proxy)
    {
        var f = proxy.Fighter;
        // Captured before stepping so a tick that ends the last exclusive track can still clear
        // Busy.
        var hadExclusive = proxy.Tracks.Exists(t => t.Exclusive && !t.Stopped);

        // Tracks added during a pass get their step in a later pass of the same tick.
        // Bounded, so a track that keeps adding tracks cannot spin the tick.
        for (var pass = 0; pass < MaxRunnerPasses; pass++)
        {
            var stepped = false;

            for (var i = 0; i < proxy.Tracks.Count; i++)
            {
                var t = proxy.Tracks[i];
                // Matching the serial means the track already stepped this tick, so each track
                // steps at most once per tick however many passes run.
                if (t.Stopped || t.LastSerial == proxy.UpdateSerial) continue;
                // The first pass still steps, so a fighter that cannot act keeps its existing
                // tracks running but never runs tracks started this tick.
                if (!f.CanAct && pass > 0) continue; // a fighter that cannot act gets no extra passes
                t.LastSerial = proxy.UpdateSerial;
                stepped = true;
                if (t.IsPhased) lua.StepPhases(t, proxy.Boxed);
                else lua.Resume(t, proxy.Boxed);
            }

            // Drop the tracks that have finished
            proxy.Tracks.RemoveAll(t => t.Stopped);

            // A pass that stepped nothing means no new track appeared, so further passes would do
            // nothing.
            if (!stepped) break;
        }

        // Busy while an exclusive track remains; cleared only when one was running before.
        if (proxy.Tracks.Exists(t => t.Exclusive))
        {
            f.Busy = true;
            return;
        }
        // Busy is only released here, so a fighter that was busy for other reasons is left as it
        // was.
        if (hadExclusive)
            f.Busy = false;
    }
}
