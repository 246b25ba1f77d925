using System;

namespace GameCommons.Lua;

/// <summary>A Lua call was stopped by a fault, such as exceeding one of the budgets in
/// <see cref="LuaLimits"/>.</summary>
public sealed class LuaFaultException : Exception
{
    /// <summary>
    /// The message goes to Exception.Message; Kind and Context are kept apart so that callers can
    /// sort faults without parsing text.
    /// </summary>
    public LuaFaultException(LuaFaultKind kind, string context, string message) : base(message)
    {
        Kind = kind;
        Context = context;
    }

    public LuaFaultKind Kind { get; }
    public string Context { get; }
}
