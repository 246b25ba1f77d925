using UnityEngine;

namespace NoQuarter.Model;

/// <summary>A fighter as a bot knows it: where it was seen, how it moves, and how far it is.</summary>
public sealed class BotTrack
{
    public Fighter Fighter;
    public bool Enemy;
    public bool Visible;
    public int FirstSeen;
    public int LastSeen;
    public Vector2 Position;
    public Vector2 Velocity;
    public float Distance;
    internal Vector2 LastRaw;
    internal bool HasRaw;
    internal int Stamp;

    /// <summary>In view, and long enough for the bot to have reacted to it.</summary>
    public bool Noticed(int tick, int reaction) => Visible && tick - FirstSeen >= reaction;

    /// <summary>In view, or seen recently enough to still be kept in mind.</summary>
    public bool Remembered(int tick, int memory) => Visible || tick - LastSeen <= memory;

    /// <summary>
    /// Linear: assumes the current velocity holds for the given ticks.
    /// </summary>
    public Vector2 Predict(float ticks) => Position + Velocity * ticks;
}

/// <summary>Something that may hurt the bot, and how it would be avoided.</summary>
public sealed class BotThreat
{
    public Actor Actor;
    public Fighter Owner;
    public string Kind;
    public Vector2 Position;
    public Vector2 Velocity;
    public float Eta;
    public float Miss;
    public float Damage;
    public bool Zone;
    public bool FaceAway;
    public bool Telegraph;
    public bool Lasting;
    public bool FromAlly;
    public float Blast;
    public bool Line;
    public Vector2 LineOrigin;
    public Vector2 LineDirection;
    public int FirstSeen;
    public bool WillDodge;
    public float Weight = 1f;

    /// <summary>
    /// Unlike a track, a threat needs no visibility to count as noticed.
    /// </summary>
    public bool Noticed(int tick, int reaction) => tick - FirstSeen >= reaction;

    /// <summary>The way out: off a line, out of a zone, or to the side of a moving threat's path.</summary>
    public Vector2 AwayFrom(Vector2 me)
    {
        if (Line)
        {
            float along = Vector2.Dot(me - LineOrigin, LineDirection);
            // The line is a ray: behind its origin the nearest point is the origin itself.
            Vector2 nearest = LineOrigin + LineDirection * Mathf.Max(0f, along);
            return SimMath.NormalizeOrZero(me - nearest);
        }
        // A zone or a near-still threat is left straight away from its centre.
        if (Zone || Velocity.sqrMagnitude < 0.01f)
            return SimMath.NormalizeOrZero(me - Position);
        Vector2 heading = Velocity.normalized;
        Vector2 side = new Vector2(-heading.y, heading.x);
        // Step across the moving threat's heading on the side the bot is already on; exactly on
        // the path it takes the +side.
        return Vector2.Dot(me - Position, side) >= 0f ? side : -side;
    }
}
