using System.Collections.Generic;

namespace GameCommons.Lua;

/// <summary>The engine's server log, recorded in lists (for tests and headless runs).</summary>
public sealed class CollectingLuaLog : ILuaLog
{
    /// <summary>
    /// Lists fill in arrival order and are never trimmed, so they grow for as long as this log is
    /// in use.
    /// </summary>
    public readonly List<string> Infos = new();
    public readonly List<string> Warnings = new();
    public readonly List<string> Errors = new();

    /// <summary>
    /// Nothing is filtered or truncated here; every message is kept as given.
    /// </summary>
    public void Info(string message)    => Infos.Add(message);
    public void Warning(string message) => Warnings.Add(message);
    public void Error(string message)   => Errors.Add(message);
}
