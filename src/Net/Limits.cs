/*
 * Holds the compile-time numeric limits shared by the networking code: byte budgets for text
 * fields, player and room counts, transport and content-transfer sizes, snapshot and prediction
 * bounds, and allowed ranges for game settings. The class has no state or methods. Every value is
 * a const, so C# copies it into each assembly that references it at build time, and those
 * assemblies must be rebuilt when a value changes. Several values are derived from others, so
 * editing one can move the rest.
 */
namespace NoQuarter.Net;

/// <summary>
/// Protocol field bounds, transport sizes and game setting ranges.
/// </summary>
public static class Limits
{
    public const int PlayerNameMinChars = 3;
    public const int PlayerNameMaxChars = 16;
    /// <summary>
    /// PlayerNameBytes is three times PlayerNameMaxChars (3 × 16 = 48), so a name at the character
    /// limit fits as long as each character needs at most three bytes.
    /// </summary>
    public const int PlayerNameBytes = 48;
    public const int ChatTextMaxChars = 160;
    /// <summary>
    /// Same three-to-one ratio: 160 chat characters × 3 = 480 bytes.
    /// </summary>
    public const int ChatTextBytes = 480;
    public const int ServerNameBytes = 96;
    public const int MotdBytes = 256;
    public const int ReasonBytes = 128;
    public const int BuildIdBytes = 32;
    public const int ServerVersionBytes = 32;
    public const int NoticeTextBytes = 256;
    public const int DetailBytes = 128;

    public const int MinRoomPlayers = 2;
    public const int MaxRoomPlayers = 16;
    public const int ChatLinesPerMessage = 20;
    public const int ChatHistory = 20;
    public const int MaxChatHistory = 100;

    public const int HelloBytes = 512;

    public const int LanAdvertBytes = 512;
    public const int MaxLanEndPoints = 4;

    public const int RoomNameMaxChars = 32;
    /// <summary>
    /// RoomNameBytes and PasswordBytes both follow the three-bytes-per-character ratio: 32 × 3 =
    /// 96.
    /// </summary>
    public const int RoomNameBytes = 96;
    public const int PasswordMaxChars = 32;
    public const int PasswordBytes = 96;

    public const int ContentIdBytes = 32;
    public const int ArenaNameBytes = 48;
    public const int GameTypeNameBytes = 96;
    public const int GameTypeAuthorBytes = 72;
    public const int GameTypeVersionBytes = 48;
    public const int GameTypeDescriptionBytes = 1500;

    public const int ValidationReportBytes = 2048;
    public const int ReportTextBytes = 256;

    public const int PageRows = 32;

    public const int MinScoreToWin = 1;
    public const int MaxScoreToWin = 3000;
    public const int MinLives = 1;
    public const int MaxLives = 10;
    public const int MinRespawnSeconds = 1;
    public const int MaxRespawnSeconds = 30;
    /// <summary>
    /// Together with MaxTeams below, a game uses between 1 and 7 teams.
    /// </summary>
    public const int MinTeams = 1;
    public const int MinMountSpeedPercent = 10;
    public const int MaxMountSpeedPercent = 500;
    public const int MinMountCastTicks = 1;
    public const int MaxMountCastTicks = 600;
    public const int MinRingAfterSeconds = 1;
    public const int MaxRingAfterSeconds = 601;
    public const int MinRingCloseSeconds = 5;
    public const int MaxRingCloseSeconds = 600;
    public const int MinRingDamagePerSecond = 1;
    public const int MaxRingDamagePerSecond = 500;
    public const int MaxMounts = 2;
    public const int MaxRoundWins = 1;
    /// <summary>
    /// The zoom limit is kept in tenths, so 4 to 10 covers 0.4 to 1.0.
    /// </summary>
    public const int MinZoomLimitTenths = 4;
    public const int MaxZoomLimitTenths = 10;
    public const int MaxFog = 1;
    public const int MinFogConeDegrees = 20;
    public const int MaxFogConeDegrees = 360;
    public const int MinFogConeLength = 100;
    public const int MaxFogConeLength = 3000;
    public const int MaxFriendlyFire = 1;
    public const int MinFriendlyFirePercent = 5;
    public const int MaxFriendlyFirePercent = 100;
    public const int MaxHitPause = 1;
    public const int MinPauseSetting = 1;
    public const int MaxPauseSetting = 16;
    public const int MaxMatchType = 9;

