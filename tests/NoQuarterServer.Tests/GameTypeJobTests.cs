using System.Net;
using GameCommons.CustomContent;
using NoQuarter.Net;
using NoQuarter.Scripting;
using NoQuarter.Server;
using Xunit;

namespace NoQuarterServer.Tests;

/// <summary>A game client made of the project's own peer and codecs: it keeps what the server sends,
/// uploads <see cref="Offering"/> when the server asks for it, and takes every offered download.</summary>
sealed class GameClient : IDisposable
{
    static readonly Hash32 BaseHash = ContentHash.OfBase(ContentSources.LoadBase(Built.Data));
    readonly NetPeer peer = new(new NetConfig { BindAddress = IPAddress.Loopback, ProtocolVersion = 22 });
    readonly NetConnection link;
    readonly List<Envelope> got = new();
    ContentProvider upload;
    ContentNeeder download;
    ushort seq;
    public PackageSnapshot Offering;
    public byte[] Downloaded;

    public GameClient(int port, string name)
    {
        var hello = new Hello { BuildId = "tests", BaseHash = BaseHash, Name = name, PlayerKey = PlayerKey.Derive(Guid.NewGuid().ToByteArray(), name, port) };
        link = peer.Connect(new IPEndPoint(IPAddress.Loopback, port), MessageCodec.EncodeHello(hello));
        Wait(MsgType.ServerWelcome);
    }

    public ushort NextSeq => ++seq;

    public void Send<T>(in T message) where T : struct, INetMessage
        => peer.Send(link, MessageCodec.Encode(message), MessageInfo.Get(message.Type).Delivery);

    /// <summary>The first message of this type (that passes `when`) received so far or within the time; it is taken off the list.</summary>
    public Envelope Wait(MsgType type, Func<Envelope, bool> when = null, int seconds = 30)
    {
        Envelope? found = null;
        Until(() => (found = Taken(type, when)) != null, seconds, "no " + type);
        return found!.Value;
    }

    /// <summary>A message of this type received so far, taken off the list; null when there is none.</summary>
    public Envelope? Taken(MsgType type, Func<Envelope, bool> when = null)
    {
        int at = got.FindIndex(e => e.Type == type && (when == null || when(e)));
        if (at < 0) return null;
        Envelope found = got[at];
        got.RemoveAt(at);
        return found;
    }

    public void Until(Func<bool> done, int seconds = 30, string what = "nothing came")
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < until, $"{what}; got {string.Join(", ", got.GroupBy(e => e.Type).Select(g => g.Key + " x" + g.Count()))}");
            Pump();
        }
    }

    public CommandResult Result(ushort seq) => Wait(MsgType.CommandResult, e => e.CommandResult.Seq == seq).CommandResult;

    void Pump()
    {
        peer.Update();
        while (peer.Poll(out NetEvent e))
        {
            Assert.True(e.Type != NetEventType.Disconnected, "disconnected: " + e.Reason);
            if (e.Type != NetEventType.Data) continue;
            Assert.True(MessageCodec.TryDecode(e.Data, e.Delivery, Side.Client, out Envelope m, out string error), error);
            Content(m);
            got.Add(m);
        }
        peer.Flush();
        Thread.Sleep(2);
    }

    void Content(in Envelope m)
    {
        switch (m.Type)
        {
            case MsgType.ContentWanted:
                upload = new ContentProvider(m.ContentWanted.TransferId, m.ContentWanted.ContentHash, Offering.ToArchive(), (ushort)Offering.Manifest.LuaApi, 0);
                Send(upload.Offer);
                break;
            case MsgType.ContentRequest:
                upload.OnRequest(m.ContentRequest, 0);
                while (upload.TryNextChunk(out ContentChunk chunk)) Send(chunk);
                break;
            case MsgType.ContentCredit:
                upload.OnCredit(m.ContentCredit, 0);
                while (upload.TryNextChunk(out ContentChunk chunk)) Send(chunk);
                break;
            case MsgType.ContentOffer:
                download = new ContentNeeder(m.ContentOffer, 0);
                Send(download.FirstRequest());
                break;
            case MsgType.ContentChunk when download != null:
                Assert.Null(download.OnChunk(m.ContentChunk, 0, out ContentCredit? credit));
                if (credit.HasValue) Send(credit.Value);
                if (!download.Complete) break;
                Downloaded = download.VerifiedBlob();
                Send(new ContentDone { TransferId = m.ContentChunk.TransferId, Status = Downloaded != null ? ContentStatus.Ready : ContentStatus.Failed, Detail = "" });
                download = null;
                break;
        }
    }

    public void Dispose() => peer.Dispose();
}

