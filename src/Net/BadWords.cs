namespace NoQuarter.Net;

using System.Text.RegularExpressions;
using System.Xml.Linq;

public sealed class BadWords {
    // A plain word list is fused into one alternation, longest words first, so a word that is a
    // prefix of a longer one does not cut the longer one short. A word matches only while no
    // letter or digit is on either side of it (\p{L}\p{N} rather than \b, which also splits on
    // underscores).
    private readonly Rule[] rules;

    public BadWords(IEnumerable<string> words) {
        // Null lists and null or blank entries are dropped. Words that differ only in case
        // collapse to their first spelling. Count is the number of words left, not the number of
        // rules.
        List<string> all = (words ?? Array.Empty<string>())
            .Select(w => (w ?? "").Trim()).Where(w => w.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        Count = all.Count;
        if (all.Count == 0) {
            rules = Array.Empty<Rule>();
            return;
        }
        // Words are escaped, so each one matches literally. Example: with "cat" and "catalog",
        // "catalog" comes first and is caught whole, not as "cat" plus "alog".
        string alternation = string.Join("|", all.OrderByDescending(w => w.Length).Select(Regex.Escape));
        rules = new[] { new Rule {
            Pattern = new Regex("(?<![\\p{L}\\p{N}])(?:" + alternation + ")(?![\\p{L}\\p{N}])",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RuleTimeout)
        } };
    }

    private BadWords(Rule[] rules, int count) { this.rules = rules; Count = count; }

    public static readonly BadWords None = new BadWords(Array.Empty<Rule>(), 0);
    public int Count { get; }

    public static BadWords Load(string path) {
        string text = File.ReadAllText(path);
        // A leading byte order mark or whitespace does not hide the "<" that selects the XML
        // format. In the plain format each line is trimmed, which also drops the '\r' of CRLF
        // files, and lines starting with # are skipped.
        return text.TrimStart('\uFEFF', ' ', '\t', '\r', '\n').StartsWith("<", StringComparison.Ordinal)
            ? FromSaltXml(text)
            : new BadWords(text.Split('\n').Select(l => l.Trim())
                .Where(l => l.Length > 0 && !l.StartsWith("#", StringComparison.Ordinal)));
    }

    // Each badWord element pairs a regex with what its matches become.
    public static BadWords FromSaltXml(string xml) {
        List<Rule> rules = new List<Rule>();
        foreach (XElement e in XDocument.Parse(xml).Descendants("badWord")) {
            string pattern = (string)e.Element("regex");
            // An element with no regex is skipped. These patterns get no IgnoreCase, so case is up
            // to each pattern. A missing replace becomes "" rather than null, so XML rules never
            // turn their matches into stars.
            if (!string.IsNullOrEmpty(pattern))
                rules.Add(new Rule {
                    Pattern = new Regex(pattern, RegexOptions.CultureInvariant, RuleTimeout),
                    Replacement = (string)e.Element("replace") ?? ""
                });
        }
        return new BadWords(rules.ToArray(), rules.Count);
    }

    public bool Contains(string text) {
        if (rules.Length == 0 || string.IsNullOrEmpty(text)) return false;
        try {
            foreach (Rule r in rules)
                if (r.Pattern.IsMatch(text)) return true;
            return false;
        } catch (RegexMatchTimeoutException) {
            return true; // the antonym of fail-open
        }
    }

    /// <summary>
    /// When a rule times out, the result is one star per input character, never the input.
    /// </summary>
    public string Filter(string text) => TryFilter(text, out string censored) ? censored : new string('*', text.Length);

    // False when a rule times out: the text is then not returned.
    public bool TryFilter(string text, out string filtered) {
        filtered = text;
        if (rules.Length == 0 || string.IsNullOrEmpty(text)) return true;
        try {
            foreach (Rule r in rules) {
                // Rules run in order, each over the output of the one before it.
                filtered = r.Pattern.Replace(filtered, m => Replace(r, m));
            }
            return true;
        } catch (RegexMatchTimeoutException) {
            filtered = null;
            return false;
        }
    }

    // A rule without a replacement turns its match into stars; otherwise the replacement is put
    // between the spaces the match began and ended with.
    private static string Replace(Rule rule, Match m) {
        if (rule.Replacement == null) return new string('*', m.Length);
        string matched = m.Value;
        int lead = 0; while (lead < matched.Length && matched[lead] == ' ') lead++;
        // The bound is Length - lead, so an all-space match is not counted twice. Example: for "
        // ", lead is 2 and trail is 0, giving "  " plus the replacement.
        int trail = 0; while (trail < matched.Length - lead && matched[matched.Length - 1 - trail] == ' ') trail++;
        // Result expands group references such as $1 in the replacement.
        return matched.Substring(0, lead) + m.Result(rule.Replacement) + matched.Substring(matched.Length - trail);
    }

    /// <summary>
    /// This limit applies to each match call of each rule.
    /// </summary>
    private static readonly TimeSpan RuleTimeout = TimeSpan.FromMilliseconds(50);

    private sealed class Rule { public Regex Pattern; public string Replacement; }
}
