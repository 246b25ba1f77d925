using System;
using System.Collections.Generic;

namespace NoQuarter.Model
{
    public sealed class PlayerStats
    {
        public readonly int PlayerId;
        public int Kills, FriendlyKills, Deaths;
        public float Damage, FriendlyFire, SelfDamage, DamageTaken;
        /// <summary>
        /// Indexed by (int)DamageLine, so the line values must stay within 0..2.
        /// </summary>
        private readonly Dictionary<string, float>[] lines = { new Dictionary<string, float>(), new Dictionary<string, float>(), new Dictionary<string, float>() };

        public PlayerStats(int playerId) { PlayerId = playerId; }

        /// <summary>One of the three lines by source - never written outside Add / Reset.</summary>
        public IReadOnlyDictionary<string, float> Breakdown(DamageLine line) { return lines[(int)line]; }

        /// <summary>
        /// Any line other than Dealt and Friendly reads DamageTaken.
        /// </summary>
        public float Total(DamageLine line) { return line == DamageLine.Dealt ? Damage : line == DamageLine.Friendly ? FriendlyFire : DamageTaken; }

        public void Add(DamageLine line, string source, float amount)
        {
            // A null source is kept under the empty key, so the breakdown still sums to the total.
            source = source ?? "";
            var map = lines[(int)line];
            float current;
            map[source] = (map.TryGetValue(source, out current) ? current : 0f) + amount;
            if (line == DamageLine.Dealt) Damage += amount;
            else if (line == DamageLine.Friendly) FriendlyFire += amount;
            else DamageTaken += amount;
        }

        public void Reset()
        {
            Kills = FriendlyKills = Deaths = 0;
            Damage = FriendlyFire = SelfDamage = DamageTaken = 0;
            foreach (var map in lines) map.Clear();
        }
    }

    public sealed class MatchStats
    {
        /// <summary>Far past any honest damage total.</summary>
        public const float MaxTotal = 1e8f;

        /// <summary>Whether damage is being counted.</summary>
        public bool Recording = false;

        private readonly Dictionary<int, PlayerStats> players = new Dictionary<int, PlayerStats>();

        /// <summary>
        /// Every change, Clear and Touch bump it, so an unchanged Version means no stats changed
        /// since it was read.
        /// </summary>
        public int Version { get; private set; }

        public IEnumerable<PlayerStats> All { get { return players.Values; } }

        public PlayerStats Of(int playerId)
        {
            PlayerStats s;
            return players.TryGetValue(playerId, out s) ? s : null;
        }

        public PlayerStats GetOrAdd(int playerId)
        {
            PlayerStats s;
            if (!players.TryGetValue(playerId, out s)) players[playerId] = s = new PlayerStats(playerId);
            return s;
        }

        /// <summary>Wipe everything (a newly-started match) and bump the version.</summary>
        public void Clear()
        {
            players.Clear();
            ++Version;
        }

        public void Touch() { ++Version; }

        /// <summary>A hit landed: the attacker's side of the account (dealt or friendly) and the same number as
        /// the victim's damage taken, so a breakdown always sums to its headline. A self-hit counts only as
        /// self damage; NPCs keep no stats.</summary>
        public void Damage(Fighter victim, Fighter attacker, string source, float amount)
        {
            // !(amount > 0) also refuses NaN. A single hit over MaxTotal is dropped whole.
            if (!Recording || victim == null || !(amount > 0) || amount > MaxTotal) return;
            // A self-hit goes to the fighter's self damage alone; an NPC's counts for nobody.
            if (ReferenceEquals(attacker, victim))
            {
                if (victim.IsNpc) return;
                var own = GetOrAdd(victim.PlayerId);
                // Self damage has no breakdown, so clamping it at MaxTotal breaks no sum.
                own.SelfDamage = Capped(own.SelfDamage + amount);
                ++Version;
                return;
            }
            if (attacker != null && !attacker.IsNpc)
            {
                var attacking = GetOrAdd(attacker.PlayerId);
                // Same team means friendly whatever the source.
                bool friendly = attacker.Team == victim.Team;
                var line = friendly ? DamageLine.Friendly : DamageLine.Dealt;
                // Past the cap, the hit is skipped for this side rather than clamped, so a line's
                // breakdown still sums to its headline. The victim's side is checked on its own.
                if (attacking.Total(line) + amount <= MaxTotal) attacking.Add(line, source, amount);
            }
            if (!victim.IsNpc)
            {
                var own = GetOrAdd(victim.PlayerId);
                if (own.DamageTaken + amount <= MaxTotal) own.Add(DamageLine.Taken, source, amount);
            }
            // Bumped even when neither side keeps stats, e.g. an NPC hitting an NPC.
            ++Version;
        }

