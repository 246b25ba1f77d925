using System.Collections.Generic;

namespace NoQuarter.Model
{
    // The authoritative match: the only entry point that advances gameplay.
    // It never touches graphics.
    public sealed class Simulation
    {
        public readonly World World;
        public readonly Match Match;

        /// <summary>
        /// The same content, config, rules and seed are what let a match replay the same way.
        /// </summary>
        public Simulation(IContent content, WorldConfig config, MatchRules rules, int seed)
        {
            World = new World(content, config, seed, WorldMode.Authoritative);
            Match = new Match(World, rules);
        }

        public int Tick { get { return World.Tick; } }

        // Set a player's intent. Ignored if that player's fighter is under local control.
        public void SetInput(int playerId, InputFrame input)
        {
            MatchPlayer player = Match.FindPlayer(playerId);
            // An unknown player, or one with no fighter, is ignored without error.
            if (player != null && player.Fighter != null && !player.Fighter.IsControlled) player.Fighter.RawInput = input;
        }

        // One fixed tick.
        public void Step()
        {
            // Runs in this order: the tick opens, match logic runs, then collisions are resolved
            // on the moved world.
            World.BeginTick();
            Match.Tick();
            World.ResolveCollisions();
        }

        public void DrainEvents(List<SimEvent> into) { World.Events.Drain(into); }
    }
}
