using System;

namespace NoQuarter.Net
{
    /// <summary>
    /// Shared encoding primitives for wire messages.
    /// </summary>
    public static class Wire
    {
        /// <summary>A hash is 256 bits.</summary>
        public const int HashBits = 256;
        /// <summary>A player key is sixteen bytes.</summary>
        public const int KeyBits = 128;
        /// <summary>A variable integer takes at most five bytes.</summary>
        public const int VarMaxBits = 40;
        /// <summary>One four-byte word, as written by the current model codec.</summary>
        public const int F32Bits = 32;
        /// <summary>One eight-byte float.</summary>
        public const int F64Bits = 64;
        /// <summary>One eight-byte word, as written by the current model codec.</summary>
        public const int U64Bits = 64;

        /// <summary>Width of one variable integer whose largest value is <paramref name="max"/>.</summary>
        public static int VarBits(uint max) { return 8 * BitWriter.VarUIntSize(max); }

        /// <summary>
        /// Worst-case width of an id list with at most <paramref name="maxCount"/> ids.
        /// The most expensive list contains the largest deltas.
        /// </summary>
        public static int IdsMaxBits(int maxCount)
        { return RangeBits(0, maxCount) + maxCount * VarMaxBits; }

        /// <summary>
        /// Exactly 32 raw bits with no length prefix; both sides must agree on the field.
        /// </summary>
        public static void WriteU32(this BitWriter w, uint value) { w.WriteBits(value, F32Bits); }

        public static uint ReadU32(this BitReader r) { return r.ReadBits(F32Bits); }

        public static void WriteU64(this BitWriter w, ulong value)
        {
            // Low word first.
            w.WriteBits(unchecked((uint)value), F32Bits);
            w.WriteBits(unchecked((uint)(value >> F32Bits)), F32Bits);
        }

        public static ulong ReadU64(this BitReader r)
        {
            ulong low = r.ReadBits(F32Bits);
            ulong high = r.ReadBits(F32Bits);
            // The high word is shifted in ulong, so no bits are lost.
            return low | (high << F32Bits);
        }

        /// <summary>
        /// Float bits as written today. NaN and infinity never cross the wire.
        /// Denormals round-trip exactly.
        /// </summary>
        public static void WriteF32(this BitWriter w, float value)
        {
            // Non-finite values are written as zero because ReadF32 throws on them. Without this,
            // a NaN on the sender would break the whole message for the receiver.
            if (float.IsNaN(value) || float.IsInfinity(value)) value = 0f;
            w.WriteBits(unchecked((uint)BitConverter.SingleToInt32Bits(value)), F32Bits);
        }

        public static float ReadF32(this BitReader r)
        {
            // The raw bits are taken unchanged, so -0 and denormals keep their exact value.
            float value = BitConverter.Int32BitsToSingle(unchecked((int)r.ReadBits(F32Bits)));
            if (float.IsNaN(value) || float.IsInfinity(value))
                throw new NetProtocolException("non-finite float");
            return value;
        }

        /// <summary>Double bits as written today. NaN and infinity never cross the wire.</summary>
        public static void WriteF64(this BitWriter w, double value)
        {
            // Non-finite values become zero, for the same reason as in WriteF32.
            if (double.IsNaN(value) || double.IsInfinity(value)) value = 0;
            WriteU64(w, unchecked((ulong)BitConverter.DoubleToInt64Bits(value)));
        }

        public static double ReadF64(this BitReader r)
        {
            double value = BitConverter.Int64BitsToDouble(unchecked((long)ReadU64(r)));
            if (double.IsNaN(value) || double.IsInfinity(value))
                throw new NetProtocolException("non-finite double");
            return value;
        }

        /// <summary>Bit compare for losslessness tests, because -0 == +0 and NaN != NaN.</summary>
        public static bool SameBits(float a, float b)
        { return BitConverter.SingleToInt32Bits(a) == BitConverter.SingleToInt32Bits(b); }

        // -------- unsigned variable integer ------------------------------------

        public static void WriteVar(this BitWriter w, uint value) { w.WriteVarUInt(value); }

