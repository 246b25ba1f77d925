namespace GameCommons.Lua;

/// <summary>Why a Lua container was stopped.</summary>
public sealed class LuaFault
{
    /// <summary>
    /// Tick defaults to -1, meaning the tick is unknown, as when no tick clock was supplied.
    /// </summary>
    public LuaFault(LuaFaultKind kind, string context, string message, int tick = -1)
    {
        Kind = kind;
        Context = context;
        Message = message;
        Tick = tick;
    }

    public LuaFaultKind Kind { get; }
    public string Context { get; }
    public string Message { get; }

    /// <summary>The server tick the fault happened at, or -1 if unknown.</summary>
    public int Tick { get; }

    /// <summary>
    /// With Tick 42 this gives "ctx: WallTime fault at tick 42: msg"; when Tick is negative the
    /// tick part is left out.
    /// </summary>
    public override string ToString() =>
        $"{Context}: {Kind} fault{(Tick >= 0 ? " at tick " + Tick : "")}: {Message}";
}
