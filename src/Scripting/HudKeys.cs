using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace NoQuarter.Scripting
{
    /// <summary>The hud() values a HUD layout reads, each with the kind it reads it as.</summary>
    public static class HudKeys
    {
        /// <summary>Key → "crop" (a 0..1 number), "text" or "tint", in ordinal key order.</summary>
        public static SortedDictionary<string, string> Referenced(ClassHudJson layout)
        {
            var keys = new SortedDictionary<string, string>(System.StringComparer.Ordinal);
            foreach (var w in layout?.widgets ?? System.Array.Empty<HudWidgetJson>())
            {
                if (w == null) continue;
                if (!string.IsNullOrEmpty(w.crop)) keys[w.crop] = "crop";
                if (!string.IsNullOrEmpty(w.text)) keys[w.text] = "text";
                if (w.tint?.Type == JTokenType.String && (string)w.tint is { Length: > 0 } tint) keys[tint] = "tint";
            }
            return keys;
        }
    }

    /// <summary>Tooltip text with its tuning numbers filled in: "{section.key}" becomes that number.</summary>
    public static class TooltipText
    {
        static readonly Regex Placeholder = new Regex(@"\{([A-Za-z0-9_]+)\.([A-Za-z0-9_.]+)\}", RegexOptions.CultureInvariant);

        /// <summary>Fills in every field of <paramref name="tip"/>; a placeholder that names no tuning number stays,
        /// and is added to <paramref name="unknown"/>.</summary>
        public static void ResolveInPlace(HudTooltipJson tip, ContentDatabase db, List<string> unknown)
        {
            tip.title = Resolve(tip.title, db, unknown);
            tip.cooldown = Resolve(tip.cooldown, db, unknown);
            tip.key = Resolve(tip.key, db, unknown);
            tip.description = Resolve(tip.description, db, unknown);
            tip.description2 = Resolve(tip.description2, db, unknown);
        }

        static string Resolve(string text, ContentDatabase db, List<string> unknown)
        {
            if (string.IsNullOrEmpty(text)) return text;
            return Placeholder.Replace(text, m =>
            {
                float? value = db.GetTuning(m.Groups[1].Value, m.Groups[2].Value);
                if (value == null) { unknown.Add(m.Value); return m.Value; }
                return value.Value.ToString("0.##", CultureInfo.InvariantCulture);
            });
        }
    }
}