        /// <summary>
        /// Reads the variable integer. It rejects an overlong encoding and anything above
        /// <paramref name="max"/>, so a bad field does not arrive as a different number.
        /// </summary>
        public static uint ReadVar(this BitReader r, uint max = uint.MaxValue)
        {
            uint value = 0;
            int shift = 0;
            for (; ; )
            {
                // A 32-bit value needs at most five groups of seven bits, so a sixth byte is
                // refused before it is read. Example: 300 is 0xAC 0x02.
                if (shift > 28) throw new NetProtocolException("var too long");
                uint b = r.ReadBits(8);
                // The fifth byte sits at shift 28 and only its low four bits still fit in 32. Its
                // high nibble, the continuation bit among them, must be clear.
                if (shift == 28 && (b & 0xF0) != 0)
                    throw new NetProtocolException("var over 32 bits");
                // The cast from byte keeps b below 256 and the mask drops the continuation bit, so
                // only seven payload bits are merged per step.
                value |= (b & 0x7F) << shift;
                if ((b & 0x80) == 0)
                {
                    // A final zero byte after the first adds nothing, so it marks an overlong
                    // encoding. Refusing it keeps each number to exactly one byte form.
                    if (b == 0 && shift > 0)
                        throw new NetProtocolException("overlong var");
                    break;
                }
                shift += 7;
            }
            // The cap is checked only after the whole varint is consumed, so the reader is left
            // after the field even when it is refused.
            if (value > max) throw new NetProtocolException("value " + value + " is above " + max);
            return value;
        }

        public static void WriteVarInt(this BitWriter w, int value)
        { w.WriteVarUInt(unchecked((uint)Math.Max(0, value))); }

        /// <summary>Reads the variable integer without treating negative bits as valid.</summary>
        public static int ReadVarInt(this BitReader r, int max = int.MaxValue)
        { return unchecked((int)r.ReadVar(unchecked((uint)max))); }

        // -------- signed ZigZag ------------------------------------------------

        public static void WriteZVar(this BitWriter w, int value)
        { w.WriteVarUInt(unchecked((uint)((value << 1) ^ (value >> 31)))); }

        /// <summary>One and two map to -1 and 1; the lowest value is exactly representable.</summary>
        public static int ReadZVar(this BitReader r)
        {
            uint raw = r.ReadVar();
            // ZigZag inverse: the low bit selects the sign, and -(raw & 1) is all ones for odd
            // codes. Example: 1 gives -1, 2 gives 1, uint.MaxValue gives int.MinValue.
            return unchecked((int)(raw >> 1) ^ -(int)(raw & 1));
        }

        // -------- angles --------------------------------------------------------

        /// <summary>
        /// An angle in radians in <c>bits</c> bits. 16 bits is 0.0055 degrees.
        /// Any finite angle wraps to one full turn; NaN and infinity write as zero.
        /// </summary>
        public static void WriteAngle(this BitWriter w, float radians, int bits)
        { w.WriteBits(AngleCode(radians, bits), bits); }

        /// <summary>Reads an angle that was sent by <see cref="WriteAngle"/>, in radians in (-π, π].</summary>
        public static float ReadAngle(this BitReader r, int bits)
        { return AngleOf(r.ReadBits(bits), bits); }

        /// <summary>
        /// The code in <c>bits</c> bits for <paramref name="radians"/>. The modulus is
        /// taken on an integer, so a rounding up to a full turn wraps to zero.
        /// </summary>
        public static uint AngleCode(float radians, int bits)
        {
            // NaN and infinity have no angle; they write as code zero.
            if (float.IsNaN(radians) || float.IsInfinity(radians)) return 0;
            // Radians become whole turns, and the floor brings any finite angle into [0, 1).
            // Example: -π/2 gives -0.25, then 0.75.
            double turns = radians / (2 * System.Math.PI);
            turns -= System.Math.Floor(turns);
            // The modulus is built as a ulong so that 32 bits still give 2^32 and not zero.
            ulong modulus = 1UL << bits;
            // Rounding can reach exactly the modulus for a value just under one turn, so the
            // integer % wraps it to code 0. Example with 16 bits: 0.75 turns gives 49152.
            return unchecked((uint)((ulong)System.Math.Round(turns * (double)modulus,
                MidpointRounding.AwayFromZero) % modulus));
        }

