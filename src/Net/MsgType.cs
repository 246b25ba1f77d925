/*
 * Gives each wire message a one-byte code, grouped in blocks of ten: server notices use 1 to 4,
 * lobby and room traffic starts at 10, chat at 30, content transfer at 40, match traffic at 50,
 * and rendezvous plus later additions at 60. Every value is set explicitly, so reordering or
 * inserting members leaves existing codes unchanged.
 */
using System.Text.RegularExpressions;

namespace NoQuarter.Net;

/// <summary>
/// Message types on the wire.
/// </summary>
public enum MsgType : byte
{
    ServerWelcome = 1, ServerNotice = 2, CommandResult = 3, OnlineCount = 4,

    // Lobby directory and room lifecycle.
    ListGames = 10, GameList = 11, ListGameTypes = 12, GameTypeList = 13,
    CreateGame = 14, JoinGame = 15, QuickMatch = 16, LeaveGame = 17,
    GameJoined = 18, GameLeft = 19, RoomState = 20, RoomCommand = 21,
    GetGameTypeInfo = 22, GameTypeInfo = 23, ReportGameType = 24,

    // Chat.
    ChatSend = 30, ChatLines = 31,

    // Game package distribution.
    ContentWanted = 40, ContentOffer = 41, ContentRequest = 42, ContentChunk = 43,
    ContentCredit = 44, ContentDone = 45, ValidationStatus = 46,

    // Match sequence.
    MatchStart = 50, MatchEnd = 51, Input = 52, SnapshotFull = 53,
    SnapshotPose = 54, PredictionState = 55, PredictionFault = 56,
    OwnState = 57, MatchStatics = 58, ModeUi = 59,

    // Lobby rendezvous.
    HostRegister = 60, HostRegistered = 61, JoinerIntro = 62,

    HostIntro = 63,

    PublishGameType = 64, DownloadGameType = 65,
    ModeCommand = 66,
}
