using System.Text;
using MoonSharp.Interpreter;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NoQuarter.Scripting;

/// <summary>
/// JSON ⇄ Lua tables, for the script save API.
///
/// FromLua accepts a Lua value that is a number, a boolean, a string
/// or a table whose keys are strings or whole numbers, nested at most
/// 8 deep, with texts of at most 4096 characters. Anything else — nil,
/// a function, a userdata such as a game object — stops the write.
///
/// One edge case: a NaN is rejected rather than quietly becoming nil, so
/// the bug that produced it finds out at the save call, not on reload.
/// </summary>
public static class SaveJson
{
    public const int MaxDepth = 8;
    public const int MaxStringChars = 4096;

    // ----- Lua → JSON ------------------------------------------------------

    /// <summary>Returns null and fills in <paramref name="problem"/> if the
    /// value can't be saved.</summary>
    public static string? FromLua(DynValue value, out string? problem)
    {
        problem = null;
        var sb = new StringBuilder();
        using (var sw = new StringWriter(sb, System.Globalization.CultureInfo.InvariantCulture))
        using (var w = new JsonTextWriter(sw) { Formatting = Formatting.None })
        {
            // A failed Write abandons the writer mid-value; the partial text in sb is never
            // returned.
            if (!Write(w, value, 0, ref problem)) return null;
        }
        return sb.ToString();
    }

    static bool Write(JsonWriter w, DynValue? v, int depth, ref string? problem)
    {
        // A null value has no Type, falls to default and is reported as nil.
        switch (v?.Type)
        {
            case DataType.Boolean:
                w.WriteValue(v.Boolean);
                return true;
            case DataType.Number:
            {
                double d = v.Number;
                if (double.IsNaN(d) || double.IsInfinity(d))
                {
                    problem = "a number that isn't finite (NaN or infinity) can't be saved";
                    return false;
                }
                // Whole numbers stay whole in the file, so a saved score or
                // level is obviously a score or level and not a float.
                if (d == Math.Floor(d) && Math.Abs(d) < 9e15) w.WriteValue((long)d);
                else w.WriteValue(d);
                return true;
            }
            case DataType.String:
                if (v.String.Length > MaxStringChars)
                {
                    problem = $"a text of {v.String.Length} characters; a saved text holds at most {MaxStringChars}";
                    return false;
                }
                w.WriteValue(v.String);
                return true;
            case DataType.Table:
                // Depth also bounds a table that contains itself, since each level adds one and
                // the cycle stops at MaxDepth.
                if (depth >= MaxDepth)
                {
                    problem = $"tables nested more than {MaxDepth} deep (or a table inside itself)";
                    return false;
                }
                return WriteTable(w, v.Table, depth, ref problem);
            default:
                problem = $"a {TypeName(v)} can't be saved (only numbers, text, true/false and tables of them)";
                return false;
        }
    }

    static bool WriteTable(JsonWriter w, Table t, int depth, ref string? problem)
    {
        // A table is written as a JSON array only when it is exactly a
        // 1..n block of non-nil entries; everything else is an object, and
        // integer keys become their decimal text. This keeps ipairs-style
        // lists natural while never losing a key.
        int n = 0;
        bool arrayish = true;
        var keys = new List<(string Name, DynValue Key)>();
        foreach (var pair in t.Pairs)
        {
            DynValue k = pair.Key;
            if (pair.Value.IsNil()) continue; // storing nil removes the key
            n++;
            if (k.Type == DataType.String)
            {
                arrayish = false;
                keys.Add((k.String, k));
            }
            else if (k.Type == DataType.Number && k.Number == Math.Floor(k.Number) && Math.Abs(k.Number) < 9e15)
            {
                // A key of 0 or a negative number forces an object, since a JSON array can only
                // mean 1..n.
                if (k.Number < 1) arrayish = false;
                keys.Add((((long)k.Number).ToString(System.Globalization.CultureInfo.InvariantCulture), k));
            }
            else
            {
                problem = $"a table key that is a {TypeName(k)} can't be saved (keys are text or whole numbers)";
                return false;
            }
        }
        // n counts every non-nil entry, so if 1..n are all present there can be no other key; e.g.
        // keys 1,2,4 give n=3, t.Get(3) is nil and the table becomes an object.
        if (arrayish && n > 0)
        {
            for (int i = 1; i <= n; i++)
            {
                if (t.Get(i).IsNil()) { arrayish = false; break; }
            }
        }
        if (arrayish && n > 0)
        {
            w.WriteStartArray();
            for (int i = 1; i <= n; i++)
            {
                if (!Write(w, t.Get(i), depth + 1, ref problem)) return false;
            }
            w.WriteEndArray();
            return true;
        }
        // Ordinal sorting makes the output stable across runs and puts equal names side by side,
        // so the duplicate check only needs the previous name.
        keys.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
        w.WriteStartObject();
        string? previous = null;
        foreach (var (name, key) in keys)
        {
            // This fires when a table holds both the string "1" and the number 1, which would
            // otherwise write the same property twice.
            if (name == previous)
            {
                problem = $"the table has the key '{name}' twice (as text and as a number)";
                return false;
            }
            previous = name;
            w.WritePropertyName(name);
            // The value is looked up by the original key, not by its text, so a number key is read
            // as a number.
            if (!Write(w, t.Get(key), depth + 1, ref problem)) return false;
        }
        w.WriteEndObject();
        return true;
    }