        public void Death(Fighter victim, int killerId, Team killerTeam)
        {
            // Deaths and kills count whether or not Recording is set.
            if (victim == null) return;
            if (!victim.IsNpc) ++GetOrAdd(victim.PlayerId).Deaths;
            // A killerId of 0, or the victim's own id, counts only the death.
            if (killerId != 0 && killerId != victim.PlayerId)
            {
                var killing = GetOrAdd(killerId);
                // Friendly is judged by the killerTeam passed in against the victim's team.
                if (killerTeam == victim.Team) ++killing.FriendlyKills; else ++killing.Kills;
            }
            ++Version;
        }

        private static float Capped(float total) { return total > MaxTotal ? MaxTotal : total; }
    }

    /// <summary>One named UI slot's value - a boolean, a number or a text. An unset key is Absent, its
    /// default.</summary>
    public readonly struct UiValue : IEquatable<UiValue>
    {
        /// <summary>Which of the rest means anything.</summary>
        public enum Kinds : byte { Absent, Bool, Number, Text }
        public readonly Kinds Kind;
        public readonly bool Bool;
        public readonly float Number;
        public readonly string Text;

        private UiValue(Kinds kind, bool b, float n, string t) { Kind = kind; Bool = b; Number = n; Text = t; }
        /// <summary>
        /// default(UiValue) is Absent, so a zeroed value reads as unset.
        /// </summary>
        public static UiValue Absent { get { return new UiValue(); } }
        public static UiValue Of(bool b) { return new UiValue(Kinds.Bool, b, 0, null); }
        /// <summary>
        /// NaN and infinities become Absent, which Set treats as removing the key.
        /// </summary>
        public static UiValue Of(float n) { return float.IsNaN(n) || float.IsInfinity(n) ? Absent : new UiValue(Kinds.Number, false, n, null); }
        /// <summary>
        /// A null text is Absent too.
        /// </summary>
        public static UiValue Of(string t) { return t == null ? Absent : new UiValue(Kinds.Text, false, 0, t); }

        public bool Equals(UiValue o)
        {
            // Each factory leaves unused fields at zero, false or null, so comparing all four
            // never splits two equal values.
            return Kind == o.Kind && Bool == o.Bool && Number.Equals(o.Number) && Text == o.Text;
        }

        public override bool Equals(object obj) { return obj is UiValue && Equals((UiValue)obj); }

        public override int GetHashCode()
        {
            return ((byte)Kind * 397) ^ Number.GetHashCode() ^ (Text != null ? Text.GetHashCode() : 0) ^ (Bool ? 1 : 0);
        }

        public override string ToString()
        {
            switch (Kind)
            {
                case Kinds.Bool: return Bool ? "true" : "false";
                case Kinds.Number: return Number.ToString(System.Globalization.CultureInfo.InvariantCulture);
                case Kinds.Text: return "\"" + Text + "\"";
                default: return "absent";
            }
        }
    }

    /// <summary>One key's update to ship: which player, which key, which value (Absent = the key was
    /// removed).</summary>
    public readonly struct UiUpdate
    {
        public readonly ushort PlayerId;
        public readonly string Key;
        public readonly UiValue Value;

        public UiUpdate(ushort playerId, string key, UiValue value) { PlayerId = playerId; Key = key; Value = value; }

        public override string ToString() { return PlayerId + "/" + Key + "=" + Value; }
    }

    /// <summary>The per-player UI sheets. One sheet per player who ever sets a key; unset keys read as
    /// Absent, storing an equal value is no change, and storing Absent removes the key - so "changed" always
    /// means "a value a client should know". The dirty set is per key; a player's changes ship at most once
    /// every SendEveryTicks ticks.</summary>
    public sealed class MatchUi
    {
        public const int MaxKeys = 256, MaxKeyChars = 32, MaxTextBytes = 240, SendEveryTicks = 6;

        private sealed class Sheet
        {
            public readonly Dictionary<string, UiValue> Values = new Dictionary<string, UiValue>(StringComparer.Ordinal);
            public readonly SortedSet<string> Dirty = new SortedSet<string>(StringComparer.Ordinal);
            /// <summary>
            /// Halved so tick - SentAt stays inside int for any tick from 0 below 2^30.
            /// </summary>
            public int SentAt = int.MinValue / 2;                // "never" - the first command ships at once
        }

        /// <summary>
        /// Sorted, so updates come out in ascending player order.
        /// </summary>
        private readonly SortedDictionary<ushort, Sheet> sheets = new SortedDictionary<ushort, Sheet>();

