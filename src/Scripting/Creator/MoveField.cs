using Newtonsoft.Json.Linq;

namespace NoQuarter.Scripting.Creator;

/// <summary>
/// One question the move sheet asks, read out of the catalog. The legal
/// values come from this — a knob's bounds, or a choice's options — and
/// <see cref="Clean"/> turns any value into a legal one.
/// </summary>
public sealed class MoveField
{
    public string Key = "";
    public string Label = "";
    public string Help = "";
    public FieldType Type;
    public Knob Number;
    public IReadOnlyList<LookOption> Options = Array.Empty<LookOption>();
    public string DefaultChoice = "";
    /// <summary>A choice whose options are not listed in the catalog.</summary>
    public string DynamicOptions;
    public bool DefaultToggle;
    /// <summary>Shown only where the condition holds — another key, or a flag.</summary>
    public string OnlyIf;
    /// <summary>Not shown on this button.</summary>
    public string NotOn;

    /// <summary>
    /// Any type other than Number or Choice answers with the toggle default.
    /// </summary>
    public object Default => Type switch
    {
        FieldType.Number => Number.Default,
        FieldType.Choice => DefaultChoice,
        _ => DefaultToggle
    };

    /// <summary>Clamps and validates a value; anything else is the default.</summary>
    public object Clean(object value)
    {
        switch (Type)
        {
            case FieldType.Number:
                // Only double, long and int count as numbers; a float, decimal or numeric string
                // becomes the knob default before snapping.
                double d = value switch { double x => x, long l => l, int i => i, _ => Number.Default };
                return Number.Snap(d);
            case FieldType.Choice:
                if (DynamicOptions != null)
                {
                    // The options are not known here; the id is only kept if
                    // it is still shaped like one.
                    string id = value as string;
                    // Up to 16 letters or digits are kept, Unicode letters included; a dash or
                    // underscore sends the value back to the default.
                    return id != null && id.Length <= 16 && id.All(char.IsLetterOrDigit) ? id : DefaultChoice;
                }
                string s = value as string;
                // The id must match an option exactly, case included.
                return s != null && Options.Any(o => o.Id == s) ? s : DefaultChoice;
            default:
                // Anything but a bool becomes the toggle default.
                return value is bool b ? b : DefaultToggle;
        }
    }

    /// <summary>Whether the condition lets the field show for this builder.</summary>
    public bool Applies(IReadOnlyDictionary<string, object> values, string button,
                        ICollection<string> flags = null)
    {
        // NotOn names a single button id, compared exactly.
        if (NotOn != null && NotOn == button) return false;
        if (string.IsNullOrEmpty(OnlyIf)) return true;
        // "@flag" asks about the flags passed in rather than the values.
        if (OnlyIf[0] == '@')
            return flags != null && flags.Contains(OnlyIf.Substring(1));
        // Any "!=" makes the test a negation; otherwise the first "=" splits it. "style!=heavy"
        // and "style=heavy" both give key "style" and want "heavy".
        bool negate = OnlyIf.Contains("!=");
        int split = OnlyIf.IndexOf(negate ? "!=" : "=", StringComparison.Ordinal);
        // A condition with no "=" never hides the field.
        if (split < 0) return true;
        string key = OnlyIf.Substring(0, split);
        string want = OnlyIf.Substring(split + (negate ? 2 : 1));
        // A missing or non-string value compares as empty, so a "!=" test holds while the key is
        // unset.
        string have = values.TryGetValue(key, out object value) && value is string s ? s : "";
        return negate ? have != want : have == want;
    }

    public string Format(object value)
    {
        switch (Type)
        {
            case FieldType.Number:
                // A value that is not a double shows the default instead.
                return Number.Format(value is double d ? d : Number.Default);
            case FieldType.Choice:
                // An id not among Options shows as empty text, and that includes every choice with
                // dynamic options.
                return Options.FirstOrDefault(o => o.Id == value as string)?.Name ?? "";
            default:
                return value is bool on && on ? "Yes" : "No";
        }
    }

    internal static MoveField Read(JObject o)
    {
        var field = new MoveField
        {
            Key = MoveCatalog.Str(o, "key"),
            Label = MoveCatalog.Str(o, "label"),
            Help = MoveCatalog.Str(o, "help"),
            OnlyIf = o["onlyIf"]?.Type == JTokenType.String ? (string)o["onlyIf"] : null,
            NotOn = o["notOn"]?.Type == JTokenType.String ? (string)o["notOn"] : null
        };
        // A missing or unrecognised type reads as a number field.
        switch (MoveCatalog.Str(o, "type", "number"))
        {
            case "choice":
                field.Type = FieldType.Choice;
                List<LookOption> options = (o["options"] as JArray)?.OfType<JObject>()
                    .Select(x => new LookOption(MoveCatalog.Str(x, "id"), MoveCatalog.Str(x, "name")))
                    .ToList();
                // A string in place of an options array marks the options as dynamic and leaves
                // Options empty.
                if (o["options"]?.Type == JTokenType.String)
                    field.DynamicOptions = (string)o["options"];
                field.Options = options ?? new List<LookOption>();
                // The default falls back to the first option and is not checked against the
                // options.
                field.DefaultChoice = MoveCatalog.Str(o, "default",
                    field.Options.FirstOrDefault()?.Id ?? "");
                break;
            case "toggle":
                field.Type = FieldType.Toggle;
                field.DefaultToggle = o["default"]?.Type == JTokenType.Boolean && (bool)o["default"];
                break;
            default:
                field.Type = FieldType.Number;
                double Num(string key, double fb)
                {
                    // Only JSON numbers count; a numeric string takes the fallback.
                    return o[key] is { Type: JTokenType.Integer or JTokenType.Float } t ? (double)t : fb;
                }
                // Missing bounds give 0 to 1 in steps of 1 with default 0; min is not checked
                // against max.
                field.Number = new Knob(field.Key, field.Label,
                    Num("min", 0), Num("max", 1), Num("step", 1), Num("default", 0),
                    MoveCatalog.Str(o, "unit"), Num("scale", 1.0),
                    true, 1.0, Array.Empty<string>(), field.Help);
                break;
        }
        return field;
    }
}
