/*
 * Drives a server through TestServer clients and checks each job from the outside: the welcome and
 * the refusals at connect, lobby and room chat, the room directory and quick match, room settings
 * and membership, the room commands, and a whole custom-mode match. Each test builds its own
 * TestServer from command-line style options and disposes of it at the end. Clients come from
 * server.Connect and read their inbox with Next, which takes the next message of a type,
 * optionally one that matches a predicate. The helpers at the end wrap the send-then-wait pairs
 * the tests repeat. Create and Join stamp each request with the client's next sequence number, so
 * a refusal can be matched to its request through ResultOf.
 */
using GameCommons.CustomContent;
using NoQuarter.Net;
using NoQuarter.Scripting;
using NoQuarter.Server;
using Xunit;

namespace NoQuarterServer.Tests;

/// <summary>Jobs 7 to 12: a client against the server as the program starts it, on 127.0.0.1.</summary>
public class ClientJobTests
{
    /// <summary>
    /// With at most two connections, Ann and Bob fill the server and Cid is refused as full. The
    /// stale and modded clients are refused at their hello and take no place, as the final count of
    /// two sessions shows.
    /// </summary>
    [Fact]
    public void ConnectWelcomesCountsAndRefusesAWrongVersionAWrongContentAndAFullServer()
    {
        using var server = new TestServer("--max-connections", "2", "--server-name", "Test Hall", "--motd", "Be kind");
        var ann = server.Connect("Ann");
        Assert.Equal("Ann", ann.Welcome.Name);
        Assert.Equal("Test Hall", ann.Welcome.ServerName);
        Assert.Equal("Be kind", ann.Welcome.Motd);
        // Ann's own connection is counted, so the first OnlineCount she sees is 1.
        Assert.Equal(1, ann.Next(MsgType.OnlineCount).OnlineCount.Players);

        // The setup callback changes the client before its hello. A protocol version one below the
        // wire version is refused with the Version reason code.
        var stale = server.Connect("Old", c => c.Net.ProtocolVersion = Protocol.WireVersion - 1);
        Assert.Equal(Reasons.Version, Reasons.CodeOf(stale.Refused));
        // A base hash that differs from the server's content is refused, and the refusal text
        // names the server's content.
        var modded = server.Connect("Mod", c => c.Hello.BaseHash = Hash32.FromPrefix(1));
        Assert.Equal("content: server test", modded.Refused);

        var bob = server.Connect("Bob");
        // Player ids come from the session table's allocator, so two live sessions never hold the
        // same one.
        Assert.NotEqual(ann.Welcome.PlayerId, bob.Welcome.PlayerId);
        // Bob's arrival sends Ann a fresh count.
        Assert.Equal(2, ann.Next(MsgType.OnlineCount).OnlineCount.Players);
        var third = server.Connect("Cid");
        Assert.Equal(Reasons.Full, Reasons.CodeOf(third.Refused));
        // Refused clients leave no session behind.
        Assert.Equal(2, server.Host.Sessions.Count);
    }

