/*
 * Loads one game's authored content from an IContentSource into a single database and builds match
 * simulations and replica worlds against it. Load runs a fixed sequence: it hashes the base
 * content, then reads the system files (content version, tuning limits, tuning and its patch,
 * fighter base collision), then runs the loaders for statuses, actors, fighters, modes and arenas,
 * optionally menus, then effects, HUDs, sounds and bots. The patched tuning JObject is shared
 * state: every loader reads it through GetTuning or TuningNumber while building definitions. In
 * Full mode a LuaHost also holds a "tuning" global built from it, which ApplyModeTuning re-tunes
 * for each match. Only one simulation at a time may be bound to that host, so CreateSimulation
 * must be paired with EndSimulation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using MoonSharp.Interpreter;
using NoQuarter.Model;
using GameCommons.Lua;
using GameCommons.CustomContent;

namespace NoQuarter.Scripting
{
    /// <summary>
    /// Built only through Load, because the constructor is private; the loader fields and system
    /// values are filled there in a set order, and a half-built instance never escapes.
    /// </summary>
    public sealed class ContentDatabase : IContent
    {
        /// <summary>
        /// Fixed at construction. CheckOptions admits only Full and Presentation, so every other
        /// branch tests RunsLua rather than Mode.
        /// </summary>
        public ContentLoadMode Mode { get; }
        public LuaHost Lua { get; }                       // null in Presentation mode
        /// <summary>
        /// The single switch every Lua-dependent step checks: the mode tuning, simulation creation,
        /// bot loading and each loader's behaviour object.
        /// </summary>
        public bool RunsLua => Lua != null;
        public ContentLoadReport Report { get; }
        public Hash32 BaseHash { get; private set; }      // hash of the base files, without the package
        public PackageSnapshot Package { get; }           // null when loaded without one
        /// <summary>
        /// Zero when the source is not a LayeredSource, because Package is then null.
        /// </summary>
        public Hash32 PackageHash => Package?.Hash ?? Hash32.Zero;
        /// <summary>
        /// Set once in Load, right after BaseHash, by ContentHash.KeyOf; it changes when either the
        /// base files or the package change.
        /// </summary>
        public Hash32 ContentKey { get; private set; }    // BaseHash + PackageHash

        // The authored definitions, one loader per kind.
        public readonly FighterLoader Fighters;
        public readonly ActorLoader Actors;
        public readonly StatusLoader Statuses;
        public readonly ArenaLoader Arenas;
        public readonly MenuLoader Menus;
        public readonly ModeLoader Modes;

        /// <summary>
        /// Stays null in Presentation mode, because Load builds the BotLibrary only when RunsLua.
        /// LogSummary reads Bots.Count only on that same branch.
        /// </summary>
        public BotLibrary Bots { get; private set; }

        // The HUDs and the modes' screens, their tooltip numbers resolved against this
        // database's tuning.
        public readonly Dictionary<string, ClassHudJson> Huds = new Dictionary<string, ClassHudJson>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled by ModeLoader.Build under the mode's id, only for modes that author a "hud"
        /// object. Lookups ignore case.
        /// </summary>
        public readonly Dictionary<string, ClassHudJson> ModeHuds = new Dictionary<string, ClassHudJson>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds only modes whose screens array is non-empty. A mode with no screens has no entry
        /// here, not an empty one.
        /// </summary>
        public readonly Dictionary<string, ModeScreenJson[]> ModeScreens = new Dictionary<string, ModeScreenJson[]>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Kept at 1 when system/content.json is missing, unreadable or lacks the key.
        /// </summary>
        public int LuaApi { get; private set; } = 1;
        public int BaseVersion { get; private set; } = 1;
        /// <summary>
        /// Stays None until system/tuning.limits.json is parsed. LoadSystem parses it before
        /// tuning.json, so the patch is checked against the parsed limits.
        /// </summary>
        public TuningLimits TuningLimits { get; private set; } = TuningLimits.None;
        /// <summary>
        /// The tuning file exactly as read, before any patch. It stays an empty object when the
        /// file is missing or is bad JSON.
        /// </summary>
        public JObject BaseTuning { get; private set; } = new JObject();
        /// <summary>
        /// The patched tuning that GetTuning and TuningNumber read. When it is empty, every lookup
        /// returns null and each caller's own fallback constant applies.
        /// </summary>
        public JObject Tuning { get; private set; } = new JObject();
        /// <summary>
        /// Replaced by tuning's entity section, nested key basic.size_multiplier, when that number
        /// exists.
        /// </summary>
        public float BaseSizeMultiplier { get; private set; } = 1.333f;
        /// <summary>
        /// Keyed by entry name without regard to case. A later file that defines the same name
        /// replaces the earlier entry and a warning is reported.
        /// </summary>
        public readonly Dictionary<string, EffectJson> Effects = new Dictionary<string, EffectJson>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Any sounds file may set baseVolumeMin or baseVolumeMax. The last file listed that sets
        /// one wins.
        /// </summary>
        public float SoundBaseVolumeMin { get; private set; } = 0.3f;
        public float SoundBaseVolumeMax { get; private set; } = 0.4f;
        public readonly Dictionary<string, SoundJson> Sounds = new Dictionary<string, SoundJson>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Null when system/fighter_base.json is missing, unreadable or has no "collision".
        /// FighterLoader merges it only into combatant classes that set inheritBaseCollision.
        /// </summary>
        CollisionJson fighterBaseCollision;

        // Which content this database reads from.
        internal readonly IContentSource Source;
        /// <summary>
        /// Falls back to a DebugLuaLog when the options give none. The report and the Lua host
        /// write to this same log.
        /// </summary>
        readonly ILuaLog log;

        ContentDatabase(ContentLoadOptions options)
        {
            Source = options.Source;
            // Only a LayeredSource carries a package; any other source leaves Package null.
            Package = (options.Source as LayeredSource)?.Package;
            Mode = options.Mode;
            log = options.Log ?? new DebugLuaLog();
            Report = new ContentLoadReport(log);
            // Only Full mode creates a Lua host, with LuaLimits.Default when the options give no
            // limits. A Presentation database keeps Lua null for its whole life.
            Lua = Mode == ContentLoadMode.Full
                ? new LuaHost(Source, options.Limits ?? LuaLimits.Default, log, Source.Label)
                : null;
            // The loaders take this instance and later read Db.Lua, Db.RunsLua and the tuning
            // through it. Lua is therefore assigned before they are created.
            Fighters = new FighterLoader(this);
            Actors = new ActorLoader(this);
            Statuses = new StatusLoader(this);
            Arenas = new ArenaLoader(this);
            Menus = new MenuLoader(this);
            Modes = new ModeLoader(this);
        }

        /// <summary>
        /// Validates the options, then runs every load step in order and returns the finished
        /// database. Bad files are recorded in Report instead of stopping the load; only invalid
        /// options throw here.
        /// </summary>
        public static ContentDatabase Load(ContentLoadOptions options)
        {
            CheckOptions(options);
            var db = new ContentDatabase(options);
            // The hash comes first so ContentKey can be derived from it. A hashing failure gives a
            // zero BaseHash rather than an exception.
            db.BaseHash = db.HashSource();
            db.ContentKey = ContentHash.KeyOf(db.BaseHash, db.PackageHash);
            // Must run before the loaders: fighter and actor builds read numbers through
            // GetTuning, StatusLoader.CastPath and ModeLoader.CheckSettings reject paths that name
            // no number in Tuning, and the Lua tuning global has to exist before behaviours use
            // it.
            db.LoadSystem();
            db.Statuses.LoadAll();
            db.Actors.LoadAll();
            db.Fighters.LoadAll();
            // Modes load before arenas because ArenaLoader.Build accepts an arena's mode key only
            // when it is built in or already loaded here.
            db.Modes.LoadAll();
            db.Arenas.LoadAll();
            if (options.IncludeMenus) db.Menus.LoadAll();   // shell only: menus run Lua
            db.LoadEffects();
            db.LoadHuds();
            db.LoadSounds();
            // Bots load last, after everything else is in place, because BotLibrary.Load receives
            // the whole database.
            if (db.RunsLua) db.Bots = BotLibrary.Load(db);
            db.LogSummary();
            return db;
        }

        /// <summary>
        /// Throws rather than reporting: a null options object, a missing source, an unknown mode,
        /// or menus requested in Presentation mode are caller errors, not content errors.
        /// </summary>
        static void CheckOptions(ContentLoadOptions options)
        {
            if (options == null) throw new ArgumentNullException(nameof(options));
            if (options.Source == null) throw new ArgumentException("ContentLoadOptions.Source is required", nameof(options));
            // Rejects any value other than the two known modes, including an undefined enum value
            // cast from an integer.
            if (options.Mode != ContentLoadMode.Full && options.Mode != ContentLoadMode.Presentation)
                throw new ArgumentException($"unknown content load mode {options.Mode}", nameof(options));
            if (options.Mode == ContentLoadMode.Presentation && options.IncludeMenus)
                throw new ArgumentException("menus run Lua: only a Full (shell) database loads them", nameof(options));
        }

        // A failure to hash is reported and yields a zero hash, so loading goes on.
        Hash32 HashSource()
        {
            try
            {
                // For a layered source only its base layer is hashed, so BaseHash leaves out the
                // package; the package reaches the combined key only through PackageHash in
                // ContentKey.
                return ContentHash.OfBase(Source is LayeredSource layered ? layered.Base : Source);
            }
            catch (Exception e)
            {
                Report.Error(null, "Could not hash the content of " + Source.Label + ": " + e.Message);
                return Hash32.Zero;
            }
        }

        void LogSummary()
        {
            // In Presentation mode Bots is null and menus are not loaded, so that branch prints a
            // fixed text instead.
            string luaPart = RunsLua ? $"{Menus.Count} menus, {Bots.Count} bot playbooks" : "Presentation mode, no Lua";
            log.Info($"[Content] Loaded {Fighters.Count} classes, {Actors.Count} actors, {Statuses.Count} statuses, "
                + $"{Arenas.Count} arenas, {luaPart}; base hash {BaseHash.Short}.");
        }

        // -- Simulation creation --------------------------------------------------------

        // Builds the simulation object graph against this database. One per room per match.
        // `rules` carries the match's mode and, for a custom one, its definition; the mode's
        // tuning numbers go into the live tuning table every behaviour reads, and the world
        // is issued with them already applied.
        public Simulation CreateSimulation(WorldConfig config, MatchRules rules, int seed)
        {
            // A Presentation database has no Lua host, so it cannot run behaviours.
            if (!RunsLua)
                throw new InvalidOperationException($"[{Source.Label}] a Presentation database runs no Lua, so it cannot simulate; load it in Full mode");
            // The host can be bound to one world at a time. Each CreateSimulation must be followed
            // by EndSimulation on the same simulation before the next one is created.
            if (Lua.BoundWorld != null)
                throw new InvalidOperationException($"[{Lua.Label}] this content database already runs a simulation; end it before creating another");
            // Null rules are treated as the default ModeTuning with no custom mode. Custom
            // settings apply only when the match type is Custom.
            ApplyModeTuning(rules != null ? rules.Mode : default, rules != null && rules.Type == MatchType.Custom ? rules.Custom : null);
            ApplyWorldTuning(config, rules != null ? rules.Mode : default);
            // The live Lua tuning and the config's world numbers are both set before the
            // Simulation is constructed, so the new world starts from the match's numbers.
            var sim = new Simulation(this, config, rules, seed);
            // The spectator class is used only when the class named by SpectatorClassId exists and
            // is marked NonCombatant; otherwise the match gets null.
            sim.Match.SpectatorClass = GetFighter(SpectatorClassId) is FighterDef spec && spec.NonCombatant ? spec : null;
            // Binding comes last, so a constructor that throws leaves the host unbound and a later
            // CreateSimulation can still run.
            Lua.BindWorld(sim.World);
            return sim;
        }

        // A Presentation database has no Lua and nothing to unbind.
        public void EndSimulation(Simulation sim)
        {
            // Unbinds the world that CreateSimulation bound, which frees the host for the next
            // match.
            if (RunsLua) Lua.Unbind(sim.World);
        }

        // A match's mode identity. `custom` is the custom mode whose own settings
        // (modes/<id>.json settings[]) re-tune the numbers they name.
        public void ApplyModeTuning(in ModeTuning mode, ModeDef custom = null)
        {
            // A Presentation database has no Lua tuning table to write to.
            if (!RunsLua) return;
            // Mount cast time and move speed (0 keeps tuning.json): the mode's numbers
            // reach the live tuning table the spells read at use.
            SetLuaTuning("mount", "speed_multiplier",
                mode.MountSpeedPercent > 0 ? (double?)(mode.MountSpeedPercent / 100.0) : null);
            // A count of zero passes null, and SetLuaTuning then writes back tuning.json's own
            // number. Every match therefore resets mount values that an earlier match changed; for
            // example, 150 percent gives speed_multiplier 1.5, and 0 restores the tuning value.
            SetLuaTuning("mount", "cast_time", mode.MountCastTicks > 0 ? (double?)mode.MountCastTicks : null);

            // Every number any mode's settings name is reset to the tuning's own value first,
            // so only the picked custom mode's settings apply.
            foreach (var json in Modes.AllJson)
                foreach (var setting in json.settings ?? System.Array.Empty<ModeSettingJson>())
                    foreach (var path in Targets(setting))
                        if (SplitPath(path, out string s, out string k))
                            SetLuaTuning(s, k, null);

            // The custom mode's number overrides, by value (0 keeps the tuning's).
            var settings = custom != null ? Modes.GetJson(custom.Id)?.settings : null;
            // With no custom mode, or a custom mode without settings, only the reset above
            // applies, and every number a setting names keeps its tuning value.
            if (settings == null) return;
            // At most 8 settings are read, the same cap CheckSettings enforces, with
            // mode.Setting(i) pairing each setting with its stored value by index.
            for (int i = 0; i < settings.Length && i < 8; i++)
            {
                // A stored value of 0 or less means unset and leaves the reset tuning value in
                // place. When two settings name the same path, the later one is written last.
                var value = mode.Setting(i);
                if (value > 0)
                    foreach (var path in Targets(settings[i]))
                        if (SplitPath(path, out string s, out string k))
                            SetLuaTuning(s, k, SettingNumber(settings[i], path, value));
            }
        }

        // The tuning number at `path` for a match of the custom mode `customMode` (null for a
        // built-in one), the setting's stored value applied. null when `path` names no
        // tuning number.
        public double? EffectiveTuning(string path, in ModeTuning mode, string customMode)
        {
            // A path without exactly one dot has no tuning number, so the answer is null.
            if (!SplitPath(path, out string section, out string key)) return null;
            // A null or unknown customMode has no JSON, so the method falls through to the plain
            // tuning number.
            var settings = Modes.GetJson(customMode)?.settings;
            if (settings != null)
                for (int i = 0; i < settings.Length && i < 8; i++)
                {
                    var value = mode.Setting(i);
                    if (value > 0)
                        foreach (var target in Targets(settings[i]))
                            if (target == path) return SettingNumber(settings[i], path, value);
                }
            // Reads the patched Tuning JObject, not the live Lua table, so the answer does not
            // depend on which match last applied its tuning.
            return TuningNumber(section, key);
        }

        double? SettingNumber(ModeSettingJson setting, string path, int value)
        {
            // The stored value times the factor. For example, value 25 with factor 0.1 gives 2.5.
            double scaled = value * setting.factor;
            // A path listed in set takes the scaled value as the number itself; 2.5 is written as
            // 2.5.
            if (setting.set != null && System.Array.IndexOf(setting.set, path) >= 0) return scaled;
            // A path listed only in scale multiplies the tuning number. With a tuning number of 4
            // and a scaled value of 2.5 the result is 10; with no tuning number it is null.
            return SplitPath(path, out string section, out string key) && TuningNumber(section, key) is double number
                ? number * scaled : null;
        }

        // The setting value that reproduces the author's own tuning for its first `set`
        // target (the value 1 for a scale-only setting); 0 when that cannot be told.
        public int SettingDefault(ModeSettingJson setting) => SettingDefault(setting, TuningNumber);

        /// <summary>
        /// Factor 0, or a null setting, gives 0. Nothing can be divided by it.
        /// </summary>
        public static int SettingDefault(ModeSettingJson setting, Func<string, string, double?> tuning)
        {
            if (setting == null || setting.factor == 0) return 0;
            // Divides the first set target's tuning number by the factor and rounds. For example,
            // tuning 300 with factor 0.5 gives 600, which SettingNumber turns back into 600 × 0.5
            // = 300. A first target that is not section.key falls through to the scale-only rule.
            if (setting.set != null && setting.set.Length > 0
                && SplitPath(setting.set[0], out string section, out string key))
                return tuning(section, key) is double number
                    ? (int)Math.Round(number / setting.factor) : 0;
            // Scale-only: the value whose product with the factor is 1, so the tuning is
            // unchanged. For example, factor 0.01 gives 100.
            return (int)Math.Round(1 / setting.factor);
        }

        // The tuning numbers' own reader, for the places that render them.
        public double? TunedNumber(string section, string key) => TuningNumber(section, key);

        /// <summary>
        /// Yields the set paths first, then the scale paths, without removing duplicates; a path in
        /// both lists is visited twice.
        /// </summary>
        static IEnumerable<string> Targets(ModeSettingJson s)
        {
            if (s.set != null) foreach (var path in s.set) yield return path;
            if (s.scale != null) foreach (var path in s.scale) yield return path;
        }

        /// <summary>
        /// Accepts only "section.key" with exactly one dot and text on both sides.
        /// "mount.cast_time" splits; "a.b.c", ".x", "x." and "x" do not. Mode settings can
        /// therefore target only a key directly under a section, unlike GetTuning's nested keys.
        /// </summary>
        internal static bool SplitPath(string path, out string section, out string key)
        {
            section = key = null;
            if (string.IsNullOrEmpty(path)) return false;
            int dot = path.IndexOf('.');
            if (dot <= 0 || dot == path.Length - 1 || path.IndexOf('.', dot + 1) >= 0)
                return false;
            section = path.Substring(0, dot);
            key = path.Substring(dot + 1);
            return true;
        }

        /// <summary>
        /// The section name is used as given, without lower-casing. Only integer and float tokens
        /// count; strings, booleans and objects give null.
        /// </summary>
        internal double? TuningNumber(string section, string key)
        {
            JToken value = Tuning[section] is JObject values ? values[key] : null;
            return value != null && (value.Type == JTokenType.Float || value.Type == JTokenType.Integer)
                ? value.Value<double>() : (double?)null;
        }

        // `value` set: that number directly (tuning.json's own value when null).
        void SetLuaTuning(string section, string key, double? value)
        {
            // A null value means tuning.json's own number from the patched Tuning. When that
            // number is missing too, nothing is written.
            double? set = value ?? TuningNumber(section, key);
            var globalTuning = Lua.Script.Globals.Get("tuning");
            // Does nothing when the Lua "tuning" global is missing or not a table.
            if (set == null || globalTuning.Type != DataType.Table) return;
            var sectionTable = globalTuning.Table.Get(section);
            // An existing section table is required; this method never adds a section, though it
            // may add a key inside one.
            if (sectionTable.Type != DataType.Table) return;
            sectionTable.Table.Set(key, DynValue.NewNumber(set.Value));
        }

        // A replica world: the world tuning applied with no mode of its own.
        public World CreateReplicaWorld(WorldConfig config)
        {
            // Works in either mode: a replica world runs no Lua and gets no match mode, so the
            // death ring comes only from tuning. It is created with seed 0 in Replica mode.
            if (config == null) throw new ArgumentNullException(nameof(config));
            ApplyWorldTuning(config, default);
            return new World(this, config, 0, WorldMode.Replica);
        }

        /// <summary>
        /// Writes into the caller's config object. Mode values above zero override tuning, and mode
        /// values that are seconds are turned into ticks at 60 per second.
        /// </summary>
        void ApplyWorldTuning(WorldConfig config, in ModeTuning mode)
        {
            // Zero when tuning has no stealth.shadow_radius.
            config.StealthShadowRadius = GetTuning("stealth", "shadow_radius") ?? 0f;
            // For example, RingAfterSeconds 90 gives StartTicks 5400, and 601 or more gives -1. At
            // 0, tuning's start_time is used, or -1 when it is absent. DamageEveryTicks falls back
            // to 30 when tuning lacks damage_every.
            config.DeathRing = new DeathRingTuning
            {
                StartTicks     = mode.RingAfterSeconds >= 601 ? -1
                    : mode.RingAfterSeconds > 0 ? mode.RingAfterSeconds * 60
                    : (int)(GetTuning("death_ring", "start_time") ?? -1),
                CloseTicks     = mode.RingCloseSeconds > 0 ? mode.RingCloseSeconds * 60
                    : (int)(GetTuning("death_ring", "close_time") ?? 0),
                MinRadius      = GetTuning("death_ring", "min_radius") ?? 0f,
                DamagePerSecond = mode.RingDamagePerSecond > 0 ? mode.RingDamagePerSecond
                    : GetTuning("death_ring", "damage_per_second") ?? 0f,
                DamageEveryTicks = (int)(GetTuning("death_ring", "damage_every") ?? 30),
            };
        }

        // -- Loading --------------------------------------------------------------------

        JObject ReadJson(string path)
        {
            // Any failure to read or parse is reported against the path, and the method returns
            // null. Every caller skips the file on null.
            try { return JObject.Parse(Source.ReadText(path)); }
            catch (Exception e)
            {
                Report.Error(path, "Bad JSON " + path + ": " + e.Message);
                return null;
            }
        }

        void LoadSystem()
        {
            // The file is optional; without it LuaApi and BaseVersion keep their defaults.
            if (Source.Exists("system/content.json"))
            {
                var content = ReadJson("system/content.json");
                LuaApi = content?.Value<int?>("luaApi") ?? LuaApi;
                BaseVersion = content?.Value<int?>("baseVersion") ?? BaseVersion;
            }

            // Parse errors are reported one by one, and whatever Parse returns is kept as the
            // limits.
            if (Source.Exists("system/tuning.limits.json"))
            {
                var errs = new List<string>();
                TuningLimits = TuningLimits.Parse(Source.ReadText("system/tuning.limits.json"), errs);
                foreach (var err in errs) Report.Error("system/tuning.limits.json", err);
            }

            // A missing tuning file is an error but not fatal. Tuning stays empty and every
            // definition falls back to its built-in constants.
            if (Source.Exists("system/tuning.json"))
            {
                var baseTuning = ReadJson("system/tuning.json");
                if (baseTuning != null)
                {
                    BaseTuning = baseTuning;
                    // The patch is applied before the Lua global is created and before any loader
                    // runs, so everything sees the patched numbers.
                    Tuning = ApplyTuningPatch(baseTuning);
                    if (RunsLua) Lua.SetGlobal("tuning", Lua.ToLua(Tuning));
                    // GetTuning walks the dotted key, so this reads the entity section, then its
                    // basic object, then size_multiplier.
                    BaseSizeMultiplier = (float?)GetTuning("entity", "basic.size_multiplier") ?? BaseSizeMultiplier;
                }
            }
            else
            {
                Report.Error("system/tuning.json", "Missing system/tuning.json");
            }

            if (Source.Exists("system/fighter_base.json"))
            {
                // The null-conditional chain leaves the field null for a bad file or a missing
                // "collision" property.
                fighterBaseCollision = ReadJson("system/fighter_base.json")?["collision"]?.ToObject<CollisionJson>();
            }
        }

        JObject ApplyTuningPatch(JObject baseTuning)
        {
            // Without a patch file the unpatched tuning is returned as it is.
            if (!Source.Exists("system/tuning.patch.json")) return baseTuning;
            JObject patch;
            try { patch = GameTypeManifest.ParseObject(Source.ReadText("system/tuning.patch.json"), 32); }
            catch (Exception e)
            {
                // A patch that cannot be parsed is reported and ignored entirely, and the base
                // tuning is used.
                Report.Error("system/tuning.patch.json", "Bad JSON system/tuning.patch.json: " + e.Message);
                return baseTuning;
            }
            var errors = new List<string>();
            var warnings = new List<string>();
            var patched = TuningPatch.Apply(baseTuning, patch, TuningLimits, errors, warnings);
            foreach (var warn in warnings) Report.Warning("system/tuning.patch.json", warn);
            foreach (var err in errors) Report.Error("system/tuning.patch.json", err);
            // One error rejects the whole patch, while warnings alone still let the patched tuning
            // through.
            return errors.Count > 0 ? baseTuning : patched;
        }

        void LoadEffects()
        {
            // Reads every .json the source lists under effects. Each file is a JSON object mapping
            // effect names to definitions.
            foreach (var rel in Source.List("effects", ".json", true))
            {
                var token = ReadJson(rel);
                if (token == null) continue;
                try
                {
                    foreach (JProperty entry in token.Properties())
                    {
                        // Non-object entries are skipped without a report.
                        if (entry.Value.Type != JTokenType.Object) continue;
                        if (Effects.ContainsKey(entry.Name)) Report.Warning(rel, "Effect '" + entry.Name + "' redefined in " + rel);
                        Effects[entry.Name] = entry.Value.ToObject<EffectJson>();
                    }
                }
                catch (Exception e) { Report.Error(rel, "Bad effects file " + rel + ": " + e.Message); }
            }
        }

        void LoadHuds()
        {
            foreach (var rel in Source.List("huds", ".json"))
            {
                try
                {
                    // A parse failure, including a null result that makes the next line throw, is
                    // caught below and reported, and the file is skipped.
                    var hud = JsonConvert.DeserializeObject<ClassHudJson>(Source.ReadText(rel));
                    // The HUD's id always comes from the file name, whatever the file itself
                    // contains; two files with the same name replace each other without a warning.
                    hud.id = Path.GetFileNameWithoutExtension(rel);
                    hud.path = rel;
                    ResolveTooltips(hud, rel);
                    Huds[hud.id] = hud;
                }
                catch (Exception e) { Report.Error(rel, "Bad HUD file " + rel + ": " + e.Message); }
            }
        }

        // Resolves each tooltip's placeholders against the tuning; a placeholder that names
        // no tuning number is reported once per file.
        internal void ResolveTooltips(ClassHudJson hud, string path)
        {
            // Called for each HUD file and for each mode's own HUD. A HUD without tooltips needs
            // no resolving.
            if (hud.tooltips == null) return;
            var unknown = new List<string>();
            foreach (var tip in hud.tooltips.Values)
                if (tip != null) TooltipText.ResolveInPlace(tip, this, unknown);
            // Distinct keeps a placeholder used in several tooltips to one warning per file.
            foreach (var token in unknown.Distinct())
                Report.Warning(path, $"{path}: tooltip placeholder {token} names no tuning number");
        }

        void LoadSounds()
        {
            foreach (var rel in Source.List("sounds", ".json"))
            {
                var token = ReadJson(rel);
                if (token == null) continue;
                try
                {
                    // These volumes can come from any sounds file, and later files override
                    // earlier ones.
                    SoundBaseVolumeMin = token.Value<float?>("baseVolumeMin") ?? SoundBaseVolumeMin;
                    SoundBaseVolumeMax = token.Value<float?>("baseVolumeMax") ?? SoundBaseVolumeMax;
                    // A file without a "sounds" object may still set the volumes above.
                    if (!(token["sounds"] is JObject sounds)) continue;
                    foreach (JProperty prop in sounds.Properties())
                    {
                        // A later definition of the same sound name replaces the earlier one, with
                        // a warning.
                        if (Sounds.ContainsKey(prop.Name)) Report.Warning(rel, "Sound '" + prop.Name + "' redefined in " + rel);
                        Sounds[prop.Name] = prop.Value.ToObject<SoundJson>();
                    }
                }
                catch (Exception e) { Report.Error(rel, "Bad sounds file " + rel + ": " + e.Message); }
            }
        }

        // Dotted-path tuning lookup: the section lower-cased, then one key at a time while each
        // step is an object; null when a step is missing or the value is not a number.
        public float? GetTuning(string section, string dottedKey)
        {
            // Only the section is lower-cased; each key step is matched as written. For example,
            // GetTuning("Mount", "a.b") reads Tuning["mount"]["a"]["b"]. A null or empty section,
            // as actors without a tuning section pass, gives null.
            if (string.IsNullOrEmpty(section)) return null;
            JToken node = Tuning[section.ToLowerInvariant()];
            foreach (string key in dottedKey.Split('.'))
            {
                if (node == null || node.Type != JTokenType.Object) return null;
                node = node[key];
            }
            if (node == null) return null;
            // Non-numeric leaves such as strings, booleans or objects give null, so the caller's
            // fallback applies.
            return (node.Type == JTokenType.Float || node.Type == JTokenType.Integer) ? node.Value<float>() : (float?)null;
        }

        public FighterDef GetFighter(string id) => Fighters.Get(id);

        public ModeDef GetMode(string id) => Modes.Get(id);

        // The rules with a custom match's mode definition attached; null when this content
        // defines no such mode.
        public MatchRules WithMode(MatchRules rules, string customMode)
        {
            // Rules that are null or not Custom are returned unchanged.
            if (rules == null || rules.Type != MatchType.Custom) return rules;
            // Mutates the caller's rules object and returns the same instance.
            rules.Custom = GetMode(customMode);
            // Null tells the caller that this content has no mode by that name.
            return rules.Custom != null ? rules : null;
        }

        public ActorDef GetActor(string id) => Actors.Get(id);

        public StatusDef GetStatus(string id) => Statuses.Get(id);
        public ClassJson GetClassJson(string id) => Fighters.GetJson(id);
        /// <summary>
        /// The id of the first playable non-combatant class, in the dictionary's enumeration order.
        /// Without one the name "spectator" is returned, which CreateSimulation still checks for
        /// NonCombatant.
        /// </summary>
        public string SpectatorClassId => Fighters.AllJson.FirstOrDefault(c => c.playable && c.nonCombatant)?.id ?? "spectator";

        /// <summary>
        /// Fills the fields fighters and actors share. Precedence for the size multiplier is the
        /// authored value, then the tuned value, then 1.
        /// </summary>
        internal static void FillEntityDef(EntityDef def, EntityJson json, float? tunedSize)
        {
            def.Id = json.id;
            def.DisplayName = json.displayName ?? json.id;
            // A size array with fewer than two entries leaves BaseSize at its default, which
            // FighterLoader treats as unset.
            if (json.size is { Length: >= 2 }) def.BaseSize = new Vector2(json.size[0], json.size[1]);
            // Anything but "circle", a missing shape included, becomes a box. FighterLoader then
            // changes a missing shape to a circle.
            def.Shape = string.Equals(json.shape, "circle", StringComparison.OrdinalIgnoreCase) ? ShapeKind.Circle : ShapeKind.Box;
            def.SizeMultiplier = json.sizeMultiplier ?? tunedSize ?? 1f;
            def.Sprite = BuildSprite(json.sprite);
            def.Shadow = json.shadow;
            // The view hints go into a new dictionary, so later changes to the JSON's dictionary
            // do not reach the definition.
            if (json.view != null) def.ViewHints = new Dictionary<string, object>(json.view);
        }

        /// <summary>
        /// No texture means no sprite sheet. Columns and rows are raised to at least 1, and an
        /// origin needs two entries.
        /// </summary>
        internal static SpriteSheetDef BuildSprite(SpriteJson s)
        {
            if (s == null || string.IsNullOrEmpty(s.texture)) return null;
            return new SpriteSheetDef
            {
                Texture = s.texture,
                FrameWidth = s.frameWidth, FrameHeight = s.frameHeight,
                Columns = Math.Max(1, s.columns), Rows = Math.Max(1, s.rows),
                Origin = s.origin is { Length: >= 2 } ? new Vector2(s.origin[0], s.origin[1]) : null,
                Layer = s.layer,
            };
        }

        /// <summary>
        /// Each list is the entity's own entries followed by the inherited ones, without removing
        /// duplicates. Implicit tags are appended to the tags only.
        /// </summary>
        internal static CollisionProfile BuildCollision(CollisionJson own, CollisionJson inherited, IEnumerable<string> implicitTags)
        {
            IEnumerable<string> Merge(string[] a, string[] b) => (a ?? Array.Empty<string>()).Concat(b ?? Array.Empty<string>());
            return new CollisionProfile(
                Merge(own?.tags, inherited?.tags).Concat(implicitTags),
                Merge(own?.neutral, inherited?.neutral),
                Merge(own?.foe, inherited?.foe),
                Merge(own?.friend, inherited?.friend));
        }

        /// <summary>
        /// Builds classes from the classes folder and keeps each authored ClassJson by id for
        /// GetClassJson, SpectatorClassId and HUD lookups.
        /// </summary>
        public sealed class FighterLoader : LuaAssetLoader<ClassJson, FighterDef>
        {
            readonly Dictionary<string, ClassJson> jsonById = new Dictionary<string, ClassJson>(StringComparer.OrdinalIgnoreCase);

            internal FighterLoader(ContentDatabase db) : base(db) { }
            protected override string Folder => "classes";
            protected override bool RequireLua => true;

            // The authored class definitions, by id.
            public ClassJson GetJson(string id) => id != null && jsonById.TryGetValue(id, out var json) ? json : null;
            public IEnumerable<ClassJson> AllJson => jsonById.Values;

            /// <summary>
            /// Each number is taken from the class JSON first, then from the class's tuning section
            /// under basic.*, then from a constant. For example, with no runSpeed and tuning
            /// holding basic.run_speed 6, RunSpeed is 6; with neither it is 5. MaxEnergy has no
            /// tuning lookup.
            /// </summary>
            protected override FighterDef Build(ClassJson json, Table module)
            {
                var db = Db;
                // The tuning section defaults to the class id.
                string tunePrefix = json.tuning ?? json.id;
                var def = new FighterDef
                {
                    RunSpeed = json.runSpeed ?? db.GetTuning(tunePrefix, "basic.run_speed") ?? 5f,
                    MaxHealth = json.maxHealth ?? db.GetTuning(tunePrefix, "basic.max_health") ?? 350f,
                    MaxEnergy = json.maxEnergy ?? 60f,
                    MaxCharge = json.chargeTime ?? db.GetTuning(tunePrefix, "basic.charge_time") ?? 60f,
                    DamageMultiplier = json.damageMultiplier ?? db.GetTuning(tunePrefix, "basic.damage_multiplier") ?? 1f,
                    StunRow = json.stunRow,
                    NonCombatant = json.nonCombatant,
                    BothButtons = json.bothButtons,
                    DeathEffect = json.deathEffect ?? "bloodsplat",
                    Hud = json.id,
                };
                FillEntityDef(def, json, db.GetTuning(tunePrefix, "basic.size_multiplier"));
                // A class without a usable size gets 27 by 27.
                if (def.BaseSize == Vector2.zero) def.BaseSize = new Vector2(27, 27);
                if (json.shape == null) def.Shape = ShapeKind.Circle;
                // Non-combatants get no base collision and no implicit tags; every other class is
                // tagged "fighter" and with its own id.
                def.Collision = BuildCollision(json.collision,
                    json.inheritBaseCollision && !json.nonCombatant ? db.fighterBaseCollision : null,
                    json.nonCombatant ? Array.Empty<string>() : new[] { "fighter", json.id });
                def.Behaviour = db.RunsLua ? new LuaFighterBehaviour(json.id, module, db.Lua) : null;
                // Recorded only after the build has got this far, so a class whose build threw has
                // no authored JSON here.
                jsonById[json.id] = json;
                return def;
            }
        }

        public sealed class ActorLoader : LuaAssetLoader<ActorJson, ActorDef>
        {
            internal ActorLoader(ContentDatabase db) : base(db) { }
            protected override string Folder => "actors";

            /// <summary>
            /// Numeric fields follow the same order: authored value, then the actor's tuning
            /// section, then 0. An actor without a tuning section always falls back to 0, because
            /// GetTuning returns null for a null section.
            /// </summary>
            protected override ActorDef Build(ActorJson json, Table module)
            {
                var db = Db;
                string tuneSection = json.tuning;
                // Only "projectile", in any case, gives projectile movement; every other value
                // means the actor stays locked to its owner.
                bool projectile = string.Equals(json.movement, "projectile", StringComparison.OrdinalIgnoreCase);
                var def = new ActorDef
                {
                    TuningSection = tuneSection,
                    Damage = json.damage ?? db.GetTuning(tuneSection, "damage") ?? 0,
                    Energy = json.energy ?? db.GetTuning(tuneSection, "energy") ?? 0,
                    Force = json.force ?? db.GetTuning(tuneSection, "force") ?? 0,
                    ForceDecay = json.forceDecay ?? db.GetTuning(tuneSection, "force_decay") ?? 0,
                    Time = json.time ?? db.GetTuning(tuneSection, "time") ?? 0,
                    Speed = json.speed ?? db.GetTuning(tuneSection, "speed") ?? 0,
                    ImmunityTime = json.immunityTime ?? (int)(db.GetTuning(tuneSection, "immunity_time") ?? 0),
                    Guardable = json.guardable,
                    Reflectable = json.reflectable,
                    Movement = projectile ? MovementMode.Projectile : MovementMode.OwnerLocked,
                    OwnerSize = ParseOwnerSize(json.ownerSize, projectile),
                    BoundsCheck = json.boundsCheck,
                    PersistentImmunity = json.persistentImmunity,
                    SingleSidedSelfHit = json.singleSidedSelfHit,
                    AbsoluteSize = json.absoluteSize,
                    Solid = json.solid,
                    GhostVisible = json.ghostVisible,
                    Static = json.@static,
                    PredictContact = json.predictContact,
                };
                FillEntityDef(def, json, db.GetTuning(tuneSection, "size_multiplier"));
                var implicitTags = new List<string> { json.id };
                if (projectile) implicitTags.Add("projectile");
                // Actors inherit no collision. Their tags are their own plus their id, and
                // "projectile" for projectiles.
                def.Collision = BuildCollision(json.collision, null, implicitTags);
                def.Behaviour = db.RunsLua ? new LuaActorBehaviour(json.id, module, db.Lua) : null;
                return def;
            }

            static OwnerSizeMode ParseOwnerSize(string s, bool projectile)
            {
                // When unset, projectiles default to Spawn and owner-locked actors to Live.
                if (string.IsNullOrEmpty(s)) return projectile ? OwnerSizeMode.Spawn : OwnerSizeMode.Live;
                if (Enum.TryParse(s, ignoreCase: true, out OwnerSizeMode mode)) return mode;
                // An unrecognised value throws, so the actor fails to load instead of getting a
                // guessed mode.
                throw new InvalidDataException($"ownerSize '{s}' must be live, spawn or none");
            }
        }

        public sealed class StatusLoader : LuaAssetLoader<StatusJson, StatusDef>
        {
            internal StatusLoader(ContentDatabase db) : base(db) { }

            // castBar.ticks is a number of ticks or a dotted tuning path whose number is those
            // ticks. The path is kept as a name, so a change to the live tuning reaches it; it
            // fails at load when it names no tuning number rather than leave a bar that never fills.
            string CastPath(string path)
            {
                // The path needs exactly one dot and a numeric value in Tuning at load time.
                if (!SplitPath(path, out string section, out string key) || Db.TuningNumber(section, key) == null)
                    throw new InvalidDataException($"castBar.ticks '{path}' is neither a number of ticks nor a tuning number (\"section.key\")");
                return path;
            }
            protected override string Folder => "statuses";
            protected override bool RequireLua => true;

            /// <summary>
            /// Each optional text field has a default and a closed set of allowed values; any other
            /// value throws InvalidDataException.
            /// </summary>
            protected override StatusDef Build(StatusJson json, Table module)
            {
                // Stack is the default when stacking is not given.
                StatusStacking stacking = StatusStacking.Stack;
                if (!string.IsNullOrEmpty(json.stacking) && !Enum.TryParse(json.stacking, ignoreCase: true, out stacking))
                    throw new InvalidDataException($"stacking '{json.stacking}' must be stack, longest or replace");
                // The overlay defaults to the head and turns with facing unless the JSON says
                // otherwise.
                bool overlayOnBody = false;
                if (!string.IsNullOrEmpty(json.overlayAt))
                    overlayOnBody = string.Equals(json.overlayAt, "body", StringComparison.OrdinalIgnoreCase) ? true
                        : string.Equals(json.overlayAt, "head", StringComparison.OrdinalIgnoreCase) ? false
                        : throw new InvalidDataException($"overlayAt '{json.overlayAt}' must be head or body");
                bool overlayFollowsMovement = false;
                if (!string.IsNullOrEmpty(json.overlayTurn))
                    overlayFollowsMovement = string.Equals(json.overlayTurn, "movement", StringComparison.OrdinalIgnoreCase) ? true
                        : string.Equals(json.overlayTurn, "facing", StringComparison.OrdinalIgnoreCase) ? false
                        : throw new InvalidDataException($"overlayTurn '{json.overlayTurn}' must be facing or movement");
                // A body overlay defaults to full scale and opacity, a head overlay to half of
                // each; the opacity is clamped to 0..1. A numeric castBar.ticks is raised to at
                // least 1 and leaves CastBarTuning null, a string becomes the tuning path with 0
                // ticks, and no castBar gives 0 and null. A colour needs at least three entries.
                return new StatusDef
                {
                    Id = json.id,
                    Stacking = stacking,
                    IsBuff = json.buff,
                    Overlay = BuildSprite(json.overlay),
                    OverlayOnBody = overlayOnBody,
                    OverlayScale = json.overlayScale ?? (overlayOnBody ? 1f : 0.5f),
                    OverlayAlpha = Mathf.Clamp01(json.overlayAlpha ?? (overlayOnBody ? 1f : 0.5f)),
                    OverlayFollowsMovement = overlayFollowsMovement,
                    TakesMountKey = json.mountKey,
                    CastBarTicks = json.castBar?.ticks?.Type == JTokenType.Integer ? Math.Max(1, json.castBar.ticks.Value<float>())
                        : json.castBar?.ticks?.Type == JTokenType.Float ? Math.Max(1, json.castBar.ticks.Value<float>()) : 0f,
                    CastBarTuning = json.castBar?.ticks?.Type == JTokenType.String ? CastPath(json.castBar.ticks.Value<string>()) : null,
                    CastBarColor = json.castBar?.color != null && json.castBar.color.Length >= 3 ? json.castBar.color : null,
                    Replicated = json.replicate,
                    Behaviour = Db.RunsLua ? new LuaStatusBehaviour(json.id, module, Db.Lua) : null,
                };
            }
        }

        public sealed class ArenaLoader : LuaAssetLoader<ArenaJson, ArenaJson>
        {
            internal ArenaLoader(ContentDatabase db) : base(db) { }
            protected override string Folder => "arenas";

            /// <summary>
            /// Each listed mode key must name a built-in mode or a mode already loaded from this
            /// content. Arenas keep their JSON as the definition itself.
            /// </summary>
            protected override ArenaJson Build(ArenaJson json, Table module)
            {
                if (json.modes != null)
                    foreach (var key in json.modes)
                        if (MatchModes.FromKey(key) == null && Db.Modes.Get(key) == null)
                            throw new InvalidDataException($"modes: '{key}' is not a mode (rounds, stock, deathmatch, ctf, koth, domination, payload, bomb, or a modes/<id>.json of this content)");
                return json;
            }
        }

        // A mode's identity (modes/<id>.json): the match's name and life rules, its team
        // split, respawn and ending rules, its usual score and the tunable settings it offers.
        public sealed class ModeLoader : LuaAssetLoader<ModeJson, ModeDef>
        {
            /// <summary>
            /// Ids longer than this are rejected in DefOf.
            /// </summary>
            public const int MaxIdChars = 24;     // rooms carry it
            public const int MaxNameChars = 24;
            const int MaxScore = 3000;
            public const int MaxSettingValue = 100000;
            /// <summary>
            /// Only modes that passed DefOf are stored. ApplyModeTuning walks all of them to reset
            /// every tuned number, and EffectiveTuning looks settings up here.
            /// </summary>
            readonly Dictionary<string, ModeJson> jsonById = new Dictionary<string, ModeJson>(StringComparer.OrdinalIgnoreCase);

            internal ModeLoader(ContentDatabase db) : base(db) { }
            protected override string Folder => "modes";
            protected override bool WarnWhenEmpty => false;   // the built-ins exist without a single file

            // The authored definitions, by id.
            public IEnumerable<ModeJson> AllJson => jsonById.Values;
            public ModeJson GetJson(string id) => id != null && jsonById.TryGetValue(id, out var json) ? json : null;

            /// <summary>
            /// Validates against this database's tuning before recording the mode's HUD, screens
            /// and JSON. A mode that fails validation leaves none of them behind.
            /// </summary>
            protected override ModeDef Build(ModeJson json, Table module)
            {
                var def = DefOf(json, Db);
                def.Behaviour = Db.RunsLua ? new LuaModeBehaviour(json.id, module, Db.Lua) : null;
                if (json.hud != null)     // the mode's own HUD
                {
                    // The mode's HUD takes the mode's id and file path, and its anchor defaults to
                    // "top" when none is given.
                    json.hud.id = json.id;
                    json.hud.path = json.path;
                    if (string.IsNullOrEmpty(json.hud.anchor)) json.hud.anchor = "top";
                    Db.ResolveTooltips(json.hud, json.path);
                    Db.ModeHuds[json.id] = json.hud;
                }
                if (json.screens != null && json.screens.Length > 0) Db.ModeScreens[json.id] = json.screens;
                jsonById[json.id] = json;
                return def;
            }

            // The authored definition as a ModeDef, with no content to check its tuning paths
            // against: null for an invalid one.
            public static ModeDef Describe(ModeJson json)
            {
                // With no database the settings' paths are only checked for "section.key" form.
                // Any validation failure gives null rather than an exception.
                try { return json != null && !string.IsNullOrEmpty(json.id) ? DefOf(json, null) : null; }
                catch (Exception) { return null; }
            }

            /// <summary>
            /// Checks every field in turn and throws at the first invalid one; only then builds the
            /// ModeDef.
            /// </summary>
            static ModeDef DefOf(ModeJson json, ContentDatabase db)
            {
                // A built-in mode's key cannot be reused.
                if (MatchModes.IsReservedKey(json.id))
                    throw new InvalidDataException($"'{json.id}' is a built-in mode's key: name the mode something else");
                if (json.id.Length > MaxIdChars)
                    throw new InvalidDataException($"the mode's id '{json.id}' is longer than {MaxIdChars} characters (rooms carry it)");
                // The name is measured after trimming, the same way DisplayName is stored below.
                if (json.displayName != null && json.displayName.Trim().Length > MaxNameChars)
                    throw new InvalidDataException($"displayName is {json.displayName.Trim().Length} characters; at most {MaxNameChars} (the room list shows it)");
                if (json.teams < 0 || json.teams > 2)
                    throw new InvalidDataException($"teams {json.teams} must be 0 (any number), 1 (co-op) or 2 (Red against Blue)");
                ModeRespawn respawn;
                // A missing respawn means timer; only timer and waves are accepted, in any case.
                if (string.IsNullOrEmpty(json.respawn) || string.Equals(json.respawn, "timer", StringComparison.OrdinalIgnoreCase)) respawn = ModeRespawn.Timer;
                else if (string.Equals(json.respawn, "waves", StringComparison.OrdinalIgnoreCase)) respawn = ModeRespawn.Waves;
                else throw new InvalidDataException($"respawn '{json.respawn}' must be timer or waves");
                // The usual score must lie in 1..3000, and roundLives in 0..10.
                if (json.score < 1 || json.score > MaxScore)
                    throw new InvalidDataException($"score {json.score} must be 1..{MaxScore}");
                ModeEnding lastStanding;
                // A missing lastStanding means none; round and match are the only other values.
                if (string.IsNullOrEmpty(json.lastStanding) || string.Equals(json.lastStanding, "none", StringComparison.OrdinalIgnoreCase)) lastStanding = ModeEnding.None;
                else if (string.Equals(json.lastStanding, "round", StringComparison.OrdinalIgnoreCase)) lastStanding = ModeEnding.Round;
                else if (string.Equals(json.lastStanding, "match", StringComparison.OrdinalIgnoreCase)) lastStanding = ModeEnding.Match;
                else throw new InvalidDataException($"lastStanding '{json.lastStanding}' must be none, round or match");
                if (json.roundLives < 0 || json.roundLives > 10)
                    throw new InvalidDataException($"roundLives {json.roundLives} must be 0..10");
                // Sides is only valid in a two-team mode.
                if (json.sides && json.teams != 2)
                    throw new InvalidDataException("sides needs teams 2 (Red against Blue)");
                CheckSettings(json, db);
                // A blank display name falls back to the id.
                return new ModeDef
                {
                    Id = json.id,
                    DisplayName = string.IsNullOrWhiteSpace(json.displayName) ? json.id : json.displayName.Trim(),
                    Description = json.description ?? "",
                    MenuOrder = json.menuOrder,
                    Teams = json.teams,
                    KillsScore = json.killsScore,
                    UsesLives = json.lives,
                    RoundLives = json.roundLives,
                    LastStanding = lastStanding,
                    ScoreEndsRound = json.scoreEndsRound,
                    Sides = json.sides,
                    ShuffleSpawns = json.shuffleSpawns,
                    Respawn = respawn,
                    WaitAtBase = json.waitAtBase,
                    DeathRing = json.deathRing,
                    MountsByDefault = json.mounts,
                    AllowsBots = json.bots,
                    UsualScore = json.score,
                };
            }

            // A custom mode's tunable numbers (modes/<id>.json settings[]): at most 8, each with
            // its own id and label, a valid range and the tuning numbers it sets or scales.
            static void CheckSettings(ModeJson json, ContentDatabase db)
            {
                // A mode without settings is valid.
                if (json.settings == null) return;
                // The cap of 8 matches the loops in ApplyModeTuning and EffectiveTuning, which
                // read at most 8 stored values.
                if (json.settings.Length > 8)
                    throw new InvalidDataException($"at most {8} settings");
                var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var setting in json.settings)
                {
                    // Ids must be non-blank and unique regardless of case.
                    if (setting == null || string.IsNullOrWhiteSpace(setting.id) || !ids.Add(setting.id))
                        throw new InvalidDataException("every setting needs its own id");
                    string here = $"setting '{setting.id}'";
                    if (string.IsNullOrWhiteSpace(setting.label) || setting.label.Length > MaxNameChars)
                        throw new InvalidDataException($"{here}: a label of 1-{MaxNameChars} characters");
                    // For example, min 1, max 500 passes; min 0, max 100001 or min above max each
                    // fail.
                    if (setting.min < 1 || setting.max > MaxSettingValue || setting.min > setting.max)
                        throw new InvalidDataException($"{here}: min and max must be within 1..{MaxSettingValue}, min no more than max (0 means unset)");
                    if (setting.step < 1) throw new InvalidDataException($"{here}: step must be 1 or more");
                    // The negated comparison also rejects NaN, since NaN > 0 is false.
                    if (!(setting.factor > 0) || double.IsInfinity(setting.factor))
                        throw new InvalidDataException($"{here}: factor must be above 0");
                    int targets = 0;
                    foreach (var path in Targets(setting))
                    {
                        targets++;
                        // With a database the path must also name a number in its Tuning; without
                        // one, as in Describe, only its form is checked.
                        if (SplitPath(path, out string section, out string key)
                            && (db == null || db.TuningNumber(section, key) != null))
                            continue;
                        throw new InvalidDataException($"{here}: '{path}' is not a tuning number (\"section.key\")");
                    }
                    // A setting must set or scale at least one tuning number.
                    if (targets == 0) throw new InvalidDataException($"{here}: name the tuning numbers it sets or scales");
                    // The format may be absent or one of number, tenths and clock, matched
                    // exactly.
                    if (setting.format != null && setting.format != "number" && setting.format != "tenths" && setting.format != "clock")
                        throw new InvalidDataException($"{here}: format must be number, tenths or clock");
                }
            }
        }

        public sealed class MenuLoader : LuaAssetLoader<MenuJson, MenuDef>
        {
            internal MenuLoader(ContentDatabase db) : base(db) { }
            protected override string Folder => "menus";
            protected override bool RequireLua => true;

            /// <summary>
            /// Menus always need the Lua host. CheckOptions lets only a Full database load them, so
            /// Db.Lua is never null here.
            /// </summary>
            protected override MenuDef Build(MenuJson json, Table module)
            {
                return new MenuDef(json, module, Db.Lua);
            }
        }
    }
}
