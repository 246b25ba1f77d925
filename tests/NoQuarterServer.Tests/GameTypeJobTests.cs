/*
 * Drives a running server process end to end through TestClient connections: listing, describing
 * and reporting game types, publishing packages, downloading one from a second client, and playing
 * a room whose type carries a Lua mode. Each request carries a number from NextSeq, and its reply
 * is picked out by that number through ResultOf or a Next predicate, because other messages can
 * arrive first. ServerRun takes arguments where "{dir}" marks its working folder, later reached as
 * server.Dir. Built supplies prepared packages and can run the server binary once for commands
 * such as --reports.
 */
using NoQuarter.Net;
using NoQuarter.Scripting;
using NoQuarter.Server;
using Xunit;

namespace NoQuarterServer.Tests;

public class GameTypeJobTests
{
    static GameTypeRef[] List(TestClient client)
    {
        // ListGameTypes carries no sequence number, so this takes whichever list message arrives
        // next.
        client.Send(new ListGameTypes());
        return client.Next(MsgType.GameTypeList).GameTypeList.Types;
    }

    /// <summary>Publishes the client's Offering: the result, the validation's final word (if any) and the transfer's end.</summary>
    static (CommandResult Result, ValidationStatus? Verdict, ContentDone Done) Publish(TestClient client)
    {
        ushort seq = client.NextSeq();
        client.Send(new PublishGameType { Seq = seq, ContentHash = client.Offering.Hash });
        CommandResult result = client.ResultOf(seq);
        // A status counts as final once its State is at least Accepted; the rejected publish below
        // shows Rejected passes this test too. A package refused before validation has no such
        // status, so the verdict comes back null, while ContentDone is always awaited.
        Func<Envelope, bool> final = e => e.ValidationStatus.State >= ValidationState.Accepted;
        return (result, client.Has(MsgType.ValidationStatus, final) ? client.Next(MsgType.ValidationStatus, final).ValidationStatus : null,
            client.Next(MsgType.ContentDone).ContentDone);
    }

    [Fact]
    public void ListInfoAndReportGameTypes()
    {
        PackageSnapshot package = Built.Package();
        // a curated type: in the store's curated folder before the start
        using var server = new ServerRun(dir => File.WriteAllBytes(
            Directory.CreateDirectory(Path.Combine(dir, "types", "curated")).FullName + "/sprint.nqgt", package.ToArchive()),
            "--gametypes", "{dir}/types");
        using var ann = server.Connect("Ann");

        GameTypeRef[] types = List(ann);
        // The built-in Standard comes first and the curated Sprint second; the checks below read
        // index 1.
        Assert.Equal(new[] { "Standard", "Sprint" }, types.Select(t => t.Name));
        Assert.Equal(package.Hash, types[1].ContentHash);
        Assert.True(types[1].HasScripts);

        ushort seq = ann.NextSeq();
        ann.Send(new GetGameTypeInfo { Seq = seq, ContentHash = package.Hash });
        GameTypeInfo info = ann.Next(MsgType.GameTypeInfo, e => e.GameTypeInfo.Seq == seq).GameTypeInfo;
        Assert.Equal(("Sprint", "tests"), (info.GameType.Name, info.GameType.Author));
        Assert.Contains("the match ends after 90 ticks", info.Description);
        seq = ann.NextSeq();
        // This hash belongs to a package that is not in the store, and the failure comes back as
        // RoomNotFound in the command result.
        ann.Send(new GetGameTypeInfo { Seq = seq, ContentHash = Built.Package("readme.md", "another").Hash });
        Assert.Equal(ErrorCode.RoomNotFound, ann.ResultOf(seq).Code);

        seq = ann.NextSeq();
        ann.Send(new ReportGameType { Seq = seq, ContentHash = package.Hash, Reason = ReportReason.Broken, Text = "never ends" });
        Assert.Equal(ErrorCode.Ok, ann.ResultOf(seq).Code);
        // A second run of the server over the same store folder prints the reports. Each line
        // gives the hash, a quoted empty field and the count, then the reason, the reporter and
        // the text.
        string reports = Built.Run("--gametypes", Path.Combine(server.Dir, "types"), "--reports").Output;
        Assert.Contains(package.Hash.ToHex() + "  ''  1 report(s)", reports);
        Assert.Contains("Broken  by Ann (", reports);
        Assert.Contains("): never ends", reports);
    }

