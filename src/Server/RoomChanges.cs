/*
 * Builds the list of readable lines that tell a room what one person's change to its settings did.
 * Describe first writes a game-type line and that type's own change lines when the game type
 * differs, then collects one line per differing setting from SettingItems and hands them to Add
 * under a heading naming who made the change. SettingItems shows a number only when the mode now
 * in force reads it. Unset mode numbers are filled from the map's tuning or a setting's default,
 * so two rooms that both leave a value unset compare equal.
 */
using NoQuarter.Scripting;
using NoQuarter.Model;
using NoQuarter.Net;
using System.Globalization;
using System.Collections.Generic;
using System;
using static NoQuarter.Scripting.ChangeLines;

namespace NoQuarter.Server
{

    public static class RoomChanges
    {
        public static List<string> Describe(string who, in RoomSettings before, ContentDatabase beforeDb, in RoomSettings after, ContentDatabase afterDb, PasswordMode password = PasswordMode.Keep)
        {
            List<string> items = new List<string>();
            // The content databases are compared only when the settings name a different game
            // type; otherwise no game-type line is written at all.
            if (before.GameType != after.GameType)
            {
                GameTypeChanges changes = GameTypeChanges.Between(beforeDb, afterDb);
                // The note that nothing that plays changed is added when the two packages'
                // differences come back empty.
                items.Add(TypeLine(who, beforeDb, afterDb, changes.IsEmpty));
                items.AddRange(changes.Lines());
            }
            Add(items, who + " changed the settings", SettingItems(in before, beforeDb, in after, afterDb, password), int.MaxValue);
            return items;
        }

        private static string TypeLine(string who, ContentDatabase beforeDb, ContentDatabase afterDb, bool same)
        {
            GameTypeManifest before = beforeDb?.Package?.Manifest;
            GameTypeManifest after = afterDb?.Package?.Manifest;
            string note = same ? " Nothing that plays changed." : "";
            // The same id, compared ignoring case, with the same map hash counts as an update of
            // one game type rather than a switch to another.
            if (before != null && after != null && string.Equals(before.Id, after.Id, StringComparison.OrdinalIgnoreCase) && before.Map?.Hash == after.Map?.Hash)
            {
                // A version pair is shown only when the cleaned versions differ and the new one is
                // not blank: "1.0" to "1.1" gives " (1.0 → 1.1)", and a blank old version is shown
                // as "?".
                string versions = Clean(before.Version) != Clean(after.Version) && Clean(after.Version).Length > 0 ? $" ({Version(before)} → {Version(after)})" : "";
                return $"{who} updated {Name(after)}{versions}.{note}";
            }
            string author = after != null && Clean(after.Author).Length > 0 ? " by " + Clean(after.Author) : "";
            string version = after != null && Clean(after.Version).Length > 0 ? " " + Clean(after.Version) : "";
            // A missing manifest on either side is named "Standard"; only the new side carries its
            // version and author, as in "Standard → Siege 1.1 by Someone".
            return $"{who} changed the game type: {(before == null ? "Standard" : Name(before))} → {(after == null ? "Standard" : Name(after) + version + author)}.{note}";
        }

        private static string Name(GameTypeManifest m) { return Clean(m.Name).Length > 0 ? Clean(m.Name) : "a game type"; }

        private static string Version(GameTypeManifest m) { return Clean(m.Version).Length > 0 ? Clean(m.Version) : "?"; }

        private static string Clean(string text) { return (text ?? "").Trim(); }

