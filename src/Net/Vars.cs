using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using NoQuarter.Scripting;

namespace NoQuarter.Net
{
    /// <summary>Typed match variables: keys map to 16-bit hashes of the key; a hash
    /// shared by two keys resolves to neither.</summary>
    public interface IVarKeys
    {
        ulong Digest { get; }
        bool TryGetHash(string key, out ushort hash);
        bool TryGetKey(ushort hash, out string key);
    }

    /// <summary>A declared, ordered key list. Keys must be
    /// non-empty, clean and unique, and are kept in ordinal order. Digest is FNV-1a-64
    /// over an ASCII domain marker, the entry count, and each key, in list order.</summary>
    public sealed class VarKeyList : IVarKeys
    {
        /// <summary>
        /// Deduplicated and ordinal-sorted, so the same key set gives the same Keys and Digest
        /// whatever the input order.
        /// </summary>
        public readonly string[] Keys;
        public ulong Digest { get; }
        private readonly Dictionary<ushort, string> unique = new Dictionary<ushort, string>();
        private readonly HashSet<ushort> ambiguous = new HashSet<ushort>();

        public VarKeyList(IEnumerable<string> keys)
        {
            // A null sequence counts as empty. Keys failing IsKey are dropped without error.
            Keys = (keys ?? Enumerable.Empty<string>()).Where(IsKey).Distinct(StringComparer.Ordinal)
                .OrderBy(k => k, StringComparer.Ordinal).ToArray();
            foreach (string key in Keys)
            {
                ushort h = Hash16(key);
                // The first key for a hash goes into unique. A second removes it and marks the
                // hash ambiguous, and any further key with that hash is skipped. So if "a", "b"
                // and "c" share a hash, none of them resolves.
                if (ambiguous.Contains(h)) continue;
                if (unique.Remove(h)) ambiguous.Add(h); else unique[h] = key;
            }
            // An empty list has Digest 0 without hashing.
            Digest = Keys.Length == 0 ? 0 : ComputeDigest(Keys);
        }

        /// <summary>The list with no keys.</summary>
        public static readonly VarKeyList Empty = new VarKeyList(Array.Empty<string>());

        /// <summary>
        /// hash is set even when the result is false. The owner check rejects a key outside the
        /// list whose hash matches a listed key. A null key gives hash 0 and false.
        /// </summary>
        public bool TryGetHash(string key, out ushort hash) { hash = key == null ? (ushort)0 : Hash16(key); return key != null && unique.TryGetValue(hash, out var owner) && owner == key; }
        public bool TryGetKey(ushort hash, out string key) => unique.TryGetValue(hash, out key);

        /// <summary>A valid list key: non-empty and unchanged by cleaning.</summary>
        public static bool IsKey(string key)
            => !string.IsNullOrEmpty(key) && WireText.Clean(key, 32, int.MaxValue) == key;

        /// <summary>FNV-1a 32-bit of the UTF-8 key, then xor-folded 32 -> 16.</summary>
        public static ushort Hash16(string key)
        {
            uint h = 2166136261u;
            // A null key hashes as the empty string.
            foreach (byte b in Encoding.UTF8.GetBytes(key ?? ""))
            {
                h ^= b;
                h *= 16777619u;
            }
            // Xors the high half into the low half, so all 32 bits affect the result.
            return (ushort)((h >> 16) ^ (h & 0xFFFF));
        }

        private static ulong ComputeDigest(string[] sortedKeys)
        {
            var d = new Fnv64();
            // Keys are fed in list order, so Digest depends on Keys being sorted.
            d.Add("NQVARKEYS/1");
            d.Add(sortedKeys.Length);
            foreach (string key in sortedKeys) d.Add(key);
            return d.Value;
        }
    }

