using System;
using System.Diagnostics;
using System.Reflection;
using MoonSharp.Interpreter; // ScriptRuntimeException
using MoonSharp.Interpreter.Debugging;

namespace GameCommons.Lua;

/// <summary>Wall time and nesting-depth budget for one Lua call, enforced through MoonSharp's
/// debugger hook, plus whole-tick budgets.</summary>
public sealed class LuaBudget : IDebugger
{
    private readonly LuaLimits limits;
    private readonly LuaHealth health;

    private long callInstructions;
    private long tickInstructions;
    private long callStart;       // Stopwatch timestamp
    private long callAllocStart;  // bytes allocated by the calling thread
    private long callMaxInstructions;
    private long callMaxTicks;
    private long callMaxAlloc;
    private string callContext;
    private bool inTick;           // between BeginTick and EndTick?
    private int callCoroutines;    // this call's

    // A per-thread allocation counter (.NET 6+), with a no-op fallback.
    private readonly Func<long> allocated = AllocationMeter.Probe();

    // Retiring a script and reading the tick clock are supplied by the owner.
    private readonly Action<LuaFault> retire;
    private readonly Func<int> tick;

    public LuaBudget(LuaLimits limits, LuaHealth health, Action<LuaFault> retire = null,
        Func<int> tick = null)
    {
        this.limits = limits;
        this.health = health;
        this.retire = retire;
        this.tick = tick;
    }

    /// <summary>Retire the script, record the fault, and build the exception for it.</summary>
    private LuaFaultException Trip(LuaFaultKind kind, string context, string message)
    {
        // The fault is handed to the owner before the exception is built, so the script is retired
        // even when the exception is caught.
        retire?.Invoke(new LuaFault(kind, context, message, tick?.Invoke() ?? -1));
        return new LuaFaultException(kind, context, message);
    }

    public LuaLimits Limits => limits;

    /// <summary>Current nesting depth — number of open <see cref="Enter"/> frames.</summary>
    public int Depth { get; private set; }

    /// <summary>Calls entered this tick.</summary>
    public int CallsThisTick   { get; private set; }

    /// <summary>Coroutines created this tick, across all calls.</summary>
    public int CoroutinesThisTick { get; private set; }

    /// <summary>Totals of the last *completed* tick.</summary>
    public int CallsLastTick        { get; private set; }
    public int CoroutinesLastTick { get; private set; }
    public long InstructionsLastTick { get; private set; }

    /// <summary>Running total since <see cref="BeginTick"/>, also while the tick is in progress.</summary>
    public long InstructionsThisTick => tickInstructions;

    /// <summary>Worst single-call instruction count seen, and worst whole-tick total.</summary>
    public long PeakCallInstructions { get; private set; }
    public long PeakTickInstructions { get; private set; }

    /// <summary>A call is starting.</summary>
    /// <param name="load">A script is being compiled, so it runs under a looser budget
    /// (see <see cref="LuaLimits.LoadMultiplier"/>).</param>
    public void Enter(string context, bool load = false)
    {
        // Only the outermost Enter resets the per-call counters and fixes its budgets; nested
        // Enters share the outer call's budget and context.
        if (++Depth == 1)
        {
            CallsThisTick++;
            callInstructions = 0;
            callCoroutines = 0;
            callContext = context;
            // A load multiplies every per-call budget, and a LoadMultiplier of zero or less is
            // raised to 1. With defaults a load gets 10,000,000 instructions, 10,000 ms and 640
            // MB.
            int m = load ? Math.Max(1, limits.LoadMultiplier) : 1;
            callMaxInstructions = limits.MaxInstructionsPerCall * m;
            // Milliseconds become Stopwatch ticks; the cast to long keeps the product from
            // overflowing int before the Frequency factor is applied.
            callMaxTicks = limits.MaxMillisPerCall * (long)m * Stopwatch.Frequency / 1000;
            callMaxAlloc = limits.MaxAllocBytesPerCall * m;
            callStart = Stopwatch.GetTimestamp();
            callAllocStart = allocated();
        }

        // Checked after the depth is raised, so Exit must still run on this throw or Depth stays
        // one too high.
        if (Depth > limits.MaxNesting)
            throw Trip(LuaFaultKind.Nesting, context,
                $"Lua calls nested more than {limits.MaxNesting} deep");
    }

    public void Exit()
    {
        // The peak is taken only when the outermost call closes, so nested exits never record a
        // partial count.
        if (Depth == 1 && callInstructions > PeakCallInstructions)
            PeakCallInstructions = callInstructions;
        Depth--;
    }

    /// <summary>A coroutine is being created. Their number is capped both per Lua call and
    /// per tick.</summary>
    public void CountCoroutine(string context)
    {
        CoroutinesThisTick++;
        // The tick cap applies only between BeginTick and EndTick, while the per-call cap always
        // applies.
        if (inTick && CoroutinesThisTick > limits.MaxCoroutinesPerTick)
            throw Trip(LuaFaultKind.Coroutines, context ?? callContext,
                $"more than {limits.MaxCoroutinesPerTick} coroutines created in one tick");

        if (++callCoroutines > limits.MaxCoroutinesPerCall)
            throw Trip(LuaFaultKind.Coroutines, context ?? callContext,
                $"more than {limits.MaxCoroutinesPerCall} coroutines created in one call");
    }