        /// <summary>The angle that <see cref="AngleCode"/> would write, for losslessness checks.</summary>
        public static float AngleOf(uint code, int bits)
        {
            double turns = (double)code / (double)(1UL << bits);
            // Codes above half a turn come back negative, and exactly half stays positive, so the
            // result lies in (-π, π]. Example with 16 bits: 49152 gives -π/2 and 32768 gives π.
            if (turns > 0.5) turns -= 1;
            return (float)(turns * 2 * System.Math.PI);
        }

        /// <summary>
        /// <paramref name="radians"/> after one cross of the wire.
        /// </summary>
        public static float RoundAngle(float radians, int bits)
        { return AngleOf(AngleCode(radians, bits), bits); }

        // -------- lists and ids -------------------------------------------------

        /// <summary>
        /// The count of a list, refusing a list the wire would not round-trip.
        /// </summary>
        public static int ListCount(System.Collections.ICollection items, int limit)
        {
            // A null collection counts as an empty list.
            int n = items != null ? items.Count : 0;
            if (n > limit) throw new InvalidOperationException(n + " items in one list; the limit is " + limit);
            return n;
        }

        /// <summary>Writes an id as a delta from <paramref name="previous"/>, which is advanced.</summary>
        public static void WriteIdDelta(this BitWriter w, int id, ref int previous)
        {
            // The writer enforces the same strictly increasing rule that the reader checks.
            // Because both sides start from 0, the first id must be at least 1.
            if (id <= previous)
                throw new InvalidOperationException("ids must increase: " + id + " after " + previous);
            w.WriteVarUInt(unchecked((uint)(id - previous)));
            previous = id;
        }

        /// <summary>Reads an id that was written by <see cref="WriteIdDelta"/>.</summary>
        public static int ReadIdDelta(this BitReader r, ref int previous)
        {
            uint delta = r.ReadVar();
            // A zero delta would repeat an id, so every list read is strictly ascending.
            if (delta == 0) throw new NetProtocolException("id delta 0");
            // The sum is formed in long, so a large delta is refused instead of wrapping to a
            // negative id.
            long next = (long)previous + delta;
            if (next > int.MaxValue) throw new NetProtocolException("id out of range");
            previous = (int)next;
            return previous;
        }

        /// <summary>An id list in ascending order: a count, then varint deltas.</summary>
        public static void WriteIds(this BitWriter w, int[] ids, int maxCount)
        {
            int n = ids != null ? ids.Length : 0;
            if (n > maxCount) throw new InvalidOperationException(n + " ids; the limit is " + maxCount);
            w.WriteRange(n, 0, maxCount);
            // Deltas start from zero, so ids 3, 5 and 9 are written as 3, 2 and 4.
            int prev = 0;
            for (int i = 0; i < n; i++) w.WriteIdDelta(ids[i], ref prev);
        }

        /// <summary>Reads an id list that was written by <see cref="WriteIds"/>.</summary>
        public static int[] ReadIds(this BitReader r, int maxCount)
        {
            // The count is bounded by maxCount before the array is allocated, so a peer cannot
            // force a large allocation.
            int n = r.ReadRange(0, maxCount);
            int[] ids = new int[n];
            int prev = 0;
            // each id is written as its delta from the previous one
            for (int i = 0; i < n; i++) ids[i] = r.ReadIdDelta(ref prev);
            return ids;
        }

        /// <summary>An index into a table the peer knows the size of: the model, a character.</summary>
        public static void WriteIndex(this BitWriter w, int index, int count, string what)
        {
            if (index < 0 || index >= count)
                throw new InvalidOperationException(what + " index " + index + " is outside 0.." + (count - 1));
            // The range width comes from count, so both sides must agree on the table size.
            w.WriteRange(index, 0, count - 1);
        }

        // -------- bounded byte strings -------------------------------------------

