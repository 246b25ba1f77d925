namespace NoQuarter.Model
{
    public sealed class MatchRules
    {
        /// <summary>Whether the match is competitive.</summary>
        public bool Competitive;

        public MatchType Type = MatchType.Deathmatch;
        /// <summary>Ticks between dying and respawning.</summary>
        public int RespawnTicks = 500;
        public int ScoreToWin = 50;
        /// <summary>Lives per player in modes that use lives.</summary>
        public int Lives = 1;

        /// <summary>The match's mode tuning.</summary>
        public ModeTuning Mode;
        public ModeDef Custom;

        /// <summary>
        /// A custom mode with no definition neither uses lives nor has sides.
        /// </summary>
        public bool UsesLives => Type == MatchType.Rounds || Type == MatchType.Stock
            || (Type == MatchType.Custom && Custom != null && Custom.UsesLives);
        public bool HasSides => Type == MatchType.Custom && Custom != null && Custom.Sides;

        public bool ScoresRoundWins => MatchModes.ScoresRoundWins(Type, Mode);

        /// <summary>
        /// Only custom modes supply a script. Otherwise this is null.
        /// </summary>
        public IModeBehaviour ModeScript => Type == MatchType.Custom ? Custom?.Behaviour : null;
    }

    /// <summary>One player in the server's or practice-game's roster.</summary>
    public sealed class MatchPlayer
    {
        public int PlayerId;
        public string Name;
        public string ClassId;
        public Team Team;
        public bool IsBot;
        public Fighter Fighter;
        public bool Eliminated;
        /// <summary>Keep watching after this player's fighter dies.</summary>
        public bool WatchesWhileDead;

        /// <summary>The player's action, held while their fighter cannot act on it.</summary>
        internal int HeldAction;

        /// <summary>A player on a non-combatant or unknown class spectates.</summary>
        public bool IsSpectator(IContent content)
        {
            // An unknown class id counts as spectating rather than failing.
            var def = content.GetFighter(ClassId);
            return def == null || def.NonCombatant;
        }
    }
}
