using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NoQuarter.Model;

namespace NoQuarter.Scripting
{
    /// <summary>
    /// Named save slots on disk: one JSON book of slots per player in each space, read once and held.
    /// </summary>
    /// <remarks>
    /// A space is a map's type id, or that id with an owner name behind an <c>@</c>.
    /// Both parts keep to safe lower-case names.
    /// A player's book is one file, a slot one JSON value under its name inside it: at most eight slots, and at most 32 KiB together.
    /// A file that will not read is taken as an empty book rather than an error, and a failed write leaves the held book as it was.
    /// </remarks>
    public sealed class SaveStore
    {
        /// <summary>The player name for a local, owner-less space.</summary>
        public const string LocalPlayer = "local";

        /// <summary>The owner name for slots that belong to the server itself.</summary>
        public const string ServerOwner = "server";

        /// <summary>A file's own declaration, which is what makes it this game's and not just a JSON file this folder happens to hold.</summary>
        public const string Format = "nq-saves";

        /// <summary>The full path of the folder the books live in.</summary>
        public readonly string Root;

        // Read once and held, keyed by space and player.
        private readonly Dictionary<string, SortedDictionary<string, string>> cache = new Dictionary<string, SortedDictionary<string, string>>(StringComparer.Ordinal);

        public SaveStore(string root)
        {
            // The path is fixed at construction, so a later change of working folder does not move
            // the books.
            Root = Path.GetFullPath(root ?? throw new ArgumentNullException(nameof(root)));
        }

        /// <summary>The local (owner-less) slot space of a map, or null when the id is not a safe name.</summary>
        public static string LocalSpace(string typeId)
        {
            return IsName(typeId) ? typeId : null;
        }

        /// <summary>
        /// The space one map's slots are kept in under an owner, or null when either name is not safe.
        /// </summary>
        public static string ServerSpace(string typeId, string owner)
        {
            return IsName(typeId) && IsName(owner) ? typeId + "@" + owner : null;
        }

        /// <summary>True when a string is a safe name: at most 100 characters of lower case, digits, <c>_</c> and <c>-</c>, with at most one <c>@</c> that is neither first nor last.</summary>
        public static bool IsName(string name)
        {
            if (string.IsNullOrEmpty(name) || name.Length > 100) return false;
            int owners = 0;
            foreach (char c in name)
            {
                if (c == '@') { owners++; continue; }
                if ((c < 'a' || c > 'z') && (c < '0' || c > '9') && c != '_' && c != '-') return false;
            }
            // A name like "a@@b" is refused by the count, and one like "@a" or "a@" by the ends,
            // so a space splits into exactly one type id and one owner.
            return owners <= 1 && name[0] != '@' && name[name.Length - 1] != '@';
        }

        /// <summary>A player's slots in one space — <c>{ slot = json, ... }</c>, sorted by name. Empty for a player nothing is saved against or for names that are not safe.</summary>
        public IReadOnlyDictionary<string, string> Load(string space, string player)
        {
            if (!IsName(space) || !IsName(player)) return new SortedDictionary<string, string>(StringComparer.Ordinal);
            return Book(space, player);
        }

        /// <summary>Saves one slot in a space — a null json empties it. Errors as a string: a bad space or player, a bad slot name, a value that is not this game's JSON or is too large, a full book, or the disk saying no; null on success.</summary>
        public string Write(string space, string player, string slot, string json)
        {
            if (!IsName(space) || !IsName(player)) return "bad space or player name";
            if (!MatchSaves.IsSlotName(slot)) return "bad slot name";
            if (json != null && !SaveJson.IsSaveJson(json)) return "not save JSON (or over a slot's size)";
            // The copy is edited and checked first, so a refused or failed write never touches the
            // held book; the cache takes it only after the disk has.
            SortedDictionary<string, string> book = new SortedDictionary<string, string>(Book(space, player), StringComparer.Ordinal);
            if (json == null)
            {
                // Emptying a slot that does not exist is a success with no write at all.
                if (!book.Remove(slot)) return null;
            }
            else
            {
                book[slot] = json;
            }
            // Checked after the change, so replacing one of eight existing slots passes while
            // adding a ninth fails.
            if (book.Count > 8) return string.Format("more than {0} slots", 8);
            int held = 0;
            // The limit counts the slots' JSON text in UTF-8 bytes, not characters; names and the
            // file's wrapping are not counted.
            foreach (KeyValuePair<string, string> s in book) held += Encoding.UTF8.GetByteCount(s.Value);
            if (held > 32768) return string.Format("over {0} bytes together", 32768);
            try { Save(space, player, book); }
            catch (Exception ex) { return "the disk: " + ex.Message; }
            // Replaces the cached book only once the file is written.
            cache[Key(space, player)] = book;
            return null;
        }

