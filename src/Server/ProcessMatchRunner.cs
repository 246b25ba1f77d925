/*
 * Runs a match in a child process that speaks the same framed pipe as the worker. Start launches
 * the process and two background threads: the reader turns its output into an incoming queue, and
 * the writer drains a bounded outgoing queue into its input. No frame is handled on those threads.
 * Instead, Status, Tick and TryTakeOutput call Drain, which applies queued frames and then checks
 * for pipe errors, a missed ready deadline or process exit. The first fault sticks and kills the
 * process, and the exited callback runs once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using GameCommons.CustomContent;

namespace NoQuarter.Server;

/// <summary>Owns one match worker process. A reader thread and a writer thread keep its pipes moving, and every call turns what
/// the worker said, or its silence or death, into the runner's status.</summary>
public sealed class ProcessMatchRunner : IMatchRunner, IDisposable
{
    /// <summary>
    /// Lag is ticks sent minus Frames frames received; above 30 the status reads Slow, and above
    /// 180 the runner faults.
    /// </summary>
    public const int BehindSlowTicks = 30;
    public const int BehindFaultTicks = 180;
    public const double ReadySeconds = 10d;
    public const double StopSeconds = 2d;
    /// <summary>
    /// Handed to the child as DOTNET_GCHeapHardLimit, which the .NET runtime reads as a hexadecimal
    /// byte count that caps its GC heap; workstation GC is forced alongside it.
    /// </summary>
    public const string HeapHardLimit = "0x10000000";

    /// <summary>
    /// Sent in the setup, and the worker refuses any setup whose version differs from its own.
    /// </summary>
    private const int WireVersion = 22;
    private const int ErrorLinesPerSecond = 20;

    private readonly ProcessStartInfo startInfo;
    private readonly IServerLog log;
    private readonly MatchRunnerOptions options;
    private readonly Hash32 baseHash;
    private readonly Action exited;
    private Process process;
    private double readyDeadline;
    private long ticksSent;
    private long framesReceived;
    /// <summary>
    /// Set by the reader or writer thread and read by Drain; only the first error is kept.
    /// </summary>
    private volatile string pipeError;
    private bool disposed;
    /// <summary>
    /// Swapped with Interlocked so the exited callback runs once, whichever thread ends first.
    /// </summary>
    private int exitReported;
    private int errorLines;
    private readonly ConcurrentQueue<(MatchPipe.Kind Kind, byte[] Payload)> incoming = new();
    /// <summary>
    /// The queue is bounded so that a worker which stops reading makes TryAdd fail rather than
    /// letting frames pile up.
    /// </summary>
    private readonly BlockingCollection<(MatchPipe.Kind Kind, byte[] Payload)> outgoing = new(188);
    private readonly Queue<TickOutput> outputs = new();
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private RunnerStatus status = RunnerStatus.Loading;
    private readonly Stopwatch errorClock = Stopwatch.StartNew();
    private long errorSecond = -1;

    public ProcessMatchRunner(ProcessStartInfo startInfo, MatchRunnerOptions options, Hash32 baseHash, Action exited = null)
    {
        this.startInfo = startInfo ?? throw new ArgumentNullException(nameof(startInfo));
        this.options = options ?? new MatchRunnerOptions();
        log = this.options.Log ?? NullServerLog.Instance;
        this.baseHash = baseHash;
        this.exited = exited;
    }

    public RunnerStatus Status
    {
        // Reading the status drains first, so it reflects every frame received so far.
        get { Drain(); return status; }
    }

    public MatchInfo Info { get; private set; }

    public int ProcessId => process?.Id ?? 0;

    /// <summary>Starts the worker, its reader and writer threads, and queues the match's setup.</summary>
    public void Start(MatchSetup setup)
    {
        // A runner plays only one match, because its process, threads and queues are never reset.
        if (process != null)
            throw new InvalidOperationException("a runner plays one match; make a new one for the next");

        startInfo.UseShellExecute = false;
        startInfo.RedirectStandardInput = true;
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        startInfo.CreateNoWindow = true;
        startInfo.Environment["DOTNET_GCHeapHardLimit"] = HeapHardLimit;
        startInfo.Environment["DOTNET_gcServer"] = "0";

        process = Process.Start(startInfo) ?? throw new InvalidOperationException("the match worker did not start");
        // The ready deadline starts at launch, so process start-up and loading share the 10
        // seconds.
        readyDeadline = Now + ReadySeconds;
        Stream stdout = process.StandardOutput.BaseStream;
        Stream stdin = process.StandardInput.BaseStream;
        // Background threads do not keep the server process alive if a pipe hangs.
        new Thread(() => ReadLoop(stdout)) { IsBackground = true, Name = "NQ worker reader" }.Start();
        new Thread(() => WriteLoop(stdin)) { IsBackground = true, Name = "NQ worker writer" }.Start();
        process.ErrorDataReceived += (_, e) => ErrorLine(e.Data);
        process.BeginErrorReadLine();

        // The setup is the first item in the outgoing queue, so the writer sends it before any
        // other frame, as the worker requires.
        Enqueue(MatchPipe.Kind.Setup, MatchPipe.EncodeSetup(new MatchPipe.SetupMessage
        {
            WireVersion = WireVersion,
            BaseHash = baseHash,
            LagComp = options.LagComp,
            AllowPrediction = options.AllowPrediction,
            Setup = setup
        }));
    }

    /// <summary>Queues a tick for the worker, and faults the runner when the worker has fallen too far behind.</summary>
    public void Tick(in TickInput input)
    {
        Drain();
        // Ticks are dropped, not queued, before Ready and after a fault.
        if (status.IsFaulted || Info == null)
            return;
        if (!Enqueue(MatchPipe.Kind.Tick, MatchPipe.EncodeTick(in input)))
            return;
        ticksSent++;
        long behind = ticksSent - framesReceived;
        // For example, 200 ticks sent and 15 frames back is 185 behind, which faults. At 40 behind
        // the runner only reads Slow, and Running returns once the gap is 30 or less.
        if (behind > BehindFaultTicks)
        {
            Fail(RunnerFault.Unresponsive, $"the match worker fell {behind} ticks behind");
            return;
        }
        if (status.State != RunnerState.Faulted)
            status = behind > BehindSlowTicks ? RunnerStatus.Slow : RunnerStatus.Running;
    }

    public void RemovePlayer(ushort playerId)
    {
        // There is no Drain here, so this checks the status as of the last call that drained.
        if (!status.IsFaulted)
            Enqueue(MatchPipe.Kind.Remove, MatchPipe.EncodeRemove(playerId));
    }

    public void AddSpectator(ushort playerId, string name)
    {
        if (!status.IsFaulted)
            Enqueue(MatchPipe.Kind.AddSpectator, MatchPipe.EncodeAddSpectator(playerId, name));
    }

    /// <summary>Takes the next output tick in tick order, if one is in hand.</summary>
    public bool TryTakeOutput(out TickOutput output)
    {
        Drain();
        // Outputs come out in the order the worker's Frames frames arrived.
        if (outputs.Count > 0)
        {
            output = outputs.Dequeue();
            return true;
        }
        output = default;
        return false;
    }

    /// <summary>Asks the worker to stop, and kills it if it has not exited within <see cref="StopSeconds"/>.</summary>
    public void Dispose()
    {
        if (disposed)
            return;
        disposed = true;
        Process worker = process;
        if (worker == null)
            return;
        try
        {
            // Stop is queued and adding is then closed, so the writer ends after it. If the queue
            // is full, Stop is left out, but closing still lets the writer finish the queue and
            // close the worker's input; an already closed queue throws, and that is ignored.
            outgoing.TryAdd((MatchPipe.Kind.Stop, Array.Empty<byte>()));
            outgoing.CompleteAdding();
        }
        catch (InvalidOperationException)
        {
        }
        // The wait runs on its own thread so Dispose returns at once. After 2 seconds the worker
        // is killed, then the exit is reported and the Process is released.
        new Thread(() =>
        {
            try
            {
                if (!worker.WaitForExit((int)(StopSeconds * 1000)))
                    worker.Kill();
            }
            catch (Exception)
            {
            }
            finally
            {
                ReportExit();
                worker.Dispose();
            }
        }) { IsBackground = true, Name = "NQ worker stop" }.Start();
    }

    private double Now => clock.Elapsed.TotalSeconds;

    /// <summary>Handles everything the reader has queued, then checks the pipes, the ready deadline and the process.</summary>
    private void Drain()
    {
        if (process == null)
            return;
        while (incoming.TryDequeue(out (MatchPipe.Kind Kind, byte[] Payload) message))
        {
            // Frames after a fault are still dequeued so the queue empties, but they are ignored.
            if (status.IsFaulted)
                continue;
            try
            {
                switch (message.Kind)
                {
                    case MatchPipe.Kind.Ready:
                        if (Info != null)
                            throw new InvalidDataException("a second Ready");
                        Info = MatchPipe.DecodeReady(message.Payload);
                        status = RunnerStatus.Ready;
                        break;
                    case MatchPipe.Kind.Frames:
                        if (Info == null)
                            throw new InvalidDataException("Frames before Ready");
                        outputs.Enqueue(MatchPipe.DecodeFrames(message.Payload));
                        framesReceived++;
                        break;
                    case MatchPipe.Kind.Fault:
                        RunnerStatus fault = MatchPipe.DecodeFault(message.Payload);
                        // A worker's EngineError is reported as Lua, and every other fault kind
                        // passes through unchanged.
                        Fail(fault.Fault == RunnerFault.EngineError ? RunnerFault.Lua : fault.Fault, fault.Text);
                        break;
                    case MatchPipe.Kind.Log:
                        (int level, string text) = MatchPipe.DecodeLog(message.Payload);
                        string line = "[worker] " + LogText.Clean(text, 400);
                        // Level 2 or higher logs as an error, level 1 as a warning, and anything
                        // else as info.
                        if (level >= 2)
                            log.Error(line);
                        else if (level == 1)
                            log.Warn(line);
                        else
                            log.Info(line);
                        break;
                    default:
                        throw new InvalidDataException($"a {message.Kind} frame from the worker");
                }
            }
            catch (Exception bad) when (bad is InvalidDataException || bad is ArgumentException)
            {
                // Decode errors and out-of-order frames both end the match as WorkerExited.
                Fail(RunnerFault.WorkerExited, "the match worker sent a bad frame: " + bad.Message);
            }
        }

        if (status.IsFaulted)
            return;
        // A pipe error is checked before process exit, so its message is the one kept when both
        // apply.
        if (pipeError != null)
        {
            Fail(RunnerFault.WorkerExited, pipeError);
            return;
        }
        // The deadline applies only until Ready has set Info.
        if (Info == null && Now > readyDeadline)
        {
            Fail(RunnerFault.Unresponsive, $"the match worker was not ready within {ReadySeconds:0} s");
            return;
        }
        if (HasExited())
            Fail(RunnerFault.WorkerExited, "the match worker stopped" + ExitCodeText());
    }

    private bool HasExited()
    {
        try
        {
            return process.HasExited;
        }
        catch (Exception)
        {
            // A process whose state cannot be read is treated as exited.
            return true;
        }
    }

    private string ExitCodeText()
    {
        try
        {
            return $" (exit code {process.ExitCode})";
        }
        catch (Exception)
        {
            return "";
        }
    }

    private void Fail(RunnerFault fault, string text)
    {
        // The first fault wins, and later ones neither replace its text nor log again.
        if (status.IsFaulted)
            return;
        status = RunnerStatus.Faulted(fault, text);
        log.Warn($"match worker {ProcessId}: {status}");
        try
        {
            // Any fault kills the worker; a kill that fails, for example because the process
            // already exited, is ignored.
            if (!process.HasExited)
                process.Kill();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Queues a frame for the writer. A full queue means the worker stopped reading, which faults the runner.</summary>
    private bool Enqueue(MatchPipe.Kind kind, byte[] payload)
    {
        try
        {
            // TryAdd without a timeout fails at once when the queue is full, and that is taken to
            // mean the worker stopped reading.
            if (outgoing.TryAdd((kind, payload)))
                return true;
        }
        catch (InvalidOperationException)
        {
            // Adding was closed by Dispose, so the frame is dropped quietly without a fault.
            return false;
        }
        Fail(RunnerFault.Timeout, "the match worker stopped reading its input");
        return false;
    }

    private void ReadLoop(Stream stdout)
    {
        try
        {
            while (MatchPipe.ReadFrame(stdout, out MatchPipe.Kind kind, out byte[] payload))
                incoming.Enqueue((kind, payload));
            // An end of stream without Dispose means the worker closed its output or exited.
            if (!disposed && pipeError == null)
                pipeError = "the match worker closed its output";
        }
        catch (Exception broken)
        {
            if (!disposed && pipeError == null)
                pipeError = "the match worker's output broke: " + broken.Message;
        }
        finally
        {
            // Once the loop ends, one of these is true whichever way it ended, so the reader's end
            // reports the exit even when Dispose is never called.
            if (disposed || pipeError != null)
                ReportExit();
        }
    }

    private void WriteLoop(Stream stdin)
    {
        try
        {
            // Blocks until a frame is queued, and ends after writing Stop or when adding is closed
            // and the queue is empty.
            foreach ((MatchPipe.Kind kind, byte[] payload) in outgoing.GetConsumingEnumerable())
            {
                MatchPipe.WriteFrame(stdin, kind, payload);
                if (kind == MatchPipe.Kind.Stop)
                    break;
            }
            // Closing the worker's input ends its read loop, which the worker treats as a normal
            // end.
            stdin.Close();
        }
        catch (Exception broken)
        {
            if (!disposed && pipeError == null)
                pipeError = "the match worker's input broke: " + broken.Message;
        }
    }

    /// <summary>Logs a line of the worker's standard error, at most <see cref="ErrorLinesPerSecond"/> a second.</summary>
    private void ErrorLine(string line)
    {
        if (string.IsNullOrEmpty(line))
            return;
        // This runs on whichever thread raises ErrorDataReceived, so the per-second count is kept
        // under a lock, using the same windowing as the worker's log.
        long now = (long)errorClock.Elapsed.TotalSeconds;
        lock (errorClock)
        {
            if (now != errorSecond)
            {
                errorSecond = now;
                errorLines = 0;
            }
            if (++errorLines > ErrorLinesPerSecond)
                return;
        }
        log.Warn("[worker stderr] " + LogText.Clean(line, 400));
    }

    private void ReportExit()
    {
        if (Interlocked.Exchange(ref exitReported, 1) == 0)
            exited?.Invoke();
    }
}
