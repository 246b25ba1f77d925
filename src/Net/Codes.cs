namespace NoQuarter.Net;

/// <summary>
/// A command's verdict. These numbers are wire values: Ok is 0, and UnknownMessage stays last,
/// because the readers bound the byte by it.
/// </summary>
public enum ErrorCode : byte
{
    Ok,
    ServerBusy, ServerShutdown, RateLimited, TooSoon, Banned,
    RoomNotFound, RoomFull, RoomInMatch, WrongPassword, PasswordLocked, SpectatorsDisabled,
    NoOpenGame, TooManyRooms, ServerRoomLimit, BadSettings, NotHost, WrongState,
    CountdownRunning, StartConditions,
    PlayerNotFound, PlayerReady, InvalidClass, NotABot, CannotKickSelf,
    TeamFull, TeamLocked, TeamInactive, TeamAlreadyActive, TooManyTeams, CannotRemoveTeam,
    UploadsDisabled, GameTypeRejected, GameTypeTooLarge, LuaApi, ContentNotReady,
    UnknownMessage,
}

/// <summary>Why a member left a room. Error stays last: GameLeft bounds the byte by it.</summary>
public enum GameLeftReason : byte
{
    Left, Kicked, HostLeft, HostQuit, RoomClosed, GameEnded, ContentFailed, ContentFault,
    ServerShutdown, Error,
}

/// <summary>The lobby's channel and the room's own.</summary>
public enum ChatChannel : byte { General, Game }

public enum ChatLineKind : byte { Player, System, Error }

/// <summary>How a content transfer ended.</summary>
public enum ContentStatus : byte { Ready, Resumed, Failed, Cancelled }

/// <summary>Why a content transfer ended; None when it did not fail.</summary>
public enum ContentCode : byte
{
    None, Cancelled, HashMismatch, TooLarge, Unpack, Invalid, LoadError, LuaApi, PolicyForbids,
    Busy, RateLimited, Timeout,
}

/// <summary>The views a game type has art for; Both is 0.</summary>
public enum GameTypeViews : byte { Both, Only2D, Only3D }

/// <summary>A Hello from a player, or from a player-hosted game registering with a rendezvous.</summary>
public enum HelloRole : byte { Player, Host }

/// <summary>Which uploaded game types a server takes: any that validate, only approved ones, or none.</summary>
public enum GameTypePolicy : byte { Open, Curated, Off }

/// <summary>A snapshot's kind; the values index per-kind counters.</summary>
public enum FrameKind : byte { Full, Pose }

/// <summary>The two cursor bits a fighter's record carries.</summary>
[Flags]
public enum CursorMode : byte { None = 0, Line = 1, Show = 2 }

/// <summary>A HUD value's kind; Absent is 0, so a default value is absent.</summary>
public enum HudTag : byte { Absent, Bool, Number, String }

/// <summary>The four state bits of a predicted actor; the wire carries them as a raw nibble.</summary>
[Flags]
public enum ActorPredFlags : byte { None = 0 }
