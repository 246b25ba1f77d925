using System;
using System.Collections.Generic;
using GameCommons.CustomContent;
using NoQuarter.Net;

namespace NoQuarter.Server;

/// <summary>The game list, rooms and the quick match.</summary>
public sealed class DirectoryService
{
    /// <summary>
    /// Shared room services: outbox, log, clock, config, stats, content and the game-type store;
    /// GameTypes and Content may be null and every use checks for that.
    /// </summary>
    private readonly RoomServices s;
    private readonly IpLimits ipLimits;
    /// <summary>
    /// Rooms stay in this list after closing until DropClosedRooms removes them, so lookups skip
    /// closed ones by hand.
    /// </summary>
    private readonly List<Room> rooms = new();
    private readonly IdAllocator roomIds = new();
    private readonly GamePages pages = new();
    /// <summary>
    /// Reused scratch list for browser rows; its contents are only valid until the next BrowserRows
    /// call.
    /// </summary>
    private readonly List<RoomSummary> rows = new();

    public DirectoryService(RoomServices services, IpLimits ipLimits)
    {
        s = services;
        this.ipLimits = ipLimits;
        // With no game-type store there is nothing that can pull a type, so no subscription is
        // needed.
        if (s.GameTypes != null)
            s.GameTypes.TypeBlocked += CloseRoomsOf;
    }

    /// <summary>The store pulled this type: close everything playing it,
    /// with the same two-phase stop a restart or a ban gets.</summary>
    private void CloseRoomsOf(Hash32 hash)
    {
        // ShutDown only marks rooms closed here; removal waits for DropClosedRooms so the list is
        // not changed while it is being iterated.
        foreach (var r in rooms)
        {
            if (r.IsClosed || r.Content.PackageHash != hash)
                continue;
            r.ShutDown(GameLeftReason.GameEnded, "This game type was removed by the server's moderators.");
            s.Log.Warn($"room {r.Id} closed: its game type {hash.Short} was taken down");
        }
        // Frees the ids of the rooms just closed and invalidates the browser pages.
        DropClosedRooms();
    }

    /// <summary>The companion's rendezvous service, once it's up.</summary>
    public RendezvousService? Hosted { get; set; }

    public IReadOnlyList<Room> Rooms => rooms;

    /// <summary>A room's browser id. 0 is the protocol's "no room";
    /// <c>0xFFFF</c> of them exist, so “none free” surfaces to the caller, who
    /// answers it with a bannable offence rather than a crash.</summary>
    internal ushort AllocateListedId() => roomIds.LiveCount >= 65535 ? (ushort)0 : roomIds.Allocate();

    /// <summary>Frees a browser id; called once that room's shutdown has gone out.</summary>
    internal void FreeListedId(ushort id)
    {
        roomIds.Free(id);
        // A freed id changes what the browser shows, so cached pages must be rebuilt.
        pages.Invalidate();
    }

    /// <summary>The companion's rendezvous service lists or un-lists a game, or
    /// changes a listed one's host — the page must be re-sliced.</summary>
    internal void HostedChanged() => pages.Invalidate();

    /// <summary>How many room ids are taken (searches and tests).</summary>
    internal int LiveRoomIds => roomIds.LiveCount;

    public bool AnyMatchRunning
    {
        get
        {
            foreach (var r in rooms)
                if (r.Phase == RoomPhase.InMatch)
                    return true;
            return false;
        }
    }

    /// <summary>A room by id, ignoring rooms that have already closed.</summary>
    public Room? Find(ushort roomId)
    {
        foreach (var r in rooms)
            if (r.Id == roomId && !r.IsClosed)
                return r;
        return null;
    }

    public void ListGames(Session from, in ListGames request)
    {
        // Listing is only answered to sessions in the lobby; other states get no reply at all.
        if (from.State != SessionState.Free)
            return;

        DropClosedRooms(); // a room that closed between flushes must not draw a line

        // BrowserRows is passed uncalled; the page cache only invokes it when a page has to be
        // rebuilt.
        s.Outbox.SendBytes(from, pages.Page(request.Cursor, BrowserRows, s.Now), Delivery.Reliable);
    }

    /// <summary>The rows behind one page: every live room, then the companion's
    /// listed games.</summary>
    private IReadOnlyList<RoomSummary> BrowserRows()
    {
        rows.Clear();
        foreach (var r in rooms)
            rows.Add(r.Summary());
        // Companion games are appended after local rooms, so their rows come after every room on
        // the pages.
        Hosted?.AddRows(rows);
        return rows;
    }

