using System;
using System.Collections.Generic;
using System.Text;

namespace NoQuarter.Model
{
    /// <summary>The match type's round-format rules - one place that reads a type's shape, so the server and
    /// the game screen agree on how a match runs under each type.</summary>
    public static class MatchModes
    {
        /// <summary>The fewest teams a Clean Sweep needs.</summary>
        public const int CleanSweepMinTeams = 3;

        /// <summary>The wave clock's floor, in ticks.</summary>
        public const int MinWaveWaitTicks = 180;

        /// <summary>A mount cast's stock length, in ticks.</summary>
        public const int MountCastTicks = 60;

        /// <summary>Whether the type plays a mode's objectives - only Custom does.</summary>
        public static bool IsObjective(MatchType type)
        {
            return type == MatchType.Custom;
        }

        /// <summary>The team count a Custom ruleset fixes, clamped to 0..2; 0 on every built-in type.</summary>
        public static int FixedTeams(MatchType type, ModeDef custom = null)
        {
            if (type != MatchType.Custom || custom == null) return 0;
            // Teams of 5 gives 2; a negative count gives 0.
            return Math.Max(0, Math.Min(2, custom.Teams));
        }

        /// <summary>
        /// The team attacking after roundsPlayed rounds. A match to fewer than 2 keeps Red
        /// attacking throughout; otherwise sides swap at Halftime. To 5, rounds 0-3 have Red
        /// attacking and Blue from round 4; to 2, Red only in round 0.
        /// </summary>
        public static Team SideAttackers(int scoreToWin, int roundsPlayed)
        {
            return scoreToWin < 2 || roundsPlayed < Halftime(scoreToWin) ? Team.Red : Team.Blue;
        }

        /// <summary>The match's halftime, in rounds played: scoreToWin - 1 rounds in, never fewer than one.</summary>
        public static int Halftime(int scoreToWin)
        {
            // A scoreToWin of 1 or less still gives 1, so halftime is never round 0.
            return Math.Max(1, scoreToWin - 1);
        }

        /// <summary>Whether a ruleset lets its fighters mount when the lobby leaves it to the ruleset: every
        /// built-in type but Free, and a Custom ruleset by its own line (on without a ModeDef).</summary>
        public static bool MountsByDefault(MatchType type, ModeDef custom = null)
        {
            // Free is the one built-in type without mounts. A Custom match with no ModeDef mounts.
            if (type != MatchType.Custom) return type != MatchType.Free;
            return custom == null || custom.MountsByDefault;
        }

        /// <summary>Whether a ruleset's fighters may mount: the lobby's Mounts setting when it is on or off,
        /// else the ruleset's own default.</summary>
        public static bool AllowsMount(MatchType type, in ModeTuning mode, ModeDef custom = null)
        {
            // Only MountsOn forces mounting on and only MountsOff forces it off. Any other value,
            // 0 included, defers to MountsByDefault.
            return mode.Mounts == ModeTuning.MountsOn || (mode.Mounts != ModeTuning.MountsOff && MountsByDefault(type, custom));
        }

        /// <summary>Whether round wins keep the scoreboard: Rounds matches with a Round wins setting only.</summary>
        public static bool ScoresRoundWins(MatchType type, in ModeTuning mode)
        {
            return type == MatchType.Rounds && mode.RoundWins > 0;
        }

        /// <summary>Whether the clean sweep applies: Rounds matches with a Clean sweep setting only.</summary>
        public static bool CleanSweeps(MatchType type, in ModeTuning mode)
        {
            return type == MatchType.Rounds && mode.CleanSweep > 0;
        }

        /// <summary>Whether fallen fighters respawn in waves: only a Custom ruleset that says so.</summary>
        public static bool RespawnsInWaves(MatchType type, ModeDef custom = null)
        {
            return type == MatchType.Custom && custom != null && custom.Respawn == ModeRespawn.Waves;
        }

        /// <summary>Whether a ruleset's fallen fighters wait at their base: only a Custom ruleset that says so.</summary>
        public static bool GhostsWaitAtBase(MatchType type, ModeDef custom = null)
        {
            return type == MatchType.Custom && custom != null && custom.WaitAtBase;
        }

