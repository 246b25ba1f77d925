using GameCommons.CustomContent;
using GameCommons.Lua;
using NoQuarter.Net;
using NoQuarter.Scripting;

namespace NoQuarter.Server;

/// <summary>One report for an upload that is being validated.</summary>
public readonly struct ValidationUpdate
{
    public readonly ValidationState State;
    /// <summary>
    /// The position counts this upload itself, so the first one queued reports 1.
    /// </summary>
    public readonly int QueuePosition;   // only while Queued
    public readonly string Report;
    /// <summary>True when the archive file is not a game type at all (a bad image, an
    /// archive path that does not fit): the upload is refused, but the Lua is not at
    /// fault.</summary>
    public readonly bool Held;
    public ValidationUpdate(ValidationState state, int queuePosition, string report, bool held = false)
    {
        State = state;
        QueuePosition = queuePosition;
        Report = report ?? "";
        Held = held;
    }
    /// <summary>
    /// Queued and Running are not final, so a caller waits for a later update after them.
    /// </summary>
    public bool IsFinal => State is ValidationState.Accepted or ValidationState.Rejected;
}

/// <summary>
/// Runs a game type through <see cref="GameTypeValidator"/> in a background thread.
/// </summary>
public sealed class InProcessValidationService : IValidationService
{
    public const int MaxQueue = 16;
    readonly IContentSource baseSource;
    readonly Func<ValidationOptions> options;
    Thread worker;
    bool stopped;
    readonly Queue<(PackageSnapshot package, Action<ValidationUpdate> onUpdate)> queue = [];
    readonly Queue<(Action<ValidationUpdate> onUpdate, ValidationUpdate update)> done = [];
    readonly object gate = new();
    public InProcessValidationService(IContentSource baseSource, Func<ValidationOptions> options = null)
    {
        this.baseSource = baseSource;
        this.options = options ?? (() => new ValidationOptions());
    }
    public bool Submit(PackageSnapshot package, Action<ValidationUpdate> onUpdate, out string refusal)
    {
        lock (gate)
        {
            // At most 16 uploads wait at a time; beyond that one is refused at once rather than
            // queued.
            if (queue.Count >= MaxQueue)
            {
                refusal = "The server is busy validating game types. Try again shortly.";
                return false;
            }
            queue.Enqueue((package, onUpdate));
            // Updates only go to the done queue here; callbacks run on the thread that calls Poll,
            // never on the worker.
            done.Enqueue((onUpdate, new ValidationUpdate(ValidationState.Queued, queue.Count, null)));
            if (worker == null)
            {
                // The worker is created on the first submit, with a 16 MB stack for the validator.
                worker = new Thread(Work, 16 << 20) { IsBackground = true, Name = "gametype validation" };
                worker.Start();
            }
            Monitor.PulseAll(gate);
        }
        refusal = null;
        return true;
    }
    public void Poll()
    {
        while (true)
        {
            (Action<ValidationUpdate>, ValidationUpdate) item;
            lock (gate)
            {
                if (done.Count == 0)
                    return;
                item = done.Dequeue();
            }
            // The callback runs outside the lock, so a handler that submits again does not
            // deadlock.
            item.Item1(item.Item2);
        }
    }
    void Work()
    {
        while (true)
        {
            (PackageSnapshot package, Action<ValidationUpdate> onUpdate) item;
            lock (gate)
            {
                // After Dispose the worker returns even with uploads still queued, and those never
                // get a final update.
                while (queue.Count == 0 && !stopped)
                    Monitor.Wait(gate);
                if (stopped)
                    return;
                item = queue.Dequeue();
                done.Enqueue((item.onUpdate, new ValidationUpdate(ValidationState.Running, 0, null)));
            }
            ValidationUpdate result;
            try
            {
                var report = GameTypeValidator.Validate(item.package, baseSource, ValidationLevel.Smoke, options());
                result = new ValidationUpdate(report.Accepted ? ValidationState.Accepted : ValidationState.Rejected,
                    0, report.ToShortText(2000));
            }
            catch (Exception ex)
            {
                // Any exception from the validator counts as a refusal rather than a crash.
                result = new ValidationUpdate(ValidationState.Rejected, 0, "the validator failed: " + ex.Message);
            }
            lock (gate)
                done.Enqueue((item.onUpdate, result));
        }
    }
    public void Dispose()
    {
        lock (gate) { stopped = true; Monitor.PulseAll(gate); }
    }
}

