using System;
using System.Linq;
using NoQuarter.Scripting;
using UnityEngine;

// The per-match Quant table: one quantizer per server->client numeric field.
// Position intervals derive from the pack-declared arena bounds and the health and
// meter intervals from the content's stat ceilings, so every side builds the
// identical table. Shipped inside MatchStatics; the same table encodes the
// snapshot and the prediction state.

namespace NoQuarter.Net
{
    /// <summary>Encode-side clamp tallies. The value that was sent still decodes
    /// without fault; the count is what runaway-resolution debugging reads.</summary>
    public sealed class QuantStats
    {
        /// <summary>
        /// One slot per QuantField, indexed by its byte value.
        /// </summary>
        private readonly int[] clamped = new int[QuantTable.FieldCount];

        public int Total { get; private set; }

        public int this[QuantField field] => clamped[(byte)field];

        public void CountClamp(QuantField field) { clamped[(byte)field]++; Total++; }
    }

    /// <summary>The quantizers of one match, one per field. An out-of-interval value
    /// clamps and counts.</summary>
    public sealed class QuantTable
    {
        /// <summary>The most fields the encoded table admits.</summary>
        public const int MaxWireFields = 31;

        /// <summary>Index of the fine angle field.</summary>
        public const int AngleFineBits = 12;

        /// <summary>Codes per angle at the coarse width.</summary>
        public const int AngleCoarseBits = 8;

        // The position and aim resolutions.
        public const float PositionStep = 0.25f;
        public const float AimStep = 0.5f;
        private readonly Quant[] fields;

        private QuantTable(Quant[] fields) { this.fields = fields; }

        public Quant this[QuantField field] => fields[(byte)field];

        /// <summary>Bits in the encoded table: the field count, then per field its ordinal,
        /// lo, step, and bit width.</summary>
        public static int MaxBits => Wire.RangeBits(0, MaxWireFields) +
            MaxWireFields * (Wire.RangeBits(0, MaxWireFields) + 64 + Wire.RangeBits(1, 24));

        /// <summary>The per-match table, built from the arena pack and the content
        /// database's stat ceilings.</summary>
        public static QuantTable Build(ArenaJson arena, ContentDatabase content)
        {
            if (arena == null) throw new ArgumentNullException(nameof(arena));
            if (content == null) throw new ArgumentNullException(nameof(content));
            // Starting at 1 keeps the spans positive when there are no fighters or every ceiling
            // is zero: Covering(0, 4, 0.5) still gives 8 entries.
            float maxHealth = 1f, maxMeter = 1f;
            foreach (var fighter in content.Fighters.All)
            {
                maxHealth = Math.Max(maxHealth, fighter.MaxHealth);
                // One meter quantizer serves both energy and charge, so it spans the larger of the
                // two.
                maxMeter = Math.Max(maxMeter, Math.Max(fighter.MaxEnergy, fighter.MaxCharge));
            }

            return Build(arena.Bounds, maxHealth, maxMeter);
        }