        /// <summary>A Custom ruleset's usual score (at least 1, and 1 without a ModeDef); 0 on every built-in type.</summary>
        public static int UsualScore(MatchType type, ModeDef custom = null)
        {
            if (type != MatchType.Custom) return 0;
            // A ModeDef UsualScore of 0 or below reads as 1.
            return custom != null ? Math.Max(1, custom.UsualScore) : 1;
        }

        /// <summary>The built-in rulesets in the lobby menu's order.</summary>
        public static IEnumerable<MatchType> MenuOrder
        {
            // Free and Custom are not listed.
            get { yield return MatchType.Deathmatch; yield return MatchType.Rounds; yield return MatchType.Stock; }
        }

        /// <summary>The ruleset's key: the built-in types keep theirs, a Custom ruleset is CustomKey, and
        /// anything else is "free".</summary>
        public static string Key(MatchType type)
        {
            switch (type)
            {
                case MatchType.Rounds: return "rounds";
                case MatchType.Stock: return "stock";
                case MatchType.Deathmatch: return "deathmatch";
                case MatchType.Custom: return CustomKey;
                // Any value not named above, Free included, maps to "free", which FromKey reads
                // back as Free.
                default: return "free";
            }
        }

        /// <summary>The key a Custom ruleset wears.</summary>
        public const string CustomKey = "custom";

        /// <summary>Keys a mode file may not claim: CustomKey and every key FromKey knows.</summary>
        public static bool IsReservedKey(string key)
        {
            // FromKey gives null for CustomKey, so it is checked apart. "free" is reserved through
            // FromKey.
            return key == CustomKey || FromKey(key).HasValue;
        }

        /// <summary>The ruleset a key names, or null for a key no built-in ruleset wears.</summary>
        public static MatchType? FromKey(string key)
        {
            switch (key)
            {
                case "rounds": return MatchType.Rounds;
                case "stock": return MatchType.Stock;
                case "deathmatch": return MatchType.Deathmatch;
                case "free": return MatchType.Free;
                default: return null;
            }
        }

        /// <summary>The ruleset's player-facing name.</summary>
        public static string DisplayName(MatchType type)
        {
            switch (type)
            {
                case MatchType.Rounds: return "Rounds";
                case MatchType.Stock: return "Stock";
                case MatchType.Deathmatch: return "Deathmatch";
                case MatchType.Custom: return "Custom Mode";
                default: return "Practice";
            }
        }

        /// <summary>The ruleset's name WITH its custom identity - a Custom match's ModeDef names it; otherwise
        /// the type's fixed name.</summary>
        public static string DisplayName(MatchType type, ModeDef custom)
        {
            // A Custom match without a ModeDef falls back to "Custom Mode".
            return type == MatchType.Custom && custom != null ? custom.DisplayName : DisplayName(type);
        }

        /// <summary>The mode id an old game-enum name maps to, or null if the name names no mode.</summary>
        public static string LegacyModeId(string enumName)
        {
            switch (enumName)
            {
                case "CaptureTheFlag": return "ctf";
                case "KingOfTheHill": return "koth";
                case "Domination": return "domination";
                case "Payload": return "payload";
                case "Bomb": return "bomb";
                default: return null;
            }
        }

        /// <summary>Whether a round-format wire value names a retired ruleset (4 to 8).</summary>
        public static bool IsRetired(int wireValue)
        {
            // Both ends are inclusive.
            return wireValue >= 4 && wireValue <= 8;
        }
    }