    /// <summary>
    /// ModeNameBytes keeps the same ratio against ModeNameMaxChars: 24 × 3 = 72.
    /// </summary>
    public const int ModeNameBytes = 72;
    public const int ModeNameMaxChars = 24;
    public const int MaxModeSettingValue = 100_000;
    public const int MaxModeHudKeys = 64;

    /// <summary>Largest team count a game may use (teams are 0..this-1).</summary>
    public const int MaxTeams = 7;
    public const int MaxCountdownSeconds = 9;
    /// <summary>
    /// 1023 is 2^10 − 1, the largest value ten bits can hold; MaxMatchTimer, MaxFrameIndex and
    /// MaxEntitiesPerSnapshot use the same number.
    /// </summary>
    public const int MaxPingMs = 1023;

    public const int ContentChunkBytes = 1024;
    public const int MinChunkBytes = 256;
    public const int MaxBlobBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Derived: 8 × 1024 × 1024 bytes / 1024 bytes per chunk = 8192 chunks, so changing either
    /// MaxBlobBytes or ContentChunkBytes changes this count.
    /// </summary>
    public const int MaxChunks = MaxBlobBytes / ContentChunkBytes;
    public const int MaxCredit = 64;
    public const int MaxRequestRanges = 16;
    public const int MaxQueuePosition = 63;

    /// <summary>
    /// Tied to MaxRoomPlayers, so raising the room size raises the roster cap with it; both are 16
    /// here.
    /// </summary>
    public const int MaxRoster = MaxRoomPlayers;
    public const int MaxLevelObjects = 256;
    public const int MaxFullEvery = 4;
    public const int MaxEventWindow = 8;
    public const int MaxInterpTicks = 12;

    public const float MaxArenaSpan = 16384f;
    public const int MaxQuantBits = 24;
    public const int InputFramesPerMessage = 4;
    public const int MaxAction = 11;
    public const int MaxViewLag = 127;

    public const int SnapshotBytes = 16384;
    public const int SnapshotPacketBytes = 1100;
    public const int MaxEntitiesPerSnapshot = 1023;
    public const int MaxOverlaysPerEntity = 8;
    public const int MaxEventsPerSnapshot = 64;
    public const int MaxEventAge = 7;
    public const int MaxHudKeys = 32;
    public const int HudStringBytes = 32;
    public const int ModeHudStringBytes = 96;
    public const int ModeUiKeyBytes = 32;
    public const int ModeUiTextBytes = 240;
    public const int MaxModeUiEntries = 48;
    public const int ModeCommandBytes = 24;
    public const int ModeCommandArgBytes = 48;
    public const int EntityLabelBytes = 24;
    public const int MaxMatchTimer = 1023;
    public const int MaxStatLines = 16;
    public const int MaxStatShares = 48;
    public const int MaxStatValue = 100_000_000;
    public const int MaxFrameIndex = 1023;
    public const int MaxWireLives = 255;
    public const int MaxWireMatchState = 5;
    /// <summary>
    /// 32767 is the largest value a signed 16-bit integer can hold.
    /// </summary>
    public const int MaxRingRadiusHalfPx = 32767;
    /// <summary>
    /// A count of sixtieths runs from 0 to 59, since 60 sixtieths make one whole unit.
    /// </summary>
    public const int MaxScoreSixtieths = 59;

    public const int PredictionBlockBytes = 640;
    public const int PredictionStateBytes = 1000;
    public const int OwnStateBytes = 16000;
    public const int StaticsBytes = 16000;
    public const int MaxStatics = 256;
    /// <summary>Own-player reconciliation dead zone, world pixels.</summary>
    public const float PositionTolerance = 4f;
    public const int VarTableEntries = 64;
    public const int VarNestedEntries = 16;
    public const int VarNestedTables = 16;
    public const int VarStringBytes = 32;
    public const int VarTableBytes = 384;
    public const int SmallVarTableBytes = 48;
    public const int MaxPredForces = 16;
    public const int MaxPredExtForces = 4;
    public const int MaxTimeSources = 2;
    public const int MaxPredStatuses = 8;
    public const int MaxPredTracks = 6;
    public const int MaxPredActors = 64;
    /// <summary>
    /// 15 is 2^4 − 1 and 7 is 2^3 − 1, the largest values four and three bits can hold; several
    /// caps from here down use one or the other.
    /// </summary>
    public const int MaxSpawnOrdinal = 15;
    public const int MaxClassActions = 64;
    public const int MaxPredUpdates = 7;
    public const int MaxPredHitPause = 15;
    public const int MaxInputDropped = 15;
    public const int MaxQueueDepth = 7;
}
