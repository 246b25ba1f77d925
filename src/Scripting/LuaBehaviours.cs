/*
 * Adapts Lua module tables to the engine's actor, status, game-mode and NPC-brain interfaces. Each
 * constructor looks up the named hook functions once and keeps them in fields. Each interface
 * method skips its work when its hook is missing. Otherwise it opens a scope through
 * LuaHost.StreamOf, wraps its arguments as Lua values and runs the hook through LuaHost.Call. The
 * label passed with each call joins the definition id and the hook name. Only AllowHit,
 * ModifyInput and GetHudState carry a script result back into the engine.
 */
using MoonSharp.Interpreter;
using NoQuarter.Model;

namespace NoQuarter.Scripting;

/// <summary>An actor definition whose optional hooks live on the script's
/// module table. Each call opens a stream scope for the actor it runs on.</summary>
public sealed class LuaActorBehaviour : IActorBehaviour
{
    private readonly string id;
    private readonly LuaHost lua;
    /// <summary>
    /// Each hook is read from the module once, in the constructor, and never looked up again. A
    /// null field means the module lacked that hook, and the matching method then returns at once
    /// or gives its default.
    /// </summary>
    private readonly DynValue onSpawn, onPreTick, onTick, allowHit, onTouch,
        onOverlap, onHit, onBounds, onDeath;

    public Table Module { get; }

    public LuaActorBehaviour(string id, Table module, LuaHost lua)
    {
        this.id = id; this.lua = lua; Module = module;
        onSpawn = LuaHost.Hook(module, "onSpawn");
        onPreTick = LuaHost.Hook(module, "onPreTick");
        onTick = LuaHost.Hook(module, "onTick");
        allowHit = LuaHost.Hook(module, "allowHit");
        onTouch = LuaHost.Hook(module, "onTouch");
        onOverlap = LuaHost.Hook(module, "onOverlap");
        onHit = LuaHost.Hook(module, "onHit");
        onBounds = LuaHost.Hook(module, "onBounds");
        onDeath = LuaHost.Hook(module, "onDeath");
    }

    private static DynValue Self(Actor a) => EntityLua.Box(a);

    public void OnSpawn(Actor a, object? args)
    {
        if (onSpawn == null) return;
        // Any args that is not already a DynValue, including null, reaches the script as nil.
        var arg = args as DynValue ?? DynValue.Nil;
        // The scope is disposed when the method returns, which is after the Lua call has finished.
        using var scope = lua.StreamOf(a);
        // The label is the id plus the hook name, so a definition with id "x" labels this call
        // "x.onSpawn".
        lua.Call(onSpawn, id + ".onSpawn", Self(a), arg);
    }

    public void OnPreTick(Actor a)
    {
        if (onPreTick == null) return;
        using var scope = lua.StreamOf(a);
        lua.Call(onPreTick, id + ".onPreTick", Self(a));
    }

    public void OnTick(Actor a)
    {
        if (onTick == null) return;
        using var scope = lua.StreamOf(a);
        lua.Call(onTick, id + ".onTick", Self(a));
    }

    public void OnDeath(Actor a)
    {
        if (onDeath == null) return;
        using var scope = lua.StreamOf(a);
        lua.Call(onDeath, id + ".onDeath", Self(a));
    }

    public bool AllowHit(Actor a, Entity other, Contact contact)
    {
        // A definition without this hook never blocks a hit.
        if (allowHit == null) return true;
        using var scope = lua.StreamOf(a);
        var r = lua.Call(allowHit, id + ".allowHit",
            Self(a), EntityLua.Box(other), UserData.Create(new ContactLua(contact)));
        // MoonSharp's CastToBool follows Lua truthiness. A hook that returns nothing or nil allows
        // the hit, and one that returns false blocks it. Any other value allows it, including 0
        // and the empty string.
        return r.IsNil() || r.CastToBool();
    }

    public void OnTouch(Actor a, Entity other, Contact c)
    {
        if (onTouch == null) return;
        using var scope = lua.StreamOf(a);
        lua.Call(onTouch, id + ".onTouch",
            Self(a), EntityLua.Box(other), UserData.Create(new ContactLua(c)));
    }

    public void OnOverlap(Actor a, Entity other, Contact c)
    {
        if (onOverlap == null) return;
        using var scope = lua.StreamOf(a);
        lua.Call(onOverlap, id + ".onOverlap",
            Self(a), EntityLua.Box(other), UserData.Create(new ContactLua(c)));
    }

    public void OnHit(Actor a, Entity other, Contact c)
    {
        if (onHit == null) return;
        using var scope = lua.StreamOf(a);
        lua.Call(onHit, id + ".onHit",
            Self(a), EntityLua.Box(other), UserData.Create(new ContactLua(c)));
    }

    public void OnBounds(Actor a, bool hitX, bool hitY)
    {
        if (onBounds == null) return;
        using var scope = lua.StreamOf(a);
        lua.Call(onBounds, id + ".onBounds",
            Self(a), DynValue.NewBoolean(hitX), DynValue.NewBoolean(hitY));
    }
}

/// <summary>A status definition whose optional hooks live on its module table.</summary>
public sealed class LuaStatusBehaviour : IStatusBehaviour
{
    private readonly string id;
    private readonly LuaHost lua;
    private readonly DynValue onApply, onTick, onExpire, modifyInput;

