using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace NoQuarter.Scripting;

/// <summary>
/// The caps every tuning change obeys, from system/tuning.limits.json: key globs mapped
/// to [min, max]. A value outside a rule is reported rather than applied.
///
/// A key no rule covers is unconstrained.
/// </summary>
public sealed class TuningLimits
{
    public const string Path = "system/tuning.limits.json";

    /// <summary>
    /// The glob is kept split on dots so matching compares segment by segment; raw keeps the key as
    /// written.
    /// </summary>
    private readonly List<(string[] glob, string raw, double min, double max)> rules
        = new List<(string[], string, double, double)>();

    /// <summary>
    /// A fresh empty instance each call, so no rules means every key is allowed.
    /// </summary>
    public static TuningLimits None => new TuningLimits();

    public int Count => rules.Count;

    public static TuningLimits Parse(string json, List<string> errors)
    {
        var limits = new TuningLimits();
        JObject doc;
        try { doc = JObject.Parse(json); }
        catch (Exception e) { errors?.Add(Path + " is not valid JSON: " + e.Message); return limits; }
        if (doc["limits"] is not JObject map)
        {
            errors?.Add(Path + " needs a \"limits\" object");
            return limits;
        }
        foreach (var p in map.Properties())
        {
            // Inverted pairs such as [5, 1] are reported and dropped rather than stored as a rule
            // nothing could satisfy.
            if (p.Value is JArray pair && pair.Count == 2 && IsNumber(pair[0]) && IsNumber(pair[1]) &&
                pair[0].Value<double>() <= pair[1].Value<double>())
                limits.rules.Add((p.Name.Split('.'), p.Name,
                                  pair[0].Value<double>(), pair[1].Value<double>()));
            else
                errors?.Add(Path + ": '" + p.Name + "' must be [min, max]");
        }
        return limits;
    }

    private static bool IsNumber(JToken t) => t.Type == JTokenType.Integer || t.Type == JTokenType.Float;

    /// <summary>
    /// False, with the range of the first rule the value breaks, when a rule covering the key
    /// rejects it; unconstrained when no rule covers it.
    /// </summary>
    public bool Allows(string dottedKey, double value, out double min, out double max)
    {
        min = double.NegativeInfinity;
        max = double.PositiveInfinity;
        var parts = dottedKey.Split('.');
        // Every matching rule must hold; the reported range is the first one broken in file order,
        // not the tightest.
        foreach (var (glob, raw, lo, hi) in rules)
        {
            if (!Matches(glob, parts)) continue;
            if (value < lo || value > hi) { min = lo; max = hi; return false; }
        }
        return true;
    }

    /// <summary>The tightest range any pattern gives a key, for what an editor can offer.</summary>
    public (double min, double max)? RangeOf(string dottedKey)
    {
        var parts = dottedKey.Split('.');
        var min = double.NegativeInfinity;
        var max = double.PositiveInfinity;
        var any = false;
        foreach (var (glob, raw, lo, hi) in rules)
        {
            if (!Matches(glob, parts)) continue;
            any = true;
            // Overlapping rules narrow each other. Example: [0, 100] and [10, 500] give 10..100.
            min = Math.Max(min, lo);
            max = Math.Min(max, hi);
        }
        return any ? (min, max) : null;
    }

    private static bool Matches(string[] glob, string[] parts)
    {
        // A "*" covers exactly one segment, so "a.*" matches "a.b" but never "a.b.c".
        if (glob.Length != parts.Length) return false;
        for (var i = 0; i < glob.Length; i++)
            if (glob[i] != "*" && !string.Equals(glob[i], parts[i], StringComparison.Ordinal)) return false;
        return true;
    }

    /// <summary>Every number a tuning sets that the caps do not allow.</summary>
    public List<string> Violations(JObject tuning)
    {
        var list = new List<string>();
        foreach (var leaf in TuningPatch.Leaves(tuning))
            if (!Allows(leaf.Key, leaf.Value, out var min, out var max))
                list.Add($"'{leaf.Key}' = {leaf.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)} is outside {StableJson.Number(min)}..{StableJson.Number(max)}");
        return list;
    }
}
