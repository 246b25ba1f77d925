using GameCommons.CustomContent;
using NoQuarter.Net;
using NoQuarter.Server;
using Xunit;

namespace NoQuarterServer.Tests;

/// <summary>Jobs 7 to 12: a client against the server as the program starts it, on 127.0.0.1.</summary>
public class ClientJobTests
{
    [Fact]
    public void ConnectWelcomesCountsAndRefusesAWrongVersionAWrongContentAndAFullServer()
    {
        using var server = new TestServer("--max-connections", "2", "--server-name", "Test Hall", "--motd", "Be kind");
        var ann = server.Connect("Ann");
        Assert.Equal("Ann", ann.Welcome.Name);
        Assert.Equal("Test Hall", ann.Welcome.ServerName);
        Assert.Equal("Be kind", ann.Welcome.Motd);
        Assert.Equal(1, ann.Next(MsgType.OnlineCount).OnlineCount.Players);

        var stale = server.Connect("Old", c => c.Net.ProtocolVersion = Protocol.WireVersion - 1);
        Assert.Equal(Reasons.Version, Reasons.CodeOf(stale.Refused));
        var modded = server.Connect("Mod", c => c.Hello.BaseHash = Hash32.FromPrefix(1));
        Assert.Equal("content: server test", modded.Refused);

        var bob = server.Connect("Bob");
        Assert.NotEqual(ann.Welcome.PlayerId, bob.Welcome.PlayerId);
        Assert.Equal(2, ann.Next(MsgType.OnlineCount).OnlineCount.Players);
        var third = server.Connect("Cid");
        Assert.Equal(Reasons.Full, Reasons.CodeOf(third.Refused));
        Assert.Equal(2, server.Host.Sessions.Count);
    }

    [Fact]
    public void ChatReachesTheLobbyAndTheRoomFiltersBadWordsAndSendsHistoryOnJoin()
    {
        string words = WordList("darn");
        using var server = new TestServer("--chat-history", "2", "--bad-words", words);
        File.Delete(words);
        var ann = server.Connect("Ann");
        var bob = server.Connect("Bob");
        ann.Send(new ChatSend { Channel = ChatChannel.General, Text = "hello all" });
        Assert.Equal(ann.Welcome.PlayerId, Line(bob, ChatChannel.General, "hello all").FromPlayerId);
        ann.Send(new ChatSend { Channel = ChatChannel.General, Text = "a darn fine day" });
        Assert.Equal("Ann", Line(bob, ChatChannel.General, "a **** fine day").Name);

        // The history a newcomer gets is the last two lines.
        var cid = server.Connect("Cid");
        var history = cid.Next(MsgType.ChatLines).ChatLines.Lines;
        Assert.Equal(new[] { "hello all", "a **** fine day" }, history.Select(l => l.Text));

        Assert.Equal(ErrorCode.Ok, Create(server, ann, "Room chat"));
        ann.Send(new ChatSend { Channel = ChatChannel.Game, Text = "room only" });
        Line(ann, ChatChannel.Game, "room only");
        Join(bob, ann);
        // Joining sends the room's history.
        Line(bob, ChatChannel.Game, "room only");
        bob.Send(new ChatSend { Channel = ChatChannel.Game, Text = "hi room" });
        Assert.Equal("Bob", Line(ann, ChatChannel.Game, "hi room").Name);
        server.Wait(0.2);
        Assert.DoesNotContain(cid.Inbox, m => m.Type == MsgType.ChatLines && m.ChatLines.Channel == ChatChannel.Game);
        cid.Send(new ChatSend { Channel = ChatChannel.Game, Text = "me too" });
        Assert.Equal(ChatLineKind.Error, Line(cid, ChatChannel.General, "You're not in a game.").Kind);
    }

