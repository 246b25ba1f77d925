/*
 * Runs one game room on the server: its members (humans and bots), host, settings, game-type
 * content, password, bans and the lobby, countdown and match phases. Join, Leave and Command
 * change the room, and Input, ModeCommand and PredictionFault pass in-match traffic to the current
 * RoomMatch. Tick advances whichever phase is current, and Fail handles an exception raised while
 * ticking. Changes only set the dirty flag and queue chat lines; Flush later encodes one RoomState
 * for every human, sends the queued chat and offers non-standard content to members who lack it.
 * Once Close has run, the room is inert: Flush and Tick return at once and the member list is
 * empty.
 */
using GameCommons.CustomContent;
using NoQuarter.Model;
using NoQuarter.Net;
using NoQuarter.Scripting;
using System;
using System.Collections.Generic;
using System.Net;

namespace NoQuarter.Server;

/// <summary>
/// Holds the room's members, phase and match, and turns member commands into state changes that
/// Flush publishes.
/// </summary>
public sealed class Room
{
    /// <summary>
    /// Cap on all members, with spectators, unseated humans and bots included; it limits spectator
    /// joins, while players are also limited by Settings.MaxPlayers through IsFull.
    /// </summary>
    public const int MaxMembers = 16;

    /// <summary>
    /// Slot for a member who is in the room but neither on a team nor spectating. New non-spectator
    /// humans start here, and humans on a dropped team are sent back here; SetReady refuses it.
    /// </summary>
    const int UnseatedSlot = 0;

    readonly RoomServices s;
    readonly List<RoomMember> members = new();
    /// <summary>
    /// Kick bans both the key and the address, and IsBanned matches either one, so a session is
    /// refused when only one of them is on the list.
    /// </summary>
    readonly HashSet<PlayerKey> bannedKeys = new();
    readonly HashSet<IPAddress> bannedAddresses = new();
    /// <summary>
    /// Wrong-password records per address. Strike prunes stale entries once there are 64 of them.
    /// </summary>
    readonly Dictionary<IPAddress, PasswordStrikes> strikes = new();
    /// <summary>
    /// Seeded from SecureRandom and used only by RandomClass to pick bot classes.
    /// </summary>
    readonly Random botRandom = new(SecureRandom.NextInt());
    /// <summary>
    /// Humans who must be offered the room's non-standard content. OfferQueued drains it on the
    /// next Flush and skips anyone who has left or is already Ready.
    /// </summary>
    readonly List<RoomMember> offerQueue = new();
    /// <summary>
    /// Spent by each cancelled countdown that held a runner slot; StartMatch refuses to start while
    /// its wait is above zero.
    /// </summary>
    readonly RestartBudget restarts = new();

    RoomPassword? password;
    /// <summary>
    /// Set by MarkDirty. Flush clears it and sends exactly one RoomState, however many changes came
    /// before.
    /// </summary>
    bool dirty;
    /// <summary>
    /// Incremented once per RoomState built; as a ushort it wraps to 0 after 65535.
    /// </summary>
    ushort stateSerial;
    /// <summary>
    /// Throttles download-progress updates to one state broadcast per second; see SetMemberContent.
    /// </summary>
    double nextProgressStateAt;
    /// <summary>
    /// Set by MemberContentFailed just before it calls Leave, which shows this text to the
    /// departing member.
    /// </summary>
    string? contentFailureText;
    /// <summary>
    /// Seq of the command being handled. UpdateSettings captures it so that a reply sent after an
    /// upload carries the seq of the request that started it.
    /// </summary>
    ushort commandSeq;
    /// <summary>
    /// True from a successful BeginUpload until its callback runs; while it is set, a second type
    /// change is refused with TooSoon.
    /// </summary>
    bool typeChangePending;
    /// <summary>
    /// Created when a countdown starts loading, kept through the match, and cleared by
    /// DisposeMatch; it is null in the lobby.
    /// </summary>
    RoomMatch? match;

    double countdownEndsAt;
    /// <summary>
    /// Last whole second announced in chat, so each number is said once even though TickCountdown
    /// runs every tick.
    /// </summary>
    int countdownShown;
    /// <summary>
    /// Makes the "Starting…" line appear once while the countdown has ended but the runner isn't
    /// ready.
    /// </summary>
    bool startingShown;
    /// <summary>
    /// Counted over the room's whole life and never reset; EngineError closes the room when it
    /// reaches MaxEngineErrors.
    /// </summary>
    int engineErrors;
    /// <summary>
    /// Last time the host acted. Only the host's commands move it in the lobby, and Tick keeps it
    /// at the current time outside the lobby, so the idle limit measures lobby time only.
    /// </summary>
    double hostActiveAt;
    double nextPingCheckAt;

    /// <summary>
    /// Wrong-password record for one address: Count restarts at 0 each time a lock is applied, and
    /// LastAt and LockedUntil are times on the same clock as RoomServices.Now.
    /// </summary>
    sealed class PasswordStrikes
    {
        public int Count;
        public double LastAt;
        public double LockedUntil;
    }

    /// <summary>
    /// The host session becomes the first member, unseated, and Host. settings.GameType is
    /// overwritten with the content's package hash so the settings always name the content actually
    /// loaded.
    /// </summary>
    public Room(ushort id, RoomServices services, Session host, RoomSettings settings,
        string? password, GameTypeContent content)
    {
        Id = id;
        s = services;
        // A null content throws before any field is set and before the host session is attached to
        // the room.
        Content = content ?? throw new ArgumentNullException(nameof(content));
        settings.GameType = content.PackageHash;
        Settings = settings;
        this.password = RoomPassword.From(password);
        CreatedAt = s.Now;
        // ActiveTeams is a bit mask of the active teams: AddTeam ORs in TeamOrder.Bit and DropTeam
        // clears it.
        ActiveTeams = TeamOrder.FirstTeams(settings.TeamCount);
        Chat = new ChatChannelLog(ChatChannel.Game, historyLines: 20);
        // AddHuman also sets the session's Room and state and marks the room dirty, so the first
        // Flush sends the full state to the host.
        Host = AddHuman(host, UnseatedSlot);
        hostActiveAt = CreatedAt;
        Say(host.Name + " created the game.");
    }

    public ushort Id { get; }
    public double CreatedAt { get; }

    public RoomSettings Settings { get; private set; }
    public GameTypeContent Content { get; private set; }
    /// <summary>
    /// Derived from Content, so it follows every ChangeType without being stored separately.
    /// </summary>
    public GameTypeRef GameType => Content.GameType;
    public RoomPhase Phase { get; private set; } = RoomPhase.Lobby;
    public bool IsClosed { get; private set; }
    public RoomMember? Host { get; private set; }
    public int ActiveTeams { get; private set; }
    public bool TeamsLocked { get; private set; }

    public bool HasPassword => password != null;
    public ChatChannelLog Chat { get; }

    public IReadOnlyList<RoomMember> Members => members;
    /// <summary>
    /// Counts every non-spectator, so bots and unseated humans both count as players.
    /// </summary>
    public int PlayerCount => Count(m => !m.IsSpectator);
    public int HumanCount => Count(m => m.IsHuman);
    /// <summary>
    /// Either limit makes the room full; for example, with MaxPlayers 8 and 8 non-spectators it is
    /// full even if spectators could still fit under MaxMembers.
    /// </summary>
    public bool IsFull => PlayerCount >= Settings.MaxPlayers || members.Count >= MaxMembers;

    /// <summary>
    /// Encoding of the last RoomState sent by Flush; it stays null until the first dirty flush.
    /// </summary>
    internal byte[]? LastStateBytes { get; private set; }
    internal int PasswordStrikeEntries => strikes.Count;
    internal MatchLoads Loads => s.Loads;

    // Membership
    // ---------------------------------------------------------------------

    public RoomMember? Find(Session session)
    {
        // Matches by session reference, not by player id, so bots, which have no session to match,
        // are never returned here; the scan is at most MaxMembers long.
        foreach (RoomMember member in members)
        {
            if (ReferenceEquals(member.Session, session))
            {
                return member;
            }
        }

        return null;
    }

    public RoomMember? Find(ushort playerId)
    {
        // Unlike the session lookup, this also finds bots, so commands that take a player id can
        // target either kind.
        foreach (RoomMember member in members)
        {
            if (member.PlayerId == playerId)
            {
                return member;
            }
        }

        return null;
    }

    /// <summary>
    /// Checks run in a fixed order and return the first failure. Bans come first; a locked-out
    /// address is refused before its password is compared and gets no new strike; only a wrong
    /// password adds a strike. Spectators are limited only by MaxMembers and may join during a
    /// countdown or match, while players need the room not full and in the lobby.
    /// </summary>
    public ErrorCode CheckJoin(Session who, string? givenPassword, bool asSpectator)
    {
        double now = s.Now;
        if (IsBanned(who))
        {
            return ErrorCode.Banned;
        }

        if (IsLockedOut(who.Address, now))
        {
            return ErrorCode.PasswordLocked;
        }

        if (password != null && !password.Matches(givenPassword))
        {
            Strike(who.Address, now);
            return ErrorCode.WrongPassword;
        }

        if (asSpectator && !Settings.AllowSpectators)
        {
            return ErrorCode.SpectatorsDisabled;
        }

        if (asSpectator ? members.Count >= MaxMembers : IsFull)
        {
            return ErrorCode.RoomFull;
        }

        if (!asSpectator && Phase != RoomPhase.Lobby)
        {
            return ErrorCode.RoomInMatch;
        }

        return ErrorCode.Ok;
    }

