using System.Collections.Generic;
using NoQuarter.Model;
using UnityEngine;

namespace NoQuarter.Server
{
    /// <summary>The hittable shape every fighter's shot is tested against, for the last ticks.</summary>
    /// <remarks>
    /// A shot arrives where the shooter saw it, a round trip in the past, so the shape a fighter had
    /// then is the one it is tested against.
    ///
    /// The whole shape is kept, not only the position: its kind, size and rotation change while a
    /// fighter moves.
    /// </remarks>
    public sealed class HitBoxHistory
    {
        /// <summary>How many past ticks are kept.</summary>
        public const int Ticks = 24;

        /// <summary>Each tick's shapes, kept in its own reused dictionary: a tick per frame times the
        /// fighters would otherwise be the allocation the whole match makes.</summary>
        private readonly Dictionary<int, HitShape>[] slots = new Dictionary<int, HitShape>[Ticks];
        private readonly int[] tickOf = new int[Ticks];

        public HitBoxHistory()
        {
            for (int i = 0; i < Ticks; i++)
            {
                slots[i] = new Dictionary<int, HitShape>();
                tickOf[i] = int.MinValue;
            }
        }

        /// <summary>The shapes of the living fighters at the world's current tick.</summary>
        public void Record(World world)
        {
            int slot = Slot(world.Tick);
            var at = slots[slot];
            // The slot is reused for the new tick, so any tick 24 back is overwritten here.
            at.Clear();
            tickOf[slot] = world.Tick;
            // A dead fighter is left out: it is not something a shot registers against.
            foreach (var f in world.Fighters)
            {
                // A fighter missing from a slot cannot be hit at that tick.
                if (!f.IsDead) { at[f.Id] = f.HitBox; }
            }
        }

        /// <summary>A fighter's shape at a lag-compensated tick, interpolated between the two ticks it
        /// falls between so that what lands is what was drawn. False when it is not in the window.</summary>
        public bool TryGet(int id, float at, int presentTick, in HitShape present, out HitShape shape)
        {
            // The present tick answers with the present shape.
            shape = present;
            // Time "at" is fractional: 10.25 blends tick 10 and tick 11 at a quarter.
            int older = Mathf.FloorToInt(at);
            float partial = at - older;
            if (!TryAt(id, older, presentTick, in present, out var before))
            {
                return false;
            }
            // A whole tick needs no blend.
            if (partial <= 0f)
            {
                shape = before;
                return true;
            }
            // The newer tick too: both ends must be in the window.
            if (!TryAt(id, older + 1, presentTick, in present, out var after))
            {
                return false;
            }
            shape = Lerp(in before, in after, partial);
            return true;
        }

        private bool TryAt(int id, int tick, int presentTick, in HitShape present, out HitShape shape)
        {
            shape = present;
            if (tick == presentTick)
            {
                return true;
            }
            // Ticks in the future, or more than 24 back, are outside the window.
            if (tick > presentTick || tick < presentTick - Ticks)
            {
                return false;
            }
            int slot = Slot(tick);
            // The stored tick must match, or the slot has been reused by a newer tick.
            return tickOf[slot] == tick && slots[slot].TryGetValue(id, out shape);
        }

        /// <summary>Two shapes a tick apart, as the same shape in between: centre, angle and size
        /// interpolated, the kind the newer one's.</summary>
        public static HitShape Lerp(in HitShape a, in HitShape b, float t)
        {
            return new HitShape
            {
                Kind = b.Kind,
                Center = Vector2.Lerp(a.Center, b.Center, t),
                Rotation = a.Rotation + SimMath.WrapAngle(b.Rotation - a.Rotation) * t,
                HalfWidth = Mathf.Lerp(a.HalfWidth, b.HalfWidth, t),
                HalfLength = Mathf.Lerp(a.HalfLength, b.HalfLength, t),
            };
        }

        private static int Slot(int tick) => ((tick % Ticks) + Ticks) % Ticks;
    }
}