    [Fact]
    public void TheDirectoryListsTheRoomsAndQuickMatchTakesAPlayerToAnOpenOne()
    {
        using var server = new TestServer();
        var ann = server.Connect("Ann");
        var bob = server.Connect("Bob");
        var cid = server.Connect("Cid");
        Assert.Equal(ErrorCode.Ok, Create(server, ann, "Locked", "pw"));
        // One create per address every 10 s.
        Assert.Equal(ErrorCode.TooSoon, Create(server, bob, "Open"));
        server.Wait(10);
        Assert.Equal(ErrorCode.Ok, Create(server, bob, "Open"));

        cid.Send(new ListGames());
        var list = cid.Next(MsgType.GameList).GameList;
        Assert.Equal(2, list.Total);
        Assert.Equal(new[] { ("Locked", "Ann", true, 1), ("Open", "Bob", false, 1) },
            list.Rooms.Select(r => (r.Name, r.HostName, r.HasPassword, r.Players)));

        cid.Send(new QuickMatch { Seq = cid.NextSeq() });
        Assert.Equal(bob.RoomId, cid.Next(MsgType.GameJoined).GameJoined.RoomId);
        var dan = server.Connect("Dan");
        server.Wait(GamePages.MaxAgeSeconds);
        dan.Send(new ListGames());
        Assert.Equal(2, dan.Next(MsgType.GameList).GameList.Rooms.Single(r => r.Name == "Open").Players);
    }

    [Fact]
    public void RoomsTakeSettingsAndAPasswordAndTellTheirMembersWhoJoinsAndLeaves()
    {
        using var server = new TestServer();
        var ann = server.Connect("Ann");
        var bob = server.Connect("Bob");
        var cid = server.Connect("Cid");
        RoomSettings settings = ServerRig.Settings(server.Content);
        settings.Name = "Secret";
        settings.ScoreToWin = 5;
        settings.MaxPlayers = 4;
        ann.Send(new CreateGame { Seq = ann.NextSeq(), Settings = settings, Password = "pw" });
        Assert.True(ann.Next(MsgType.GameJoined).GameJoined.IsHost);
        var state = ann.Next(MsgType.RoomState).RoomState;
        Assert.Equal(("Secret", 5, 4, true, ann.Welcome.PlayerId),
            (state.Settings.Name, state.Settings.ScoreToWin, state.Settings.MaxPlayers, state.HasPassword, state.HostPlayerId));

        var wrong = new JoinGame { Seq = bob.NextSeq(), RoomId = ann.RoomId, Password = "nope" };
        bob.Send(in wrong);
        Assert.Equal(ErrorCode.WrongPassword, bob.ResultOf(wrong.Seq).Code);
        // One join per address every 2 s.
        server.Wait(2);
        Assert.False(Join(bob, ann, "pw").IsHost);
        Assert.Equal(ann.RoomId, bob.RoomId);
        foreach (var member in new[] { ann, bob })
            member.Next(MsgType.RoomState, m => m.RoomState.Players.Select(p => p.Name).SequenceEqual(new[] { "Ann", "Bob" }));

        bob.Send(new LeaveGame());
        Assert.Equal(GameLeftReason.Left, bob.Next(MsgType.GameLeft).GameLeft.Reason);
        ann.Next(MsgType.RoomState, m => m.RoomState.Players.Length == 1);
        ann.Send(new LeaveGame());
        ann.Next(MsgType.GameLeft);
        server.Pump();
        Assert.Empty(server.Host.Directory.Rooms);
        Assert.DoesNotContain(cid.Inbox, m => m.Type is MsgType.RoomState or MsgType.GameJoined or MsgType.GameLeft);
    }