    public bool IsOpenForQuickMatch(Session who, bool skipScripted)
    {
        // A room with any password is never offered, and skipScripted also hides rooms whose game
        // type has scripts.
        return !IsClosed
            && Phase == RoomPhase.Lobby
            && password == null
            && !IsFull
            && !IsBanned(who)
            && (!skipScripted || !GameType.HasScripts);
    }

    /// <summary>
    /// None of CheckJoin's tests are repeated here, so the join is only as guarded as the caller's
    /// earlier check.
    /// </summary>
    public void Join(Session session, bool asSpectator)
    {
        AddHuman(session, asSpectator ? RoomSlot.Spectator : UnseatedSlot);
        Say(session.Name + " has connected");
    }

    /// <summary>
    /// Standard content is Ready at once; any other type starts Missing and is queued so the next
    /// Flush offers it.
    /// </summary>
    RoomMember AddHuman(Session session, int slot)
    {
        RoomMember member = new(session)
        {
            Slot = slot,
            ShownPingMs = session.PingMs,
            Content =
                Content.IsStandard ? MemberContent.Ready : MemberContent.Missing,
        };
        members.Add(member);
        session.Room = this;
        session.State = SessionState.InRoom;
        MarkDirty();
        if (!Content.IsStandard)
        {
            offerQueue.Add(member);
        }

        return member;
    }

    /// <summary>
    /// A repeat of the same kind and percent changes nothing. A state is sent when the kind
    /// changes, when the new kind isn't Downloading, or at most once a second for progress. For
    /// example: 10% at t=5.0 sends and sets the next time to 6.0; 20% at 5.4 is stored without a
    /// send; 30% at 6.1 sends again.
    /// </summary>
    public void SetMemberContent(RoomMember member, MemberContent content, int percent)
    {
        if (member.Content == content && member.ContentPercent == percent)
        {
            return;
        }

        bool changedKind = member.Content != content;
        member.Content = content;
        member.ContentPercent = percent;
        if (
            changedKind
            || content != MemberContent.Downloading
            || s.Now >= nextProgressStateAt
        )
        {
            nextProgressStateAt = s.Now + 1.0;
            MarkDirty();
        }
    }

    /// <summary>
    /// Stores the text first, because Leave reads it to build the GameLeft message for the
    /// ContentFailed cause.
    /// </summary>
    public void MemberContentFailed(RoomMember member, string text)
    {
        member.Content = MemberContent.Failed;
        contentFailureText = text;
        Leave(member.Session, LeaveCause.ContentFailed);
    }

    /// <summary>
    /// Switches the room to new content. Classes the new content doesn't offer are cleared; bots
    /// get a random class instead, or an empty one when none is playable. Every human is unreadied,
    /// because their class or content may no longer fit.
    /// </summary>
    void ChangeType(GameTypeContent content)
    {
        Content = content;
        foreach (RoomMember member in members.ToArray())
        {
            if (
                member.ClassId.Length > 0
                && content.PlayableClassId(member.ClassId) == null
            )
            {
                member.ClassId = member.IsBot ? RandomClass() ?? "" : "";
            }

            if (member.IsHuman)
            {
                member.Ready = false;
            }
        }

        // Standard content needs no download, so humans become Ready and any content session for
        // them is closed; for other content each human starts Missing and is queued for an offer.
        foreach (RoomMember member in members.ToArray())
        {
            if (!member.IsHuman)
            {
                continue;
            }

            if (content.IsStandard)
            {
                member.Content = MemberContent.Ready;
                s.GameTypes?.SessionLeft(member.Session);
            }
            else
            {
                member.Content = MemberContent.Missing;
                offerQueue.Add(member);
            }
        }

        MarkDirty();
    }

    /// <summary>
    /// Does nothing for a session not in the room. The member is removed before the message and
    /// Detach, so later counts and host choice in AfterDeparture no longer see it. The Disconnected
    /// cause matches no case below, so no GameLeft is sent for it.
    /// </summary>
    public void Leave(Session session, LeaveCause cause)
    {
        RoomMember? member = Find(session);
        if (member == null)
        {
            return;
        }

        members.Remove(member);
        switch (cause)
        {
            case LeaveCause.Kicked:
                Tell(session, GameLeftReason.Kicked, "You were removed from the game.");
                break;
            case LeaveCause.Left:
                Tell(session, GameLeftReason.Left, "");
                break;
            case LeaveCause.ContentFailed:
                Tell(
                    session,
                    GameLeftReason.ContentFailed,
                    contentFailureText ?? "The game type couldn't be downloaded."
                );
                break;
        }
        // Detach clears the session's room link and, unless the session has ended, returns it to
        // Online.
        Detach(session);

        Say(
            cause switch
            {
                LeaveCause.Kicked => member.Name + " was removed by the host.",
                LeaveCause.Left => member.Name + " left the game.",
                LeaveCause.ContentFailed =>
                    member.Name + " couldn't get the game type and left.",
                _ => member.Name + " has disconnected",
            }
        );

        // Countdown, match, host and emptiness checks all happen after the chat line, so it is
        // queued before a possible Close.
        AfterDeparture(member);
    }

    /// <summary>
    /// Returns the bot's player id to the shared pool; humans' ids are not freed here.
    /// </summary>
    void RemoveBot(RoomMember bot)
    {
        members.Remove(bot);
        s.PlayerIds.Free(bot.PlayerId);
        AfterDeparture(bot);
    }

    /// <summary>
    /// Runs after any member is removed. A countdown is cancelled only if the leaver was in its
    /// roster; during a match the runner is told. The room closes when no human remains, even if
    /// bots do. If the host left, a listen server closes, while a dedicated server hands the room
    /// to the earliest remaining human.
    /// </summary>
    void AfterDeparture(RoomMember gone)
    {
        MarkDirty();

        if (
            Phase == RoomPhase.Countdown
            && match is { } running
            && running.InRoster(gone.PlayerId)
        )
        {
            CancelCountdown(gone.Name + " left");
        }
        else if (Phase == RoomPhase.InMatch && match is { } running2)
        {
            running2.MemberLeft(gone);
        }

        // Close also frees the remaining bots' ids, so a room of bots alone never lingers.
        if (HumanCount == 0)
        {
            Close(GameLeftReason.RoomClosed, "The game was closed.");
            return;
        }

        if (!ReferenceEquals(gone, Host))
        {
            return;
        }

        if (s.Config.Kind == ServerKind.Listen)
        {
            Close(GameLeftReason.HostQuit, "The host closed the game.");
        }
        else
        {
            // The leaver is already out of the list, so no exclusion is needed; members are
            // appended on join, so this is the human who joined earliest.
            SetHost(EarliestHuman(except: null), line: null);
        }
    }

    /// <summary>
    /// A second call does nothing. The match counts as ended and is disposed before the members go,
    /// so no runner outlives the room. Bots only give back their ids, while each human gets
    /// GameLeft and is detached.
    /// </summary>
    public void Close(GameLeftReason reason, string text)
    {
        if (IsClosed)
        {
            return;
        }

        IsClosed = true;
        // No MatchEnd is sent here; humans learn of the end only through the GameLeft message that
        // follows.
        EndMatchWithRoom();
        DisposeMatch();

        foreach (RoomMember member in members)
        {
            if (member.IsBot)
            {
                s.PlayerIds.Free(member.PlayerId);
            }
            else
            {
                Tell(member.Session, reason, text);
                Detach(member.Session);
            }
        }

        members.Clear();
        Host = null;
        s.Log.Info($"room {Id} closed: {reason} {LogText.Clean(text, 200)}");
    }

    void Tell(Session session, GameLeftReason reason, string text)
    {
        // A null text is sent as an empty string.
        s.Outbox.Send(session, new GameLeft
        {
            RoomId = Id,
            Reason = reason,
            Text = text ?? "",
        });
    }

    void Detach(Session session)
    {
        s.GameTypes?.SessionLeft(session);
        session.Room = null;
        // An ended session keeps its state; only a live one goes back to Online.
        if (!session.Ended)
        {
            session.State = SessionState.Online;
        }
    }

    void SetHost(RoomMember? member, string? line)
    {
        // Null or the current host does nothing, which is why TransferHost to oneself still
        // succeeds.
        if (member == null || ReferenceEquals(member, Host))
        {
            return;
        }

        Host = member;
        // The new host starts with a fresh idle timer, so CheckIdleHost doesn't replace them at
        // once.
        hostActiveAt = s.Now;
        Say(line ?? member.Name + " is now the host.");
        MarkDirty();
    }

