/*
 * Describes a game mode: team count, scoring and ending rules, respawn and spawn options, whether
 * a death ring runs, and an optional behaviour. Mounts and bots default to allowed and UsualScore
 * defaults to 1.
 */
namespace NoQuarter.Model
{
    public sealed class ModeDef
    {
        public string Id;

        public string DisplayName;

        public string Description;

        public int MenuOrder;

        public int Teams;

        public bool KillsScore;

        public bool UsesLives;

        public int RoundLives;

        public ModeEnding LastStanding;

        public bool ScoreEndsRound;

        public bool Sides;

        public bool ShuffleSpawns;

        public ModeRespawn Respawn;

        public bool WaitAtBase;

        public bool DeathRing;

        public bool MountsByDefault = true;

        public bool AllowsBots = true;

        public int UsualScore = 1;

        public IModeBehaviour Behaviour;
    }
}