    public LuaStatusBehaviour(string id, Table module, LuaHost lua)
    {
        this.id = id; this.lua = lua;
        onApply = LuaHost.Hook(module, "onApply");
        onTick = LuaHost.Hook(module, "onTick");
        onExpire = LuaHost.Hook(module, "onExpire");
        modifyInput = LuaHost.Hook(module, "modifyInput");
    }

    public void OnApply(StatusInstance s)
    {
        if (onApply == null) return;
        // Status hooks open their scope on the status's target actor, not on the status itself.
        using var scope = lua.StreamOf(s.Target);
        lua.Call(onApply, id + ".onApply", StatusLua.Box(s));
    }

    public void OnTick(StatusInstance s)
    {
        if (onTick == null) return;
        using var scope = lua.StreamOf(s.Target);
        lua.Call(onTick, id + ".onTick", StatusLua.Box(s));
    }

    public void OnExpire(StatusInstance s)
    {
        if (onExpire == null) return;
        using var scope = lua.StreamOf(s.Target);
        lua.Call(onExpire, id + ".onExpire", StatusLua.Box(s));
    }

    public void ModifyInput(StatusInstance s, ref InputFrame input)
    {
        if (modifyInput == null) return;
        // The input is copied into a frame the script can change. The caller's struct changes only
        // through the write-back below.
        var frame = InputLua.From(in input);
        // The explicit using block ends the stream scope before the changed frame is copied back.
        using (var scope = lua.StreamOf(s.Target))
            lua.Call(modifyInput, id + ".modifyInput", StatusLua.Box(s), UserData.Create(frame));
        // The write-back runs once the hook has returned, so every field the script set replaces
        // the matching field in the caller's input.
        frame.WriteTo(ref input);
    }
}

/// <summary>Hands each frame's input decision to the fighter's script behaviour.</summary>
public sealed class LuaNpcBrain : BotBrain
{
    private readonly LuaFighterBehaviour behaviour;

    public LuaNpcBrain(LuaFighterBehaviour behaviour) => this.behaviour = behaviour;

    /// <summary>
    /// The world argument is not passed on, so the script's Think sees only the fighter.
    /// </summary>
    public override InputFrame Think(Fighter self, World world) =>
        behaviour.Think(self);
}

/// <summary>A game mode whose optional hooks live on its module table.</summary>
public sealed class LuaModeBehaviour : IModeBehaviour
{
    private readonly string id;
    private readonly LuaHost lua;
    private readonly DynValue onStart, onTick, onSpawn, onDeath, hud, onCommand;

    public Table Module { get; }

    public LuaModeBehaviour(string id, Table module, LuaHost lua)
    {
        this.id = id; this.lua = lua; Module = module;
        onStart = LuaHost.Hook(module, "onStart");
        onTick = LuaHost.Hook(module, "onTick");
        onSpawn = LuaHost.Hook(module, "onSpawn");
        onDeath = LuaHost.Hook(module, "onDeath");
        hud = LuaHost.Hook(module, "hud");
        onCommand = LuaHost.Hook(module, "onCommand");
    }

    /// <summary>
    /// Lets callers check whether GetHudState can return anything without making a Lua call.
    /// </summary>
    public bool HasHud => hud != null;

    private DynValue Self(Match m) => ModeLua.Of(m, lua);

    public void OnStart(Match m)
    {
        if (onStart == null) return;
        // Mode hooks open their scope with null rather than with an actor.
        using var scope = lua.StreamOf(null);
        lua.Call(onStart, id + ".onStart", Self(m));
    }

    public void OnTick(Match m)
    {
        if (onTick == null) return;
        using var scope = lua.StreamOf(null);
        lua.Call(onTick, id + ".onTick", Self(m));
    }

    public void OnSpawn(Match m, Fighter f)
    {
        if (onSpawn == null) return;
        using var scope = lua.StreamOf(null);
        lua.Call(onSpawn, id + ".onSpawn", Self(m), EntityLua.Box(f));
    }

    public void OnDeath(Match m, Fighter victim, Fighter killer)
    {
        if (onDeath == null) return;
        using var scope = lua.StreamOf(null);
        lua.Call(onDeath, id + ".onDeath", Self(m), EntityLua.Box(victim),
            EntityLua.Box(killer));
    }

    public void OnCommand(Match m, Fighter f, string command, string arg)
    {
        if (onCommand == null) return;
        using var scope = lua.StreamOf(null);
        // A null arg is sent as an empty string, so the hook always receives two strings.
        lua.Call(onCommand, id + ".onCommand", Self(m), EntityLua.Box(f),
            DynValue.NewString(command), DynValue.NewString(arg ?? ""));
    }

    public object? GetHudState(Match m, int team)
    {
        if (hud == null) return null;
        using var scope = lua.StreamOf(null);
        var r = lua.Call(hud, id + ".hud", Self(m), DynValue.NewNumber(team));
        // A hook result that is not a table, such as nil or a number, gives null, the same as a
        // missing hud hook.
        return r != null && r.Type == DataType.Table ? (object)r.Table : null;
    }
}
