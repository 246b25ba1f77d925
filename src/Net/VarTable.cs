/*
 * Holds a script's typed vars as an ordered list of entries and turns them into bits and back. Set
 * keeps the list sorted by key, and both Write and Read depend on that order. FitTo shrinks a
 * table to a byte budget by measuring the cost of each entry, which it does by encoding that entry
 * into a scratch BitWriter. Read rebuilds a table and rejects any input that this writer would not
 * produce: keys out of order, a number sent where an int fits, an entity id below 1, or too many
 * nested tables.
 */
using System.Text;

namespace NoQuarter.Net;

/// <summary>
/// A script's typed vars as the wire carries them: entries held in key order (indexes, then names),
/// one encoding each. A name travels as its 16-bit hash in the match's <see cref="IVarKeys"/>; a
/// name the list does not resolve cannot travel and is left out. A nested table is the end of a
/// chain: it holds no table of its own.
/// </summary>
public sealed class VarTable
{
    private readonly List<VarEntry> entries = new List<VarEntry>();

    public int Count => entries.Count;

    /// <summary>Adds the entry, or replaces the one under the same key.</summary>
    public void Set(in VarEntry entry)
    {
        // A linear scan finds the first entry whose key is not below the new key. An equal key
        // replaces that entry in place, and any other key is inserted there, so the list stays
        // sorted with no duplicate keys.
        int i = 0;
        while (i < entries.Count && VarEntry.CompareKeys(entries[i], entry) < 0) i++;
        if (i < entries.Count && VarEntry.CompareKeys(entries[i], entry) == 0) entries[i] = entry;
        else entries.Insert(i, entry);
    }

    public void Drop(int index, IVarKeys keys) => entries.RemoveAt(index);

    /// <summary>The entry that costs the most on the wire; of equals, the last.</summary>
    public int NextToDrop(IVarKeys keys)
    {
        // On an empty table this returns -1, so FitTo checks the count before it calls this
        // method.
        int at = -1, most = -1;
        for (int i = 0; i < entries.Count; i++)
        {
            int bits = EntryBits(entries[i], keys);
            // The >= comparison means that, among entries of equal cost, the later one wins. A
            // name without a hash costs 0 bits here, so it is chosen only once no remaining entry
            // costs more.
            if (bits >= most) { most = bits; at = i; }
        }
        return at;
    }

    /// <summary>Drops entries until the table fits <paramref name="maxBytes"/> and the entry cap; returns how many went.</summary>
    public int FitTo(int maxBytes, IVarKeys keys)
    {
        int dropped = 0;
        // Both limits count only the entries that can be sent, so an unresolvable name never
        // pushes the table over the cap. Each pass drops the single most expensive entry and then
        // measures again. For example, with maxBytes 4 and an encoding of 40 bits, the loop keeps
        // dropping entries until the encoding is 32 bits or fewer.
        while (entries.Count > 0 && (Sendable(keys) > Limits.VarTableEntries || EncodedBits(keys) > maxBytes * 8))
        {
            Drop(NextToDrop(keys), keys);
            dropped++;
        }
        return dropped;
    }

    public int EncodedBits(IVarKeys keys)
    {
        // The whole table, nested tables included, is encoded for real, so the size always matches
        // what Write would send.
        var w = new BitWriter(64);
        Write(w, keys);
        return w.BitLength;
    }

    public void Write(BitWriter w, IVarKeys keys) => WriteEntries(w, keys, Limits.VarTableEntries, nested: false);

    /// <summary>Refuses a table over <paramref name="maxBytes"/>, an unknown name hash, keys out of order and non-canonical values.</summary>
    public static VarTable Read(BitReader r, IVarKeys keys, int maxBytes)
    {
        // The table's size is the number of bits consumed from the reader. It is checked only
        // after the whole table has been parsed.
        int start = r.BitsRemaining;
        // This counter is passed by ref through the recursion, so the nested-table limit applies
        // to the whole table and not to one level.
        int nestedTables = 0;
        VarTable table = ReadEntries(r, keys, Limits.VarTableEntries, nested: false, ref nestedTables);
        int bits = start - r.BitsRemaining;
        if (bits > maxBytes * 8) throw new NetProtocolException($"a var table of {(bits + 7) / 8} bytes is over {maxBytes}");
        return table;
    }

    public bool SameAs(VarTable other)
    {
        // Both lists are kept sorted by Set, so comparing them position by position is enough to
        // match them entry for entry.
        if (other == null || other.entries.Count != entries.Count) return false;
        for (int i = 0; i < entries.Count; i++)
            if (VarEntry.CompareKeys(entries[i], other.entries[i]) != 0 || !entries[i].Value.Equals(other.entries[i].Value)) return false;
        return true;
    }

    public override string ToString()
    {
        var sb = new StringBuilder("{");
        for (int i = 0; i < entries.Count; i++) sb.Append(i > 0 ? ", " : "").Append(entries[i].KeyText).Append('=').Append(entries[i].Value);
        return sb.Append('}').ToString();
    }

    private int Sendable(IVarKeys keys) => entries.Count(e => CanSend(e, keys));