    public void ListGameTypes(Session from, in ListGameTypes request)
    {
        if (from.State != SessionState.Free)
            return;
        var all = new List<GameTypeRef>();
        // Standard, when present, is always the first entry, ahead of the store's listed types.
        if (s.Content != null)
            all.Add(s.Content.GameType);
        if (s.GameTypes?.Store != null)
            foreach (var g in s.GameTypes.Store.Listed)
                all.Add(g.Ref);
        // A cursor past the end clamps to Count, giving an empty page and NextCursor 0 rather than
        // a GetRange exception.
        var cursor = (int)Math.Min(all.Count, request.Cursor);
        var count = Math.Min(32, all.Count - cursor);
        var page = all.GetRange(cursor, count).ToArray();
        // NextCursor 0 means no more pages. Example: 70 types, cursor 64: count 6, next 0.
        var next = cursor + count < all.Count ? (ushort)(cursor + count) : (ushort)0;
        s.Outbox.Send(from, new GameTypeList
        {
            Cursor = request.Cursor,
            NextCursor = next,
            Total = (ushort)Math.Min(ushort.MaxValue, all.Count),
            Types = page,
        });
    }

    /// <summary>Everything about one game type: its settings and
    /// bounds, for a form or for checking numbers against; Standard always
    /// answers, a custom one only while its bytes are in the store.</summary>
    public void GetGameTypeInfo(Session from, in GetGameTypeInfo request)
    {
        // Any state but InMatch may ask, unlike the other lobby requests, which need Free.
        if (from.State == SessionState.InMatch)
        {
            Reply(from, request.Seq, ErrorCode.WrongState);
            return;
        }
        if (s.Content != null && request.ContentHash == s.Content.GameType.ContentHash)
        {
            s.Outbox.Send(from, new GameTypeInfo
            {
                Seq = request.Seq,
                GameType = s.Content.GameType,
                Description = "The standard No Quarter rules and classes.",
            });
            return;
        }
        // A prefix-only ref matches on its first 32 bits; a full ref
        // matches exactly — two types that shared 32 bits would still be two
        // different types on this.
        var asked = request.ContentHash;
        // A zero hash never matches a prefix-only ask, even one whose prefix is zero.
        bool Matches(Hash32 hash) => asked.IsPrefixOnly ? !hash.IsZero && hash.Prefix == asked.Prefix : hash == asked;
        // Running rooms are searched before the store, so a type pulled from the store still
        // answers while a room plays it.
        foreach (var r in rooms)
            if (!r.IsClosed && Matches(r.GameType.ContentHash))
            {
                s.Outbox.Send(from, new GameTypeInfo
                {
                    Seq = request.Seq,
                    GameType = r.GameType,
                    Description = GameTypeRefs.Description(r.Content.Package),
                });
                return;
            }
        if (s.GameTypes?.Store != null)
            foreach (var g in s.GameTypes.Store.Listed)
                if (Matches(g.Hash))
                {
                    s.Outbox.Send(from, new GameTypeInfo
                    {
                        Seq = request.Seq,
                        GameType = g.Ref,
                        Description = g.Description ?? "",
                    });
                    return;
                }
        Reply(from, request.Seq, ErrorCode.RoomNotFound);
    }

    public void PublishGameType(Session from, in PublishGameType request)
    {
        var seq = request.Seq;
        if (from.State != SessionState.Free)
        {
            Reply(from, seq, ErrorCode.WrongState);
            return;
        }
        if (s.GameTypes == null)
        {
            Reply(from, seq, ErrorCode.UploadsDisabled, "This server only runs Standard.");
            return;
        }
        // The store replies through the callback, possibly later; seq is copied out because an in
        // parameter can't be captured by a lambda.
        s.GameTypes.Publish(from, request.ContentHash,
            (code, detail) => Reply(from, seq, code, detail));
    }

    public void DownloadGameType(Session from, in DownloadGameType request)
    {
        if (from.State != SessionState.Free)
        {
            Reply(from, request.Seq, ErrorCode.WrongState);
            return;
        }
        if (s.GameTypes == null)
        {
            Reply(from, request.Seq, ErrorCode.RoomNotFound, "This server has no game types to download.");
            return;
        }
        // The types live rooms are running out of are feeding them:
        // those stay fetchable while serving, which is what keeps a fleeting
        // type's last room working through the type's own grace.
        var running = new List<Hash32>();
        // Only open rooms count; a closed room still in the list keeps nothing fetchable.
        foreach (var r in rooms)
            if (!r.IsClosed)
                running.Add(r.Content.PackageHash);
        var code = s.GameTypes.BeginLibraryDownload(from, request.ContentHash, running, out var detail);
        Reply(from, request.Seq, code, detail);
    }

