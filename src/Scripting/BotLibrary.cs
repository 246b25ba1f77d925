using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using NoQuarter.Model;

namespace NoQuarter.Scripting
{
    // The content's behaviour: vanilla and mod bots/*.lua, plus bots/threats.json.
    public sealed class BotLibrary : IBotKnowledge
    {
        /// <summary>
        /// The module named exactly default (an ordinal, case-sensitive compare) supplies the
        /// fallback tactics rather than a class playbook.
        /// </summary>
        public const string DefaultModule = "default";

        /// <summary>
        /// Keys ignore case, so a later module whose name differs only in case replaces the earlier
        /// one.
        /// </summary>
        readonly Dictionary<string, LuaBotTactics> byClass = new Dictionary<string, LuaBotTactics>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, BotThreatHint> hints = new Dictionary<string, BotThreatHint>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Stays null if no default module loaded, in which case Tactics returns null for unknown
        /// or null class ids.
        /// </summary>
        LuaBotTactics fallback;
        internal readonly BotScriptHost Host;
        readonly ContentLoadReport report;

        BotLibrary(ContentDatabase content)
        {
            Host = new BotScriptHost(content);
            report = content.Report;
        }

        public static BotLibrary Load(ContentDatabase content)
        {
            var lib = new BotLibrary(content);
            lib.LoadModules();
            lib.LoadHints();
            return lib;
        }

        /// <summary>
        /// A null skill becomes BotSkill.Default.
        /// </summary>
        public BotBrain Create(BotSkill skill, int seed) => new PlayerBot(this, skill ?? BotSkill.Default, seed);

        public IEnumerable<string> Classes => byClass.Keys;
        public int Count => byClass.Count;
        /// <summary>
        /// The default module is never stored in byClass, so it does not count as a playbook.
        /// </summary>
        public bool HasPlaybook(string classId) => classId != null && byClass.ContainsKey(classId);

        public IBotTactics Tactics(string classId)
        {
            LuaBotTactics t;
            return classId != null && byClass.TryGetValue(classId, out t) ? t : fallback;
        }

        /// <summary>
        /// Null or unknown actor ids get BotThreatHint.Default.
        /// </summary>
        public BotThreatHint Hint(string actorId) => actorId != null && hints.TryGetValue(actorId, out var h) ? h : BotThreatHint.Default;

        void LoadModules()
        {
            var found = false;
            foreach (var path in Host.Source.List("bots", ".lua", false))
            {
                found = true;
                var id = Path.GetFileNameWithoutExtension(path);
                string error;
                var table = Host.LoadModule(path, out error);
                // A module that fails to load is reported and skipped, and the remaining modules
                // still load.
                if (table == null) { report.Error(path, path + ": " + error); continue; }
                var tactics = new LuaBotTactics(this, Host, id, table);
                // If more than one listed path is named default, the last one listed wins.
                if (id == DefaultModule) fallback = tactics;
                else byClass[id] = tactics;
            }
            // The warning fires only when no file was listed at all, not when every listed module
            // failed.
            if (!found) report.Warning("bots", "No bots/*.lua files: bots will only move and dodge");
        }

        void LoadHints()
        {
            var path = "bots/threats.json";
            var layered = Host.Source as LayeredSource;
            // The base file is read first, unless its path has been removed, and the overlay
            // second. Overlay entries therefore replace base entries with the same id, while
            // entries found only in the base survive.
            if (layered != null)
            {
                if (!layered.Removed.Contains(path) && layered.Base.Exists(path)) LoadHints(layered.Base, path);
                if (layered.Overlay.Exists(path)) LoadHints(layered.Overlay, path);
            }
            else if (Host.Source.Exists(path)) LoadHints(Host.Source, path);
        }

        void LoadHints(IContentSource source, string path)
        {
            try
            {
                // A read or parse error reports the file and abandons the rest of it, but hints
                // already stored from that file stay.
                var root = JObject.Parse(source.ReadText(path));
                var ignore = root["ignore"] as JArray;
                // Each ignored id gets a hint with only Ignore set, and a later actors entry for
                // the same id replaces that hint completely.
                if (ignore != null) foreach (var id in ignore) hints[(string)id] = new BotThreatHint { Ignore = true };
                var actors = root["actors"] as JObject;
                if (actors != null) foreach (var p in actors.Properties())
                    {
                        var o = p.Value as JObject;
                        // Entries whose value is not an object are skipped.
                        if (o == null) continue;
                        // Missing keys fall back to a weight of 1, 0 for the other numbers, and
                        // false for the flags.
                        hints[p.Name] = new BotThreatHint
                        {
                            Ignore = o.Value<bool?>("ignore") ?? false,
                            Blast = o.Value<float?>("blast") ?? 0f,
                            Zone = o.Value<bool?>("zone") ?? false,
                            FaceAway = o.Value<bool?>("faceAway") ?? false,
                            Weight = o.Value<float?>("weight") ?? 1f,
                            MinSpeed = o.Value<float?>("minSpeed") ?? 0f,
                            FuseMs = o.Value<bool?>("fuseMs") ?? false,
                            Lasting = o.Value<bool?>("lasting") ?? false,
                            Owner = o.Value<bool?>("owner") ?? false,
                        };
                    }
            }
            catch (Exception e) { report.Error(path, "Bad " + path + ": " + e.Message); }
        }
    }
}