        /// <summary>Store one key's value (Absent removes it). Returns null, or the reason of a refusal.</summary>
        public string Set(ushort playerId, string key, UiValue value)
        {
            if (!IsKey(key)) return "a UI key is 1-" + MaxKeyChars + " letters, digits or '_'";
            // Length is checked in UTF-8 bytes before any sheet is made, so a refused value
            // creates nothing.
            if (value.Kind == UiValue.Kinds.Text && System.Text.Encoding.UTF8.GetByteCount(value.Text) > MaxTextBytes)
                return "a UI text is at most " + MaxTextBytes + " bytes";
            Sheet s;
            if (!sheets.TryGetValue(playerId, out s))
            {
                if (value.Kind == UiValue.Kinds.Absent) return null;             // nothing stored, nothing to remove
                sheets[playerId] = s = new Sheet();
            }
            if (value.Kind == UiValue.Kinds.Absent)
            {
                // Only an actual removal marks the key dirty, and it ships as Absent.
                if (s.Values.Remove(key)) s.Dirty.Add(key);
                return null;
            }
            UiValue old;
            // An equal value returns before the key cap, so rewriting an existing key still works
            // at 256 keys.
            if (s.Values.TryGetValue(key, out old) && old.Equals(value)) return null;
            // Only a new key counts against MaxKeys.
            if (!s.Values.ContainsKey(key) && s.Values.Count >= MaxKeys)
                return "a player's UI holds at most " + MaxKeys + " keys";
            s.Values[key] = value;
            s.Dirty.Add(key);
            return null;
        }

        /// <summary>A key's stored value, or Absent - the "an unset key reads as its default value" contract.</summary>
        public UiValue Get(ushort playerId, string key)
        {
            Sheet s; UiValue v;
            return sheets.TryGetValue(playerId, out s) && key != null && s.Values.TryGetValue(key, out v) ? v : UiValue.Absent;
        }

        /// <summary>Every stored key of a player's sheet (none without a sheet).</summary>
        public IEnumerable<KeyValuePair<string, UiValue>> All(ushort playerId)
        {
            Sheet s;
            // The sheet's own dictionary is returned, so enumerating it while Set changes it would
            // throw.
            return sheets.TryGetValue(playerId, out s) ? (IEnumerable<KeyValuePair<string, UiValue>>)s.Values : new KeyValuePair<string, UiValue>[0];
        }

        /// <summary>Drop a player's whole sheet (they left).</summary>
        public void Forget(ushort playerId) { sheets.Remove(playerId); }

        public bool HasPending { get { foreach (var s in sheets.Values) if (s.Dirty.Count > 0) return true; return false; } }

        /// <summary>One pending update per changed key, for every player whose throttle window has passed (or
        /// every player, with all set).</summary>
        public void TakeUpdates(int tick, bool all, List<UiUpdate> into)
        {
            foreach (var e in sheets)
            {
                var s = e.Value;
                if (s.Dirty.Count == 0) continue;
                if (!all && tick - s.SentAt < SendEveryTicks) continue;             // the trailing edge - the last change ships
                foreach (var key in s.Dirty)
                {
                    UiValue v;
                    // A key removed since it was marked is gone from Values and ships as Absent.
                    into.Add(new UiUpdate(e.Key, key, s.Values.TryGetValue(key, out v) ? v : UiValue.Absent));
                }
                // A player's dirty keys ship together and the window restarts here. Sent at 30,
                // the next batch can leave from 36.
                s.Dirty.Clear();
                s.SentAt = tick;
            }
        }

        /// <summary>A UI key's grammar: 1-32 ASCII letters, digits or '_'.</summary>
        public static bool IsKey(string key)
        {
            // Unlike slot names, upper-case letters are allowed.
            if (string.IsNullOrEmpty(key) || key.Length > MaxKeyChars) return false;
            foreach (char c in key)
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_')) return false;
            return true;
        }
    }

    /// <summary>The grammar of a mode command and its arguments.</summary>
    public static class ModeCommands
    {
        public const int MaxCommandChars = 24, MaxArgChars = 48, PerSecond = 20;

        /// <summary>A command name's grammar: 1-24 ASCII letters, digits or '_'.</summary>
        public static bool IsCommand(string command)
        {
            if (string.IsNullOrEmpty(command) || command.Length > MaxCommandChars) return false;
            foreach (char c in command)
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_')) return false;
            return true;
        }

        /// <summary>An argument's line-safety grammar: at most 48 of [A-Za-z0-9_-.:].</summary>
        public static bool IsArg(string arg)
        {
            // An empty argument passes, unlike a command name; null does not.
            if (arg == null || arg.Length > MaxArgChars) return false;
            foreach (char c in arg)
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_' || c == '-' || c == '.' || c == ':')) return false;
            return true;
        }
    }
}