    public void CreateGame(Session from, in CreateGame request)
    {
        var settings = request.Settings;
        var code = CheckCreate(from, ref settings, out var detail);
        if (code != ErrorCode.Ok)
        {
            Reply(from, request.Seq, code, detail);
            return;
        }
        // The create is charged to the address before the game type is resolved, so a create that
        // later fails an upload still counts toward the rate limit.
        ipLimits.Created(from.Address, s.Now);
        // A zero game type means Standard, whose settings CheckCreate has already normalized.
        if (settings.GameType.IsZero)
        {
            OpenRoom(from, settings, request.Password, s.Content, request.Seq);
            return;
        }
        // A type that isn't here: download it. The room opens with it,
        // or answers with why it can't.
        var problem = s.GameTypes.CheckUsable(settings.GameType, out detail, out var needsBytes);
        if (problem != ErrorCode.Ok)
        {
            Reply(from, request.Seq, problem, detail);
            return;
        }
        if (!needsBytes)
        {
            OpenTyped(from, settings, request.Password, request.Seq, s.GameTypes.ContentFor(settings.GameType));
            return;
        }
        var seq = request.Seq;
        var password = request.Password;
        var wanted = settings;
        // request is an in parameter and can't be captured, hence the copies above for the
        // callback.
        problem = s.GameTypes.BeginUpload(from, settings.GameType,
            outcome =>
            {
                // The upload can finish after the client left or joined something else; then it
                // gets no reply.
                if (from.Ended || from.State != SessionState.Free)
                    return;
                if (!outcome.Accepted)
                {
                    Reply(from, seq, outcome.Code, outcome.Detail);
                    return;
                }
                // The lobby can have changed while the file was on its way:
                // re-check before the room opens.
                var limits = CheckRoomLimits(from, out var re);
                if (limits != ErrorCode.Ok)
                {
                    Reply(from, seq, limits, re);
                    return;
                }
                OpenTyped(from, wanted, password, seq, outcome.Content);
            },
            out detail);
        if (problem != ErrorCode.Ok)
            Reply(from, request.Seq, problem, detail);
    }

    /// <summary>Opens a room of a typed game: resolve its limits
    /// against the type, word-filter its name, host it.</summary>
    private void OpenTyped(Session from, RoomSettings settings, string password, ushort seq,
        GameTypeContent? content)
    {
        if (content == null)
        {
            Reply(from, seq, ErrorCode.GameTypeRejected, "That game type can't be loaded on this server.");
            return;
        }
        var bad = RoomSettingsRules.Normalize(ref settings, content, s.Config.BadWords);
        if (bad != null)
        {
            Reply(from, seq, ErrorCode.BadSettings, bad);
            return;
        }
        OpenRoom(from, settings, password, content, seq);
    }

    /// <summary>Opens a room: registers it, tells its host it's in there.</summary>
    internal ushort OpenRoom(Session host, RoomSettings settings, string password, GameTypeContent? content,
        ushort seq = 0)
    {
        // Allocated without the 65535 guard of AllocateListedId; the callers' CheckRoomLimits
        // refuses at the cap.
        var id = roomIds.Allocate();
        var room = new Room(id, s, host, settings, password, content);
        rooms.Add(room);
        s.Stats.RoomsCreated++;
        s.Stats.Rooms = rooms.Count;
        s.Stats.PeakRooms = Math.Max(s.Stats.PeakRooms, rooms.Count);
        pages.Invalidate();
        // Both callers pass non-null content: OpenTyped checks it, and CheckCreate refuses when
        // s.Content is null.
        s.Outbox.Send(host, new GameJoined { Seq = seq, RoomId = id, IsHost = true, GameType = content!.GameType });
        s.Log.Info($"room {id} '{LogText.Clean(settings.Name)}' created by {host} on {settings.ArenaId}" +
                   (content!.IsStandard ? "" : $", game type '{LogText.Clean(content.GameType.Name)}' {content.PackageHash.Short}"));
        return id;
    }

    /// <summary>LAN listen: runs in process against the parsed package.</summary>
    public Room? OpenListenRoom(Session host, ref RoomSettings settings, string password, out string? problem)
    {
        // s.GameTypes may be null here, so a typed listen room then reports the type as
        // unavailable.
        var content = settings.GameType.IsZero ? s.Content
            : s.GameTypes?.ContentFor(settings.GameType);
        problem = content == null
            ? (settings.GameType.IsZero ? "no content to host" : "the game type isn't available on this host")
            : RoomSettingsRules.Normalize(ref settings, content, s.Config.BadWords);
        if (problem != null)
            return null;
        var id = OpenRoom(host, settings, password, content);
        // Find rather than the new Room, so a room that closed on opening comes back as null.
        return Find(id);
    }

