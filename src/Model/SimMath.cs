/*
 * Angle and vector helpers in radians, with wrapped angles kept in the range (-pi, pi].
 */
using System;
using UnityEngine;

namespace NoQuarter.Model
{
    public static class SimMath
    {
        public const float Pi = (float)Math.PI;

        public const float TwoPi = Pi * 2f;

        public const float HalfPi = Pi / 2f;

        /// <summary>
        /// IEEERemainder can give exactly -pi, which the first branch turns into pi. Example: 3pi/2
        /// becomes -pi/2.
        /// </summary>
        public static float WrapAngle(float angle)
        {
            angle = (float)Math.IEEERemainder((double)angle, (double)TwoPi);
            if (angle <= 0f - Pi)
            {
                angle += TwoPi;
            }
            else if (angle > Pi)
            {
                angle -= TwoPi;
            }
            return angle;
        }

        public static Vector2 Direction(float rotation)
        {
            return new Vector2(Mathf.Cos(rotation), Mathf.Sin(rotation));
        }

        public static float Angle(Vector2 direction)
        {
            return Mathf.Atan2(direction.y, direction.x);
        }

        public static Vector2 NormalizeOrZero(Vector2 v)
        {
            if (v != Vector2.zero)
            {
                return v.normalized;
            }
            return Vector2.zero;
        }

        /// <summary>
        /// A zero input yields the unit diagonal (1,1)/sqrt2 instead of zero, so callers always get
        /// a usable direction.
        /// </summary>
        public static Vector2 NormalizeNeverZero(Vector2 v)
        {
            if (v != Vector2.zero)
            {
                return v.normalized;
            }
            return new Vector2(1f, 1f).normalized;
        }

        public static Vector2 Reflect(Vector2 direction, Vector2 normal)
        {
            return Vector2.Reflect(direction, normal.normalized);
        }

        public static float AngleDelta(float current, float target)
        {
            return WrapAngle(target - current);
        }

        /// <summary>
        /// Moves at most rate radians the shorter way round. Example: current 0, target 3, rate 0.5
        /// gives 0.5; with rate 4 it lands on 3.
        /// </summary>
        public static float TurnTowards(float current, float target, float rate)
        {
            current = WrapAngle(current);
            float diff = AngleDelta(current, target);
            if (Mathf.Abs(diff) <= rate)
            {
                return WrapAngle(current + diff);
            }
            return WrapAngle(current + Mathf.Sign(diff) * rate);
        }

        /// <summary>
        /// Delta points from the other toward self, so this asks whether self faces away from the
        /// other within arc radians; coincident positions count as not back-turned.
        /// </summary>
        public static bool IsBackTurnedTo(Vector2 selfPos, float selfRotation, Vector2 otherPos, float arc)
        {
            Vector2 delta = selfPos - otherPos;
            if (delta == Vector2.zero)
            {
                return false;
            }
            return Mathf.Abs(AngleDelta(Angle(delta), selfRotation)) < arc;
        }

        /// <summary>
        /// Counter-clockwise rotation by angle using the standard 2D rotation matrix.
        /// </summary>
        public static Vector2 Rotate(Vector2 v, float angle)
        {
            float cos = Mathf.Cos(angle);
            float sin = Mathf.Sin(angle);
            return new Vector2(v.x * cos - v.y * sin, v.x * sin + v.y * cos);
        }
    }
}
