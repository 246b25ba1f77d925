namespace NoQuarter.Net;

using System;
using System.Collections.Generic;
using System.Linq;
using NoQuarter.Model;
using NoQuarter.Scripting;

/// <summary>
/// Keys are non-empty, distinct and in ordinal order, so two ends given the same set in any order
/// build the same array and the same hash.
/// </summary>
public sealed class HudSchema
{
    public readonly string[] Keys;                                // sorted, distinct, non-empty, at most max

    public HudSchema(IEnumerable<string> keys, int max = 32)
    {
        // Sorting comes before Take, so over the limit the keys kept are the first max in ordinal
        // order, not the first given. A null key list gives an empty schema.
        Keys = (keys ?? Enumerable.Empty<string>()).Where(k => !string.IsNullOrEmpty(k))
            .Distinct(StringComparer.Ordinal).OrderBy(k => k, StringComparer.Ordinal)
            .Take(max).ToArray();
    }
    public int Count => Keys.Length;
    public static readonly HudSchema Empty = new(Array.Empty<string>(), 32);
}

/// <summary>A definition's sprite grid: columns by rows, each at least 1.</summary>
public readonly struct FrameGrid
{
    public readonly int Columns, Rows;
    /// <summary>
    /// Zero or negative sizes become 1, so a grid always has at least one cell.
    /// </summary>
    public FrameGrid(int columns, int rows) { Columns = Math.Max(1, columns); Rows = Math.Max(1, rows); }
}

/// <summary>A definition table entry as the schema hash sees it: its id and its grid.</summary>
public readonly struct DefEntry
{
    public readonly string Id;
    public readonly FrameGrid Frames;
    public DefEntry(string id, int columns, int rows) { Id = id; Frames = new FrameGrid(columns, rows); }
}

/// <summary>
/// The id tables and per-definition data both ends hash into SchemaHash. A difference in any table,
/// its order, a grid or a HUD key changes the hash.
/// </summary>
public sealed class ContentIndex
{
    public readonly IdTable Classes;              // fighter ids
    public readonly IdTable Actors;               // actor ids
    public readonly IdTable Statuses;
    public readonly IdTable Effects;
    public readonly IdTable Sounds;
    public readonly IdTable Arenas;
    public readonly IdTable Modes;
    public readonly HudSchema[] ModeHuds;

    public readonly HudSchema[] ClassHuds;        // per fighter, index-parallel to Classes
    public readonly FrameGrid[] ClassFrames;      // per fighter, index-parallel to Classes
    public readonly FrameGrid[] ActorFrames;      // per actor, index-parallel to Actors
    public readonly ulong VarKeysDigest;
    public readonly ulong SchemaHash;

