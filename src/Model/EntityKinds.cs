using System;

namespace NoQuarter.Model
{
    public enum EntityKind
    {
        Fighter,
        Actor,
    }

    /// <summary>A hit box's outline: a box through its rotation, or a circle of radius HalfWidth.</summary>
    public enum ShapeKind
    {
        Box,
        Circle,
    }

    /// <summary>Which world an entity stands for: the world's own, a copy of the server's, or one this
    /// side predicts ahead of the server.</summary>
    public enum EntityRole
    {
        Local,
        Replica,
        Predicted,
    }

    /// <summary>What an entity is kept from doing, for its life (Locks) or one tick (TickLocks).</summary>
    [Flags]
    public enum LockFlags
    {
        None = 0,
        Move = 1,
        Act = 2,
        Rotate = 4,
        All = Move | Act | Rotate,
    }

    /// <summary>
    /// Changes made to an entity from outside its own control, taken and sent with the owner's
    /// prediction block (a ushort on the wire).
    /// </summary>
    [Flags]
    public enum ExtCause : ushort
    {
        None = 0,
        Pos = 1,
        Force = 2,
        Status = 4,
        TimeScale = 8,
        Interrupt = 16,
        HardInterrupt = 32,
        Ownership = 64,
        Lifecycle = 128,
        InputRepeat = 256,
        InputDrop = 512,
    }

    /// <summary>Who changed an entity's look this tick.</summary>
    [Flags]
    public enum LookWriters
    {
        None = 0,
    }

    /// <summary>How an actor moves on its own: with its owner's scripts, or as a projectile.</summary>
    public enum MovementMode
    {
        OwnerLocked,
        Projectile,
    }

    /// <summary>How an actor's size follows its owner's (ownerSize: live, spawn or none).</summary>
    public enum OwnerSizeMode
    {
        Live,
        Spawn,
        None,
    }

    /// <summary>What a second copy of a status does (stacking: stack, longest or replace).</summary>
    public enum StatusStacking
    {
        Stack,
        Longest,
        Replace,
    }

    /// <summary>How a fighter's tick ended.</summary>
    public enum FighterTickResult
    {
        None,
        Died,
    }

    /// <summary>How two colliding entities stand to each other.</summary>
    public enum Relation
    {
        Friend,
        Foe,
    }

    /// <summary>The verdict of one collision check.</summary>
    public enum CheckOutcome
    {
        None,
    }

    /// <summary>The three lines of a player's damage account; PlayerStats indexes by these numbers.</summary>
    public enum DamageLine
    {
        Dealt = 0,
        Friendly = 1,
        Taken = 2,
    }

    /// <summary>What a SpawnKey names; the wire carries 0..2.</summary>
    public enum SpawnKeyKind
    {
        Track = 0,
        Child = 1,
        Hook = 2,
    }

    /// <summary>What a world is: the server's own, a copy of it, or a copy run ahead to predict.</summary>
    public enum WorldMode
    {
        Authoritative,
        Replica,
        Prediction,
    }
}
