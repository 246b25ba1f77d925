/*
 * A push along Direction whose speed falls linearly by Decay each step until it reaches zero.
 */
using UnityEngine;

namespace NoQuarter.Model
{
    public sealed class Force
    {
        public Vector2 Direction;

        public float Speed;

        public float Decay;

        /// <summary>
        /// Normalizes signs: a negative speed flips the direction instead, and a negative decay is
        /// made positive, so neither is negative afterwards.
        /// </summary>
        public Force(Vector2 direction, float speed, float decay)
        {
            Direction = direction;
            Speed = speed;
            Decay = decay;
            if (Speed < 0f)
            {
                Direction = -Direction;
                Speed = -Speed;
            }
            if (Decay < 0f)
            {
                Decay = -Decay;
            }
        }

        public void Step()
        {
            Speed = Decayed(Speed, Decay);
        }

        /// <summary>
        /// Non-positive speeds pass through unchanged; positive ones drop by decay and floor at
        /// zero, so 2 minus 5 gives 0.
        /// </summary>
        internal static float Decayed(float speed, float decay)
        {
            if (speed > 0f)
            {
                speed -= decay;
                if (speed < 0f)
                {
                    speed = 0f;
                }
            }
            return speed;
        }
    }
}
