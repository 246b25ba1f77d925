using System.Collections.Generic;
using MoonSharp.Interpreter;
using NoQuarter.Model;
using NoQuarter.Net;

namespace NoQuarter.Server
{
    /// <summary>One sample of a fighter's HUD values per simulated tick, for everyone who sees them.</summary>
    /// <remarks>
    /// Everyone who sees a player's HUD shares one sample of it. The sample is every key of the class's
    /// HUD schema in the schema's own order, absences included.
    /// </remarks>
    public sealed class HudSampler
    {
        private readonly ContentIndex index;
        private readonly Dictionary<int, List<HudValue>> cache = new Dictionary<int, List<HudValue>>();
        private readonly Stack<List<HudValue>> pool = new Stack<List<HudValue>>();

        public HudSampler(ContentIndex index) { this.index = index; }

        /// <summary>How often a class's values were actually read, for the tick report: once per fighter
        /// per tick, however many seats share it. A rising count against a steady fighter count is the
        /// per-seat work creeping back.</summary>
        public int Calls { get; private set; }

        /// <summary>Discard the cache. <see cref="Of"/> is called many times in a tick, and nothing the
        /// class does between those calls is meant to show up in them.</summary>
        public void Clear()
        {
            foreach (var values in cache.Values)
            {
                // Null samples are cached too but are not lists to reuse.
                if (values != null) { pool.Push(values); }
            }
            cache.Clear();
        }

        /// <summary>The tick's sample for a fighter, or null when the class shows nothing this tick.</summary>
        public IReadOnlyList<HudValue> Of(Fighter f)
        {
            // A null result is cached as well, so a class showing nothing is not asked again this
            // tick.
            if (cache.TryGetValue(f.Id, out var values)) { return values; }
            var sampled = Sample(f);
            cache[f.Id] = sampled;
            return sampled;
        }

        private List<HudValue> Sample(Fighter f)
        {
            // The class is then unknown to the clients: nothing to show.
            int cls = index.Classes.IndexOf(f.Def.Id);
            if (cls < 0 || f.Def.Behaviour == null) { return null; }
            // Counted only when the script is actually called.
            ++Calls;
            var table = f.Def.Behaviour.GetHudState(f) as Table;
            if (table == null) { return null; }
            var schema = index.HudOf(cls);
            // A pooled list may be shorter than the schema; it grows as needed.
            var values = pool.Count > 0 ? pool.Pop() : new List<HudValue>(schema.Count);
            values.Clear();
            // Every schema key is written in order, absent ones included, so the client can read
            // values by position.
            foreach (var key in schema.Keys) { values.Add(ValueOf(table.Get(key))); }
            return values;
        }

        /// <summary>One value in its wire form. A function or a table is absent rather than an empty
        /// string, so "not there" stays different from "there" after a round trip.</summary>
        public static HudValue ValueOf(DynValue v, int maxBytes = 32)
        {
            switch (v.Type)
            {
                case DataType.Boolean: return HudValue.Of(v.Boolean);
                case DataType.Number: return HudValue.Of((float)v.Number);
                case DataType.String: return HudValue.Of(v.String, maxBytes);
                // Nil, functions and tables all become Absent.
                default: return HudValue.Absent;
            }
        }
    }
}
