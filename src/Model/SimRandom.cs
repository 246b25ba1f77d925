/*
 * Small deterministic generator built on xor-shift steps over a 32-bit state.
 */
namespace NoQuarter.Model
{
    public sealed class SimRandom
    {
        private uint state;

        public SimRandom(int seed)
        {
            state = (uint)seed;
            // A zero state would stay zero forever under the shifts, so it is swapped for a fixed
            // non-zero value.
            if (state == 0)
            {
                state = 2654435769u;
            }
        }

        public uint NextUInt()
        {
            uint x = state;
            x ^= x << 13;
            x ^= x >> 17;
            x ^= x << 5;
            state = x;
            return x;
        }

        public int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive)
            {
                return minInclusive;
            }
            // Empty or inverted ranges return min.
            return minInclusive + (int)(NextUInt() % (uint)(maxExclusive - minInclusive));
        }

        public float Value()
        {
            // The top 24 bits, scaled into [0, 1).
            return (NextUInt() >> 8) * 5.9604645E-08f;
        }

        public float Range(float min, float max)
        {
            return min + (max - min) * Value();
        }

        public bool Chance()
        {
            // The low bit decides, giving even odds.
            return ((NextUInt() & 1) == 0);
        }
    }
}