        /// <summary>
        /// Worst case of a blob holding <paramref name="maxBytes"/> bytes, for the bound tests.
        /// Writing is not bounded by this; a reader passes its own cap.
        /// </summary>
        public static int BlobMaxBits(int maxBytes) { return VarBits(unchecked((uint)maxBytes)) + 8 * maxBytes; }

        /// <summary>Length-prefixed bytes with no upper bound.</summary>
        public static void WriteBlob(this BitWriter w, byte[] data)
        {
            int n = data != null ? data.Length : 0;
            w.WriteVar(unchecked((uint)n));
            if (n > 0) w.WriteBytes(data, 0, n);
        }

        /// <summary>Reads the bytes that <see cref="WriteBlob"/> wrote, keeping them inside an explicit cap.</summary>
        public static byte[] ReadBlob(this BitReader r, int minBytes, int maxBytes)
        {
            // The length is capped by ReadVar before any byte is read or allocated. The minimum is
            // checked next, with both sides widened to long.
            uint n = r.ReadVar(unchecked((uint)maxBytes));
            if (n < minBytes) throw new NetProtocolException("blob of " + n + " bytes is under " + minBytes);
            return r.ReadBytes((int)n);
        }

        /// <summary>Bits of an integer in the range [<paramref name="min"/>, <paramref name="max"/>].</summary>
        public static int RangeBits(int min, int max) { return BitWriter.BitsFor(unchecked((uint)(max - min))); }

        /// <summary>Worst-case width of an encoded byte string: length, then content.</summary>
        public static int StrMaxBits(int maxBytes)
        {
            // The prefix stores the length plus one, so its width is taken for maxBytes + 1.
            // Example: 127 bytes need a two-byte prefix, so 8 × (2 + 127) = 1032 bits.
            return 8 * (BitWriter.VarUIntSize(unchecked((uint)(maxBytes + 1))) + maxBytes);
        }

        /// <summary>
        /// A value in the range [<paramref name="min"/>, <paramref name="max"/>], without
        /// spending a byte to say so. The width is the width of the range, fixed by both sides.
        /// </summary>
        public static void WriteRange(this BitWriter w, int value, int min, int max)
        { w.WriteRanged(value, min, max); }

        /// <summary>
        /// Reads a value in the range [<paramref name="min"/>, <paramref name="max"/>]. A code
        /// above the range is refused: a narrower range would otherwise alias the same bits.
        /// </summary>
        public static int ReadRange(this BitReader r, int min, int max)
        {
            int value = r.ReadRanged(min, max);
            // The range is read at the width of max - min, which can hold codes above max. Those
            // codes are refused here so they never arrive as valid values.
            if (value > max) throw new NetProtocolException("value " + value + " is above " + max);
            return value;
        }

        /// <summary>
        /// A text string: its UTF-8 bytes, cleaned and bounded first.
        ///
        /// The length is written as one more than the byte count; a null string is written as empty.
        /// </summary>
        public static void WriteStr(this BitWriter w, string value, int maxBytes, int maxChars = int.MaxValue)
        {
            byte[] bytes = WireText.Encode(WireText.Clean(value, maxBytes, maxChars));
            // Zero is kept for a null string, so an empty string is written as 1. The reader
            // refuses 0.
            w.WriteVar(unchecked((uint)(bytes.Length + 1)));
            w.WriteBytes(bytes, 0, bytes.Length);
        }

        /// <summary>Reads one byte string that <see cref="WriteStr"/> wrote save for the null case, which is refused.</summary>
        public static string ReadStr(this BitReader r, int maxBytes, int maxChars = int.MaxValue)
        {
            uint enc = r.ReadVar();
            if (enc == 0) throw new NetProtocolException("null string");
            // The value is widened before subtracting, so uint.MaxValue cannot wrap when one is
            // removed.
            long n = (long)enc - 1;
            // The length is checked against maxBytes before the bytes are read.
            if (n > maxBytes) throw new NetProtocolException("string of " + n + " bytes is over " + maxBytes);
            return WireText.Decode(r.ReadBytes(unchecked((int)n)), maxChars);
        }

