using System;
using System.Text;

namespace NoQuarter.Server;

/// <summary>
/// What goes into a console line: one line per entry, and nothing else — not a
/// name with an embedded newline, not something that repositions a terminal.
/// The 400 characters cover the longest structured line there is.
/// </summary>
public static class LogText
{
    public const int MaxLineChars = 400;

    /// <summary>Controls, formats and line/paragraph separators become spaces;
    /// everything else is kept, so a plain name still reads as itself.</summary>
    public static string Clean(string? text, int maxChars = MaxLineChars)
    {
        if (string.IsNullOrEmpty(text))
            return "";
        // Capacity: up to maxChars kept characters plus the ellipsis.
        var sb = new StringBuilder(Math.Min(text.Length, maxChars + 1));
        foreach (var c in text)
        {
            // Truncation leaves maxChars characters plus "…", so a cut line is one longer than the
            // limit.
            if (sb.Length >= maxChars)
            {
                sb.Append('…');
                break;
            }
            var cat = char.GetUnicodeCategory(c);
            // Each UTF-16 unit is judged alone, so surrogate pairs (category Surrogate) pass
            // through unchanged.
            var dangerous = cat == System.Globalization.UnicodeCategory.Control
                || cat == System.Globalization.UnicodeCategory.Format
                || cat == System.Globalization.UnicodeCategory.LineSeparator
                || cat == System.Globalization.UnicodeCategory.ParagraphSeparator;
            // Replaced, not removed, so words stay apart and the length is unchanged.
            sb.Append(dangerous ? ' ' : c);
        }
        return sb.ToString();
    }
}
