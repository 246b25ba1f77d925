namespace NoQuarter.Net;

using System.Text;
using NoQuarter.Model;
using NoQuarter.Scripting;

// The ids both ends count off, in an order both can build from the same ids: one entry per
// distinct id, ignoring case.
public sealed class IdTable {
    private readonly string[] ids;
    private readonly Dictionary<string, int> indexById;

    /// <summary>
    /// Null and empty ids are dropped. Of ids equal ignoring case, the first in source order is
    /// kept with its spelling. The index order does not depend on source order, but the kept
    /// spelling does, and that spelling goes into the schema hash.
    /// </summary>
    public IdTable(IEnumerable<string> source) {
        // Sort ignoring case and break ties ordinally.
        ids = (source ?? Enumerable.Empty<string>()).Where(id => !string.IsNullOrEmpty(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
            .ThenBy(id => id, StringComparer.Ordinal).ToArray();
        // Looked up ignoring case.
        indexById = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < ids.Length; i++) indexById[ids[i]] = i;
    }

    public int Count => ids.Length;
    public IReadOnlyList<string> Ids => ids;

    /// <summary>
    /// Returns -1 for a null or unknown id and never throws.
    /// </summary>
    public int IndexOf(string id) => id != null && indexById.TryGetValue(id, out int i) ? i : -1;

    public string IdAt(int index) {
        // Indices arrive from the wire, so an out-of-range one is a protocol error rather than an
        // argument error.
        if (index < 0 || index >= ids.Length) throw new NetProtocolException($"content index {index} is outside 0..{ids.Length - 1}");
        return ids[index];
    }
}

// One entity's config HUD keys by the ref they are drawn with. The u16 on the wire is a position
// in this list: both ends sort ordinally, so they agree on the positions without sending them.
public sealed class HudSchema {
    public readonly string[] Keys;

    public HudSchema(IEnumerable<string> keys, int max = 32) {
        // Unlike IdTable, keys are compared and sorted case-sensitively. Take runs after the sort,
        // so beyond max the ordinally last keys are dropped, and both ends drop the same ones.
        Keys = (keys ?? Enumerable.Empty<string>()).Where(k => !string.IsNullOrEmpty(k)).Distinct(StringComparer.Ordinal)
            .OrderBy(k => k, StringComparer.Ordinal).Take(max).ToArray();
    }

    public int Count => Keys.Length;

    /// <summary>
    /// This instance is shared, and its Keys array is public. Writing to that array would change
    /// every empty schema at once.
    /// </summary>
    public static readonly HudSchema Empty = new(Array.Empty<string>());
}

// Frame counts are at least one in each direction.
public readonly struct FrameGrid {
    public readonly int Columns, Rows;
    /// <summary>
    /// Zero or negative counts become 1, so a 0x3 grid is stored as 1x3.
    /// </summary>
    public FrameGrid(int columns, int rows) { Columns = Math.Max(1, columns); Rows = Math.Max(1, rows); }
}

// Expose Id + Frames rather than {Columns, Rows}: a caller building one of these from a loaded def
// outside this assembly should not have to dig through the wire model's inner sprite type.
public readonly struct DefEntry {
    public readonly string Id;
    public readonly FrameGrid Frames;
    public DefEntry(string id, int columns, int rows) { Id = id; Frames = new FrameGrid(columns, rows); }
}

// Everything a client and a server have to agree on before a match starts, reduced once into the
// thing they compare. Built the same way by both ends; the tables are for counting indices off.
public sealed class ContentIndex {
    public readonly IdTable Classes, Actors, Statuses, Effects, Sounds, Arenas, Modes;
    public readonly HudSchema[] ModeHuds;
    public readonly FrameGrid[] ClassFrames, ActorFrames;
    public readonly HudSchema[] ClassHuds;
    public readonly ulong VarKeysDigest;
    public readonly ulong SchemaHash;

