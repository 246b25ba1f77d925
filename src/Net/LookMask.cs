namespace NoQuarter.Net;

/// <summary>What an entity circle LOOKS like; overrides only take effect via the mask.</summary>
[Flags]
public enum LookMask : byte
{
    None = 0,
    Spin = 1 << 0,
    VisualScale = 1 << 1,
    VisualAlpha = 1 << 2,
    TintRed = 1 << 3,
    Tint = 1 << 4,
    Label = 1 << 5,
    /// <summary>
    /// All is 1+2+4+8+16+32 = 63, covering the six defined bits. New bits must be added here as
    /// well.
    /// </summary>
    All = Spin | VisualScale | VisualAlpha | TintRed | Tint | Label,
}
