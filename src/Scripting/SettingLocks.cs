/*
 * Turns a "lock" JSON object into fixed room settings, merges a game type's locks with a mode's,
 * and writes them back out. Parse checks each entry with the Name, Int and Bool helpers; a bad
 * entry adds an error to the caller's list and stays unset. For starts from the game type's locks
 * and lets the mode's parsed lock fill only the fields the game type leaves null. ApplyTo copies
 * locked mode settings into tuning slots, and ToJson writes out the set entries under the keys
 * Parse reads.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using NoQuarter.Model;
using NoQuarter.Net;

namespace NoQuarter.Scripting
{
    /// <summary>
    /// Room settings a game type (gametype.json "lock") or a mode (its own "lock") fixes: a room
    /// playing it holds these values whatever the host picks. Unset entries are null.
    /// </summary>
    public sealed class SettingLocks
    {
        public string Mode;
        public string Arena;
        /// <summary>
        /// Null means the setting is not locked; when a value comes through Parse, it has been
        /// checked against the matching Limits range.
        /// </summary>
        public int? ScoreToWin, Lives, RespawnSeconds, MaxPlayers, Teams;
        public bool? Spectators, RequireAllReady;
        /// <summary>A content mode's own settings, by setting id.</summary>
        public readonly Dictionary<string, int> Settings = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Counts the settings dictionary too, so a lock holding only mode settings is not empty.
        /// </summary>
        public bool IsEmpty => Mode == null && Arena == null && ScoreToWin == null && Lives == null && RespawnSeconds == null
            && MaxPlayers == null && Teams == null && Spectators == null && RequireAllReady == null && Settings.Count == 0;

        /// <summary>The built-in type a mode key names (rounds, stock, deathmatch), or null.</summary>
        public static MatchType? BuiltInMode(string key) =>
            MatchModes.FromKey(key) is MatchType type && type != MatchType.Free ? type : null;

        /// <summary>The locks in a "lock" object; each entry that is wrong adds an error and is left out.</summary>
        public static SettingLocks Parse(JObject o, string path, List<string> errors)
        {
            var locks = new SettingLocks();
            // A missing lock object gives empty locks and adds no errors.
            if (o == null) return locks;
            foreach (var p in o.Properties())
            {
                // Every error message starts with this prefix: a path "modes/x.json" and the key
                // "lives" give "modes/x.json: lock 'lives'".
                string where = path + ": lock '" + p.Name + "'";
                switch (p.Name)
                {
                    // Mode and arena ids are only checked for length here; nothing looks them up
                    // in the content.
                    case "mode": locks.Mode = Name(p.Value, 24, where, errors); break;
                    case "arena": locks.Arena = Name(p.Value, 32, where, errors); break;
                    case "scoreToWin": locks.ScoreToWin = Int(p.Value, Limits.MinScoreToWin, Limits.MaxScoreToWin, where, errors); break;
                    case "lives": locks.Lives = Int(p.Value, Limits.MinLives, Limits.MaxLives, where, errors); break;
                    case "respawnSeconds": locks.RespawnSeconds = Int(p.Value, Limits.MinRespawnSeconds, Limits.MaxRespawnSeconds, where, errors); break;
                    case "maxPlayers": locks.MaxPlayers = Int(p.Value, Limits.MinRoomPlayers, Limits.MaxRoomPlayers, where, errors); break;
                    case "teams": locks.Teams = Int(p.Value, Limits.MinTeams, Limits.MaxTeams, where, errors); break;
                    case "spectators": locks.Spectators = Bool(p.Value, where, errors); break;
                    case "requireAllReady": locks.RequireAllReady = Bool(p.Value, where, errors); break;
                    case "settings":
                        // A non-object "settings" adds one error; inside it, each value must be an
                        // integer from 1 to MaxSettingValue, and bad values are skipped while the
                        // valid ones are kept.
                        if (!(p.Value is JObject settings)) { errors.Add(where + " must be an object of setting ids and values"); break; }
                        foreach (var s in settings.Properties())
                            if (Int(s.Value, 1, ContentDatabase.ModeLoader.MaxSettingValue, path + ": lock 'settings." + s.Name + "'", errors) is int v)
                                locks.Settings[s.Name] = v;
                        break;
                    // Any key that is not listed above is reported and ignored.
                    default: errors.Add(where + " is not a setting that can be locked"); break;
                }
            }
            return locks;
        }

        /// <summary>The locks a room playing <paramref name="mode"/> (null for a built-in one) of this game type
        /// holds: the game type's, with the mode's own filling in what it leaves open.</summary>
        public static SettingLocks For(GameTypeManifest manifest, ModeJson mode)
        {
            // When the mode has no lock, this very object is returned, and that is the manifest's
            // own object if the manifest has one; a caller that changes it changes the manifest's
            // locks.
            var own = manifest?.Locks ?? new SettingLocks();
            if (mode?.@lock == null) return own;
            // Errors in the mode's lock go into a list that is thrown away, so a bad entry here is
            // just left out.
            var locks = Parse(mode.@lock, mode.path ?? "modes/" + mode.id + ".json", new List<string>());
            // The mode lock always comes from the game type; a mode's own "mode" entry is dropped
            // even when the game type sets none.
            locks.Mode = own.Mode;
            // The game type wins each field: a game type with Lives null and a mode with 3 gives
            // 3, and a game type with 5 gives 5.
            locks.Arena = own.Arena ?? locks.Arena;
            locks.ScoreToWin = own.ScoreToWin ?? locks.ScoreToWin;
            locks.Lives = own.Lives ?? locks.Lives;
            locks.RespawnSeconds = own.RespawnSeconds ?? locks.RespawnSeconds;
            locks.MaxPlayers = own.MaxPlayers ?? locks.MaxPlayers;
            locks.Teams = own.Teams ?? locks.Teams;
            locks.Spectators = own.Spectators ?? locks.Spectators;
            locks.RequireAllReady = own.RequireAllReady ?? locks.RequireAllReady;
            // When both lock the same setting id, the game type's value overwrites the mode's.
            foreach (var s in own.Settings) locks.Settings[s.Key] = s.Value;
            return locks;
        }

        /// <summary>Puts the locked settings into their slots of the mode's tuning.</summary>
        public void ApplyTo(ref ModeTuning tuning, ModeJson mode)
        {
            var declared = mode?.settings;
            if (declared == null) return;
            // Declared index i is the tuning slot; declarations past MaxSettings, and locks on ids
            // the mode does not declare, are never applied.
            for (int i = 0; i < declared.Length && i < ModeTuning.MaxSettings; i++)
                if (declared[i] != null && declared[i].id != null && Settings.TryGetValue(declared[i].id, out int value))
                    tuning.SetSetting(i, value);
        }

        public JObject ToJson()
        {
            var json = new JObject();
            if (Mode != null) json["mode"] = Mode;
            if (Arena != null) json["arena"] = Arena;
            if (ScoreToWin != null) json["scoreToWin"] = ScoreToWin.Value;
            if (Lives != null) json["lives"] = Lives.Value;
            if (RespawnSeconds != null) json["respawnSeconds"] = RespawnSeconds.Value;
            if (MaxPlayers != null) json["maxPlayers"] = MaxPlayers.Value;
            if (Teams != null) json["teams"] = Teams.Value;
            if (Spectators != null) json["spectators"] = Spectators.Value;
            if (RequireAllReady != null) json["requireAllReady"] = RequireAllReady.Value;
            if (Settings.Count > 0)
            {
                var settings = new JObject();
                foreach (var s in Settings) settings[s.Key] = s.Value;
                json["settings"] = settings;
            }
            return json;
        }

        static string Name(JToken t, int max, string where, List<string> errors)
        {
            // Non-string tokens and empty strings both fail and add an error.
            string s = t.Type == JTokenType.String ? (string)t : null;
            if (s != null && s.Length > 0 && s.Length <= max) return s;
            errors.Add(where + " must be an id of 1-" + max + " characters");
            return null;
        }

        static int? Int(JToken t, int min, int max, string where, List<string> errors)
        {
            // The value is compared as a long before it is read as an int, so an integer too big
            // for int fails the range check rather than being converted; 3.0 is a Float token and
            // fails.
            if (t.Type == JTokenType.Integer && t.Value<long>() >= min && t.Value<long>() <= max) return t.Value<int>();
            errors.Add(where + " must be a whole number " + min + "-" + max);
            return null;
        }

        static bool? Bool(JToken t, string where, List<string> errors)
        {
            // Only JSON booleans pass; the string "true" fails.
            if (t.Type == JTokenType.Boolean) return t.Value<bool>();
            errors.Add(where + " must be true or false");
            return null;
        }
    }
}
