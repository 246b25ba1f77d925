/*
 * Circular boundary; Outside reports points strictly farther than Radius from Center, comparing
 * squared distances to skip a square root, and returns false while inactive.
 */
using UnityEngine;

namespace NoQuarter.Model
{
    public struct DeathRing
    {
        public bool Active;

        public Vector2 Center;

        public float Radius;

        public bool Outside(Vector2 p)
        {
            if (Active)
            {
                return (p - Center).sqrMagnitude > Radius * Radius;
            }
            return false;
        }
    }
}
