using System.Globalization;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NoQuarter.Scripting;

/// <summary>
/// Writes a JSON token in one fixed layout, so the same token always gives
/// the same text on any machine.
///
/// Object keys keep the order given. Each property of an object sits on its
/// own line, indented 2 spaces per level. Arrays are written on one line with
/// their items separated by ", ". Numbers are round-tripped, and the text
/// ends with a newline.
/// </summary>
public static class StableJson
{
    public static string Write(JToken token)
    {
        var sb = new StringBuilder();
        Append(sb, token, 0);
        sb.Append('\n');
        return sb.ToString();
    }

    private static void Append(StringBuilder sb, JToken token, int indent)
    {
        switch (token.Type)
        {
            case JTokenType.Object:
                var props = ((JObject)token).Properties().ToList();
                // An empty object stays on one line, so "{}" never spans lines.
                if (props.Count == 0) { sb.Append("{}"); break; }

                sb.Append("{\n");
                for (int i = 0; i < props.Count; i++)
                {
                    var prop = props[i];
                    sb.Append(' ', (indent + 1) * 2);
                    sb.Append(JsonConvert.ToString(prop.Name));
                    sb.Append(": ");
                    Append(sb, prop.Value, indent + 1);
                    if (i < props.Count - 1) sb.Append(',');
                    sb.Append('\n');
                }
                sb.Append(' ', indent * 2);
                sb.Append('}');
                break;

            case JTokenType.Array:
                // Nested items go one indent deeper, so an object inside an array closes its brace
                // at that deeper level.
                var items = ((JArray)token).ToList();
                if (items.Count == 0) { sb.Append("[]"); break; }
                sb.Append('[');
                for (int i = 0; i < items.Count; i++)
                {
                    if (i > 0) sb.Append(", ");
                    Append(sb, items[i], indent + 1);
                }
                sb.Append(']');
                break;

            case JTokenType.Integer:
                // Integers go out as long, so a value past the long range has no other path here
                // and fails in the conversion.
                sb.Append(token.Value<long>().ToString(CultureInfo.InvariantCulture));
                break;

            case JTokenType.Float:
                sb.Append(Number(token.Value<double>()));
                break;

            case JTokenType.String:
                sb.Append(JsonConvert.ToString(token.Value<string>()));
                break;

            case JTokenType.Boolean:
                sb.Append(token.Value<bool>() ? "true" : "false");
                break;

            case JTokenType.Date:
            case JTokenType.Guid:
            case JTokenType.Uri:
            case JTokenType.TimeSpan:
                sb.Append(token.ToString(Formatting.None));
                break;

            // Null and every other token type, such as raw values, come out as null.
            default:
                sb.Append("null");
                break;
        }
    }

    /// <summary>
    /// A number written so it reads back to the same bits. Whole values come
    /// out without a decimal point; fractions with the fewest significant
    /// digits that round-trip, and "R" as the last resort.
    /// </summary>
    public static string Number(double value)
    {
        // Whole values under 1e15 are exact in a double and fit a long, so 3.0 comes out as "3";
        // larger ones and fractions take the digit search.
        if (Math.Abs(value) < 1e15 && value == Math.Floor(value))
            return ((long)value).ToString(CultureInfo.InvariantCulture);

        // Tries 1 to 17 significant digits and keeps the first that parses back to the same
        // double, so 0.1 gives "0.1" and not "0.10000000000000001".
        for (int p = 1; p <= 17; p++)
        {
            string s = value.ToString("G" + p, CultureInfo.InvariantCulture);
            if (double.Parse(s, CultureInfo.InvariantCulture) == value) return s;
        }
        // Reached only when no G form reads back equal, as for NaN, which never compares equal to
        // itself.
        return value.ToString("R", CultureInfo.InvariantCulture);
    }
}
