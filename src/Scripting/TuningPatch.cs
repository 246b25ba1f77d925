using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NoQuarter.Scripting;

/// <summary>
/// The delta a room applies to the tuning: the same JSON shape as system/tuning.json, but only
/// the numbers the room actually changes. Patches are data, never code.
///
/// <see cref="TuningLimits"/> bound what a patch may set; a number outside them is reported
/// and left out. system/tuning.json stays the default every room that does not patch runs on.
/// </summary>
public static class TuningPatch
{
    /// <summary>The largest magnitude any patched number may have.</summary>
    public const double MaxMagnitude = 1e7;

    /// <summary>
    /// Apply <paramref name="patch"/> onto a deep copy of <paramref name="baseTuning"/>.
    /// Keys the base does not have are added, with a warning inside a known section.
    /// </summary>
    /// <param name="limits">Optional guard; a rejected change is reported and the rest keep.</param>
    public static JObject Apply(JObject baseTuning, JObject patch,
                                TuningLimits limits,
                                List<string> errors, List<string> warnings)
    {
        // The base is cloned so that a rejected or partial patch never alters the shared default
        // tuning other rooms run on.
        var o = (JObject)baseTuning.DeepClone();
        if (patch != null)
            Merge(o, patch, "", limits ?? TuningLimits.None, errors, warnings, baseSection: false);
        return o;
    }

    /// <summary>
    /// Recursive walk. baseSection is true only while inside a section the base already had, so
    /// unknown keys warn there but not inside a section the patch itself created.
    /// </summary>
    private static void Merge(JObject target, JObject patch, string prefix,
                              TuningLimits limits,
                              List<string> errors, List<string> warnings, bool baseSection)
    {
        foreach (var p in patch.Properties())
        {
            var key = prefix.Length == 0 ? p.Name : prefix + "." + p.Name;
            var v = p.Value;

            if (v.Type == JTokenType.Object)
            {
                var existing = target[p.Name];
                if (existing == null)
                {
                    // Only the first unknown level warns; everything beneath a new section is
                    // taken as part of that one addition.
                    if (baseSection)
                        warnings?.Add($"tuning patch: '{key}' is not a base key (a typo?)");
                    var created = new JObject();
                    target[p.Name] = created;
                    Merge(created, (JObject)v, key, limits, errors, warnings, baseSection: false);
                }
                else if (existing.Type == JTokenType.Object)
                {
                    Merge((JObject)existing, (JObject)v, key, limits, errors, warnings,
                          baseSection: true);
                }
                else
                {
                    // A section cannot replace a number; the whole subtree is skipped and the base
                    // number stays.
                    errors.Add($"tuning patch: '{key}' is a number in the base tuning, not a section");
                }
                continue;
            }

            // Strings, booleans, null and lists are refused outright, so a patch can only ever
            // carry numbers.
            if (v.Type != JTokenType.Integer && v.Type != JTokenType.Float)
            {
                errors.Add($"tuning patch: '{key}' must be a number, not {Describe(v)}");
                continue;
            }

            var value = v.Value<double>();
            var problem = NumberProblem(key, value, limits);
            // A rejected number is skipped while the remaining keys still apply, so one bad value
            // does not void the patch.
            if (problem != null) { errors.Add("tuning patch: " + problem); continue; }

            var current = target[p.Name];
            if (current == null)
            {
                // A new number is still written after the warning; only section/number shape
                // clashes block a key.
                if (baseSection)
                    warnings?.Add($"tuning patch: '{key}' is not a base key (a typo?)");
            }
            else if (current.Type == JTokenType.Object)
            {
                errors.Add($"tuning patch: '{key}' is a section in the base tuning, not a number");
                continue;
            }
            // Cloned so the result shares no tokens with the patch object.
            target[p.Name] = v.DeepClone();
        }
    }

    /// <summary>null when the number may stand.</summary>
    public static string NumberProblem(string key, double value,
                                       TuningLimits limits)
    {
        // NaN would pass every range comparison below, so it is refused before the magnitude and
        // limit checks.
        if (double.IsNaN(value) || double.IsInfinity(value))
            return $"'{key}' must be a finite number";
        // Example: -2e7 fails here even when no limit rule covers the key.
        if (Math.Abs(value) > MaxMagnitude)
            return $"'{key}' = {StableJson.Number(value)} is too large (at most {MaxMagnitude:0} either way)";
        if (limits != null && !limits.Allows(key, value, out var min, out var max))
            return $"'{key}' = {StableJson.Number(value)} is outside {StableJson.Number(min)}..{StableJson.Number(max)}";
        return null;
    }

    private static string Describe(JToken t) => t.Type switch
    {
        JTokenType.Null => "null",
        JTokenType.String => "text",
        JTokenType.Boolean => "true/false",
        JTokenType.Array => "a list",
        _ => t.Type.ToString().ToLowerInvariant()
    };