        /// <summary>Every player with a book file in one space.</summary>
        public IEnumerable<string> PlayersIn(string space)
        {
            // An unsafe space yields nothing rather than letting the name reach the path.
            string dir = IsName(space) ? Path.Combine(Root, space) : null;
            if (dir == null || !Directory.Exists(dir)) yield break;
            foreach (string file in Directory.GetFiles(dir, "*.json"))
            {
                string player = Path.GetFileNameWithoutExtension(file);
                // Files whose names are not safe, such as leftover ".tmp" swaps, are not reported
                // as players.
                if (IsName(player)) yield return player;
            }
        }

        private static string Key(string space, string player)
        {
            // The slash cannot occur in a safe name, so no two space and player pairs share a key.
            return space + "/" + player;
        }

        private string FileOf(string space, string player)
        {
            return Path.Combine(Root, space, player + ".json");
        }

        // The player's book in that space, read from the disk the first time, then from the cache.
        private SortedDictionary<string, string> Book(string space, string player)
        {
            string key = Key(space, player);
            SortedDictionary<string, string> book;
            if (cache.TryGetValue(key, out book)) return book;
            book = Read(FileOf(space, player));
            cache[key] = book;
            return book;
        }

        // A book that will not open is an empty one. The file is size-bounded and the reader depth-bounded, and what is parsed must be an object of this game's format.
        private static SortedDictionary<string, string> Read(string file)
        {
            SortedDictionary<string, string> book = new SortedDictionary<string, string>(StringComparer.Ordinal);
            if (!File.Exists(file)) return book;
            try
            {
                // A file far past any full book is not read at all.
                FileInfo info = new FileInfo(file);
                // 69632 is 32 KiB of slot values plus 4 KiB of room for names, quoting and the
                // wrapper; anything larger cannot be a book this class wrote.
                if (info.Length > 69632L) return book;
                JObject doc;
                using (JsonTextReader reader = new JsonTextReader(new StringReader(File.ReadAllText(file, Encoding.UTF8))))
                {
                    // Dates stay strings so that a slot's text comes back as it was written rather
                    // than reformatted.
                    reader.MaxDepth = 14; reader.DateParseHandling = DateParseHandling.None;
                    reader.FloatParseHandling = FloatParseHandling.Double;
                    doc = JToken.ReadFrom(reader) as JObject;
                }
                if (doc == null || (string)doc["format"] != Format) return book;
                JObject slots = doc["slots"] as JObject;
                if (slots == null) return book;
                foreach (JProperty slot in slots.Properties())
                {
                    // Past eight slots the rest are dropped, so a hand-edited file cannot hold
                    // more than Write allows.
                    if (!MatchSaves.IsSlotName(slot.Name) || book.Count >= 8) continue;
                    // A slot that is not save JSON is skipped.
                    string value = slot.Value.ToString(Formatting.None);
                    // Values are re-serialised compactly, so a slot may read back with different
                    // spacing than the file held.
                    if (SaveJson.IsSaveJson(value)) book[slot.Name] = value;
                }
            }
            catch (Exception)
            {
                // An unreadable file leaves what was read so far.
            }
            return book;
        }

        // Writes the player's book through a temporary file; an empty book deletes the file.
        private void Save(string space, string player, SortedDictionary<string, string> book)
        {
            string file = FileOf(space, player);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            if (book.Count == 0)
            {
                // Deleting rather than writing an empty book means PlayersIn never lists a player
                // with no slots.
                if (File.Exists(file)) File.Delete(file);
                return;
            }
            JObject slots = new JObject();
            foreach (KeyValuePair<string, string> slot in book) slots[slot.Key] = JToken.Parse(slot.Value);
            JObject doc = new JObject { ["format"] = Format, ["version"] = 1, ["slots"] = slots };
            // Writing beside the target and then swapping it in means a crash mid-write leaves the
            // old book whole.
            string temp = file + ".tmp";
            File.WriteAllText(temp, doc.ToString(Formatting.None) + "\n", new UTF8Encoding(false));
            // File.Replace needs the target to exist, so a first save moves the temporary file
            // into place instead.
            if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file);
        }
    }
}
