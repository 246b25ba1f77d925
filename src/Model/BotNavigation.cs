using System;
using System.Collections.Generic;

namespace NoQuarter.Model
{
    // Hands out navigation grids for the bot, one per rounded body radius, and throws them all
    // away when the obstacles in the world change.
    public sealed class BotNavigation
    {
        readonly World world;
        int signature;
        readonly Dictionary<int, NavGrid> grids = new Dictionary<int, NavGrid>();
        int checkedTick = int.MinValue;

        public BotNavigation(World world) { this.world = world; }

        public NavGrid Grid(float radius)
        {
            // The obstacle signature is checked once per tick.
            if (checkedTick != world.Tick)
            {
                checkedTick = world.Tick;
                int s = NavGrid.Signature(world, out int live);
                // A changed live-obstacle count also clears the cache, in case the signature alone
                // misses it.
                if (s != signature || live != obstacles) grids.Clear();
                signature = s;
                obstacles = live;
            }
            // With no obstacles there is no grid; callers must handle null.
            if (obstacles == 0) return null;
            // Radii are rounded up to a step of 4, so nearby sizes share one grid.
            int r = (int)Math.Ceiling(radius / 4f) * 4;
            if (!grids.TryGetValue(r, out NavGrid g))
            {
                g = new NavGrid(world, r);
                grids[r] = g;
            }
            return g;
        }

        int obstacles;
    }
}
