using UnityEngine;

namespace NoQuarter.Model
{
    /// <summary>The action codes an input frame carries (InputFrame.Action); the wire takes 0..11.</summary>
    public enum ActionButton
    {
        None = 0,
        Primary = 1,
        Secondary = 2,
        E = 3,
        R = 4,
        Q = 5,
        Mobility = 6,
        Ultimate = 7,
        MobilityPrimary = 8,
        MobilitySecondary = 9,
        Mount = 10,
        /// <summary>Both attack buttons at once; a class without BothButtons reads it as Secondary.</summary>
        BothAttacks = 11,
        /// <summary>Resets the animation and holds the fighter for one tick.</summary>
        Freeze = 127,
    }

    /// <summary>
    /// One tick of a fighter's intent: movement keys (-1..1 on each axis), the action pressed
    /// (0 = none), where the cursor is in the world and the facing it gives.
    /// </summary>
    public struct InputFrame
    {
        public float MoveX;

        public float MoveY;

        public int Action;

        public Vector2 Aim;

        /// <summary>Radians.</summary>
        public float Facing;

        /// <summary>No keys and no action, aiming at a point and facing an angle.</summary>
        public static InputFrame Idle(Vector2 aim, float facing)
        {
            return new InputFrame { Aim = aim, Facing = facing };
        }

        /// <summary>
        /// A frame as it came off the wire: movement to its sign, an action past maxAction (or below
        /// 0) to none, the aim held inside aimBounds (a non-finite aim stays on the fighter), and the
        /// facing the client sent, or when it sent none (NaN), the angle from the fighter to the aim.
        /// </summary>
        public static InputFrame FromWire(sbyte moveX, sbyte moveY, byte action, int maxAction, Vector2 aim, float facing, Fighter fighter, Rect aimBounds)
        {
            Vector2 at = fighter.Position;
            if (SimLimits.IsFinite(aim.x) && SimLimits.IsFinite(aim.y))
            {
                at = new Vector2(Mathf.Clamp(aim.x, aimBounds.xMin, aimBounds.xMax), Mathf.Clamp(aim.y, aimBounds.yMin, aimBounds.yMax));
            }
            if (!SimLimits.IsFinite(facing))
            {
                Vector2 to = at - fighter.Position;
                // An aim on the fighter itself gives no angle, so the fighter keeps its rotation.
                facing = to.sqrMagnitude > 0.0001f ? SimMath.Angle(to) : fighter.Rotation;
            }
            return new InputFrame
            {
                MoveX = Mathf.Clamp(moveX, -1, 1),
                MoveY = Mathf.Clamp(moveY, -1, 1),
                Action = action <= maxAction ? action : 0,
                Aim = at,
                Facing = facing,
            };
        }
    }
}