    RoomMember? EarliestHuman(RoomMember? except)
    {
        // Returns the first human in list order, which is join order; except lets CheckIdleHost
        // skip the current host.
        foreach (RoomMember member in members)
        {
            if (member.IsHuman && !ReferenceEquals(member, except))
            {
                return member;
            }
        }

        return null;
    }

    public void NoteActivity(Session session)
    {
        // Only the host's activity matters, since the idle check applies to the host alone.
        if (Host != null && ReferenceEquals(Host.Session, session))
        {
            hostActiveAt = s.Now;
        }
    }

    // Bans and password strikes
    // ---------------------------------------------------------------------

    void Ban(Session session)
    {
        // Both identifiers are stored; there is no unban, so a ban lasts for the room's life.
        bannedKeys.Add(session.Key);
        bannedAddresses.Add(session.Address);
    }

    public bool IsBanned(Session session)
    {
        return bannedKeys.Contains(session.Key) || bannedAddresses.Contains(session.Address);
    }

    bool IsLockedOut(IPAddress address, double now)
    {
        // A record stays after its lock ends; it only blocks while now is before LockedUntil.
        return strikes.TryGetValue(address, out PasswordStrikes? s) && now < s.LockedUntil;
    }

    /// <summary>
    /// Adds one wrong password for the address. When the count reaches WrongPasswordsPerRoom, it
    /// resets to 0 and the address is locked for PasswordLockSeconds; for example, with a limit of
    /// 3, the third wrong password locks it and the next three count afresh once the lock has
    /// ended.
    /// </summary>
    void Strike(IPAddress address, double now)
    {
        if (strikes.Count >= 64)
        {
            // Pruning runs only when the table has 64 entries; it removes only stale records, so
            // the table can stay that large.
            ForgetOldStrikes(now);
        }

        if (!strikes.TryGetValue(address, out PasswordStrikes? record))
        {
            strikes[address] = record = new PasswordStrikes();
        }

        record.LastAt = now;
        if (++record.Count < s.Config.WrongPasswordsPerRoom)
        {
            return;
        }

        record.Count = 0;
        record.LockedUntil = now + s.Config.PasswordLockSeconds;
    }

    void ForgetOldStrikes(double now)
    {
        // An entry is stale when it is not locked and its last strike is more than
        // PasswordLockSeconds old. Keys are collected first, because the dictionary can't be
        // changed while it is being enumerated.
        List<IPAddress> stale = new();
        foreach (KeyValuePair<IPAddress, PasswordStrikes> pair in strikes)
        {
            if (now >= pair.Value.LockedUntil
                && now - pair.Value.LastAt > s.Config.PasswordLockSeconds)
            {
                stale.Add(pair.Key);
            }
        }

        foreach (IPAddress address in stale)
        {
            strikes.Remove(address);
        }
    }

    // State
    // ---------------------------------------------------------------------

    void MarkDirty() => dirty = true;

    void Say(string text)
    {
        // The line is only queued; it reaches clients on the next Flush, after that flush's state
        // message.
        Chat.Queue(new ChatLine
        {
            UnixTime = s.Clock.UnixTime,
            Kind = ChatLineKind.System,
            Name = "",
            Text = text,
        });
    }

    /// <summary>
    /// Returns whether a state was sent; a closed room sends nothing and returns false. The state
    /// is sent before chat, so clients have the new room state when the lines about it arrive.
    /// </summary>
    public bool Flush()
    {
        if (IsClosed)
        {
            return false;
        }

        // The human list is taken once and used for both the state and the chat.
        List<Session> humans = HumanSessions();

        bool sent = dirty;
        if (dirty)
        {
            dirty = false;
            RoomState state = BuildState();
            LastStateBytes = MessageCodec.Encode(state);
            s.Outbox.SendToAll(humans, LastStateBytes, Delivery.Reliable);
        }

        // This runs on every Flush, not only dirty ones, so during a match a member whose content
        // has just become Ready is started on the next flush.
        StartLateMembers();

        if (Chat.HasPending)
        {
            Chat.Flush(s.Outbox, humans);
        }

        OfferQueued();
        return sent;
    }

    /// <summary>
    /// The queue is cleared even when nothing is offered, such as for standard content or when
    /// GameTypes is null, so stale entries never pile up.
    /// </summary>
    void OfferQueued()
    {
        if (offerQueue.Count == 0)
        {
            return;
        }

        RoomMember[] queued = offerQueue.ToArray();
        offerQueue.Clear();
        if (Content.IsStandard || s.GameTypes == null)
        {
            return;
        }

        foreach (RoomMember member in queued)
        {
            // Members may have left or finished downloading since they were queued, so each one is
            // checked again here.
            if (member.IsHuman
                && members.Contains(member)
                && member.Content != MemberContent.Ready)
            {
                s.GameTypes.Offer(this, member);
            }
        }
    }

    /// <summary>
    /// Players appear in member order. HostPlayerId is 0 when there is no host, and
    /// CountdownSeconds is non-zero only during a countdown.
    /// </summary>
    RoomState BuildState()
    {
        RoomPlayer[] players = new RoomPlayer[members.Count];
        for (int i = 0; i < players.Length; i++)
        {
            players[i] = members[i].ToWire();
        }

        return new RoomState
        {
            RoomId = Id,
            Serial = ++stateSerial,
            HostPlayerId = Host?.PlayerId ?? 0,
            Phase = Phase,
            CountdownSeconds = Phase == RoomPhase.Countdown ? CountdownSecondsLeft(s.Now) : 0,
            Settings = Settings,
            GameType = GameType,
            HasPassword = HasPassword,
            ActiveTeams = ActiveTeams,
            TeamsLocked = TeamsLocked,
            Players = players,
        };
    }

    /// <summary>
    /// For a custom mode the name comes from the content database, falling back to the raw
    /// CustomMode id when the database has no such mode; other match types send an empty mode name.
    /// </summary>
    public RoomSummary Summary()
    {
        return new RoomSummary
        {
            RoomId = Id,
            Name = Settings.Name,
            HostName = Host?.Name ?? "",
            Phase = Phase,
            MatchType = Settings.MatchType,
            ModeName =
                Settings.MatchType == (int)MatchType.Custom
                    ? Content.Database.GetMode(Settings.CustomMode)?.DisplayName
                        ?? Settings.CustomMode
                    : "",
            ArenaName = Content.ArenaName(Settings.ArenaId),
            Players = PlayerCount,
            MaxPlayers = Settings.MaxPlayers,
            HasPassword = HasPassword,
            AllowSpectators = Settings.AllowSpectators,
            GameTypeHashPrefix = HashPrefix(GameType.ContentHash),
            GameTypeName = GameType.Name,
            GameTypeHasScripts = GameType.HasScripts,
            GameTypeArchiveBytes = GameType.ArchiveBytes,
            Hosted = s.Config.Kind == ServerKind.Listen,
            GameTypeHasArt = GameType.HasArt,
        };
    }

    /// <summary>
    /// Sends the chat lines the log keeps (up to the 20 set in the constructor) to one session, for
    /// someone who has just arrived.
    /// </summary>
    public void SendChatHistory(Session to) => Chat.SendHistory(s.Outbox, to);

    /// <summary>
    /// Bots have no session, so only humans get room states, chat and notices.
    /// </summary>
    List<Session> HumanSessions()
    {
        List<Session> sessions = new(members.Count);
        foreach (RoomMember member in members)
        {
            if (member.IsHuman)
            {
                sessions.Add(member.Session);
            }
        }

        return sessions;
    }

    /// <summary>
    /// A linear scan behind PlayerCount, HumanCount and the spectator check in ApplySettings.
    /// </summary>
    int Count(Func<RoomMember, bool> predicate)
    {
        int count = 0;
        foreach (RoomMember member in members)
        {
            if (predicate(member))
            {
                count++;
            }
        }

        return count;
    }

    static ulong HashPrefix(Hash32 hash) => hash.Prefix;

    public override string ToString() => $"room {Id} '{Settings.Name}' ({Phase}, {members.Count} members)";

    // Commands
    // ---------------------------------------------------------------------

    public void Command(Session from, in RoomCommand command)
    {
        // commandSeq is stored before Apply, so UpdateSettings can capture it for a reply sent
        // later. A sender who is not a member gets WrongState and is not counted as activity.
        RoomMember? member = Find(from);
        commandSeq = command.Seq;
        Result result = member == null
            ? Result.Fail(ErrorCode.WrongState)
            : Apply(member, in command);

        if (member != null)
        {
            NoteActivity(from);
        }

        // A type change the host asked for waits for the uploader's verdict.
        if (result.IsPending)
        {
            return;
        }

        s.Outbox.Send(from, new CommandResult
        {
            Seq = command.Seq,
            Code = result.Code,
            Detail = result.Detail ?? "",
        });
    }

