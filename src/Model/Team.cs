namespace NoQuarter.Model
{
    /// <summary>
    /// A side in a match. The wire carries the seven playable teams as 0..6 (a room's slots, scores,
    /// winners); Neutral and Spectator stand past them and are clamped when sent.
    /// </summary>
    public enum Team
    {
        Red = 0,
        Blue = 1,
        Green = 2,
        Yellow = 3,
        Purple = 4,
        Orange = 5,
        /// <summary>Observers, and the "no one" that wins when a co-op team is beaten.</summary>
        Black = 6,
        /// <summary>No side: the world itself, e.g. before anyone has hit a fighter.</summary>
        Neutral = 7,
        Spectator = 8,
    }
}
