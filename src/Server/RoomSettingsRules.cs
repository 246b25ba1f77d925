using System;
using NoQuarter.Model;
using NoQuarter.Net;
using NoQuarter.Scripting;

namespace NoQuarter.Server
{
    // The pure part of every settings change: turning a proposal into one the
    // room will hold. No room state, no I/O.
    public static class RoomSettingsRules
    {
        public static string Normalize(ref RoomSettings settings, GameTypeContent content, BadWords badWords, int playersInRoom = 0)
        {
            // Locks go on before anything is checked, so a locked arena or mode is what gets
            // validated.
            ApplyLocks(ref settings, content.Database);
            var name = CollapseSpaces(settings.Name);
            if (name.Length == 0) return "The game needs a name.";
            if (badWords.Contains(name)) return "That game name isn't allowed.";
            // The requested arena id is resolved to the id the room stores, and that resolved id
            // is what is kept.
            var arenaId = content.SelectableArenaId(settings.ArenaId);
            if (arenaId == null)
            {
                // Say so rather than silently play on a different map from the one chosen.
                return "There is no arena '" + settings.ArenaId + "' on this server.";
            }

            var type = (MatchType)settings.MatchType;
            if (type == MatchType.Free) return "Pick a game mode.";
            var database = content.Database;
            var arena = database.Arenas.Get(arenaId);
            ModeDef mode = null;
            if (type == MatchType.Custom)
            {
                mode = database.GetMode(settings.CustomMode);
                if (mode == null)
                    return "There is no mode '" + settings.CustomMode + "' in " + content.GameType.Name + ".";
                if (!arena.SupportsCustom(mode.Id))
                    return content.ArenaName(arenaId) + " doesn't have " + mode.DisplayName + ".";
                settings.CustomMode = mode.Id;       // the wire form keeps no case variant
            }
            else
            {
                settings.CustomMode = "";            // no stray mode name past a built-in mode
                if (!arena.Supports(type))
                    return content.ArenaName(arenaId) + " doesn't have " + MatchModes.DisplayName(type) + ".";
            }
            // Lowering the cap below the current head count is refused rather than forcing anyone
            // out.
            if (settings.MaxPlayers < playersInRoom)
                return "There are already " + playersInRoom + " players in the game.";
            int fixedTeams = MatchModes.FixedTeams(type, mode);
            // A mode with fixed teams overrides the requested count; otherwise at least 2 teams.
            if (fixedTeams > 0) settings.TeamCount = fixedTeams;
            else if (settings.TeamCount < 2) settings.TeamCount = 2;
            // Tuning numbers the chosen content mode does not declare are reset, not
            // just clamped: a host cannot stash invisible state in the tuning.
            settings.Mode = ModeTuningWire.Clamped(settings.Mode);
            // Clamping happens first and HoldSettings runs after, so the declared ranges of the
            // content mode have the final say.
            settings.Mode = HoldSettings(settings.Mode, mode != null ? database.Modes.GetJson(mode.Id) : null);
            settings.Name = name;
            settings.ArenaId = arenaId;
            return null;
        }

        // Project the content's locks onto the settings before they are stored, so
        // the room only ever holds values the content allows. The mode lock has to
        // land first: the fixed mode decides which mode's locks apply.
        public static void ApplyLocks(ref RoomSettings settings, ContentDatabase db)
        {
            var manifest = db?.Package?.Manifest;
            if (manifest == null) return;
            var fixedMode = manifest.Locks.Mode;
            if (fixedMode != null)
            {
                var builtIn = SettingLocks.BuiltInMode(fixedMode);
                settings.MatchType = (int)(builtIn ?? MatchType.Custom);
                settings.CustomMode = builtIn == null ? fixedMode : "";
            }
            // The mode JSON is looked up after the mode lock, since the locked mode may have
            // changed MatchType and CustomMode.
            var modeJson = settings.MatchType == (int)MatchType.Custom
                ? db.Modes.GetJson(settings.CustomMode) : null;
            var locks = SettingLocks.For(manifest, modeJson);
            if (locks.IsEmpty) return;
            if (locks.Arena != null) settings.ArenaId = locks.Arena;
            if (locks.ScoreToWin != null) settings.ScoreToWin = locks.ScoreToWin.Value;
            if (locks.Lives != null) settings.Lives = locks.Lives.Value;
            if (locks.RespawnSeconds != null) settings.RespawnSeconds = locks.RespawnSeconds.Value;
            if (locks.MaxPlayers != null) settings.MaxPlayers = locks.MaxPlayers.Value;
            if (locks.Teams != null) settings.TeamCount = locks.Teams.Value;
            if (locks.Spectators != null) settings.AllowSpectators = locks.Spectators.Value;
            if (locks.RequireAllReady != null) settings.RequireAllReady = locks.RequireAllReady.Value;
            locks.ApplyTo(ref settings.Mode, modeJson);
        }

        // A host cannot park invisible settings in the tuning either: each of the
        // eight slots keeps a value only for a setting the content mode declares,
        // and only inside that declared range. Everything else is 0.
        public static ModeTuning HoldSettings(ModeTuning mode, ModeJson json)
        {
            var declared = json?.settings;
            for (int i = 0; i < 8; i++)
            {
                int value = mode.Setting(i);
                // A value of 0 or less always ends up 0; a positive value is clamped into the
                // declared min..max, e.g. 50 with range 1..10 becomes 10.
                if (declared == null || i >= declared.Length || value <= 0)
                    mode.SetSetting(i, 0);
                else mode.SetSetting(i, Math.Max(declared[i].min, Math.Min(declared[i].max, value)));
            }
            return mode;
        }

        private static string CollapseSpaces(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var normalized = new System.Text.StringBuilder(text.Length);
            bool pendingSpace = false;                       // one space between words, none at an edge
            string trimmed = text.Trim();
            for (int i = 0; i < trimmed.Length; i++)
            {
                char c = trimmed[i];
                // A run of whitespace of any kind becomes one space, e.g. "  a \t b " becomes "a
                // b".
                if (char.IsWhiteSpace(c)) { pendingSpace = true; continue; }
                if (pendingSpace) normalized.Append(' ');
                pendingSpace = false;
                normalized.Append(c);
            }
            return normalized.ToString();
        }
    }
}
