/*
 * Turns content paths into one lowercase, forward-slash, relative form and checks them against a
 * strict pattern for package entries. It also filters a path list by folder and extension, and
 * joins a path onto a root directory, throwing if the result lands outside that root. Under
 * expects names already normalized and ordinal-sorted, and keeps their order.
 */
using System.Text.RegularExpressions;
 
namespace NoQuarter.Scripting
{
    /// <summary>The one content-path contract: lowercase, forward slashes,
    /// relative, no traversal, and a guarded final composition.</summary>
    public static class ContentPath
    {
        public const int MaxLength = 96;
        /// <summary>
        /// Matches one to five segments of lowercase letters, digits, underscores or hyphens, with
        /// a dot allowed only before the final extension. A ".." segment or a dotted folder name
        /// therefore never matches.
        /// </summary>
        private static readonly Regex PackagePath = new Regex(
            "^[a-z0-9_-]+(/[a-z0-9_-]+){0,4}\\.(json|lua|md|png)$",
            RegexOptions.CultureInvariant);

        public static string Normalize(string path)
        {
            // Null and empty input both give "".
            if (string.IsNullOrEmpty(path)) return "";
            // Callers may pass Windows-shaped relative paths.
            string out_ = path.Replace('\\', '/').ToLowerInvariant();
            while (out_.Contains("//")) out_ = out_.Replace("//", "/");
            while (out_.StartsWith("./")) out_ = out_.Substring(2);
            return out_.Trim('/');
        }

        /// <summary>Package entries are stricter than local lookup aliases:
        /// lowercase only, bounded and traversal-free. The one exception is the
        /// optional project tuning patch.</summary>
        public static bool IsValidPackagePath(string path)
        {
            // Checked before the pattern because the extra dot in "tuning.patch" would fail the
            // regex.
            if (path == "system/tuning.patch.json") return true;
            if (string.IsNullOrEmpty(path) || path.Length > MaxLength
                || !PackagePath.IsMatch(path))
            {
                return false;
            }
            foreach (string part in path.Split('/'))
            {
                // The stem is the text before the first dot, so "com1.lua" is checked as "com1"; a
                // folder part with no dot is checked whole.
                int dot = part.IndexOf('.');
                string stem = dot < 0 ? part : part.Substring(0, dot);
                // CON/NUL/COM1/etc are device names with any extension.
                if (IsDeviceName(stem)) return false;
            }
            return true;
        }

        private static bool IsDeviceName(string stem)
        {
            if (stem == "con" || stem == "prn" || stem == "aux" || stem == "nul")
                return true;
            // Four characters with a trailing digit, for example "lpt3".
            return stem.Length == 4 && (stem.StartsWith("com") || stem.StartsWith("lpt"))
                && char.IsDigit(stem[3]);
        }

        public static System.Collections.Generic.IEnumerable<string> Under(
            System.Collections.Generic.IReadOnlyList<string> sorted,
            string folder, string ext, bool recursive)
        {
            string prefix = Normalize(folder);
            // An empty folder gives an empty prefix, which matches every path.
            if (prefix.Length > 0) prefix += "/";
            string suffix = ext.ToLowerInvariant();
            foreach (string rel in sorted)
            {
                if (!rel.StartsWith(prefix, System.StringComparison.Ordinal)) continue;
                if (!rel.EndsWith(suffix, System.StringComparison.Ordinal)) continue;
                // In non-recursive mode, any slash after the prefix means the file is in a
                // subfolder. For folder "maps", "maps/a.lua" is kept and "maps/sub/b.lua" is
                // skipped.
                if (!recursive && rel.IndexOf('/', prefix.Length) >= 0) continue;
                yield return rel;
            }
        }

        /// <summary>Compose a normalized relative path and guard the final,
        /// canonicalised file path. Returns the full path.</summary>
        public static string Join(string root, string path)
        {
            // Trailing separators are trimmed so that r plus one separator marks an exact
            // boundary. With root "/data", the path "/database/x" does not pass, and "../x.lua"
            // resolves to "/x.lua" and throws.
            string r = System.IO.Path.GetFullPath(root).TrimEnd(
                System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
            string full = System.IO.Path.GetFullPath(System.IO.Path.Combine(r,
                path.Replace('/', System.IO.Path.DirectorySeparatorChar)));
            var cmp = System.IO.Path.DirectorySeparatorChar == '\\'
                ? System.StringComparison.OrdinalIgnoreCase
                : System.StringComparison.Ordinal;
            // A path that resolves to the root itself also throws, because it lacks the trailing
            // separator.
            if (!full.StartsWith(r + System.IO.Path.DirectorySeparatorChar, cmp))
                throw new System.ArgumentException("content path '" + path + "' leaves its root", "path");
            return full;
        }
    }
}
