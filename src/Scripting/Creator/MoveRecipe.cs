namespace NoQuarter.Scripting.Creator;

/// <summary>
/// A step a designer has put on a move — its kind, the values its drawer
/// holds, and the hits it carries.
/// </summary>
public sealed class StepRecipe
{
    public string Kind = "";
    public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
    public readonly List<HitRecipe> Hits = new List<HitRecipe>();
    /// <summary>
    /// Values are copied entry by entry, but the values themselves are shared; hits are cloned in
    /// full.
    /// </summary>
    public StepRecipe Clone()
    {
        var clone = new StepRecipe { Kind = Kind };
        foreach (var kv in Values) clone.Values[kv.Key] = kv.Value;
        clone.Hits.AddRange(Hits.Select(h => h.Clone()));
        return clone;
    }
}

public sealed class HitRecipe
{
    public string Kind = "";
    public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
    /// <summary>
    /// Replacing an entry in the clone leaves the source untouched, but a mutable object stored in
    /// both is shared.
    /// </summary>
    public HitRecipe Clone()
    {
        var clone = new HitRecipe { Kind = Kind };
        foreach (var kv in Values) clone.Values[kv.Key] = kv.Value;
        return clone;
    }
}

/// <summary>
/// One part of a move — its values and its steps.
/// </summary>
public sealed class PartRecipe
{
    public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
    public readonly List<StepRecipe> Steps = new List<StepRecipe>();
    public PartRecipe Clone()
    {
        var clone = new PartRecipe();
        foreach (var kv in Values) clone.Values[kv.Key] = kv.Value;
        clone.Steps.AddRange(Steps.Select(s => s.Clone()));
        return clone;
    }

    /// <summary>
    /// Only a boxed double is read; an int or long stored here gives the fallback.
    /// </summary>
    public double Number(string key, double fallback = 0)
    { return Values.TryGetValue(key, out object v) && v is double d ? d : fallback; }
}