    private ContentIndex(IEnumerable<DefEntry> classes, IEnumerable<DefEntry> actors,
            IEnumerable<string> statuses, IEnumerable<string> effects, IEnumerable<string> sounds,
            IEnumerable<string> arenas,
            IReadOnlyDictionary<string, IEnumerable<string>> hudKeysByClass, ulong varKeysDigest,
            IReadOnlyDictionary<string, IEnumerable<string>> hudKeysByMode) {
        // Each list is materialized once because it feeds both its IdTable and its frame array.
        var classList = classes?.ToList() ?? new List<DefEntry>();
        var actorList = actors?.ToList() ?? new List<DefEntry>();
        Classes = new IdTable(classList.Select(c => c.Id));
        Actors = new IdTable(actorList.Select(a => a.Id));
        Statuses = new IdTable(statuses);
        Effects = new IdTable(effects);
        Sounds = new IdTable(sounds);
        Arenas = new IdTable(arenas);
        ClassFrames = FramesInIndexOrder(Classes, classList);
        ActorFrames = FramesInIndexOrder(Actors, actorList);
        ClassHuds = new HudSchema[Classes.Count];
        var given = new Dictionary<string, IEnumerable<string>>(StringComparer.OrdinalIgnoreCase);
        // Among keys equal ignoring case, the later one wins. Lookups below use the table's
        // spelling.
        foreach (KeyValuePair<string, IEnumerable<string>> kv in hudKeysByClass ?? new Dictionary<string, IEnumerable<string>>()) given[kv.Key] = kv.Value;
        for (int i = 0; i < Classes.Count; i++)
            ClassHuds[i] = given.TryGetValue(Classes.IdAt(i), out IEnumerable<string> keys) ? new HudSchema(keys) : HudSchema.Empty;
        // Every mode gets an entry; one without HUD keys gets the empty schema.
        var modeHud = hudKeysByMode ?? new Dictionary<string, IEnumerable<string>>();
        // Modes come only from the keys of hudKeysByMode. A mode missing from that map has no
        // index, and ModeHudOf gives it the empty schema.
        Modes = new IdTable(modeHud.Keys);
        ModeHuds = new HudSchema[Modes.Count];
        // A null key list gives the empty schema. Mode HUDs may hold 64 keys, class HUDs 32.
        for (int i = 0; i < Modes.Count; i++)
            ModeHuds[i] = modeHud.TryGetValue(Modes.IdAt(i), out IEnumerable<string> m) && m != null
                ? new HudSchema(m, 64) : HudSchema.Empty;
        VarKeysDigest = varKeysDigest;
        // The hash is computed last, after every table and array it reads has been set.
        SchemaHash = ComputeSchemaHash();
    }

    // The HUD keys referenced by each fighter's and each mode's HUD travel with the schema.
    public static ContentIndex Build(ContentDatabase db, IVarKeys varKeys = null) {
        if (db == null) throw new ArgumentNullException(nameof(db));
        var hudKeys = new Dictionary<string, IEnumerable<string>>(StringComparer.OrdinalIgnoreCase);
        // A fighter with a null id or no HUD gets no entry, and so the empty schema.
        foreach (FighterDef f in db.Fighters.All)
            if (f.Id != null && db.Huds.TryGetValue(f.Id, out ClassHudJson h)) hudKeys[f.Id] = HudKeys.Referenced(h).Keys;
        // Every mode is listed, with no keys when it has no HUD of its own.
        var modeHudKeys = new Dictionary<string, IEnumerable<string>>(StringComparer.OrdinalIgnoreCase);
        // A null value stands for a mode that has no HUD of its own.
        foreach (ModeDef m in db.Modes.All)
            if (m.Id != null) modeHudKeys[m.Id] = db.ModeHuds.TryGetValue(m.Id, out ClassHudJson h) ? HudKeys.Referenced(h).Keys : null;
        // A missing sprite counts as one column and one row. Without varKeys the digest is 0.
        return new ContentIndex(
            db.Fighters.All.Select(d => new DefEntry(d.Id, d.Sprite?.Columns ?? 1, d.Sprite?.Rows ?? 1)),
            db.Actors.All.Select(d => new DefEntry(d.Id, d.Sprite?.Columns ?? 1, d.Sprite?.Rows ?? 1)),
            db.Statuses.All.Select(s => s.Id), db.Effects.Keys, db.Sounds.Keys, db.Arenas.All.Select(a => a.id),
            hudKeys,
            varKeys != null ? varKeys.Digest : 0UL, modeHudKeys);
    }