/// <summary>
/// Runs a game type through <see cref="GameTypeValidator"/> in a worker process, so a
/// hostile one that crashes it does not take the server down.
/// 1 at a time, because validating several at once is what a hostile author would
/// attack with.
/// </summary>
public sealed class ValidationRunner : IValidationService
{
    public const int MaxQueue = 16;
    public const int TimeoutSeconds = 30;
    readonly Func<string, string, System.Diagnostics.ProcessStartInfo> validatorCommand;
    /// <summary>An image scanner the server operator has configured, given the PNG
    /// to scan. Exit code 0 clean, 1 flagged, anything else a failed scan. Null: off.</summary>
    readonly string scanCommand;
    readonly string tmpDir;
    readonly IServerLog log;
    Thread worker;
    bool stopped;
    public ValidationRunner(Func<string, string, System.Diagnostics.ProcessStartInfo> validatorCommand, string tmpDir,
        string scanCommand, IServerLog log)
    {
        this.validatorCommand = validatorCommand ?? throw new ArgumentNullException(nameof(validatorCommand));
        this.tmpDir = tmpDir;
        this.scanCommand = string.IsNullOrWhiteSpace(scanCommand) ? null : scanCommand;
        this.log = log ?? NullServerLog.Instance;
        Directory.CreateDirectory(tmpDir);
    }

    readonly Queue<(PackageSnapshot package, Action<ValidationUpdate> onUpdate)> queue = [];
    readonly Queue<(Action<ValidationUpdate> onUpdate, ValidationUpdate update)> done = [];
    readonly object gate = new();