    [Fact]
    public void ChatReachesTheLobbyAndTheRoomFiltersBadWordsAndSendsHistoryOnJoin()
    {
        // The word list is deleted as soon as the server has started. Filtering still works
        // afterwards, so the list is read at startup.
        string words = Built.WordList("darn");
        using var server = new TestServer("--chat-history", "2", "--bad-words", words);
        File.Delete(words);
        var ann = server.Connect("Ann");
        var bob = server.Connect("Bob");
        ann.Send(new ChatSend { Channel = ChatChannel.General, Text = "hello all" });
        // Bob, still in the lobby, gets Ann's general line stamped with her player id.
        Assert.Equal(ann.Welcome.PlayerId, Line(bob, ChatChannel.General, "hello all").FromPlayerId);
        ann.Send(new ChatSend { Channel = ChatChannel.General, Text = "a darn fine day" });
        // The listed word is masked with one asterisk per letter: "darn" becomes "****".
        Assert.Equal("Ann", Line(bob, ChatChannel.General, "a **** fine day").Name);

        // The history a newcomer gets is the last two lines.
        var cid = server.Connect("Cid");
        // Cid's first ChatLines is the history, kept to the last two general lines by
        // --chat-history 2.
        var history = cid.Next(MsgType.ChatLines).ChatLines.Lines;
        Assert.Equal(new[] { "hello all", "a **** fine day" }, history.Select(l => l.Text));

        Assert.Equal(ErrorCode.Ok, Create(server, ann, "Room chat"));
        ann.Send(new ChatSend { Channel = ChatChannel.Game, Text = "room only" });
        // The sender also gets her own room line back.
        Line(ann, ChatChannel.Game, "room only");
        // Join is called without a password because the room made by Create has none.
        Join(bob, ann);
        // Joining sends the room's history.
        Line(bob, ChatChannel.Game, "room only");
        bob.Send(new ChatSend { Channel = ChatChannel.Game, Text = "hi room" });
        Assert.Equal("Bob", Line(ann, ChatChannel.Game, "hi room").Name);
        server.Wait(0.2);
        // Cid is still in the lobby, so none of the game-channel lines reach him. The short wait
        // gives any stray message time to arrive before the check.
        Assert.DoesNotContain(cid.Inbox, m => m.Type == MsgType.ChatLines && m.ChatLines.Channel == ChatChannel.Game);
        cid.Send(new ChatSend { Channel = ChatChannel.Game, Text = "me too" });
        // Game-channel chat from someone outside a room comes back to the sender alone, as an
        // Error line on the general channel.
        Assert.Equal(ChatLineKind.Error, Line(cid, ChatChannel.General, "You're not in a game.").Kind);
    }

    [Fact]
    public void TheDirectoryListsTheRoomsAndQuickMatchTakesAPlayerToAnOpenOne()
    {
        using var server = new TestServer();
        var ann = server.Connect("Ann");
        var bob = server.Connect("Bob");
        var cid = server.Connect("Cid");
        // This room is locked with the password "pw".
        Assert.Equal(ErrorCode.Ok, Create(server, ann, "Locked", "pw"));
        // One create per address every 10 s.
        Assert.Equal(ErrorCode.TooSoon, Create(server, bob, "Open"));
        // Waiting out the 10 s window lets Bob's create through.
        server.Wait(10);
        Assert.Equal(ErrorCode.Ok, Create(server, bob, "Open"));

        cid.Send(new ListGames());
        var list = cid.Next(MsgType.GameList).GameList;
        // Both rooms are listed. Only Locked has a password, and each holds just its host.
        Assert.Equal(2, list.Total);
        Assert.Equal(new[] { ("Locked", "Ann", true, 1), ("Open", "Bob", false, 1) },
            list.Rooms.Select(r => (r.Name, r.HostName, r.HasPassword, r.Players)));

        // Quick match puts Cid in Bob's open room, not the password-locked one.
        cid.Send(new QuickMatch { Seq = cid.NextSeq() });
        Assert.Equal(bob.RoomId, cid.Next(MsgType.GameJoined).GameJoined.RoomId);
        var dan = server.Connect("Dan");
        // Dan lists only after GamePages.MaxAgeSeconds have passed, so the count he reads reflects
        // Cid's join: Open shows 2 players.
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
        // The creator is the host, and the first RoomState echoes the settings, the password flag
        // and Ann as host.
        Assert.True(ann.Next(MsgType.GameJoined).GameJoined.IsHost);
        var state = ann.Next(MsgType.RoomState).RoomState;
        Assert.Equal(("Secret", 5, 4, true, ann.Welcome.PlayerId),
            (state.Settings.Name, state.Settings.ScoreToWin, state.Settings.MaxPlayers, state.HasPassword, state.HostPlayerId));

        var wrong = new JoinGame { Seq = bob.NextSeq(), RoomId = ann.RoomId, Password = "nope" };
        bob.Send(in wrong);
        // The wrong password is refused, and the refusal is found by the request's sequence
        // number.
        Assert.Equal(ErrorCode.WrongPassword, bob.ResultOf(wrong.Seq).Code);
        // One join per address every 2 s.
        server.Wait(2);
        // With the right password Bob joins as a plain member of Ann's room.
        Assert.False(Join(bob, ann, "pw").IsHost);
        Assert.Equal(ann.RoomId, bob.RoomId);
        // Both members end up seeing the roster as Ann, then Bob, in join order.
        foreach (var member in new[] { ann, bob })
            member.Next(MsgType.RoomState, m => m.RoomState.Players.Select(p => p.Name).SequenceEqual(new[] { "Ann", "Bob" }));

        bob.Send(new LeaveGame());
        // The one who leaves gets GameLeft with the Left reason, and Ann's state drops to one
        // player.
        Assert.Equal(GameLeftReason.Left, bob.Next(MsgType.GameLeft).GameLeft.Reason);
        ann.Next(MsgType.RoomState, m => m.RoomState.Players.Length == 1);
        ann.Send(new LeaveGame());
        ann.Next(MsgType.GameLeft);
        // Once the last member has left, one more pump lets the server drop the empty room from
        // the directory.
        server.Pump();
        Assert.Empty(server.Host.Directory.Rooms);
        // Cid never joined, so no room traffic reached him.
        Assert.DoesNotContain(cid.Inbox, m => m.Type is MsgType.RoomState or MsgType.GameJoined or MsgType.GameLeft);
    }

