namespace GameCommons.Lua;

/// <summary>The health of one mod's Lua scripts.</summary>
public sealed class LuaHealth
{
    /// <summary>Errors recorded so far.</summary>
    public int ErrorCount { get; private set; }

    /// <summary>The most recent error message, or null.</summary>
    public string LastError { get; private set; }

    /// <summary>Why the container was stopped, or null while running.</summary>
    public LuaFault Fault { get; private set; }

    /// <summary>
    /// Once set, Fault is never cleared here, so a retired container stays faulted.
    /// </summary>
    public bool Faulted => Fault != null;

    public void RecordError(string context, string message)
    {
        ErrorCount++;
        // Only the newest message is kept; earlier ones survive only in ErrorCount.
        LastError = context + ": " + message;
    }

    /// <summary>Stop the container. Returns false if it was already stopped.</summary>
    public bool Retire(LuaFault fault)
    {
        // The first fault wins. Later faults are dropped and never overwrite the recorded reason.
        if (Fault != null)
            return false;

        Fault = fault;
        return true;
    }
}