    /// <summary>
    /// The host check comes before the phase check, so a non-host gets NotHost even when the phase
    /// is also wrong.
    /// </summary>
    Result Apply(RoomMember me, in RoomCommand c)
    {
        if (IsHostCommand(c.Kind) && !ReferenceEquals(me, Host))
        {
            return Result.Fail(ErrorCode.NotHost);
        }

        ErrorCode phase = PhaseError(c.Kind);
        if (phase != ErrorCode.Ok)
        {
            return Result.Fail(phase);
        }

        switch (c.Kind)
        {
            case RoomCommandKind.SetClass:
                return SetClass(me, c.ClassId);
            case RoomCommandKind.JoinSlot:
                return JoinSlot(me, c.Slot);
            case RoomCommandKind.SetReady:
                return SetReady(me, c.Ready);

            case RoomCommandKind.MovePlayer:
                return MovePlayer(c.PlayerId, c.Slot);
            case RoomCommandKind.AddTeam:
                return AddTeam((Team)c.Team);
            case RoomCommandKind.RemoveTeam:
                return RemoveTeam((Team)c.Team);
            case RoomCommandKind.LockTeams:
                return LockTeams(c.Locked);
            case RoomCommandKind.Kick:
                return Kick(me, c.PlayerId);
            case RoomCommandKind.AddBot:
                return AddBot(c.Slot, c.ClassId);
            case RoomCommandKind.SetBotClass:
                return SetBotClass(c.PlayerId, c.ClassId);
            case RoomCommandKind.UpdateSettings:
                return UpdateSettings(c.Settings, c.PasswordMode, c.Password);
            case RoomCommandKind.StartMatch:
                return StartMatch();
            case RoomCommandKind.CancelCountdown:
                // A cancel by the host spends the restart budget like any other, unless the match
                // was still waiting for a runner slot.
                CancelCountdown("the host cancelled it");
                return Result.Ok;
            case RoomCommandKind.ReturnToLobby:
                // The end reason is Finished only when the match already has a winner; otherwise
                // the host cut it short and it is Aborted.
                EndMatch(match is { HasWinner: true }
                    ? MatchEndReason.Finished
                    : MatchEndReason.Aborted,
                    "The host ended the match.");
                return Result.Ok;
            case RoomCommandKind.TransferHost:
                return TransferHost(me, c.PlayerId);

            // Any kind not listed, including an unknown value cast from the wire, is refused.
            default:
                return Result.Fail(ErrorCode.WrongState);
        }
    }

    /// <summary>
    /// SetClass, JoinSlot and SetReady are open to every member, for themselves. Every other kind
    /// needs the host.
    /// </summary>
    static bool IsHostCommand(RoomCommandKind kind)
    {
        return kind != RoomCommandKind.SetClass
            && kind != RoomCommandKind.JoinSlot
            && kind != RoomCommandKind.SetReady;
    }

    /// <summary>
    /// Kick and TransferHost work in any phase, CancelCountdown only during a countdown,
    /// ReturnToLobby only during a match, and every other kind only in the lobby. The error names
    /// the current phase: SetReady during a countdown gives CountdownRunning, while CancelCountdown
    /// in the lobby gives WrongState.
    /// </summary>
    ErrorCode PhaseError(RoomCommandKind kind)
    {
        RoomPhase? required = kind switch
        {
            RoomCommandKind.CancelCountdown => RoomPhase.Countdown,
            RoomCommandKind.ReturnToLobby => RoomPhase.InMatch,
            RoomCommandKind.Kick => null,
            RoomCommandKind.TransferHost => null,
            _ => RoomPhase.Lobby,
        };

        if (required == null || required == Phase)
        {
            return ErrorCode.Ok;
        }

        return Phase == RoomPhase.Countdown ? ErrorCode.CountdownRunning
            : Phase == RoomPhase.InMatch ? ErrorCode.RoomInMatch
            : ErrorCode.WrongState;
    }

    /// <summary>
    /// Ready members can't change class. The id stored is the one PlayableClassId returns, not the
    /// raw request, and choosing the current class succeeds without a broadcast.
    /// </summary>
    Result SetClass(RoomMember me, string classId)
    {
        if (me.Ready)
        {
            return Result.Fail(ErrorCode.PlayerReady);
        }

        string? resolved = Content.PlayableClassId(classId);
        if (resolved == null)
        {
            return Result.Fail(ErrorCode.InvalidClass, $"'{classId}' is not a class you can play.");
        }

        if (resolved == me.ClassId)
        {
            return Result.Ok;
        }

        me.ClassId = resolved;
        MarkDirty();
        return Result.Ok;
    }

    /// <summary>
    /// A ready member must unready first. Moving to the current slot succeeds even when teams are
    /// locked; the host is exempt from the lock.
    /// </summary>
    Result JoinSlot(RoomMember me, int slot)
    {
        if (me.Ready)
        {
            return Result.Fail(ErrorCode.PlayerReady);
        }

        if (slot == me.Slot)
        {
            return Result.Ok;
        }

        if (TeamsLocked && !ReferenceEquals(me, Host))
        {
            return Result.Fail(ErrorCode.TeamLocked);
        }

        Result fit = CheckSeat(me, slot);
        if (fit.Code != ErrorCode.Ok)
        {
            return fit;
        }

        me.Slot = slot;
        Say(me.Name + " switched to " + TeamOrder.SlotName(slot) + ".");
        MarkDirty();
        return Result.Ok;
    }

    /// <summary>
    /// Unreadying is always allowed. Readying needs a slot other than unseated, a class when seated
    /// (spectators need none), and content that is Ready.
    /// </summary>
    Result SetReady(RoomMember me, bool ready)
    {
        if (ready == me.Ready)
        {
            return Result.Ok;
        }

        if (ready)
        {
            if (me.Slot == UnseatedSlot)
            {
                return Result.Fail(ErrorCode.WrongState, "Join a team first.");
            }

            if (me.IsSeated && me.ClassId.Length == 0)
            {
                return Result.Fail(ErrorCode.InvalidClass, "Pick a class first.");
            }

            if (me.Content != MemberContent.Ready)
            {
                return Result.Fail(ErrorCode.ContentNotReady);
            }
        }

        me.Ready = ready;
        Say(me.Name + (ready ? " is READY." : " is NOT READY."));
        MarkDirty();
        return Result.Ok;
    }

    /// <summary>
    /// Shared by JoinSlot and MovePlayer. A team slot needs its team active, the spectator slot
    /// needs spectators allowed, and only a spectator moving to a non-spectator slot is checked
    /// against MaxPlayers, because moves between unseated and team slots leave PlayerCount
    /// unchanged.
    /// </summary>
    Result CheckSeat(RoomMember member, int slot)
    {
        if (RoomSlot.IsTeam(slot) && !TeamOrder.IsActive(ActiveTeams, RoomSlot.TeamOf(slot)))
        {
            return Result.Fail(ErrorCode.TeamInactive);
        }

        if (slot == RoomSlot.Spectator && !Settings.AllowSpectators)
        {
            return Result.Fail(ErrorCode.SpectatorsDisabled);
        }

        if (member.IsSpectator && slot != RoomSlot.Spectator && PlayerCount >= Settings.MaxPlayers)
        {
            return Result.Fail(ErrorCode.TeamFull, "The game is full.");
        }

        return Result.Ok;
    }

    /// <summary>
    /// A host action: it ignores TeamsLocked and the target's Ready flag, and instead unreadies a
    /// moved human. Bots can only be placed on team slots.
    /// </summary>
    Result MovePlayer(ushort playerId, int slot)
    {
        if (Find(playerId) is not { } target)
        {
            return Result.Fail(ErrorCode.PlayerNotFound);
        }

        if (target.IsBot && !RoomSlot.IsTeam(slot))
        {
            return Result.Fail(ErrorCode.WrongState, "Bots play on a team.");
        }

        if (slot == target.Slot)
        {
            return Result.Ok;
        }

        Result fit = CheckSeat(target, slot);
        if (fit.Code != ErrorCode.Ok)
        {
            return fit;
        }

        target.Slot = slot;
        if (target.IsHuman)
        {
            target.Ready = false;
        }

        // Host is not null here because Apply only lets the host reach this method.
        Say($"{Host!.Name} moved {target.Name} to {TeamOrder.SlotName(slot)}.");
        MarkDirty();
        return Result.Ok;
    }

    /// <summary>
    /// Turns on one more team unless the team is already active or the current mode is fixed to a
    /// number of teams.
    /// </summary>
    Result AddTeam(Team team)
    {
        if (TeamOrder.IsActive(ActiveTeams, team))
        {
            return Result.Fail(ErrorCode.TeamAlreadyActive);
        }

        // A mode that is always played by a fixed number of teams can't take
        // another one.
        RoomMode mode = RoomModes.From(Content.Database, Settings.MatchType, Settings.CustomMode);
        // For example, a mode fixed at 1 gives "is played by one team", and one fixed at 2 gives
        // "is played by 2 teams"; 0 means not fixed.
        var fixedTeams = MatchModes.FixedTeams(mode.Type, mode.Custom);
        if (fixedTeams > 0)
        {
            return Result.Fail(
                ErrorCode.TooManyTeams,
                fixedTeams == 1
                    ? mode.DisplayName + " is played by one team."
                    : $"{mode.DisplayName} is played by {fixedTeams} teams."
            );
        }

        ActiveTeams |= TeamOrder.Bit(team);
        Say(TeamOrder.SlotName(RoomSlot.ForTeam(team)) + " added.");
        MarkDirty();
        return Result.Ok;
    }