    static string TypeName(DynValue? v) => v?.Type switch
    {
        DataType.Nil or null => "nil",
        DataType.UserData => "game object",
        _ => v!.Type.ToString().ToLowerInvariant(),
    };

    // ----- JSON → Lua ------------------------------------------------------

    /// <summary>Returns <see cref="DynValue.Nil"/> for anything that doesn't
    /// parse (or doesn't fit a saved table); the caller checks the result's
    /// shape itself.</summary>
    public static DynValue ToLua(LuaHost host, string? json)
    {
        // An empty or null text reads as nil, the same as a parse failure.
        if (string.IsNullOrEmpty(json)) return DynValue.Nil;
        JToken token;
        try
        {
            using var r = new JsonTextReader(new StringReader(json))
            {
                MaxDepth = 10, // array nesting counts depth; 8-deep tables need a little more
                DateParseHandling = DateParseHandling.None,
                FloatParseHandling = FloatParseHandling.Double,
            };
            token = JToken.ReadFrom(r);
        }
        catch (Exception)
        {
            return DynValue.Nil;
        }
        return Convert(host, token);
    }

    static DynValue Convert(LuaHost host, JToken token)
    {
        switch (token.Type)
        {
            case JTokenType.Object:
            {
                var t = host.NewTable();
                foreach (var property in (JObject)token)
                {
                    var lv = Convert(host, property.Value!);
                    // JSON null, and anything unconvertible, drops the property, matching how Lua
                    // treats a nil value as an absent key.
                    if (lv.IsNil()) continue;
                    if (long.TryParse(property.Key, System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out long k)
                        && k > -9e15 && k < 9e15
                        && k.ToString(System.Globalization.CultureInfo.InvariantCulture) == property.Key)
                        t.Set(DynValue.NewNumber(k), lv);
                    else
                        t.Set(property.Key, lv);
                }
                return DynValue.NewTable(t);
            }
            case JTokenType.Array:
            {
                var t = host.NewTable();
                int i = 1;
                foreach (var item in (JArray)token)
                {
                    var lv = Convert(host, item);
                    // The index still advances past a nil item, so later items keep their original
                    // positions and the table may have holes.
                    if (!lv.IsNil()) t.Set(i, lv);
                    i++;
                }
                return DynValue.NewTable(t);
            }
            case JTokenType.Integer:
            case JTokenType.Float:
                // Integers come back as doubles; numbers outside the exact range of a double lose
                // precision.
                return DynValue.NewNumber(token.Value<double>());
            case JTokenType.String:
                return DynValue.NewString(token.Value<string>()!);
            case JTokenType.Boolean:
                return DynValue.NewBoolean(token.Value<bool>());
            default: // null and anything unexpected read as nil
                return DynValue.Nil;
        }
    }

    /// <summary>Whether <paramref name="json"/> parses as a saved table, at
    /// most 16384 bytes as UTF-8.</summary>
    public static bool IsSaveJson(string? json)
    {
        // The size limit is counted in UTF-8 bytes, not characters, so non-ASCII text reaches it
        // sooner.
        if (string.IsNullOrEmpty(json) || Encoding.UTF8.GetByteCount(json) > 16384) return false;
        try
        {
            using var r = new JsonTextReader(new StringReader(json))
            {
                MaxDepth = 10,
                DateParseHandling = DateParseHandling.None,
                FloatParseHandling = FloatParseHandling.Double,
            };
            // Any single JSON value passes, not only a table; callers wanting a table must check
            // the shape.
            var token = JToken.ReadFrom(r);
            // ReadFrom stops at the end of the first value; a saved table is
            // exactly one value, so anything after it other than comments
            // is extra text.
            while (r.Read())
            {
                if (r.TokenType != JsonToken.Comment) return false;
            }
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
