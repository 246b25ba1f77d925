namespace NoQuarter.Net;

using System;
using NoQuarter.Model;

/// <summary>
/// What one match's wire looks like: the quantiser from <see cref="MatchStart"/>, the shared
/// id tables, and the mode-owned HUD schema. Both ends construct one of these from the same
/// <see cref="MatchStart"/>.
/// </summary>
public sealed class MatchWire
{
    public readonly ushort MatchSerial;
    public readonly QuantTable Quant;
    public readonly ContentIndex Index;
    public readonly IVarKeys VarKeys;
    public readonly int EventWindow;
    public readonly HudSchema ModeHud;        // this match's mode-owned HUD schema, resolved once from Index
    public readonly QuantStats Stats = new();

    public MatchWire(ushort matchSerial, QuantTable quant, ContentIndex index, int eventWindow = 4,
        IVarKeys varKeys = null, string customMode = null)
    {
        // eventWindow must be 1 to 8.
        if (eventWindow is < 1 or > 8) throw new ArgumentOutOfRangeException(nameof(eventWindow));
        MatchSerial = matchSerial;
        Quant = quant ?? throw new ArgumentNullException(nameof(quant));
        Index = index ?? throw new ArgumentNullException(nameof(index));
        EventWindow = eventWindow;
        VarKeys = varKeys ?? VarKeyList.Empty;
        // With no custom mode, or one the index does not list, the match gets the empty mode HUD.
        ModeHud = string.IsNullOrEmpty(customMode) ? HudSchema.Empty : index.ModeHudOf(customMode);
    }

    /// <summary>The whole agreement, from the <see cref="MatchStart"/> both sides read.</summary>
    public static MatchWire For(in MatchStart start, ContentIndex index, IVarKeys varKeys = null)
        => new(start.MatchSerial, start.Quant, index, start.EventWindow, varKeys, start.CustomMode);

    /// <summary>Write a quantised field, counting clamped values.</summary>
    public void WriteQuant(BitWriter w, QuantField field, float value)
    {
        var q = Quant[field];
        var bits = q.Encode(value, out bool clamped);
        // A clamped value is still written. Stats only counts it.
        if (clamped) Stats.CountClamp(field);
        w.WriteBits(bits, q.Bits);
    }
    public float ReadQuant(BitReader r, QuantField field)
    {
        var q = Quant[field];
        // Reads exactly q.Bits, so both ends must hold the same QuantTable or every later field is
        // misaligned.
        return q.Decode(r.ReadBits(q.Bits));
    }
    public float Round(QuantField field, float value) => Quant[field].Round(value);
}
