// The implicit usings bring in System.IO, which has a MatchType of its own; this alias makes the
// name mean the match's type in every file that also imports NoQuarter.Model.
global using MatchType = NoQuarter.Model.MatchType;

namespace NoQuarter.Model
{
    /// <summary>
    /// A match's round format. The numbers are the wire's: 4 to 8 belonged to the retired objective
    /// types (see MatchModes.IsRetired), and 9 is a content mode.
    /// </summary>
    public enum MatchType
    {
        Free = 0,
        Deathmatch = 1,
        Rounds = 2,
        Stock = 3,
        Custom = 9,
    }

    /// <summary>A match's phase; the wire carries 0..5.</summary>
    public enum MatchState
    {
        Lobby = 0,
        RoundStart = 1,
        Fighting = 2,
        RoundOver = 3,
        GameOver = 4,
        Win = 5,
    }

    /// <summary>How a custom mode brings fallen fighters back.</summary>
    public enum ModeRespawn
    {
        Timer,
        Waves,
    }

    /// <summary>What a custom mode ends when one team (or, in co-op, no one) is left standing.</summary>
    public enum ModeEnding
    {
        None,
        Round,
        Match,
    }

    /// <summary>A custom mode's team counts (ModeDef.Teams): 0 any number, 1 co-op, 2 Red against Blue.</summary>
    public static class ModeTeams
    {
        public const int Coop = 1;
    }
}
