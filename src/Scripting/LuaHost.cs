/*
 * Hosts the Lua runtime of one content database. The constructor builds a sandboxed MoonSharp
 * script with engine globals and attaches the instruction budget as its debugger. Files and
 * modules load through RunFile and Require, which pre-scan the source text and keep a module cache
 * and a stack of modules in progress. Calls, coroutine resumes and phase-action updates all pair
 * Budget.Enter with Budget.Exit and hand every exception to Failed, which either records a script
 * error or retires the scripts for good. Between BindWorld and Unbind, a bound world supplies the
 * world global, the tick, and the random streams that math.random and the Draw methods read.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GameCommons.Lua;
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Debugging;
using MoonSharp.Interpreter.Loaders;
using Newtonsoft.Json.Linq;
using NoQuarter.Model;

namespace NoQuarter.Scripting
{
    /// <summary>
    /// The script host of one content database (<see cref="ContentDatabase.Lua"/>): loads its Lua
    /// files and modules, runs action phases and coroutines under the instruction budget, and retires
    /// the scripts when they fault.
    /// <para>
    /// The host is re-entrant: a script function may call engine code that invokes another script
    /// function. A fault raised in such a nested call is passed on to the outermost one, so each
    /// callback's instruction budget covers its own reentrant calls.
    /// </para>
    /// </summary>
    public sealed class LuaHost
    {
        /// <summary>The most phases one update may pass through with <c>NOW</c>.</summary>
        public const int MaxPhaseHops = 16;

        /// <summary>
        /// Supplies the text of every file: RunFile and Require check Exists before ReadText, and
        /// ChunkName asks it where a file came from.
        /// </summary>
        private readonly IContentSource source;

        /// <summary>
        /// Set by BindWorld and cleared by Unbind. While it is null, Tick is -1, math.random fails
        /// and error floods are not tracked.
        /// </summary>
        private Model.World boundWorld;

        /// <summary>Above zero while a file loads; <c>require</c> works only then.</summary>
        private int loading;

        /// <summary>The loaded <c>require()</c> tables by module path; a module runs once.</summary>
        private readonly Dictionary<string, DynValue> required = new Dictionary<string, DynValue>(StringComparer.Ordinal);

        /// <summary>The modules being loaded, outermost first -- for a circular require's message.</summary>
        private readonly List<string> requireStack = new List<string>();

        /// <summary>When errors happened recently -- the source of <see cref="LuaFaultKind.ErrorFlood"/>.</summary>
        private readonly Queue<int> errorTicks = new Queue<int>();

        /// <summary>What happened to the scripts: their errors and the fault that stopped them.</summary>
        public LuaHealth Health { get; } = new LuaHealth();

        // The values returned by NOW and DONE: fresh, read-only tables per host, compared by identity.
        private readonly DynValue now;
        private readonly DynValue done;

        /// <summary>
        /// The entity whose random number stream the running code draws from, or null for the
        /// match's shared stream.
        /// </summary>
        private Entity stream;

        /// <summary>
        /// Registers the script-visible CLR types before any script exists. The budget gets a
        /// callback that retires the scripts but logs only when Health.Retire reports true, and a
        /// tick source that reads -1 while no world is bound. A null limits argument falls back to
        /// LuaLimits.Default.
        /// </summary>
        internal LuaHost(IContentSource source, LuaLimits limits, ILuaLog log, string label)
        {
            LuaTypes.RegisterOnce();
            this.source = source;
            Log = log;
            Label = label;
            Budget = new LuaBudget(limits ?? LuaLimits.Default, Health, fault =>
            {
                if (Health.Retire(fault))
                    Log.Error($"[Lua] [{Label}] the scripts were stopped: {fault}");
            }, () => Tick);

            var script = LuaSandbox.NewScript();

            // `Action = { PRIMARY = 1, ... }`: the named ActionButton values. A table, not the enum
            // type — plain integers are what the engine accepts everywhere an ActionButton is expected.
            var action = new Table(script);
            action["NONE"] = (int)ActionButton.None;
            action["PRIMARY"] = (int)ActionButton.Primary;
            action["SECONDARY"] = (int)ActionButton.Secondary;
            action["E"] = (int)ActionButton.E;
            action["R"] = (int)ActionButton.R;
            action["Q"] = (int)ActionButton.Q;
            action["MOBILITY"] = (int)ActionButton.Mobility;
            action["ULTIMATE"] = (int)ActionButton.Ultimate;
            action["MOBILITY_PRIMARY"] = (int)ActionButton.MobilityPrimary;
            action["MOBILITY_SECONDARY"] = (int)ActionButton.MobilitySecondary;
            action["MOUNT"] = (int)ActionButton.Mount;
            action["BOTH"] = (int)ActionButton.BothAttacks;
            action["FREEZE"] = (int)ActionButton.Freeze;
            script.Globals["Action"] = action;

            // The length of a simulation tick in milliseconds.
            script.Globals["TICK_MS"] = 16;

            // A phase name for the state machine, and the terminator of an infinite action.
            now = Sentinel(script, "NOW");
            done = Sentinel(script, "DONE");
            script.Globals["NOW"] = now;
            script.Globals["DONE"] = done;

            // The simulation's ticks per second.
            script.Globals["TICKS_PER_SECOND"] = 60;
            // Left as an empty table owned by this script; nothing in this class fills it.
            script.Globals["tuning"] = new Table(script);

            // Filled by BindWorld when a match is created; empty (nil) while only loading content.
            script.Globals["world"] = DynValue.Nil;

            // Require and the call methods reach the script through this property.
            Script = script;

            // The sandbox every script host runs in, with require confined to the content tree.
            LuaSandbox.Apply(script, Budget, Log, Require,
                "the match seeds the random numbers");

            // math.random draws from the running entity's stream or the match's shared one;
            // without a match it fails.
            script.Globals.Get("math").Table["random"] = DynValue.NewCallback(Random, "random");

            // The budget watches every instruction as the script's debugger.
            script.AttachDebugger(Budget);
            // The budget sees instructions only while the debugger is enabled, so the flag is set
            // right after attaching.
            script.DebuggerEnabled = true;
        }

        public Script Script { get; private set; }

        /// <summary>A read-only table that prints as <paramref name="name"/>.</summary>
        private static DynValue Sentinel(Script script, string name)
        {
            // __metatable makes getmetatable return the name and makes setmetatable fail, so a
            // script cannot strip the guards. __newindex rejects new keys, and since the table
            // itself is empty, every write fails.
            var meta = new Table(script);
            meta["__newindex"] = DynValue.NewCallback((c, a) => throw new ScriptRuntimeException(name + " cannot be changed"), null);
            meta["__tostring"] = DynValue.NewCallback((c, a) => DynValue.NewString(name), null);
            meta["__metatable"] = DynValue.NewString(name);
            return DynValue.NewTable(new Table(script) { MetaTable = meta });
        }

        public LuaBudget Budget { get; }

        public ILuaLog Log { get; }

        public string Label { get; }

        public Model.World BoundWorld
        {
            get { return boundWorld; }
        }

        public static LuaHost Of(Model.World world)
        {
            // The cast assumes the world's content is a ContentDatabase; content of any other type
            // throws InvalidCastException here.
            return ((ContentDatabase)world.Content).Lua;
        }

        /// <summary>The Lua function <paramref name="name"/> of a module, or null.</summary>
        public static DynValue Hook(Table module, string name)
        {
            if (module == null)
                return null;
            var hook = module.Get(name);
            // Any value that is not a Lua function, nil included, gives null, so callers only need
            // to test for null before calling.
            if (hook.Type != DataType.Function)
                return null;
            return hook;
        }

        public void BindWorld(Model.World world)
        {
            // Rebinding the world that is already bound passes both checks and replaces the world
            // global with a fresh WorldLua. A different world is refused until Unbind releases the
            // first one.
            if ((world.Content as ContentDatabase)?.Lua != this)
                throw new InvalidOperationException("[" + Label + "] a world is bound to the host of its own content database");
            if (boundWorld != null && boundWorld != world)
                throw new InvalidOperationException("[" + Label + "] this content database already runs a simulation; end it before creating another");
            boundWorld = world;
            Script.Globals["world"] = UserData.Create(new WorldLua(this, world));
        }

        public void Unbind(Model.World world)
        {
            // Unbinding a world that is not the bound one does nothing, so a late call for an old
            // world cannot clear a newer binding.
            if (boundWorld != world)
                return;
            boundWorld = null;
            // The error window is emptied so that errors from one match never count toward a flood
            // in the next.
            errorTicks.Clear();
            Script.Globals["world"] = DynValue.Nil;
        }

        private int Tick
        {
            get { return boundWorld?.Tick ?? -1; }
        }

        private DynValue Random(ScriptExecutionContext context, CallbackArguments args)
        {
            if (boundWorld == null)
                throw new ScriptRuntimeException("math.random: no match is running");
            // Called with no arguments, it returns a fraction from DrawValue.
            if (args.Count == 0)
                return DynValue.NewNumber(DrawValue());

            // One argument n gives 1..n and two arguments m, n give m..n. The int cast truncates,
            // so random(3.7) acts as random(3). For example, random(2, 5) sets low 2 and high 5
            // and calls DrawRange(2, 6), which returns one of 2, 3, 4 or 5.
            int low = 1;
            int high = (int)args.AsType(0, "random", DataType.Number, false).Number;
            if (args.Count > 1)
            {
                low = high;
                high = (int)args.AsType(1, "random", DataType.Number, false).Number;
            }
            // A high of int.MaxValue is refused because high + 1 below would overflow.
            if (low > high || high == int.MaxValue)
                throw new ScriptRuntimeException("bad argument to 'random' (interval is empty or too large)");
            return DynValue.NewNumber(DrawRange(low, high + 1));
        }

        /// <summary>
        /// Draws from <paramref name="e"/>'s own stream until disposed; an actor without an owner
        /// draws from the shared one.
        /// </summary>
        internal StreamScope StreamOf(Entity e)
        {
            var actor = e as Actor;
            // An actor with no owner draws from the shared stream. An owned actor, or any other
            // entity, draws from its own stream. A null entity draws from the shared stream with
            // event context 0.
            return new StreamScope(this, actor != null && actor.Owner == null ? null : e, e?.Id ?? 0);
        }

        private uint DrawUInt()
        {
            // A null stream means the match's shared stream, which needs a bound world.
            if (stream == null)
                return boundWorld.Random.NextUInt();
            // The entity's draw is shifted right by 32, so its upper 32 bits become the result.
            return (uint)(stream.NextRandomBits() >> 32);
        }

        internal int DrawRange(int minInclusive, int maxExclusive)
        {
            // An empty or inverted range returns minInclusive without drawing, so the stream does
            // not advance. For example, DrawRange(1, 7) returns 1 + u % 6, a value from 1 to 6.
            if (maxExclusive <= minInclusive)
                return minInclusive;
            return minInclusive + (int)(DrawUInt() % (uint)(maxExclusive - minInclusive));
        }

        internal float DrawValue()
        {
            // Keeps the upper 24 bits of the draw, which a float mantissa holds exactly, and
            // scales them by a fixed factor.
            return (DrawUInt() >> 8) * 5.9604645e-08f;
        }

        internal bool DrawChance()
        {
            // True when the lowest bit of the draw is clear.
            return (DrawUInt() & 1u) == 0u;
        }

        public DynValue Call(DynValue fn, string context, params DynValue[] args)
        {
            // Logs script errors under the given context. A fault that retires the scripts is
            // logged by Failed instead. A faulted host or a non-function returns nil and logs
            // nothing.
            var result = Invoke(fn, context, args, out var error);
            if (error != null)
                Log.Error("[Lua] " + context + ": " + error);
            return result;
        }

        public bool TryCall(DynValue fn, string context, DynValue[] args, out DynValue result, out string error)
        {
            // Returns false only when error holds a script error message. A nil result with true
            // can also mean the host is faulted or was just retired, which Health.Faulted tells
            // apart.
            result = Invoke(fn, context, args, out error);
            return error == null;
        }

        private DynValue Invoke(DynValue fn, string context, DynValue[] args, out string error)
        {
            error = null;
            // These cases report no error: a faulted host or a missing hook just yields nil.
            if (Health.Faulted || fn == null || fn.Type != DataType.Function)
                return DynValue.Nil;
            try
            {
                // The Exit in finally matches this Enter even when the exception is rethrown, so
                // Depth falls back as the stack unwinds.
                Budget.Enter(context, false);
                return Script.Call(fn, args);
            }
            catch (Exception ex)
            {
                error = Failed(ex, context);
                // Depth still counts this call here, because its Exit has not run yet, so Depth >
                // 1 means an outer Enter is open. A fault (null error) is then rethrown so the
                // outer Invoke, StepPhases or RunFile ends too. A script error stays here, and its
                // caller gets nil.
                if (error == null && Budget.Depth > 1)
                    throw;
                return DynValue.Nil;
            }
            finally
            {
                Budget.Exit();
            }
        }

        public ResumeResult TryResume(DynValue coroutine, string context, DynValue[] args, out string error)
        {
            error = null;
            // A faulted host reports Ended without an error, so callers drop the coroutine.
            if (Health.Faulted)
                return ResumeResult.Ended;
            try
            {
                Budget.Enter(context, false);
                var thread = coroutine.Coroutine;
                thread.Resume(args);
                // Dead means the coroutine's function has returned; a yield leaves it suspended.
                return thread.State == CoroutineState.Dead ? ResumeResult.Ended : ResumeResult.Suspended;
            }
            catch (Exception ex)
            {
                error = Failed(ex, context);
                if (error == null && Budget.Depth > 1)
                    throw;
                return ResumeResult.Ended;
            }
            finally
            {
                Budget.Exit();
            }
        }

        internal ResumeResult Resume(ActionTrack t, DynValue self)
        {
            // The first resume passes self and the start arguments as the coroutine function's
            // parameters; later resumes pass nothing. Started is set before resuming, so a first
            // resume that fails is never retried with start arguments.
            var args = t.Started ? Array.Empty<DynValue>() : new[] { self, t.StartArgs };
            t.Started = true;
            var result = TryResume(t.Thread, t.Context, args, out var error);
            if (error != null)
                Log.Error("[Lua] " + t.Context + ": " + error);
            // Ended covers a finished coroutine as well as an error or fault, so the track stops
            // in every one of those cases.
            if (result == ResumeResult.Ended)
                t.Stopped = true;
            return result;
        }

        /// <summary>
        /// Runs one update of a phase action: <c>start</c> first, then the current phase. A phase
        /// returns the next phase's name (with <c>NOW</c> to enter it in the same update),
        /// <c>DONE</c>, or nothing to stay.
        /// </summary>
        internal void StepPhases(ActionTrack t, DynValue self)
        {
            if (Health.Faulted)
            {
                t.Stopped = true;
                return;
            }
            try
            {
                Budget.Enter(t.Context, false);
                // The track's State table is passed as the second argument to start and to every
                // phase called in this update.
                var state = DynValue.NewTable(t.State);
                DynValue result;
                bool starting = !t.Started;
                if (starting)
                {
                    t.Started = true;
                    // start receives the start arguments in the slot where phases receive their
                    // tick count.
                    result = Script.Call(PhaseFunction(t, "start"), self, state, t.StartArgs);
                }
                else
                {
                    // PhaseTicks counts updates spent in the current phase. It is 0 on the first
                    // call after entering the phase and grows by one for each update that returns
                    // nothing.
                    result = Script.Call(PhaseFunction(t, t.Phase), self, state, DynValue.NewNumber(t.PhaseTicks));
                }

                // For example, if start returns "windup", windup runs in the next update with 0.
                // If windup returns "strike", NOW, strike runs at once with 0. The hop check
                // allows at most MaxPhaseHops extra calls after the first call of an update.
                int hops = 0;
                while (!t.Stopped)
                {
                    // Only the first two results matter; any further results are ignored.
                    First(result, out var next, out var when);
                    if (next.IsNil())
                    {
                        // Returning nothing is an error only for start, since there is no phase to
                        // stay in yet. After a NOW hop, starting is false.
                        if (starting)
                            throw new ScriptRuntimeException("start returns the first phase's name or DONE");
                        t.PhaseTicks++;
                        return;
                    }
                    if (next.Equals(done))
                    {
                        t.Stopped = true;
                        return;
                    }
                    if (next.Type != DataType.String)
                        throw new ScriptRuntimeException("a phase returns a phase name, DONE or nothing (got a " + next.Type.ToString().ToLowerInvariant() + ")");

                    // The function is looked up before Phase is assigned, so an unknown name
                    // throws while the track still names the old phase.
                    var phase = PhaseFunction(t, next.String);
                    t.Phase = next.String;
                    t.PhaseTicks = 0;
                    starting = false;
                    // Without NOW, the new phase first runs in the next update. A second result
                    // other than NOW or nil is an error.
                    if (!when.Equals(now))
                    {
                        if (!when.IsNil())
                            throw new ScriptRuntimeException("a phase's second result is NOW or nothing");
                        return;
                    }
                    if (hops >= MaxPhaseHops)
                        throw new ScriptRuntimeException($"more than {MaxPhaseHops} phases in one update (a loop that never waits?)");
                    result = Script.Call(phase, self, state, DynValue.NewNumber(0));
                    hops++;
                }
            }
            catch (Exception ex)
            {
                // A nested fault propagates to the outer call. A script error is logged here. In
                // every other case the track stops.
                string error = Failed(ex, t.Context);
                if (error == null && Budget.Depth > 1)
                    throw;
                if (error != null)
                    Log.Error("[Lua] " + t.Context + ": " + error);
                t.Stopped = true;
            }
            finally
            {
                Budget.Exit();
            }
        }

        private static DynValue PhaseFunction(ActionTrack t, string phase)
        {
            // A missing key or a non-function value throws a script error naming the action and
            // phase, which the caller's catch handles.
            var fn = t.Phases.Get(phase);
            if (fn.Type != DataType.Function)
                throw new ScriptRuntimeException(t.ActionName + " has no phase '" + phase + "'");
            return fn;
        }

        /// <summary>The first two results of a call, each nil when absent.</summary>
        private static void First(DynValue result, out DynValue first, out DynValue second)
        {
            first = DynValue.Nil;
            second = DynValue.Nil;
            // A plain value is its own first result. Tuple elements are reduced with ToScalar, so
            // a nested tuple contributes only its first value.
            if (result == null || result.Type == DataType.Void)
                return;
            if (result.Type != DataType.Tuple)
            {
                first = result;
                return;
            }
            var values = result.Tuple;
            if (values.Length != 0)
                first = values[0].ToScalar();
            if (values.Length > 1)
                second = values[1].ToScalar();
        }

        public DynValue RunFile(string path, Table env, out string error)
        {
            error = null;
            if (Health.Faulted)
            {
                // A faulted host returns null with the fault text in error and records nothing
                // new.
                error = "the scripts were stopped: " + Health.Fault?.ToString();
                return null;
            }
            if (!source.Exists(path))
            {
                error = "file not found";
                return null;
            }
            string code = source.ReadText(path);
            // The same limit is used here as in CompileCheck and Require. A refusal is recorded in
            // Health without passing through Failed, so it never counts toward an error flood.
            string refusal = PackageRules.PreScanLua(code, 4096);
            if (refusal != null)
            {
                error = "refused before parsing: " + refusal;
                Health.RecordError(path, error);
                return null;
            }
            // loading is raised outside the try and lowered in finally. Require therefore stays
            // open for the whole run, including nested loads, and closes again even when the load
            // fails.
            loading++;
            try
            {
                Budget.Enter(path, true);
                return Script.DoString(code, env, ChunkName(path));
            }
            catch (Exception ex)
            {
                error = Failed(ex, path);
                // A null error means the scripts were retired: a nested load rethrows, and a
                // top-level load reports the fault instead.
                if (error == null)
                {
                    if (Budget.Depth > 1)
                        throw;
                    error = "the scripts were stopped: " + Health.Fault?.ToString();
                }
                else if (ex is SyntaxErrorException)
                {
                    error = "syntax error: " + error;
                }
                return null;
            }
            finally
            {
                Budget.Exit();
                loading--;
            }
        }

        internal DynValue LoadedModule(string name)
        {
            // Returns only modules already loaded through require and never loads one; a name that
            // is not a module name gives null.
            string path = LuaSandbox.ModulePath(name);
            if (path == null || !required.TryGetValue(path, out var module))
                return null;
            return module;
        }

        /// <summary>Parses <paramref name="code"/> without running it; the error, or null.</summary>
        public static string CompileCheck(string code, string chunkName)
        {
            // Uses a fresh script with no core modules and only loads the chunk. Nothing runs, and
            // this host's health and budget are untouched. A pre-scan refusal is reported the same
            // way as in RunFile.
            string refusal = PackageRules.PreScanLua(code, 4096);
            if (refusal != null)
                return "refused before parsing: " + refusal;
            try
            {
                new Script(CoreModules.None).LoadString(code, null, chunkName);
                return null;
            }
            catch (InterpreterException ex)
            {
                return ex.DecoratedMessage ?? ex.Message;
            }
        }

        private string ChunkName(string path)
        {
            string origin = source.OriginOf(path);
            // A file from the base origin, or with no known origin, keeps its bare path. Any other
            // file is prefixed: origin mymod and path actions/x.lua give "[mymod] actions/x.lua",
            // the name that error messages show.
            if (origin != null && origin != "base")
                return "[" + origin + "] " + path;
            return path;
        }

        internal DynValue Require(ScriptExecutionContext ctx, CallbackArguments args)
        {
            string name = args.AsType(0, "require", DataType.String, false).String;
            if (loading == 0)
                throw new ScriptRuntimeException("require works only while scripts load: call it at the top of the file");
            string modulePath = LuaSandbox.ModulePath(name);
            if (modulePath == null)
                throw new ScriptRuntimeException("require: '" + name + "' is not a module name");
            // A finished module returns its cached value without running again. A module still
            // loading is not cached yet, so requiring it again reaches the cycle check below.
            if (required.TryGetValue(modulePath, out var loaded))
                return loaded;

            // For a module path p, system/p.lua is tried before p.lua, so the system copy takes
            // precedence.
            string file = source.Exists("system/" + modulePath + ".lua") ? "system/" + modulePath + ".lua"
                : source.Exists(modulePath + ".lua") ? modulePath + ".lua"
                : null;
            if (file == null)
                throw new ScriptRuntimeException("require: no module '" + name + "'");
            // For example, if a requires b and b requires a, the message reads "a -> b -> a".
            if (requireStack.Contains(modulePath))
                throw new ScriptRuntimeException("circular require: " + string.Join(" -> ", requireStack) + " -> " + modulePath);

            string code = source.ReadText(file);
            string refusal = PackageRules.PreScanLua(code, 4096);
            if (refusal != null)
                throw new ScriptRuntimeException(file + " refused before parsing: " + refusal);

            requireStack.Add(modulePath);
            try
            {
                var chunk = Script.LoadString(code, null, ChunkName(file));
                var result = ctx.Call(chunk, Array.Empty<DynValue>());
                // Only the first returned value is kept. A module that returns nothing caches
                // true, so a second require still finds it and does not run it again.
                if (result.Type == DataType.Tuple)
                    result = result.Tuple.Length != 0 ? result.Tuple[0] : DynValue.Nil;
                if (result.IsNil())
                    result = DynValue.True;
                required[modulePath] = result;
                return result;
            }
            finally
            {
                // The stack is popped even when the chunk fails. A failed module is not cached, so
                // a later require runs it again.
                requireStack.RemoveAt(requireStack.Count - 1);
            }
        }

        public Table LoadModule(string path, out string error)
        {
            // Runs with the global environment, since env is null. A file ending in return 5, for
            // example, fails with "must return a table (got Number)".
            var result = RunFile(path, null, out error);
            if (result == null)
                return null;
            if (result.Type == DataType.Table)
                return result.Table;
            error = $"must return a table (got {result.Type})";
            return null;
        }

        /// <summary>
        /// Records a failure. A script error is returned as its message (and may retire the scripts
        /// when errors come too fast); any other failure retires the scripts and returns null.
        /// </summary>
        private string Failed(Exception ex, string context)
        {
            // Exceptions thrown by CLR callbacks that are invoked through reflection arrive
            // wrapped; the inner exception is the one that gets classified.
            if (ex is TargetInvocationException invocation && invocation.InnerException != null)
                ex = invocation.InnerException;

            if (ex is InterpreterException scriptError)
            {
                string message = scriptError.DecoratedMessage ?? scriptError.Message;
                // A script error is recorded in Health every time, and its message is still
                // returned even when the flood check retires the scripts.
                Health.RecordError(context, message);
                if (ErrorFlood())
                {
                    var flood = new LuaFault(LuaFaultKind.ErrorFlood, context,
                        $"{Budget.Limits.MaxErrorsInWindow} script errors within {Budget.Limits.ErrorWindowTicks} ticks (the last: {message})", Tick);
                    if (Health.Retire(flood))
                        Log.Error($"[Lua] [{Label}] the scripts were stopped: {flood}");
                }
                return message;
            }

            // Every other failure retires the scripts. A LuaFaultException keeps its own kind and
            // context. Anything else becomes EngineError under the given context, and its full
            // exception text is added to the log.
            var faultException = ex as LuaFaultException;
            var fault = faultException != null
                ? new LuaFault(faultException.Kind, faultException.Context, faultException.Message, Tick)
                : new LuaFault(LuaFaultKind.EngineError, context, ex.GetType().Name + ": " + ex.Message, Tick);
            if (Health.Retire(fault))
                Log.Error($"[Lua] [{Label}] the scripts were stopped: {fault}" + (ex is LuaFaultException ? "" : "\n" + ex));
            return null;
        }

        private bool ErrorFlood()
        {
            int tick = Tick;
            // With no world bound, no tick is recorded, so errors raised while only loading
            // content never count.
            if (tick < 0)
                return false;
            errorTicks.Enqueue(tick);
            // Sliding window. With a window of 60 ticks and a limit of 5, errors at ticks 10, 20,
            // 30 and 40 followed by one at 70 drop tick 10 (70 - 10 >= 60) and leave four, so
            // there is no flood.
            while (errorTicks.Count > 0 && tick - errorTicks.Peek() >= Budget.Limits.ErrorWindowTicks)
                errorTicks.Dequeue();
            return errorTicks.Count >= Budget.Limits.MaxErrorsInWindow;
        }

        public Table NewTable()
        {
            return new Table(Script);
        }

        public DynValue NewCoroutine(DynValue fn)
        {
            if (Health.Faulted)
                return DynValue.Nil;
            // Inside a script call, a budget fault propagates to that call's catch, which records
            // it. At top level the fault is caught here and recorded through Failed, and nil is
            // returned instead of a coroutine.
            if (Budget.Depth > 0)
            {
                Budget.CountCoroutine(null);
            }
            else
            {
                try
                {
                    Budget.CountCoroutine(null);
                }
                catch (LuaFaultException ex)
                {
                    Failed(ex, ex.Context ?? "coroutine");
                    return DynValue.Nil;
                }
            }
            return Script.CreateCoroutine(fn);
        }

        public void SetGlobal(string name, DynValue value)
        {
            Script.Globals[name] = value;
        }

        /// <summary>A JSON value as Lua: objects and arrays become tables; anything else but numbers, booleans and strings is nil.</summary>
        public DynValue ToLua(JToken token)
        {
            if (token == null)
                return DynValue.Nil;
            switch (token.Type)
            {
                case JTokenType.Object:
                    var table = NewTable();
                    foreach (KeyValuePair<string, JToken> pair in (JObject)token)
                        table.Set(pair.Key, ToLua(pair.Value));
                    return DynValue.NewTable(table);
                case JTokenType.Array:
                {
                    var list = NewTable();
                    // Array elements go to keys 1, 2, 3 and so on, as Lua sequences expect.
                    int index = 1;
                    foreach (JToken item in (JArray)token)
                        list.Set(index++, ToLua(item));
                    return DynValue.NewTable(list);
                }
                case JTokenType.Integer:
                case JTokenType.Float:
                    // Both integers and floats convert through Value<double>, since Lua numbers
                    // here are doubles.
                    return DynValue.NewNumber(token.Value<double>());
                case JTokenType.Boolean:
                    return DynValue.NewBoolean(token.Value<bool>());
                case JTokenType.String:
                    return DynValue.NewString(token.Value<string>());
                // Null and every other token type become nil. An object key whose value converts
                // to nil leaves no entry in its table.
                default:
                    return DynValue.Nil;
            }
        }

        public void BeginTick()
        {
            Budget.BeginTick();
        }

        public void EndTick()
        {
            Budget.EndTick();
        }

        /// <summary>Sets the random stream and the event context until disposed, then restores both.</summary>
        internal readonly struct StreamScope : IDisposable
        {
            private readonly LuaHost host;
            private readonly Entity previous;
            private readonly int previousContext;

            public StreamScope(LuaHost host, Entity stream, int context)
            {
                this.host = host;
                // The previous stream and event context are saved, so scopes nest: disposing an
                // inner scope restores the outer one's stream and context.
                previous = host.stream;
                host.stream = stream;
                var events = host.boundWorld?.Events;
                // With no world bound, no event context is set, and Dispose leaves events alone as
                // well.
                previousContext = events != null ? events.ContextId : 0;
                if (events != null)
                    events.ContextId = context;
            }

            public void Dispose()
            {
                host.stream = previous;
                var events = host.boundWorld?.Events;
                if (events != null)
                    events.ContextId = previousContext;
            }
        }
    }
}
