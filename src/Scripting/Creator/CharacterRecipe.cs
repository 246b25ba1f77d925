using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace NoQuarter.Scripting.Creator
{
    /// <summary>
    /// The editable half of a character: everything the creator's dials and pickers describe, with an
    /// invariant that holds after every <see cref="Normalize"/> — every value is inside its knob/moveset
    /// range and every choice names a real catalog entry.
    /// </summary>
    public sealed class CharacterRecipe
    {
        public const int Version = 2;
        public const int MaxNameChars = 24;
        public const int MaxTaglineChars = 60;
        public const int MaxDescriptionChars = 400;

        public string Id = "";
        public string Name = "";
        public string Tagline = "";
        public string Description = "";

        /// <summary>
        /// Which shipped class this one derives from. Empty for a complete character.
        /// </summary>
        public string BaseClass = "";

        /// <summary>
        /// Only for a derived recipe: whether it takes over the base's id instead of standing beside it.
        /// Cleared by <see cref="Normalize"/> when there is no base.
        /// </summary>
        public bool ReplacesBase;

        /// <summary>
        /// A script of the character's own, capped at <see cref="MaxScriptChars"/>.
        /// </summary>
        public string CustomScript;

        /// <summary>
        /// The base's script, kept only while there is a base.
        /// </summary>
        public string BaseScript;

        /// <summary>
        /// The id of the base's script, cleared together with <see cref="BaseScript"/>.
        /// </summary>
        public string BaseScriptId;

        public const int MaxScriptChars = 120000;

        /// <summary>
        /// Whether the player picked the weapon look; while it is false, the preset on the primary button
        /// picks it.
        /// </summary>
        public bool WeaponChosen;

        public bool ArtKeepBackground;

        public readonly List<string> RemovedButtons = new List<string>();
        public readonly Dictionary<string, double> Numbers = new Dictionary<string, double>(StringComparer.Ordinal);
        public readonly Dictionary<string, string> Look = new Dictionary<string, string>();
        public string Art = "builtin";
        public string ArtFacing = "down";
        public double ArtSize = 100;
        public string ArtFile = "";
        public PngDecoder.Image ArtImage;

        public bool HasBase
        {
            get { return !string.IsNullOrEmpty(BaseClass); }
        }

        public bool UsesOwnArt
        {
            get { return Art != "builtin" && ArtImage != null; }
        }

        public BarRecipe Bar(string id)
        {
            // A null or empty id finds no bar.
            return string.IsNullOrEmpty(id) ? null : Bars.FirstOrDefault(b => b.Id == id);
        }

        public readonly Dictionary<string, double> Stats = new Dictionary<string, double>();
        public readonly List<BarRecipe> Bars = new List<BarRecipe>();
        public readonly Dictionary<string, (int Row, int Frames)> Poses = new Dictionary<string, (int Row, int Frames)>();

        /// <summary>The sheet's own cell size. <see cref="Normalize"/> clamps it and
        /// <see cref="FromClassJson"/> reads it back.</summary>
        public int SheetFrameWidth = 64;
        public int SheetFrameHeight = 64;
        public int SheetStunRow = 4;

        /// <summary>The sheet's cell (columns × rows) as the fighter will split it — 0 for any art
        /// mode that is not a sheet, which is this property's caller-facing way of saying so.</summary>
        public int SheetColumns
        {
            // Columns are the image width divided by the frame width, at least 1. For example, 256
            // / 64 = 4, and an image narrower than one frame still gives 1. The inner Max guards
            // against division by zero before Normalize has clamped the width.
            get { return Art != "sheet" || ArtImage == null ? 0 : Math.Max(1, ArtImage.Width / Math.Max(1, SheetFrameWidth)); }
        }

        public int SheetRows
        {
            get { return Art != "sheet" || ArtImage == null ? 0 : Math.Max(1, ArtImage.Height / Math.Max(1, SheetFrameHeight)); }
        }

        /// <summary>
        /// Whether a sheet's rows are what play — true for an own sheet, and for any derived character.
        /// </summary>
        public bool PlaysSheetRows
        {
            get { return (Art == "sheet" && ArtImage != null) || HasBase; }
        }

        /// <summary>
        /// The model skin the recipe asked for: <see cref="ModelAuto"/> or <see cref="ModelFile"/>.
        /// </summary>
        public const string ModelAuto = "auto";
        public const string ModelFile = "file";

        public string Model3D = ModelAuto;
        public string ModelFileName = "";

        /// <summary>
        /// The parsed skin, used only when <see cref="Model3D"/> is <c>"file"</c>.
        /// </summary>
        public string ModelJson;

        public string PosesJson;

        public bool UsesOwnModel
        {
            get { return Model3D == ModelFile && !string.IsNullOrEmpty(ModelJson); }
        }

        /// <summary>The preset a new recipe starts with on the primary button.</summary>
        public const string ScratchPreset = "sword_slash";

        public readonly List<MoveRecipe> Moves = new List<MoveRecipe>();

        /// <summary>The flags a move is offered under: "sheet" when sheet rows play, "combo" when the
        /// move has a combo.</summary>
        public HashSet<string> FlagsFor(MoveRecipe m)
        {
            var flags = new HashSet<string>();
            if (PlaysSheetRows) flags.Add("sheet");
            if (m != null && m.Combo.Count > 0) flags.Add("combo");
            return flags;
        }

        /// <summary>
        /// A new recipe at the scratch state, already passing <see cref="Normalize"/>. The one,
        /// <c>"primary"</c>-bound attack is <see cref="ScratchPreset"/>.
        /// </summary>
        public static CharacterRecipe New(CreatorCatalog c)
        {
            var recipe = new CharacterRecipe();
            recipe.Normalize(c);            // defaults, so the preset below lands in a valid recipe
            recipe.AddPreset(c, ScratchPreset, "primary");
            recipe.Normalize(c);            // weapon default now follows the preset
            return recipe;
        }

        /// <summary>
        /// A recipe that derives <paramref name="b"/>, starting from the base's stats.
        /// <paramref name="replace"/> names the recipe after the base and keeps its id.
        /// </summary>
        public static CharacterRecipe FromBase(CreatorCatalog c, GameFighter b, bool replace)
        {
            var r = new CharacterRecipe
            {
                BaseClass = b.Id, ReplacesBase = replace, Name = replace ? b.Name : "My " + b.Name,
                Tagline = b.Tagline,
                Description = b.Description,
            };
            // Only a replacing recipe keeps the base's id; otherwise Id stays empty.
            if (replace) r.Id = b.Id;
            foreach (var k in c.Stats)
            {
                var raw = b.Basic(k.Key);
                // A stat the base does not set takes the catalog default; one it does set is
                // converted with FromTuning.
                r.Stats[k.Key] = raw.HasValue ? k.FromTuning(raw.Value) : k.Default;
            }
            r.Normalize(c);
            return r;
        }

        public MoveRecipe MoveOn(string button)
        {
            return Moves.FirstOrDefault(m => m.Button == button);
        }

        public CharacterRecipe Clone()
        {
            var copy = new CharacterRecipe
            {
                Id = Id, Name = Name, Tagline = Tagline, Description = Description, WeaponChosen = WeaponChosen,
                BaseClass = BaseClass, ReplacesBase = ReplacesBase,
                Art = Art, ArtFacing = ArtFacing, ArtSize = ArtSize, ArtKeepBackground = ArtKeepBackground,
                ArtFile = ArtFile, ArtImage = ArtImage,
                CustomScript = CustomScript, BaseScript = BaseScript, BaseScriptId = BaseScriptId,
                SheetFrameWidth = SheetFrameWidth, SheetFrameHeight = SheetFrameHeight, SheetStunRow = SheetStunRow,
                Model3D = Model3D, ModelJson = ModelJson, PosesJson = PosesJson, ModelFileName = ModelFileName,
            };
            // Bars and moves are copied through their own Clone rather than shared between the two
            // recipes.
            copy.Bars.AddRange(Bars.Select(b => b.Clone()));
            foreach (var kv in Poses) copy.Poses[kv.Key] = kv.Value;
            foreach (var kv in Look) copy.Look[kv.Key] = kv.Value;
            foreach (var kv in Stats) copy.Stats[kv.Key] = kv.Value;
            copy.Moves.AddRange(Moves.Select(m => m.Clone()));
            copy.RemovedButtons.AddRange(RemovedButtons);
            foreach (var kv in Numbers) copy.Numbers[kv.Key] = kv.Value;
            return copy;
        }

        /// <summary>Adds a catalog preset as a move — a preset on a button replaces the move it had.</summary>
        public MoveRecipe AddPreset(CreatorCatalog c, string presetId, string button = null)
        {
            var step = c.Moves.Preset(presetId);
            if (step == null) return null;
            var move = MoveRecipe.FromJson(c.Moves, step, string.IsNullOrEmpty(button) ? null : button);
            // Any move already on the preset's button is dropped first, so a button never holds
            // two moves from this call.
            Moves.RemoveAll(m => m.Button == move.Button);
            Moves.Add(move);
            // Re-adding a button the player had taken away puts the move back and the button out of the
            // removal list.
            RemovedButtons.Remove(move.Button);
            var weapon = MoveCatalog.Str(step, "weapon", "");
            // The weapon follows the primary preset only while the player has not picked one, and
            // only when the preset's weapon is a real catalog option.
            if (move.Button == "primary" && !WeaponChosen && weapon.Length > 0 && c.Look("weapon")?.Option(weapon) != null)
                Look["weapon"] = weapon;
            return move;
        }

        /// <summary>A button nobody is using and the pack has. The first pass takes only one that is
        /// empty and not removed, and only for a complete recipe; the second takes any button without
        /// a move.</summary>
        public string FreeButton(CreatorCatalog c)
        {
            // For a derived recipe this first pass never matches, so it falls to the second pass.
            // That pass may hand back a removed button. The result is null when every button has a
            // move.
            string take = c.Moves.Buttons.Select(b => b.Id).FirstOrDefault(
                b => MoveOn(b) == null && !RemovedButtons.Contains(b) && !HasBase);
            return take ?? c.Moves.Buttons.Select(b => b.Id).FirstOrDefault(b => MoveOn(b) == null);
        }

        public static string RandomName(CreatorCatalog c, Random rng)
        {
            // Without both name lists, the name is "Hero " plus a number from 10 to 99.
            return c.FirstNames.Count > 0 && c.LastNames.Count > 0
                ? c.FirstNames[rng.Next(c.FirstNames.Count)] + " " + c.LastNames[rng.Next(c.LastNames.Count)]
                : "Hero " + rng.Next(10, 100);
        }

        public void RandomizeLook(CreatorCatalog c, Random rng)
        {
            foreach (var g in c.Looks)
                if (g.Options.Count > 0) Look[g.Id] = g.Options[rng.Next(g.Options.Count)].Id;
            foreach (var slot in c.ColorSlots)
            {
                var cycle = c.SwatchesFor(slot.Channel);
                if (cycle.Count > 0) Look[slot.Channel] = cycle[rng.Next(cycle.Count)].Id;
            }
            // Marking the weapon as chosen keeps a later primary preset from replacing the random
            // weapon.
            WeaponChosen = true;
            Normalize(c);
        }

        /// <summary>Maps an older ability kind to the preset that stands in for it.</summary>
        public static string PresetOfKind(string kind)
        {
            switch (kind)
            {
                case "slash": return ScratchPreset;
                case "jab": return "spear_jab";
                case "bolt": return "magic_bolt";
                case "rapid": return "rapid_fire";
                case "fireball": return "fireball";
                case "nova": return "shockwave";
                case "shield": return "shield_block";
                case "heal": return "heal";
                case "mine": return "trap_mine";
                case "dash": return "dash";
                case "blink": return "teleport";
                case "leap": return "jump";
                case "sprint": return "sprint";
                case "meteor": return "meteor";
                case "berserk": return "berserk";
                case "healall": return "healing_circle";
                case "storm": return "bolt_storm";
                // Anything not listed passes through unchanged, so a current preset id maps to
                // itself. An unknown id makes AddPreset return null.
                default: return kind;
            }
        }

        // ---- invariant -----------------------------------------------------------------------------

        public void Normalize(CreatorCatalog c)
        {
            Name = CleanText(Name, MaxNameChars);
            Tagline = CleanText(Tagline, MaxTaglineChars);
            Description = CleanText(Description, MaxDescriptionChars);
            // BaseClass is cleaned before HasBase is read, so a base name that cleans to nothing
            // also clears ReplacesBase.
            BaseClass = CleanText(BaseClass, 40);
            if (!HasBase) ReplacesBase = false;

            if (Art != "picture" && Art != "sheet") Art = "builtin";
            SheetFrameWidth = Math.Max(16, Math.Min(512, SheetFrameWidth));
            SheetFrameHeight = Math.Max(16, Math.Min(512, SheetFrameHeight));
            // The stun row is one-based (1..32), while pose rows below may be 0..32.
            SheetStunRow = Math.Max(1, Math.Min(32, SheetStunRow));

            if (Model3D != ModelFile) Model3D = ModelAuto;
            ModelFileName = CleanText(ModelFileName, 80);

            if (!CharacterArt.Facings.Contains(ArtFacing)) ArtFacing = "down";
            // The size snaps to a multiple of 5 and is then held to 60..140. Math.Round rounds
            // halves to even: 87 → 85, 87.5 → 90, 92.5 → 90, 200 → 140. NaN or infinity resets it
            // to 100.
            ArtSize = double.IsNaN(ArtSize) || double.IsInfinity(ArtSize) ? 100 : Math.Max(60, Math.Min(140, Math.Round(ArtSize / 5) * 5));

            ArtFile = CleanText(ArtFile, 80);

            foreach (var g in c.Looks)
            {
                if (g.Options.Count == 0) continue;
                string current;
                // A missing or unknown choice falls back to the group's first option. A group with
                // no options leaves whatever is stored.
                if (!Look.TryGetValue(g.Id, out current) || g.Option(current) == null)
                    Look[g.Id] = g.Options[0].Id;
            }
            foreach (var slot in c.ColorSlots)
            {
                var cycle = c.SwatchesFor(slot.Channel);
                if (cycle.Count == 0) continue;
                string current;
                if (!Look.TryGetValue(slot.Channel, out current) || cycle.All(s => s.Id != current))
                    Look[slot.Channel] = cycle[0].Id;
            }

            foreach (var k in c.Stats)
            {
                double v;
                Stats[k.Key] = k.Snap(Stats.TryGetValue(k.Key, out v) ? v : k.Default);
            }
            // ToList takes a snapshot of the keys, because removing from a dictionary while
            // enumerating it throws.
            foreach (var stale in Stats.Keys.Where(k => c.Stats.All(s => s.Key != k)).ToList())
                Stats.Remove(stale);

            var mc = c.Moves;
            // Bars past MaxBars are cut before renumbering, so their ids never enter renames.
            // Moves that pointed at them are cleared by the bar check further down.
            if (Bars.Count > mc.MaxBars) Bars.RemoveRange(mc.MaxBars, Bars.Count - mc.MaxBars);
            var renames = new Dictionary<string, string>();
            for (int i = 0; i < Bars.Count; i++)
            {
                var b = Bars[i];
                // Bars are renumbered b1..bN by position, and renames maps each old id to its new
                // one. For example, bars [b2, b3] become [b1, b2] with renames b2→b1 and b3→b2.
                // Each move is looked up once, so a move on old b2 lands on b1 and goes no
                // further. If two bars shared an old id, the later bar's new id is the one kept.
                var id = "b" + (i + 1);
                if (!string.IsNullOrEmpty(b.Id) && b.Id != id) renames[b.Id] = id;
                b.Id = id;
                b.Name = CleanText(b.Name, 20);
                if (b.Name.Length == 0) b.Name = "Bar " + (i + 1);
                // An unknown icon becomes "shield" if the catalog has it, else the first icon,
                // else "".
                if (!mc.Icons.Contains(b.Icon)) b.Icon = mc.Icons.Contains("shield") ? "shield" : (mc.Icons.FirstOrDefault() ?? "");
                if (c.SwatchOf("accent", b.Color) == null) b.Color = c.SwatchesFor("accent").FirstOrDefault()?.Id ?? "";
                foreach (var f in mc.BarFields)
                {
                    object raw;
                    // A field the bar lacks is passed to Clean as null, so every catalog field
                    // ends up with a value.
                    b.Values[f.Key] = f.Clean(b.Values.TryGetValue(f.Key, out raw) ? raw : null);
                }
                foreach (var stale in b.Values.Keys.Where(k => mc.BarFields.All(f => f.Key != k)).ToList())
                    b.Values.Remove(stale);
            }
            foreach (var m in Moves)
            {
                // Moves follow the bars they point at through the renumbering above.
                var was = m.Choice("bar", "");
                string now;
                if (renames.TryGetValue(was, out now)) m.Values["bar"] = now;
            }

            // This runs after the bar renames, which read each move's stored "bar" value as it was
            // before the move normalized itself.
            foreach (var m in Moves) m.Normalize(mc);

            // A move pointing at a bar that no longer exists loses it.
            foreach (var m in Moves)
                if (m.Values.ContainsKey("bar") && Bar(m.Choice("bar", "")) == null)
                    m.Values["bar"] = "";

            // Poses are kept only for the catalog's pose options, with row and frame count clamped.
            var poseField = mc.FieldOf("pose");
            // With no pose field in the catalog the id list is empty, and every pose is removed
            // below.
            var poseIds = (poseField == null ? null : poseField.Options.Select(o => o.Id).ToList()) ?? new List<string>();
            foreach (var id in poseIds)
            {
                (int Row, int Frames) p;
                if (!Poses.TryGetValue(id, out p)) continue;
                Poses[id] = (Row: Math.Max(0, Math.Min(32, p.Row)),
                    Frames: Math.Max(0, Math.Min(16, p.Frames)));
            }
            foreach (var stale in Poses.Keys.Where(k => !poseIds.Contains(k)).ToList()) Poses.Remove(stale);

            var seen = new HashSet<string>();
            // HashSet.Add returns false for a repeated button, so every later move on that button
            // is dropped. The MaxMoves cut that follows keeps the earliest moves.
            Moves.RemoveAll(m => !seen.Add(m.Button));                      // one move per button, first wins
            if (Moves.Count > mc.MaxMoves) Moves.RemoveRange(mc.MaxMoves, Moves.Count - mc.MaxMoves);

            // A removed button must exist in the catalog and must not carry a move.
            RemovedButtons.RemoveAll(b => mc.Button(b) == null || MoveOn(b) != null);
            // Distinct keeps the first occurrence of each button in its original order.
            var removedUnique = RemovedButtons.Distinct().ToList();
            RemovedButtons.Clear();
            RemovedButtons.AddRange(removedUnique);

            // What a derived character changes about its base — dropped with the base.
            if (!HasBase) { RemovedButtons.Clear(); Numbers.Clear(); }
            // Poses survive only for a sheet or a derived character.
            if (Art != "sheet" && !HasBase) Poses.Clear();
            if (CustomScript != null && CustomScript.Length > MaxScriptChars) CustomScript = CustomScript.Substring(0, MaxScriptChars);
            // The base script is cleared before the length cap, so the cap only ever applies while
            // there is a base.
            if (!HasBase) BaseScript = BaseScriptId = null;
            if (BaseScript != null && BaseScript.Length > MaxScriptChars) BaseScript = BaseScript.Substring(0, MaxScriptChars);
            // Non-finite or out-of-range overrides are dropped.
            foreach (var stale in Numbers.Where(kv => double.IsNaN(kv.Value) || double.IsInfinity(kv.Value)
                                                                              || Math.Abs(kv.Value) > 1e7).Select(kv => kv.Key).ToList())
                Numbers.Remove(stale);
        }

        /// <summary>Collapse whitespace, drop anything that renders as markup or escapes a string, and
        /// cap the length.</summary>
        public static string CleanText(string text, int max)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var sb = new StringBuilder(text.Length);
            bool space = false;
            foreach (char ch in text)
            {
                // Runs of whitespace and control characters become one space. None is written at
                // the start, and one is written only before a kept character, so none ends up at
                // the end. A dropped markup character leaves a pending space pending. For example,
                // "  a\t\tb<c> " gives "a bc".
                if (char.IsWhiteSpace(ch) || char.IsControl(ch)) { space = sb.Length > 0; continue; }
                if (ch == '<' || ch == '>' || ch == '{' || ch == '}' || ch == '\\' || ch == '"') continue;
                if (space) sb.Append(' ');
                space = false;
                sb.Append(ch);
            }
            var result = sb.ToString();
            // TrimEnd after the cut keeps a truncated result from ending in a space, so it can
            // come out shorter than max.
            if (result.Length > max) result = result.Substring(0, max).TrimEnd();
            return result;
        }

        // ---- serialization -------------------------------------------------------------------------

        public JObject ToJson(CreatorCatalog c)
        {
            var look = new JObject();
            foreach (var g in c.Looks)
                if (Look.TryGetValue(g.Id, out var v)) look[g.Id] = v;
            foreach (var slot in c.ColorSlots)
                if (Look.TryGetValue(slot.Channel, out var v)) look[slot.Channel] = v;
            // weaponChosen travels inside the look block, and FromClassJson reads it back from
            // there.
            look["weaponChosen"] = WeaponChosen;

            var stats = new JObject();
            foreach (var k in c.Stats)
                if (Stats.TryGetValue(k.Key, out var v)) stats[k.Key] = TuningPatch.Canonical(v);

            // Id, name and tagline are not written here. FromClassJson takes them from the class
            // instead.
            var recipe = new JObject
            {
                ["version"] = Version,
                ["look"] = look,
                ["stats"] = stats,
                ["moves"] = new JArray(Moves.Select(m => (object)m.ToJson(c.Moves)).ToArray()),
            };
            if (HasBase)
            {
                recipe["base"] = BaseClass;
                recipe["replaces"] = ReplacesBase;
                if (RemovedButtons.Count > 0) recipe["remove"] = new JArray(RemovedButtons.Select(b => (object)b).ToArray());
            }
            if (Art != "builtin")
            {
                var art = new JObject
                {
                    ["mode"] = Art,
                    ["facing"] = ArtFacing,
                    ["size"] = TuningPatch.Canonical(ArtSize),
                    ["keepBackground"] = ArtKeepBackground,
                    ["file"] = ArtFile,
                };
                if (Art == "sheet") { art["frameWidth"] = SheetFrameWidth; art["frameHeight"] = SheetFrameHeight; art["stunRow"] = SheetStunRow; }
                recipe["art"] = art;
            }
            if (Bars.Count > 0)
                recipe["bars"] = new JArray(Bars.Select(b =>
                {
                    var bar = new JObject { ["id"] = b.Id, ["name"] = b.Name, ["color"] = b.Color, ["icon"] = b.Icon };
                    foreach (var f in c.Moves.BarFields)
                        if (b.Values.TryGetValue(f.Key, out var v))
                            bar[f.Key] = v is double d ? TuningPatch.Canonical(d) : (JToken)new JValue(v);
                    return (object)bar;
                }).ToArray());
            if (Poses.Count > 0)
            {
                var poses = new JObject();
                // Ordinal key order keeps the output the same from save to save.
                foreach (var kv in Poses.OrderBy(kv => kv.Key, StringComparer.Ordinal))
                    poses[kv.Key] = new JArray(kv.Value.Row, kv.Value.Frames);
                recipe["poses"] = poses;
            }
            if (Model3D == ModelFile)
                recipe["model"] = new JObject { ["mode"] = Model3D, ["file"] = ModelFileName };
            if (!string.IsNullOrEmpty(Description)) recipe["description"] = Description;
            return recipe;
        }

        /// <summary>
        /// Reads a class's <c>"creator"</c> block back out as a recipe — name and tagline come from the
        /// class, everything else from the block. Null when the class has no such block; the result is
        /// normalized against the catalog.
        /// </summary>
        public static CharacterRecipe FromClassJson(CreatorCatalog c, string classId, JObject classJson)
        {
            var creator = classJson?["creator"] as JObject;
            if (creator == null) return null;
            var r = new CharacterRecipe
            {
                Id = classId ?? "", Name = Str(classJson, "displayName"), Tagline = Str(classJson, "tagline"),
                Description = Str(creator, "description"), BaseClass = Str(creator, "base"),
                ReplacesBase = creator["replaces"]?.Type == JTokenType.Boolean && (bool)creator["replaces"],
            };
            if (creator["look"] is JObject look)
                foreach (var p in look.Properties())
                {
                    if (p.Name == "weaponChosen") { r.WeaponChosen = p.Value.Type == JTokenType.Boolean && (bool)p.Value; continue; }
                    if (p.Value.Type == JTokenType.String) r.Look[p.Name] = (string)p.Value;
                }
            if (creator["art"] is JObject art)
            {
                r.Art = Str(art, "mode");
                r.ArtFacing = Str(art, "facing");
                if (art["size"] != null && IsNumber(art["size"])) r.ArtSize = (double)art["size"];
                r.ArtKeepBackground = art["keepBackground"]?.Type == JTokenType.Boolean && (bool)art["keepBackground"];
                r.ArtFile = Str(art, "file");
                if (art["frameWidth"]?.Type == JTokenType.Integer) r.SheetFrameWidth = (int)art["frameWidth"];
                if (art["frameHeight"]?.Type == JTokenType.Integer) r.SheetFrameHeight = (int)art["frameHeight"];
                if (art["stunRow"]?.Type == JTokenType.Integer) r.SheetStunRow = (int)art["stunRow"];
                // Only the presence of frameWidth is checked. When it is absent, all three values
                // take the catalog's, even if frameHeight or stunRow were given. The stun row is
                // stored one higher than the catalog's.
                if (r.Art == "sheet" && art["frameWidth"] == null)
                {
                    r.SheetFrameWidth = c.FrameWidth;
                    r.SheetFrameHeight = c.FrameHeight;
                    r.SheetStunRow = c.StunRow + 1;
                }
            }
            foreach (var o in (creator["bars"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
            {
                var b = new BarRecipe { Id = Str(o, "id"), Name = Str(o, "name"), Color = Str(o, "color"), Icon = Str(o, "icon") };
                foreach (var f in c.Moves.BarFields)
                    if (o[f.Key] != null) b.Values[f.Key] = IsNumber(o[f.Key]) ? (object)(double)o[f.Key]
                        : o[f.Key].Type == JTokenType.String ? (string)o[f.Key] : null;
                r.Bars.Add(b);
            }
            if (creator["poses"] is JObject poses)
                foreach (var p in poses.Properties())
                    if (p.Value is JArray pair && pair.Count == 2 && pair[0].Type == JTokenType.Integer && pair[1].Type == JTokenType.Integer)
                        r.Poses[p.Name] = ((int)pair[0], (int)pair[1]);
            if (creator["model"] is JObject model)
            {
                r.Model3D = Str(model, "mode");
                r.ModelFileName = Str(model, "file");
            }
            if (creator["stats"] is JObject stats)
                foreach (var p in stats.Properties())
                    if (IsNumber(p.Value)) r.Stats[p.Name] = (double)p.Value;
            // Either the move list, or the older abilities block mapped onto presets.
            if (creator["moves"] is JArray moves)
                foreach (var o in moves.OfType<JObject>()) r.Moves.Add(MoveRecipe.FromJson(c.Moves, o, null));
            else if (creator["abilities"] is JObject abilities)
                foreach (var kv in abilities.Properties())
                    if (kv.Value is JObject ability)
                    {
                        // The look block was read above, so WeaponChosen already holds its saved
                        // value here. A saved weapon choice is therefore not overwritten by the
                        // preset on the primary button.
                        var move = r.AddPreset(c, PresetOfKind(Str(ability, "kind")), kv.Name);
                        if (move != null)
                        {
                            var dmg = move.Steps.SelectMany(s => s.Hits).FirstOrDefault(h => h.Kind == "damage");
                            // Only the first damage hit across all steps takes the old damage, and
                            // only when that damage is at least 1.
                            if (dmg != null && IsNumber(ability["damage"]) && (double)ability["damage"] >= 1)
                                dmg.Values["amount"] = (double)ability["damage"];
                            // The cooldown is copied only onto a move that already has a cooldown
                            // value.
                            if (IsNumber(ability["cooldown"]) && move.Values.ContainsKey("cooldown"))
                                move.Values["cooldown"] = (double)ability["cooldown"];
                        }
                    }
            // The removal list is read after the abilities, so AddPreset has not yet had the
            // chance to take these buttons off it. Normalize then drops any entry whose button
            // carries a move.
            if (creator["remove"] is JArray removed)
                r.RemovedButtons.AddRange(removed.Where(t => t.Type == JTokenType.String).Select(t => (string)t));
            r.Normalize(c);
            return r;
        }

        private static bool IsNumber(JToken t)
        {
            return t != null && (t.Type == JTokenType.Integer || t.Type == JTokenType.Float);
        }

        private static string Str(JObject o, string key)
        {
            return o[key] != null && o[key].Type == JTokenType.String ? (string)o[key] : "";
        }
    }
}
