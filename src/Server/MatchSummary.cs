/*
 * Holds one tick's published match state: its state, timer, winner and per-team scores.
 */
using System.Collections.Generic;
using NoQuarter.Model;

namespace NoQuarter.Server
{
    /// <summary>The match's state, timer, winner and scores, published with every output.</summary>
    public readonly struct MatchSummary
    {
        public readonly MatchState State;
        public readonly int Timer;
        public readonly bool HasWinner;
        public readonly Team WinTeam;
        public readonly IReadOnlyList<TeamScore> Scores;
        public MatchSummary(MatchState state, int timer, bool hasWinner, Team winTeam, IReadOnlyList<TeamScore> scores)
        {
            State = state;
            Timer = timer;
            HasWinner = hasWinner;
            WinTeam = winTeam;
            // Scores is kept as given, so the summary shares the caller's list.
            Scores = scores;
        }
    }

    public readonly struct TeamScore
    {
        public readonly Team Team;
        public readonly int Score;
        public TeamScore(Team team, int score)
        {
            Team = team;
            Score = score;
        }
    }
}