        // -------- identity ------------------------------------------------------

        /// <summary>A hash: eight four-byte words.</summary>
        public static void WriteHash(this BitWriter w, GameCommons.CustomContent.Hash32 hash)
        {
            // Thirty-two bytes, which is HashBits / 8.
            byte[] b = new byte[F32Bits];
            hash.CopyTo(b, 0);
            w.WriteBytes(b, 0, b.Length);
        }

        public static GameCommons.CustomContent.Hash32 ReadHash(this BitReader r)
        { return new GameCommons.CustomContent.Hash32(r.ReadBytes(F32Bits)); }

        public static void WriteKey(this BitWriter w, PlayerKey key)
        {
            // Sixteen bytes, matching KeyBits.
            byte[] b = new byte[16];
            key.CopyTo(b, 0);
            w.WriteBytes(b, 0, b.Length);
        }

        /// <summary>
        /// The key is built from offset 0 of the bytes just read.
        /// </summary>
        public static PlayerKey ReadKey(this BitReader r) { return new PlayerKey(r.ReadBytes(16), 0); }
    }

    /// <summary>Text is displayed, logged and part of the replay, so it is bounded at the boundary.</summary>
    public static class WireText
    {
        // One strict UTF-8 codec: no byte-order mark, and invalid bytes throw.
        private static readonly System.Text.UTF8Encoding StrictUtf8 =
            new System.Text.UTF8Encoding(false, true);

        /// <summary>
        /// Whether a character of <paramref name="category"/> may travel between clients.
        /// </summary>
        public static bool IsAllowed(System.Globalization.UnicodeCategory category)
        {
            switch (category)
            {
            // letters, marks, numbers, punctuation, symbols, space separators and
            // unassigned code points; line and paragraph separators, controls, format
            // characters, surrogates and private-use characters are refused
            case System.Globalization.UnicodeCategory.UppercaseLetter:
            case System.Globalization.UnicodeCategory.LowercaseLetter:
            case System.Globalization.UnicodeCategory.TitlecaseLetter:
            case System.Globalization.UnicodeCategory.ModifierLetter:
            case System.Globalization.UnicodeCategory.OtherLetter:
            case System.Globalization.UnicodeCategory.NonSpacingMark:
            case System.Globalization.UnicodeCategory.SpacingCombiningMark:
            case System.Globalization.UnicodeCategory.EnclosingMark:
            case System.Globalization.UnicodeCategory.DecimalDigitNumber:
            case System.Globalization.UnicodeCategory.LetterNumber:
            case System.Globalization.UnicodeCategory.OtherNumber:
            case System.Globalization.UnicodeCategory.ConnectorPunctuation:
            case System.Globalization.UnicodeCategory.DashPunctuation:
            case System.Globalization.UnicodeCategory.OpenPunctuation:
            case System.Globalization.UnicodeCategory.ClosePunctuation:
            case System.Globalization.UnicodeCategory.InitialQuotePunctuation:
            case System.Globalization.UnicodeCategory.FinalQuotePunctuation:
            case System.Globalization.UnicodeCategory.OtherPunctuation:
            case System.Globalization.UnicodeCategory.MathSymbol:
            case System.Globalization.UnicodeCategory.CurrencySymbol:
            case System.Globalization.UnicodeCategory.ModifierSymbol:
            case System.Globalization.UnicodeCategory.OtherSymbol:
            case System.Globalization.UnicodeCategory.SpaceSeparator:
            case System.Globalization.UnicodeCategory.OtherNotAssigned:
                return true;
            default:
                return false;
            }
        }