    /// <summary>
    /// The patch that would turn <paramref name="baseTuning"/> into <paramref name="edited"/>:
    /// only keys that differ, so what is written to a room file is what the room said.
    /// </summary>
    public static JObject Diff(JObject baseTuning, JObject edited)
    {
        var p = new JObject();
        // Ordinal key order keeps the diff, and therefore the written file, identical for the same
        // edits.
        foreach (var prop in edited.Properties().OrderBy(x => x.Name, StringComparer.Ordinal))
        {
            var baseValue = baseTuning?[prop.Name];
            var value = prop.Value;
            if (value.Type == JTokenType.Object)
            {
                // A section missing or not a section in the base diffs against an empty object, so
                // every number under it counts as changed.
                var child = Diff(baseValue as JObject ?? new JObject(), (JObject)value);
                // Sections with no differing number are left out rather than written as empty
                // objects.
                if (child.HasValues) p[prop.Name] = child;
            }
            else if (value.Type == JTokenType.Integer || value.Type == JTokenType.Float)
            {
                // A number replacing a missing key or a section in the base counts as a change;
                // otherwise values compare as doubles, so 720 and 720.0 are equal.
                if (baseValue == null || baseValue.Type != JTokenType.Integer &&
                    baseValue.Type != JTokenType.Float ||
                    baseValue.Value<double>() != value.Value<double>())
                    p[prop.Name] = Canonical(value.Value<double>());
            }
        }
        return p;
    }

    /// <summary>Pretty, key-sorted: the same true patch has one file form.</summary>
    public static string Write(JObject patch) => StableJson.Write(Sorted(patch));

    /// <summary>
    /// Rebuilt rather than sorted in place, so the caller's patch keeps its order.
    /// </summary>
    private static JObject Sorted(JObject o)
    {
        var r = new JObject();
        foreach (var p in o.Properties().OrderBy(x => x.Name, StringComparer.Ordinal))
            r[p.Name] = p.Value is JObject child ? Sorted(child) : p.Value.DeepClone();
        return r;
    }

    /// <summary>
    /// The shortest JSON number that reads back exactly, and keeps a plain number a
    /// plain number: 720 stays 720, 0.12 stays 0.12.
    /// </summary>
    public static JValue Canonical(double value)
    {
        // Whole values below 1e15 become integers so 720.0 is written as 720; past that a long
        // could no longer hold every such value, so they stay doubles.
        if (Math.Abs(value) < 1e15 && value == Math.Floor(value))
            return new JValue((long)value);
        return new JValue(value);
    }

    /// <summary>Leaf count, ignoring how the sections group them.</summary>
    public static int CountLeaves(JObject patch)
    {
        var n = 0;
        foreach (var p in patch.Properties())
            n += p.Value is JObject child ? CountLeaves(child) : 1;
        return n;
    }

    /// <summary>
    /// Every tunable number as a dotted key plus the value, in ordinal key order.
    /// </summary>
    public static List<KeyValuePair<string, double>> Leaves(JObject tuning)
    {
        var list = new List<KeyValuePair<string, double>>();
        Collect(tuning, "", list);
        return list;
    }

    private static void Collect(JObject o, string prefix, List<KeyValuePair<string, double>> list)
    {
        foreach (var p in o.Properties().OrderBy(x => x.Name, StringComparer.Ordinal))
        {
            var key = prefix.Length == 0 ? p.Name : prefix + "." + p.Name;
            // Non-numeric leaves are skipped, so the list holds only values that limits can check.
            if (p.Value is JObject child) { Collect(child, key, list); continue; }
            if (p.Value.Type == JTokenType.Integer || p.Value.Type == JTokenType.Float)
                list.Add(new KeyValuePair<string, double>(key, p.Value.Value<double>()));
        }
    }

    /// <summary>Set one dotted leaf, making the section if it is new.</summary>
    public static void SetLeaf(JObject tuning, string dottedKey, double value)
    {
        var parts = dottedKey.Split('.');
        var o = tuning;
        for (var i = 0; i < parts.Length - 1; i++)
        {
            // A number standing where a section is needed is replaced by a new section, dropping
            // that number.
            if (o[parts[i]] is not JObject child) { child = new JObject(); o[parts[i]] = child; }
            o = child;
        }
        o[parts[^1]] = Canonical(value);
    }

    public static double? GetLeaf(JObject tuning, string dottedKey)
    {
        JToken t = tuning;
        foreach (var part in dottedKey.Split('.'))
        {
            // A path running through a number or a missing key yields null rather than throwing.
            if (t is not JObject o) return null;
            t = o[part];
        }
        // A key naming a section also yields null; only numeric leaves return a value.
        return t is { Type: JTokenType.Integer or JTokenType.Float }
            ? t.Value<double>() : null;
    }
}