    /// <summary>
    /// At least two teams always stay active; with three active one can be removed, with two the
    /// request is refused.
    /// </summary>
    Result RemoveTeam(Team team)
    {
        if (!TeamOrder.IsActive(ActiveTeams, team))
        {
            return Result.Fail(ErrorCode.TeamInactive);
        }

        if (TeamOrder.CountActive(ActiveTeams) <= 2)
        {
            return Result.Fail(ErrorCode.CannotRemoveTeam);
        }

        DropTeam(team);
        MarkDirty();
        return Result.Ok;
    }

    /// <summary>
    /// The team's bit is cleared first; then its bots are removed and their ids freed, while its
    /// humans go back to unseated and unready. The list is copied because RemoveBot changes it
    /// during the loop.
    /// </summary>
    void DropTeam(Team team)
    {
        ActiveTeams &= ~TeamOrder.Bit(team);
        int slot = RoomSlot.ForTeam(team);
        foreach (RoomMember member in members.ToArray())
        {
            if (member.Slot != slot)
            {
                continue;
            }

            if (member.IsBot)
            {
                RemoveBot(member);
            }
            else
            {
                member.Slot = UnseatedSlot;
                member.Ready = false;
            }
        }

        Say(TeamOrder.SlotName(slot) + " removed.");
    }

    // A mode played by a fixed number of teams seats that many, whatever the
    // room had.
    void FixTeams(int count)
    {
        // Teams outside the wanted set are dropped with their members; the mask is then set to
        // exactly the wanted set, which can also turn on teams that were off.
        int wanted = TeamOrder.FirstTeams(count);
        foreach (Team team in TeamOrder.Teams)
        {
            if (TeamOrder.IsActive(ActiveTeams, team) && !TeamOrder.IsActive(wanted, team))
            {
                DropTeam(team);
            }
        }

        ActiveTeams = wanted;
    }

    /// <summary>
    /// Setting the current value succeeds silently; otherwise a chat line announces the change.
    /// </summary>
    Result LockTeams(bool locked)
    {
        if (locked == TeamsLocked)
        {
            return Result.Ok;
        }

        TeamsLocked = locked;
        Say(locked
            ? "Host " + Host!.Name + " has locked teams. Players cannot switch teams until teams are unlocked."
            : "Host " + Host!.Name + " has unlocked teams. Players can now switch teams freely.");
        MarkDirty();
        return Result.Ok;
    }

    /// <summary>
    /// The host can't kick themselves. A bot is simply removed; a human is banned by key and
    /// address and then leaves with the Kicked cause, which tells them why.
    /// </summary>
    Result Kick(RoomMember me, ushort playerId)
    {
        if (Find(playerId) is not { } target)
        {
            return Result.Fail(ErrorCode.PlayerNotFound);
        }

        if (ReferenceEquals(target, me))
        {
            return Result.Fail(ErrorCode.CannotKickSelf);
        }

        if (target.IsBot)
        {
            Say(target.Name + " was removed by the host.");
            RemoveBot(target);
            return Result.Ok;
        }

        Ban(target.Session);
        Leave(target.Session, LeaveCause.Kicked);
        return Result.Ok;
    }

    /// <summary>
    /// Checks run in order: the mode allows bots, the room isn't full, the team is active, the
    /// class resolves, and a player id is free. An empty class id picks a random playable class. A
    /// bot is never unseated or a spectator, and it needs no content, so it is never queued for an
    /// offer.
    /// </summary>
    Result AddBot(int slot, string classId)
    {
        string? why = WhyNoBots();
        if (why != null)
        {
            return Result.Fail(ErrorCode.BadSettings, why + ".");
        }

        if (IsFull)
        {
            return Result.Fail(ErrorCode.RoomFull);
        }

        if (!TeamOrder.IsActive(ActiveTeams, RoomSlot.TeamOf(slot)))
        {
            return Result.Fail(ErrorCode.TeamInactive);
        }

        string? resolved = string.IsNullOrEmpty(classId) ? RandomClass() : Content.PlayableClassId(classId);
        if (resolved == null)
        {
            return Result.Fail(ErrorCode.InvalidClass, $"'{classId}' is not a class you can play.");
        }

        ushort id = s.PlayerIds.Allocate();
        // An id of 0 means the shared pool has none free.
        if (id == 0)
        {
            return Result.Fail(ErrorCode.ServerBusy, "No player id is free.");
        }

        // Each bot gets its own seed from SecureRandom, passed to the match in the roster.
        RoomMember bot = new(id, BotName(), SecureRandom.NextInt())
        {
            Slot = slot,
            ClassId = resolved,
        };
        members.Add(bot);
        Say(bot.Name + " joined " + TeamOrder.SlotName(slot) + ".");
        MarkDirty();
        return Result.Ok;
    }

    /// <summary>
    /// Only bots can be changed this way, and a bot has no Ready flag to block it. An empty class
    /// id picks a random class.
    /// </summary>
    Result SetBotClass(ushort playerId, string classId)
    {
        if (Find(playerId) is not { } bot)
        {
            return Result.Fail(ErrorCode.PlayerNotFound);
        }

        if (!bot.IsBot)
        {
            return Result.Fail(ErrorCode.NotABot);
        }

        string? resolved = string.IsNullOrEmpty(classId) ? RandomClass() : Content.PlayableClassId(classId);
        if (resolved == null)
        {
            return Result.Fail(ErrorCode.InvalidClass, $"'{classId}' is not a class you can play.");
        }

        bot.ClassId = resolved;
        MarkDirty();
        return Result.Ok;
    }

    /// <summary>
    /// TeamCount can't be changed by this command and is copied from the current settings. If the
    /// package hash is unchanged, the settings apply at once. Otherwise the new type is taken from
    /// stored content, or uploaded by the host, in which case the method returns Pending and the
    /// callback sends the real answer later.
    /// </summary>
    Result UpdateSettings(RoomSettings wanted, PasswordMode mode, string? newPassword)
    {
        wanted.TeamCount = Settings.TeamCount;

        if (wanted.GameType == Content.PackageHash)
        {
            return ApplySettings(wanted, mode, newPassword, newContent: null);
        }

        if (typeChangePending)
        {
            return Result.Fail(
                ErrorCode.TooSoon, "The last game type change is still being uploaded."
            );
        }

        if (s.GameTypes == null)
        {
            return Result.Fail(ErrorCode.UploadsDisabled, "This server only runs Standard.");
        }

        ErrorCode usable = s.GameTypes.CheckUsable(
            wanted.GameType, out string? unusable, out bool needsUpload);
        if (usable != ErrorCode.Ok)
        {
            return Result.Fail(usable, unusable);
        }

        if (!needsUpload)
        {
            // Usable without an upload, yet ContentFor can still return nothing; then the change
            // is refused rather than applied without content.
            if (s.GameTypes.ContentFor(wanted.GameType) is { } stored)
            {
                return ApplySettings(wanted, mode, newPassword, stored);
            }

            return Result.Fail(
                ErrorCode.GameTypeRejected,
                "That game type can't be loaded on this server."
            );
        }

        // The host session and the seq are captured now, because the callback may run after other
        // commands have changed Host and commandSeq.
        Session host = Host!.Session;
        ushort seq = commandSeq;
        ErrorCode started = s.GameTypes.BeginUpload(
            host,
            wanted.GameType,
            outcome =>
            {
                // The flag is cleared first, so a failed or refused upload doesn't block the next
                // type change.
                typeChangePending = false;
                Result answer;
                if (!outcome.Accepted)
                {
                    answer = Result.Fail(outcome.Code, outcome.Detail);
                }
                else if (
                    IsClosed
                    || !ReferenceEquals(Host?.Session, host)
                    || Phase != RoomPhase.Lobby
                )
                {
                    answer = Result.Fail(
                        ErrorCode.WrongState,
                        "The room changed while the game type uploaded."
                    );
                }
                else
                {
                    answer = ApplySettings(wanted, mode, newPassword, outcome.Content);
                }

                s.Outbox.Send(
                    host,
                    new CommandResult
                    {
                        Seq = seq,
                        Code = answer.Code,
                        Detail = answer.Detail ?? "",
                    }
                );
            },
            out string? why
        );
        if (started != ErrorCode.Ok)
        {
            return Result.Fail(started, why);
        }

        // Set only after BeginUpload succeeds, so a failure to start leaves further changes
        // allowed.
        typeChangePending = true;
        return Result.Pending;
    }

