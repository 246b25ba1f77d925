using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using GameCommons.Lua;
using MoonSharp.Interpreter;

namespace NoQuarter.Scripting;

// ---------------------------------------------------------------------------
// One player-bot config's script runtime: its sandboxed `require` (resolving
// `require "common/focus"` and friends), the loaded module table, and every
// coroutine the config has spawned.
// ---------------------------------------------------------------------------
internal sealed class BotScriptHost
{
    public const string Folder = "bots";
    private readonly LuaHost lua;
    private readonly IContentSource source;
    private readonly Table globals;
    /// <summary>
    /// Keys are case-insensitive, so "Common/Focus" and "common/focus" share one cached result and
    /// run the file only once.
    /// </summary>
    private readonly Dictionary<string, DynValue> required = new Dictionary<string, DynValue>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys are context plus message, so the same error text under two different contexts is logged
    /// twice.
    /// </summary>
    private readonly HashSet<string> reported = new HashSet<string>();
    private static readonly IReadOnlyList<string> BaseFunctions = new[]
    {
        "pairs", "ipairs", "next", "select", "type", "tostring", "tonumber", "error",
        "assert", "pcall", "setmetatable", "getmetatable", "rawget", "rawset", "rawequal", "rawlen", "unpack"
    };

    private static readonly IReadOnlyList<string> Libraries = new[] { "math", "string", "table", "coroutine" };

    public BotScriptHost(ContentDatabase content)
    {
        lua = content.Lua;
        source = content.Source;
        globals = BuildGlobals();
    }

    public IContentSource Source => source;
    public ILuaLog Log => lua.Log;
    public Table NewTable() => lua.NewTable();

    public DynValue CreateCoroutine(DynValue fn) => lua.NewCoroutine(fn);

    // One error line per (function, message) — a broken `think` mustn't spam forty
    // players a second.
    public bool Call(DynValue fn, string context, out DynValue result, params DynValue[] args)
    {
        // Failures reach the caller only as a false return with result unset; the message itself
        // goes to Report.
        if (lua.TryCall(fn, context, args, out result, out string error)) return true;
        Report(context, error);
        return false;
    }

    public ResumeResult Resume(DynValue coroutine, string context, DynValue[] args, out bool failed)
    {
        var result = lua.TryResume(coroutine, context, args, out string error);
        // A non-null error marks failure, whatever ResumeResult comes back.
        failed = error != null;
        if (failed) Report(context, error);
        return result;
    }

    private void Report(string context, string message)
    {
        // Once more than 200 distinct errors have been recorded, everything after is dropped
        // unlogged, which caps the set's memory.
        if (reported.Count > 200) return;
        if (!reported.Add(context + message)) return;
        lua.Log.Error($"[Bot] {context}: {message}");
    }

    public static DynValue Hook(Table module, string name) => LuaHost.Hook(module, name);

    // The globals a bot script can see, and nothing more: no io/os/dofile, no
    // MoonSharp reflection surface. Built once; each module shares it read-only.
    private Table BuildGlobals()
    {
        var env = lua.NewTable();
        // This local shadows the source field; here it means the script's real globals, not the
        // content source.
        var source = lua.Script.Globals;

        foreach (var name in BaseFunctions)
        {
            var v = source.Get(name);
            // Names the runtime doesn't define are left out, so a script sees nil for them rather
            // than an error here.
            if (!v.IsNil()) env[name] = v;
        }

        foreach (var lib in Libraries)
        {
            var v = source.Get(lib);
            if (v.Type != DataType.Table) continue;
            var copy = lua.NewTable();
            // A shallow copy: a script that replaces string.format changes only this environment's
            // copy, but a nested table inside a library is still shared.
            foreach (var entry in v.Table.Pairs) copy.Set(entry.Key, entry.Value);
            env[lib] = copy;
        }

        if (env.Get("math").Type == DataType.Table)
        {
            // Bots use SimMath's stream; Lua's math.random would be a second, unseeded one.
            env.Get("math").Table.Set("random", DynValue.Nil);
            env.Get("math").Table.Set("randomseed", DynValue.Nil);
        }

        var action = lua.NewTable();
        var actionsSource = source.Get("Action");
        if (actionsSource.Type == DataType.Table)
        {
            // A private copy of the book's ACTIONS — a bot library can't rewrite the
            // globals every other Lua file shares.
            foreach (var entry in actionsSource.Table.Pairs) action.Set(entry.Key, entry.Value);
        }
        env["Action"] = action;

        // Copied by value at build time, so later changes to these globals are not seen by bot
        // scripts.
        env["TICK_MS"] = source.Get("TICK_MS");
        env["TICKS_PER_SECOND"] = source.Get("TICKS_PER_SECOND");

        // The tuning namespace, read-only (assigning to it raises).
        var tuning = source.Get("tuning");
        env["tuning"] = tuning.Type == DataType.Table
            ? UserData.Create(new ReadOnlyTable(tuning.Table, null))
            : DynValue.Nil;

        var log = lua.Log;
        env["log"] = (Action<string>)(msg => log.Info("[Bot] " + msg));
        env["warn"] = (Action<string>)(msg => log.Warning("[Bot] " + msg));
        env["print"] = (Action<string>)(msg => log.Info("[Bot] " + msg));

        env["require"] = DynValue.NewCallback(Require);
        return env;
    }

    // A fresh global-lookup chain for each module: reads fall through to the whole
    // environment, but each module's own definitions stay module-local.
    private Table NewEnvironment()
    {
        var env = lua.NewTable();
        var meta = lua.NewTable();
        // Globals are reached only through __index, so an assignment in a module lands in its own
        // env, never in the shared globals.
        meta["__index"] = globals;
        env.MetaTable = meta;
        return env;
    }

    public Table LoadModule(string path, out string error)
    {
        var result = lua.RunFile(path, NewEnvironment(), out error);
        // A null result means RunFile failed and has already filled error.
        if (result == null) return null;
        if (result.Type == DataType.Table) return result.Table;
        error = $"must return a table (got {result.Type})";
        return null;
    }

    private static readonly Regex ModuleName = new Regex("^[A-Za-z0-9_]+(/[A-Za-z0-9_]+)*$");

    private DynValue Require(ScriptExecutionContext ctx, CallbackArguments args)
    {
        var name = args.AsType(0, "require", DataType.String, false).String;
        // The pattern allows only letters, digits, underscores and single slashes, so "..",
        // leading slashes and extensions can't reach outside the two folders.
        if (!ModuleName.IsMatch(name)) throw new ScriptRuntimeException($"require: bad module name '{name}'");
        // A module that requires itself while loading finds no cache entry yet and runs its file
        // again.
        if (required.TryGetValue(name, out var cached)) return cached;

        var path = $"{Folder}/{name}.lua";
        // The bots folder wins; a system module with the same name is used only when no bot module
        // exists.
        if (!source.Exists(path)) path = $"system/{name}.lua";
        if (!source.Exists(path)) throw new ScriptRuntimeException($"require: no module '{name}' in Data/Bots or Data/System");

        var result = lua.RunFile(path, NewEnvironment(), out string error);
        if (result == null) throw new ScriptRuntimeException($"require '{name}': {error}");
        // A module that returns nothing is cached as true, so the lookup above still hits and the
        // file isn't run a second time.
        if (result.IsNil()) result = DynValue.True;
        // Cached only after a successful run; a failed load throws first, so the next require
        // retries it.
        required[name] = result;
        return result;
    }
}
