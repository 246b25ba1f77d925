/*
 * Reads moves.json into a catalog of limits, buttons, field lists, step and effect kinds, icons
 * and preset builds, and answers lookups by id over them. Parse fills the catalog. Where a limit
 * is missing or not an integer it keeps the built-in value. It turns each array of objects into
 * typed entries through Objects, Str and MoveField.Read, then checks the result and records what
 * is wrong in the caller's problem list.
 */
using Newtonsoft.Json.Linq;

namespace NoQuarter.Scripting.Creator;

/// <summary>
/// The catalog of things a brawler's move list is made from, read from
/// <c>moves.json</c>: the limits, the buttons, the fields of a move, and the
/// kinds of steps and effects a move can use.
/// </summary>
public sealed class MoveCatalog
{
    /// <summary>
    /// This limit is fixed in code; Parse never reads it from the file.
    /// </summary>
    public const int MaxComboSwings = 5;

    /// <summary>
    /// These starting values equal the fallbacks in Parse, so a catalog returned after a parse
    /// error has the same limits as one read from a file that omits them.
    /// </summary>
    public int MaxMoves { get; private set; } = 7;
    public int MaxSteps { get; private set; } = 12;
    public int MaxHits { get; private set; } = 6;
    public int MaxBars { get; private set; } = 3;

    public IReadOnlyList<MoveButton> Buttons { get; private set; } = Array.Empty<MoveButton>();
    public IReadOnlyList<MoveField> MoveFields { get; private set; } = Array.Empty<MoveField>();
    public IReadOnlyList<MoveField> VariantFields { get; private set; } = Array.Empty<MoveField>();
    public IReadOnlyList<MoveField> FinisherFields { get; private set; } = Array.Empty<MoveField>();
    public IReadOnlyList<MoveField> BarFields { get; private set; } = Array.Empty<MoveField>();
    public IReadOnlyList<StepKind> Steps { get; private set; } = Array.Empty<StepKind>();
    public IReadOnlyList<EffectKind> Effects { get; private set; } = Array.Empty<EffectKind>();
    public IReadOnlyList<string> Icons { get; private set; } = Array.Empty<string>();
    public IReadOnlyList<JObject> Presets { get; private set; } = Array.Empty<JObject>();

    /// <summary>
    /// Each lookup scans its list in order and returns the first match, or null when nothing
    /// matches; with duplicate ids the later entries are unreachable.
    /// </summary>
    public MoveButton Button(string id)
    { return Buttons.FirstOrDefault(b => b.Id == id); }

    public StepKind Step(string id)
    { return Steps.FirstOrDefault(s => s.Id == id); }

    public EffectKind Effect(string id)
    { return Effects.FirstOrDefault(e => e.Id == id); }

    public MoveField FieldOf(string key)
    { return MoveFields.FirstOrDefault(f => f.Key == key); }

    public JObject Preset(string id)
    { return Presets.FirstOrDefault(p => (string)p["id"] == id); }

    /// <summary>The icon's column on the icon sheet.</summary>
    public int IconColumn(string icon)
    { return Math.Max(0, Icons.ToList().IndexOf(icon)); }