        private static List<string> SettingItems(in RoomSettings a, ContentDatabase da, in RoomSettings b, ContentDatabase db, PasswordMode password)
        {
            List<string> items = new List<string>();
            if (Clean(a.Name) != Clean(b.Name)) items.Add($"Name \"{Clean(a.Name)}\" → \"{Clean(b.Name)}\"");
            // The password is never compared here; the caller's mode alone decides whether a
            // password line appears.
            if (password == PasswordMode.Set) items.Add("a password set"); else if (password == PasswordMode.Clear) items.Add("the password removed");

            string arenaWas = ArenaName(da, a.ArenaId), arenaNow = ArenaName(db, b.ArenaId);
            // Ids are also compared, so a switch between two arenas that share a display name is
            // still reported.
            if (arenaWas != arenaNow || !string.Equals(a.ArenaId, b.ArenaId, StringComparison.OrdinalIgnoreCase)) items.Add("Arena " + arenaWas + " → " + arenaNow);

            RoomMode was = RoomModes.From(da, a.MatchType, a.CustomMode);
            RoomMode now = RoomModes.From(db, b.MatchType, b.CustomMode);
            // Null and empty custom modes count as the same, and case is ignored.
            bool sameMode = a.MatchType == b.MatchType && string.Equals(a.CustomMode ?? "", b.CustomMode ?? "", StringComparison.OrdinalIgnoreCase);
            if (!sameMode) items.Add("Match Type " + was.DisplayName + " → " + now.DisplayName);

            // Each number the new mode reads is listed, and only when the new mode reads it.
            ModeDef custom = now.Custom;
            // Score to Win is skipped when FixedTeams reports 1 for the new mode.
            if (MatchModes.FixedTeams(now.Type, custom) != 1) Number(items, "Score to Win", a.ScoreToWin, b.ScoreToWin);
            if (now.Type == MatchType.Rounds) Switch(items, "Round Wins", a.Mode.RoundWins > 0, b.Mode.RoundWins > 0);
            if (now.Type == MatchType.Rounds || now.Type == MatchType.Stock || (custom != null && custom.UsesLives && custom.RoundLives == 0)) Number(items, "Lives", a.Lives, b.Lives);
            // A custom mode that uses lives with exactly one life per round has no respawn line;
            // otherwise the label depends on whether the new mode respawns in waves.
            if (custom == null || !custom.UsesLives || custom.RoundLives != 1) Number(items, MatchModes.RespawnsInWaves(now.Type, custom) ? "Respawn Wave" : "Respawn Time", a.RespawnSeconds, b.RespawnSeconds, " s");
            // Mode settings are read by slot index from the new mode's list, so they are compared
            // only when both sides are the same mode.
            if (sameMode && custom != null) ModeSettings(items, in a, da, in b, db, db != null ? db.Modes.GetJson(custom.Id) : null);
            if (now.Type == MatchType.Rounds || now.Type == MatchType.Stock || (custom != null && custom.UsesLives && custom.DeathRing))
            {
                Text(items, "Sudden Death", RingAfter(a.Mode.RingAfterSeconds, da), RingAfter(b.Mode.RingAfterSeconds, db));
                // Close time tuning is scaled by 1/60, so 3600 becomes 60 s; with no tuning the
                // fallback is 60.
                Number(items, "Ring Closes In", Or(a.Mode.RingCloseSeconds, Tuned(da, "death_ring", "close_time", 1f / 60f, 60)), Or(b.Mode.RingCloseSeconds, Tuned(db, "death_ring", "close_time", 1f / 60f, 60)), " s");
                Number(items, "Ring Damage", Or(a.Mode.RingDamagePerSecond, Tuned(da, "death_ring", "damage_per_second", 1, 30)), Or(b.Mode.RingDamagePerSecond, Tuned(db, "death_ring", "damage_per_second", 1, 30)), "/s");
            }

            Number(items, "Players", a.MaxPlayers, b.MaxPlayers);
            Switch(items, "Allow Spectators", a.AllowSpectators, b.AllowSpectators);
            Switch(items, "Require All Ready", a.RequireAllReady, b.RequireAllReady);
            // Each side's mount rule is judged by its own match type and custom mode, so switching
            // modes alone can turn mounts on or off.
            bool wasMounts = MatchModes.AllowsMount(was.Type, in a.Mode, was.Custom), nowMounts = MatchModes.AllowsMount(now.Type, in b.Mode, custom);
            Switch(items, "Allow Mounts", wasMounts, nowMounts);
            if (nowMounts)
            {
                // A speed multiplier tuning of 1.5 becomes 150%; with no tuning the default is
                // 200.
                Number(items, "Mount Speed", Or(a.Mode.MountSpeedPercent, Tuned(da, "mount", "speed_multiplier", 100f, 200)), Or(b.Mode.MountSpeedPercent, Tuned(db, "mount", "speed_multiplier", 100f, 200)), "%");
                Text(items, "Mount Cast", MountCast(a.Mode.MountCastTicks, da), MountCast(b.Mode.MountCastTicks, db));
            }
            Text(items, "Max Zoom Out", ModeTuning.ZoomText(a.Mode.ZoomLimitTenths), ModeTuning.ZoomText(b.Mode.ZoomLimitTenths));
            Switch(items, "Fog of War", a.Mode.FogOfWar, b.Mode.FogOfWar);
            if (b.Mode.FogOfWar) { Number(items, "Cone Angle", a.Mode.FogDegrees, b.Mode.FogDegrees, "°"); Number(items, "Cone Length", a.Mode.FogLength, b.Mode.FogLength, " px"); }
            Switch(items, "Friendly Fire", a.Mode.FriendlyFireOn, b.Mode.FriendlyFireOn);
            if (b.Mode.FriendlyFireOn) Number(items, "Friendly Damage", a.Mode.FriendlyFireDamage, b.Mode.FriendlyFireDamage, "%");
            // When the hit pause was off before, the pauses are compared against a default with it on.
            Switch(items, "Hit Pause", a.Mode.HitPauseOn, b.Mode.HitPauseOn);
            if (b.Mode.HitPauseOn)
            {
                // Only pauses are listed when hit pause is now on; turning it off is reported by
                // the switch line alone.
                ModeTuning before = a.Mode.HitPauseOn ? a.Mode : new ModeTuning { HitPause = 1 };
                Text(items, "Ranged Pause", Frames(before.RangedPause), Frames(b.Mode.RangedPause));
                Text(items, "Melee Pause", Frames(before.MeleePause), Frames(b.Mode.MeleePause));
                Text(items, "Attacker Pause", Frames(before.AttackerPause), Frames(b.Mode.AttackerPause));
            }
            return items;
        }