    ContentIndex(IEnumerable<DefEntry> classes, IEnumerable<DefEntry> actors, IEnumerable<string> statuses,
        IEnumerable<string> effects, IEnumerable<string> sounds, IEnumerable<string> arenas,
        IReadOnlyDictionary<string, IEnumerable<string>> hudKeysByClass,
        ulong varKeysDigest,
        IReadOnlyDictionary<string, IEnumerable<string>> hudKeysByMode = null)
    {
        // Each list is materialised once because it is read twice: for the id table and for the
        // grids.
        var cls = (classes ?? Enumerable.Empty<DefEntry>()).ToList();
        var act = (actors ?? Enumerable.Empty<DefEntry>()).ToList();
        Classes = new IdTable(cls.Select(c => c.Id));
        Actors = new IdTable(act.Select(a => a.Id));
        Statuses = new IdTable(statuses);
        Effects = new IdTable(effects);
        Sounds = new IdTable(sounds);
        Arenas = new IdTable(arenas);
        ClassFrames = FramesInIndexOrder(Classes, cls);
        ActorFrames = FramesInIndexOrder(Actors, act);
        ClassHuds = new HudSchema[Classes.Count];
        // Fighter HUD lookup ignores case. Of two keys differing only in case, the later one wins.
        // A fighter with no entry gets the empty schema.
        var byName = new Dictionary<string, IEnumerable<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in hudKeysByClass ?? new Dictionary<string, IEnumerable<string>>()) byName[kv.Key] = kv.Value;
        for (int i = 0; i < Classes.Count; i++)
            ClassHuds[i] = byName.TryGetValue(Classes.IdAt(i), out var keys) ? new HudSchema(keys) : HudSchema.Empty;
        var modeKeys = hudKeysByMode ?? new Dictionary<string, IEnumerable<string>>();
        // Mode ids come from the dictionary keys, so a mode mapped to null still has a slot and
        // gets an empty schema below.
        Modes = new IdTable(modeKeys.Keys);
        ModeHuds = new HudSchema[Modes.Count];
        // A mode-owned HUD holds up to 64 keys, not the fighter HUD's 32.
        for (int i = 0; i < Modes.Count; i++)
            ModeHuds[i] = modeKeys.TryGetValue(Modes.IdAt(i), out var keys) && keys != null
                ? new HudSchema(keys, 64) : HudSchema.Empty;
        VarKeysDigest = varKeysDigest;
        // Hashed last, after every field it reads is set.
        SchemaHash = ComputeSchemaHash();
    }

    /// <summary>
    /// The schema a loaded game hands out. The digest of <paramref name="varKeys"/> is hashed
    /// in when it is given.
    /// </summary>
    public static ContentIndex Build(ContentDatabase db, IVarKeys varKeys = null)
    {
        if (db == null) throw new ArgumentNullException(nameof(db));
        var huds = new Dictionary<string, IEnumerable<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in db.Fighters.All)
            if (f.Id != null && db.Huds.TryGetValue(f.Id, out var h))
                huds[f.Id] = HudKeys.Referenced(h).Keys;
        var modeHuds = new Dictionary<string, IEnumerable<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var m in db.Modes.All)
            if (m.Id != null)
                // A mode with no HUD of its own still gets an entry; the constructor turns it
                // into an empty schema.
                modeHuds[m.Id] = db.ModeHuds.TryGetValue(m.Id, out var mh)
                    ? HudKeys.Referenced(mh).Keys : null;
        return new ContentIndex(
            db.Fighters.All.Select(d => new DefEntry(d.Id, d.Sprite?.Columns ?? 1, d.Sprite?.Rows ?? 1)),
            db.Actors.All.Select(d => new DefEntry(d.Id, d.Sprite?.Columns ?? 1, d.Sprite?.Rows ?? 1)),
            db.Statuses.All.Select(s => s.Id),                 // status ids, in content order
            db.Effects.Keys,
            db.Sounds.Keys,                                    // the whole sound catalogue
            db.Arenas.All.Select(a => a.id),
            huds,
            varKeys != null ? (ulong)varKeys.Digest : 0UL,
            hudKeysByMode: modeHuds);
    }

    /// <summary>
    /// A schema from plain data, for tests and for callers that have already read the
    /// content. Order is the parameter order and is the whole of the contract.
    /// </summary>
    public static ContentIndex From(IEnumerable<DefEntry> classes, IEnumerable<DefEntry> actors,
        IEnumerable<string> statuses = null, IEnumerable<string> effects = null,
        IEnumerable<string> sounds = null, IEnumerable<string> arenas = null,
        IReadOnlyDictionary<string, IEnumerable<string>> hudKeysByClass = null, ulong varKeysDigest = 0,
        IReadOnlyDictionary<string, IEnumerable<string>> hudKeysByMode = null)
        => new(classes, actors, statuses, effects, sounds, arenas, hudKeysByClass, varKeysDigest, hudKeysByMode);

    /// <summary>
    /// An out-of-range index gives the empty schema rather than throwing, unlike FramesOf.
    /// </summary>
    public HudSchema HudOf(int classIndex)
        => classIndex >= 0 && classIndex < ClassHuds.Length ? ClassHuds[classIndex] : HudSchema.Empty;

    /// <summary>The mode-owned HUD schema for a mode id, or an empty schema.</summary>
    public HudSchema ModeHudOf(string modeId)
    {
        // A mode id not in the table gives the empty schema.
        int i = Modes.IndexOf(modeId);
        return i >= 0 ? ModeHuds[i] : HudSchema.Empty;
    }
    /// <summary>The grid a definition is authored with, from the loaded content. An index out
    /// of range is a protocol error.</summary>
    public FrameGrid FramesOf(bool actor, int def)
    {
        var t = actor ? ActorFrames : ClassFrames;
        if (def < 0 || def >= t.Length)
            throw new NetProtocolException($"definition index {def} is out of range");
        return t[def];
    }
    public int DefCount(bool actor) => actor ? Actors.Count : Classes.Count;

    /// <summary>
    /// Grids laid out in the table's order; a table position with no entry of its own keeps
    /// a 1x1 grid.
    /// </summary>
    static FrameGrid[] FramesInIndexOrder(IdTable table, List<DefEntry> entries)
    {
        var a = new FrameGrid[table.Count];
        // default(FrameGrid) is 0x0 and skips the constructor's clamp, so every slot starts as
        // 1x1.
        for (int i = 0; i < a.Length; i++) a[i] = new FrameGrid(1, 1);
        foreach (var e in entries)
        {
            // Entries whose id is not in the table are ignored. For a repeated id the last entry
            // wins.
            int p = table.IndexOf(e.Id);
            if (p >= 0) a[p] = e.Frames;
        }
        return a;
    }

    /// <summary>
    /// The order of Add calls is the format. Reordering, adding or dropping any step changes every
    /// hash, so builds on either side of such a change stop matching.
    /// </summary>
    ulong ComputeSchemaHash()
    {
        var h = new Fnv64();
        h.Add("NQSCHEMA/1");
        // Changing this tag or this byte changes every hash.
        h.Add((byte)25);
        AddTable(h, "classes", Classes);
        for (int i = 0; i < Classes.Count; i++)
        {
            // Per fighter, in table order: columns, rows, key count, then the keys.
            h.Add(ClassFrames[i].Columns); h.Add(ClassFrames[i].Rows);
            h.Add(ClassHuds[i].Count);
            foreach (var k in ClassHuds[i].Keys) h.Add(k);
        }
        AddTable(h, "actors", Actors);
        for (int i = 0; i < Actors.Count; i++) { h.Add(ActorFrames[i].Columns); h.Add(ActorFrames[i].Rows); }
        AddTable(h, "statuses", Statuses);
        AddTable(h, "effects", Effects);
        AddTable(h, "sounds", Sounds);
        AddTable(h, "arenas", Arenas);
        // Modes are content: their list, their order and each mode's HUD keys all have
        // to agree, or a custom match-type arrives as the wrong mode with the wrong HUD.
        AddTable(h, "modes", Modes);
        for (int i = 0; i < Modes.Count; i++)
        {
            h.Add(ModeHuds[i].Count);
            foreach (var k in ModeHuds[i].Keys) h.Add(k);
        }
        // The names of wire events, view flags and quantised fields are hashed, so a member
        // renamed or added on one side makes the schemas differ.
        AddNames(h, "events", WireEvents.Names);
        AddNames(h, "viewFlags", WireViewFlags.Names);
        AddNames(h, "quant", Enum.GetNames(typeof(QuantField)));
        h.Add("varKeys");
        h.Add(VarKeysDigest);
        return h.Value;
    }

    static void AddTable(Fnv64 h, string name, IdTable table) => AddNames(h, name, table.Ids);
    static void AddNames(Fnv64 h, string name, IReadOnlyList<string> names)
    {
        // Each list is prefixed by its name and count, so an entry cannot shift from one list into
        // the next without changing the hash.
        h.Add(name); h.Add(names.Count);
        foreach (var s in names) h.Add(s);
    }
}

/// <summary>FNV-1a, 64 bit. Stable across processes, unlike <c>String.GetHashCode()</c>.</summary>
public sealed class Fnv64
{
    private const ulong Offset = 14695981039346656037UL;
    private const ulong Prime = 1099511628211UL;
    public ulong Value { get; private set; } = Offset;

    /// <summary>
    /// XOR before multiply is the FNV-1a order. The multiply relies on ulong wrapping modulo 2^64.
    /// </summary>
    public void Add(byte b) { Value = (Value ^ b) * Prime; }
    /// <summary>
    /// Least significant byte first on every machine: 0x01020304 adds 04, 03, 02, 01.
    /// </summary>
    public void Add(int v) { for (int i = 0; i < 4; i++) Add((byte)(v >> (8 * i))); }
    public void Add(ulong v) { for (int i = 0; i < 8; i++) Add((byte)(v >> (8 * i))); }
    public void Add(string s)
    {
        // null hashes the same as an empty string: a zero length and no bytes.
        var data = System.Text.Encoding.UTF8.GetBytes(s ?? "");
        // The byte length goes first, so "ab","c" and "a","bc" hash differently.
        Add(data.Length);
        foreach (var b in data) Add(b);
    }
}