    [Fact]
    public void AStandardMatchRunsFromStartToEnd()
    {
        using var server = new TestServer("--lag-comp", "on", "--prediction", "on");
        var ann = server.Connect("Ann");
        var bob = server.Connect("Bob");
        var cid = server.Connect("Cid");
        Assert.Equal(ErrorCode.Ok, Create(server, ann, "Duel"));
        server.Wait(2);
        Join(bob, ann);
        var classes = server.Content.PlayableClasses;
        Ok(ann, new RoomCommand { Kind = RoomCommandKind.SetClass, ClassId = classes[0] });
        Ok(ann, new RoomCommand { Kind = RoomCommandKind.JoinSlot, Slot = 2 });
        Ok(bob, new RoomCommand { Kind = RoomCommandKind.SetClass, ClassId = classes[^1] });
        Ok(bob, new RoomCommand { Kind = RoomCommandKind.JoinSlot, Slot = 3 });
        Ok(bob, new RoomCommand { Kind = RoomCommandKind.SetReady, Ready = true });
        Ok(ann, new RoomCommand { Kind = RoomCommandKind.StartMatch });

        var start = ann.Next(MsgType.MatchStart).MatchStart;
        Assert.Equal(ann.Welcome.PlayerId, start.YourPlayerId);
        Assert.Equal(new[] { "Ann", "Bob" }, start.Roster.Select(r => r.Name));
        Assert.True(start.PredictAllowed);
        bob.Next(MsgType.MatchStart);
        var first = ann.Decode(ann.Next(MsgType.SnapshotFull), new WorldFrame { Kind = FrameKind.Full });
        Assert.NotEqual(0, first.OwnFighterId);
        float x0 = first.Entities[first.IndexOfEntity(first.OwnFighterId)].X;

        // Input: run right through the round's start and a second more, predicting in full, with a
        // view lag the server rewinds by.
        for (uint seq = 1; seq <= NoQuarter.Model.Match.RoundStartTicks + 60; seq++)
        {
            var sample = new InputSample { MoveX = 1, AimX = x0 + 100, AimY = 750, ViewLag = 8 };
            ann.SendMatch(new Input { NewestSeq = seq, PredMode = PredMode.Full, Frames = new[] { sample } });
            server.Pump();
        }
        var runner = (MatchRunner)server.Host.Directory.Rooms.Single().Runner;
        Assert.Same(runner.LagCompensation, runner.Simulation.World.HitBoxSource);
        Assert.True(runner.LagCompensation.RewindOf(ann.Welcome.PlayerId) > 0);
        ann.Inbox.RemoveAll(m => m.Type == MsgType.SnapshotFull);
        var later = ann.Decode(ann.Next(MsgType.SnapshotFull), new WorldFrame { Kind = FrameKind.Full });
        Assert.True(later.Entities[later.IndexOfEntity(later.OwnFighterId)].X > x0 + 50);
        Assert.True(later.AckInputSeq > 0);
        var prediction = ann.Decode(ann.Next(MsgType.PredictionState), new PredictionState());
        Assert.Equal(first.OwnFighterId, prediction.OwnFighterId);
        ann.Decode(ann.Next(MsgType.OwnState), new OwnStateMessage());
        // Bob sent no prediction: snapshots only.
        Assert.DoesNotContain(bob.Inbox, m => m.Type is MsgType.PredictionState or MsgType.OwnState);

        // A spectator joins the running match and is sent it.
        server.Wait(2);
        Join(cid, ann, asSpectator: true);
        Assert.Equal(cid.Welcome.PlayerId, cid.Next(MsgType.MatchStart).MatchStart.YourPlayerId);
        cid.Next(MsgType.SnapshotFull);

        Ok(ann, new RoomCommand { Kind = RoomCommandKind.ReturnToLobby });
        foreach (var member in new[] { ann, bob, cid })
        {
            var end = member.Next(MsgType.MatchEnd).MatchEnd;
            Assert.Equal((start.MatchSerial, MatchEndReason.Aborted, false), (end.MatchSerial, end.Reason, end.HasWinner));
            member.Next(MsgType.RoomState, m => m.RoomState.Phase == RoomPhase.Lobby);
        }
    }

    static void Ok(TestClient client, RoomCommand command)
    {
        var result = client.Command(command);
        Assert.True(result.Code == ErrorCode.Ok, $"{command.Kind}: {result.Code} {result.Detail}");
    }

    /// <summary>A word list file in the plain format.</summary>
    static string WordList(params string[] words)
    {
        string path = Path.Combine(Path.GetTempPath(), "nq-words-" + Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllLines(path, words);
        return path;
    }

    /// <summary>Waits for the chat line with this text on this channel.</summary>
    static ChatLine Line(TestClient client, ChatChannel channel, string text) => client.Next(MsgType.ChatLines,
        m => m.ChatLines.Channel == channel && m.ChatLines.Lines.Any(l => l.Text == text)).ChatLines.Lines.First(l => l.Text == text);

    /// <summary>Creates a Standard room with the test settings; the create's result code.</summary>
    static ErrorCode Create(TestServer server, TestClient host, string name, string password = "")
    {
        RoomSettings settings = ServerRig.Settings(server.Content);
        settings.Name = name;
        var create = new CreateGame { Seq = host.NextSeq(), Settings = settings, Password = password };
        host.Send(in create);
        host.Until(() => host.Has(MsgType.GameJoined) || host.Has(MsgType.CommandResult));
        return host.Has(MsgType.GameJoined) ? ErrorCode.Ok : host.ResultOf(create.Seq).Code;
    }

    /// <summary>Joins the room this host is in.</summary>
    static GameJoined Join(TestClient guest, TestClient host, string password = "", bool asSpectator = false)
    {
        guest.Send(new JoinGame { Seq = guest.NextSeq(), RoomId = host.RoomId, Password = password, AsSpectator = asSpectator });
        return guest.Next(MsgType.GameJoined).GameJoined;
    }
}
