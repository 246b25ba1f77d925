/*
 * Builds the chat lines that tell a room what changed between two sets of content. Between reads
 * every file except markdown from both databases. For the classes, arenas and modes folders it
 * sorts each id into new, gone or changed and reports them by display name. Any other folder that
 * has a file added, removed or edited is reported once by its folder name. Each list is then
 * formatted by Add as a short sentence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NoQuarter.Scripting
{
    /// <summary>Chat lines that tell a room what changed.</summary>
    public static class ChangeLines
    {
        /// <summary>Adds "title: a, b and c." for up to <paramref name="max"/> items ("… and 3 more."); nothing for none.</summary>
        public static void Add(List<string> lines, string title, List<string> items, int max)
        {
            if (items == null || items.Count == 0) return;
            // A max below 1 is treated as 1, so a non-empty list always shows at least one item.
            var shown = items.Take(Math.Max(1, max)).ToList();
            int more = items.Count - shown.Count;
            // With items a, b, c, d, e and max 3, the line reads "a, b, c and 2 more". With a, b,
            // c and max 6, it reads "a, b and c". A single item is shown on its own.
            string list = more > 0 ? string.Join(", ", shown) + " and " + more + " more"
                : shown.Count == 1 ? shown[0] : string.Join(", ", shown.Take(shown.Count - 1)) + " and " + shown[^1];
            lines.Add(title + ": " + list + ".");
        }

        /// <summary>What plays differently between two contents: the classes, arenas and modes added,
        /// gone or changed, and the other parts whose files changed.</summary>
        public sealed class GameTypeChanges
        {
            const int MaxNames = 6;
            static readonly string[] Named = { "classes", "arenas", "modes" };
            readonly List<string> lines = new List<string>();

            public bool IsEmpty => lines.Count == 0;
            public IEnumerable<string> Lines() => lines;

            public static GameTypeChanges Between(ContentDatabase before, ContentDatabase after)
            {
                var changes = new GameTypeChanges();
                var was = Files(before);
                var now = Files(after);
                foreach (var kind in Named)
                {
                    // The ids come from both sides. An id is a file name without its extension, so
                    // x.json and x.lua in the same folder share one id.
                    var ids = was.Keys.Concat(now.Keys).Where(p => Folder(p) == kind).Select(Id).Distinct().OrderBy(i => i, StringComparer.Ordinal);
                    var added = new List<string>();
                    var gone = new List<string>();
                    var changed = new List<string>();
                    foreach (var id in ids)
                    {
                        // Whether an id exists on a side depends only on its kind/id.json file.
                        bool had = Has(was, kind, id), has = Has(now, kind, id);
                        // Gone items are named from the before database, and new or changed items
                        // from the after database, because each can only be looked up where it
                        // exists.
                        if (!had) added.Add(NameOf(after, kind, id));
                        else if (!has) gone.Add(NameOf(before, kind, id));
                        else if (!Same(was, now, kind, id)) changed.Add(NameOf(after, kind, id));
                    }
                    string noun = char.ToUpperInvariant(kind[0]) + kind.Substring(1);
                    Add(changes.lines, "New " + kind, added, MaxNames);
                    Add(changes.lines, noun + " gone", gone, MaxNames);
                    Add(changes.lines, noun + " changed", changed, MaxNames);
                }
                // Any file outside the three named folders counts when it exists on only one side
                // or when its text differs between sides. It is reported once, under its top
                // folder.
                var other = was.Keys.Union(now.Keys).Where(p => !Named.Contains(Folder(p)))
                    .Where(p => !was.TryGetValue(p, out var a) || !now.TryGetValue(p, out var b) || a != b)
                    .Select(Folder).Distinct().OrderBy(f => f, StringComparer.Ordinal).ToList();
                Add(changes.lines, "Also changed", other, MaxNames);
                return changes;
            }

            static Dictionary<string, string> Files(ContentDatabase db)
            {
                var files = new Dictionary<string, string>(StringComparer.Ordinal);
                // A null database reads as having no files. Comparing against null therefore lists
                // everything on the other side as new.
                if (db == null) return files;
                foreach (var path in db.Source.List("", "", true))
                    if (!path.EndsWith(".md", StringComparison.Ordinal)) files[path] = db.Source.ReadText(path);
                return files;
            }

            static string Folder(string path) { int slash = path.IndexOf('/'); return slash < 0 ? "" : path.Substring(0, slash); }
            static string Id(string path) => Path.GetFileNameWithoutExtension(path);
            static bool Has(Dictionary<string, string> files, string kind, string id) => files.ContainsKey(kind + "/" + id + ".json");

            static bool Same(Dictionary<string, string> was, Dictionary<string, string> now, string kind, string id)
            {
                foreach (var ext in new[] { ".json", ".lua" })
                {
                    string path = kind + "/" + id + ext;
                    was.TryGetValue(path, out var a);
                    now.TryGetValue(path, out var b);
                    // A file missing on both sides compares null to null and counts as unchanged.
                    // So a class with no script on either side still matches, and only a
                    // difference in its JSON or script marks it as changed.
                    if (a != b) return false;
                }
                return true;
            }

            static string NameOf(ContentDatabase db, string kind, string id)
            {
                string name = kind switch
                {
                    "classes" => db?.GetFighter(id)?.DisplayName,
                    "arenas" => db?.Arenas.Get(id)?.displayName,
                    _ => db?.GetMode(id)?.DisplayName,
                };
                // When the database has no display name, or it is blank, the id is shown instead.
                return string.IsNullOrWhiteSpace(name) ? id : name.Trim();
            }
        }
    }
}