    /// <summary>
    /// All validation happens before any field changes, so a refusal leaves the room as it was.
    /// With new content, an arena the content doesn't offer falls back to its default, and an
    /// unplayable mode falls back to the arena's default. The commit then sets Settings, fixes team
    /// counts, updates the password, swaps content, announces the differences and drops bots the
    /// new mode bars.
    /// </summary>
    Result ApplySettings(
        RoomSettings wanted,
        PasswordMode mode,
        string? newPassword,
        GameTypeContent? newContent
    )
    {
        GameTypeContent content = newContent ?? Content;

        if (newContent != null && content.SelectableArenaId(wanted.ArenaId) == null)
        {
            wanted.ArenaId = content.DefaultArenaId() ?? wanted.ArenaId;
        }

        if (newContent != null)
        {
            KeepModePlayable(ref wanted, content);
        }

        string? invalid = RoomSettingsRules.Normalize(ref wanted, content, s.Config.BadWords, PlayerCount);
        if (invalid != null)
        {
            return Result.Fail(ErrorCode.BadSettings, invalid);
        }

        // Spectators can't be turned off while any spectator is present; they have to be moved
        // first.
        if (!wanted.AllowSpectators)
        {
            if (Count(m => m.IsSpectator) > 0)
            {
                return Result.Fail(ErrorCode.BadSettings, "Move the spectators out first.");
            }
        }

        // GameType is always set to the hash of the content actually used, whatever the request
        // said.
        wanted.GameType = content.PackageHash;
        RoomSettings before = Settings;
        ContentDatabase beforeDatabase = Content.Database;
        Settings = wanted;

        int fixedTeams = MatchModes.FixedTeams(
            (MatchType)wanted.MatchType,
            content.Database.GetMode(wanted.CustomMode)
        );
        if (fixedTeams > 0)
        {
            FixTeams(fixedTeams);
        }

        // Any mode other than Clear or Set keeps the current password.
        if (mode == PasswordMode.Clear)
        {
            password = null;
        }
        else if (mode == PasswordMode.Set)
        {
            password = RoomPassword.From(newPassword);
        }

        if (newContent != null)
        {
            ChangeType(newContent);
        }

        // One line for a new game type and what plays differently in it, one for the settings.
        foreach (string line in RoomChanges.Describe("Host " + Host!.Name, before, beforeDatabase, wanted, content.Database, mode))
        {
            Say(line);
        }

        // Runs after the mode has changed, so bots are removed only when the new mode can't have
        // them.
        DropBarredBots();

        MarkDirty();
        return Result.Ok;
    }

    // A mode the bots can't play loses its bots.
    string? WhyNoBots() => RoomModes.WhyNoBots(Content.Database, Settings.MatchType, Settings.CustomMode);

    /// <summary>
    /// Removes every bot when the current mode bars them, with one chat line, which is skipped when
    /// there were no bots.
    /// </summary>
    void DropBarredBots()
    {
        string? why = WhyNoBots();
        if (why == null)
        {
            return;
        }

        List<RoomMember> bots = new();
        foreach (RoomMember member in members)
        {
            if (member.IsBot)
            {
                bots.Add(member);
            }
        }

        if (bots.Count == 0)
        {
            return;
        }

        foreach (RoomMember bot in bots)
        {
            RemoveBot(bot);
        }

        Say(why + ": the bots left.");
    }

    // A new game type may not offer the room's mode on its arena; then the
    // arena's default mode is taken instead.
    static void KeepModePlayable(ref RoomSettings wanted, GameTypeContent content)
    {
        ContentDatabase database = content.Database;
        // An arena unknown to the database, or one that offers the chosen mode, leaves the
        // settings unchanged.
        if (database.Arenas.Get(wanted.ArenaId) is not { } arena
            || RoomModes.Offers(database, arena,
                RoomModes.From(database, wanted.MatchType, wanted.CustomMode)))
        {
            return;
        }

        RoomMode fallback = RoomModes.Default(database, arena);
        wanted.MatchType = (int)fallback.Type;
        wanted.CustomMode = fallback.CustomId;
        // The old mode's own settings are cleared so they don't carry over to the fallback mode.
        wanted.Mode.ClearSettings();
    }

    /// <summary>
    /// Only a mode fixed to exactly one team can start with one team; every other mode, fixed or
    /// not, needs two.
    /// </summary>
    int MinTeams =>
        MatchModes.FixedTeams((MatchType)Settings.MatchType, Content.Database.GetMode(Settings.CustomMode))
        != 1
            ? 2
            : 1;

    /// <summary>
    /// Checks run in order: draining, runners available, room for a scripted match, start
    /// conditions, then the restart budget. Only the budget check counts StartsTooSoon. For
    /// example, a wait of 12.3 s is shown as "wait 13 s".
    /// </summary>
    Result StartMatch()
    {
        if (s.Draining)
        {
            return Result.Fail(ErrorCode.ServerShutdown);
        }

        if (s.Runners == null)
        {
            return Result.Fail(ErrorCode.ServerBusy, "This server can't run matches.");
        }

        if (!s.Runners.CanStart(Content.HasScripts))
        {
            return Result.Fail(
                ErrorCode.ServerBusy,
                "The server is running as many custom-script matches as it can. Try again shortly.");
        }

        string? problem = StartConditions.FirstProblem(members, Host, Settings.RequireAllReady, MinTeams);
        if (problem != null)
        {
            return Result.Fail(ErrorCode.StartConditions, problem);
        }

        double wait = RestartWaitSeconds();
        if (wait > 0)
        {
            s.Stats.StartsTooSoon++;
            return Result.Fail(
                ErrorCode.TooSoon,
                $"The countdown was cancelled too often: wait {Math.Ceiling(wait):0} s."
            );
        }

        return BeginCountdown();
    }

    /// <summary>
    /// Refused on listen servers, where the host can't change. Allowed in any phase; choosing
    /// oneself succeeds without a change, because SetHost ignores the current host.
    /// </summary>
    Result TransferHost(RoomMember me, ushort playerId)
    {
        if (s.Config.Kind == ServerKind.Listen)
        {
            return Result.Fail(
                ErrorCode.WrongState,
                "The game runs on the host's PC, so the host can't change.");
        }

        if (Find(playerId) is not { } next)
        {
            return Result.Fail(ErrorCode.PlayerNotFound);
        }

        if (next.IsBot)
        {
            return Result.Fail(ErrorCode.PlayerNotFound, "Bots can't host.");
        }

        SetHost(next, line: null);
        return Result.Ok;
    }

    /// <summary>
    /// Returns null when the content has no playable classes, which AddBot and SetBotClass turn
    /// into InvalidClass.
    /// </summary>
    string? RandomClass()
    {
        IReadOnlyList<string> classes = Content.PlayableClasses;
        return classes.Count == 0
            ? null
            : classes[botRandom.Next(classes.Count)];
    }

    /// <summary>
    /// Returns the lowest unused "Bot n", so names freed by removed bots are reused; with at most
    /// MaxMembers members, a free n is always found within the first 17.
    /// </summary>
    string BotName()
    {
        for (int n = 1; ; n++)
        {
            string name = "Bot " + n;
            bool taken = false;
            foreach (RoomMember member in members)
            {
                if (member.Name == name)
                {
                    taken = true;
                }
            }

            if (!taken)
            {
                return name;
            }
        }
    }

    // Match
    // ---------------------------------------------------------------------

    public ushort MatchSerial => match?.Serial ?? 0;

    /// <summary>
    /// Null whenever there is no match.
    /// </summary>
    internal IMatchRunner? Runner => match?.Runner;

    /// <summary>
    /// Does nothing once closed. Loads are refreshed every tick. Outside the lobby the host counts
    /// as active on every tick. Ping refresh is skipped if the phase step closed the room.
    /// </summary>
    public void Tick(uint tick)
    {
        if (IsClosed)
        {
            return;
        }

        double now = s.Now;
        s.Loads.Refresh(now);

        if (Phase != RoomPhase.Lobby)
        {
            hostActiveAt = now;
        }

        switch (Phase)
        {
            case RoomPhase.Lobby:
                CheckIdleHost(now);
                break;
            case RoomPhase.Countdown:
                TickCountdown(now);
                break;
            case RoomPhase.InMatch:
                TickMatch(tick, now);
                break;
        }

        if (!IsClosed)
        {
            RefreshPings(now);
        }
    }

    /// <summary>
    /// Logs the exception and treats it as an engine error, which may end the match or close the
    /// room. If that recovery throws too, the match is released from the load tracking and dropped,
    /// and the room is closed.
    /// </summary>
    public void Fail(Exception error)
    {
        s.Log.Error($"room {Id} tick failed: {LogText.Clean(error.ToString(), 2000)}");
        try
        {
            EngineError(error.GetType().Name);
        }
        catch (Exception inner)
        {
            s.Log.Error($"room {Id} could not recover ({LogText.Clean(inner.Message, 400)}); closing it");
            if (match != null)
            {
                s.Loads.Release(match);
            }

            match = null;
            Close(GameLeftReason.RoomClosed, "The game was closed after a server error.");
        }
    }

    /// <summary>
    /// Only dedicated servers replace an idle host. For example, with HostIdleSeconds 300 the host
    /// is replaced 300 s after their last command in the lobby; if no other human is present, the
    /// room closes instead.
    /// </summary>
    void CheckIdleHost(double now)
    {
        if (s.Config.Kind != ServerKind.Dedicated)
        {
            return;
        }

        if (now - hostActiveAt < s.Config.HostIdleSeconds)
        {
            return;
        }

        RoomMember? next = EarliestHuman(except: Host);
        if (next == null)
        {
            Close(GameLeftReason.RoomClosed, "The game closed: the host was away too long.");
            return;
        }

        SetHost(next, Host!.Name + " was away; " + next.Name + " is now the host.");
    }

