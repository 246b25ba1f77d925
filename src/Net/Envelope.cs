/*
 * Gives one decoded message a single value type. Envelope has one field per non-match message, and
 * Type says which of them to read. Match messages go through IMatchMessage instead: each writes
 * and reads itself against a MatchWire supplied by the caller, not against state of its own.
 */
namespace NoQuarter.Net;

/// <summary>Match traffic: encoded against the match's <see cref="MatchWire"/>.</summary>
public interface IMatchMessage
{
    MsgType Type { get; }
    void Write(BitWriter w, MatchWire wire);
    /// <summary>
    /// Read returns nothing, so it fills in the instance it is called on, and needs the same
    /// MatchWire that Write used.
    /// </summary>
    void Read(BitReader r, MatchWire wire);
}

/// <summary>
/// One decoded message: <see cref="Type"/> says which field holds it. Match traffic stays whole in
/// <see cref="Match"/> for <see cref="MessageCodec.TryDecodeMatch{T}"/>.
/// </summary>
public struct Envelope
{
    /// <summary>
    /// Envelope is a struct, so assigning or passing it copies every field below, not only the one
    /// that Type selects.
    /// </summary>
    public MsgType Type;
    public MatchPacket Match;

    public ServerWelcome ServerWelcome;
    public ServerNotice ServerNotice;
    public CommandResult CommandResult;
    public OnlineCount OnlineCount;
    public ChatSend ChatSend;
    public ChatLines ChatLines;
    public ListGames ListGames;
    public GameList GameList;
    public ListGameTypes ListGameTypes;
    public GameTypeList GameTypeList;
    public CreateGame CreateGame;
    public JoinGame JoinGame;
    public QuickMatch QuickMatch;
    public LeaveGame LeaveGame;
    public GameJoined GameJoined;
    public GameLeft GameLeft;
    public GetGameTypeInfo GetGameTypeInfo;
    public GameTypeInfo GameTypeInfo;
    public ReportGameType ReportGameType;
    public RoomState RoomState;
    public RoomCommand RoomCommand;
    public ContentWanted ContentWanted;
    public ContentOffer ContentOffer;
    public ContentRequest ContentRequest;
    public ContentChunk ContentChunk;
    public ContentCredit ContentCredit;
    public ContentDone ContentDone;
    public ValidationStatus ValidationStatus;
    public MatchStart MatchStart;
    public MatchEnd MatchEnd;
    public PredictionFault PredictionFault;
    public ModeUi ModeUi;
    public ModeCommand ModeCommand;
    public HostRegister HostRegister;
    public HostRegistered HostRegistered;
    public JoinerIntro JoinerIntro;
    public HostIntro HostIntro;
    public PublishGameType PublishGameType;
    public DownloadGameType DownloadGameType;
}
