using System;
using NoQuarter.Model;

// The per-match Quant table. Every continuous streamed value is encoded as
// `uint code` against a [lo, step, bits] triple, decoded by one multiply-add
// (+lo, *step). The value of each codebook entry is fixed and identical on both
// sides, so the multiply-add is authoritative: given the codes, client and server
// compute bit-identical floats. No runtime range fitting - a value outside the
// declared interval clamps to its nearest end.
namespace NoQuarter.Net
{
    /// <summary>One quantizer: a lo / step / bits triple. Code c decodes to
    /// <c>lo + (float)(c * step)</c> - one multiply-add, no table.</summary>
    public readonly struct Quant : IEquatable<Quant>
    {
        /// <summary>Code 0 decodes to exactly this value.</summary>
        public readonly float Lo;

        /// <summary>World units per code.</summary>
        public readonly float Step;

        public readonly int Bits;

        public Quant(float lo, float step, int bits)
        {
            Lo = lo;
            Step = step;
            Bits = bits;
        }

        /// <summary>The largest code: (2^bits)-1, computed in 64-bit space.</summary>
        public uint MaxCode => (uint)((1L << Bits) - 1L);

        /// <summary>The upper end of the interval; advisory (diagnostics, tests).</summary>
        public float Hi => Decode(MaxCode);

        /// <summary>The narrowest integer-bits quantizer over [lo, hi] at this step:
        /// ceil((hi - lo) / step) codebook entries. Overflow-safe at every input.</summary>
        public static Quant Covering(float lo, float hi, float step)
        {
            // The span is computed in double so a huge hi - lo or a tiny step cannot overflow
            // float. For example, lo -1600, hi 4800 and step 0.25 give 25600 entries.
            double span = Math.Ceiling((hi - (double)lo) / step);
            // Spans of 2^24 or more get 25 bits before any uint cast, and spans under 1 or NaN get
            // 0. Both fall outside 1..24, so Check rejects them instead of a cast wrapping.
            int bits = span >= (1 << 24) ? 25
                : span >= 1 ? BitWriter.BitsFor((uint)span)
                : 0;
            return new Quant(lo, step, bits);
        }

        /// <summary>Nearest codebook code, round-half-away-from-zero, clamped into the
        /// interval. <paramref name="clamped"/> reports any code clamp; the sender
        /// counts it (clamping never hides from diagnostics).</summary>
        public uint Encode(float value, out bool clamped)
        {
            clamped = false;
            // NaN compares false against both bounds below, so it is mapped to code 0 here and
            // reported as a clamp.
            if (float.IsNaN(value))
            {
                clamped = true;
                return 0;
            }
            // For example, lo -1600, step 0.25 and value -1599.875 give 0.5, which rounds to code
            // 1. Infinities reach the clamps below.
            double raw = Math.Round((value - (double)Lo) / Step, MidpointRounding.AwayFromZero);
            if (raw < 0)
            {
                clamped = true;
                return 0;
            }
            if (raw > MaxCode)
            {
                clamped = true;
                return MaxCode;
            }
            return (uint)raw;
        }

        /// <summary>The decode: one multiply-add. The SAME operation on both sides.</summary>
        public float Decode(uint code) => (float)(Lo + code * (double)Step);

        /// <summary>Encode then decode: the value the codebook preserves.</summary>
        public float Round(float value) => Decode(Encode(value, out _));

        /// <summary>Null when usable, otherwise why not. Reused by the table's decoder.</summary>
        public string Check()
        {
            // A zero step from a default Quant fails here, and 0 bits from Covering fails on the
            // next line.
            if (!SimLimits.IsFinite(Lo) || !SimLimits.IsFinite(Step) || Step <= 0f)
                return $"lo {Lo} / step {Step} must be finite with a positive step";
            if (Bits < 1 || Bits > 24) return $"{Bits} bits is outside 1..24";
            // Checked last because Hi decodes MaxCode and relies on Lo, Step and Bits already
            // being in range.
            if (!SimLimits.IsFinite(Hi)) return "the span overflows";
            return null;
        }

        public bool Equals(Quant o) => Wire.SameBits(Lo, o.Lo) && Wire.SameBits(Step, o.Step)
                                       && Bits == o.Bits;

        public override bool Equals(object obj) => obj is Quant q && Equals(q);
        public override int GetHashCode() => Lo.GetHashCode() ^ Step.GetHashCode() ^ Bits;

        public override string ToString() => $"Quant(lo {Lo}, step {Step}, {Bits} bits)";
    }
}