    private ErrorCode CheckCreate(Session from, ref RoomSettings settings, out string? detail)
    {
        detail = null;
        if (from.State != SessionState.Free)
            return ErrorCode.WrongState;
        if (s.Draining)
            return ErrorCode.ServerShutdown;
        if (s.Content == null)
        {
            detail = "This server doesn't host games.";
            return ErrorCode.ServerBusy;
        }
        // Checked before CheckRoomLimits; the upload callback re-runs only the limits, not this
        // rate check.
        if (!ipLimits.CanCreate(from.Address, s.Now))
            return ErrorCode.TooSoon;
        var limits = CheckRoomLimits(from, out detail);
        if (limits != ErrorCode.Ok)
            return limits;
        if (!settings.GameType.IsZero)
        {
            // The word filter runs on the name either way.
            if (s.GameTypes == null)
            {
                detail = "This server only runs Standard.";
                return ErrorCode.UploadsDisabled;
            }
            // A typed game's settings can only be fully normalized once its content is here
            // (OpenTyped); only the name is checked now.
            if (settings.Name == null || settings.Name.Trim().Length == 0)
                return ErrorCode.BadSettings;
            return ErrorCode.Ok;
        }

        detail = RoomSettingsRules.Normalize(ref settings, s.Content, s.Config.BadWords);
        return detail == null ? ErrorCode.Ok : ErrorCode.BadSettings;
    }

    /// <summary>The per-host and server-wide room caps — the part of
    /// the create check that isn't about the request itself, re-run when an
    /// upload finishes.</summary>
    private ErrorCode CheckRoomLimits(Session from, out string? detail)
    {
        detail = null;
        if (s.Draining)
            return ErrorCode.ServerShutdown;
        if (RoomsHostedFrom(from) >= s.Config.RoomsPerIp)
            return ErrorCode.TooManyRooms;
        // The second test also keeps the 16-bit id space from being exhausted whatever MaxRooms
        // is.
        if (rooms.Count >= s.Config.MaxRooms || roomIds.LiveCount >= ushort.MaxValue)
            return ErrorCode.ServerRoomLimit;
        return ErrorCode.Ok;
    }

    private int RoomsHostedFrom(Session from)
    {
        var count = 0;
        foreach (var r in rooms)
            if (r.Host != null && r.Host.Session.Address.Equals(from.Address))
                count++;
        return count;
    }

    public void JoinGame(Session from, in JoinGame request)
    {
        if (from.State != SessionState.Free)
        {
            Reply(from, request.Seq, ErrorCode.WrongState);
            return;
        }
        if (!ipLimits.TryJoin(from.Address, s.Now))
        {
            Reply(from, request.Seq, ErrorCode.TooSoon);
            return;
        }
        var room = Find(request.RoomId);
        // A local room wins over a companion listing with the same id.
        if (room == null && Hosted != null && Hosted.IsListed(request.RoomId))
        {
            // The id belongs to one of the companion's games: put the
            // two clients together.
            var result = Hosted.Introduce(from, request.RoomId, request.Seq, request.AsSpectator);
            // On success the companion answers the client itself, so only failures are replied
            // here.
            if (result != ErrorCode.Ok)
                Reply(from, request.Seq, result);
            return;
        }
        var code = room == null ? ErrorCode.RoomNotFound : room.CheckJoin(from, request.Password, request.AsSpectator);
        if (code != ErrorCode.Ok)
        {
            Reply(from, request.Seq, code);
            return;
        }
        Enter(from, room!, request.Seq, request.AsSpectator);
    }

    public void QuickMatch(Session from, in QuickMatch request)
    {
        if (from.State != SessionState.Free)
        {
            Reply(from, request.Seq, ErrorCode.WrongState);
            return;
        }
        if (!ipLimits.TryJoin(from.Address, s.Now))
        {
            Reply(from, request.Seq, ErrorCode.TooSoon);
            return;
        }
        foreach (var r in rooms)
        {
            if (r.IsOpenForQuickMatch(from, request.SkipScripted))
            {
                Enter(from, r, request.Seq, asSpectator: false);
                return;
            }
        }
        // Then the companion's games: the first open one it offers.
        var listed = Hosted?.FirstOpen(request.SkipScripted) ?? 0;
        // A failed introduction falls through to NoOpenGame; no other companion game is tried.
        if (listed != 0 && Hosted!.Introduce(from, listed, request.Seq, asSpectator: false) == ErrorCode.Ok)
            return;
        Reply(from, request.Seq, ErrorCode.NoOpenGame);
    }

