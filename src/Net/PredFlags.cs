/*
 * Ushort flag set of eleven bits; StateBits is (1 << 11) − 1 = 2047, covering Ghost through
 * LockRotate.
 */
namespace NoQuarter.Net;

[Flags]
public enum PredFlags : ushort
{
    None = 0,
    Ghost = 1 << 0,
    Busy = 1 << 1,
    WasIdle = 1 << 2,
    Visible = 1 << 3,
    Invulnerable = 1 << 4,
    Ult = 1 << 5,
    Winner = 1 << 6,
    Controlled = 1 << 7,
    LockMove = 1 << 8,
    LockAct = 1 << 9,
    LockRotate = 1 << 10,
    StateBits = (1 << 11) - 1,
}