    /// <summary>Lobby-tunable game settings - one setting per field, 0 meaning that setting's default - plus
    /// MaxSettings mode-defined settings.</summary>
    public struct ModeTuning
    {
        /// <summary>Mounted speed, percent of stock; 0 = the default.</summary>
        public int MountSpeedPercent;
        /// <summary>Mount cast length in ticks; 0 = the default.</summary>
        public int MountCastTicks;
        /// <summary>Ring opens after this many seconds; 0 = the default.</summary>
        public int RingAfterSeconds;
        /// <summary>Ring closes within this many seconds after opening; 0 = the default.</summary>
        public int RingCloseSeconds;
        /// <summary>Ring damage per second; 0 = the default.</summary>
        public int RingDamagePerSecond;
        /// <summary>The RingAfterSeconds value at which the ring never opens.</summary>
        public const int RingNever = 601;
        /// <summary>Whether fighters may mount: 0 = the ruleset's default, MountsOn, MountsOff.</summary>
        public int Mounts;
        public const int MountsOn = 1, MountsOff = 2;
        /// <summary>Round wins kept on the scoreboard; 0 = none.</summary>
        public int RoundWins;
        /// <summary>The clean sweep setting; 0 = none.</summary>
        public int CleanSweep;
        /// <summary>The deepest the camera may zoom out, in tenths: 0 = any (CameraMinZoom), 10 or more = none.</summary>
        public int ZoomLimitTenths;
        /// <summary>The zoom floor the limit's "any" (0) means.</summary>
        public const float CameraMinZoom = 0.3f;
        /// <summary>Fog of war: 0 = off.</summary>
        public int Fog;
        /// <summary>The fog cone's full angle in degrees: 0 = DefaultFogConeDegrees.</summary>
        public int FogConeDegrees;
        /// <summary>The fog cone's length in world units: 0 = DefaultFogConeLength.</summary>
        public int FogConeLength;

        public const int DefaultFogConeDegrees = 90, DefaultFogConeLength = 800;
        /// <summary>The fog's near circle radius.</summary>
        public const float FogNearRadius = 56f;
        /// <summary>Friendly fire: 0 = off, else on.</summary>
        public int FriendlyFire;
        /// <summary>Friendly fire's damage, percent: 0 = DefaultFriendlyFirePercent.</summary>
        public int FriendlyFirePercent;
        public const int DefaultFriendlyFirePercent = 50;
        /// <summary>Hit pause: 0 = off, else on.</summary>
        public int HitPause;
        /// <summary>
        /// Per-kind pause lengths in ticks, read through PauseTicks.
        /// </summary>
        public int RangedPauseTicks, MeleePauseTicks;
        /// <summary>The pause an attacker earns for landing a hit.</summary>
        public int AttackerPauseTicks;
        /// <summary>The pause defaults, their ceiling, and the value that turns a pause off.</summary>
        public const int DefaultRangedPauseTicks = 1, DefaultMeleePauseTicks = 4, DefaultAttackerPauseTicks = 2, MaxPauseTicks = 15, PauseOff = 16;

        /// <summary>How many mode-defined settings a tuning carries.</summary>
        public const int MaxSettings = 8;
        /// <summary>
        /// Eight fields instead of an array keep the settings inside the struct. Copying a
        /// ModeTuning copies them too, and default(ModeTuning) has them all at zero.
        /// </summary>
        private int s0, s1, s2, s3, s4, s5, s6, s7;

        /// <summary>The camera's zoom floor: CameraMinZoom for "any", else the limit in tenths.</summary>
        public float MinZoom { get { return ZoomLimitTenths <= 0 ? CameraMinZoom : (float)ZoomLimitTenths / 10; } }

        /// <summary>The zoom limit's label from its tenths value: "any", "none", or the zoom-out factor
        /// ("2x", "2.5x", ...).</summary>
        public static string ZoomText(int tenths)
        {
            if (tenths <= 0) return "any";
            // From 10 tenths the floor is 1 or more, which allows no zooming out.
            if (tenths >= 10) return "none";
            float whole = 10f / tenths;
            // Four tenths gives 2.5, a whole number of tenths, so "0.#" yields "2.5x". Three
            // tenths gives 3.333..., so "0.##" yields "3.33x". Five tenths yields "2x".
            return whole.ToString(Math.Abs(whole * 10 - Math.Round(whole * 10)) < 0.01f ? "0.#" : "0.##",
                                  System.Globalization.CultureInfo.InvariantCulture) + "x";
        }

        // --- Derived reads ---

        public bool FogOfWar { get { return Fog > 0; } }

