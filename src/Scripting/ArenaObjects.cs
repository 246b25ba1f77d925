using MoonSharp.Interpreter;
using NoQuarter.Model;
using System.Collections.Generic;
using UnityEngine;
 
namespace NoQuarter.Scripting
{
    /// <summary>The arena's placed actors. Spawning and the live id map live in one
    /// place, so the round that spawns them and the watcher that must address
    /// them later can never disagree about which id is which.</summary>
    public static class ArenaObjects
    {
        /// <summary>Place every declared object, in declaration order.</summary>
        public static void Spawn(World world, ArenaJson arena, LuaHost lua)
        {
            if (arena.objects == null) return;
            foreach (ArenaObjectJson o in arena.objects)
            {
                ActorDef def = world.Content.GetActor(o.actor);
                // An unknown actor is logged and skipped; ById skips the same entries, so the two
                // stay aligned.
                if (def == null)
                {
                    lua.Log.Error("[Arena] " + arena.id + ": unknown object actor '" + o.actor + "'");
                    continue;
                }
                DynValue args = o.args != null ? lua.ToLua(o.args) : DynValue.Nil;
                Actor a = world.Spawn(def, null, new Vector2(o.x, o.y), o.rotation, args);
                // Spawn may return null; such an object is not marked, and ById expects its id
                // slot to be 0.
                if (a != null) a.FromArena = true;
            }
        }

        /// <summary>The id the watcher addresses each declared object by, aligned
        /// index-for-index with arena.objects; an entry whose actor does not exist
        /// spawns nothing, so it has no id. When the real ids the game assigned
        /// are known, passing them keeps the two sides aligned; without them the
        /// ids are assumed to start at 1.</summary>
        public static Dictionary<int, ArenaObjectJson> ById(ArenaJson arena, IContent content,
            IReadOnlyList<int> ids = null)
        {
            Dictionary<int, ArenaObjectJson> map = new Dictionary<int, ArenaObjectJson>();
            if (arena?.objects == null) return map;
            int next = 0;
            foreach (ArenaObjectJson o in arena.objects)
            {
                if (content.GetActor(o.actor) == null) continue;
                // Given ids are read in order of successfully resolved entries. Any beyond the
                // list map to 0 and are left out. Without ids, numbering is 1, 2, 3 in that same
                // order.
                int id = ids != null && ids.Count > 0
                    ? (next < ids.Count ? ids[next] : 0)
                    : next + 1;
                // next moves forward even when the id is 0, so later entries keep their positions.
                next++;
                if (id > 0) map[id] = o; // the game's id 0 means "not spawned" (Spawn returned null)
            }
            return map;
        }
    }
}
