namespace GameCommons.Lua;

/// <summary>Where the Lua engine writes what scripts and their faults say, one method a level.</summary>
public interface ILuaLog
{
    void Info(string message);
    void Warning(string message);
    void Error(string message);
}