        /// <summary>
        /// Only a positive value overrides; zero and negatives give 90 degrees.
        /// </summary>
        public int FogDegrees { get { return FogConeDegrees > 0 ? FogConeDegrees : DefaultFogConeDegrees; } }

        /// <summary>
        /// Zero and negatives give 800.
        /// </summary>
        public int FogLength { get { return FogConeLength > 0 ? FogConeLength : DefaultFogConeLength; } }

        public bool FriendlyFireOn { get { return FriendlyFire > 0; } }

        /// <summary>
        /// A percent of 0 or below reads as 50.
        /// </summary>
        public int FriendlyFireDamage { get { return FriendlyFirePercent > 0 ? FriendlyFirePercent : DefaultFriendlyFirePercent; } }

        // --- Hit pause: the per-kind durations, 0 = that kind's default, PauseOff or above = off. ---

        public bool HitPauseOn { get { return HitPause > 0; } }

        public int RangedPause { get { return PauseTicks(RangedPauseTicks, DefaultRangedPauseTicks); } }

        public int MeleePause { get { return PauseTicks(MeleePauseTicks, DefaultMeleePauseTicks); } }

        public int AttackerPause { get { return PauseTicks(AttackerPauseTicks, DefaultAttackerPauseTicks); } }

        private int PauseTicks(int set, int fallback)
        {
            // With hit pause off, every kind reads 0 whatever its own value. 0 picks the default,
            // and PauseOff or above turns that kind alone off. A melee value of 0 gives 4 ticks;
            // 16 gives 0.
            if (!HitPauseOn || set >= PauseOff) return 0;
            return set <= 0 ? fallback : set;
        }

        // --- The mode-defined settings ---

        /// <summary>A mode-defined setting's value, or 0 for an index out of range.</summary>
        public int Setting(int index)
        {
            // Indexes 0 to MaxSettings - 1 map to s0..s7. Anything else reads 0, the same as an
            // unset setting.
            switch (index)
            {
                case 0: return s0;
                case 1: return s1;
                case 2: return s2;
                case 3: return s3;
                case 4: return s4;
                case 5: return s5;
                case 6: return s6;
                case 7: return s7;
                default: return 0;
            }
        }

        /// <summary>Sets a mode-defined setting; an index out of range is ignored.</summary>
        public void SetSetting(int index, int value)
        {
            switch (index)
            {
                case 0: s0 = value; break;
                case 1: s1 = value; break;
                case 2: s2 = value; break;
                case 3: s3 = value; break;
                case 4: s4 = value; break;
                case 5: s5 = value; break;
                case 6: s6 = value; break;
                case 7: s7 = value; break;
            }
        }

        /// <summary>
        /// True for a fresh or cleared tuning; an out-of-range SetSetting never changes it.
        /// </summary>
        public bool SettingsDefault
        {
            get { return s0 == 0 && s1 == 0 && s2 == 0 && s3 == 0 && s4 == 0 && s5 == 0 && s6 == 0 && s7 == 0; }
        }

        public void ClearSettings()
        {
            s0 = s1 = s2 = s3 = s4 = s5 = s6 = s7 = 0;
        }

        public bool IsDefault
        {
            get
            {
                // Every tunable field and the mode settings must appear here. A field left out
                // would let a tuning with only that field set count as default.
                return MountSpeedPercent == 0 && MountCastTicks == 0 && RingAfterSeconds == 0 &&
                    RingCloseSeconds == 0 && RingDamagePerSecond == 0 && Mounts == 0 && RoundWins == 0 &&
                    ZoomLimitTenths == 0 && Fog == 0 && FogConeDegrees == 0 && FogConeLength == 0 &&
                    FriendlyFire == 0 && FriendlyFirePercent == 0 && HitPause == 0 && RangedPauseTicks == 0 && MeleePauseTicks == 0 && AttackerPauseTicks == 0 && CleanSweep == 0 && SettingsDefault;
            }
        }