    /// <summary>
    /// Reads the catalog; anything missing or unknown in it is named in
    /// <paramref name="problems"/>.
    /// </summary>
    public static MoveCatalog Parse(string json, List<string> problems)
    {
        var catalog = new MoveCatalog();
        JObject root;
        // A null text is read as an empty object, which yields every default and then the "no
        // buttons" and "no steps" problems.
        try { root = JObject.Parse(json ?? "{}"); }
        catch (Exception e)
        {
            // When problems is null, errors are dropped. After a parse failure the empty catalog
            // is returned without the later checks running.
            problems?.Add("moves.json: " + e.Message);
            return catalog;
        }

        // Only a JSON integer counts: 7.5 or "7" falls back to 7 rather than being rounded or
        // converted.
        catalog.MaxMoves = root["maxMoves"]?.Type == JTokenType.Integer ? (int)root["maxMoves"] : 7;
        catalog.MaxSteps = root["maxSteps"]?.Type == JTokenType.Integer ? (int)root["maxSteps"] : 12;
        catalog.MaxHits = root["maxHits"]?.Type == JTokenType.Integer ? (int)root["maxHits"] : 6;
        catalog.MaxBars = root["maxBars"]?.Type == JTokenType.Integer ? (int)root["maxBars"] : 3;

        // A button is ultimate only when "ultimate" is the boolean true; missing strings become
        // "".
        catalog.Buttons = Objects(root["buttons"])
            .Select(o => new MoveButton(
                Str(o, "id"), Str(o, "label"), Str(o, "key"),
                o["ultimate"]?.Type == JTokenType.Boolean && (bool)o["ultimate"])).ToList();
        catalog.MoveFields = Objects(root["move"]).Select(MoveField.Read).ToList();
        catalog.VariantFields = Objects(root["variant"]).Select(MoveField.Read).ToList();
        catalog.FinisherFields = Objects(root["finisher"]).Select(MoveField.Read).ToList();
        catalog.BarFields = Objects(root["bar"]).Select(MoveField.Read).ToList();

        catalog.Steps = Objects(root["steps"]).Select(o => new StepKind(
            Str(o, "id"), Str(o, "name"), Str(o, "blurb"), Str(o, "icon"), Str(o, "role"),
            o["hits"]?.Type == JTokenType.Boolean && (bool)o["hits"],
            Objects(o["fields"]).Select(MoveField.Read).ToList())).ToList();
        catalog.Effects = Objects(root["effects"]).Select(o => new EffectKind(
            Str(o, "id"), Str(o, "name"), Str(o, "blurb"),
            Objects(o["fields"]).Select(MoveField.Read).ToList())).ToList();
        // Non-string icons are skipped, which shifts the positions IconColumn reports; an unknown
        // icon maps to column 0.
        catalog.Icons = (root["icons"] as JArray)?.Where(t => t.Type == JTokenType.String)
            .Select(t => (string)t).ToList() ?? new List<string>();
        // Presets stay raw JSON; only their step kinds are checked below.
        catalog.Presets = Objects(root["presets"]).ToList();

        // A preset build that names a step the catalog no longer defines is
        // said so here rather than discovered as an empty move in the editor.
        if (catalog.Buttons.Count == 0) problems?.Add("moves.json: no buttons");
        if (catalog.Steps.Count == 0) problems?.Add("moves.json: no steps");
        // A preset "jab" whose step has kind "kick", with no "kick" in Steps, adds "moves.json:
        // preset 'jab' uses an unknown step 'kick'".
        foreach (JObject preset in catalog.Presets)
            foreach (JObject step in Objects(preset["steps"]))
                if (catalog.Step(Str(step, "kind")) == null)
                    problems?.Add($"moves.json: preset '{Str(preset, "id")}' uses an unknown step '{Str(step, "kind")}'");
        return catalog;
    }

    /// <summary>
    /// A missing or non-array token gives an empty sequence, and items that are not objects are
    /// skipped.
    /// </summary>
    private static IEnumerable<JObject> Objects(JToken t)
    { return (t as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>(); }

    /// <summary>
    /// A value of any type other than string, such as the number 5, gives the fallback rather than
    /// "5".
    /// </summary>
    public static string Str(JObject o, string key, string fallback = "")
    { return o[key]?.Type == JTokenType.String ? (string)o[key] : fallback; }
}

/// <summary>One button a brawler's move is bound to.</summary>
public sealed class MoveButton
{
    public readonly string Id, Label, Key;
    public readonly bool Ultimate;
    public MoveButton(string id, string label, string key, bool ultimate)
    { Id = id; Label = label; Key = key; Ultimate = ultimate; }
}
