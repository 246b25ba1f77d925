using System.Collections.Generic;
using NoQuarter.Model;

namespace NoQuarter.Server
{
    /// <summary>One simulated tick's return value for the Runner: the match summary, the frames for the
    /// recipients, and the saves and UI updates collected during the tick.</summary>
    public readonly struct TickOutput
    {
        public readonly uint Tick;
        public readonly MatchSummary Summary;
        public readonly IReadOnlyList<RecipientFrame> Frames;
        public readonly IReadOnlyList<SaveWrite> Saves;
        public readonly IReadOnlyList<UiUpdate> Ui;
        public TickOutput(uint tick, MatchSummary summary, IReadOnlyList<RecipientFrame> frames,
            IReadOnlyList<SaveWrite> saves = null, IReadOnlyList<UiUpdate> ui = null)
        {
            Tick = tick;
            Summary = summary;
            Frames = frames;
            Saves = saves;
            Ui = ui;
        }
    }
}