    [Fact]
    public void RoomCommandsChangeTheRoomForTheHostAndRefuseOthers()
    {
        using var server = new TestServer();
        var ann = server.Connect("Ann");
        var bob = server.Connect("Bob");
        var cid = server.Connect("Cid");
        Assert.Equal(ErrorCode.Ok, Create(server, ann, "Commands"));
        server.Wait(2);
        Join(bob, ann);
        server.Wait(2);
        Join(cid, ann);
        // These ids are kept for the commands that target another player.
        ushort bobId = bob.Welcome.PlayerId, cidId = cid.Welcome.PlayerId;
        var classes = server.Content.PlayableClasses;

        // Class, slot and ready are each member's own; the rest is the host's.
        Assert.Equal(ErrorCode.NotHost, bob.Command(new RoomCommand { Kind = RoomCommandKind.AddTeam, Team = 2 }).Code);
        // An unknown class id is refused with InvalidClass.
        Assert.Equal(ErrorCode.InvalidClass, bob.Command(new RoomCommand { Kind = RoomCommandKind.SetClass, ClassId = "dragon" }).Code);
        Ok(bob, new RoomCommand { Kind = RoomCommandKind.SetClass, ClassId = classes[0] });
        // As this test uses slots, slot 2 onward holds the teams in order. Slot 4 only becomes
        // usable once a third team is added.
        Ok(bob, new RoomCommand { Kind = RoomCommandKind.JoinSlot, Slot = 3 });
        Ok(bob, new RoomCommand { Kind = RoomCommandKind.SetReady, Ready = true });
        Ok(ann, new RoomCommand { Kind = RoomCommandKind.SetClass, ClassId = classes[^1] });
        Ok(ann, new RoomCommand { Kind = RoomCommandKind.JoinSlot, Slot = 2 });
        var state = Latest(bob);
        // Bob's class, slot and ready flag show in the state every member gets.
        Assert.Equal((classes[0], 3, true), state.Players.Where(p => p.PlayerId == bobId).Select(p => (p.ClassId, p.Slot, p.Ready)).Single());

        // Teams: a third one, locked, then gone again; the host moves a player.
        Ok(ann, new RoomCommand { Kind = RoomCommandKind.AddTeam, Team = 2 });
        Ok(ann, new RoomCommand { Kind = RoomCommandKind.LockTeams, Locked = true });
        // Locked teams stop members from moving themselves.
        Assert.Equal(ErrorCode.TeamLocked, cid.Command(new RoomCommand { Kind = RoomCommandKind.JoinSlot, Slot = 4 }).Code);
        // The host can still move a player while the teams are locked.
        Ok(ann, new RoomCommand { Kind = RoomCommandKind.MovePlayer, PlayerId = cidId, Slot = 4 });
        // 0b111 is teams 0, 1 and 2 in TeamOrder's bit set, and the teams are locked.
        Assert.Equal((0b111, true), (Latest(cid).ActiveTeams, Latest(cid).TeamsLocked));
        Ok(ann, new RoomCommand { Kind = RoomCommandKind.RemoveTeam, Team = 2 });
        Ok(ann, new RoomCommand { Kind = RoomCommandKind.LockTeams, Locked = false });
        // Removing the third team leaves Cid, who was on it, at slot 0. Unlocking also shows in
        // the state.
        Assert.Equal((0, false), (Latest(cid).Players.Single(p => p.PlayerId == cidId).Slot, Latest(cid).TeamsLocked));

        // Bots, and the settings.
        Ok(ann, new RoomCommand { Kind = RoomCommandKind.AddBot, Slot = 3, ClassId = "" });
        // The bot is found by IsBot because its player id is not known beforehand.
        var bot = Latest(ann).Players.Single(p => p.IsBot);
        Ok(ann, new RoomCommand { Kind = RoomCommandKind.SetBotClass, PlayerId = bot.PlayerId, ClassId = classes[0] });
        Ok(ann, new RoomCommand { Kind = RoomCommandKind.Kick, PlayerId = bot.PlayerId });
        Assert.DoesNotContain(Latest(ann).Players, p => p.IsBot);
        var settings = Latest(ann).Settings;
        settings.ScoreToWin = 7;
        // PasswordMode.Keep leaves the room's password unchanged while the other settings are
        // replaced.
        Ok(ann, new RoomCommand { Kind = RoomCommandKind.UpdateSettings, Settings = settings, PasswordMode = PasswordMode.Keep });
        Assert.Equal(7, Latest(bob).Settings.ScoreToWin);

        // Start, cancel the countdown, start again, and return to the lobby from the match.
        Ok(cid, new RoomCommand { Kind = RoomCommandKind.JoinSlot, Slot = 1 });
        Ok(ann, new RoomCommand { Kind = RoomCommandKind.StartMatch });
        // Starting goes to a countdown of 3 seconds rather than straight into the match.
        Assert.Equal((RoomPhase.Countdown, 3), (Latest(bob).Phase, Latest(bob).CountdownSeconds));
        Ok(ann, new RoomCommand { Kind = RoomCommandKind.CancelCountdown });
        Assert.Equal(RoomPhase.Lobby, Latest(bob).Phase);
        Ok(ann, new RoomCommand { Kind = RoomCommandKind.StartMatch });
        bob.Next(MsgType.MatchStart);
        Ok(ann, new RoomCommand { Kind = RoomCommandKind.ReturnToLobby });
        // Returning to the lobby while a match runs ends it with the Aborted reason.
        Assert.Equal(MatchEndReason.Aborted, bob.Next(MsgType.MatchEnd).MatchEnd.Reason);

        // Host transfer, then a kick by the new host.
        Ok(ann, new RoomCommand { Kind = RoomCommandKind.TransferHost, PlayerId = bobId });
        Assert.Equal(bobId, Latest(ann).HostPlayerId);
        // After the transfer, Ann no longer has the host's rights.
        Assert.Equal(ErrorCode.NotHost, ann.Command(new RoomCommand { Kind = RoomCommandKind.Kick, PlayerId = cidId }).Code);
        Ok(bob, new RoomCommand { Kind = RoomCommandKind.Kick, PlayerId = cidId });
        // The kicked member is told with the Kicked reason.
        Assert.Equal(GameLeftReason.Kicked, cid.Next(MsgType.GameLeft).GameLeft.Reason);
        Assert.DoesNotContain(Latest(ann).Players, p => p.PlayerId == cidId);
    }