    /// <summary>One closed export value. Nil/hole is not a value
    /// - export tables must be dense. Immutable; nested
    /// tables are held as <see cref="VarTable"/> values, never shared mutable objects.</summary>
    public readonly struct VarValue : IEquatable<VarValue>
    {
        public readonly VarType Type;
        public readonly int Int;
        public readonly double Num;
        public readonly string Str;
        public readonly int EntityId;
        public readonly VarTable Table;

        private VarValue(VarType type, int i = 0, double num = 0d, string str = null, int entityId = 0, VarTable table = null)
        { Type = type; Int = i; Num = num; Str = str; EntityId = entityId; Table = table; }

        public static VarValue Bool(bool value) => new VarValue(value ? VarType.True : VarType.False);
        public static VarValue Number(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                throw new ArgumentException("a var number must be finite", nameof(value));
            // Integral values strictly inside ±2^31 become Int. -2147483648.0 fails the strict
            // bound and stays Num, and -0.0 stays Num so its sign survives.
            if (IsSmallInt(value)) return new VarValue(VarType.Int, (int)value);
            return new VarValue(VarType.Num, 0, value);
        }
        public static VarValue String(string value) => new VarValue(VarType.Str, 0, 0d, WireText.Clean(value, 32, int.MaxValue));
        /// <summary>A string received off the wire: kept verbatim, without cleaning.</summary>
        internal static VarValue StringFromWire(string value) => new VarValue(VarType.Str, 0, 0d, value);
        public static VarValue Entity(int netId)
        {
            // Zero and negative ids are rejected.
            if (netId < 1) throw new ArgumentOutOfRangeException(nameof(netId), "entity net ids start at 1");
            return new VarValue(VarType.Entity, 0, 0d, null, netId);
        }
        public static VarValue Nested(VarTable table) => new VarValue(VarType.Table, 0, 0d, null, 0, table ?? throw new ArgumentNullException(nameof(table)));
        public static readonly VarValue Hidden = new VarValue(VarType.Hidden);

        public double AsNumber => Type == VarType.Int ? Int : Num;
        public static bool IsSmallInt(double value)
            => Math.Floor(value) == value && Math.Abs(value) < 2147483648d && !(value == 0d && BitConverter.DoubleToInt64Bits(value) < 0);

        public bool Equals(VarValue o)
        {
            if (Type != o.Type) return false;
            switch (Type)
            {
                case VarType.Int: return Int == o.Int;
                // Comparing bit patterns keeps 0.0 and -0.0 distinct. NaN cannot occur, since
                // Number rejects it.
                case VarType.Num: return BitConverter.DoubleToInt64Bits(Num) == BitConverter.DoubleToInt64Bits(o.Num);
                case VarType.Str: return Str == o.Str;
                case VarType.Entity: return EntityId == o.EntityId;
                case VarType.Table: return Table.SameAs(o.Table);
                // False, True and Hidden carry no payload, so a matching type is enough.
                default: return true;
            }
        }

        public override bool Equals(object obj) => obj is VarValue v && Equals(v);
        /// <summary>
        /// The factories leave Int and EntityId zero unless they are the compared payload, so equal
        /// values hash alike.
        /// </summary>
        public override int GetHashCode() => (int)Type ^ Int ^ EntityId;
        public override string ToString()
        {
            switch (Type)
            {
                case VarType.Int: return Int.ToString();
                case VarType.Num: return Num.ToString("R");
                case VarType.Str: return "\"" + Str + "\"";
                case VarType.Entity: return "#" + EntityId;
                case VarType.Table: return Table.ToString();
                default: return Type.ToString();
            }
        }
    }

    /// <summary>One (key, value) in a table. Index (array-part) and named (hash-part) keys
    /// are distinct kinds and never merge. An index sorts before
    /// every named entry, indexes ascending, names in ordinal order.</summary>
    public readonly struct VarEntry
    {
        public readonly bool IsIndex;
        public readonly int Index;
        public readonly string Name;
        public readonly VarValue Value;

        public VarEntry(int index, VarValue value) { IsIndex = true; Index = index; Name = null; Value = value; }
        public VarEntry(string name, VarValue value) { IsIndex = false; Index = 0; Name = name; Value = value; }

        public static int CompareKeys(in VarEntry a, in VarEntry b)
        {
            // Resulting order, for example: [1], [2], "a", "b".
            if (a.IsIndex != b.IsIndex) return a.IsIndex ? -1 : 1;
            return a.IsIndex ? a.Index.CompareTo(b.Index) : string.CompareOrdinal(a.Name, b.Name);
        }

        public string KeyText => IsIndex ? "[" + Index + "]" : Name;
    }
}