    /// <summary>
    /// Runs at most once per PingRefreshSeconds and broadcasts a new ping only when it moved by at
    /// least PingChangeMs. For example, with a threshold of 20 and 80 ms shown, 95 ms is ignored
    /// and 101 ms is shown.
    /// </summary>
    void RefreshPings(double now)
    {
        if (now < nextPingCheckAt)
        {
            return;
        }

        nextPingCheckAt = now + s.Config.PingRefreshSeconds;
        foreach (RoomMember member in members)
        {
            if (member.IsBot)
            {
                continue;
            }

            int ping = member.Session.PingMs;
            if (Math.Abs(ping - member.ShownPingMs) >= s.Config.PingChangeMs)
            {
                member.ShownPingMs = ping;
                MarkDirty();
            }
        }
    }

    /// <summary>
    /// The load is tried before the phase changes, so a failure leaves the room in the lobby with
    /// ServerBusy and without spending the restart budget. A match still waiting for a runner slot
    /// is not a failure; TickCountdown keeps trying it.
    /// </summary>
    Result BeginCountdown()
    {
        MatchSetup setup = BuildSetup(out RoomSaves? saves);
        RoomMatch candidate = RoomMatch.Queue(s, setup, saves);
        string? failure = candidate.TryStartLoad();
        if (failure != null)
        {
            s.Stats.EngineErrors++;
            s.Log.Error(
                $"room {Id}: {LogText.Clean(failure, 2000)}"
            );
            return Result.Fail(ErrorCode.ServerBusy, "The match could not be started.");
        }
        match = candidate;

        Phase = RoomPhase.Countdown;
        double now = s.Now;
        countdownEndsAt = now + s.Config.CountdownSeconds;
        // Both resets make the first number and the "Starting…" line appear again for this
        // countdown.
        countdownShown = 0;
        startingShown = false;
        AnnounceCountdown(now);
        MarkDirty();
        return Result.Ok;
    }

    /// <summary>
    /// The order matters: start conditions, then a waiting load, then runner faults, then the
    /// countdown clock. After the clock runs out, the match begins as soon as the runner is ready,
    /// or is given up at GiveUpAt.
    /// </summary>
    void TickCountdown(double now)
    {
        // The server re-checks the conditions too: a member may have readied,
        // unreadied or left in the meantime.
        string? problem = StartConditions.FirstProblem(
            members, Host, Settings.RequireAllReady, MinTeams
        );
        if (problem != null)
        {
            CancelCountdown(problem);
            return;
        }

        if (!StartLoadIfWaiting())
        {
            return;
        }
        RunnerStatus status = match!.Status;
        if (status.IsFaulted)
        {
            RunnerFailed(status);
            return;
        }

        if (now < countdownEndsAt)
        {
            AnnounceCountdown(now);
            return;
        }

        if (match.IsReady)
        {
            BeginMatch();
        }
        else if (now >= GiveUpAt())
        {
            GiveUpStarting();
        }
        else if (!startingShown)
        {
            startingShown = true;
            Say("Starting…");
        }
    }

    /// <summary>
    /// Returns true when there is nothing to start or the load has started; it returns false after
    /// an EngineError, which has already left the countdown.
    /// </summary>
    bool StartLoadIfWaiting()
    {
        if (match is not { IsWaitingForSlot: true })
        {
            return true;
        }
        if (match.TryStartLoad() is not { } failure)
        {
            return true;
        }
        s.Log.Error(
            $"room {Id}: {LogText.Clean(failure, 2000)}"
        );
        EngineError("the match runner could not start");
        return false;
    }

    /// <summary>
    /// For example, with CountdownSeconds 5 and RunnerReadySeconds 20, a countdown ending at t=105
    /// gives up at 125; if the load only got a slot and started at t=110, the limit becomes
    /// max(125, 110+5+20) = 135.
    /// </summary>
    double GiveUpAt()
    {
        double timed = countdownEndsAt + s.Config.RunnerReadySeconds;
        if (match!.IsWaitingForSlot)
        {
            return timed;
        }
        return Math.Max(
            timed,
            match.LoadStartedAt
                + s.Config.CountdownSeconds
                + s.Config.RunnerReadySeconds
        );
    }

    /// <summary>
    /// A countdown still waiting for a runner slot is cancelled, and CancelCountdown then spends no
    /// restart budget; a load that started but didn't finish counts as an engine error.
    /// </summary>
    void GiveUpStarting()
    {
        if (match!.IsWaitingForSlot)
        {
            CancelCountdown("the server is busy, try again shortly");
            return;
        }
        EngineError("the match took too long to load");
    }

    /// <summary>
    /// Announces only when the whole-second value changes and is positive, so zero is never
    /// announced.
    /// </summary>
    void AnnounceCountdown(double now)
    {
        int shown = CountdownSecondsLeft(now);
        if (shown == countdownShown || shown <= 0)
        {
            return;
        }

        countdownShown = shown;
        Say(shown == 1 ? "Game starts in 1 second..." : $"Game starts in {shown} seconds...");
        MarkDirty();
    }

    /// <summary>
    /// Rounds up, clamps to 0..9, and the 1e-9 keeps an exact value from rounding up. For example,
    /// 4.2 s left shows 5, exactly 3.0 shows 3, 12 shows 9, and anything at or just above zero
    /// shows 0.
    /// </summary>
    int CountdownSecondsLeft(double now)
    {
        return Math.Max(0, Math.Min(
            9,
            (int)Math.Ceiling(countdownEndsAt - now - 1e-9)
        ));
    }

    /// <summary>
    /// Does nothing outside a countdown. Disposes the loading match and returns to the lobby.
    /// </summary>
    public void CancelCountdown(string why)
    {
        if (Phase != RoomPhase.Countdown)
        {
            return;
        }

        // A countdown that never got a runner slot doesn't count against the
        // restart budget.
        if (match is not { IsWaitingForSlot: true })
        {
            restarts.Spend(s.Now);
        }

        DisposeMatch();
        Phase = RoomPhase.Lobby;
        Say("The countdown was cancelled: " + why + ".");
        MarkDirty();
    }

    /// <summary>
    /// Only seated members and spectators enter the roster; unseated humans are left out.
    /// Spectators get an empty class and Team.Spectator, and saves are seeded only for seated
    /// members. RespawnTicks assumes 60 ticks a second, so 3 s becomes 180.
    /// </summary>
    MatchSetup BuildSetup(out RoomSaves? saves)
    {
        saves = RoomSaves.For(s, Content, Host);
        MatchSetup setup = new()
        {
            MatchSerial = s.NextMatchSerial(),
            PackageHash = Content.PackageHash,
            PackageArchive = Content.Package?.ToArchive(),
            HasScripts = Content.HasScripts,
            ArenaId = Settings.ArenaId,
            CustomMode = Settings.MatchType == (int)MatchType.Custom
                ? Settings.CustomMode
                : null,
            Rules = new MatchRules
            {
                Type = (MatchType)Settings.MatchType,
                ScoreToWin = Settings.ScoreToWin,
                Lives = Settings.Lives,
                RespawnTicks = Settings.RespawnSeconds * 60,
                Competitive = true,
                Mode = Settings.Mode,
            },
            Seed = SecureRandom.NextInt(),
            FullEvery = s.Config.FullEvery,
            EventWindow = s.Config.EventWindow,
            KeepsSaves = saves != null,
        };
        foreach (RoomMember member in members)
        {
            if (member.IsSeated || member.IsSpectator)
            {
                setup.Roster.Add(new RosterPlayer
                {
                    PlayerId = member.PlayerId,
                    Name = member.Name,
                    ClassId = member.IsSeated ? member.ClassId : "",
                    Team = member.IsSeated
                        ? RoomSlot.TeamOf(member.Slot)
                        : Team.Spectator,
                    IsBot = member.IsBot,
                    BotSeed = member.BotSeed,
                    Saves = member.IsSeated ? saves?.Seed(member) : null,
                });
            }
        }

        return setup;
    }

    /// <summary>
    /// The package is marked as used only after a successful begin and only for non-standard
    /// content. A failure counts as an engine error, which returns the room to the lobby.
    /// </summary>
    void BeginMatch()
    {
        string? started = match!.Begin(Content);
        if (started == null && !Content.IsStandard)
        {
            s.GameTypes?.Store?.Used(Content.PackageHash);
        }

        if (started != null)
        {
            s.Log.Error($"room {Id}: the match could not begin: {started}");
            EngineError(started);
            return;
        }

        Phase = RoomPhase.InMatch;
        s.Stats.MatchesStarted++;

        foreach (RoomMember member in members)
        {
            StartMatchFor(member);
        }

        MarkDirty();
        s.Log.Info($"room {Id}: match {match.Serial} began with {match.RosterCount} in the roster");
    }