        // A mode's own numbers, by the names the mode gave them; an unset value falls back to its default.
        private static void ModeSettings(List<string> items, in RoomSettings a, ContentDatabase da, in RoomSettings b, ContentDatabase db, ModeJson json)
        {
            ModeSettingJson[] settings = json?.settings;
            if (settings == null) return;
            // At most the first eight settings are compared, whatever the mode lists.
            for (int n = 0; n < settings.Length && n < 8; n++)
            {
                ModeSettingJson setting = settings[n];
                // A stored value of 0 or less means unset: it falls back to the database's
                // default, or to the setting's minimum when there is no database.
                int wasValue = a.Mode.Setting(n) > 0 ? a.Mode.Setting(n) : da?.SettingDefault(setting) ?? setting.min;
                int nowValue = b.Mode.Setting(n) > 0 ? b.Mode.Setting(n) : db?.SettingDefault(setting) ?? setting.min;
                // A blank label falls back to the setting's id, and both values pass through the
                // setting's own formatting.
                Text(items, string.IsNullOrWhiteSpace(setting.label) ? setting.id : setting.label.Trim(), setting.Shown(wasValue), setting.Shown(nowValue));
            }
        }

        /// <summary>
        /// Numbers use the invariant culture, giving lines such as "Players 8 → 12" or "Ring Damage
        /// 30/s → 45/s".
        /// </summary>
        private static void Number(List<string> items, string label, int was, int now, string unit = "") { if (was != now) items.Add($"{label} {was.ToString(CultureInfo.InvariantCulture)}{unit} → {now.ToString(CultureInfo.InvariantCulture)}{unit}"); }

        private static void Text(List<string> items, string label, string was, string now) { if (was != now) items.Add($"{label} {was} → {now}"); }

        /// <summary>
        /// Only the new state is shown, as "Fog of War on" or "Fog of War off".
        /// </summary>
        private static void Switch(List<string> items, string label, bool was, bool now) { if (was != now) items.Add(label + (now ? " on" : " off")); }

        /// <summary>
        /// With no database, no arena or a blank display name, the raw id is shown, and an empty
        /// string for a null id.
        /// </summary>
        private static string ArenaName(ContentDatabase db, string id) { ArenaJson arena = db?.Arenas.Get(id ?? ""); return arena != null && !string.IsNullOrWhiteSpace(arena.displayName) ? arena.displayName.Trim() : id ?? ""; }

        // The match's own number, or the map's when the match has not set one.
        private static int Or(int set, int content) { return set > 0 ? set : content; }

        // A number as whole units, from the map's own tuning.
        private static int Tuned(ContentDatabase db, string section, string key, float scale, int fallback)
        {
            float? value = db?.GetTuning(section, key);
            // Math.Round rounds halves to even, so 2.5 becomes 2; a missing database or tuning key
            // gives the fallback unchanged.
            return value == null ? fallback : (int)Math.Round(value.Value * scale);
        }

        // When the ring comes: a number of seconds, "off", or the map's own start time.
        private static string RingAfter(int set, ContentDatabase db)
        {
            // A setting of 601 or more means off; 1 to 600 is taken as seconds; 0 uses the
            // start_time tuning divided by 60, so 5400 shows "90 s", and a negative or missing
            // start time shows "off".
            int seconds = set >= 601 ? 0 : set > 0 ? set : db?.GetTuning("death_ring", "start_time") is float content && content >= 0 ? (int)Math.Round(content / 60f) : 0;
            return seconds == 0 ? "off" : seconds + " s";
        }

        // The mount cast time, in tenths of a second.
        private static string MountCast(int set, ContentDatabase db)
        {
            // Ticks are divided by 6 and rounded to tenths: 45 ticks gives 7.5, which rounds to 8
            // and shows "0.8 s"; an unset cast uses the tuning with a fallback of 60, shown as
            // "1.0 s", and 3 ticks or fewer round to "instant".
            int whole = (int)Math.Round(((set > 0 ? set : Tuned(db, "mount", "cast_time", 1f, 60)) / 6.0));
            return whole == 0 ? "instant" : (whole / 10f).ToString("0.0", CultureInfo.InvariantCulture) + " s";
        }

        // A pause in ticks, shown as frames.
        private static string Frames(int ticks) { return ticks == 0 ? "off" : ticks == 1 ? "1 frame" : ticks + " frames"; }
    }
}