        /// <summary>
        /// <paramref name="text"/> cleaned and cut at a character boundary so that its UTF-8
        /// form is no more than <paramref name="maxBytes"/> bytes.
        /// </summary>
        public static string Clean(string text, int maxBytes, int maxChars = int.MaxValue)
        {
            if (string.IsNullOrEmpty(text)) return "";
            // The capacity is only a hint; it is capped by maxBytes because no more characters
            // than bytes can be kept.
            var sb = new System.Text.StringBuilder(Math.Min(text.Length, maxBytes));
            int bytes = 0, chars = 0;
            for (int i = 0; i < text.Length;)
            {
                System.Globalization.UnicodeCategory cat = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(text, i);
                // A surrogate pair is copied whole, so the output never splits one.
                int chr = Char.IsSurrogatePair(text, i) ? 2 : 1;
                // Unassigned code points pass IsAllowed but are dropped when sending, so Decode
                // can still accept them from a peer whose Unicode tables are newer.
                if (IsAllowed(cat) && cat != System.Globalization.UnicodeCategory.OtherNotAssigned)
                {
                    int size = Utf8Size(text, i);
                    // Cutting stops at the first character that does not fit, so the text is never
                    // shortened in the middle; a later, smaller character is not taken.
                    if (bytes + size > maxBytes || chars + 1 > maxChars) break;
                    sb.Append(text, i, chr);
                    bytes += size;
                    chars++;
                }
                i += chr;
            }
            return sb.ToString();
        }

        /// <summary>UTF-8 bytes for text that is already clean.</summary>
        public static byte[] Encode(string cleanText) { return StrictUtf8.GetBytes(cleanText ?? ""); }

        /// <summary>
        /// The string that <see cref="Encode"/> wrote, refusing invalid UTF-8, disallowed
        /// characters and a text longer than <paramref name="maxChars"/>.
        /// </summary>
        public static string Decode(byte[] bytes, int maxChars = int.MaxValue)
        {
            string text;
            // strict UTF-8 rejects what a tolerant decoder would silently replace,
            // a lone surrogate among them
            try { text = StrictUtf8.GetString(bytes); }
            catch (ArgumentException) { throw new NetProtocolException("invalid UTF-8"); }
            // counting by code point keeps an astral-plane character from counting as two
            int n = 0;
            for (int i = 0; i < text.Length;)
            {
                var cat = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(text, i);
                // The category check follows strict decoding, so only code points that are valid
                // UTF-8 are judged here.
                if (!IsAllowed(cat)) throw new NetProtocolException(
                    "disallowed character U+" + CodePoint(text, i).ToString("X4"));
                i += Char.IsSurrogatePair(text, i) ? 2 : 1;
                n++;
            }
            // Characters are counted only after every one has passed the category check.
            if (n > maxChars) throw new NetProtocolException("text of " + n + " characters is over " + maxChars);
            return text;
        }

        /// <summary>Characters (code points) in <paramref name="text"/>.</summary>
        public static int CountChars(string text)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            int n = 0;
            for (int i = 0; i < text.Length;)
            {
                // The index moves by two over a pair, so n counts code points.
                i += Char.IsSurrogatePair(text, i) ? 2 : 1;
                // count characters, not units - a surrogate pair is one
                n++;
            }
            return n;
        }

        private static int CharLength(string text, int i) { return Char.IsSurrogatePair(text, i) ? 2 : 1; }
        private static int CodePoint(string text, int i)
        { return Char.IsSurrogatePair(text, i) ? Char.ConvertToUtf32(text, i) : text[i]; }