    /// <summary>Start of one server tick from which the per-tick budgets are counted.</summary>
    public void BeginTick()
    {
        CallsThisTick = 0;
        CoroutinesThisTick = 0;
        // Clearing the call's coroutine count here lets a call that spans BeginTick start a fresh
        // per-call count.
        callCoroutines = 0;
        tickInstructions = 0;
        inTick = true;
    }

    public void EndTick()
    {
        // After EndTick, instructions are no longer added to the tick total, so work between ticks
        // counts only against a call.
        inTick = false;
        CallsLastTick = CallsThisTick;
        CoroutinesLastTick = CoroutinesThisTick;
        InstructionsLastTick = tickInstructions;
        if (tickInstructions > PeakTickInstructions)
            PeakTickInstructions = tickInstructions;
    }

    // ---- IDebugger --------------------------------------------------------

    /// <summary>Consulted by the interpreter as it runs; counts instructions against the
    /// per-tick and per-call budgets and never actually pauses.</summary>
    public bool IsPauseRequested()
    {
        // With counting off, none of the checks below run: no fault stop, wall time, allocation or
        // stack check.
        if (!limits.CountInstructions) return false;

        // The scripts were retired: stop whatever still runs.
        if (health.Faulted) throw new LuaFaultException(LuaFaultKind.EngineError, callContext, "the scripts were stopped");

        // Work done inside a tick, whether or not inside a call.
        if (inTick && ++tickInstructions > limits.MaxInstructionsPerTick)
            throw Trip(LuaFaultKind.Instructions, callContext,
                $"ran over the {limits.MaxInstructionsPerTick:N0} instructions a tick may use");

        // Outside any call only the tick total is spent; callInstructions stays untouched until
        // the next Enter resets it.
        if (Depth == 0) return false; // between calls — only the bucket above applies

        // callInstructions starts at 0, so the 64th, 128th and later instructions reach the slow
        // checks.
        if (++callInstructions > callMaxInstructions)
            throw Trip(LuaFaultKind.Instructions, callContext,
                $"ran over its {callMaxInstructions:N0} instruction budget");

        // Stopwatch + allocation checks 1 instruction in 64.
        if ((callInstructions & 63) == 0) SlowChecks();

        return false;
    }

    private void SlowChecks()
    {
        if (Stopwatch.GetTimestamp() - callStart > callMaxTicks)
            throw Trip(LuaFaultKind.WallTime, callContext,
                $"ran longer than {callMaxTicks * 1000 / Stopwatch.Frequency} ms");

        // Zero or less turns the allocation limit off, matching LuaLimits.
        if (callMaxAlloc > 0)
        {
            long a = allocated();
            // Per-thread counters can differ between start and this point when the check
            // runs on another thread.
            if (a > 0 && a - callAllocStart > callMaxAlloc)
                throw Trip(LuaFaultKind.Allocation, callContext,
                    $"allocated more than {callMaxAlloc / (1024 * 1024)} MB in one call");
        }

        // Deep Lua recursion can exhaust the .NET stack, which is not catchable, so turn
        // it into a normal Lua error instead. Unavailable on some runtimes — skip silently.
        if (StackCheckWorks)
            try { System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack(); }
            catch (InsufficientExecutionStackException)
            { throw Trip(LuaFaultKind.Stack, callContext, "ran the CLR stack low (too much recursion)"); }
    }

    /// <summary>
    /// Probed once per process; if the call throws on this runtime, the stack check is never tried
    /// again.
    /// </summary>
    private static readonly bool StackCheckWorks = ProbeStackCheck();

    private static bool ProbeStackCheck()
    {
        try { System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack(); return true; }
        catch (Exception) { return false; }
    }

    // ---- IDebugger members unused by the pause-only mode -------------------

    public DebuggerCaps GetDebuggerCaps() => default;
    /// <summary>
    /// These IDebugger members are empty because only IsPauseRequested is used. GetAction always
    /// answers Run, so execution is never held.
    /// </summary>
    public void SetDebugService(DebugService debugService) {}
    public void SetSourceCode(SourceCode sourceCode) {}
    public void SetByteCode(string[] byteCode) {}
    public bool SignalRuntimeException(ScriptRuntimeException ex) => false;
    public DebuggerAction GetAction(int ip, SourceRef sourceref) => new DebuggerAction { Action = DebuggerAction.ActionType.Run };
    public void SignalExecutionEnded() { }
    public void Update(WatchType watchType, System.Collections.Generic.IEnumerable<WatchItem> items, int stackFrameIndex) { }
    public System.Collections.Generic.List<DynamicExpression> GetWatchItems() => new();
    public void RefreshBreakpoints(System.Collections.Generic.IEnumerable<SourceRef> refs) { }
}

// Split out so the reference to the .NET 6+ allocation counter is behind a runtime check.
internal static class AllocationMeter
{
    /// <summary>
    /// Falls back to a meter that always returns 0 when the method is absent, cannot be bound, or
    /// does not rise after a 4096-byte allocation.
    /// </summary>
    public static Func<long> Probe()
    {
        try
        {
            var m = typeof(GC).GetMethod("GetAllocatedBytesForCurrentThread", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
            if (m == null) return () => 0;
            // It is callable — check that it actually moves when something is allocated.
            var getAlloc = (Func<long>)Delegate.CreateDelegate(typeof(Func<long>), m);
            long a0 = getAlloc();
            var probe = new byte[4096];
            long a1 = getAlloc();
            // Keeps the probe array reachable until after the second reading.
            GC.KeepAlive(probe);
            return a1 > a0 ? getAlloc : (Func<long>)(() => 0);
        }
        catch (Exception) { return () => 0; }
    }
}
