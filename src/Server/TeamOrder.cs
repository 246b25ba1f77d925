using System.Numerics;
using NoQuarter.Model;
using NoQuarter.Net;

namespace NoQuarter.Server;

/// <summary>
/// A room's active teams as a bit set (bit n for team n, in slot order), and the names the lobby
/// shows for slots.
/// </summary>
public static class TeamOrder
{
    /// <summary>Every team a room can field, in slot order.</summary>
    public static readonly Team[] Teams = Enumerable.Range(0, Limits.MaxTeams).Select(n => (Team)n).ToArray();

    public static int Bit(Team team) => 1 << (int)team;

    public static bool IsActive(int teams, Team team) => (teams & Bit(team)) != 0;

    /// <summary>The set of the first count teams: 2 gives the first two.</summary>
    public static int FirstTeams(int count) => (1 << Math.Clamp(count, 0, Limits.MaxTeams)) - 1;

    public static int CountActive(int teams) => BitOperations.PopCount((uint)teams);

    /// <summary>"Red Team", "Spectators", or "no team" for a member not placed yet.</summary>
    public static string SlotName(int slot) =>
        slot == RoomSlot.Spectator ? "Spectators" : RoomSlot.IsTeam(slot) ? RoomSlot.TeamOf(slot) + " Team" : "no team";
}