public class GameTypeJobTests
{
    static GameTypeRef[] List(GameClient client)
    {
        client.Send(new ListGameTypes());
        return client.Wait(MsgType.GameTypeList).GameTypeList.Types;
    }

    /// <summary>Publishes the client's Offering: the result, the validation's final word (if any) and the transfer's end.</summary>
    static (CommandResult Result, ValidationStatus? Verdict, ContentDone Done) Publish(GameClient client)
    {
        ushort seq = client.NextSeq;
        client.Send(new PublishGameType { Seq = seq, ContentHash = client.Offering.Hash });
        CommandResult result = client.Result(seq);
        return (result, client.Taken(MsgType.ValidationStatus, e => e.ValidationStatus.State >= ValidationState.Accepted)?.ValidationStatus,
            client.Wait(MsgType.ContentDone).ContentDone);
    }

    static CommandResult Command(GameClient client, RoomCommand command)
    {
        command.Seq = client.NextSeq;
        client.Send(command);
        return client.Result(command.Seq);
    }

    [Fact]
    public void ListInfoAndReportGameTypes()
    {
        PackageSnapshot package = Built.Package();
        // a curated type: in the store's curated folder before the start
        using var server = new ServerRun(dir => File.WriteAllBytes(
            Directory.CreateDirectory(Path.Combine(dir, "types", "curated")).FullName + "/sprint.nqgt", package.ToArchive()),
            "--gametypes", "{dir}/types");
        using var ann = new GameClient(server.Port, "Ann");

        GameTypeRef[] types = List(ann);
        Assert.Equal(new[] { "Standard", "Sprint" }, types.Select(t => t.Name));
        Assert.Equal(package.Hash, types[1].ContentHash);
        Assert.True(types[1].HasScripts);

        ushort seq = ann.NextSeq;
        ann.Send(new GetGameTypeInfo { Seq = seq, ContentHash = package.Hash });
        GameTypeInfo info = ann.Wait(MsgType.GameTypeInfo, e => e.GameTypeInfo.Seq == seq).GameTypeInfo;
        Assert.Equal(("Sprint", "tests"), (info.GameType.Name, info.GameType.Author));
        Assert.Contains("the match ends after 90 ticks", info.Description);
        seq = ann.NextSeq;
        ann.Send(new GetGameTypeInfo { Seq = seq, ContentHash = Built.Package("readme.md", "another").Hash });
        Assert.Equal(ErrorCode.RoomNotFound, ann.Result(seq).Code);

        seq = ann.NextSeq;
        ann.Send(new ReportGameType { Seq = seq, ContentHash = package.Hash, Reason = ReportReason.Broken, Text = "never ends" });
        Assert.Equal(ErrorCode.Ok, ann.Result(seq).Code);
        string reports = Built.Run("--gametypes", Path.Combine(server.Dir, "types"), "--reports").Output;
        Assert.Contains(package.Hash.ToHex() + "  ''  1 report(s)", reports);
        Assert.Contains("Broken  by Ann (", reports);
        Assert.Contains("): never ends", reports);
    }

    [Fact]
    public void PublishValidatesInAChildStoresUnderThePolicyAndRefusesBrokenOrOversizedTypes()
    {
        using var server = new ServerRun("--gametypes", "{dir}/types", "--gametype-package-kb", "64");
        using var ann = new GameClient(server.Port, "Ann") { Offering = Built.Package() };
        var (result, verdict, done) = Publish(ann);
        Assert.Equal(ErrorCode.Ok, result.Code);
        Assert.Equal(ValidationState.Accepted, verdict?.State);
        Assert.Equal(ContentStatus.Ready, done.Status);
        Assert.Contains(List(ann), t => t.ContentHash == ann.Offering.Hash);
        Assert.True(File.Exists(Path.Combine(server.Dir, "types", "packages", ann.Offering.Hash.ToHex() + ".nqgt")));

        ann.Offering = Built.Package("modes/sprint.lua", "local x = = 1");
        (result, verdict, done) = Publish(ann);
        Assert.Equal(ErrorCode.GameTypeRejected, result.Code);
        Assert.Equal(ValidationState.Rejected, verdict?.State);
        Assert.Contains("modes/sprint.lua", verdict?.Report);
        Assert.Equal((ContentStatus.Failed, ContentCode.Invalid), (done.Status, done.Code));

        ann.Offering = Built.Package("modes/filler.lua", Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(80_000), Base64FormattingOptions.InsertLineBreaks));
        (result, verdict, done) = Publish(ann);
        Assert.Equal(ErrorCode.GameTypeTooLarge, result.Code);
        Assert.Null(verdict);
        Assert.Equal(ContentCode.TooLarge, done.Code);

