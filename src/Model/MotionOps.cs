using UnityEngine;

namespace NoQuarter.Model
{
    /// <summary>The displacement recorded for one script track.</summary>
    public struct TrackMotion
    {
        public int Track;

        public Vector2 Disp;
    }

    public enum ForceOpKind
    {
        Add,
        Remove,
        ClearForces,
        ForceDecay,
        AgeStatuses,
    }

    /// <summary>
    /// One change to an entity's forces as it was made, stamped with the update, phase and track it
    /// happened in so a replay can place it.
    /// </summary>
    public struct ForceOp
    {
        public ForceOpKind Kind;

        public int Update;

        public int Phase;

        public int Track;

        public Vector2 Direction;

        public float Speed;

        public float Decay;

        /// <summary>The op's count: a removed index, or ticks of decay or status age.</summary>
        public int N;
    }
}
