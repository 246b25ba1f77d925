using GameCommons.Lua;
using UnityEngine;

namespace NoQuarter.Scripting;

/// <summary>
/// Routes <see cref="ILuaLog"/> into Unity's debug log, one level per method.
/// </summary>
public sealed class DebugLuaLog : ILuaLog
{
    public void Info(string message) => Debug.Log(message);
    public void Warning(string message) => Debug.LogWarning(message);
    public void Error(string message) => Debug.LogError(message);
}
