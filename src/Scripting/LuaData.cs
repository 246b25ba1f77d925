using System.Globalization;
using System.Text;
using MoonSharp.Interpreter;
using NoQuarter.Model;

namespace NoQuarter.Scripting;

/// <summary>
/// A copy of a Lua value taken at one point in time: plain data passes by
/// value, and a handle to an entity is kept as that entity's id (with its
/// definition when it had already died).
///
/// This lets code that must not touch the real interpreter see what a Lua
/// callback would see, and rebuild it later as a fresh Lua value.
/// </summary>
public sealed class LuaData
{
    /// <summary>How deep tables can nest before a capture fails.</summary>
    public const int MaxDepth = 8;

    /// <summary>Total values copied by one capture.</summary>
    public const int MaxNodes = 4096;

    public enum Kinds : byte { Nil, Boolean, Number, String, Entity, Table }

    public Kinds Kind;
    public bool Boolean;
    public double Number;
    public string? String;

    public int EntityId;
    /// <summary>
    /// Dead handles carry a definition so ToLua can rebuild a tombstone rather than look up a live
    /// entity.
    /// </summary>
    public bool Dead;          // the entity was dead when captured
    public string? DefId;
    public bool DeadFighter;   // which list DefId names

    public List<LuaData>? Keys;
    public List<LuaData>? Values;

    public static LuaData Nil => new() { Kind = Kinds.Nil };
    public static LuaData Of(bool b) => new() { Kind = Kinds.Boolean, Boolean = b };
    public static LuaData Of(double n) => new() { Kind = Kinds.Number, Number = n };
    public static LuaData Of(string s) => new() { Kind = Kinds.String, String = s };
    public static LuaData OfEntity(int id) => new() { Kind = Kinds.Entity, EntityId = id };
    public static LuaData OfDead(Entity e) => new()
    {
        Kind = Kinds.Entity, EntityId = e.Id, Dead = true, DefId = e.Definition.Id, DeadFighter = e is Fighter,
    };

    public static LuaData NewTable() => new() { Kind = Kinds.Table, Keys = new(), Values = new() };

    // ----- Capture ---------------------------------------------------------

    /// <summary>A copy of <paramref name="value"/>; null when something in
    /// it isn't one of the plain types, in which case <paramref name="problem"/>
    /// says where and why.
    /// Entity handles copy as handles — the point of this type is that a
    /// script runs against entities, not their contents.</summary>
    public static LuaData? Capture(DynValue value, string path, out string? problem)
    {
        int nodes = 0;
        problem = null;
        return Capture(value, path, 0, ref nodes, ref problem);
    }

    static LuaData? Capture(DynValue v, string path, int depth, ref int nodes, ref string? problem)
    {
        if (problem != null) return null;
        // The count includes keys as well as values, so a table of n pairs costs 2n+1 nodes.
        if (++nodes > MaxNodes) { problem = $"{path}: more than {MaxNodes} values"; return null; }
        switch (v?.Type)
        {
            case DataType.Nil:
            case DataType.Void:
            // Void is treated like nil so a function returning nothing captures as nil.
            case null: return Nil;
            case DataType.Boolean: return Of(v.Boolean);
            case DataType.Number: return Of(v.Number);
            case DataType.String: return Of(v.String);
            case DataType.UserData:
            {
                // Only game objects cross this boundary.
                if (v.UserData.Object is EntityLua entity)
                {
                    // A dead entity keeps its definition id so ToLua can rebuild it after the
                    // entity has gone.
                    return entity.Entity.IsDead ? OfDead(entity.Entity) : OfEntity(entity.Entity.Id);
                }
                problem = $"{path} is a {v.UserData.Object?.GetType().Name ?? "userdata"}, not data";
                return null;
            }
            case DataType.Table:
            {
                if (depth >= MaxDepth) { problem = $"{path}: tables nest deeper than {MaxDepth}"; return null; }
                var out0 = NewTable();
                foreach (var pair in v.Table.Pairs)
                {
                    // Nil values are skipped because a Lua table cannot hold them.
                    if (pair.Value.IsNil()) continue;
                    string name = path + "." + Name(pair.Key);
                    // Keys are captured at depth+1 too, so a table used as a key counts toward
                    // MaxDepth and MaxNodes.
                    var key = Capture(pair.Key, name + "(key)", depth + 1, ref nodes, ref problem);
                    var val = Capture(pair.Value, name, depth + 1, ref nodes, ref problem);
                    // Once problem is set, every nested call returns null immediately, so checking
                    // once after both captures is enough.
                    if (problem != null) return null;
                    out0.Keys!.Add(key!);
                    out0.Values!.Add(val!);
                }
                return out0;
            }
            default:
                problem = path + " is a " + v.Type.ToString().ToLowerInvariant() + ", not data";
                return null;
        }
    }

