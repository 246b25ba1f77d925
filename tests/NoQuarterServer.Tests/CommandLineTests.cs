/*
 * Runs the built NoQuarterServer program as a separate process and checks its command line the way
 * a user meets it. It covers help and option errors (exit code 2), a start-up that announces
 * itself and logs before a SIGTERM stop, start failures (exit 1), the smoke run, package
 * validation, the match worker driven over its pipes, and the operator commands on a game type
 * folder. Built finds the program and its Data beside the test binaries and supplies free ports,
 * server arguments, word lists, packages and folder copies. ServerRun keeps one server alive,
 * gathers everything it prints, and removes its temporary folder when disposed.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using NoQuarter.Model;
using NoQuarter.Net;
using NoQuarter.Scripting;
using NoQuarter.Server;
using Xunit;

namespace NoQuarterServer.Tests;

/// <summary>The built program beside the tests (NoQuarterServer and its Data folder), run as a user runs it.</summary>
static class Built
{
    public static string Data => Path.Combine(AppContext.BaseDirectory, "Data");

    public static ProcessStartInfo Command(params string[] args)
    {
        // All three streams are redirected so the tests can read what the program prints; standard
        // input is not written to here.
        var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "NoQuarterServer"))
        { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        foreach (string a in args) info.ArgumentList.Add(a);
        return info;
    }

    /// <summary>Runs the program to its end: its exit code and everything it printed.</summary>
    public static (int Code, string Output) Run(params string[] args)
    {
        using var p = Process.Start(Command(args))!;
        // Standard error is read asynchronously while standard output is read to its end. Reading
        // them one after the other could block if the program filled the error pipe first.
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        // The program gets at most 60 s to end.
        Assert.True(p.WaitForExit(60_000), "the program did not end");
        return (p.ExitCode, output + err.Result);
    }

    /// <summary>The test game type (TestData/sprint), optionally with one of its files replaced.</summary>
    public static PackageSnapshot Package(string path = null, string text = null)
    {
        // Keys are paths relative to the sprint folder with forward slashes, so "modes/sprint.lua"
        // names a file.
        var files = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "TestData", "sprint"), "*", SearchOption.AllDirectories)
            .ToDictionary(f => Path.GetRelativePath(Path.Combine(AppContext.BaseDirectory, "TestData", "sprint"), f).Replace('\\', '/'), File.ReadAllBytes);
        // The replacement text is stored as UTF-8 bytes under that path, replacing or adding the
        // file.
        if (path != null) files[path] = Encoding.UTF8.GetBytes(text);
        var problems = new List<string>();
        // TryCreate returns null when the files don't make a package, and the collected problems
        // become the exception message.
        return PackageSnapshot.TryCreate(files, PackageLimits.Protocol, problems) ?? throw new InvalidDataException(string.Join("; ", problems));
    }

    public static int FreePort()
    {
        using var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // Binding to port 0 lets the system pick a free UDP port on loopback, and disposing of the
        // socket frees it again for the server.
        probe.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.LocalEndPoint!).Port;
    }

    /// <summary>The options a test's server starts with: the Data beside the tests, 127.0.0.1 and this port, logs
    /// in this folder.</summary>
    public static string[] ServerArgs(int port, string folder)
        => new[] { "--data", Data, "--bind", "127.0.0.1", "--port", port.ToString(), "--logs", Path.Combine(folder, "logs") };

    /// <summary>A word list file (--bad-words) in the plain format: one line each.</summary>
    public static string WordList(params string[] lines)
    {
        // A GUID in the name keeps parallel tests from sharing a file.
        string path = Path.Combine(Path.GetTempPath(), "nq-words-" + Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllLines(path, lines);
        return path;
    }

    /// <summary>Copies every file under `from` to the same place under `to`.</summary>
    public static void CopyInto(string from, string to)
    {
        foreach (string file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // Overwriting lets a second copy lay one folder's files over another's.
            File.Copy(file, target, true);
        }
    }
}

/// <summary>The built program started as a server on 127.0.0.1 and a free port, stopped with SIGTERM.</summary>
sealed class ServerRun : IDisposable
{
    /// <summary>
    /// POSIX kill from libc sends a signal, which Process offers no way to do. This ties ServerRun
    /// to Unix-like systems.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    static extern int kill(int pid, int signal);

    /// <summary>
    /// Both reader callbacks append here, possibly at the same time, so every access takes the
    /// lock.
    /// </summary>
    readonly StringBuilder output = new();
    public readonly Process Process;
    /// <summary>
    /// The port and folder are set up as fields, before the constructor body, so prepare and the
    /// arguments can use them.
    /// </summary>
    public readonly int Port = Built.FreePort();
    public readonly string Dir = Directory.CreateTempSubdirectory("nqtest-").FullName;

    public ServerRun(params string[] extra) : this(null, extra) { }

    /// <summary>`prepare` gets the run's own folder before the start ("{dir}" in an argument names it).</summary>
    public ServerRun(Action<string> prepare, params string[] extra)
    {
        // prepare runs before the process starts, so it can place files in the run's folder.
        prepare?.Invoke(Dir);
        // A drain of 0 seconds keeps Stop from waiting on a drain.
        var args = new List<string>(Built.ServerArgs(Port, Dir)) { "--drain-seconds", "0" };
        // Each "{dir}" in an extra argument becomes the run's folder, for example "{dir}/types".
        args.AddRange(extra.Select(a => a.Replace("{dir}", Dir)));
        Process = Process.Start(Built.Command(args.ToArray()))!;
        Process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        Process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        Process.BeginOutputReadLine();
        Process.BeginErrorReadLine();
        // The constructor returns only once the server has announced its UDP address, so tests
        // begin against a listening server.
        WaitFor("on UDP 127.0.0.1:" + Port);
    }

    public string Output { get { lock (output) return output.ToString(); } }

    /// <summary>A client of this server on the real clock, once it is welcomed.</summary>
    public TestClient Connect(string name)
    {
        // The client's hello carries the rig content's base hash so that it passes the content
        // check.
        var client = new TestClient(new IPEndPoint(IPAddress.Loopback, Port), TestClient.Setup.For(name, ServerRig.Content.BaseHash), null, ServerRig.Content.Index);
        client.Next(MsgType.ServerWelcome);
        return client;
    }

    public void WaitFor(string text, int seconds = 30)
    {
        // Stops early if the process exits, and the assertion then shows everything printed so
        // far.
        SpinWait.SpinUntil(() => Output.Contains(text) || Process.HasExited, seconds * 1000);
        Assert.True(Output.Contains(text), $"no '{text}' in:\n{Output}");
    }

    /// <summary>SIGTERM, then the exit code once it has drained.</summary>
    public int Stop()
    {
        // Signal 15 is SIGTERM, which the server answers by stopping.
        kill(Process.Id, 15);
        Assert.True(Process.WaitForExit(20_000), "the server did not stop");
        // The untimed WaitForExit also waits until the redirected output has been fully read, so
        // Output is complete afterwards.
        Process.WaitForExit();
        return Process.ExitCode;
    }

    public void Dispose()
    {
        // A server still running, for example after a failed assertion, is killed along with any
        // child processes.
        if (!Process.HasExited) Process.Kill(entireProcessTree: true);
        Process.Dispose();
        // A folder that can't be removed yet is left behind rather than failing the test.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}

public class CommandLineTests
{
    [Fact]
    public void HelpPrintsTheUsageAndABadOptionItsProblemTheUsageAndExit2()
    {
        // Help exits with 0, and an unknown option exits with 2 and prints the problem and the
        // usage.
        var (code, output) = Built.Run("--help");
        Assert.Equal(0, code);
        Assert.StartsWith("usage: NoQuarterServer [--port 8088]", output);
        (code, output) = Built.Run("--port", "8088", "--colour", "red");
        Assert.Equal(2, code);
        Assert.Contains("NoQuarterServer: unknown option '--colour'", output);
        Assert.Contains("usage: NoQuarterServer", output);
    }

    [Theory]
    [InlineData("--port 0", "--port: '0' is not a number from 1 to 65535")]
    [InlineData("--port", "--port needs a value")]
    [InlineData("stray", "unexpected argument 'stray'")]
    [InlineData("--bind ::1", "--bind: '::1' is not an IPv4 address")]
    [InlineData("--gametypes-policy maybe", "--gametypes-policy: 'maybe' is not open, curated or off")]
    [InlineData("--prediction sometimes", "--prediction takes on, standard-only or off, not 'sometimes'")]
    [InlineData("--lag-comp maybe", "--lag-comp")]
    [InlineData("--gametype-package-kb 1", "--gametype-package-kb: 64..")]
    [InlineData("--gametype-image-size 10x10", "--gametype-image-size: WIDTHxHEIGHT up to")]
    [InlineData("--gametypes-indexed-only On", "--gametypes-indexed-only takes on or off")]
    public void OptionParsingRefusesWithTheProblemAndTheUsage(string args, string problem)
    {
        // The arguments are split on spaces, so each case gives the whole command line.
        var (code, output) = Built.Run(args.Split(' '));
        Assert.Equal(2, code);
        Assert.Contains("NoQuarterServer: " + problem, output);
        Assert.Contains("usage: NoQuarterServer", output);
    }

    [Fact]
    public void TheServerStartsAnnouncesItselfLogsAndStopsOnSigterm()
    {
        // The "#" line is a comment, so the server reports 1 rule.
        string words = Built.WordList("# one rule", "grot");
        using (var server = new ServerRun("--name", "Test Arena", "--bad-words", words, "--gametypes", "{dir}/types"))
        {
            server.WaitFor("as 'Test Arena'");
            server.WaitFor("word filter: 1 rules from " + words);
            server.WaitFor("game types: policy open, store " + Path.Combine(server.Dir, "types"));
            Assert.Equal(0, server.Stop());
            Assert.Contains("NoQuarterServer stopped", server.Output);
            // Exactly one log file is expected in the run's logs folder.
            string log = File.ReadAllText(Directory.GetFiles(Path.Combine(server.Dir, "logs"), "server-*.log").Single());
            Assert.Contains("listening on 127.0.0.1:" + server.Port, log);
            Assert.Contains("stopped", log);
        }
        File.Delete(words);

        // A data folder that doesn't exist stops the start with exit code 1.
        var (code, output) = Built.Run("--data", Path.Combine(Path.GetTempPath(), "no-such-data"), "--port", Built.FreePort().ToString());
        Assert.Equal(1, code);
        Assert.Contains("could not start: no game content at", output);
        string broken = Directory.CreateTempSubdirectory("nqtest-").FullName;
        Built.CopyInto(Built.Data, broken);
        // A cut-off JSON file in a copy of the data makes the content report errors and the start
        // fail with 1.
        File.WriteAllText(Path.Combine(broken, "Arenas", "arena.json"), "{ \"bounds\": [0, 0, 10");
        (code, output) = Built.Run("--data", broken, "--port", Built.FreePort().ToString(), "--logs", Path.Combine(broken, "logs"));
        Directory.Delete(broken, true);
        Assert.Equal(1, code);
        Assert.Contains("has errors: arenas/arena.json", output);
    }

    [Fact]
    public void SmokePlays600TicksOfDeathmatchWithEveryClass()
    {
        var (code, output) = Built.Run("--smoke");
        Assert.Equal(0, code);
        Assert.Contains("shim smoke test: 2 fighters, tick 600", output);
    }

    [Fact]
    public void ValidateWritesTheReportOfAGoodAndABrokenPackageAndNeedsItsArguments()
    {
        string dir = Directory.CreateTempSubdirectory("nqtest-").FullName;
        string good = Path.Combine(dir, "good.nqgt"), bad = Path.Combine(dir, "bad.nqgt"), report = Path.Combine(dir, "report.txt");
        File.WriteAllBytes(good, Built.Package().ToArchive());
        // The bad package replaces the mode script with a Lua syntax error.
        File.WriteAllBytes(bad, Built.Package("modes/sprint.lua", "local x = = 1").ToArchive());

        Assert.Equal(0, Built.Run("--validate", good, "--data", Built.Data, "--report", report).Code);
        Assert.StartsWith("Accepted", File.ReadAllText(report));
        Assert.Equal(1, Built.Run("--validate", bad, "--data", Built.Data, "--report", report).Code);
        Assert.Contains("error: modes/sprint.lua", File.ReadAllText(report));
        // Without --report, --validate is a usage error with exit code 2.
        var (code, output) = Built.Run("--validate", good, "--data", Built.Data);
        Assert.Equal(2, code);
        Assert.Contains("usage: NoQuarterServer --validate", output);
        Directory.Delete(dir, true);
    }

    [Fact]
    public void MatchWorkerPlaysTheTypesLuaModeForItsParentOverItsPipes()
    {
        PackageSnapshot package = Built.Package();
        var setup = new MatchSetup
        {
            MatchSerial = 1, PackageHash = package.Hash, PackageArchive = package.ToArchive(), HasScripts = true,
            ArenaId = "arena", CustomMode = "sprint", Seed = 7,
            Rules = new MatchRules { Type = NoQuarter.Model.MatchType.Custom, ScoreToWin = 5, Lives = 1, RespawnTicks = 120 },
        };
        // Two bots on opposing teams, so the match can run without any player input.
        setup.Roster.Add(new RosterPlayer { PlayerId = 1, Name = "A", ClassId = "knight", Team = Team.Red, IsBot = true, BotSeed = 1 });
        setup.Roster.Add(new RosterPlayer { PlayerId = 2, Name = "B", ClassId = "archer", Team = Team.Blue, IsBot = true, BotSeed = 2 });
        // The runner starts the built program with --match-worker and talks to it over its pipes.
        using var runner = new ProcessMatchRunner(Built.Command("--match-worker", "--data", Built.Data), new MatchRunnerOptions(), ServerRig.Content.BaseHash);
        runner.Start(setup);
        // Waits until the worker reports its match info or the runner faults.
        Assert.True(SpinWait.SpinUntil(() => runner.Info != null || runner.Status.IsFaulted, 30_000));
        Assert.False(runner.Status.IsFaulted, runner.Status.ToString());
        TickOutput output = default;
        // Runs up to 400 ticks and stops at the first tick that reports a winner.
        for (uint tick = 1; tick <= 400 && !output.Summary.HasWinner; tick++)
        {
            // Empty seat inputs and recipients: the bots play by themselves.
            runner.Tick(new TickInput(tick, Array.Empty<SeatInput>(), Array.Empty<Recipient>()));
            Assert.True(SpinWait.SpinUntil(() => runner.TryTakeOutput(out output) || runner.Status.IsFaulted, 10_000));
            Assert.False(runner.Status.IsFaulted, runner.Status.ToString());
        }
        Assert.True(output.Summary.HasWinner);
        // The sprint mode's match is won by Red.
        Assert.Equal(Team.Red, output.Summary.WinTeam);
    }

    [Fact]
    public void OperatorCommandsActOnAGameTypeFolderAndRefuseAShortHash()
    {
        string dir = Directory.CreateTempSubdirectory("nqtest-").FullName;
        string hex = Built.Package().Hash.ToHex();
        // An empty folder has no reports.
        Assert.Equal((0, "no reports\n"), Built.Run("--gametypes", dir, "--reports"));
        File.WriteAllText(Path.Combine(dir, "reports.jsonl"),
            $"{{\"hash\":\"{hex}\",\"type\":\"Sprint\",\"reason\":\"Offensive\",\"reporterName\":\"Ann\",\"reporterKey\":\"k1\",\"text\":\"rude\",\"uploaderKey\":\"u1\"}}\n");
        // The report line shows the hash, the type's name, the number of reports and the uploader
        // key.
        Assert.Contains($"{hex}  'Sprint'  1 report(s)  uploader u1", Built.Run("--gametypes", dir, "--reports").Output);
        Assert.Equal((0, "approved " + hex + "\n"), Built.Run("--gametypes", dir, "--approve", hex));
        // --no-ban takes the type down without banning its uploader.
        Assert.Contains("took down " + hex, Built.Run("--gametypes", dir, "--takedown", hex, "--reason", "rude", "--no-ban").Output);
        Assert.Contains("[taken down]", Built.Run("--gametypes", dir, "--reports").Output);
        // Banning writes the key into bans.json.
        Assert.Equal((0, "banned k9\n"), Built.Run("--gametypes", dir, "--ban-uploader", "k9"));
        Assert.Contains("k9", File.ReadAllText(Path.Combine(dir, "bans.json")));
        // A list that can't be read is left as it is, not written over with the new entry alone.
        File.WriteAllText(Path.Combine(dir, "bans.json"), "{\"keys\": [\"k9\"");
        // A bans.json that can't be read makes the command fail and leaves the file untouched.
        Assert.NotEqual(0, Built.Run("--gametypes", dir, "--ban-uploader", "k10").Code);
        Assert.Equal("{\"keys\": [\"k9\"", File.ReadAllText(Path.Combine(dir, "bans.json")));
        // An 8-digit prefix is refused with exit code 2; the full 64-digit hash is required.
        var (code, output) = Built.Run("--gametypes", dir, "--takedown", hex[..8]);
        Assert.Equal(2, code);
        Assert.Contains("give the game type's full hash (64 hex digits)", output);
        // A game type folder that doesn't exist is a usage error with exit code 2.
        Assert.Equal(2, Built.Run("--gametypes", Path.Combine(dir, "none"), "--reports").Code);
        Directory.Delete(dir, true);
    }
}
