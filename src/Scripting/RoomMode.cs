using NoQuarter.Model;

namespace NoQuarter.Scripting
{
    /// <summary>The mode a room plays: a built-in type, or Custom with the content's mode definition.</summary>
    public readonly record struct RoomMode(MatchType Type, ModeDef Custom)
    {
        public bool IsCustom => Type == MatchType.Custom;
        /// <summary>The content mode's id; "" for a built-in type.</summary>
        public string CustomId => IsCustom ? Custom?.Id ?? "" : "";
        public string DisplayName => MatchModes.DisplayName(Type, Custom);
    }

    /// <summary>Rooms' modes against the content that plays them.</summary>
    public static class RoomModes
    {
        /// <summary>The mode of a room's settings; a Custom one whose id the content lacks has no definition.</summary>
        public static RoomMode From(ContentDatabase db, int matchType, string customMode)
        {
            var type = (MatchType)matchType;
            return type == MatchType.Custom ? new RoomMode(type, db?.GetMode(customMode)) : new RoomMode(type, null);
        }

        /// <summary>Whether the arena can host the mode.</summary>
        public static bool Offers(ContentDatabase db, ArenaJson arena, RoomMode mode) =>
            mode.IsCustom ? mode.Custom != null && arena.SupportsCustom(mode.Custom.Id) : arena.Supports(mode.Type);

        /// <summary>The first mode the arena lists that the content has, else Deathmatch.</summary>
        public static RoomMode Default(ContentDatabase db, ArenaJson arena)
        {
            foreach (var key in arena?.modes ?? System.Array.Empty<string>())
            {
                if (SettingLocks.BuiltInMode(key) is MatchType type) return new RoomMode(type, null);
                if (db?.GetMode(key) is ModeDef custom) return new RoomMode(MatchType.Custom, custom);
            }
            return new RoomMode(MatchType.Deathmatch, null);
        }

        /// <summary>Why the room's mode takes no bots, or null when it does.</summary>
        public static string WhyNoBots(ContentDatabase db, int matchType, string customMode)
        {
            if (db?.Package != null && !db.Package.Manifest.Bots) return "This game type is played without bots";
            var mode = From(db, matchType, customMode);
            return mode.IsCustom && mode.Custom != null && !mode.Custom.AllowsBots ? mode.DisplayName + " is played without bots" : null;
        }
    }
}
