namespace NoQuarter.Server;

/// <summary>
/// Bounds concurrent match runner loads on the server.
/// </summary>
public sealed class MatchLoads {
    /// <summary>
    /// Half the cores, but at least 2. For example, 12 cores gives 6 and 2 cores gives 2.
    /// </summary>
    public static int DefaultCap =>
        Math.Max(2, Environment.ProcessorCount / 2);

    /// <summary>
    /// A waiter that has not asked again within this time loses its place in line.
    /// </summary>
    public const double StaleWaitSeconds = 1.0;

    public int Cap { get; set; } = DefaultCap;
    public double GiveUpSeconds { get; set; } = 60;

    private readonly ServerStats stats;
    private readonly IServerLog log;

    private readonly List<Load> loads = new();
    private readonly List<Waiter> line = new();

    public MatchLoads(ServerStats stats, IServerLog log) {
        this.stats = stats ?? throw new ArgumentNullException(nameof(stats));
        this.log = log ?? NullServerLog.Instance;
    }

    public int Running => loads.Count;
    public int Waiting => line.Count;

    /// <summary>
    /// Does <paramref name="match"/> take one of the load slots. A match
    /// keeps its place between attempts, so nothing that queued behind it
    /// gets one while it waits.
    /// </summary>
    public bool TryStart(object match, double now) {
        Refresh(now);
        var place = PlaceInLine(match, now);
        // Only the first (free slots) places may start. With Cap 4 and 3 loads running, only place
        // 0 starts. If Cap drops below Running, nothing starts.
        var starts = place < Cap - loads.Count;
        if (starts) line.RemoveAt(place);
        Publish();
        return starts;
    }

    /// <summary>
    /// <paramref name="runner"/> is handling the match from now on. It stays
    /// counted until it really is ready, so a load that finishes after the
    /// match was deleted frees its slot afterwards.
    /// </summary>
    public void Started(IMatchRunner runner, string label, double now) {
        stats.MatchLoadsStarted++;
        // A runner that is no longer loading takes no slot.
        if (StateOf(runner) == RunnerState.Loading) {
            loads.Add(new Load { Runner = runner, Label = label, StartedAt = now });
        }
        Publish();
    }

    /// <summary>The match no longer wants a slot.</summary>
    public void Release(object match) {
        line.RemoveAll(w => ReferenceEquals(w.Match, match));
        Publish();
    }

    /// <summary>
    /// <paramref name="runner"/> is being thrown away. A load that has not
    /// finished yet is disposed once it does.
    /// </summary>
    public void Retire(IMatchRunner runner, string label, double now) {
        var load = loads.Find(l => ReferenceEquals(l.Runner, runner));
        if (StateOf(runner) == RunnerState.Loading) {
            // An untracked runner still loading is tracked here so it can be disposed when its
            // load ends.
            if (load is null) loads.Add(load = new Load {
                Runner = runner, Label = label, StartedAt = now });
            load.Abandoned = true;
            stats.MatchLoadsAbandoned++;
            Publish();
            return;
        }

        // A finished runner is dropped from the count and disposed at once.
        if (load is not null) loads.Remove(load);
        Dispose(runner, label);
        Publish();
    }

    /// <summary>Finish every load that is no longer running.</summary>
    public void Refresh(double now) {
        // Walks backwards so RemoveAt does not skip entries.
        for (var i = loads.Count - 1; i >= 0; i--) {
            var load = loads[i];
            var running = StateOf(load.Runner) == RunnerState.Loading;
            // A load older than GiveUpSeconds stops counting against the cap. If it was abandoned,
            // it is disposed even though it still runs.
            var timedOut = running && now - load.StartedAt > GiveUpSeconds;
            if (!running || timedOut) {
                loads.RemoveAt(i);
                if (timedOut) log.Warn(load.Label + ": its load still runs " +
                    GiveUpSeconds.ToString("0") + " s after it started; it no longer " +
                    "counts against the load cap");
                if (load.Abandoned) Dispose(load.Runner, load.Label);
            }
        }
        // Drops matches that stopped asking, so they do not hold places ahead of others.
        line.RemoveAll(w => now - w.AskedAt > StaleWaitSeconds);
        Publish();
    }

    public void Dispose(IMatchRunner runner, string label) {
        // Dispose failures are logged and never rethrown, so the caller's cleanup continues.
        try { runner.Dispose(); }
        catch (Exception ex) {
            log.Error(label + ": the runner failed to dispose: " +
                LogText.Clean(ex.Message, 400));
        }
    }

    /// <summary>A match keeps the place it was given the first time it asked.</summary>
    private int PlaceInLine(object match, double now) {
        for (var i = 0; i < line.Count; i++) {
            if (ReferenceEquals(line[i].Match, match)) {
                // Asking again refreshes the timestamp, which keeps the place from going stale.
                line[i].AskedAt = now;
                return i;
            }
        }
        line.Add(new Waiter { Match = match, AskedAt = now });
        return line.Count - 1;
    }

    /// <summary>
    /// A runner that cannot even be asked its state is treated as finished
    /// rather than blocking the new load.
    /// </summary>
    private static RunnerState StateOf(IMatchRunner runner) {
        // Any exception from Status counts as Faulted.
        try { return runner.Status.State; }
        catch (Exception) { return RunnerState.Faulted; }
    }

    private void Publish() {
        stats.MatchLoadsRunning = loads.Count;
        stats.MatchLoadsWaiting = line.Count;
        // The peak only ever rises.
        stats.PeakMatchLoads = Math.Max(stats.PeakMatchLoads, loads.Count);
    }

    private sealed class Load {
        public IMatchRunner Runner;
        public string Label;
        public double StartedAt;
        public bool Abandoned;
    }

    private sealed class Waiter {
        public object Match;
        public double AskedAt;
    }
}
