using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using GameCommons.Lua;
using MoonSharp.Interpreter;

namespace NoQuarter.Scripting
{
    /// <summary>
    /// What a content script may reach: the plain Lua libraries without files, processes, loading
    /// or reflection; <c>require</c> confined to the content tree; <c>print</c> and <c>log</c> into
    /// the server log within its line limits; coroutines counted against the budget.
    /// </summary>
    public static class LuaSandbox
    {
        static readonly Regex ModuleName = new Regex("^[A-Za-z0-9_]+([./][A-Za-z0-9_]+)*$", RegexOptions.CultureInvariant);

        /// <summary>A script with only the safe core modules.</summary>
        public static Script NewScript() => new Script(CoreModules.Preset_HardSandbox | CoreModules.Metatables
            | CoreModules.ErrorHandling | CoreModules.Coroutine);

        /// <summary>The content path of a module name ("common.focus" and "common/focus" are
        /// "common/focus"), or null when it is no module name.</summary>
        public static string ModulePath(string name) =>
            name != null && name.Length <= 64 && ModuleName.IsMatch(name) ? name.Replace('.', '/').ToLowerInvariant() : null;

        /// <summary>Installs <paramref name="require"/>, the log functions and the counted coroutines;
        /// <c>math.randomseed</c> raises <paramref name="randomSeedNote"/>.</summary>
        public static void Apply(Script script, LuaBudget budget, ILuaLog log,
            Func<ScriptExecutionContext, CallbackArguments, DynValue> require, string randomSeedNote)
        {
            var g = script.Globals;
            g["require"] = DynValue.NewCallback(require, "require");

            var limits = budget.Limits;
            var lines = new LogGate(limits);
            g["print"] = DynValue.NewCallback((c, a) => { lines.Write(log.Info, Text(a)); return DynValue.Nil; }, "print");
            g["log"] = DynValue.NewCallback((c, a) => { lines.Write(log.Info, Text(a)); return DynValue.Nil; }, "log");
            g["warn"] = DynValue.NewCallback((c, a) => { lines.Write(log.Warning, Text(a)); return DynValue.Nil; }, "warn");

            var math = g.Get("math");
            if (math.Type == DataType.Table)
                math.Table["randomseed"] = DynValue.NewCallback((c, a) => throw new ScriptRuntimeException("math.randomseed: " + randomSeedNote), "randomseed");

            var co = g.Get("coroutine");
            if (co.Type == DataType.Table)
                foreach (var name in new[] { "create", "wrap" })
                {
                    var original = co.Table.Get(name);
                    if (original.Type != DataType.ClrFunction) continue;
                    co.Table[name] = DynValue.NewCallback((c, a) =>
                    {
                        budget.CountCoroutine(null);
                        return original.Callback.Invoke(c, a.GetArray());
                    }, name);
                }
        }

        static string Text(CallbackArguments args)
        {
            var parts = new string[args.Count];
            for (int i = 0; i < args.Count; i++) parts[i] = args[i].ToPrintString();
            return string.Join("\t", parts);
        }

        /// <summary>A script's share of the server log: lines cut to length, so many a second.</summary>
        sealed class LogGate
        {
            readonly LuaLimits limits;
            long secondStart = Stopwatch.GetTimestamp();
            int linesThisSecond;

            public LogGate(LuaLimits limits) { this.limits = limits; }

            public void Write(Action<string> to, string line)
            {
                long now = Stopwatch.GetTimestamp();
                if (now - secondStart >= Stopwatch.Frequency) { secondStart = now; linesThisSecond = 0; }
                if (++linesThisSecond > limits.MaxLogLinesPerSecond) return;
                if (line.Length > limits.MaxLogChars) line = line.Substring(0, limits.MaxLogChars) + "…";
                to("[Lua] " + line);
            }
        }
    }
}