    private static bool CanSend(in VarEntry e, IVarKeys keys) => e.IsIndex || keys.TryGetHash(e.Name, out _);

    private static int EntryBits(in VarEntry e, IVarKeys keys)
    {
        // An entry that cannot be sent is not written, so it costs nothing on the wire.
        if (!CanSend(e, keys)) return 0;
        var w = new BitWriter(64);
        WriteEntry(w, e, keys, nested: false);
        return w.BitLength;
    }

    private void WriteEntries(BitWriter w, IVarKeys keys, int max, bool nested)
    {
        // The count is taken over sendable entries only, so the count written to the wire matches
        // the number of entries that follow it.
        int n = Sendable(keys);
        if (n > max) throw new InvalidOperationException($"{n} var entries; the limit is {max}");
        // Only the top level counts nested tables. A nested call cannot hold one, because
        // WriteEntry throws when it meets a table there.
        if (!nested && entries.Count(e => CanSend(e, keys) && e.Value.Type == VarType.Table) > Limits.VarNestedTables)
            throw new InvalidOperationException($"more than {Limits.VarNestedTables} nested var tables");
        Wire.WriteRange(w, n, 0, max);
        foreach (VarEntry e in entries)
            if (CanSend(e, keys)) WriteEntry(w, e, keys, nested);
    }

    private static void WriteEntry(BitWriter w, in VarEntry e, IVarKeys keys, bool nested)
    {
        w.WriteBool(e.IsIndex);
        if (e.IsIndex) Wire.WriteZVar(w, e.Index);
        else { keys.TryGetHash(e.Name, out ushort hash); w.WriteUShort(hash); }
        VarValue v = e.Value;
        // Values of a type with no case below, such as the two bool types, are carried entirely by
        // this type number and have no payload.
        Wire.WriteRange(w, (int)v.Type, 0, (int)VarType.Table);
        switch (v.Type)
        {
            case VarType.Int: Wire.WriteZVar(w, v.Int); break;
            case VarType.Num: Wire.WriteF64(w, v.Num); break;
            case VarType.Str: Wire.WriteStr(w, v.Str, Limits.VarStringBytes); break;
            case VarType.Entity: Wire.WriteVarInt(w, v.EntityId); break;
            case VarType.Table:
                if (nested) throw new InvalidOperationException("a nested var table holds no table");
                // The nested table writes with the smaller nested entry cap and with nested set,
                // which stops it from holding a table of its own.
                v.Table.WriteEntries(w, keys, Limits.VarNestedEntries, nested: true);
                break;
        }
    }

    private static VarTable ReadEntries(BitReader r, IVarKeys keys, int max, bool nested, ref int nestedTables)
    {
        var table = new VarTable();
        int n = Wire.ReadRange(r, 0, max);
        for (int i = 0; i < n; i++)
        {
            bool isIndex = r.ReadBool();
            int index = 0;
            string name = null;
            if (isIndex) index = Wire.ReadZVar(r);
            else
            {
                ushort hash = r.ReadUShort();
                if (!keys.TryGetKey(hash, out name)) throw new NetProtocolException($"var key hash {hash:x4} is not in the key list");
            }
            // ReadRange keeps the type number between 0 and Table, so any value that no case names
            // falls through to Hidden.
            var type = (VarType)Wire.ReadRange(r, 0, (int)VarType.Table);
            VarValue value;
            switch (type)
            {
                case VarType.False: value = VarValue.Bool(false); break;
                case VarType.True: value = VarValue.Bool(true); break;
                case VarType.Int: value = VarValue.Number(Wire.ReadZVar(r)); break;
                case VarType.Num:
                    double d = Wire.ReadF64(r);
                    // A number that fits an Int travels as one, so each value has one encoding.
                    if (VarValue.IsSmallInt(d)) throw new NetProtocolException("a var number that is an int");
                    value = VarValue.Number(d);
                    break;
                case VarType.Str: value = VarValue.StringFromWire(Wire.ReadStr(r, Limits.VarStringBytes)); break;
                case VarType.Entity:
                    int id = Wire.ReadVarInt(r);
                    if (id < 1) throw new NetProtocolException("var entity id 0");
                    value = VarValue.Entity(id);
                    break;
                case VarType.Table:
                    if (nested) throw new NetProtocolException("a nested var table holds a table");
                    if (++nestedTables > Limits.VarNestedTables) throw new NetProtocolException($"more than {Limits.VarNestedTables} nested var tables");
                    value = VarValue.Nested(ReadEntries(r, keys, Limits.VarNestedEntries, nested: true, ref nestedTables));
                    break;
                default: value = VarValue.Hidden; break;
            }
            var entry = isIndex ? new VarEntry(index, value) : new VarEntry(name, value);
            // The comparison uses >= 0, so an equal key is rejected as well as a smaller one. A
            // duplicate key therefore fails here, just as out-of-order keys do.
            if (table.entries.Count > 0 && VarEntry.CompareKeys(table.entries[^1], entry) >= 0)
                throw new NetProtocolException("var keys out of order");
            table.entries.Add(entry);
        }
        return table;
    }
}