        public override string ToString()
        {
            return $"mount {MountSpeedPercent}/{MountCastTicks}, ring {RingAfterSeconds}/{RingCloseSeconds}/{RingDamagePerSecond}, " +
                $"mounts {Mounts}, round wins {RoundWins}, zoom {ZoomLimitTenths}, fog {Fog}/{FogConeDegrees}/{FogConeLength}, " +
                $"friendly fire {FriendlyFire}/{FriendlyFirePercent}, pause {HitPause}/{RangedPauseTicks}/{MeleePauseTicks}/{AttackerPauseTicks}, " +
                $"clean sweep {CleanSweep}, mode {s0}/{s1}/{s2}/{s3}/{s4}/{s5}/{s6}/{s7}";
        }
    }

    /// <summary>A match's per-player keyed saves. One book per player; a player reads and writes only their
    /// own slots. Writes throttle per slot: a slot ships at most once every WriteEveryTicks ticks (the last
    /// write wins), unless its player's book is flushed or all pending writes are taken. Caps: a slot's JSON
    /// is at most MaxSlotBytes bytes, a player keeps at most MaxSlots slots, and one player's slots together
    /// hold at most MaxPlayerBytes bytes (the slot a write replaces doesn't count against itself); a write
    /// over a cap is refused with its reason.</summary>
    public sealed class MatchSaves
    {
        public const string DefaultSlot = "main";

        public const int MaxSlots = 8, MaxSlotChars = 24, MaxSlotBytes = 16384, MaxPlayerBytes = 32768, WriteEveryTicks = 60;

        /// <summary>
        /// SentAt outlives Pending, so a slot's throttle holds across separate writes. The sorted
        /// sets make TakeWrites emit slots in ordinal order.
        /// </summary>
        private sealed class Book { public SortedDictionary<string, string> Slots = new SortedDictionary<string, string>(StringComparer.Ordinal); public Dictionary<string, int> SentAt = new Dictionary<string, int>(StringComparer.Ordinal); public SortedSet<string> Pending = new SortedSet<string>(StringComparer.Ordinal); public bool FlushNow; }
        /// <summary>
        /// Sorted by player id, so writes come out in ascending player order.
        /// </summary>
        private readonly SortedDictionary<ushort, Book> books = new SortedDictionary<ushort, Book>();

        /// <summary>A player came to play, with their saved slots.</summary>
        public void Seed(ushort playerId, IEnumerable<KeyValuePair<string, string>> slots = null)
        {
            Book b = new Book();
            if (slots != null)
                foreach (var e in slots)
                    if (IsSlotName(e.Key) && !string.IsNullOrEmpty(e.Value)) b.Slots[e.Key] = e.Value;
            // Seeding replaces any earlier book for the player, dropping its pending writes and
            // send times.
            books[playerId] = b;
        }

        public bool Keeps(ushort playerId) { return books.ContainsKey(playerId); }

        /// <summary>A player's slot, or null (none, no book, or a malformed slot name).</summary>
        public string Load(ushort playerId, string slot)
        {
            Book b; string json;
            return IsSlotName(slot) && books.TryGetValue(playerId, out b) && b.Slots.TryGetValue(slot, out json) ? json : null;
        }

        public IReadOnlyCollection<string> SlotsOf(ushort playerId)
        {
            Book b;
            // The key view is live, so later Store calls show through it.
            return books.TryGetValue(playerId, out b) ? (IReadOnlyCollection<string>)b.Slots.Keys : new string[0];
        }

