namespace GameCommons.Lua;

/// <summary>Which budget or failure stopped a Lua container.</summary>
public enum LuaFaultKind
{
    Instructions,
    WallTime,
    Allocation,
    Nesting,
    Stack,
    Coroutines,
    ErrorFlood,
    EngineError,
}