    /// <summary>The newest RoomState this client has, after the server's next flush.</summary>
    static RoomState Latest(TestClient client)
    {
        // The condition never holds, so Until runs for its whole 3 s limit instead of stopping at
        // the first message, and RoomStates that arrive later are not missed.
        client.Until(() => false, 3);
        return client.Room;
    }

    [Fact]
    public void AStandardMatchRunsFromStartToEnd()
    {
        // The base content with a mode of its own (UI and commands) and a static object in the arena.
        string data = Directory.CreateTempSubdirectory("nq-data-").FullName;
        try
        {
            Built.CopyInto(Built.Data, data);
            // The duel files are copied over the base data, and files with the same path replace
            // the base ones.
            Built.CopyInto(Path.Combine(AppContext.BaseDirectory, "TestData", "duel"), data);
            PlayAMatch(data);
        }
        finally { Directory.Delete(data, true); }
    }

    static void PlayAMatch(string data)
    {
        // Lag compensation and prediction are switched on for the checks on LagCompensation,
        // PredictAllowed and PredictionState.
        using var server = new TestServer("--data", data, "--lag-comp", "on", "--prediction", "on");
        var ann = server.Connect("Ann");
        var bob = server.Connect("Bob");
        var cid = server.Connect("Cid");
        RoomSettings settings = ServerRig.Settings(server.Content);
        // A Custom match type names its mode, here the "duel" mode from the copied data.
        settings.MatchType = (int)NoQuarter.Model.MatchType.Custom;
        settings.CustomMode = "duel";
        Assert.Equal(ErrorCode.Ok, Create(server, ann, "Duel", settings: settings));
        server.Wait(2);
        Join(bob, ann);
        var classes = server.Content.PlayableClasses;
        Ok(ann, new RoomCommand { Kind = RoomCommandKind.SetClass, ClassId = classes[0] });
        // Ann on slot 2 and Bob on slot 3 puts them on different teams.
        Ok(ann, new RoomCommand { Kind = RoomCommandKind.JoinSlot, Slot = 2 });
        Ok(bob, new RoomCommand { Kind = RoomCommandKind.SetClass, ClassId = classes[^1] });
        Ok(bob, new RoomCommand { Kind = RoomCommandKind.JoinSlot, Slot = 3 });
        Ok(bob, new RoomCommand { Kind = RoomCommandKind.SetReady, Ready = true });
        Ok(ann, new RoomCommand { Kind = RoomCommandKind.StartMatch });

        var start = ann.Next(MsgType.MatchStart).MatchStart;
        // PredictAllowed is true because the server runs with --prediction on.
        Assert.Equal((ann.Welcome.PlayerId, "duel", true), (start.YourPlayerId, start.CustomMode, start.PredictAllowed));
        Assert.Equal(new[] { "Ann", "Bob" }, start.Roster.Select(r => r.Name));
        // Exactly one static record: the arena's static object from the duel data.
        Assert.Single(ann.Decode(ann.Next(MsgType.MatchStatics), new MatchStatics()).Records);
        bob.Next(MsgType.MatchStart);
        // A nonzero OwnFighterId means Ann has a fighter, and its X is the start point for the
        // movement check.
        var first = ann.Decode(ann.Next(MsgType.SnapshotFull), new WorldFrame { Kind = FrameKind.Full });
        Assert.NotEqual(0, first.OwnFighterId);
        float x0 = first.Entities[first.IndexOfEntity(first.OwnFighterId)].X;

        // Input: run right through the round's start and a second more, predicting in full, with a
        // view lag the server rewinds by.
        for (uint seq = 1; seq <= NoQuarter.Model.Match.RoundStartTicks + 60; seq++)
        {
            // Each input carries one sample: move right, aim ahead of the start point, with a view
            // lag of 8 for lag compensation to rewind by. The sequence number counts up so the
            // server can acknowledge the newest input.
            var sample = new InputSample { MoveX = 1, AimX = x0 + 100, AimY = 750, ViewLag = 8 };
            ann.SendMatch(new Input { NewestSeq = seq, PredMode = PredMode.Full, Frames = new[] { sample } });
            // The server is pumped once for each input sent.
            server.Pump();
        }
        var runner = (MatchRunner)server.Host.Directory.Rooms.Single().Runner;
        // With --lag-comp on, the world takes its hit boxes from the runner's lag compensation.
        Assert.Same(runner.LagCompensation, runner.Simulation.World.HitBoxSource);
        Assert.True(runner.LagCompensation.RewindOf(ann.Welcome.PlayerId) > 0);
        // Older full snapshots are dropped, so the next one is from after the run.
        ann.Inbox.RemoveAll(m => m.Type == MsgType.SnapshotFull);
        var later = ann.Decode(ann.Next(MsgType.SnapshotFull), new WorldFrame { Kind = FrameKind.Full });
        // Ann's fighter has moved more than 50 units to the right of where it started.
        Assert.True(later.Entities[later.IndexOfEntity(later.OwnFighterId)].X > x0 + 50);
        Assert.True(later.AckInputSeq > 0);
        // Ann sent PredMode.Full, so she also gets a PredictionState for her own fighter, followed
        // by an OwnState.
        var prediction = ann.Decode(ann.Next(MsgType.PredictionState), new PredictionState());
        Assert.Equal(first.OwnFighterId, prediction.OwnFighterId);
        ann.Decode(ann.Next(MsgType.OwnState), new OwnStateMessage());
        // Bob sent no prediction: snapshots only.
        Assert.DoesNotContain(bob.Inbox, m => m.Type is MsgType.PredictionState or MsgType.OwnState);

        // The mode's UI, and a command that writes to it.
        Assert.Equal("fight", UiValue(ann, "status").Text);
        // A ModeCommand carries the current match serial; "say" writes its argument to the "said"
        // entry.
        ann.Send(new ModeCommand { MatchSerial = start.MatchSerial, Command = "say", Arg = "hi" });
        Assert.Equal("hi", UiValue(ann, "said").Text);

        // A spectator joins the running match and is sent it.
        server.Wait(2);
        // A spectator joining mid-match gets its own MatchStart and then a full snapshot.
        Join(cid, ann, asSpectator: true);
        Assert.Equal(cid.Welcome.PlayerId, cid.Next(MsgType.MatchStart).MatchStart.YourPlayerId);
        cid.Decode(cid.Next(MsgType.SnapshotFull), new WorldFrame { Kind = FrameKind.Full });

        // Ann's team wins; the host takes the room back to the lobby and everyone gets the end.
        ann.Send(new ModeCommand { MatchSerial = start.MatchSerial, Command = "win", Arg = "" });
        // Waits until a full snapshot reports a winner before the host returns the room to the
        // lobby.
        ann.Until(() => ann.Has(MsgType.SnapshotFull, m => ann.Decode(m, new WorldFrame { Kind = FrameKind.Full }).HasWinner));
        Ok(ann, new RoomCommand { Kind = RoomCommandKind.ReturnToLobby });
        foreach (var member in new[] { ann, bob, cid })
        {
            var end = member.Next(MsgType.MatchEnd).MatchEnd;
            // Every member, the spectator included, gets the same end: Finished, won by team 0,
            // the team of Ann's slot 2.
            Assert.Equal((start.MatchSerial, MatchEndReason.Finished, true, 0), (end.MatchSerial, end.Reason, end.HasWinner, end.WinTeam));
            member.Next(MsgType.RoomState, m => m.RoomState.Phase == RoomPhase.Lobby);
        }
    }