        /// <summary>UTF-8 bytes for the character at <paramref name="i"/>.</summary>
        private static int Utf8Size(string text, int i)
        {
            // A surrogate pair encodes as four bytes. A lone surrogate counts as three, but its
            // category is refused, so it is never appended.
            if (Char.IsSurrogatePair(text, i)) return 4;
            char c = text[i];
            // Characters from U+0800 up take three bytes, from U+0080 up two bytes, and the rest
            // one byte.
            if (c >= 2048) return 3;
            if (c >= 128) return 2;
            return 1;
        }
    }

    /// <summary>
    /// Slots for a seat: unassigned, spectator, then one slot per team up to <see cref="Max"/>.
    /// </summary>
    public static class RoomSlot
    {
        /// <summary>A player with no slot yet.</summary>
        public const int Unassigned = 0;
        public const int Spectator = 1;
        public const int FirstTeam = 2;
        /// <summary>The highest team slot.</summary>
        public const int Max = 8;

        /// <summary>
        /// Team slots follow Spectator. Team value 0 is slot 2, so Max 8 leaves room for team
        /// values 0 to 6.
        /// </summary>
        public static int ForTeam(Model.Team team) { return FirstTeam + (int)team; }
        public static bool IsTeam(int slot) { return slot >= FirstTeam && slot <= Max; }

        public static Model.Team TeamOf(int slot)
        {
            // Unassigned, Spectator and anything above Max have no team.
            if (!IsTeam(slot)) throw new ArgumentOutOfRangeException("slot", "slot " + slot + " is not a team");
            return (Model.Team)(slot - FirstTeam);
        }
    }

    /// <summary>
    /// The fixed numbering of the wire's events. Sim's own types stay free to move;
    /// this table does not move, and a type has no wire number unless it is here.
    /// </summary>
    public static class WireEvents
    {
        /// <summary>
        /// This switch and ToSim must stay exact mirrors; a type added to one but not the other
        /// fails only at run time.
        /// </summary>
        public static WireEvent FromSim(Model.SimEventType type)
        {
            switch (type)
            {
                case Model.SimEventType.Sound: return WireEvent.Sound;
                case Model.SimEventType.CombatNumber: return WireEvent.CombatNumber;
                case Model.SimEventType.Blood: return WireEvent.Blood;
                case Model.SimEventType.Smoke: return WireEvent.Smoke;
                case Model.SimEventType.Effect: return WireEvent.Effect;
                case Model.SimEventType.FighterDied: return WireEvent.FighterDied;
                case Model.SimEventType.Scored: return WireEvent.Scored;
                case Model.SimEventType.MatchState: return WireEvent.MatchState;
                case Model.SimEventType.Hit: return WireEvent.Hit;
                default:
                    throw new ArgumentOutOfRangeException("type", type, "no wire event");
            }
        }

        public static Model.SimEventType ToSim(WireEvent type)
        {
            switch (type)
            {
                case WireEvent.Sound: return Model.SimEventType.Sound;
                case WireEvent.CombatNumber: return Model.SimEventType.CombatNumber;
                case WireEvent.Blood: return Model.SimEventType.Blood;
                case WireEvent.Smoke: return Model.SimEventType.Smoke;
                case WireEvent.Effect: return Model.SimEventType.Effect;
                case WireEvent.FighterDied: return Model.SimEventType.FighterDied;
                case WireEvent.Scored: return Model.SimEventType.Scored;
                case WireEvent.MatchState: return Model.SimEventType.MatchState;
                case WireEvent.Hit: return Model.SimEventType.Hit;
                default:
                    throw new ArgumentOutOfRangeException("type", type, "no sim event");
            }
        }

        /// <summary>
        /// The names follow the declaration order of WireEvent.
        /// </summary>
        public static readonly string[] Names = Enum.GetNames(typeof(WireEvent));
    }

    /// <summary>
    /// Names of the view flags, in the protocol's order.
    /// </summary>
    public static class WireViewFlags
    {
        public const string Blind = "blind";
        public const string BlindCursor = "blind_cursor";
        public const string DrunkCamera = "drunk_camera";
        public const string DumbSpinCw = "dumb_spin_cw";
        public const string DumbSpinCcw = "dumb_spin_ccw";
        public const string CursorLine = "cursor_line";
        public const string ShowCursor = "show_cursor";

        /// <summary>
        /// This order is the protocol's order, so an entry may be appended but not moved.
        /// </summary>
        public static readonly string[] Names =
        {
            Blind, BlindCursor, DrunkCamera, DumbSpinCw, DumbSpinCcw, CursorLine,
            ShowCursor,
        };
    }

    /// <summary>
    /// The statics of a match: each record with its position, rotation and size.
    /// Only an actor that is a level object is accepted as a static.
    /// </summary>
    public sealed class MatchStatics : IMatchMessage
    {
        /// <summary>
        /// The fixed width of a static's seven floats.
        /// </summary>
        public const int ExactBits = 224;

        public readonly System.Collections.Generic.List<StaticRecord> Records =
            new System.Collections.Generic.List<StaticRecord>();

        public MsgType Type { get { return MsgType.MatchStatics; } }

        public void Write(BitWriter w, MatchWire wire)
        {
            // The writer refuses what the reader's cap of 256 would refuse.
            if (Records.Count > 256)
                throw new InvalidOperationException(
                    Records.Count + " statics; the limit is " + 256);
            var ids = new int[Records.Count];
            for (int i = 0; i < ids.Length; i++) ids[i] = Records[i].Record.Id;
            // ids must be in ascending order
            w.WriteIds(ids, 256);
            foreach (StaticRecord s in Records)
            {
                EntityRecord r = s.Record;
                r.Write(w, wire);
                w.WriteF32(s.X);
                w.WriteF32(s.Y);
                w.WriteF32(s.Rotation);
                w.WriteF32(s.FinalSize);
                w.WriteF32(s.BaseW);
                w.WriteF32(s.BaseL);
                w.WriteF32(s.HitBoxResize);
            }
        }

        public void Read(BitReader r, MatchWire wire)
        {
            // The list is cleared first, so a refused message leaves only the records read before
            // the failure.
            Records.Clear();
            foreach (int id in r.ReadIds(256))
            {
                var s = new StaticRecord();
                s.Record.Read(r, wire);
                // The id from the list is set after Record.Read, so it replaces any id the record
                // read itself.
                s.Record.Id = id;
                // only an actor that is a level object is a static
                if (!s.Record.IsActor || !s.Record.LevelObject)
                    throw new NetProtocolException("static " + id + " is not a level object");
                s.X = r.ReadF32();
                s.Y = r.ReadF32();
                s.Rotation = r.ReadF32();
                // Zero passes Positive; only negative sizes are refused.
                s.FinalSize = Positive(r.ReadF32(), "final size");
                s.BaseW = Positive(r.ReadF32(), "width");
                s.BaseL = Positive(r.ReadF32(), "length");
                s.HitBoxResize = Positive(r.ReadF32(), "hit box resize");
                Records.Add(s);
            }
        }

        private static float Positive(float value, string what)
        {
            if (value < 0f) throw new NetProtocolException("a static's " + what + " is negative");
            return value;
        }
    }

    /// <summary>
    /// A player's own state for one tick, with the input sequence it acknowledges.
    /// </summary>
    public sealed class OwnStateMessage : IMatchMessage
    {
        public uint Tick;
        public uint AckInputSeq;
        public int QueueDepth;
        public int InputRepeat;
        public ushort ExtCause;
        public Scripting.OwnState State = new Scripting.OwnState();

        public MsgType Type { get { return MsgType.OwnState; } }

        public void Write(BitWriter w, MatchWire wire)
        {
            w.WriteVar(Tick);
            w.WriteVar(AckInputSeq);
            // The depth is clamped to 0..7 so it fits the three-bit range. A larger depth is sent
            // as 7 and a negative one as 0.
            w.WriteRange(Math.Max(0, Math.Min(7, QueueDepth)), 0, 7);
            // InputRepeat is clamped the same way to 0..2.
            w.WriteRange(Math.Max(0, Math.Min(2, InputRepeat)), 0, 2);
            w.WriteUShort(ExtCause);
            // The layout word comes before the state, so the reader can refuse a mismatched layout
            // before decoding the state.
            w.WriteU32(OwnStateCodec.Layout);
            OwnStateCodec.Write(w, State);
        }

        public void Read(BitReader r, MatchWire wire)
        {
            Tick = r.ReadVar();
            AckInputSeq = r.ReadVar();
            // These reads mirror the clamped ranges in Write and must keep the same bounds.
            QueueDepth = r.ReadRange(0, 7);
            InputRepeat = r.ReadRange(0, 2);
            ExtCause = r.ReadUShort();
            uint layout = r.ReadU32();
            // A layout that differs would misread every field after it, so the message is refused
            // as a whole.
            if (layout != OwnStateCodec.Layout)
                throw new NetProtocolException("own state layout " + layout.ToString("x8") +
                    " is not this build's " + OwnStateCodec.Layout.ToString("x8"));
            State = OwnStateCodec.Read(r);
        }
    }
}