    [Fact]
    public void PublishValidatesInAChildStoresUnderThePolicyAndRefusesBrokenOrOversizedTypes()
    {
        // The 64 here is the per-package cap in KiB, which the oversized package below is measured
        // against.
        using var server = new ServerRun("--gametypes", "{dir}/types", "--gametype-package-kb", "64");
        using var ann = server.Connect("Ann");
        ann.Offering = Built.Package();
        var (result, verdict, done) = Publish(ann);
        Assert.Equal(ErrorCode.Ok, result.Code);
        Assert.Equal(ValidationState.Accepted, verdict?.State);
        Assert.Equal(ContentStatus.Ready, done.Status);
        Assert.Contains(List(ann), t => t.ContentHash == ann.Offering.Hash);
        // Accepted packages are stored under types/packages, named by the lowercase hex of their
        // hash.
        Assert.True(File.Exists(Path.Combine(server.Dir, "types", "packages", ann.Offering.Hash.ToHex() + ".nqgt")));

        // A Lua syntax error fails validation. The report names the broken file, and the transfer
        // ends as Failed with the Invalid code.
        ann.Offering = Built.Package("modes/sprint.lua", "local x = = 1");
        (result, verdict, done) = Publish(ann);
        Assert.Equal(ErrorCode.GameTypeRejected, result.Code);
        Assert.Equal(ValidationState.Rejected, verdict?.State);
        Assert.Contains("modes/sprint.lua", verdict?.Report);
        Assert.Equal((ContentStatus.Failed, ContentCode.Invalid), (done.Status, done.Code));

        // 80,000 random bytes turn into over 106,000 base64 characters. This is refused as too
        // large before any validation, so no verdict arrives.
        ann.Offering = Built.Package("modes/filler.lua", Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(80_000), Base64FormattingOptions.InsertLineBreaks));
        (result, verdict, done) = Publish(ann);
        Assert.Equal(ErrorCode.GameTypeTooLarge, result.Code);
        Assert.Null(verdict);
        Assert.Equal(ContentCode.TooLarge, done.Code);

