using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NoQuarter.Scripting.Creator
{
    /// <summary>
    /// What a recipe becomes, as the mod's own files. Every name it writes: a
    /// class file "my_slug" for the fighter screen, a script beside it for the fight,
    /// a HUD beside that. Nothing here writes files; the editor saves the text this
    /// returns and the catalog reloads.
    /// </summary>
    public static class CharacterFiles
    {
        public const string IdPrefix = "my_";
        public const int MaxIdChars = 32;
        public const string TextureFolder = "Characters";
        public const int MenuOrder = 100;
        /// <summary>
        /// What an own copy of the game's script opens with. The editor rebuilds everything a
        /// based copy loaded before that sits after this mark (the round's body and its closing
        /// ends); the kit and the bot playbook are a fighter's own whatever it is based on, so it
        /// writes those into a copy as into any other fighter.
        /// </summary>
        public const string BaseScriptMark = "-- Its own copy of the game's ";
        public const string KitCall = "return require(\"creatormoves\").";
        public const string BotCall = "return require(\"creatormovesbot\").";
        public const string OldKitCall = "return require(\"creatorkit\").class(";
        public const string OldBotCall = "return require(\"creatorbot\").playbook(";
        /// <summary>
        /// The key under a class's `view` that names the fighter whose model a copy borrows.
        /// </summary>
        public const string ModelHint = "model3d";

        public static string ClassPath(string id) => "classes/" + id + ".json";
        public static string ScriptPath(string id) => "classes/" + id + ".lua";
        public static string HudPath(string id) => "huds/" + id + ".json";
        public static string BotPath(string id) => "bots/" + id + ".lua";
        /// <summary>
        /// The folder is lowercased for the file path. TextureKey keeps "Characters" as it is.
        /// </summary>
        public static string SpritePath(string id) => $"sprites/{TextureFolder.ToLowerInvariant()}/{id}.png";
        public static string ModelPath(string id) => "view3d/fighters/" + id + ".json";
        public static string PosesPath(string id) => "view3d/poses/" + id + ".json";

        /// <summary>
        /// The editor's own copy of the base fighter's script, when the recipe is based on one and
        /// keeps one.
        /// </summary>
        public static string BaseScriptPath(string id) => "system/" + BaseScriptModule(id) + ".lua";

        /// <summary>
        /// Also the module name ClassLua requires, so the path and the require always agree.
        /// </summary>
        public static string BaseScriptModule(string id) => "fighter_" + id;

        /// <summary>Every game file one fighter owns, indirect art included. Deleting removes exactly these.</summary>
        public static IReadOnlyList<string> PathsOf(string id) => new[]
        {
            ClassPath(id), ScriptPath(id), HudPath(id), BotPath(id), SpritePath(id),
            CharacterArt.ImportPath(id), ModelPath(id), PosesPath(id), BaseScriptPath(id),
        };

        /// <summary>
        /// The copy of a base fighter's script a new moveset starts from: the game's own file,
        /// its id choices traded for this fighter's (the code reads `tuning.<its doc>`, which
        /// after a rename is the old one's keys), under a line that says what it is.
        /// </summary>
        public static string BaseScriptCopy(string baseId, string baseName, string id, string name, string gameScript)
        {
            var sb = new StringBuilder();
            sb.Append(BaseScriptMark).Append(Comment(baseName)).Append(" script (Data/Classes/")
                .Append(baseId).Append(".lua), for ").Append(Comment(string.IsNullOrEmpty(name) ? id : name))
                .Append(", made on the Fighter Editor's Script page.\n");
            sb.Append("-- Change anything: this is what ").Append(Comment(string.IsNullOrEmpty(name) ? id : name))
                .Append(" runs. The moves the editor's Moves page adds or changes come on top of it\n");
            sb.Append("-- (").Append(ScriptPath(id)).Append("). docs/LUA_API.md is the guide.");
            if (id != baseId)
                sb.Append(" Its numbers are its own: tuning.").Append(id).Append(" where the game's reads tuning.").Append(baseId).Append(".");
            sb.Append("\n\n");
            // Line endings become "\n" before the rename, and a null game script is read as empty,
            // so the copy holds only the header.
            sb.Append(RenameTuning((gameScript ?? "").Replace("\r\n", "\n"), baseId, id));
            // The header is always written first, so the builder is never empty here. The copy
            // always ends with a newline, whatever the game file ended with.
            if (sb[sb.Length - 1] != '\n') sb.Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// Changes the ids a script reads its own numbers by: `tuning.from.*` where lua spells an
        /// identifier, never inside a longer name or a string (the names won't match that shape)
        /// and never somebody's own `tuning.<from>Copy` field.
        /// </summary>
        public static string RenameTuning(string script, string from, string to)
        {
            // A null or empty script or source id comes back unchanged, and so does a rename to
            // the same id.
            if (string.IsNullOrEmpty(script) || string.IsNullOrEmpty(from) || from == to) return script;
            // The word boundary keeps a longer name ending in "tuning" from matching, and the
            // lookahead refuses a match that runs on into more identifier characters. With from
            // "knight" and to "my_knight", "tuning.knight.speed" becomes "tuning.my_knight.speed"
            // while "tuning.knightCopy" is left alone. Regex.Escape treats any dot or other regex
            // character in the id literally.
            return Regex.Replace(script, @"\btuning\." + Regex.Escape(from) + @"(?![A-Za-z0-9_])", "tuning." + to);
        }

        /// <summary>The key a fighter's sheet is loaded under.</summary>
        public static string TextureKey(string id) => TextureFolder + "/" + id;

        /// <summary>
        /// True only for the "my_" prefix followed by at least one more character, 32 characters at
        /// most in all, all of them a-z, 0-9 or "_". "my_" on its own is false.
        /// </summary>
        public static bool IsCreatorId(string id) =>
            id != null && id.StartsWith(IdPrefix, StringComparison.Ordinal) && id.Length > IdPrefix.Length
            && id.Length <= MaxIdChars && id.All(ch => ch >= 'a' && ch <= 'z' || ch >= '0' && ch <= '9' || ch == '_');

        /// <summary>
        /// A char id for a name: "Crowd Annoyance" to "my_crowd_annoyance", kept inside a class
        /// file name and not already taken.
        /// </summary>
        public static string NewId(string name, Func<string, bool> taken)
        {
            var slug = new StringBuilder();
            string n = (name ?? "").ToLowerInvariant();
            for (int i = 0; i < n.Length; i++)
            {
                char ch = n[i];
                // Letters outside a-z, such as accented ones, count as separators. A run of
                // separators becomes one underscore, and none is written before the first kept
                // character.
                if (ch >= 'a' && ch <= 'z' || ch >= '0' && ch <= '9') slug.Append(ch);
                else if (slug.Length > 0 && slug[slug.Length - 1] != '_') slug.Append('_');
            }
            string s = slug.ToString().Trim('_');
            // Drops a typed "my_" so a name like "my hero" gives "my_hero", not "my_my_hero".
            if (s.StartsWith(IdPrefix, StringComparison.Ordinal)) s = s.Substring(IdPrefix.Length);
            // A name with no usable letters or digits becomes "my_hero".
            if (s.Length == 0) s = "hero";
            int stem = MaxIdChars - IdPrefix.Length - 3; // room for a "_n" when one is taken
            // The stem is 32 - 3 - 3 = 26 characters, which leaves room for suffixes "_2" to
            // "_99". Cutting can leave a trailing underscore, which is trimmed.
            if (s.Length > stem) s = s.Substring(0, stem).TrimEnd('_');
            string id = IdPrefix + s;
            // Suffixes start at 2 and the first free id wins. With a null check, the plain id is
            // returned unchecked.
            for (int n2 = 2; taken != null && taken(id); n2++) id = IdPrefix + s + "_" + n2;
            return id;
        }

        // ----- The fields a fighter-list entry wants, made from the recipe -----

        public static string AutoDescription(CreatorCatalog c, CharacterRecipe r)
        {
            // Buttons are listed in catalog order, not in the order the recipe holds its moves.
            // Buttons with no move are left out.
            var parts = c.Moves.Buttons.Select(b => new { B = b, M = r.MoveOn(b.Id) })
                .Where(x => x.M != null).Select(x => x.B.Label + ": " + x.M.Name).ToList();
            return parts.Count == 0 ? "Made in the Fighter Editor." : string.Join(". ", parts) + ".";
        }

        public static string AutoTagline(CreatorCatalog c, CharacterRecipe r)
        {
            MoveRecipe m = r.MoveOn("primary") ?? r.Moves.FirstOrDefault();
            // The primary move is named first, or the first move if there is no primary one. The
            // count covers every other move: three moves give "X and 2 more".
            return m != null ? m.Name + (r.Moves.Count > 1 ? $" and {r.Moves.Count - 1} more" : "") : "Made in the Fighter Editor";
        }

        public static string Tint(CreatorCatalog c, CharacterRecipe r)
        {
            var sw = r.Look.TryGetValue("accent", out string a) ? c.SwatchOf("accent", a) : null;
            return sw?.Light.Hex ?? "#ffffff";
        }

        public static string MenuColor(CreatorCatalog c, CharacterRecipe r)
        {
            // An imported (uploaded) image has no catalog swatch to name: use its actual average colour.
            if (!r.UsesOwnArt)
            {
                var sw = r.Look.TryGetValue("main", out string m) ? c.SwatchOf("main", m) : null;
                return sw?.Main.Hex ?? "#c0c0c0";
            }
            // An uploaded image has no swatch, so its average colour is used.
            return CharacterArt.AverageColour(r.ArtImage).Hex;
        }

        // ----- What a recipe says the fighter does, worded from the catalog -----

        public static string Describe(MoveCatalog c, MoveRecipe m)
        {
            string first = DescribeSteps(c, m.Steps);
            for (int i = 0; i < m.Combo.Count; i++)
                first += $" Press again soon after (swing {i + 2}): " + DescribeSteps(c, m.Combo[i].Steps);
            if (m.HasFinisher)
                first += " Keep holding after it and let go fully charged: " + DescribeSteps(c, m.Finisher.Steps);
            return first;
        }

        public static string DescribeSteps(MoveCatalog c, IReadOnlyList<StepRecipe> steps)
        {
            var parts = new List<string>();
            foreach (var s in steps)
            {
                StepKind k = c.Step(s.Kind);
                if (k == null) continue;
                // A missing value, or one not stored as a double, reads as 0.
                double Num(string key) => s.Values.TryGetValue(key, out object v) && v is double d ? d : 0;
                string bit;
                switch (s.Kind)
                {
                    case "projectile":
                        // The count is truncated. Exactly 1 reads "a", and anything else, 0
                        // included, is written as a number with a plural.
                        int count = (int)Num("count");
                        bit = $"Shoot {(count == 1 ? "a" : count.ToString(CultureInfo.InvariantCulture))} {Field("look").ToLowerInvariant()}{(count == 1 ? "" : "s")}"
                            + (Num("explode") > 0 ? " that burst " + Field("explode") + " wide" : "")
                            + (Num("pierce") > 0 ? ", through " + Field("pierce") : "")
                            + (Num("homing") > 0 ? ", homing" : "")
                            + (Num("bounce") > 0 ? ", bouncing " + Field("bounce") : "")
                            + (Choice("on_wall") == "pull" ? ", pulling you to a wall it hits" : "")
                            + (Choice("after") == "back" ? ", coming back to you" : Choice("after") == "pickup" ? ", to pick up again" : "");
                        break;
                    case "melee":
                        bit = Field("shape") + (Num("lunge") > 0 ? ", carrying you " + Field("lunge") + " forward" : "")
                            + (Flag("deflect") ? ", sending shots back" : "");
                        break;
                    case "blast": bit = $"A {Field("radius")} {Field("look").ToLowerInvariant()} {Field("at").ToLowerInvariant()}"
                            + (Num("delay") > 0 ? " after " + Field("delay") : ""); break;
                    case "zone": bit = $"A {Field("radius")} area {Field("at").ToLowerInvariant()} for {Field("time")}, every {Field("every")}"
                            + (s.Values.TryGetValue("affects", out object af) && af as string == "allies" ? " (your team)" : ""); break;
                    case "trap": bit = "Drop a trap (up to " + Field("max") + " at once)"; break;
                    case "dash": bit = "Dash " + Field("distance") + " " + Field("direction").ToLowerInvariant(); break;
                    case "teleport": bit = "Teleport up to " + Field("distance"); break;
                    case "leap": bit = "Jump " + Field("distance") + (Num("land") > 0 ? ", landing with a " + Field("land") + " blast" : ""); break;
                    case "buff":
                        bit = "Boost " + (Flag("ult_drain") ? "while the ultimate bar lasts" : "for " + Field("time")) + ": "
                            + string.Join(", ", new[] { "speed", "damage", "size", "armor", "force", "lifesteal" }
                                .Where(On).Select(StatBit))
                            + (Num("regen") > 0 ? ", heal " + Field("regen") : "");
                        break;
                    case "heal": bit = "Heal " + Field("amount") + (Num("radius") > 0 ? ", and your team within " + Field("radius") : ""); break;
                    case "block": bit = (Flag("hold") ? "Block while held, up to " : "Block for up to ") + Field("time")
                            + (Num("reflect") > 0 ? ", sending shots back for the first " + Field("reflect") : ""); break;
                    case "wait": bit = "Wait " + Field("time"); break;
                    case "repeat": bit = "Do it " + Field("count") + " more time" + (Num("count") == 1 ? "" : "s"); break;
                    default: bit = k.Name; break;
                }
                // Field gives "" when the kind lacks that field, so a catalog that drops a field
                // shortens the sentence instead of failing.
                string Field(string key) => k.Field(key)?.Format(s.Values.TryGetValue(key, out object v) ? v : null) ?? "";
                string Choice(string key) => s.Values.TryGetValue(key, out object v) && v is string t ? t : "";
                bool Flag(string key) => s.Values.TryGetValue(key, out object v) && v is bool on && on;
                bool On(string key) => k.Field(key) != null && Num(key) != 0;
                // Only called after On has checked that the field exists. Positive values get a
                // "+", and non-positive ones are shown as Format gives them.
                string StatBit(string key) => k.Field(key).Label.ToLowerInvariant() + " " + (Num(key) > 0 ? "+" : "") + Field(key);

                if (s.Hits.Count > 0)
                    bit += ": " + string.Join(", ", s.Hits.Select(h =>
                    {
                        EffectKind e = c.Effect(h.Kind);
                        // Toggle fields are left out of hit text. Unknown effects produce "" and
                        // are filtered out below.
                        return e == null ? "" : e.Name.ToLowerInvariant() + " " + string.Join(" ", e.Fields.Where(f => f.Type != FieldType.Toggle).Select(f =>
                            f.Format(h.Values.TryGetValue(f.Key, out object hv) ? hv : null)));
                    }).Where(x => x.Length > 0));
                parts.Add(bit.Trim());
            }
            // Steps read as one sentence joined by "Then". A move with no known steps gets a
            // prompt to add one.
            return parts.Count == 0 ? "Does nothing yet: add a step." : string.Join(". Then ", parts) + ".";
        }

        // ----- JSON (the .json, the editor's memory) -----

        public static string ClassJson(CreatorCatalog c, CharacterRecipe r, string id)
        {
            var j = new JObject();
            j["displayName"] = string.IsNullOrEmpty(r.Name) ? "Hero" : r.Name;
            j["description"] = string.IsNullOrEmpty(r.Description) ? AutoDescription(c, r) : r.Description;
            j["tagline"] = string.IsNullOrEmpty(r.Tagline) ? AutoTagline(c, r) : r.Tagline;
            j["menuColor"] = MenuColor(c, r);
            // The fighter reads its numbers from a tuning section named after its own id.
            j["tuning"] = id;
            j["size"] = new JArray(27, 27);
            j["shape"] = "circle";
            // Same numbering: recipe rows count from 1, the file from 0. Without its own sheet,
            // the catalog's stun row is used.
            j["stunRow"] = OwnSheet(r) ? r.SheetStunRow - 1 : c.StunRow;
            j["shadow"] = true;
            j["testArena"] = "forest";
            j["menuOrder"] = MenuOrder;
            j["sprite"] = Sprite(c, r, id);
            j["creator"] = r.ToJson(c);
            return StableJson.Write(j);
        }
        public static bool OwnSheet(CharacterRecipe r) => r.UsesOwnArt && r.Art == "sheet";

        /// <summary>The fighter screen's frame strip: the moveset's own sheet reads its own rows and columns, not the dummy's catalog grid.</summary>
        private static JObject Sprite(CreatorCatalog c, CharacterRecipe r, string id)
        {
            if (!OwnSheet(r))
                return new JObject { ["texture"] = TextureKey(id), ["frameWidth"] = c.FrameWidth, ["frameHeight"] = c.FrameHeight, ["columns"] = c.Columns, ["rows"] = c.Rows };
            return new JObject
            {
                ["texture"] = TextureKey(id),
                ["frameWidth"] = r.SheetFrameWidth, ["frameHeight"] = r.SheetFrameHeight, ["columns"] = r.SheetColumns, ["rows"] = r.SheetRows,
            };
        }

        /// <summary>
        /// The script the mod must find at classes/ID.lua, a new fighter's whole self: the recipe's
        /// own replacement script when it has one, else the one the editor writes.
        /// </summary>
        public static string ScriptOf(CreatorCatalog c, CharacterRecipe r, string id) =>
            r.CustomScript ?? ClassLua(c, r, id);

        public static string ClassLua(CreatorCatalog c, CharacterRecipe r, string id)
        {
            var sb = new StringBuilder();
            // Names go through Comment, which turns line breaks into spaces so a name cannot end
            // the Lua comment line early.
            sb.Append("-- ").Append(Comment(r.Name)).Append(": made with the Fighter Editor").Append(r.HasBase ? ", built on the game's " + r.BaseClass : "").Append(". Its new moves are the tables below,\n");
            sb.Append("-- played by Data/System/creatormoves.lua (docs/design/06_character_creator.md §9). The editor writes this file anew\n");
            sb.Append("-- whenever it saves the fighter, as long as it still has the line below; replace that with your own script\n");
            sb.Append("-- (docs/LUA_API.md) and the editor leaves the file alone.\n");
            if (r.HasBase)
                sb.Append("-- The moves it keeps are the game's ").Append(r.BaseClass).Append(" script's: ")
                    .Append(r.BaseScript != null ? BaseScriptPath(id) + " (its own copy" : "Data/Classes/" + r.BaseClass + ".lua (the game's")
                    .Append("; the Script page shows it).\n");
            sb.Append(KitCall);
            // A kept copy is required by the module name BaseScriptModule gives, so the file at
            // BaseScriptPath and this require must stay in step.
            if (r.HasBase && r.BaseScript != null)
            {
                // The copy the Script page keeps: an ordinary module the moves extend.
                sb.Append("extend(").Append(Quote(id)).Append(", require(").Append(Quote(BaseScriptModule(id))).Append("), ");
            }
            else if (r.HasBase)
            {
                // A based fighter with no kept copy extends the game's own class module. The new
                // id is added as an extra argument only when it differs from the base's.
                sb.Append("extend(").Append(Quote(id)).Append(", require(").Append(Quote("base:classes/" + r.BaseClass));
                // Only added when the id differs from the base's id.
                if (id != r.BaseClass) sb.Append(", ").Append(Quote(id));
                sb.Append("), ");
            }
            else sb.Append("class(").Append(Quote(id)).Append(", ");
            var t = new LuaTable();
            t.Add("tint", Tint(c, r));
            if (r.Bars.Count > 0) t.Add("bars", BarsTable(c, r));
            // Own poses land only where the sheet's rows are the fighter's own.
            if (r.PlaysSheetRows && r.Poses.Count > 0)
            {
                var p = new LuaTable();
                // Ordinal key order makes repeated saves of the same recipe write identical text.
                foreach (var kv in r.Poses.OrderBy(kv => kv.Key, StringComparer.Ordinal))
                {
                    var row = new LuaTable();
                    // Written as doubles so Value prints them through StableJson.Number, like
                    // every other number in the file.
                    row.Add("row", (double)kv.Value.Item1);
                    row.Add("frames", (double)kv.Value.Item2);
                    p.Add(kv.Key, row);
                }
                t.Add("poses", p);
            }
            t.Add("moves", MovesTable(c.Moves, r));
            // The remove list only has meaning against a base's buttons, so a fighter built from
            // scratch never gets one.
            if (r.HasBase && r.RemovedButtons.Count > 0) t.Add("remove", new LuaList(r.RemovedButtons.Cast<object>()));
            t.Write(sb, 0);
            // Closes the class, extend or playbook call opened above. The table is its last
            // argument.
            sb.Append(")\n");
            return sb.ToString();
        }

        /// <summary>
        /// The bot half of a creator fighter. The playbook rows say what a move is for: <c>role</c>
        /// ("attack", "throw", "heal", "buff" or "none"), its <c>trigger</c>, and whatever makes it
        /// special (pickup, hook, bar, combo, finisher). <paramref name="basePlaybook"/> is the stock
        /// playbook a based fighter's one extends; without it the base's class id is used.
        /// </summary>
        public static string BotLua(CreatorCatalog c, CharacterRecipe r, string id, string basePlaybook = null)
        {
            var sb = new StringBuilder();
            sb.Append("-- How bots play ").Append(Comment(r.Name)).Append(" (made with the Fighter Editor): Data/System/creatormovesbot.lua, told\n");
            sb.Append("-- what each new move does. Replace the line below to write your own playbook.\n");
            sb.Append(BotCall);
            // On top of the base's playbook when there is one.
            if (r.HasBase) sb.Append("extend(").Append(Quote(id)).Append(", require(").Append(Quote("base:" + (basePlaybook ?? r.BaseClass))).Append("), ");
            else sb.Append("playbook(").Append(Quote(id)).Append(", ");
            var t = new LuaTable();
            var moves = new LuaList(new object[0]);
            for (int i = 0; i < r.Moves.Count; i++)
            {
                MoveRecipe m = r.Moves[i];
                var row = new LuaTable();
                // Rows are built in the order of r.Moves, the same as MovesTable, so each bot
                // row's id names the same move as the class script.
                row.Add("id", MoveId(i));
                row.Add("button", m.Button);
                row.Add("role", RoleOf(c.Moves, m));
                row.Add("reach", Math.Round(ReachOf(c.Moves, m)));
                row.Add("trigger", m.Choice("trigger", "press"));
                row.Add("ultimate", c.Moves.Button(m.Button)?.Ultimate ?? false);
                string bar = m.Choice("bar", "");
                // The bar is written only when the recipe still defines it, so a move never points
                // the bot at a bar that was deleted.
                if (bar.Length > 0 && r.Bar(bar) != null) row.Add("bar", bar);
                // AllSteps covers the first swing, the combo swings and the finisher, so a pickup
                // or hook anywhere in the move marks the whole row.
                var projectiles = m.AllSteps().SelectMany(list => list).Where(x => x.Kind == "projectile").ToList();
                if (projectiles.Any(x => x.Values.TryGetValue("after", out object a) && a as string == "pickup"))
                    row.Add("pickup", true);
                if (projectiles.Any(x => x.Values.TryGetValue("on_wall", out object ow) && ow as string == "pull"))
                    row.Add("hook", true);
                // The count includes the first swing: two combo parts make a three-hit combo.
                if (m.Combo.Count > 0) row.Add("combo", (double)(m.Combo.Count + 1));
                if (m.HasFinisher)
                {
                    var f = new LuaTable();
                    f.Add("role", RoleOfSteps(c.Moves, m.Finisher.Steps));
                    f.Add("reach", Math.Round(ReachOfSteps(c.Moves, m.Finisher.Steps)));
                    // The finisher's charge goes through the catalog field's tuning conversion,
                    // with 1 used when the recipe has no value. 1000 is written only when the
                    // catalog has no "charge" field.
                    f.Add("charge", c.Moves.FinisherFields.FirstOrDefault(x => x.Key == "charge")
                        ?.Number.ToTuning(m.Finisher.Number("charge", 1)) ?? 1000);
                    row.Add("finisher", f);
                }
                moves.Items.Add(row);
            }
            t.Add("moves", moves);
            if (r.HasBase && r.RemovedButtons.Count > 0) t.Add("remove", new LuaList(r.RemovedButtons.Cast<object>()));
            t.Write(sb, 0);
            sb.Append(")\n");
            return sb.ToString();
        }

        /// <summary>The id the class source and its bot row share, the way LUA_API.md's sample does it.</summary>
        public static string MoveId(int index) => "m" + (index + 1).ToString(CultureInfo.InvariantCulture);

        public static string RoleOf(MoveCatalog c, MoveRecipe m) => RoleOfSteps(c, m.Steps);

        /// <summary>
        /// Who a move (or a finisher) is for, bots going by what its body DOES rather than how
        /// the creator built it. Its first step whose role is not "none" decides, the way a
        /// sentence is read; an area that only helps your own plays as heals.
        /// A move with no such step plays as an attack.
        /// </summary>
        public static string RoleOfSteps(MoveCatalog c, IReadOnlyList<StepRecipe> steps)
        {
            foreach (var s in steps)
            {
                StepKind k = c.Step(s.Kind);
                // Unknown step kinds and steps whose role is "none" are skipped, so the first
                // acting step decides.
                if (k == null || k.Role == "none") continue;
                // A zone that only affects allies is played as a heal, whatever role the catalog
                // gives zones.
                if (k.Id == "zone" && s.Values.TryGetValue("affects", out object a) && a as string == "allies") return "heal";
                return k.Role;
            }
            // A move with no deciding step, empty ones included, is played as an attack.
            return "attack";
        }

        public static double ReachOf(MoveCatalog c, MoveRecipe m) => ReachOfSteps(c, m.Steps);

        /// <summary>The farthest a part's steps put their mark.</summary>
        public static double ReachOfSteps(MoveCatalog c, IReadOnlyList<StepRecipe> steps)
        {
            double best = 0;
            foreach (var s in steps)
            {
                double Num(string key) => s.Values.TryGetValue(key, out object v) && v is double d ? d : 0;
                switch (s.Kind)
                {
                    case "projectile": best = Math.Max(best, Num("range")); break;
                    case "melee":
                        // "around" scales reach by size as a percentage. Any other shape adds 30
                        // per 100% of size to reach. Lunge is added in both cases. With reach 40,
                        // size 150 and lunge 20, a forward swing gives 40 + 45 + 20 = 105, and
                        // "around" gives 60 + 20 = 80.
                        double reach = s.Values.TryGetValue("shape", out object sh) && sh as string == "around"
                            ? Num("reach") * Num("size") / 100.0 : Num("reach") + 30 * Num("size") / 100.0;
                        best = Math.Max(best, reach + Num("lunge")); break;
                    case "blast":
                        // Aimed blasts and zones reach as far as their range. Anything else is
                        // centred on the fighter, so its radius is the reach.
                        best = Math.Max(best, s.Values.TryGetValue("at", out object at) && at as string == "aim" ? Num("range") : Num("radius")); break;
                    case "zone":
                        best = Math.Max(best, s.Values.TryGetValue("at", out object z) && z as string == "aim" ? Num("range") : Num("radius")); break;
                    // A trap has no distance field, so it counts as a fixed 60.
                    case "trap": best = Math.Max(best, 60); break;
                    case "dash":  case "leap": case "teleport": best = Math.Max(best, Num("distance")); break;
                }
            }
            // Recipe values are used as they stand, not run through ToTuning. Unknown kinds add
            // nothing, and no steps gives 0.
            return best;
        }

        private static LuaList BarsTable(CreatorCatalog c, CharacterRecipe r)
        {
            var bars = new LuaList(new object[0]);
            foreach (var b in r.Bars)
            {
                var t = new LuaTable();
                t.Add("id", b.Id);
                // Every catalog bar field is written, with the field's default when the bar lacks
                // it.
                t.Add("name", b.Name);
                foreach (MoveField f in c.Moves.BarFields)
                    t.Add(f.Key, LuaValue(f, b.Values.TryGetValue(f.Key, out object v) ? v : f.Default));
                t.Add("color", BarColor(c, b));
                bars.Items.Add(t);
            }
            return bars;
        }

        /// <summary>
        /// Uses the accent swatch's light shade, the same one Tint uses for moves. An unknown
        /// colour falls back to "#66ccff".
        /// </summary>
        public static string BarColor(CreatorCatalog c, BarRecipe b) => c.SwatchOf("accent", b.Color)?.Light.Hex ?? "#66ccff";

        /// <summary>
        /// What a move part's lua line says: off-sheet rows read 0 for the row fields.
        /// </summary>
        private static object PartValue(MoveField f, IReadOnlyDictionary<string, object> values, bool sheetRows) =>
            !sheetRows && f.OnlyIf == "@sheet" ? (object)0.0
            : LuaValue(f, values.TryGetValue(f.Key, out object v) ? v : f.Default);

        private static LuaList MovesTable(MoveCatalog c, CharacterRecipe r)
        {
            var list = new LuaList(new object[0]);
            bool sheet = r.PlaysSheetRows;
            for (int i = 0; i < r.Moves.Count; i++)
            {
                MoveRecipe m = r.Moves[i];
                var t = new LuaTable();
                t.Add("id", MoveId(i));
                t.Add("button", m.Button);
                t.Add("name", m.Name);
                foreach (MoveField f in c.MoveFields) t.Add(f.Key, PartValue(f, m.Values, sheet));
                t.Add("steps", StepsTable(c, m.Steps));
                if (m.Combo.Count > 0)
                {
                    var combo = new LuaList(new object[0]);
                    foreach (PartRecipe v in m.Combo)
                    {
                        var vt = new LuaTable();
                        foreach (MoveField f in c.VariantFields) vt.Add(f.Key, PartValue(f, v.Values, sheet));
                        vt.Add("steps", StepsTable(c, v.Steps));
                        combo.Items.Add(vt);
                    }
                    t.Add("combo", combo);
                }
                if (m.HasFinisher)
                {
                    var ft = new LuaTable();
                    foreach (MoveField f in c.FinisherFields) ft.Add(f.Key, PartValue(f, m.Finisher.Values, sheet));
                    ft.Add("steps", StepsTable(c, m.Finisher.Steps));
                    t.Add("finisher", ft);
                }
                list.Items.Add(t);
            }
            return list;
        }

        private static LuaList StepsTable(MoveCatalog c, IReadOnlyList<StepRecipe> stepList)
        {
            var steps = new LuaList(new object[0]);
            foreach (var s in stepList)
            {
                StepKind k = c.Step(s.Kind);
                // Step kinds the catalog no longer knows are dropped from the script.
                // DescribeSteps drops them in the same way.
                if (k == null) continue;
                var st = new LuaTable();
                st.Add("kind", k.Id);
                foreach (MoveField f in k.Fields)
                    st.Add(f.Key, LuaValue(f, s.Values.TryGetValue(f.Key, out object v) ? v : f.Default));
                if (k.Hits)
                {
                    var hits = new LuaList(new object[0]);
                    foreach (var h in s.Hits)
                    {
                        EffectKind e = c.Effect(h.Kind);
                        // The same applies to unknown hit effects.
                        if (e == null) continue;
                        var ht = new LuaTable();
                        ht.Add("kind", e.Id);
                        foreach (MoveField f in e.Fields)
                            ht.Add(f.Key, LuaValue(f, h.Values.TryGetValue(f.Key, out object v) ? v : f.Default));
                        hits.Items.Add(ht);
                    }
                    st.Add("hits", hits);
                }
                steps.Items.Add(st);
            }
            return steps;
        }

        private static object LuaValue(MoveField f, object value)
        {
            object v = f.Clean(value);
            // Number fields are cleaned and then converted into tuning units. This relies on Clean
            // returning a double for a Number field.
            return f.Type == FieldType.Number ? f.Number.ToTuning((double)v) : v;
        }

        /// <summary>
        /// The `basic` tuning section for the recipe: its fight stats, read by the game the way
        /// every fighter's numbers are read.
        /// </summary>
        public static JObject TuningSection(CreatorCatalog c, CharacterRecipe r)
        {
            var basic = new JObject();
            foreach (Knob s in c.Stats)
                basic[s.Key] = TuningPatch.Canonical(s.ToTuning(r.Stats.TryGetValue(s.Key, out double v) ? v : s.Default));
            var part = new JObject();
            part["basic"] = basic;
            return part;
        }

        /// <summary>
        /// A fighter's own HUD file: its moves' icons with their key prompts and cooldowns, and the
        /// tooltip text behind them. The creator's buttons only; the base fighter's standard
        /// buttons keep their HUD untouched.
        /// </summary>
        public static string HudJson(CreatorCatalog c, CharacterRecipe r, string id) => StableJson.Write(Hud(c, r, null));

        /// <summary>
        /// The fighter's HUD, on top of the base's hud when there is one: the base's widgets, hovers,
        /// abilities and tooltips stay unless every button their key names is one the recipe replaces
        /// or drops.
        /// </summary>
        public static JObject Hud(CreatorCatalog c, CharacterRecipe r, JObject baseHud)
        {
            var widgets = new JArray();
            var tips = new JObject();
            var hovers = new JArray();
            var abilities = new JArray();
            string tint = Tint(c, r);
            // Buttons the recipe takes over, whether by placing a move on them or by removing
            // them. A base widget, tooltip, ability or hover survives only if its key names a
            // button outside this set.
            var changed = new HashSet<string>(r.Moves.Select(m => m.Button).Concat(r.RemovedButtons));
            // Creator icons start at x 124. Each kept base widget pushes the start to its right
            // edge plus a 6 gap, using width 48 when the widget gives none. x only ever grows.
            double x = 124;
            if (baseHud != null)
            {
                var baseTips = baseHud["tooltips"] as JObject ?? new JObject();
                bool Free(string tip)
                {
                    if (tip == null || !(baseTips[tip] is JObject b)) return true;
                    var keys = ButtonsIn(MoveCatalog.Str(b, "key", ""));
                    // A tooltip whose key names no button is always kept. One naming several
                    // buttons is kept while any of them is untouched: with the key "{e} or {r}"
                    // and only e replaced, it stays.
                    return keys.Count == 0 || keys.Any(k => !changed.Contains(k));
                }
                foreach (var w in (baseHud["widgets"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
                {
                    var tip = w["tooltip"]?.Type == JTokenType.String ? (string)w["tooltip"] : null;
                    if (!Free(tip)) continue;
                    widgets.Add(w.DeepClone());
                    double px = IsNumber(w["x"]) ? (double)w["x"] : 0, pw = IsNumber(w["width"]) ? (double)w["width"] : 48;
                    x = Math.Max(x, px + pw + 6);
                }
                foreach (var p in baseTips.Properties())
                    if (Free(p.Name)) tips[p.Name] = p.Value.DeepClone();
                // A recipe with its own Ultimate move leaves out the base's "ultimate" slot.
                foreach (var a in (baseHud["abilities"] as JArray)?.Where(t => t.Type == JTokenType.String) ?? Enumerable.Empty<JToken>())
                    if (Free((string)a) && !((string)a == "ultimate" && r.MoveOn("ultimate") != null))
                        abilities.Add(a.DeepClone());
                foreach (var h in (baseHud["hovers"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
                {
                    var tip = h["tooltip"]?.Type == JTokenType.String ? (string)h["tooltip"] : null;
                    if (!Free(tip) || (tip == "ultimate" && r.MoveOn("ultimate") != null)) continue;
                    hovers.Add(((JToken)h).DeepClone());
                }
            }
            for (int i = 0; i < r.Moves.Count; i++)
            {
                MoveRecipe m = r.Moves[i];
                // The tooltip, crop and ability name is the move's script id (m1, m2...), the same
                // id MovesTable and BotLua give the move at that index.
                string tip = MoveId(i);
                MoveButton b = c.Moves.Button(m.Button);
                if (b != null && b.Ultimate)
                    // An ultimate gets no strip widget: a hover spanning the full strip carries its tooltip.
                    hovers.Add(new JObject { ["tooltip"] = tip, ["rect"] = new JArray(-125, -24, 250, 24) });
                else
                {
                    widgets.Add(new JObject
                    {
                        ["name"] = "creator_" + tip, ["texture"] = "Creator/Icons",
                        ["width"] = 48, ["height"] = 48, ["col"] = c.Moves.IconColumn(m.Icon),
                        ["x"] = x, ["y"] = -50, ["crop"] = tip, ["croppedAlpha"] = 0.5, ["tint"] = tint, ["tooltip"] = tip,
                    });
                    // Steps are 52: a 48 icon plus a 4 gap. Bar icons below step 44: a 40 icon
                    // plus 4.
                    x += 52;
                }
                abilities.Add(tip);
                double cd = m.Number("cooldown", 0);
                tips[tip] = new JObject
                {
                    ["title"] = m.Name,
                    ["cooldown"] = b != null && b.Ultimate ? "ULTIMATE" : cd <= 0.1 ? "NO COOLDOWN" : "COOLDOWN: " + Seconds(cd),
                    ["key"] = b?.Key ?? "",
                    ["description"] = Describe(c.Moves, m),
                    ["description2"] = m.Choice("trigger", "") == "hold" ? "Hold to keep using it." : m.Choice("trigger", "") == "charge" ? "Hold to charge, let go to use it." : "",
                };
            }
            // The 16 gap is added only when bars follow.
            if (r.Bars.Count > 0) x += 16; // a gap before the bar icons, their own kind of thing
            foreach (var b in r.Bars)
            {
                string tip = "bar_" + b.Id;
                widgets.Add(new JObject
                {
                    ["name"] = "creator_" + tip, ["texture"] = "Creator/Icons",
                    ["width"] = 40, ["height"] = 40, ["col"] = c.Moves.IconColumn(b.Icon),
                    ["x"] = x, ["y"] = -46, ["crop"] = tip, ["croppedAlpha"] = 0.25, ["tint"] = BarColor(c, b), ["tooltip"] = tip,
                });
                x += 44;
                tips[tip] = new JObject
                {
                    ["title"] = b.Name,
                    ["cooldown"] = "HOLDS " + b.Number("max", 0).ToString("0", CultureInfo.InvariantCulture),
                    ["key"] = "",
                    ["description"] = "What your moves that use it spend. It refills " + b.Number("regen", 0).ToString("0.#", CultureInfo.InvariantCulture)
                        + " a second" + (b.Number("empty_stun", 0) > 0 ? "; running it dry stuns you for " + Seconds(b.Number("empty_stun", 0)) + "." : "."),
                    ["description2"] = "",
                };
            }
            return new JObject { ["widgets"] = widgets, ["hovers"] = hovers, ["abilities"] = abilities, ["tooltips"] = tips };
        }

        public static List<string> ButtonsIn(string keyText)
        {
            var found = new List<string>();
            if (string.IsNullOrEmpty(keyText)) return found;
            // Only these braced tokens count, returned in this fixed order. Other braces in the
            // key text are ignored.
            foreach (string id in new[] { "primary", "secondary", "mobility", "e", "r", "q", "ultimate" })
                if (keyText.Contains("{" + id + "}")) found.Add(id);
            return found;
        }

        private static bool IsNumber(JToken t) => t != null && (t.Type == JTokenType.Integer || t.Type == JTokenType.Float);

        /// <summary>
        /// Whole values print with no decimals ("3 sec"), others with up to two ("1.25 sec").
        /// </summary>
        private static string Seconds(double s) => s.ToString(s == Math.Floor(s) ? "0" : "0.##", CultureInfo.InvariantCulture) + " sec";

        /// <summary>The class JSON of a copy of an existing fighter, the data the base's rows come from.</summary>
        public static string BaseClassJson(CreatorCatalog c, CharacterRecipe r, string id, GameFighter b)
        {
            // The base's JSON is deep-copied, so the loaded fighter's data is not changed.
            var j = (JObject)b.Json.DeepClone();
            j["displayName"] = string.IsNullOrEmpty(r.Name) ? b.Name : r.Name;
            j["tagline"] = string.IsNullOrEmpty(r.Tagline) ? b.Tagline : r.Tagline;
            j["description"] = string.IsNullOrEmpty(r.Description) ? b.Description : r.Description;
            j["playable"] = true; // the point of the copy
            // A copy under a new id reads its own tuning section and sorts with the creator's
            // fighters. Unless it uses its own art, it borrows the base's model by naming the base
            // id.
            if (id != b.Id)
            {
                j["tuning"] = id;
                j["menuOrder"] = MenuOrder;
                if (!r.UsesOwnArt)
                {
                    var view = j["view"] as JObject ?? new JObject();
                    view[ModelHint] = b.Id;
                    j["view"] = view;
                }
            }
            if (OwnSheet(r))
            {
                // Its own sheet steps aside: its image, frame size and menu tint; its own grid.
                j["sprite"] = Sprite(c, r, id);
                // The recipe counts sheet rows from 1, while the file counts from 0.
                j["stunRow"] = r.SheetStunRow - 1;
                j["menuColor"] = MenuColor(c, r);
                (j["view"] as JObject)?.Remove(ModelHint);
            }
            else if (r.UsesOwnArt)
            {
                // The uploaded sheet steps aside: its image, the base's grid, the tint menus read off it.
                j["sprite"] = new JObject { ["texture"] = TextureKey(id), ["frameWidth"] = c.FrameWidth, ["frameHeight"] = c.FrameHeight, ["columns"] = b.Columns, ["rows"] = b.Rows };
                j["menuColor"] = MenuColor(c, r);
                (j["view"] as JObject)?.Remove(ModelHint);
            }
            // Its own model replaces the borrowed one, even when the ids match.
            if (r.UsesOwnModel) (j["view"] as JObject)?.Remove(ModelHint); // its own figure steps aside
            j["creator"] = r.ToJson(c);
            return StableJson.Write(j);
        }

        /// <summary>True when a dotted leaf is one of the recipe's Fight stats, managed through the JSON patch instead.</summary>
        public static bool IsStatKey(CreatorCatalog c, GameFighter b, string dottedKey) =>
            c.Stats.Any(s => dottedKey == b.TuningSection + ".basic." + s.Key);

        /// <summary>
        /// The numbers a copy of a base fighter changes: the recipe's edits to the base's own
        /// sections (fight stats and keys the base's section lacks or already holds left out),
        /// then the fight stats that differ from the base's.
        /// </summary>
        public static Dictionary<string, double> BaseEdits(CreatorCatalog c, CharacterRecipe r, GameFighter b)
        {
            var edits = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (var kv in r.Numbers)
            {
                int dot = kv.Key.IndexOf('.');
                // A key with no dot, or one starting with a dot, gets the section "", and is
                // dropped unless the base lists "" as a section.
                string section = dot > 0 ? kv.Key.Substring(0, dot) : "";
                if (section != b.TuningSection && !b.ActorSections.Contains(section)) continue;
                // Fight stats are left to the loop below, which compares them in tuning units.
                if (IsStatKey(c, b, kv.Key)) continue;
                // Within the base's own section, an edit is kept only when the base already has
                // that leaf as a number and the value differs by more than 1e-9. A key the base
                // lacks, or one set back to the base's value, is dropped. Keys in actor sections
                // skip this check.
                if (section == b.TuningSection && !(TuningPatch.GetLeaf(b.Tuning, kv.Key.Substring(dot + 1)) is double have
                    && Math.Abs(have - kv.Value) > 1e-9)) continue;
                edits[kv.Key] = kv.Value;
            }
            // Every catalog stat is written whenever the base lacks it or holds a different
            // converted value. A recipe missing a stat is compared at the stat's default.
            foreach (Knob s in c.Stats)
            {
                double v = s.ToTuning(r.Stats.TryGetValue(s.Key, out double d) ? d : s.Default);
                if (b.Basic(s.Key) is double have && Math.Abs(have - v) <= 1e-9) continue;
                edits[b.TuningSection + ".basic." + s.Key] = v;
            }
            return edits;
        }

        /// <summary>
        /// The section a new moveset's fighter file carries for its own id: a copy of the
        /// base's section as the game has it, with the <paramref name="edits"/> under that section
        /// laid on top.
        /// </summary>
        public static JObject NewFighterSection(GameFighter b, IReadOnlyDictionary<string, double> edits)
        {
            // A deep copy, so the loaded base fighter's tuning is not changed.
            var section = (JObject)b.Tuning.DeepClone();
            string prefix = b.TuningSection + ".";
            // Only edits under the base's own section prefix are applied. Edits to actor sections
            // never reach this copy.
            foreach (var kv in edits)
                if (kv.Key.StartsWith(prefix, StringComparison.Ordinal))
                    TuningPatch.SetLeaf(section, kv.Key.Substring(prefix.Length), kv.Value);
            return section;
        }

        // ----- Small writers: quoted strings, aligned tables -----

        private static string Comment(string name) => string.IsNullOrEmpty(name) ? "This character" : name.Replace("\n", " ").Replace("\r", " ");

        /// <summary>A lua string literal: the class names and ids baked into our own files.</summary>
        internal static string Quote(string s)
        {
            var sb = new StringBuilder("\"");
            string t = s ?? "";
            for (int i = 0; i < t.Length; i++)
            {
                char ch = t[i];
                // Quotes and backslashes are escaped. Control characters below space, and DEL, are
                // dropped, so the literal always stays on one line. Characters above 127 pass
                // through.
                if (ch == '"' || ch == '\\') sb.Append('\\').Append(ch);
                else if (ch >= ' ' && ch != 127) sb.Append(ch);
            }
            return sb.Append('"').ToString();
        }

        private static void Value(StringBuilder sb, object v, int indent)
        {
            switch (v)
            {
                case LuaTable t: t.Write(sb, indent); break;
                case LuaList l: l.Write(sb, indent); break;
                case bool b: sb.Append(b ? "true" : "false"); break;
                case double d: sb.Append(StableJson.Number(d)); break;
                case int i: sb.Append(i.ToString(CultureInfo.InvariantCulture)); break;
                case string s: sb.Append(Quote(s)); break;
                // Null and any other type are written as nil.
                default: sb.Append("nil"); break;
            }
        }

        private sealed class LuaTable
        {
            public readonly List<(string Key, object Value)> Fields = new List<(string, object)>();
            public void Add(string key, object value) => Fields.Add((key, value));
            public void Write(StringBuilder sb, int indent)
            {
                // A table with no nested tables or lists is written on one line. Otherwise each
                // field gets its own line, with a trailing comma, which Lua accepts.
                bool flat = Fields.All(f => !(f.Value is LuaTable) && !(f.Value is LuaList));
                if (flat)
                {
                    sb.Append("{ ");
                    for (int i = 0; i < Fields.Count; i++)
                    {
                        if (i > 0) sb.Append(", ");
                        // Keys are written bare, so each must be a valid Lua name.
                        sb.Append(Fields[i].Key).Append(" = ");
                        Value(sb, Fields[i].Value, indent);
                    }
                    sb.Append(" }");
                    return;
                }
                sb.Append("{\n");
                foreach (var f in Fields)
                {
                    sb.Append(' ', (indent + 1) * 4).Append(f.Key).Append(" = ");
                    Value(sb, f.Value, indent + 1);
                    sb.Append(",\n");
                }
                sb.Append(' ', indent * 4).Append('}');
            }
        }

        private sealed class LuaList
        {
            public readonly List<object> Items;
            public LuaList(IEnumerable<object> items) { Items = items.ToList(); }
            public void Write(StringBuilder sb, int indent)
            {
                // An empty list is written as "{}", so an empty moves list is still a table.
                if (Items.Count == 0) { sb.Append("{}"); return; }
                if (Items.All(i => !(i is LuaTable) && !(i is LuaList)))
                {
                    sb.Append("{ ");
                    for (int i = 0; i < Items.Count; i++)
                    {
                        if (i > 0) sb.Append(", ");
                        Value(sb, Items[i], indent);
                    }
                    sb.Append(" }");
                    return;
                }
                sb.Append("{\n");
                foreach (object i in Items)
                {
                    sb.Append(' ', (indent + 1) * 4);
                    Value(sb, i, indent + 1);
                    sb.Append(",\n");
                }
                sb.Append(' ', indent * 4).Append('}');
            }
        }
    }
}
