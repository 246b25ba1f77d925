using System;
using System.Diagnostics;
using System.Threading;
using GameCommons.CustomContent;

namespace NoQuarter.Server;

/// <summary>Builds the runner for each match: the in-process one for a match without scripts, otherwise a runner that owns its
/// own worker process, with at most <see cref="MaxWorkers"/> workers alive at once.</summary>
public sealed class WorkerRunnerFactory : IMatchRunnerFactory
{
    private readonly Func<IMatchRunner> inProcess;
    private readonly Func<ProcessStartInfo> workerCommand;
    private readonly MatchRunnerOptions options;
    private readonly Hash32 baseHash;
    private int liveWorkers;

    /// <param name="inProcess">Builds the runner of a match that has no scripts to run.</param>
    /// <param name="workerCommand">The command line of one worker.</param>
    /// <param name="maxWorkers">How many workers may run at once; at least one.</param>
    public WorkerRunnerFactory(Func<IMatchRunner> inProcess, Func<ProcessStartInfo> workerCommand, MatchRunnerOptions options, Hash32 baseHash, int maxWorkers)
    {
        this.inProcess = inProcess;
        this.workerCommand = workerCommand;
        this.options = options;
        this.baseHash = baseHash;
        // A value below one would let no scripted match start, so it is raised to one.
        MaxWorkers = Math.Max(1, maxWorkers);
    }

    /// <summary>How many workers may be running at once.</summary>
    public int MaxWorkers { get; }

    public int LiveWorkers => Volatile.Read(ref liveWorkers);

    /// <summary>One worker per processor but one, between one and four.</summary>
    public static int DefaultMaxWorkers => Math.Max(1, Math.Min(4, Environment.ProcessorCount - 1));

    /// <summary>
    /// Matches without scripts run in-process and are never limited by the worker count.
    /// </summary>
    public bool CanStart(bool hasScripts) => !hasScripts || LiveWorkers < MaxWorkers;

    public IMatchRunner Create(Hash32 packageHash, bool hasScripts)
    {
        if (!hasScripts)
            return inProcess();

        // Check and increment are separate steps, so two threads calling at once can both pass;
        // callers should serialise Create.
        if (!CanStart(true))
            throw new InvalidOperationException("no match worker is free");

        Interlocked.Increment(ref liveWorkers);
        // The slot is freed by the runner's exit callback, which fires once when the worker's pipe
        // ends or after it is stopped.
        return new ProcessMatchRunner(workerCommand(), options, baseHash, () => Interlocked.Decrement(ref liveWorkers));
    }
}