    /// <summary>A table key as it appears in a problem's path.</summary>
    static string Name(DynValue key) => key.Type switch
    {
        DataType.String => key.String,
        DataType.Number => key.Number.ToString(System.Globalization.CultureInfo.InvariantCulture),
        _ => key.Type.ToString(),
    };

    // ----- Back into a Lua table -------------------------------------------

    /// <summary>As a fresh Lua value.</summary>
    public DynValue ToLua(Script script, World world)
    {
        switch (Kind)
        {
            case Kinds.Boolean: return DynValue.NewBoolean(Boolean);
            case Kinds.Number: return DynValue.NewNumber(Number);
            case Kinds.String: return DynValue.NewString(String);
            case Kinds.Entity:
                // A live entity is looked up again at rebuild time.
                if (!Dead) return EntityLua.Box(world.Find(EntityId));
                var def = DeadFighter ? (EntityDef?)world.Content.GetFighter(DefId!) : world.Content.GetActor(DefId!);
                // When the definition is no longer in content, the handle becomes nil, and Fill
                // then drops that pair if it was a key.
                return def == null ? DynValue.Nil : EntityLua.Box(world.Tombstone(def, EntityId));
            case Kinds.Table:
                var t = new Table(script);
                Fill(t, script, world);
                return DynValue.NewTable(t);
            default: return DynValue.Nil;
        }
    }

    /// <summary>Empty <paramref name="t"/> and fill it with this copy, updating
    /// the table in place rather than making a new one.</summary>
    public void Fill(Table t, Script script, World world)
    {
        // The table is cleared even when this copy is not a table, leaving it empty.
        t.Clear();
        if (Kind != Kinds.Table) return;
        for (int i = 0; i < Keys!.Count; i++)
        {
            var key = Keys[i].ToLua(script, world);
            if (key.IsNil()) continue;
            t.Set(key, Values![i].ToLua(script, world));
        }
    }

    // ----- The rest --------------------------------------------------------

    /// <summary>A debugging aid only: the captured shape of a value,
    /// written as Lua-like text. Nothing reads it back.</summary>
    public void Describe(StringBuilder sb)
    {
        switch (Kind)
        {
            case Kinds.Nil:
                sb.Append("nil");
                break;
            case Kinds.Boolean:
                sb.Append(Boolean ? "true" : "false");
                break;
            case Kinds.Number:
                sb.Append(Number.ToString("R", CultureInfo.InvariantCulture));
                break;
            case Kinds.String:
                // Quotes inside the text are not escaped, so the output is not valid Lua in
                // general.
                sb.Append('"').Append(String).Append('"');
                break;
            case Kinds.Entity:
                sb.Append('#').Append(EntityId);
                // Only dead entities show a definition id.
                if (Dead) sb.Append("~dead ").Append(DefId);
                break;
            case Kinds.Table:
                sb.Append('{');
                for (int i = 0; i < Keys!.Count; i++)
                {
                    if (i > 0) sb.Append(' ');
                    Keys[i].Describe(sb);
                    sb.Append('=');
                    Values![i].Describe(sb);
                }
                sb.Append('}');
                break;
        }
    }

    public override string ToString()
    {
        var sb = new StringBuilder();
        Describe(sb);
        return sb.ToString();
    }
}