    /// <summary>Waits for a ModeUi that sets this key; its value.</summary>
    static HudValue UiValue(TestClient client, string key) => client.Next(MsgType.ModeUi,
        m => m.ModeUi.Entries.Any(e => e.Key == key)).ModeUi.Entries.Last(e => e.Key == key).Value;

    static void Ok(TestClient client, RoomCommand command)
    {
        var result = client.Command(command);
        // The failure message names the command kind, the result code and its detail.
        Assert.True(result.Code == ErrorCode.Ok, $"{command.Kind}: {result.Code} {result.Detail}");
    }

    /// <summary>Waits for the chat line with this text on this channel.</summary>
    static ChatLine Line(TestClient client, ChatChannel channel, string text) => client.Next(MsgType.ChatLines,
        m => m.ChatLines.Channel == channel && m.ChatLines.Lines.Any(l => l.Text == text)).ChatLines.Lines.First(l => l.Text == text);

    /// <summary>Creates a Standard room with the test settings; the create's result code.</summary>
    static ErrorCode Create(TestServer server, TestClient host, string name, string password = "", RoomSettings? settings = null)
    {
        // When settings are given they are used as they are, and their Name is overwritten.
        RoomSettings room = settings ?? ServerRig.Settings(server.Content);
        room.Name = name;
        var create = new CreateGame { Seq = host.NextSeq(), Settings = room, Password = password };
        host.Send(in create);
        // A GameJoined means the create succeeded, and a CommandResult without one means it was
        // refused.
        host.Until(() => host.Has(MsgType.GameJoined) || host.Has(MsgType.CommandResult));
        return host.Has(MsgType.GameJoined) ? ErrorCode.Ok : host.ResultOf(create.Seq).Code;
    }

    /// <summary>Joins the room this host is in.</summary>
    static GameJoined Join(TestClient guest, TestClient host, string password = "", bool asSpectator = false)
    {
        // Only GameJoined is waited for, so this helper suits joins that are expected to succeed.
        guest.Send(new JoinGame { Seq = guest.NextSeq(), RoomId = host.RoomId, Password = password, AsSpectator = asSpectator });
        return guest.Next(MsgType.GameJoined).GameJoined;
    }
}
