/*
 * World-wide settings with defaults: a 1000 by 1000 area, 100-unit cells, the actor cap, a 1.333
 * global size factor read by Entity.RecomputeSize, and death ring tuning.
 */
using UnityEngine;

namespace NoQuarter.Model
{
    public sealed class WorldConfig
    {
        public Rect Bounds = new Rect(0f, 0f, 1000f, 1000f);

        public float CellSize = 100f;

        public int MaxActors = 1000;

        public float BaseSizeMultiplier = 1.333f;

        public float StealthShadowRadius;

        public DeathRingTuning DeathRing = new DeathRingTuning();
    }
}