        // a server that runs only its own types, with its store in memory
        using var curated = new ServerRun("--gametypes-policy", "curated");
        using var bob = new GameClient(curated.Port, "Bob");
        ushort seq = bob.NextSeq;
        bob.Send(new PublishGameType { Seq = seq, ContentHash = Built.Package().Hash });
        Assert.Equal(ErrorCode.UploadsDisabled, bob.Result(seq).Code);
    }

    [Fact]
    public void AnotherClientDownloadsThePublishedTypeByteForByte()
    {
        using var server = new ServerRun("--gametypes", "{dir}/types");
        using var ann = new GameClient(server.Port, "Ann") { Offering = Built.Package() };
        Assert.Equal(ErrorCode.Ok, Publish(ann).Result.Code);

        using var bob = new GameClient(server.Port, "Bob");
        ushort seq = bob.NextSeq;
        bob.Send(new DownloadGameType { Seq = seq, ContentHash = ann.Offering.Hash });
        Assert.Equal(ErrorCode.Ok, bob.Result(seq).Code);
        bob.Until(() => bob.Downloaded != null, what: "no download");
        Assert.Equal(ann.Offering.Hash, bob.Wait(MsgType.ContentOffer).ContentOffer.ContentHash);
        Assert.Equal(ann.Offering.ToArchive(), bob.Downloaded);
        Assert.Equal(ann.Offering.Hash, PackageSnapshot.FromArchive(bob.Downloaded, null, null).Hash);
    }

    [Fact]
    public void ARoomOnAnUploadedTypePlaysItsLuaModeInAMatchWorker()
    {
        using var server = new ServerRun("--gametypes", "{dir}/types");
        using var ann = new GameClient(server.Port, "Ann") { Offering = Built.Package() };
        ushort seq = ann.NextSeq;
        ann.Send(new CreateGame { Seq = seq, Password = "", Settings = new RoomSettings
        {
            Name = "Sprint room", ArenaId = "arena", MatchType = 9, CustomMode = "sprint", ScoreToWin = 5, Lives = 1,
            RespawnSeconds = 3, MaxPlayers = 4, TeamCount = 2, GameType = ann.Offering.Hash,
        } });
        Assert.Equal("Sprint", ann.Wait(MsgType.GameJoined, e => e.GameJoined.Seq == seq).GameJoined.GameType.Name);
        ann.Until(() => ann.Downloaded != null, what: "the room's type never came");
        Assert.Equal(ErrorCode.Ok, Command(ann, new RoomCommand { Kind = RoomCommandKind.SetClass, ClassId = "knight" }).Code);
        Assert.Equal(ErrorCode.Ok, Command(ann, new RoomCommand { Kind = RoomCommandKind.JoinSlot, Slot = RoomSlot.FirstTeam }).Code);
        Assert.Equal(ErrorCode.Ok, Command(ann, new RoomCommand { Kind = RoomCommandKind.AddBot, Slot = RoomSlot.FirstTeam + 1, ClassId = "archer" }).Code);
        Assert.Equal(ErrorCode.Ok, Command(ann, new RoomCommand { Kind = RoomCommandKind.StartMatch }).Code);

        MatchWire wire = MatchWire.For(ann.Wait(MsgType.MatchStart).MatchStart, GameTypeContent.Load(ContentSources.LoadBase(Built.Data), ann.Offering).Index);
        Assert.Contains(Directory.GetDirectories("/proc"), d => Worker(d, server.Process.Id));
        // The mode gives Red the match at its 90th tick of play; the room shows the win for a minute unless the host ends it.
        var frame = new WorldFrame { Kind = FrameKind.Full };
        ann.Wait(MsgType.SnapshotFull, e => MessageCodec.TryDecodeMatch(e.Match, wire, ref frame, out _) == MatchDecode.Ok && frame.HasWinner);
        Assert.Equal(0, frame.WinTeam);
        Assert.Equal(ErrorCode.Ok, Command(ann, new RoomCommand { Kind = RoomCommandKind.ReturnToLobby }).Code);
        MatchEnd end = ann.Wait(MsgType.MatchEnd).MatchEnd;
        Assert.Equal((MatchEndReason.Finished, true, 0), (end.Reason, end.HasWinner, end.WinTeam));
    }

    /// <summary>A `--match-worker` child of the server.</summary>
    static bool Worker(string proc, int parent)
    {
        try
        {
            return File.ReadAllText(proc + "/cmdline").Contains("--match-worker")
                && File.ReadAllText(proc + "/stat").Split(')')[1].Split(' ')[2] == parent.ToString();
        }
        catch (Exception) { return false; }
    }
}
