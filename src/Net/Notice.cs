/*
 * Defines two small enums: byte-backed NoticeKind, and OverrideMask, a ushort flag set with ten
 * single-bit values where All sets exactly bits 0 through 9.
 */
using System.Security.Cryptography;

namespace NoQuarter.Net;

public enum NoticeKind : byte
{
    Info,
    ShutdownSoon,
}

/// <summary>Which values a match start overrides.</summary>
[Flags]
public enum OverrideMask : ushort
{
    None = 0,
    MaxHealth = 1 << 0,
    MaxEnergy = 1 << 1,
    MaxCharge = 1 << 2,
    RunSpeed = 1 << 3,
    DamageMultiplier = 1 << 4,
    SizeMultiplier = 1 << 5,
    HitBoxResize = 1 << 6,
    BaseW = 1 << 7,
    BaseL = 1 << 8,
    Shape = 1 << 9,
    All = (1 << 10) - 1,
}
