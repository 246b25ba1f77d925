using NoQuarter.Server;

namespace NoQuarter.Server;

/// <summary>
/// Lua's log for a bot: every line reaches the server log at its level,
/// cut to 400 characters. A script may log before the match goes live;
/// while the log is deferred its lines are held, and GoLive writes them
/// out in order.
/// </summary>
internal sealed class ServerLuaLog : GameCommons.Lua.ILuaLog
{
    private enum Level { Info, Warning, Error }

    private readonly IServerLog log;
    private readonly System.Collections.Concurrent.ConcurrentQueue<(Level, string)> waiting =
        new System.Collections.Concurrent.ConcurrentQueue<(Level, string)>();
    /// <summary>
    /// Volatile so that a GoLive on one thread is seen by a Write on another; a line written while
    /// GoLive drains still lands in the queue and is drained in the same loop.
    /// </summary>
    private volatile bool deferred;

    public ServerLuaLog(IServerLog log, bool deferred = false)
    {
        this.log = log ?? NullServerLog.Instance;
        this.deferred = deferred;
    }

    public void Info(string message) => Write(Level.Info, message);
    public void Warning(string message) => Write(Level.Warning, message);
    public void Error(string message) => Write(Level.Error, message);

    public void GoLive()
    {
        // Cleared before draining: lines written from now on go straight out, and the loop empties
        // whatever was queued before.
        deferred = false;
        while (waiting.TryDequeue(out var line)) Emit(line.Item1, line.Item2);
    }

    private void Write(Level level, string message)
    {
        if (deferred) waiting.Enqueue((level, message));
        else Emit(level, message);
    }

    private void Emit(Level level, string message)
    {
        // Every level is cleaned and cut to 400 characters the same way, held lines included.
        string text = LogText.Clean(message, 400);
        switch (level)
        {
            case Level.Info: log.Info(text); break;
            case Level.Warning: log.Warn(text); break;
            default: log.Error(text); break;
        }
    }
}
