/*
 * Supplies the server's runtime pieces: a monotonic clock, a do-nothing log, a match-runner
 * factory built from delegates, and the bundle of services handed to rooms. ServerServices holds
 * the clock, log, content, runners, game-type store, validation and base source. It also routes a
 * client's prediction fault to the log and then to an optional subscriber.
 */
using System;
using System.Diagnostics;
using System.Net;
using GameCommons.CustomContent;
using NoQuarter.Net;
using NoQuarter.Scripting;

namespace NoQuarter.Server;

/// <summary>Wall clock for room timers. Process lifetime, never decreases.</summary>
public sealed class StopwatchClock : IServerClock
{
    private readonly Stopwatch watch = Stopwatch.StartNew();
    /// <summary>
    /// Seconds since this clock was created, measured by a Stopwatch, so wall-clock adjustments
    /// don't move it; UnixTime alone reads the UTC wall clock.
    /// </summary>
    public double Now => watch.Elapsed.TotalSeconds;
    public uint UnixTime => (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}

public sealed class NullServerLog : IServerLog
{
    /// <summary>
    /// A shared instance; ServerServices falls back to it when no log is given.
    /// </summary>
    public static readonly NullServerLog Instance = new();
    public void Info(string message) { }
    public void Warn(string message) { }
    public void Error(string message) { }
}

public sealed class MatchRunnerFactory : IMatchRunnerFactory
{
    private readonly Func<Hash32, bool, IMatchRunner> create;
    private readonly Func<bool, bool>? canStart;

    public MatchRunnerFactory(Func<Hash32, IMatchRunner> create)
    {
        if (create == null)
            throw new ArgumentNullException(nameof(create));
        // This form drops the hasScripts flag and leaves canStart null, so CanStart always answers
        // true.
        this.create = (hash, _) => create(hash);
    }

    public MatchRunnerFactory(Func<Hash32, bool, IMatchRunner> create, Func<bool, bool>? canStart = null)
    {
        this.create = create ?? throw new ArgumentNullException(nameof(create));
        this.canStart = canStart;
    }

    public IMatchRunner Create(Hash32 packageHash, bool hasScripts) => create(packageHash, hasScripts);

    /// <summary>
    /// Without a canStart delegate, every start is allowed, scripted or not.
    /// </summary>
    public bool CanStart(bool hasScripts) => canStart?.Invoke(hasScripts) ?? true;
}

public sealed class ServerServices : IServerServices
{
    public IServerClock Clock { get; }
    public IServerLog Log { get; }
    public StandardContent? Content { get; }
    public IMatchRunnerFactory? Runners { get; }
    public IGameTypeStore? GameTypes { get; }
    public IValidationService? Validation { get; }
    public IContentSource? BaseSource { get; }

    /// <summary>Fires on the server's thread for every accepted
    /// <c>ClientFault</c>, <b>before</b> the fingered type is refused the next
    /// match.</summary>
    public Action<Hash32, PlayerKey, IPAddress, PredictionFaultKind>? ClientFaultReported;

    public ServerServices(
        IServerClock clock,
        IServerLog log,
        StandardContent? content = null,
        IMatchRunnerFactory? runners = null,
        IGameTypeStore? gameTypes = null,
        IValidationService? validation = null,
        IContentSource? baseSource = null)
    {
        // Only the clock is required; a null log becomes the silent log, and the other services
        // stay null when they are absent.
        Clock = clock ?? throw new ArgumentNullException(nameof(clock));
        Log = log ?? NullServerLog.Instance;
        Content = content;
        Runners = runners;
        GameTypes = gameTypes;
        Validation = validation;
        BaseSource = baseSource;
    }


    public void ReportClientFault(Hash32 packageHash, PlayerKey playerKey, IPAddress address,
        PredictionFaultKind kind)
    {
        Log.Info($"prediction fault {kind} on game type {(packageHash.IsZero ? "Standard" : packageHash.Short)} from key {playerKey.Short} ({address})");
        try
        {
            // Runs after the log line, so the fault is recorded even if the handler throws; the
            // exception is logged here and never reaches the caller.
            ClientFaultReported?.Invoke(packageHash, playerKey, address, kind);
        }
        catch (Exception e)
        {
            // A throwing subscriber reaches the sender as nothing.
            Log.Error($"client fault handler failed: {LogText.Clean(e.Message)}");
        }
    }
}
