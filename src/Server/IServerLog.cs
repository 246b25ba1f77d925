using System;

namespace NoQuarter.Server
{
    /// <summary>
    /// Where server-side diagnostics go. The console implementation writes
    /// timestamped lines; tests use the null one.
    /// </summary>
    public interface IServerLog
    {
        void Info(string text);
        void Warn(string text);
        void Error(string text);
    }

    /// <summary>
    /// No-op sink; Instance is shared, so callers needing a log but given none can use it instead
    /// of checking for null.
    /// </summary>
    public sealed class NullServerLog : IServerLog
    {
        public static readonly NullServerLog Instance = new NullServerLog();
        public void Info(string text) { }
        public void Warn(string text) { }
        public void Error(string text) { }
    }

    public sealed class ConsoleServerLog : IServerLog
    {
        public void Info(string text) { Write("info", ConsoleColor.Gray, text); }
        public void Warn(string text) { Write("warn", ConsoleColor.Yellow, text); }
        public void Error(string text) { Write("error", ConsoleColor.Red, text); }

        private static void Write(string level, ConsoleColor color, string text)
        {
            // A console that can't be written to or coloured must never take the server down, so
            // every failure here is swallowed and the line is lost.
            try
            {
                Console.ForegroundColor = color;
                Console.WriteLine("[" + DateTime.Now.ToString("HH:mm:ss") + "] [" + level + "] " + text);
                Console.ResetColor();
            }
            catch (Exception) { }
        }
    }
}
