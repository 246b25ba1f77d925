/*
 * Builds immutable, value-compared keys for RNG stream demands and gives each a 64-bit SeedHash.
 * The three static factories are the only way to construct a key, and all of them go through the
 * private constructor, which computes depth and SeedHash once. A child key folds in its parent's
 * SeedHash, so its seed depends on its whole chain of ancestors.
 */
using System;

namespace NoQuarter.Model
{
    // Identity of one logical demand for an RNG stream.
    // A key names a track, a child of another key, or an engine hook.
    // Child keys nest up to a fixed depth; deeper requests yield null.
    public sealed class SpawnKey : IEquatable<SpawnKey>
    {
        public readonly SpawnKeyKind Kind;
        public readonly string TrackName;   // Kind == Track
        public readonly uint Seq;           // Kind == Track, Hook
        public readonly uint InputOrdinal;  // Kind == Track, Hook
        public readonly int Step;           // Kind == Track
        public readonly int Ordinal;        // creation order among siblings
        public readonly SpawnKey Parent;    // child keys only

        public readonly ulong SeedHash;
        readonly int depth;

        SpawnKey(SpawnKeyKind kind, string trackName, uint seq, uint inputOrdinal, int step, int ordinal, SpawnKey parent)
        {
            Kind = kind; TrackName = trackName; Seq = seq; InputOrdinal = inputOrdinal;
            Step = step; Ordinal = ordinal; Parent = parent;
            // Roots start at depth 0 and each child is one level deeper; ForChild reads this to
            // cap nesting.
            depth = parent == null ? 0 : parent.depth + 1;

            // Applies an FNV-1a hash over the fields in a fixed order; unchecked lets the
            // multiplies wrap mod 2^64 instead of throwing in a checked context.
            unchecked
            {
                ulong h = 14695981039346656037UL;
                h = (h ^ (ulong)kind) * 1099511628211UL;
                if (trackName != null) foreach (char c in trackName) h = (h ^ c) * 1099511628211UL;
                h = (h ^ seq) * 1099511628211UL;
                h = (h ^ inputOrdinal) * 1099511628211UL;
                // Casting through uint keeps a negative value to 32 bits, so a step of -1 hashes
                // as 0xFFFFFFFF rather than a sign-extended 64-bit value.
                h = (h ^ (ulong)(uint)step) * 1099511628211UL;
                h = (h ^ (ulong)(uint)ordinal) * 1099511628211UL;
                // Chaining the parent's hash makes two children with the same ordinal but
                // different parents seed differently.
                if (parent != null) h = (h ^ parent.SeedHash) * 1099511628211UL;
                SeedHash = h;
            }
        }

        public static SpawnKey ForTrack(string trackName, uint startSeq, uint startOrdinal, int step, int ordinal)
            => new SpawnKey(SpawnKeyKind.Track, trackName, startSeq, startOrdinal, step, ordinal, null);

        /// <summary>
        /// A null parent, or a parent at depth 8, yields null. A parent at depth 7 still gets a
        /// child, at depth 8.
        /// </summary>
        public static SpawnKey ForChild(SpawnKey parent, int ordinal)
            => (parent != null && parent.depth < 8) ? new SpawnKey(SpawnKeyKind.Child, null, 0, 0, 0, ordinal, parent) : null;

        public static SpawnKey ForHook(uint seq, uint inputOrdinal, int ordinal)
            => new SpawnKey(SpawnKeyKind.Hook, null, seq, inputOrdinal, 0, ordinal, null);

        public bool Equals(SpawnKey other)
            => (object)this == other || (other != null && Kind == other.Kind && TrackName == other.TrackName
               && Seq == other.Seq && Step == other.Step && Ordinal == other.Ordinal && object.Equals(Parent, other.Parent));

        public override bool Equals(object obj) => obj is SpawnKey k && Equals(k);

        public override int GetHashCode()
            => (((((int)Kind * 397 ^ (TrackName?.GetHashCode() ?? 0)) * 397 ^ (int)Seq) * 397 ^ Step) * 397 ^ Ordinal) * 397 ^ (Parent?.GetHashCode() ?? 0);

        public override string ToString()
        {
            switch (Kind)
            {
                case SpawnKeyKind.Track: return $"Track({TrackName}@{Seq}, step {Step}, #{Ordinal})";
                // Calls Parent's ToString recursively, so the text nests once per ancestor.
                case SpawnKeyKind.Child: return $"Child({Parent}, #{Ordinal})";
                default: return $"Hook({Seq}, #{Ordinal})";
            }
        }
    }
}
