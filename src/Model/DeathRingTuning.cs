/*
 * Settings for the shrinking death ring and the damage it deals on a fixed tick interval.
 */
namespace NoQuarter.Model
{
    public sealed class DeathRingTuning
    {
        public int StartTicks = -1;

        public int CloseTicks;

        public float MinRadius;

        public int DamageEveryTicks = 30;

        public float DamagePerSecond;

        /// <summary>
        /// Damage per hit, taking 60 ticks per second: 6 per second every 30 ticks gives 3.
        /// </summary>
        public float HitDamage => DamagePerSecond * (float)DamageEveryTicks / 60f;

        /// <summary>
        /// On only when a start tick is set (StartTicks defaults to -1, which reads as off), the
        /// close time is positive, and both damage and interval are positive.
        /// </summary>
        public bool Enabled
        {
            get
            {
                if (StartTicks >= 0 && CloseTicks > 0 && DamagePerSecond > 0f)
                {
                    return DamageEveryTicks > 0;
                }
                return false;
            }
        }
    }
}