        /// <summary>Accept a write (null json erases the slot). Returns null, or the reason of a refusal (a
        /// player keeps no saves here, a malformed slot name, a slot over the cap, a player over the slot
        /// count, a player over the combined size).</summary>
        public string Store(ushort playerId, string slot, string json)
        {
            Book b;
            // Only players passed to Seed have a book; every other id is refused here.
            if (!books.TryGetValue(playerId, out b)) return "that player keeps no saves here (a bot, a creature, or not in the match)";
            if (!IsSlotName(slot)) return "a slot's name is 1-" + MaxSlotChars + " lower-case letters, digits or '_'";
            if (json == null)
            {
                // Erasing a slot that does not exist is accepted and pends nothing. A real erasure
                // falls through, pends, and ships as a null write.
                if (!b.Slots.Remove(slot)) return null;
            }
            else
            {
                // Caps are measured in UTF-8 bytes, not chars, so non-ASCII text fills a slot
                // sooner.
                int bytes = Encoding.UTF8.GetByteCount(json);
                if (bytes > MaxSlotBytes) return "the data is " + bytes + " bytes as JSON; a slot holds at most " + MaxSlotBytes;
                // Only a new slot counts against MaxSlots; overwriting an existing one is allowed
                // at the limit.
                if (!b.Slots.ContainsKey(slot) && b.Slots.Count >= MaxSlots) return "a player keeps at most " + MaxSlots + " slots";
                // The combined cap counts the new data plus every other slot, leaving out the slot
                // being replaced. With slots of 20000 and 10000 bytes, rewriting the 20000-byte
                // one at 22000 totals 32000 and passes.
                int total = bytes;
                foreach (var e in b.Slots)
                    if (e.Key != slot) total += Encoding.UTF8.GetByteCount(e.Value);
                if (total > MaxPlayerBytes) return "the player's slots would be " + total + " bytes; at most " + MaxPlayerBytes + " together";
                string old;
                // This runs after the caps, so an identical rewrite still has to pass them before
                // returning with nothing pending.
                if (b.Slots.TryGetValue(slot, out old) && old == json) return null;    // the same data again - nothing pends
                b.Slots[slot] = json;
            }
            b.Pending.Add(slot);
            return null;
        }

        /// <summary>Ship a player's pending writes with the next TakeWrites, throttle or not.</summary>
        public void Flush(ushort playerId)
        {
            Book b;
            if (books.TryGetValue(playerId, out b)) b.FlushNow = true;
        }

        public bool HasPending { get { foreach (var b in books.Values) if (b.Pending.Count > 0) return true; return false; } }

        /// <summary>The writes due at this tick - every pending slot whose throttle window has passed, all of a
        /// flushed player's, or every pending one with all set.</summary>
        public void TakeWrites(int tick, bool all, List<SaveWrite> into)
        {
            foreach (var e in books)
            {
                var b = e.Value;
                // An empty book drops its flush flag too, so a Flush with nothing pending does not
                // carry over to later writes.
                if (b.Pending.Count == 0) { b.FlushNow = false; continue; }
                List<string> due = null;
                foreach (var slot in b.Pending)
                {
                    int sent;
                    // A slot never sent has no SentAt entry and ships at once. Otherwise it waits
                    // WriteEveryTicks from its last shipment: sent at tick 100, it is due again
                    // from tick 160.
                    if (all || b.FlushNow || !b.SentAt.TryGetValue(slot, out sent) || tick - sent >= WriteEveryTicks)
                        (due ?? (due = new List<string>())).Add(slot);
                }
                // The flag is spent by this call, so a Flush covers only writes pending now. Later
                // writes wait for their throttle again.
                b.FlushNow = false;
                if (due == null) continue;
                // Due slots are gathered first and removed here, because removing from Pending
                // while enumerating it would throw.
                foreach (var slot in due)
                {
                    b.Pending.Remove(slot);
                    b.SentAt[slot] = tick;
                    string json;
                    // An erased slot is already gone from Slots, so its write carries null JSON.
                    into.Add(new SaveWrite(e.Key, slot, b.Slots.TryGetValue(slot, out json) ? json : null));
                }
            }
        }

        /// <summary>A slot name's grammar: 1-24 lower-case letters, digits or '_'.</summary>
        public static bool IsSlotName(string slot)
        {
            // Upper-case letters are refused, unlike UI keys and command names.
            if (string.IsNullOrEmpty(slot) || slot.Length > MaxSlotChars) return false;
            foreach (char c in slot)
                if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_')) return false;
            return true;
        }
    }

    /// <summary>One slot write to ship: its player, its name and its JSON (null: an erasure).</summary>
    public readonly struct SaveWrite
    {
        public readonly ushort PlayerId;
        public readonly string Slot, Json;
        public SaveWrite(ushort playerId, string slot, string json) { PlayerId = playerId; Slot = slot; Json = json; }
        public override string ToString() { return PlayerId + "/" + Slot + ": " + (Json == null ? "erased" : Json.Length + " chars"); }
    }
}
