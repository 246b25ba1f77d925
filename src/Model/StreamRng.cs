/*
 * Stateless, reproducible randomness: each draw hashes a seed, an index, a call-site key and a
 * per-key counter, so results don't depend on the order in which other streams are used.
 * StreamDraws keeps that counter for each (seed, index, site), so repeated draws at one site
 * differ until Clear resets them. The Range, Value and Chance helpers turn raw 64-bit draws into
 * bounded numbers.
 */
using System.Collections.Generic;

namespace NoQuarter.Model
{
    public static class StreamRng
    {
        private const ulong C1 = 11400714819323198485uL;

        private const ulong C2 = 14029467366897019727uL;

        private const ulong C3 = 1609587929392839161uL;
        public static ulong Draw(ulong seed, uint index, uint site, int k)
        {
            // Each input is multiplied by a distinct constant and xored in before mixing; index
            // and site are widened to 64 bits first.
            return Mix(seed ^ (index * C1) ^ (site * C2) ^ ((uint)k * C3));
        }

        /// <summary>
        /// Adds a constant, then applies xor-shift and multiply rounds, so nearby inputs give
        /// unrelated outputs.
        /// </summary>
        public static ulong Mix(ulong z)
        {
            z += C1;
            z = (z ^ (z >> 30)) * 13787848793156543929uL;
            z = (z ^ (z >> 27)) * 10723151780598845931uL;
            return z ^ (z >> 31);
        }

        /// <summary>
        /// The salt is mixed before combining, so child seeds differ from the parent even for small
        /// salts.
        /// </summary>
        public static ulong Derive(ulong parentSeed, ulong salt)
        {
            return Mix(parentSeed ^ Mix(salt));
        }

        public static int Range(ulong bits, int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive)
            {
                return minInclusive;
            }
            // Widened to long, so ranges spanning most of int don't overflow. Example: min -5 and
            // max 5 use bits mod 10.
            return minInclusive + (int)(bits % (ulong)((long)maxExclusive - (long)minInclusive));
        }

        public static float Value(ulong bits)
        {
            // Uses bits 40 to 63, giving 24 bits scaled into [0, 1).
            return ((bits >> 40) & 0xFFFFFF) * 5.9604645E-08f;
        }

        public static bool Chance(ulong bits)
        {
            return ((bits & 1) == 0);
        }

        /// <summary>
        /// Folds each char of the chunk name, then the line and column, through xor-and-multiply
        /// steps; a null chunk hashes the same as an empty one.
        /// </summary>
        public static uint Site(string chunk, int line, int column)
        {
            uint h = 2166136261u;
            if (chunk != null)
            {
                foreach (char c in chunk)
                {
                    h = (h ^ c) * 16777619u;
                }
            }

            h = (h ^ (uint)line) * 16777619u;
            return (h ^ (uint)column) * 16777619u;
        }
    }
    public sealed class StreamDraws
    {
        private readonly Dictionary<(ulong seed, uint index, uint site), int> counts =
            new Dictionary<(ulong, uint, uint), int>();

        /// <summary>
        /// The first call for a key draws with k = 0, the next with 1, and so on.
        /// </summary>
        public ulong Next(ulong seed, uint index, uint site)
        {
            var key = (seed, index, site);
            counts.TryGetValue(key, out int k);
            counts[key] = k + 1;
            return StreamRng.Draw(seed, index, site, k);
        }

        public void Clear()
        {
            if (counts.Count > 0)
            {
                counts.Clear();
            }
        }
    }
}
