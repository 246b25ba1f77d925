namespace NoQuarter.Model
{
    /// Server-side input decider for one bot. Runs on the server only;
    /// the produced <see cref="InputFrame"/>s are what get sequenced, logged and simulated,
    /// so replays never re-run a brain.
    public abstract class BotBrain
    {
        /// <summary>
        /// Called on the server only; the returned frame is what gets recorded, not the brain.
        /// </summary>
        public abstract InputFrame Think(Fighter self, World world);
    }
}
