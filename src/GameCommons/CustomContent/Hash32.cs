using System;

namespace GameCommons.CustomContent
{
    /// <summary>
    /// A SHA-256 — 32 bytes, as a value type.
    ///
    /// Held as four words, rather than as a byte[]: equality and GetHashCode answer on
    /// the spot instead of going byte by byte; Zero is 32 bytes of zero; nothing here can
    /// be null; and the array only exists when something asks for one.
    /// </summary>
    public readonly struct Hash32 : IEquatable<Hash32>
    {
        public const int Length = 32;
        public static readonly Hash32 Zero = default(Hash32);

        private readonly ulong w0, w1, w2, w3;

        public Hash32(byte[] bytes) : this(bytes, 0) { }

        public Hash32(byte[] bytes, int offset)
        {
            if (bytes == null) throw new ArgumentNullException(nameof(bytes));
            // Written as a subtraction so a large offset can't overflow offset + Length. For
            // example, 40 bytes pass at offset 8 but not at offset 9.
            if (offset < 0 || bytes.Length - offset < Length) throw new ArgumentException("need " + Length + " bytes at offset " + offset, nameof(bytes));
            // ReadWord is big-endian, so w0 holds bytes 0–7 and Prefix is the first 16 hex digits.
            w0 = ReadWord(bytes, offset); w1 = ReadWord(bytes, offset + 8);
            w2 = ReadWord(bytes, offset + 16); w3 = ReadWord(bytes, offset + 24);
        }

        private Hash32(ulong a, ulong b, ulong c, ulong d) { w0 = a; w1 = b; w2 = c; w3 = d; }

        public bool IsZero { get { return (w0 | w1 | w2 | w3) == 0; } }

        /// <summary>8 hex digits — for a log line, or somewhere a whole hash won't fit.</summary>
        public string Short { get { return ToHex().Substring(0, 8); } }

        /// <summary>
        /// The first sixteen hex digits as a number.
        /// </summary>
        public ulong Prefix { get { return w0; } }

        /// <summary>
        /// A value known only by how it begins: the prefix, with the rest zero.
        /// </summary>
        public static Hash32 FromPrefix(ulong prefix) { return new Hash32(prefix, 0, 0, 0); }

        /// <summary>True when only the first word is set — as built by <see cref="FromPrefix"/>.</summary>
        public bool IsPrefixOnly { get { return w0 != 0 && (w1 | w2 | w3) == 0; } }

        public string ToHex()
        {
            var c = new char[64];
            WriteHex(w0, c, 0); WriteHex(w1, c, 16); WriteHex(w2, c, 32); WriteHex(w3, c, 48);
            return new string(c);
        }

        public byte[] ToArray() { var b = new byte[Length]; CopyTo(b, 0); return b; }

        /// <summary>The 32 bytes, written in place — a caller building a larger array
        /// keeps its own allocation.</summary>
        public void CopyTo(byte[] destination, int offset)
        {
            if (destination == null) throw new ArgumentNullException(nameof(destination));
            if (offset < 0 || destination.Length - offset < Length) throw new ArgumentException("need " + Length + " bytes at offset " + offset, nameof(destination));
            WriteWord(w0, destination, offset); WriteWord(w1, destination, offset + 8);
            WriteWord(w2, destination, offset + 16); WriteWord(w3, destination, offset + 24);
        }

        /// <summary>
        /// Parses the 64 hex digits a hash is written in. Anything of another length, or
        /// holding a character that isn't a hex digit, is refused.
        /// </summary>
        public static bool TryParseHex(string hex, out Hash32 hash)
        {
            hash = default(Hash32);
            // The length is checked first, so the loop only ever indexes exactly 64 characters.
            if (hex == null || hex.Length != Hash32.Length * 2) return false;

            var bytes = new byte[Length];
            for (var i = 0; i < Length; i++)
            {
                var hi = HexValue(hex[2 * i]);
                var lo = HexValue(hex[2 * i + 1]);
                if (hi < 0 || lo < 0) return false;
                // For example, "a" then "F" give 10 and 15, so the byte is 0xAF. Both cases parse;
                // ToHex always writes lower case.
                bytes[i] = (byte)((hi << 4) | lo);
            }
            hash = new Hash32(bytes, 0);
            return true;
        }

        public bool Equals(Hash32 other) { return w0 == other.w0 && w1 == other.w1 && w2 == other.w2 && w3 == other.w3; }
        public override bool Equals(object obj) { return obj is Hash32 other && Equals(other); }

        // The first word of a sha256 is spread well enough on its own.
        public override int GetHashCode() { unchecked { return (int)w0 ^ (int)(w0 >> 32); } }

        public static bool operator ==(Hash32 a, Hash32 b) { return a.Equals(b); }
        public static bool operator !=(Hash32 a, Hash32 b) { return !a.Equals(b); }

        public override string ToString() { return ToHex(); }

        // Big-endian, a word at a time — the hex reads as the hash does.
        private static ulong ReadWord(byte[] b, int i)
        {
            ulong v = 0;
            for (var k = 0; k < 8; k++) v = (v << 8) | b[i + k];
            return v;
        }

        private static void WriteWord(ulong v, byte[] b, int i)
        {
            for (var k = 7; k >= 0; k--) { b[i + k] = (byte)v; v >>= 8; }
        }

        private static void WriteHex(ulong v, char[] chars, int i)
        {
            const string Digits = "0123456789abcdef";
            // Fills from the right and keeps leading zeros, so every word is exactly 16 digits.
            // 0x1f becomes fourteen zeros followed by "1f".
            for (var k = 15; k >= 0; k--) { chars[i + k] = Digits[(int)(v & 0xf)]; v >>= 4; }
        }

        private static int HexValue(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }
    }
}
