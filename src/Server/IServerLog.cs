/*
 * A console IServerLog that colours each line by its level.
 */
using System;

namespace NoQuarter.Server
{
    /// <summary>
    /// Writes the server's diagnostics to the console as timestamped, coloured lines.
    /// </summary>
    public sealed class ConsoleServerLog : IServerLog
    {
        public void Info(string text) { Write("info", ConsoleColor.Gray, text); }
        public void Warn(string text) { Write("warn", ConsoleColor.Yellow, text); }
        public void Error(string text) { Write("error", ConsoleColor.Red, text); }

        /// <summary>
        /// Timestamps use local time in HH:mm:ss form, and any console exception is swallowed, so a
        /// log call never throws.
        /// </summary>
        private static void Write(string level, ConsoleColor color, string text)
        {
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
