using System;
using System.Diagnostics;
using System.Threading;

namespace NoQuarter.Server
{
    /// <summary>
    /// The tick rate and its pacing: sixty steps a second, with a bounded catch-up.
    /// </summary>
    public static class ServerLoop
    {
        public const int TickRate = 60;

        /// <summary>
        /// Runs a server until stop is requested, then drains it (a dedicated server: seconds for
        /// matches, then a notice) or stops it now when aborted. Returns once drained.
        /// Step, coarse sleep then a spin for the last moments.
        /// </summary>
        public static void Run(
            ServerHost host,
            IServerClock clock,
            int drainSeconds,
            CancellationToken stop,
            CancellationToken abort = default,
            IServerLog log = null)
        {
            log ??= NullServerLog.Instance;
            var schedule = new TickSchedule(clock.Now);
            var stepWatch = new Stopwatch();

            while (true)
            {
                // Abort is checked before stop, so an abort during a drain still stops at once.
                if (abort.IsCancellationRequested)
                {
                    host.StopNow();
                    break;
                }

                // BeginDrain is called only once per run; Draining stays true from then on.
                if (stop.IsCancellationRequested && !host.Draining)
                {
                    host.BeginDrain(drainSeconds);
                }

                // Drained is checked before stepping, so a server that reached Done in the last
                // step isn't stepped again.
                if (host.Drained)
                {
                    break;
                }

                stepWatch.Restart();
                host.Step();
                // Only the Step itself is timed, not the wait that follows.
                host.Stats.RecordTick(stepWatch.Elapsed.TotalMilliseconds);
                if (schedule.Advance(clock.Now))
                {
                    host.Stats.Behind++;
                    if (schedule.ShouldReportBehind(clock.Now))
                    {
                        log.Warn("server behind: the tick schedule was reset");
                    }
                }

                WaitUntil(clock, schedule.Next, abort);
            }
        }

        // Sleeps in 1 ms steps until 1.5 ms remain, then spins until the step is due.
        private static void WaitUntil(IServerClock clock, double due, CancellationToken abort)
        {
            // Thread.Sleep(1) may oversleep, so sleeping stops with 1.5 ms left and the rest is
            // spun for precision.
            while (due - clock.Now > 0.0015)
            {
                if (abort.IsCancellationRequested)
                {
                    // An abort leaves early without waiting out the step; the loop then sees it at
                    // the top.
                    return;
                }

                Thread.Sleep(1);
            }

            while (clock.Now < due)
            {
                Thread.SpinWait(50);
            }
        }
    }

    /// <summary>
    /// The fixed-step schedule a server follows: the next step moves on by the interval, and a
    /// thread that falls further behind than the bound gets a reset schedule. Without the reset
    /// a server starved for a pause would run steps back to back, firing its timeouts at once.
    /// </summary>
    public sealed class TickSchedule
    {
        public const double Interval = 1.0 / ServerLoop.TickRate;
        public const double MaxLagSeconds = 0.25;
        public const double BehindReportSeconds = 60.0;

        private double lastBehindReport = double.NegativeInfinity;

        public TickSchedule(double now)
        {
            Next = now;
        }

        public double Next { get; private set; }

        /// <summary>Moves to the next step; returns true after a reset (a lag spike).</summary>
        public bool Advance(double now)
        {
            // Next moves by a fixed interval rather than from now, so short delays are caught up
            // by later steps running sooner.
            Next += Interval;
            // Falling more than 0.25 s behind, about 15 steps at 60 Hz, drops the backlog and
            // restarts the schedule from now.
            if (now - Next > MaxLagSeconds)
            {
                Next = now;
                return true;
            }

            return false;
        }

        /// <summary>True at most once per minute: a status line, not a flood.</summary>
        public bool ShouldReportBehind(double now)
        {
            // The first report always passes, because the last-report time starts at negative
            // infinity.
            if (now - lastBehindReport < BehindReportSeconds)
            {
                return false;
            }

            lastBehindReport = now;
            return true;
        }
    }

    /// <summary>
    /// Runs a server's loop on its own thread, so a game can host one in-process. RequestStop drains;
    /// Abort stops now (the game is closing). Background, 16 MB stack.
    /// </summary>
    public sealed class ServerRunner : IDisposable
    {
        private const int MainStackSizeBytes = 16 * 1024 * 1024;

        private readonly Thread thread;
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private readonly CancellationTokenSource abort = new CancellationTokenSource();

        private ServerRunner(ServerHost host, IServerClock clock, int drainSeconds, IServerLog log, string name)
        {
            // The 16 MB stack is set for the server thread rather than taking the default.
            thread = new Thread(() => Run(host, clock, drainSeconds, log), MainStackSizeBytes)
            {
                IsBackground = true,
                Name = name,
            };
        }

        public static ServerRunner Start(
            ServerHost host,
            IServerClock clock,
            int drainSeconds = 0,
            IServerLog log = null,
            string threadName = "NQ server")
        {
            if (host == null)
            {
                throw new ArgumentNullException(nameof(host));
            }

            var runner = new ServerRunner(host, clock, drainSeconds, log, threadName);
            runner.thread.Start();
            return runner;
        }

        /// <summary>The exception that ended the thread, if it crashed rather than drained.</summary>
        public Exception Crash { get; private set; }

        public bool IsRunning => thread.IsAlive;

        public void RequestStop() => stop.Cancel();

        public void Abort() => abort.Cancel();

        public bool Join(TimeSpan timeout) => thread.Join(timeout);

        /// <summary>
        /// Tells the thread to stop now and releases what this object owns once it has. A thread
        /// still finishing past the bound keeps running, and this object until it does.
        /// </summary>
        public void Dispose()
        {
            Abort();
            // If the thread hasn't ended within 2 s, the token sources are left undisposed,
            // because the running loop still reads them.
            if (!Join(TimeSpan.FromSeconds(2)))
            {
                return;
            }

            stop.Dispose();
            abort.Dispose();
        }

        private void Run(ServerHost host, IServerClock clock, int drainSeconds, IServerLog log)
        {
            try
            {
                ServerLoop.Run(host, clock, drainSeconds, stop.Token, abort.Token, log);
            }
            catch (Exception ex)
            {
                // The crash is kept for the game to read.
                Crash = ex;
                log?.Error("server thread crashed: " + LogText.Clean(ex.ToString(), 2000));
            }
        }
    }
}
