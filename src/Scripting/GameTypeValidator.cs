/*
 * Checks a game type package in stages and gathers the results in a ValidationReport. Validate
 * runs Static first. Static checks file limits, paths, images, JSON and Lua syntax, removals, id
 * reuse, locks, the tuning patch, texture names and model files; it collects errors and warnings
 * in local lists and copies them into the report at the end. Only when the level is at least
 * Direct and the report is still accepted does LoadAndSmoke load the package over base content
 * through the server's content database. At Simulation level it then runs a smoke test. Any
 * exception that escapes these stages becomes a single report error. CheckScreens, CheckModeLock,
 * IsScreenKey and TextureKeys are public and can be called on their own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameCommons.CustomContent;
using GameCommons.Lua;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NoQuarter.Model;

namespace NoQuarter.Scripting
{
    /// <summary>
    /// Tells whether a <see cref="PackageSnapshot"/> is a game type that will run:
    /// decodes its images and its JSON, runs its Lua through the server if it is
    /// asked to, and ties up all of this with the content locks.
    /// </summary>
    public static class GameTypeValidator
    {
        // How much of each thing a game type may put on the HUD or in a screen.
        public const int MaxHudKeys = 32;

        /// <summary>
        /// Caps the distinct hud(mode, team) values a mode's HUD may reference. This same number is
        /// also passed as the JSON depth argument when CheckTuningPatch and CheckTextureReferences
        /// parse their files.
        /// </summary>
        public const int MaxModeHudKeys = 64;

        /// <summary>
        /// Going over this cap adds one error, but CheckScreens still checks every screen in the
        /// list.
        /// </summary>
        public const int MaxModeScreens = 4;

        /// <summary>
        /// Counted per screen; a screen whose widgets array is null counts as having zero.
        /// </summary>
        public const int MaxScreenWidgets = 240;

        // The largest width or height an arena's bounds may span.
        public const float MaxArenaSpan = 16384f;

        /// <summary>
        /// Matched with the array's own Contains, which uses default string equality, so case
        /// matters: "Center" is refused. A null anchor is never looked up here.
        /// </summary>
        public static readonly IReadOnlyList<string> ScreenAnchors =
            new[] { "center", "top", "bottom", "left", "right" };

        /// <summary>Everything that makes a game type's screens refusable, in one place.</summary>
        public static void CheckScreens(string path, ModeScreenJson[] screens,
            List<string> errors)
        {
            // A mode with no screens array has nothing to check here.
            if (screens == null)
            {
                return;
            }
            // This count check does not stop the loop. With five screens, the count error is added
            // together with any errors for the individual screens.
            if (screens.Length > MaxModeScreens)
            {
                errors.Add(path + ": at most " + MaxModeScreens + " screens");
            }
            // Screen ids are compared with case, but hotkeys are compared without it. So "inv" and
            // "Inv" can both be ids, while the keys "i" and "I" clash.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ModeScreenJson s in screens)
            {
                // Null entries in the array are skipped without an error.
                if (s == null)
                {
                    continue;
                }
                // The label uses the id even when that id is invalid; a null id prints as ''.
                string where = path + ": screen '" + s.id + "'";
                // An id that fails the command format is reported without the screen label and is
                // never added to ids. Two screens with the same bad id therefore give only format
                // errors, not a duplicate error.
                if (!ModeCommands.IsCommand(s.id))
                {
                    errors.Add(path + ": a screen's id is 1-24 letters, digits or '_'");
                }
                else if (!ids.Add(s.id))
                {
                    errors.Add(where + " is there twice");
                }
                // Keys work the same way as ids: an invalid key is never added to keys, so it
                // can't also be reported as a clash.
                if (!IsScreenKey(s.key))
                {
                    errors.Add(where + ": its key must be one letter or digit "
                        + "(\"I\", \"B\")");
                }
                else if (!keys.Add(s.key))
                {
                    errors.Add(where + ": another screen has the key " + s.key);
                }
                // Each bound is written as a negated comparison so that NaN is refused: NaN >= 200
                // is false, which makes the test true. For example, width 150 fails, while width
                // 200 with height 1000 passes.
                if (!(s.width >= 200f)
                    || !(s.width <= 1800f)
                    || !(s.height >= 120f)
                    || !(s.height <= 1000f))
                {
                    errors.Add(where + ": width 200-1800 and height 120-1000");
                }
                // A null anchor is allowed; any other value must exactly match one of
                // ScreenAnchors.
                if (s.anchor != null && !ScreenAnchors.Contains(s.anchor))
                {
                    errors.Add(where + ": its anchor is one of "
                        + string.Join(", ", ScreenAnchors) + " ('" + s.anchor + "')");
                }
                // Math.Abs(NaN) <= 1000 is false, so NaN is reported. For example, x = -1000
                // passes and x = -1000.5 fails.
                if (!(Math.Abs(s.x) <= 1000f)
                    || !(Math.Abs(s.y) <= 1000f))
                {
                    errors.Add(where + ": x and y within -1000..1000");
                }
                // This counts null widgets as zero; the loop below still checks every button even
                // when the count is over the cap.
                if ((s.widgets == null ? 0 : s.widgets.Length) > MaxScreenWidgets)
                {
                    errors.Add(where + ": at most " + MaxScreenWidgets + " widgets");
                }
                foreach (HudWidgetJson w in s.widgets ?? Array.Empty<HudWidgetJson>())
                {
                    // A null widget gives a null type through ?., so it is skipped like any other
                    // non-button widget. Only buttons have their command and arg checked.
                    if (w?.type != "button")
                    {
                        continue;
                    }
                    if (!ModeCommands.IsCommand(w.command))
                    {
                        errors.Add(where + ": a button's command is 1-24 letters, "
                            + "digits or '_' ('" + w.command + "')");
                    }
                    // A missing arg is checked as the empty string; the error message then shows
                    // ''.
                    if (!ModeCommands.IsArg(w.arg ?? ""))
                    {
                        errors.Add(where + ": a button's arg is at most "
                            + "48 letters, digits, '_', '-', '.', "
                            + "':' ('" + w.arg + "')");
                    }
                }
            }
        }

        /// <summary>What a mode's own "lock" may consist of: the settings its games are
        /// played by (a mode can't name a mode: it IS one).</summary>
        public static void CheckModeLock(string path, ModeJson mode, List<string> errors)
        {
            // Nothing is checked when there is no mode or the mode has no lock.
            if (mode?.@lock == null)
            {
                return;
            }
            // Parse receives the path and the error list, so it adds any errors about the lock's
            // shape itself. The checks below look only at what the lock names.
            var locks = SettingLocks.Parse(mode.@lock, path, errors);
            // Naming a mode inside a mode's own lock is refused; a mode can only be locked in
            // gametype.json.
            if (locks.Mode != null)
            {
                errors.Add(path + ": a mode's lock can't name a mode (it is the "
                    + "mode); lock the mode in gametype.json");
            }
            // Each locked setting must equal the id of some entry in mode.settings. The comparison
            // uses ==, so case counts: lock 'settings.rounds' against settings [{id:"Rounds"}] is
            // an error. Null entries are passed over by ?.
            foreach (string id in locks.Settings.Keys)
            {
                if (mode.settings != null
                    && Array.Exists(mode.settings, s => s?.id == id))
                {
                    continue;
                }
                errors.Add(path + ": lock 'settings." + id + "' is not one of the "
                    + "mode's settings");
            }
        }

        /// <summary>What a game type's "lock" mapping points at, beyond its shape.</summary>
        private static void CheckTypeLock(PackageSnapshot package, IContentSource baseSource,
            List<string> errors)
        {
            // A manifest with no locks, or empty ones, needs no cross-checks.
            SettingLocks locks = package.Manifest.Locks;
            if (locks == null || locks.IsEmpty)
            {
                return;
            }
            // A mode that SettingLocks.BuiltInMode recognises needs no modes/ file. It is also
            // left out of the arena and settings checks that read mode files.
            bool builtInMode = locks.Mode != null
                && SettingLocks.BuiltInMode(locks.Mode) != null;
            // A mode that is not built in must exist as modes/<name>.json, either in the package
            // or in base content.
            if (locks.Mode != null && !builtInMode && !Exists("modes/" + locks.Mode + ".json"))
            {
                errors.Add("gametype.json: lock 'mode' names '" + locks.Mode
                    + "', which is no mode of the type's");
            }
            if (locks.Arena != null)
            {
                // Parsed returns null both when the file is missing and when it fails to parse. A
                // broken arena file is therefore reported as not being an arena at all.
                JObject arenaFile = Parsed("arenas/" + locks.Arena + ".json");
                if (arenaFile == null)
                {
                    errors.Add("gametype.json: lock 'arena' names '" + locks.Arena
                        + "', which is no arena of the type's");
                }
                else if (locks.Mode != null && !builtInMode
                    && arenaFile["modes"] is JArray modes
                    && !(modes.Any(t => (string)t == locks.Mode)))
                {
                    // Reached only when the arena has a "modes" array that lacks the locked mode's
                    // name. An arena without a "modes" array, or a built-in mode, is not checked
                    // against each other.
                    errors.Add("gametype.json: the locked arena '" + locks.Arena
                        + "' doesn't offer the locked mode '" + locks.Mode
                        + "' (its \"modes\")");
                }
            }
            // The rest of the method only matters when settings are locked.
            if (locks.Settings.Count == 0)
            {
                return;
            }
            // The modes a locked setting may belong to.
            var modeFiles = new List<JObject>();
            if (locks.Mode != null && !builtInMode)
            {
                // If this file is missing or broken, Parsed adds null. The m?["settings"] test
                // below tolerates null, so every locked setting is then reported.
                modeFiles.Add(Parsed("modes/" + locks.Mode + ".json"));
            }
            else
            {
                foreach (string path in package.Paths)
                {
                    if (path.StartsWith("modes/", StringComparison.Ordinal)
                        && path.EndsWith(".json", StringComparison.Ordinal))
                    {
                        modeFiles.Add(Parsed(path));
                    }
                }
            }
            foreach (string id in locks.Settings.Keys)
            {
                // A setting is found if any listed mode file has a settings array with an entry
                // whose id string equals it, compared with case.
                bool found = modeFiles.Exists(m => m?["settings"] is JArray ss
                    && ss.Any(s => (string)s["id"] == id));
                if (!found)
                {
                    // The message says "the locked mode" whenever any mode is locked, including a
                    // built-in one whose search covered all the package's modes.
                    errors.Add("gametype.json: lock 'settings." + id + "' is not a "
                        + "setting of " + (locks.Mode != null
                            ? "the locked mode" : "any of the type's modes"));
                }
            }

            // Reads a JSON file of the game type, its own files winning over base
            // content's; null if there is no such file or it is no JSON.
            JObject Parsed(string path)
            {
                // This catch covers both JSON parse failures and read failures from either source,
                // turning them all into null.
                try
                {
                    // The package's own copy is used when it has the path; base content is read
                    // only when the package lacks it.
                    return package.Paths.Contains(path)
                        ? JObject.Parse(package.GetText(path))
                        : baseSource.Exists(path)
                            ? JObject.Parse(baseSource.ReadText(path))
                            : null;
                }
                catch (Exception)
                {
                    return null;
                }
            }

            // A path exists if either the package or base content has it.
            bool Exists(string path)
            {
                return package.Paths.Contains(path) || baseSource.Exists(path);
            }
        }

        /// <summary>The one-character key a screen's hotkey is given in: an ASCII letter
        /// or digit.</summary>
        public static bool IsScreenKey(string key)
        {
            // Exactly one character, an ASCII letter or digit. Null, "", "ii" and "é" all fail.
            return key != null && key.Length == 1 && (char.IsAsciiLetterOrDigit(key[0]));
        }

        /// <summary>Checks a game type package.</summary>
        public static ValidationReport Validate(PackageSnapshot package,
            IContentSource baseSource, ValidationLevel level,
            ValidationOptions options = null)
        {
            // Null options mean defaults.
            if (options == null)
            {
                options = new ValidationOptions();
            }
            // The report records the level that was requested, even if the later stages never run.
            var report = new ValidationReport { Level = level };

            try
            {
                // The summary is computed before any check. If it throws, the catch reports a
                // validator failure and no checks run.
                report.Summary = package.Summarize(baseSource);
                Static(package, baseSource, options, report);
                // Below Direct, only the static checks run. Static errors also stop the load,
                // since the report must still be accepted.
                if (level >= ValidationLevel.Direct && report.Accepted)
                {
                    LoadAndSmoke(package, baseSource, level, options, report);
                }
            }
            catch (Exception e)
            {
                // An unexpected exception becomes one error giving its type name and message.
                // Errors already in the report stay, and the report is still returned.
                report.Error("the validator failed: " + e.GetType().Name + ": " + e.Message);
            }
            return report;
        }

        private static void Static(PackageSnapshot package, IContentSource baseSource,
            ValidationOptions options, ValidationReport report)
        {
            // Without explicit limits, the protocol limits apply.
            var limits = options.Limits ?? PackageLimits.Protocol;
            var errors = new List<string>();
            var warnings = new List<string>();

            // The versions of base content this package is checked against.
            int luaApi = 1;
            // Both versions default to 1 when system/content.json is absent or a field is missing.
            int baseVersion = 1;
            if (baseSource.Exists("system/content.json"))
            {
                // Read or parse failures are swallowed. If luaApi is read but baseVersion then
                // throws, luaApi keeps the value that was read and baseVersion stays 1.
                try
                {
                    var meta = JObject.Parse(baseSource.ReadText("system/content.json"));
                    luaApi = meta.Value<int?>("luaApi") ?? 1;
                    baseVersion = meta.Value<int?>("baseVersion") ?? 1;
                }
                catch (Exception)
                {
                }
            }
            package.Manifest.Check(luaApi, errors, warnings);
            // A different target base version only earns a warning.
            if (package.Manifest.TargetBase != baseVersion)
            {
                warnings.Add("made for base content version " + package.Manifest.TargetBase
                    + "; this No Quarter has " + baseVersion);
            }

            if (package.Paths.Count > limits.MaxFiles)
            {
                errors.Add(package.Paths.Count + " files, over the " + limits.MaxFiles + " limit");
            }
            if (package.TotalBytes > limits.MaxTotalBytes)
            {
                errors.Add(PackageArchive.Kb(package.TotalBytes) + " in all, over the "
                    + PackageArchive.Kb(limits.MaxTotalBytes) + " limit");
            }
            // The whole archive is built here just so its size can be compared with the limit.
            int archiveBytes = package.ToArchive().Length;
            if (archiveBytes > limits.MaxArchiveBytes)
            {
                errors.Add("the archive is " + PackageArchive.Kb(archiveBytes)
                    + ", over the " + PackageArchive.Kb(limits.MaxArchiveBytes) + " limit");
            }

            // This sums width × height from each image header. An image whose header is refused
            // adds 0.
            long totalPixels = 0;
            // Holds the texture keys of the package's own images, compared without case.
            // CheckTextureReferences uses them later.
            var imageShapes = new HashSet<string>(
                StringComparer.OrdinalIgnoreCase);
            foreach (string path in package.Paths)
            {
                // A path with a problem is reported and skipped entirely: no size check, no
                // content check, and no image key.
                string problem = PackageRules.PathProblem(path);
                if (problem != null)
                {
                    errors.Add(problem);
                    continue;
                }
                byte[] data = package.GetBytes(path);
                // The per-file cap depends on the path, through MaxBytesFor.
                if (data.Length > limits.MaxBytesFor(path))
                {
                    errors.Add("'" + path + "' is " + PackageArchive.Kb(data.Length)
                        + ", over the " + PackageArchive.Kb(limits.MaxBytesFor(path))
                        + " a file like it may have");
                }

                // Images, then JSON files other than model files, then Lua files only when
                // ParseLua is on. Model files are checked in CheckModels; other files get only the
                // size check above.
                if (PackageRules.IsImage(path))
                {
                    imageShapes.Add(PackageRules.ImageKey(path));
                    totalPixels += CheckImage(path, data, limits, options.DecodeImages, errors);
                }
                else if (path.EndsWith(".json", StringComparison.Ordinal)
                    && !PackageRules.IsModel(path))
                {
                    CheckJson(package, path, limits, errors);
                }
                else if (path.EndsWith(".lua", StringComparison.Ordinal)
                    && options.ParseLua)
                {
                    // CompileCheck returns null when the script compiles; otherwise it returns the
                    // problem text.
                    string problemScript = LuaHost.CompileCheck(package.GetText(path), path);
                    if (problemScript != null)
                    {
                        errors.Add(path + ": " + problemScript);
                    }
                }
            }
            // Shown in millions with at most one decimal: 2,500,000 pixels prints as "2.5".
            if (totalPixels > limits.MaxTotalPixels)
            {
                errors.Add("the images have " + (totalPixels / 1.0e6).ToString("0.#")
                    + " million pixels in all, over the "
                    + (limits.MaxTotalPixels / 1.0e6).ToString("0.#") + " million limit");
            }

            // What the type says it takes away must be there to take away.
            foreach (string remove in package.Manifest.Remove)
            {
                // Each path in 'remove' must exist in base content.
                if (!baseSource.Exists(remove))
                {
                    errors.Add("gametype.json: 'remove' names '" + remove
                        + "', which base content doesn't have");
                }
            }

            // Giving a file the id of another file of base content is easy to do by
            // mistake, so it is refused.
            CheckIdReuse(package, baseSource, errors);

            // What the type's "lock" names must exist.
            CheckTypeLock(package, baseSource, errors);

            // The tuning, texture and model checks run even when earlier checks have already found
            // errors; they add to the same lists.
            CheckTuningPatch(package, baseSource, errors, warnings);
            CheckTextureReferences(package, imageShapes, options.KnownBaseTextures, errors);
            CheckModels(package, baseSource, limits, errors, warnings);

            // Errors are added to the report before warnings, all at once after every static check
            // has run.
            foreach (string error in errors)
            {
                report.Error(error);
            }
            foreach (string warning in warnings)
            {
                report.Warning(warning);
            }
        }

        /// <summary>Checks one image from its own header; with decoding on, reads it
        /// through too (a header that looks fine can still not be one).</summary>
        private static long CheckImage(string path, byte[] png, PackageLimits limits,
            bool decode, List<string> errors)
        {
            // The header is checked against the size limits. A null result means problem explains
            // why.
            PngDecoder.Header? header = PngDecoder.ReadHeader(png, limits.MaxImageWidth,
                limits.MaxImageHeight, out string problem);
            if (header == null)
            {
                errors.Add("'" + path + "': " + problem);
                // A refused image counts 0 pixels toward the total.
                return 0;
            }
            // Colour type 3 is the PNG standard's palette (indexed-colour) type.
            if (limits.IndexedColorOnly && header.Value.ColorType != 3)
            {
                errors.Add("'" + path + "': this server takes only indexed-colour "
                    + "(256-colour) PNGs");
            }
            // A full decode runs only when asked for, because a header can pass while the image
            // data does not decode.
            if (decode && PngDecoder.Decode(png, limits.MaxImageWidth, limits.MaxImageHeight,
                out string decodeProblem) == null)
            {
                errors.Add("'" + path + "': " + decodeProblem);
            }
            // Casting to long before multiplying keeps large sizes from overflowing int. For
            // example, 50000 × 50000 = 2.5e9, which is more than int can hold.
            return (long)header.Value.Width * header.Value.Height;
        }

        private static void CheckJson(PackageSnapshot package, string path,
            PackageLimits limits, List<string> errors)
        {
            JObject doc;
            try
            {
                // ParseObject enforces the depth limit. Any failure is reported as invalid JSON,
                // and the file gets no further checks.
                doc = GameTypeManifest.ParseObject(package.GetText(path), limits.MaxJsonDepth);
            }
            catch (Exception e)
            {
                errors.Add(path + " is not valid JSON: " + e.Message);
                return;
            }

            // Only huds/, modes/ and arenas/ files get checks beyond parsing; the folder prefix
            // chooses which.
            if (path.StartsWith("huds/", StringComparison.Ordinal))
            {
                try
                {
                    // If the layout can't be turned into a ClassHudJson, it is reported as not
                    // being a HUD layout.
                    int keys = HudKeys.Referenced(doc.ToObject<ClassHudJson>()).Count;
                    if (keys > MaxHudKeys)
                    {
                        errors.Add(path + " uses " + keys + " hud() values; at most "
                            + MaxHudKeys);
                    }
                }
                catch (Exception e)
                {
                    errors.Add(path + " is not a HUD layout: " + e.Message);
                }
            }
            else if (path.StartsWith("modes/", StringComparison.Ordinal))
            {
                try
                {
                    var mode = doc.ToObject<ModeJson>();
                    // A mode with no HUD counts zero keys.
                    int keys = mode?.hud == null ? 0 : HudKeys.Referenced(mode.hud).Count;
                    if (keys > MaxModeHudKeys)
                    {
                        errors.Add(path + ": its HUD uses " + keys + " hud(mode, team) "
                            + "values; at most " + MaxModeHudKeys);
                    }
                    // The screen and lock checks share this try, so an exception from either is
                    // also reported as "is not a mode".
                    CheckScreens(path, mode?.screens, errors);
                    CheckModeLock(path, mode, errors);
                }
                catch (Exception e)
                {
                    errors.Add(path + " is not a mode: " + e.Message);
                }
            }
            else if (path.StartsWith("arenas/", StringComparison.Ordinal))
            {
                // The bounds must be a real box of a sane size.
                if (doc["bounds"] is JArray bounds && bounds.Count == 4
                    && bounds.All(t => t.Type == JTokenType.Integer
                        || t.Type == JTokenType.Float))
                {
                    // Reached only when bounds holds exactly four numbers. A missing array, three
                    // numbers or strings all skip this check without an error.
                    float x1 = bounds[0].Value<float>();
                    float y1 = bounds[1].Value<float>();
                    float x2 = bounds[2].Value<float>();
                    float y2 = bounds[3].Value<float>();
                    // The negated comparisons also refuse NaN. Width and height must be positive
                    // and at most MaxArenaSpan, and |x1| and |y1| at most 1e6. For example, [0, 0,
                    // 20000, 100] fails on its width.
                    if (!(x2 > x1) || !(y2 > y1) || x2 - x1 > MaxArenaSpan
                        || y2 - y1 > MaxArenaSpan
                        || Math.Abs(x1) > 1.0e6 || Math.Abs(y1) > 1.0e6)
                    {
                        errors.Add(path + ": the arena bounds must be a box at most "
                            + MaxArenaSpan.ToString("0") + " px wide and tall");
                    }
                }
            }
        }

        /// <summary>Refuses a file that reuses the id of a base content file under
        /// another path, unless that base file is removed.</summary>
        private static void CheckIdReuse(PackageSnapshot package,
            IContentSource baseSource, List<string> errors)
        {
            // Only for the kinds of file ids are read from.
            foreach (string kind in new[] { "classes", "statuses", "actors", "arenas" })
            {
                // Ids are compared without case. If two base files share a name, the later one
                // overwrites the earlier, so only one base path is kept per id.
                var baseIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string file in baseSource.List(kind, ".json", true))
                {
                    baseIds[Path.GetFileNameWithoutExtension(file)] = file;
                }
                foreach (string path in package.Paths)
                {
                    if (!path.StartsWith(kind + "/", StringComparison.Ordinal)
                        || !path.EndsWith(".json", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    string id = Path.GetFileNameWithoutExtension(path);
                    // The id comes from the file name alone. For example, a package
                    // arenas/Dust.json against base arenas/dust.json differs in path, so it is an
                    // error unless 'remove' lists arenas/dust.json. A package arenas/dust.json
                    // overrides that file and passes.
                    if (baseIds.TryGetValue(id, out string basePath) && basePath != path
                        && !package.Manifest.Remove.Contains(basePath))
                    {
                        errors.Add("'" + path + "' reuses the id '" + id
                            + "' of base content's '" + basePath
                            + "' (override that path, or pick another name)");
                    }
                }
            }
        }

        private static void CheckTuningPatch(PackageSnapshot package, IContentSource baseSource,
            List<string> errors, List<string> warnings)
        {
            // A tuning patch is optional.
            if (!package.Contains("system/tuning.patch.json"))
            {
                return;
            }
            JObject patch;
            try
            {
                // The patch is parsed with MaxModeHudKeys as its depth limit.
                patch = GameTypeManifest.ParseObject(package.GetText("system/tuning.patch.json"),
                    MaxModeHudKeys);
            }
            catch (Exception e)
            {
                errors.Add("system/tuning.patch.json is not valid JSON: " + e.Message);
                return;
            }
            JObject baseTuning;
            try
            {
                // Without a readable base tuning file the patch can't be checked, so this is
                // reported as an error against the package.
                baseTuning = JObject.Parse(baseSource.ReadText("system/tuning.json"));
            }
            catch (Exception)
            {
                errors.Add("base content has no readable system/tuning.json");
                return;
            }
            // The limits file is optional; when it is absent, TuningLimits.None is used.
            TuningLimits limits = baseSource.Exists("system/tuning.limits.json")
                ? TuningLimits.Parse(baseSource.ReadText("system/tuning.limits.json"), null)
                : TuningLimits.None;
            // Apply is given the base tuning, the patch and the limits, and adds its own errors
            // and warnings to the lists.
            TuningPatch.Apply(baseTuning, patch, limits, errors, warnings);
        }

        /// <summary>A texture must be one of this game type's images or base art the
        /// server has (see <see cref="TextureKeys"/>).</summary>
        private static void CheckTextureReferences(PackageSnapshot package,
            HashSet<string> own, ICollection<string> knownBase, List<string> errors)
        {
            // Only JSON files of the Content kind are searched for texture names.
            foreach (string path in package.Paths)
            {
                if (!path.EndsWith(".json", StringComparison.Ordinal)
                    || PackageRules.KindOf(path) != PackageFileKind.Content)
                {
                    continue;
                }
                JObject doc;
                try
                {
                    doc = GameTypeManifest.ParseObject(package.GetText(path),
                        MaxModeHudKeys);
                }
                catch (Exception)
                {
                    // A file that fails to parse is skipped here without an error of its own.
                    continue;
                }
                foreach (string key in TextureKeys(doc))
                {
                    // With knownBase null, base art is unknown and every name is accepted. The own
                    // set ignores case; knownBase uses whatever comparison its collection has.
                    if (own.Contains(key) || knownBase == null || knownBase.Contains(key))
                    {
                        continue;
                    }
                    errors.Add(path + " names the texture '" + key
                        + "', which is neither one of the game type's images (sprites/"
                        + key.ToLowerInvariant() + ".png) nor base art");
                }
            }
        }

        /// <summary>The textures a content file names: the "texture" of its "sprite" and
        /// "overlay", and its "background", "foreground" and "filler".</summary>
        public static IEnumerable<string> TextureKeys(JObject doc)
        {
            // For "sprite" and "overlay", the field must be an object whose "texture" is a string.
            foreach (string field in new[] { "sprite", "overlay" })
            {
                if (doc[field] is JObject part && part["texture"]?.Type == JTokenType.String)
                {
                    yield return part.Value<string>("texture");
                }
            }
            foreach (string field in new[] { "background", "foreground", "filler" })
            {
                // Non-string values are ignored without an error. Because this is an iterator,
                // nothing is read until the caller enumerates it.
                if (doc[field]?.Type == JTokenType.String)
                {
                    yield return doc.Value<string>(field);
                }
            }
        }

        /// <summary>
        /// Checks the avatar model files: each must parse and pass its own kind's check,
        /// and a model that names nothing in base content or the game type is warned of.
        /// </summary>
        private static void CheckModels(PackageSnapshot package, IContentSource baseSource,
            PackageLimits limits, List<string> errors, List<string> warnings)
        {
            // With no model files there is nothing to check.
            if (package.ModelPaths.Count == 0)
            {
                return;
            }
            // The model files that parsed and passed, by path.
            var docs = new Dictionary<string, JObject>(StringComparer.Ordinal);
            foreach (string path in package.ModelPaths)
            {
                // Paths that TrySplit can't split into kind and id are skipped without an error.
                if (!ModelFiles.TrySplit(path, out string kind, out string id))
                {
                    continue;
                }
                JObject doc;
                try
                {
                    doc = GameTypeManifest.ParseObject(package.GetText(path),
                        limits.MaxJsonDepth);
                }
                catch (Exception e)
                {
                    errors.Add(path + " is not valid JSON: " + e.Message);
                    continue;
                }
                // Only files with no problems go into docs. An arena dressing that fails its check
                // therefore adds no names to dressed.
                List<string> problems = ModelFiles.Check(kind, doc);
                foreach (string problem in problems)
                {
                    errors.Add(path + ": " + problem);
                }
                if (problems.Count == 0)
                {
                    docs[path] = doc;
                }
            }

            // Package and base content are combined so that ids from either side count.
            IContentSource content = ContentSources.ForGameType(baseSource, package);
            // These ids are file names without their extension; subfolders are ignored.
            var classes = FileIds(content, "classes");
            var actors = FileIds(content, "actors");
            var statuses = FileIds(content, "statuses");
            var arenas = FileIds(content, "arenas");
            // Effect ids are the property names inside each effects file, not the file names.
            // Effects files that fail to parse are ignored.
            var effects = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string file in content.List("effects", ".json", true))
            {
                try
                {
                    foreach (JProperty entry in GameTypeManifest
                        .ParseObject(content.ReadText(file), limits.MaxJsonDepth).Properties())
                    {
                        effects.Add(entry.Name);
                    }
                }
                catch (Exception)
                {
                }
            }

            // The models the arena dressings (view3d/arenas/<arena>.json) name.
            var dressed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Only arena dressing files add to the set of dressed models.
            foreach (KeyValuePair<string, JObject> file in docs)
            {
                if (!file.Key.StartsWith("view3d/arenas/", StringComparison.Ordinal))
                {
                    continue;
                }
                foreach (string field in new[] { "objects", "decor" })
                {
                    if (!(file.Value[field] is JArray dressings))
                    {
                        continue;
                    }
                    foreach (JToken entry in dressings)
                    {
                        // Entries that are not objects, or whose "model" is not a string, are
                        // ignored.
                        if (entry is JObject dressing && dressing["model"]?.Type
                            == JTokenType.String)
                        {
                            dressed.Add((string)dressing["model"]);
                        }
                    }
                }
            }

            // This pass covers every model path, including ones that failed their check above. It
            // only ever adds warnings.
            foreach (string path in package.ModelPaths)
            {
                if (!ModelFiles.TrySplit(path, out string kind, out string id))
                {
                    continue;
                }
                switch (kind)
                {
                    case "fighters":
                        if (!classes.Contains(id))
                        {
                            warnings.Add(path + ": there is no class '" + id + "' in "
                                + "base content or the game type, so the model never "
                                + "shows");
                        }
                        break;
                    case "poses":
                    {
                        // A fighter counts as known if the package has its fighter model file, or
                        // if base content has classes/<id>.json.
                        bool fighterKnown = (ModelFiles.PathOf("fighters", id) is string fp
                            && package.Contains(fp))
                            || baseSource.Exists("classes/" + id + ".json");
                        // A missing class takes precedence, so at most one warning is added per
                        // poses file.
                        if (!classes.Contains(id))
                        {
                            warnings.Add(path + ": there is no class '" + id
                                + "' in base content or the game type, so the poses "
                                + "are never used");
                        }
                        else if (!fighterKnown)
                        {
                            warnings.Add(path + ": there is no fighter model for '" + id
                                + "' (view3d/fighters/" + id + ".json), so the "
                                + "poses are never used");
                        }
                        break;
                    }
                    case "actors":
                        // An actor model is also accepted when any dressing names it, even with no
                        // actor file.
                        if (!actors.Contains(id) && !dressed.Contains(id))
                        {
                            warnings.Add(path + ": there is no actor '" + id + "' in base "
                                + "content or the game type, and none of its arena "
                                + "dressings names it (fine if it replaces one of the "
                                + "game's own scenery models)");
                        }
                        break;
                    case "statuses":
                        if (!statuses.Contains(id))
                        {
                            warnings.Add(path + ": there is no status '" + id + "' in base "
                                + "content or the game type, so the model never shows");
                        }
                        break;
                    case "effects":
                        if (!effects.Contains(id))
                        {
                            warnings.Add(path + ": there is no effect '" + id + "' in base "
                                + "content or the game type (effects/*.json), so the "
                                + "model never shows");
                        }
                        break;
                    // An arena dressing is warned of only when there is no arenas/<id>.json file
                    // in either source.
                    case "arenas":
                        if (!arenas.Contains(id))
                        {
                            warnings.Add(path + ": there is no arena '" + id + "' in base "
                                + "content or the game type, so the dressing is never "
                                + "used");
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Collects file names without extension, compared without case, from every JSON file List
        /// returns for the folder.
        /// </summary>
        private static HashSet<string> FileIds(IContentSource source, string folder)
        {
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string file in source.List(folder, ".json", true))
            {
                ids.Add(Path.GetFileNameWithoutExtension(file));
            }
            return ids;
        }

        /// <summary>Runs the game type through the server's own load and smoke test.</summary>
        private static void LoadAndSmoke(PackageSnapshot package, IContentSource baseSource,
            ValidationLevel level, ValidationOptions options, ValidationReport report)
        {
            // The same combined source as in CheckModels, so the package's files win over base
            // content.
            IContentSource content = ContentSources.ForGameType(baseSource, package);
            // Without a log in the options, a new CollectingLuaLog receives the Lua output.
            ILuaLog log = options.Log ?? new CollectingLuaLog();

            // Every file is parsed; only the errors of this load are reported.
            ContentDatabase presentation = ContentDatabase.Load(new ContentLoadOptions
            {
                Source = content,
                Mode = ContentLoadMode.Presentation,
                Log = log,
            });
            // Only errors from the presentation load are kept. Its warnings are dropped, and the
            // full load below reports its own.
            foreach (ContentIssue issue in presentation.Report.Issues)
            {
                if (issue.Severity == IssueSeverity.Error)
                {
                    report.Error(issue.Message);
                }
            }

            // Then the scripts too.
            var full = ContentDatabase.Load(new ContentLoadOptions
            {
                Source = content,
                Mode = ContentLoadMode.Full,
                Limits = options.LuaLimits ?? LuaLimits.Default,
                Log = log,
            });
            // The full load also runs the scripts, within the given Lua limits or
            // LuaLimits.Default. Its errors and warnings both go into the report.
            foreach (ContentIssue issue in full.Report.Issues)
            {
                if (issue.Severity == IssueSeverity.Error)
                {
                    report.Error(issue.Message);
                }
                else
                {
                    report.Warning(issue.Message);
                }
            }
            // Scripts stopped during loading count as an error, even if the load reported no issue
            // for it.
            if (full.Lua.Health.Faulted)
            {
                report.Error("the scripts were stopped while loading: "
                    + full.Lua.Health.Fault);
            }

            // These can be answered without a fight.
            if (!report.Accepted)
            {
                // Once either load has made the report not accepted, the checks on classes, arenas
                // and tuning are skipped.
                return;
            }

            // Only playable combatant classes need a HUD layout or a description.
            foreach (ClassJson c in full.Fighters.AllJson.Where(
                c => c.playable && !c.nonCombatant))
            {
                if (!full.Huds.ContainsKey(c.id) && string.IsNullOrEmpty(c.description))
                {
                    report.Error("class '" + c.id
                        + "' has neither a HUD layout (huds/" + c.id + ".json) nor a description");
                }
            }

            foreach (ArenaJson a in full.Arenas.All)
            {
                foreach (ArenaObjectJson o in a.objects ?? Array.Empty<ArenaObjectJson>())
                {
                    // An arena object whose actor is empty or unknown is an error. An empty name
                    // shows as '' in the message.
                    if (string.IsNullOrEmpty(o.actor) || full.GetActor(o.actor) == null)
                    {
                        report.Error("arena '" + a.id + "' places '" + o.actor
                            + "', which is not an actor");
                    }
                }
            }

            // The type needs at least one playable, combatant class.
            if (!full.Fighters.AllJson.Any(c => c.playable && !c.nonCombatant))
            {
                report.Error("no class can be played");
            }
            // The type needs at least one selectable arena.
            if (!full.Arenas.All.Any(a => a.selectable))
            {
                report.Error("no arena can be picked");
            }

            // The tuning as patched by the type must stay within the limits.
            foreach (string problem in full.TuningLimits.Violations(full.Tuning))
            {
                // The tuning as patched is checked against the limits that the full load read.
                report.Error("tuning: " + problem);
            }

            // An optional hook that gets the loaded database and returns error strings to add.
            if (options.ExtraChecks != null)
            {
                foreach (string error in options.ExtraChecks(full))
                {
                    report.Error(error);
                }
            }

            // The smoke test runs only at Simulation level, and only when every earlier check left
            // the report accepted.
            if (!report.Accepted || level < ValidationLevel.Simulation)
            {
                return;
            }

            // The smoke result is kept on the report, and each of its problems is also added as an
            // error.
            report.Smoke = ContentSmokeTest.Run(full, options.Smoke);
            foreach (string problem in report.Smoke.Problems)
            {
                report.Error("smoke test: " + problem);
            }
        }
    }
}