        /// <summary>The arithmetic table: positions span the arena bounds with a 1600 u
        /// margin on every side, health and meter span four times their ceilings, and
        /// the remaining fields use fixed quantizers.</summary>
        public static QuantTable Build(Rect bounds, float maxHealth, float maxMeter)
        {
            const float positionMargin = 1600f;
            var fields = new Quant[FieldCount];
            // For example, x bounds of 0..3200 become -1600..4800, which is 25600 entries at 0.25.
            fields[(byte)QuantField.PosX] = Quant.Covering(bounds.xMin - positionMargin, bounds.xMax + positionMargin, PositionStep);
            fields[(byte)QuantField.PosY] = Quant.Covering(bounds.yMin - positionMargin, bounds.yMax + positionMargin, PositionStep);
            // Aim points (input aims, cursors) share the same interval but at AimStep, which gives
            // half the entries of the positions.
            fields[(byte)QuantField.AimX] = Quant.Covering(bounds.xMin - positionMargin, bounds.xMax + positionMargin, AimStep);
            fields[(byte)QuantField.AimY] = Quant.Covering(bounds.yMin - positionMargin, bounds.yMax + positionMargin, AimStep);
            // Sizes and scales reach the simulation's cap on a final size, 16.
            fields[(byte)QuantField.Size] = Quant.Covering(0f, 16f, 1f / 64);
            // For example, maxHealth 100 gives 0..400 at 0.5, which is 800 entries; a meter
            // ceiling of 100 gives 0..400 at 0.0625, which is 6400 entries.
            fields[(byte)QuantField.Health] = Quant.Covering(0f, 4f * maxHealth, 0.5f);
            fields[(byte)QuantField.Meter] = Quant.Covering(0f, 4f * maxMeter, 0.0625f);
            // Fractions and colour channels: 0..1 in 256 codes.
            fields[(byte)QuantField.Unit] = new Quant(0f, 0.003921569f, 8);
            fields[(byte)QuantField.Tint] = new Quant(0f, 0.003921569f, 8);
            // A shape's base width and length, in world units.
            fields[(byte)QuantField.Extent] = Quant.Covering(0f, 4096f, PositionStep);
            fields[(byte)QuantField.Pitch] = Quant.Covering(-4f, 4f, 1f / 64);
            fields[(byte)QuantField.Volume] = Quant.Covering(0f, 4f, 1f / 64);
            fields[(byte)QuantField.ForceSpeed] = Quant.Covering(0f, 64f, 1f / 16);
            // Blood power is capped at 200 where it is emitted.
            fields[(byte)QuantField.BloodPower] = Quant.Covering(0f, 200f, 0.25f);
            fields[(byte)QuantField.EffectScale] = Quant.Covering(0f, 16f, 1f / 64);

            // Every field is checked before the table is constructed, so a built table never holds
            // a quantizer that fails Check.
            for (int i = 0; i < fields.Length; i++)
            {
                string invalid = fields[i].Check();
                if (invalid != null)
                    throw new ArgumentException($"quantizer {(QuantField)i}: {invalid}");
            }
            return new QuantTable(fields);
        }

        /// <summary>
        /// Write encodes the count in 0..MaxWireFields, so this must stay at most 31.
        /// </summary>
        public static readonly int FieldCount = Enum.GetValues(typeof(QuantField)).Length;

        /// <summary>Field count is an ordinary bounded natural; each field carries its ordinal
        /// so a reordered decode is a typed error rather than silently wrong values.</summary>
        public void Write(BitWriter w)
        {
            // Read consumes exactly this order: the count, then ordinal, lo, step and bits per
            // field. MaxBits sizes for MaxWireFields rather than FieldCount, and its 64 covers the
            // two 32-bit floats.
            Wire.WriteRange(w, FieldCount, 0, MaxWireFields);
            for (int i = 0; i < FieldCount; i++)
            {
                Wire.WriteRange(w, i, 0, MaxWireFields);
                Wire.WriteF32(w, fields[i].Lo);
                Wire.WriteF32(w, fields[i].Step);
                Wire.WriteRange(w, fields[i].Bits, 1, 24);
            }
        }

        public static QuantTable Read(BitReader r)
        {
            int count = Wire.ReadRange(r, 0, MaxWireFields);
            // A peer whose QuantField list has a different length fails here rather than
            // mis-assigning quantizers.
            if (count != FieldCount) throw new NetProtocolException($"quant table has {count} fields, not {FieldCount}");
            var fields = new Quant[FieldCount];
            for (int i = 0; i < FieldCount; i++)
            {
                int ordinal = Wire.ReadRange(r, 0, MaxWireFields);
                if (ordinal != i) throw new NetProtocolException($"quant field {ordinal} where {(QuantField)i} belongs");
                float lo = Wire.ReadF32(r), step = Wire.ReadF32(r);
                int bits = Wire.ReadRange(r, 1, 24);
                fields[i] = new Quant(lo, step, bits);
                // The triple comes off the wire, so it gets the same Check as a built table.
                string invalid = fields[i].Check();
                if (invalid != null) throw new NetProtocolException($"quant {(QuantField)i}: {invalid}");
            }
            return new QuantTable(fields);
        }

        public bool SameAs(QuantTable other)
        {
            if (other == null) return false;
            // Every quantizer must match, since a differing one would decode the same codes to
            // different values on each side.
            for (int i = 0; i < FieldCount; i++) if (!fields[i].Equals(other.fields[i])) return false;
            return true;
        }

        /// <summary>The widest field, in bits.</summary>
        public int WidestBits
        {
            get
            {
                int widest = 0;
                foreach (var f in fields) widest = Math.Max(widest, f.Bits);
                return widest;
            }
        }
    }
}
