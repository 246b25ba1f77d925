namespace GameCommons.Lua;

/// <summary>Budgets a Lua container is held to.</summary>
public sealed class LuaLimits
{
    /// <summary>
    /// A new instance each time, so callers may change the result without affecting others.
    /// </summary>
    public static LuaLimits Default => new LuaLimits();

    /// <summary>Copy of these limits with every per-call and per-tick budget multiplied by
    /// <paramref name="factor"/>.</summary>
    public LuaLimits Scaled(int factor)
    {
        // MemberwiseClone copies every field, including counts, flags and MaxNesting, which are
        // not scaled. Products can overflow: MaxMillisPerCall is an int, so factor 3,000,000
        // already wraps it.
        var r = (LuaLimits)MemberwiseClone();
        r.MaxInstructionsPerCall = MaxInstructionsPerCall * factor;
        r.MaxInstructionsPerTick = MaxInstructionsPerTick * factor;
        r.MaxMillisPerCall = MaxMillisPerCall * factor;
        r.MaxAllocBytesPerCall = MaxAllocBytesPerCall * factor;
        return r;
    }

    /// <summary>Lua→Lua call depth. Deeper reads as runaway recursion, not meaningful nesting.</summary>
    public int MaxNesting = 32;

    /// <summary>Instructions one Lua call may execute.</summary>
    public long MaxInstructionsPerCall = 1000000;

    /// <summary>Instructions per server tick summed over every Lua that runs in it.</summary>
    public long MaxInstructionsPerTick = 3000000;

    /// <summary>
    /// Wall-clock limit for one call, measured by Stopwatch and checked every 64 instructions, so a
    /// call can run slightly past it.
    /// </summary>
    public int MaxMillisPerCall = 1000;

    /// <summary>Heap allocations one Lua call may make, in bytes — the memory counterpart of
    /// the instruction budget. Measured by sampling the calling thread's counter every 64
    /// instructions, so a script may overshoot a little. Zero or less means no limit.</summary>
    public long MaxAllocBytesPerCall = 64L * 1024 * 1024;

    /// <summary>Coroutines one Lua call may create.</summary>
    public int MaxCoroutinesPerCall = 32;

    /// <summary>Coroutines one server tick may create, across all Lua.</summary>
    public int MaxCoroutinesPerTick = 32;

    /// <summary>Most errors/faults counted in one window of <see cref="ErrorWindowTicks"/>.</summary>
    public int MaxErrorsInWindow = 200;

    /// <summary>
    /// Server ticks in one error window, the span for MaxErrorsInWindow and MaxDistinctLogLines.
    /// </summary>
    public int ErrorWindowTicks = 600;

    /// <summary>How many times a call's budgets are multiplied while a script is being loaded.</summary>
    public int LoadMultiplier = 10;

    /// <summary>Lines written to the server log, per container, per second.</summary>
    public int MaxLogLinesPerSecond = 20;

    /// <summary>Longest single log line, script's <c>error()</c> message included.</summary>
    public int MaxLogChars = 200;

    /// <summary>Distinct log lines one container may write in <see cref="ErrorWindowTicks"/>.</summary>
    public int MaxDistinctLogLines = 100;

    /// <summary>Spend the per-call and per-tick instruction budgets.</summary>
    public bool CountInstructions = true;
}