    // An index built without a ContentDatabase. The real index comes from Build over the loaded db.
    public static ContentIndex From(IEnumerable<DefEntry> classes, IEnumerable<DefEntry> actors,
            IEnumerable<string> statuses = null, IEnumerable<string> effects = null,
            IEnumerable<string> sounds = null, IEnumerable<string> arenas = null,
            IReadOnlyDictionary<string, IEnumerable<string>> hudKeysByClass = null, ulong varKeysDigest = 0,
            IReadOnlyDictionary<string, IEnumerable<string>> hudKeysByMode = null) =>
        new ContentIndex(classes, actors, statuses, effects, sounds, arenas, hudKeysByClass, varKeysDigest, hudKeysByMode);

    /// <summary>
    /// An out-of-range index gives the empty schema, whereas FramesOf throws.
    /// </summary>
    public HudSchema HudOf(int classIndex) => classIndex < 0 || classIndex >= ClassHuds.Length ? HudSchema.Empty : ClassHuds[classIndex];
    public HudSchema ModeHudOf(string modeId) { int i = Modes.IndexOf(modeId); return i < 0 ? HudSchema.Empty : ModeHuds[i]; }

    public FrameGrid FramesOf(bool actor, int def) {
        FrameGrid[] a = actor ? ActorFrames : ClassFrames;
        if (def < 0 || def >= a.Length) throw new NetProtocolException($"definition index {def} is out of range");
        return a[def];
    }

    public int DefCount(bool actor) => actor ? Actors.Count : Classes.Count;

    private static FrameGrid[] FramesInIndexOrder(IdTable table, List<DefEntry> entries) {
        var result = new FrameGrid[table.Count];
        // Filled explicitly because array elements start as 0x0 and never pass through the
        // constructor's minimum of one.
        for (int i = 0; i < result.Length; i++) result[i] = new FrameGrid(1, 1);
        // Looked up ignoring case, like the table; when two entries land on one index, the later wins.
        foreach (DefEntry e in entries) { int i = table.IndexOf(e.Id); if (i >= 0) result[i] = e.Frames; }
        return result;
    }

    /// <summary>
    /// Every value added, and its order, feeds the hash. Changing the tag, the byte after it, a
    /// table, a HUD key or an enum name changes the hash, so both ends must change together.
    /// </summary>
    private ulong ComputeSchemaHash() {
        var h = new Fnv64();
        h.Add("NQSCHEMA/1");
        h.Add((byte)22);
        AddTable(h, "classes", Classes);
        // For each class in index order: columns, rows, HUD key count, then the keys.
        for (int i = 0; i < Classes.Count; i++) { h.Add(ClassFrames[i].Columns); h.Add(ClassFrames[i].Rows); h.Add(ClassHuds[i].Count); foreach (string k in ClassHuds[i].Keys) h.Add(k); }
        AddTable(h, "actors", Actors);
        for (int i = 0; i < Actors.Count; i++) { h.Add(ActorFrames[i].Columns); h.Add(ActorFrames[i].Rows); }
        AddTable(h, "statuses", Statuses); AddTable(h, "effects", Effects); AddTable(h, "sounds", Sounds); AddTable(h, "arenas", Arenas);
        AddTable(h, "modes", Modes);
        for (int i = 0; i < Modes.Count; i++) { h.Add(ModeHuds[i].Count); foreach (string k in ModeHuds[i].Keys) h.Add(k); }
        AddNames(h, "events", WireEvents.Names);
        AddNames(h, "viewFlags", WireViewFlags.Names);
        // GetNames orders names by value, so adding, renaming or renumbering a QuantField changes
        // the hash.
        AddNames(h, "quant", Enum.GetNames(typeof(QuantField)));
        h.Add("varKeys"); h.Add(VarKeysDigest);
        return h.Value;
    }