    public bool Submit(PackageSnapshot package, Action<ValidationUpdate> onUpdate, out string refusal)
    {
        lock (gate)
        {
            if (queue.Count >= MaxQueue)
            {
                refusal = "The server is busy validating game types. Try again shortly.";
                return false;
            }
            queue.Enqueue((package, onUpdate));
            done.Enqueue((onUpdate, new ValidationUpdate(ValidationState.Queued, queue.Count, null)));
            if (worker == null)
            {
                // There is one worker thread only, so uploads are validated one after another.
                worker = new Thread(Work) { IsBackground = true, Name = "NQ validation" };
                worker.Start();
            }
            Monitor.PulseAll(gate);
        }
        refusal = null;
        return true;
    }
    /// <summary>Delivers the queued updates. Main thread, every tick.</summary>
    public void Poll()
    {
        while (true)
        {
            (Action<ValidationUpdate>, ValidationUpdate) item;
            lock (gate)
            {
                if (done.Count == 0)
                    return;
                item = done.Dequeue();
            }
            try
            {
                // A handler that throws is logged and skipped, so the remaining updates are still
                // delivered on this tick.
                item.Item1(item.Item2);
            }
            catch (Exception e)
            {
                log.Error("validation update handler failed: " + LogText.Clean(e.ToString(), 2000));
            }
        }
    }
    void Work()
    {
        while (true)
        {
            (PackageSnapshot package, Action<ValidationUpdate> onUpdate) item;
            lock (gate)
            {
                while (queue.Count == 0 && !stopped)
                    Monitor.Wait(gate);
                if (stopped)
                    return;
                item = queue.Dequeue();
                done.Enqueue((item.onUpdate, new ValidationUpdate(ValidationState.Running, 0, null)));
            }
            var result = Validate(item.package);
            lock (gate)
                done.Enqueue((item.onUpdate, result));
        }
    }
    ValidationUpdate Validate(PackageSnapshot package)
    {
        // The name is hex and random, never the game type's.
        var stem = Path.Combine(tmpDir, package.Hash.ToHex()[..16] + "-" + Guid.NewGuid().ToString("N")[..8]);
        var archive = stem + ".nqgt";
        var report = stem + ".txt";
        try
        {
            // The images are scanned outside the validator: it only reads the file.
            var flagged = Scan(package, stem);
            if (flagged != null)
                return new ValidationUpdate(ValidationState.Rejected, 0, flagged, held: true);
            File.WriteAllBytes(archive, package.ToArchive());
            var start = validatorCommand(archive, report);
            // Without the shell, the redirected output and the environment set below reach the
            // child.
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;

            // The process runs the package's scripts: the server caps the heap the worker
            // may take, so a package that allocates without end takes down only the worker.
            start.Environment["DOTNET_GCHeapHardLimit"] = "0x10000000";   // 256 MB
            start.Environment["DOTNET_gcServer"] = "0";
            using var process = System.Diagnostics.Process.Start(start);
            if (process == null)
                return new ValidationUpdate(ValidationState.Rejected, 0, "the validator did not start");
            // Both streams are read to the end so that a child writing a lot does not fill the
            // pipe and block until the timeout.
            process.OutputDataReceived += (_, _) => { };   // drained, the report comes by file
            process.ErrorDataReceived += (_, _) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // A timeout is a held rejection, so it is told apart from a refusal.
            if (!process.WaitForExit(TimeoutSeconds * 1000))
            {
                try { process.Kill(); } catch (Exception) { }
                return new ValidationUpdate(ValidationState.Rejected, 0, $"the validator crashed: it ran longer than {TimeoutSeconds} s", held: true);
            }
            // The report file may be missing when the child fails before writing it; the text is
            // then empty.
            var text = File.Exists(report) ? File.ReadAllText(report) : "";
            // Exit codes the child sets deliberately (0 accepted, 1 refused) are told from
            // any other code, which means it crashed.
            if (process.ExitCode is 0)
                return new ValidationUpdate(ValidationState.Accepted, 0, text);
            if (process.ExitCode is 1)
                return new ValidationUpdate(ValidationState.Rejected, 0, text);
            return new ValidationUpdate(ValidationState.Rejected, 0, $"the validator crashed (exit code {process.ExitCode})", held: true);
        }
        catch (Exception e)
        {
            log.Error($"validation of {package.Hash.Short} failed: " + LogText.Clean(e.Message, 400));
            // A failure on the server side, such as writing the archive, is a refusal, not a
            // crash.
            return new ValidationUpdate(ValidationState.Rejected, 0, "the validator crashed: " + e.Message);
        }
        finally
        {
            // The temporary files are removed on every path out, the early scan refusal and the
            // exceptions included.
            TryDelete(archive);
            TryDelete(report);
        }
    }

    /// <summary>Why the configured scanner refuses the first image it flags or fails
    /// on, or null.</summary>
    string Scan(PackageSnapshot package, string stem)
    {
        // With no scanner configured, or no art in the package, the scan passes.
        if (scanCommand == null || !package.HasArt)
            return null;
        var i = 0;
        foreach (var path in package.ImagePaths)
        {
            // Each image gets its own file under the same stem, numbered by its order in the
            // package.
            var png = $"{stem}-{i++}.png";
            try
            {
                File.WriteAllBytes(png, package.GetBytes(path));
                var start = new System.Diagnostics.ProcessStartInfo(scanCommand)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                // The path is passed as one argument, so spaces in tmpDir do not split it.
                start.ArgumentList.Add(png);
                using var process = System.Diagnostics.Process.Start(start);
                if (process == null)
                    return "the image scan did not start";
                if (!process.WaitForExit(TimeoutSeconds * 1000))
                {
                    try { process.Kill(); }
                    catch (Exception) { }
                    return "the image scan timed out";
                }
                // The scan stops at the first flagged or failed image; the later images are not
                // scanned.
                if (process.ExitCode == 1)
                    return $"'{path}' was flagged by the image scan";
                if (process.ExitCode != 0)
                    return $"the image scan failed on '{path}' (exit code {process.ExitCode})";
            }
            finally
            {
                TryDelete(png);
            }
        }
        return null;
    }
    /// <summary>
    /// A delete that fails is ignored, so cleanup never replaces the result.
    /// </summary>
    static void TryDelete(string file)
    {
        try
        {
            if (File.Exists(file))
                File.Delete(file);
        }
        catch (Exception) { }
    }
    public void Dispose()
    {
        lock (gate) { stopped = true; Monitor.PulseAll(gate); }
    }
}
