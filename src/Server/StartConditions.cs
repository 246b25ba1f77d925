using System.Collections.Generic;
using NoQuarter.Net;

namespace NoQuarter.Server
{
    // The pure part of "can the room start".
    public static class StartConditions
    {
        // What the room is still waiting on, or null when the match may start.
        // The host's own readiness never blocks. The match needs at least
        // minTeams teams with players.
        public static string FirstProblem(IReadOnlyList<RoomMember> members, RoomMember host,
            bool requireAllReady, int minTeams = 2)
        {
            // The checks run in a fixed order and return the first problem found, so a member
            // lacking both team and class is reported as having no team.
            foreach (var member in members)
                if (member.IsHuman && member.Slot == 0)
                    return member.Name + " has no team";
            foreach (var member in members)
                if (member.IsSeated && string.IsNullOrEmpty(member.ClassId))
                    return member.Name + " has no class";
            // This also covers bots, so a bot whose content is not Ready holds up the start.
            foreach (var member in members)
                if (member.Content != MemberContent.Ready)
                    return member.Name + " is still downloading";
            int teamsWithPlayers = TeamsWithPlayers(members);
            if (minTeams <= 1 && teamsWithPlayers < 1) return "the team needs players";
            // The message says two, but it is shown for any minTeams above 1 that is not met.
            if (minTeams > 1 && teamsWithPlayers < minTeams) return "at least two teams need players";
            if (requireAllReady)
            {
                foreach (var member in members)
                    if (member.IsHuman && member.IsSeated && !ReferenceEquals(member, host) && !member.Ready)
                        return member.Name + " is not ready";
            }
            return null;
        }

        private static int TeamsWithPlayers(IReadOnlyList<RoomMember> members)
        {
            int present = 0;
            foreach (var member in members)
                if (member.IsSeated) present |= TeamOrder.Bit(RoomSlot.TeamOf(member.Slot));
            return TeamOrder.CountActive(present);
        }
    }
}