    private static void AddTable(Fnv64 h, string name, IdTable table) => AddNames(h, name, table.Ids);

    private static void AddNames(Fnv64 h, string name, IReadOnlyList<string> names) {
        // The count before the names keeps adjacent tables from running together.
        h.Add(name); h.Add(names.Count);
        foreach (string n in names) h.Add(n);
    }
}

/// <summary>
/// This is FNV-1a over 64 bits: each byte is XORed in, then the value is multiplied by the prime,
/// with products kept to 64 bits.
/// </summary>
public sealed class Fnv64 {
    private const ulong Offset = 14695981039346656037UL;
    private const ulong Prime = 1099511628211UL;
    public ulong Value { get; private set; } = Offset;
    public void Add(byte b) => Value = (Value ^ b) * Prime;
    /// <summary>
    /// Bytes go in low byte first. Example: 258 adds 0x02, 0x01, 0x00, 0x00.
    /// </summary>
    public void Add(int v) { for (int i = 0; i < 4; i++) Add((byte)(v >> (8 * i))); }
    public void Add(ulong v) { for (int i = 0; i < 8; i++) Add((byte)(v >> (8 * i))); }
    /// <summary>
    /// Strings are length-prefixed, so "ab" then "c" hashes differently from "a" then "bc". Null
    /// hashes the same as "".
    /// </summary>
    public void Add(string s) { byte[] b = Encoding.UTF8.GetBytes(s ?? ""); Add(b.Length); foreach (byte c in b) Add(c); }
}

// What one match's traffic is encoded with: its serial, quantization table and content index,
// and the counters of values clamped while writing.
public sealed class MatchWire {
    public readonly ushort MatchSerial;
    public readonly QuantTable Quant;
    public readonly ContentIndex Index;
    public readonly IVarKeys VarKeys;
    public readonly int EventWindow;
    // Empty unless the match runs a custom mode.
    public readonly HudSchema ModeHud;
    public readonly QuantStats Stats = new();

    public MatchWire(ushort matchSerial, QuantTable quant, ContentIndex index, int eventWindow = 4, IVarKeys varKeys = null, string customMode = null) {
        // The event window must be from 1 to 8.
        if (eventWindow < 1 || eventWindow > 8) throw new ArgumentOutOfRangeException(nameof(eventWindow));
        MatchSerial = matchSerial;
        Quant = quant ?? throw new ArgumentNullException(nameof(quant));
        Index = index ?? throw new ArgumentNullException(nameof(index));
        EventWindow = eventWindow;
        VarKeys = varKeys ?? VarKeyList.Empty;
        // An unknown custom mode id also yields the empty schema.
        ModeHud = string.IsNullOrEmpty(customMode) ? HudSchema.Empty : index.ModeHudOf(customMode);
    }

    /// <summary>
    /// Serial, quant table, event window and custom mode all come from the MatchStart, so both ends
    /// of one match encode alike.
    /// </summary>
    public static MatchWire For(in MatchStart start, ContentIndex index, IVarKeys varKeys = null) =>
        new(start.MatchSerial, start.Quant, index, start.EventWindow, varKeys, start.CustomMode);

    public void WriteQuant(BitWriter w, QuantField field, float value) {
        Quant q = Quant[field];
        uint code = q.Encode(value, out bool clamped);
        // Only writes are counted as clamps. ReadQuant counts nothing.
        if (clamped) Stats.CountClamp(field);
        // The code is q.Bits wide, so the reader must use the same table to read the same width.
        w.WriteBits(code, q.Bits);
    }

    public float ReadQuant(BitReader r, QuantField field) { Quant q = Quant[field]; return q.Decode(r.ReadBits(q.Bits)); }

    public float Round(QuantField field, float value) => Quant[field].Round(value);
}