    private void Enter(Session from, Room room, ushort seq, bool asSpectator)
    {
        // The connecting client learns the room's game type before its chat
        // history or anything else can arrive.
        s.Outbox.Send(from, new GameJoined { Seq = seq, RoomId = room.Id, IsHost = false, GameType = room.GameType });
        room.SendChatHistory(from);
        room.Join(from, asSpectator);
    }

    public void LeaveGame(Session from) => from.Room?.Leave(from, Room.LeaveCause.Left);

    /// <summary>Called when a session ends.</summary>
    public void SessionEnded(Session session) => session.Room?.Leave(session, Room.LeaveCause.Disconnected);

    public void RoomCommand(Session from, in RoomCommand command)
    {
        if (from.Room == null)
        {
            Reply(from, command.Seq, ErrorCode.WrongState);
            return;
        }
        from.Room.Command(from, in command);
    }

    /// <summary>Match-phase input for whoever's room it is.</summary>
    public bool Input(Session from, in MatchPacket packet, out string? error)
    {
        error = null;
        if (from.Room == null)
        {
            s.Stats.StaleInputs++;
            // Reported as accepted so a stale packet isn't treated as an error against the sender.
            return true; // late packets from a match that's already over
        }
        return from.Room.Input(from, in packet, out error);
    }

    public void PredictionFault(Session from, in PredictionFault fault) => from.Room?.PredictionFault(from, in fault);

    public void ModeCommand(Session from, in ModeCommand command) => from.Room?.ModeCommand(from, in command);

    /// <summary>A client's report about a game type's package.</summary>
    public void ReportGameType(Session from, in ReportGameType report)
    {
        if (s.GameTypes == null)
        {
            // Without a store the report is still acknowledged as Ok.
            Reply(from, report.Seq, ErrorCode.Ok); // acknowledged, nothing to report to
            return;
        }
        var serving = new List<Hash32>();
        foreach (var r in rooms)
            if (!r.IsClosed)
                serving.Add(r.Content.PackageHash);
        Reply(from, report.Seq, s.GameTypes.Report(from, in report, serving), null);
    }

    public void Tick(uint tick)
    {
        // Indexed loop: a room's tick may open new rooms, and a foreach would throw on the list
        // change.
        for (var i = 0; i < rooms.Count; i++)
        {
            var room = rooms[i];
            try { room.Tick(tick); }
            catch (Exception e) { room.Fail(e); }
        }
        DropClosedRooms();
    }

    /// <summary>Writes out everything the rooms have buffered this iteration.</summary>
    public void Flush()
    {
        DropClosedRooms(); // a room can close on the tick that queued its snapshot
        foreach (var room in rooms)
            try
            {
                if (room.Flush())
                    pages.Invalidate();
            }
            catch (Exception e)
            {
                room.Fail(e);
                pages.Invalidate();
            }
    }

    /// <summary>SIGTERM, stage 1: every ready room's countdown is cancelled.</summary>
    public void BeginDrain()
    {
        foreach (var r in rooms)
            r.CancelCountdown("the server is restarting");
    }

    public void ShutDownAll() => ShutDownAll(GameLeftReason.ServerShutdown, "The server is restarting.");

    public void ShutDownAll(GameLeftReason reason, string text)
    {
        foreach (var r in rooms)
            try
            {
                r.ShutDown(reason, text);
            }
            catch (Exception e)
            {
                // A failing room is logged and skipped so the rest still shut down.
                s.Log.Error($"room {r.Id} failed to shut down: {LogText.Clean(e.Message)}");
            }
        DropClosedRooms();
    }

    private void DropClosedRooms()
    {
        var before = rooms.Count;
        // Backwards so RemoveAt doesn't shift rooms not yet visited.
        for (var i = rooms.Count - 1; i >= 0; i--)
            if (rooms[i].IsClosed)
            {
                roomIds.Free(rooms[i].Id);
                rooms.RemoveAt(i);
            }
        if (rooms.Count == before)
            return;
        s.Stats.Rooms = rooms.Count;
        pages.Invalidate();
    }

    private void Reply(Session to, ushort seq, ErrorCode code, string? detail = null)
        => s.Outbox.Send(to, new CommandResult { Seq = seq, Code = code, Detail = detail ?? "" });
}
