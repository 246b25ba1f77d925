/*
 * Runs one match inside a worker process over a framed pipe. The first frame must be a Setup, and
 * its wire version and base content are checked before an in-process MatchRunner starts. A Ready
 * frame then goes back, and the loop plays Tick, Remove, AddSpectator and Stop frames until Stop
 * or end of input. Every outgoing frame goes through Send under one lock, including log lines from
 * the nested PipeLog. The exit code tells the caller how the match ended: 0 for a normal or
 * broken-pipe end, 1 after a fault, and 2 when the setup is refused.
 */
using System;
using System.Diagnostics;
using System.IO;
using NoQuarter.Scripting;

namespace NoQuarter.Server;

/// <summary>The body of a match worker process. It reads a setup and then ticks from its input, plays them on an in-process
/// runner, and writes the frames, log lines and faults back to its output.</summary>
public static class MatchWorker
{
    /// <summary>
    /// Must equal the version the server puts in its setup frame; any other value is refused with
    /// an Incompatible fault.
    /// </summary>
    private const byte WireVersion = 22;

    /// <summary>
    /// Keeps whole frames together, so a log line written during a tick cannot interleave its bytes
    /// with a Frames or Fault frame.
    /// </summary>
    private static readonly object WriteGate = new();

    /// <summary>Plays one match. Returns 0 on a normal end, 1 on a fault and 2 on a setup this worker cannot play.</summary>
    public static int Run(Stream input, Stream output, IContentSource baseSource)
    {
        PipeLog log = new(output);
        try
        {
            // A missing or wrong first frame ends the worker with code 2 and sends no Fault frame.
            if (!MatchPipe.ReadFrame(input, out MatchPipe.Kind kind, out byte[] payload) || kind != MatchPipe.Kind.Setup)
                return 2;
            MatchPipe.SetupMessage setup = MatchPipe.DecodeSetup(payload);
            if (setup.WireVersion != WireVersion)
            {
                Send(output, MatchPipe.Kind.Fault, MatchPipe.EncodeFault(RunnerFault.Incompatible, $"the worker speaks wire version {WireVersion}, not {setup.WireVersion}"));
                return 2;
            }
            // The base content is hashed only when the setup carries a non-zero hash, and a
            // mismatch refuses the match with exit code 2.
            if (!setup.BaseHash.IsZero && ContentHash.OfBase(baseSource) != setup.BaseHash)
            {
                Send(output, MatchPipe.Kind.Fault, MatchPipe.EncodeFault(RunnerFault.EngineError, "the worker's base content is not the server's"));
                return 2;
            }

            MatchRunner runner = new(baseSource, new MatchRunnerOptions { LagComp = setup.LagComp, AllowPrediction = setup.AllowPrediction, LoadOnThread = false, Log = log });
            runner.Start(setup.Setup);
            // LoadOnThread is off and the status is read straight after Start, so a failed load is
            // reported here before Ready is ever sent.
            if (runner.Status.IsFaulted)
                return Fault(output, runner.Status);
            Send(output, MatchPipe.Kind.Ready, MatchPipe.EncodeReady(runner.Info));

            while (MatchPipe.ReadFrame(input, out kind, out payload))
            {
                switch (kind)
                {
                    case MatchPipe.Kind.Tick:
                        TickInput tick = MatchPipe.DecodeTick(payload);
                        runner.Tick(in tick);
                        // Each output the tick produced is forwarded as its own Frames frame
                        // before the fault check, so frames made before a fault still reach the
                        // server.
                        while (runner.TryTakeOutput(out TickOutput frames))
                            Send(output, MatchPipe.Kind.Frames, MatchPipe.EncodeFrames(in frames));
                        if (runner.Status.IsFaulted)
                            return Fault(output, runner.Status);
                        break;
                    case MatchPipe.Kind.Remove:
                        runner.RemovePlayer(MatchPipe.DecodeRemove(payload));
                        break;
                    case MatchPipe.Kind.AddSpectator:
                        (ushort playerId, string name) = MatchPipe.DecodeAddSpectator(payload);
                        runner.AddSpectator(playerId, name);
                        break;
                    case MatchPipe.Kind.Stop:
                        runner.Dispose();
                        return 0;
                    default:
                        // An unknown frame kind falls through to the general catch below, which
                        // reports it as an EngineError fault and exits with 1.
                        throw new InvalidDataException($"unexpected {kind} frame");
                }
            }

            runner.Dispose();
            return 0;
        }
        catch (IOException)
        {
            // An IOException means a pipe broke, and it is treated as a normal end without writing
            // anything more.
            return 0;
        }
        catch (Exception failure)
        {
            try
            {
                // The output may itself be what failed, so a failed Fault write is swallowed and
                // the exit code alone reports the fault.
                Send(output, MatchPipe.Kind.Fault, MatchPipe.EncodeFault(RunnerFault.EngineError, failure.GetType().Name + ": " + failure.Message));
            }
            catch (Exception)
            {
            }
            return 1;
        }
    }

    private static int Fault(Stream output, RunnerStatus status)
    {
        // A faulted status with no fault kind is reported as EngineError, so the Fault frame
        // always names a kind.
        Send(output, MatchPipe.Kind.Fault, MatchPipe.EncodeFault(status.Fault == RunnerFault.None ? RunnerFault.EngineError : status.Fault, status.Text));
        return 1;
    }

    private static void Send(Stream output, MatchPipe.Kind kind, byte[] payload)
    {
        lock (WriteGate)
            MatchPipe.WriteFrame(output, kind, payload);
    }

    /// <summary>Asks the operating system to kill this process first when memory runs out, where the system supports it.</summary>
    public static void VolunteerForOom()
    {
        try
        {
            // On Linux this procfs file adjusts how strongly the kernel's out-of-memory killer
            // prefers this process; where the file is absent or not writable, nothing happens.
            if (File.Exists("/proc/self/oom_score_adj"))
                File.WriteAllText("/proc/self/oom_score_adj", "1000");
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Sends the runner's log lines to the server as Log frames, at most 20 a second.</summary>
    private sealed class PipeLog : IServerLog
    {
        private const int LinesPerSecond = 20;

        private readonly Stream output;
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private int lines;
        private long second = -1;

        public PipeLog(Stream output)
        {
            this.output = output;
        }

        public void Info(string message) => Write(0, message);
        public void Warn(string message) => Write(1, message);
        public void Error(string message) => Write(2, message);

        private void Write(int level, string message)
        {
            // Lines are counted per whole second of the stopwatch. With 25 lines in second 3, the
            // first 20 are sent and 5 are dropped, and the count restarts when second 4 begins;
            // the -1 start makes the first line always open a window.
            long now = (long)clock.Elapsed.TotalSeconds;
            if (now != second)
            {
                second = now;
                lines = 0;
            }
            if (++lines > LinesPerSecond)
                return;
            try
            {
                // A failed write is swallowed, so a log line never throws back into the runner
                // that logged it.
                Send(output, MatchPipe.Kind.Log, MatchPipe.EncodeLog(level, message));
            }
            catch (Exception)
            {
            }
        }
    }
}