        // a server that runs only its own types, with its store in memory
        using var curated = new ServerRun("--gametypes-policy", "curated");
        using var bob = curated.Connect("Bob");
        ushort seq = bob.NextSeq();
        bob.Send(new PublishGameType { Seq = seq, ContentHash = Built.Package().Hash });
        Assert.Equal(ErrorCode.UploadsDisabled, bob.ResultOf(seq).Code);
    }

    [Fact]
    public void AnotherClientDownloadsThePublishedTypeByteForByte()
    {
        using var server = new ServerRun("--gametypes", "{dir}/types");
        using var ann = server.Connect("Ann");
        ann.Offering = Built.Package();
        Assert.Equal(ErrorCode.Ok, Publish(ann).Result.Code);

        using var bob = server.Connect("Bob");
        ushort seq = bob.NextSeq();
        bob.Send(new DownloadGameType { Seq = seq, ContentHash = ann.Offering.Hash });
        Assert.Equal(ErrorCode.Ok, bob.ResultOf(seq).Code);
        // The Ok result comes first; the archive bytes fill Downloaded later, so the test waits
        // for them.
        Assert.True(bob.Until(() => bob.Downloaded != null));
        Assert.Equal(ann.Offering.Hash, bob.Next(MsgType.ContentOffer).ContentOffer.ContentHash);
        Assert.Equal(ann.Offering.ToArchive(), bob.Downloaded);
        // Rebuilding a snapshot from the downloaded bytes must give the published hash again.
        Assert.Equal(ann.Offering.Hash, PackageSnapshot.FromArchive(bob.Downloaded, null, null).Hash);
    }

    [Fact]
    public void ARoomOnAnUploadedTypePlaysItsLuaModeInAMatchWorkerAndKeepsItsSaves()
    {
        using var server = new ServerRun("--gametypes", "{dir}/types", "--saves", "{dir}/saves");
        using var ann = server.Connect("Ann");
        ann.Offering = Built.Package();
        ushort seq = ann.NextSeq();
        ann.Send(new CreateGame { Seq = seq, Password = "", Settings = new RoomSettings
        {
            Name = "Sprint room", ArenaId = "arena", MatchType = 9, CustomMode = "sprint", ScoreToWin = 5, Lives = 1,
            RespawnSeconds = 3, MaxPlayers = 4, TeamCount = 2, GameType = ann.Offering.Hash,
        } });
        // The room's settings name the type by hash, and GameJoined reports the type's name. The
        // client then receives the package, awaited next before any room commands.
        Assert.Equal("Sprint", ann.Next(MsgType.GameJoined, e => e.GameJoined.Seq == seq).GameJoined.GameType.Name);
        Assert.True(ann.Until(() => ann.Downloaded != null));
        Assert.Equal(ErrorCode.Ok, ann.Command(new RoomCommand { Kind = RoomCommandKind.SetClass, ClassId = "knight" }).Code);
        Assert.Equal(ErrorCode.Ok, ann.Command(new RoomCommand { Kind = RoomCommandKind.JoinSlot, Slot = RoomSlot.FirstTeam }).Code);
        Assert.Equal(ErrorCode.Ok, ann.Command(new RoomCommand { Kind = RoomCommandKind.AddBot, Slot = RoomSlot.FirstTeam + 1, ClassId = "archer" }).Code);
        Assert.Equal(ErrorCode.Ok, ann.Command(new RoomCommand { Kind = RoomCommandKind.StartMatch }).Code);

        // Decoding match messages needs a MatchWire built from the match start plus the index of
        // the type's content, loaded over the base data.
        MatchWire wire = MatchWire.For(ann.Next(MsgType.MatchStart).MatchStart, GameTypeContent.Load(ContentSources.LoadBase(Built.Data), ann.Offering).Index);
        // The scan reads /proc, so this check only works on a Linux host.
        Assert.Contains(Directory.GetDirectories("/proc"), d => Worker(d, server.Process.Id));
        // The mode gives Red the match at its 90th tick of play; the room shows the win for a minute unless the host ends it.
        var frame = new WorldFrame { Kind = FrameKind.Full };
        // The same frame is reused by ref across decodes. Next returns at the first full snapshot
        // that decodes and shows a winner.
        ann.Next(MsgType.SnapshotFull, e => MessageCodec.TryDecodeMatch(e.Match, wire, ref frame, out _) == MatchDecode.Ok && frame.HasWinner);
        Assert.Equal(0, frame.WinTeam);
        Assert.Equal(ErrorCode.Ok, ann.Command(new RoomCommand { Kind = RoomCommandKind.ReturnToLobby }).Code);
        MatchEnd end = ann.Next(MsgType.MatchEnd).MatchEnd;
        Assert.Equal((MatchEndReason.Finished, true, 0), (end.Reason, end.HasWinner, end.WinTeam));
        // The type keeps saves: Ann's spawn count, in the --saves folder.
        string kept = File.ReadAllText(Directory.GetFiles(Path.Combine(server.Dir, "saves"), "*", SearchOption.AllDirectories).Single());
        Assert.Contains("\"spawns\":", kept);
    }

    /// <summary>A `--match-worker` child of the server.</summary>
    static bool Worker(string proc, int parent)
    {
        // Processes can vanish between listing and reading, so any read failure counts as not a
        // worker.
        try
        {
            // In /proc/<pid>/stat, the text after the ')' that closes the command name begins with
            // a space, so after splitting on spaces, index 1 is the state and index 2 the parent
            // id compared here.
            return File.ReadAllText(proc + "/cmdline").Contains("--match-worker")
                && File.ReadAllText(proc + "/stat").Split(')')[1].Split(' ')[2] == parent.ToString();
        }
        catch (Exception) { return false; }
    }
}