    /// <summary>
    /// Bots and humans without Ready content are skipped; those humans stay InRoom, and
    /// StartLateMembers starts them later once their content is Ready. The start message goes
    /// before the statics, and the session is marked InMatch before its UI is sent.
    /// </summary>
    void StartMatchFor(RoomMember member)
    {
        if (member.IsBot || member.Content != MemberContent.Ready)
        {
            return;
        }
        match!.AddLateSpectator(member);
        s.Outbox.Send(member.Session, match.BuildStart(Id, member.PlayerId, members, Content, s.Config));
        if (match.Statics != null)
        {
            s.Outbox.SendBytes(member.Session, match.Statics, Delivery.Reliable);
        }

        member.Session.State = SessionState.InMatch;
        match.SendUiTo(member);
    }

    /// <summary>
    /// The runner is checked both before and after the match tick, so a fault is handled in the
    /// same tick it appears. After a win, the room returns to the lobby once AutoReturnSeconds have
    /// passed.
    /// </summary>
    void TickMatch(uint tick, double now)
    {
        if (CheckRunner())
        {
            return;
        }

        match!.Tick(tick, members, now);
        if (CheckRunner())
        {
            return;
        }

        NoticeIfSlow();
        if (match.WonAt != null && now - match.WonAt.Value >= s.Config.AutoReturnSeconds)
        {
            EndMatch(MatchEndReason.Finished, "The match is over.");
        }
    }

    /// <summary>
    /// Catches humans who joined as spectators mid-match, or whose content finished after the match
    /// began, which are the humans still InRoom.
    /// </summary>
    void StartLateMembers()
    {
        if (Phase != RoomPhase.InMatch)
        {
            return;
        }

        foreach (RoomMember member in members)
        {
            if (member.IsHuman && member.Session.State == SessionState.InRoom)
            {
                StartMatchFor(member);
            }
        }
    }

    /// <summary>
    /// The notice goes out once per match, the first time the runner reports Slow.
    /// </summary>
    void NoticeIfSlow()
    {
        if (match!.SlowNoticeSent || match.Status.State != RunnerState.Slow)
        {
            return;
        }

        match.SlowNoticeSent = true;
        s.Outbox.Broadcast(HumanSessions(), new ServerNotice
        {
            Kind = NoticeKind.Info,
            Text = "This match is running slowly.",
        });
        s.Log.Warn($"room {Id}: match {match.Serial} is running slowly");
    }

    /// <summary>
    /// Returns true when a fault was handled; the caller then stops, since the match may be gone.
    /// </summary>
    bool CheckRunner()
    {
        if (match is RoomMatch { Status: { IsFaulted: true } status })
        {
            RunnerFailed(status);
            return true;
        }

        return false;
    }

    /// <summary>
    /// A fault that doesn't close the room counts as an engine error. One that does ends the match,
    /// marks a non-standard type as faulted in the store, and closes the room with the fault text.
    /// </summary>
    void RunnerFailed(RunnerStatus status)
    {
        s.Log.Error($"room {Id}: match {match!.Serial} runner {status}");
        if (!status.ClosesRoom)
        {
            EngineError(status.Text);
            return;
        }

        if (Phase == RoomPhase.InMatch)
        {
            EndMatch(MatchEndReason.ContentFault, null);
        }
        // If it might have been this type at fault, let it stop being
        // offered rather than failing the same game on every room.
        if (!Content.IsStandard)
        {
            s.GameTypes?.Store?.Faulted(Content.PackageHash, status.Text);
        }
        Close(
            GameLeftReason.ContentFault,
            "Game type '" + GameType.Name + "' was stopped: " + status.Text
        );
    }

    // An error inside a match might repeat every tick, but the room survives
    // it: that limit is what closes it rather than the very first one.
    void EngineError(string text)
    {
        // For example, with MaxEngineErrors 3, the third error closes the room even if the first
        // two only ended matches. During a countdown the match is dropped without spending the
        // restart budget.
        s.Stats.EngineErrors++;
        engineErrors++;
        s.Log.Error(
            $"room {Id}: engine error {engineErrors}/{s.Config.MaxEngineErrors}: {LogText.Clean(text, 400)}"
        );

        if (Phase == RoomPhase.InMatch)
        {
            EndMatch(MatchEndReason.ServerError, "The match stopped because of a server error.");
        }
        else if (Phase == RoomPhase.Countdown)
        {
            DisposeMatch();
            Phase = RoomPhase.Lobby;
            Say("The match could not start because of a server error.");
            MarkDirty();
        }

        if (engineErrors >= s.Config.MaxEngineErrors)
        {
            Close(GameLeftReason.RoomClosed, "The game was closed after repeated server errors.");
        }
    }

    /// <summary>
    /// Does nothing outside a match. The end message is built before the match is disposed. Every
    /// human is unreadied, but only those actually InMatch get the MatchEnd and go back to InRoom.
    /// </summary>
    void EndMatch(MatchEndReason reason, string? line)
    {
        if (Phase != RoomPhase.InMatch)
        {
            return;
        }

        MatchEnd end = match!.BuildEnd(reason);
        foreach (RoomMember member in members)
        {
            if (member.IsBot)
            {
                continue;
            }

            member.Ready = false;
            if (member.Session.State == SessionState.InMatch)
            {
                s.Outbox.Send(member.Session, end);
                member.Session.State = SessionState.InRoom;
            }
        }

        DisposeMatch();
        Phase = RoomPhase.Lobby;
        s.Stats.MatchesEnded++;

        if (line != null)
        {
            Say(line);
        }

        MarkDirty();
    }

    // A room closing mid-match still counts the match as ended.
    void EndMatchWithRoom()
    {
        // Only the phase and the counter change; Close disposes the match itself.
        if (Phase != RoomPhase.InMatch)
        {
            return;
        }

        Phase = RoomPhase.Lobby;
        s.Stats.MatchesEnded++;
    }

    /// <summary>
    /// Positive while the restart budget still forbids a new start.
    /// </summary>
    double RestartWaitSeconds() => restarts.WaitSeconds(s.Now);

    public void ShutDown()
    {
        ShutDown(GameLeftReason.ServerShutdown, "The server is restarting.");
    }

    /// <summary>
    /// A running match is ended properly first, so players get a MatchEnd with reason Aborted
    /// before the GameLeft from Close.
    /// </summary>
    public void ShutDown(GameLeftReason reason, string text)
    {
        if (Phase == RoomPhase.InMatch)
        {
            EndMatch(MatchEndReason.Aborted, null);
        }

        Close(reason, text);
    }

    /// <summary>
    /// Safe to call without a match; the field is cleared so later phase checks see none.
    /// </summary>
    void DisposeMatch()
    {
        match?.Dispose();
        match = null;
    }

    /// <summary>
    /// Input that arrives outside a match or from a session not in it is counted as stale and
    /// accepted, returning true with no error; only the match can reject a packet.
    /// </summary>
    public bool Input(Session from, in MatchPacket packet, out string? error)
    {
        error = null;
        if (Phase != RoomPhase.InMatch || from.State != SessionState.InMatch)
        {
            s.Stats.StaleInputs++;
            return true;
        }

        return match!.Receive(from.PlayerId, in packet, out error);
    }

    public void ModeCommand(Session from, in ModeCommand command)
    {
        // Commands for another match serial, or beyond the session's rate limit, are dropped
        // without a reply.
        if (
            Phase != RoomPhase.InMatch
            || from.State != SessionState.InMatch
            || match == null
            || command.MatchSerial != match.Serial
            || !from.Limits.TryModeCommand(s.Now)
        )
        {
            return;
        }

        match.QueueCommand(from.PlayerId, command.Command, command.Arg);
    }

    // One report per session per match.
    public void PredictionFault(Session from, in PredictionFault fault)
    {
        // A report must name the current game type's hash, and a session already recorded for this
        // match serial is ignored.
        if (
            Phase != RoomPhase.InMatch
            || from.State != SessionState.InMatch
            || fault.PackageHash != GameType.ContentHash
            || from.FaultReportedForMatch == match!.Serial
        )
        {
            return;
        }

        from.FaultReportedForMatch = match.Serial;
        s.Stats.ClientFaultsReported++;
        s.Services.ReportClientFault(GameType.ContentHash, from.Key, from.Address, fault.Kind);
    }

    /// <summary>
    /// Disconnected is the only cause that sends no GameLeft, and it uses the default chat line.
    /// </summary>
    public enum LeaveCause
    {
        Left,
        Kicked,
        Disconnected,
        ContentFailed,
    }

    /// <summary>
    /// The constructor is private, so every Result comes from Ok, Fail or Pending.
    /// </summary>
    readonly struct Result
    {
        public readonly ErrorCode Code;
        public readonly string? Detail;

        Result(ErrorCode code, string? detail)
        {
            Code = code;
            Detail = detail;
        }

        public static Result Ok => new(ErrorCode.Ok, null);
        public static Result Fail(ErrorCode code, string? detail = null) => new(code, detail);

        // Not an answer yet: the result is sent when the upload settles.
        public static Result Pending => new((ErrorCode)255, null);
        /// <summary>
        /// True only for the code Pending uses, which Command tests to hold back its reply.
        /// </summary>
        public bool IsPending => Code == (ErrorCode)255;
    }
}
