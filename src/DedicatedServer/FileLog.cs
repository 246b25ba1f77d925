using System;
using System.Globalization;
using System.IO;
using System.Linq;

using NoQuarter.Server;

namespace NoQuarter.DedicatedServer
{
    /// <summary>
    /// The server's own log as plain lines in files, one per UTC day, written
    /// with the invariant format. It implements the server's log interface,
    /// so another storage is a different implementation, not a change at the
    /// call sites.
    ///
    /// Writing to disk must never stop the server. Everything funnels through
    /// one short lock, and if the directory cannot be created the log keeps
    /// going to the console instead.
    ///
    /// Old files are deleted when today's file is opened, oldest first, so
    /// the folder stays under a hard total: a server left running for months
    /// cannot fill the disk.
    /// </summary>
    internal sealed class FileLog : IServerLog, IDisposable
    {
        private const long MaxTotalBytes = 50L * 1024 * 1024;
        /// <summary>
        /// Half the folder total: one day may use 25 MiB and older days together another 25 MiB.
        /// </summary>
        private const long MaxFileBytes = MaxTotalBytes / 2;
        /// <summary>A log line may cost disk writes but never more of them than
        /// this per second: a hostile client able to fail at 60 Hz (a decode
        /// error, an unloadable room) would otherwise buy that many writes.</summary>
        private const int MaxLinesPerSecond = 200;
        private const int MaxLineChars = 2000;

        private readonly object gate = new();
        private StreamWriter writer;
        private string day;
        private long fileBytes;
        private long windowSecond;
        private int linesInWindow;
        private int suppressed;

        private FileLog(string folder)
        {
            Folder = folder;
        }

        public string Folder { get; }

        /// <summary>
        /// Opens the log folder, creating it. A folder that cannot be created
        /// does not stop the server: the problem comes back to the caller so
        /// startup can report it, and the result is a log that writes to the
        /// console.
        /// </summary>
        public static FileLog Open(string folder, out string problem)
        {
            problem = null;
            try
            {
                Directory.CreateDirectory(folder);
                var log = new FileLog(Path.GetFullPath(folder));
                log.Info("log opened");
                return log;
            }
            catch (Exception failure)
            {
                problem = failure.Message;
                return new FileLog(null);
            }
        }

        public void Info(string message) { Write("INFO", message); }
        public void Warn(string message) { Write("WARN", message); }
        public void Error(string message) { Write("ERROR", message); }

        public void Dispose()
        {
            lock (gate)
            {
                writer?.Dispose();
                writer = null;
            }
        }

        private void Write(string level, string message)
        {
            lock (gate)
            {
                var now = DateTime.UtcNow;
                if (!Admit(now))
                    return;
                // The timestamp is written with the current culture's formatting of the custom
                // pattern; the digits are fixed-form.
                var line = $"{now:yyyy-MM-dd HH:mm:ss.fff}Z {level} {LogText.Clean(message, MaxLineChars)}";
                if (Folder == null)
                {
                    Console.WriteLine(line);
                    return;
                }

                try
                {
                    WriteLine(now, line);
                }
                catch (Exception failure)
                {
                    // The file disappeared or the disk filled up. The line still
                    // reaches the operator, minus the file copy it lost.
                    Console.WriteLine(line + "   [log file error: " + failure.Message + "]");
                }
            }
        }

        /// <summary>
        /// Keeps the first lines of each second and counts the rest, writing
        /// how many were dropped when the next second starts, so a flood of
        /// errors costs a bounded amount of disk.
        /// </summary>
        private bool Admit(DateTime now)
        {
            // Windows are whole UTC seconds, so a burst across a boundary can write up to twice
            // the cap in under a second.
            var second = now.Ticks / TimeSpan.TicksPerSecond;
            if (second != windowSecond)
            {
                windowSecond = second;
                linesInWindow = 0;
                if (suppressed > 0)
                {
                    var lost = suppressed;
                    suppressed = 0;
                    // The drop notice counts as the first line of the new second, leaving 199 for
                    // others.
                    linesInWindow++;
                    WriteRaw(now, $"{now:yyyy-MM-dd HH:mm:ss.fff}Z WARN {lost} log lines dropped (over {MaxLinesPerSecond} per second)");
                }
            }

            if (++linesInWindow <= MaxLinesPerSecond)
                return true;
            suppressed++;
            return false;
        }

        private void WriteRaw(DateTime now, string line)
        {
            if (Folder == null)
            {
                Console.WriteLine(line);
                return;
            }

            // Failures are swallowed here because the notice is written from inside Admit, before
            // the real line's own error handling.
            try
            {
                WriteLine(now, line);
            }
            catch (Exception)
            {
            }
        }

        private void WriteLine(DateTime now, string line)
        {
            var today = now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            // Also reopens after Dispose or after a failed open left writer null.
            if (today != day || writer == null)
                OpenDay(today);

            // Bytes are counted as chars plus one, so non-ASCII text makes the real file larger
            // than the count.
            if (fileBytes > MaxFileBytes)
                return;

            writer.WriteLine(line);
            fileBytes += line.Length + 1;

            // The notice is written only once, since later calls return early at the check above.
            if (fileBytes > MaxFileBytes)
                writer.WriteLine("(this file reached its size limit; lines are dropped until tomorrow)");
        }

        private void OpenDay(string today)
        {
            writer?.Dispose();
            day = today;
            var path = Path.Combine(Folder, "server-" + today + ".log");
            writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read))
            {
                AutoFlush = true
            };
            // Starts from the existing length so a restart on the same day continues the cap
            // rather than resetting it.
            fileBytes = new FileInfo(path).Length;
            DeleteOldFiles(path);
        }

        /// <summary>
        /// Keeps the folder under the total: oldest day files are taken first,
        /// but never the current one, so a day cannot erase itself by growing.
        /// </summary>
        private void DeleteOldFiles(string current)
        {
            var today = Path.GetFullPath(current);
            var folders = new System.IO.DirectoryInfo(Folder);
            var olderFirst = folders.GetFiles("server-*.log")
                .Where(file => !string.Equals(file.FullName, today, StringComparison.OrdinalIgnoreCase))
                .OrderBy(file => file.Name, StringComparer.Ordinal)
                .ToList();
            var total = olderFirst.Sum(file => file.Length);
            foreach (var file in olderFirst)
            {
                // Older files are trimmed to MaxFileBytes, which with today's file keeps the
                // folder within MaxTotalBytes.
                if (total <= MaxFileBytes)
                    break;
                total -= file.Length;
                try
                {
                    file.Delete();
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
