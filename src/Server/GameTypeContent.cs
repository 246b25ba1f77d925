/*
 * Wraps a loaded content database for one game type, either the standard rules or a package
 * layered on the base content, and answers the server's questions about classes, arenas and
 * identity from it. Load reads the database from a source combining the base and the package, then
 * constructs the content. The constructor derives the hashes, the content key and the sorted
 * playable class list once. Arena quant tables are built lazily on first request and then reused.
 */
using GameCommons.CustomContent;
using NoQuarter.Model;
using NoQuarter.Net;
using NoQuarter.Scripting;

namespace NoQuarter.Server;

public class GameTypeContent {
    public const string StandardName = "Standard";
    public const string StandardAuthor = "No Quarter";
    public const string StandardDescription = "The standard No Quarter rules and classes.";

    /// <summary>
    /// Keys compare case-insensitively, so "Arena" and "arena" share one cached table.
    /// </summary>
    private readonly Dictionary<string, QuantTable> quantByArena =
        new(StringComparer.OrdinalIgnoreCase);

    public GameTypeContent(ContentDatabase database, PackageSnapshot package = null,
                           GameTypeSummary summary = null) {
        Database = database ?? throw new ArgumentNullException(nameof(database));
        Package = package;
        Index = ContentIndex.Build(database, null);
        BaseHash = database.BaseHash;
        PackageHash = package?.Hash ?? Hash32.Zero;
        // The key combines both hashes, so the same package over different base content yields a
        // different key; KeyOf computes the same value without an instance.
        ContentKey = ContentHash.KeyOf(BaseHash, PackageHash);
        // Ordinal sorting keeps the list order independent of culture.
        PlayableClasses = database.Fighters.All.Where(d => IsPlayable(d.Id)).Select(d => d.Id)
            .OrderBy(id => id, StringComparer.Ordinal).ToArray();
        if (package is null) {
            GameType = new GameTypeRef { ContentHash = Hash32.Zero, Name = StandardName,
                                         Author = StandardAuthor, Version = "" };
            Description = StandardDescription;
        } else {
            // Summarizes without a base source when the caller gave no summary, unlike Load, which
            // passes its base source.
            summary ??= package.Summarize(null);
            GameType = GameTypeRefs.From(package, summary);
            Description = package.Manifest.Description ?? "";
        }
    }

    public static GameTypeContent Load(IContentSource baseSource, PackageSnapshot package,
                                       GameCommons.Lua.ILuaLog log = null) {
        var database = ContentDatabase.Load(new ContentLoadOptions {
            Source = ContentSources.ForGameType(baseSource, package),
            Mode = ContentLoadMode.Presentation,
            Log = log ?? new DebugLuaLog()
        });
        // Without a package the result is a StandardContent, not a plain GameTypeContent.
        return package is null ? new StandardContent(database)
                                : new GameTypeContent(database, package,
                                    package.Summarize(baseSource));
    }

    public ContentDatabase Database { get; }
    public ContentIndex Index { get; }
    public Hash32 BaseHash { get; }
    public Hash32 PackageHash { get; }
    public Hash32 ContentKey { get; }
    public PackageSnapshot Package { get; }
    public GameTypeRef GameType { get; }
    public string Description { get; }
    public bool IsStandard => Package is null;
    public bool HasScripts => Package?.HasScripts ?? false;
    public IReadOnlyList<string> PlayableClasses { get; }

    /// <summary>
    /// Returns the id as stored on the fighter, or null for missing, empty, non-combatant or
    /// unplayable ids.
    /// </summary>
    public string PlayableClassId(string id) =>
        IsPlayable(id) ? Database.GetFighter(id)!.Id : null;

    public string SelectableArenaId(string id) {
        var arena = string.IsNullOrEmpty(id) ? null : Database.Arenas.Get(id);
        // Unknown, empty and non-selectable arenas all give null.
        return arena is { selectable: true } ? arena.id : null;
    }

    /// <summary>
    /// Prefers "arena" when it is selectable; otherwise the lowest menuOrder wins, ties going to
    /// the ordinally smaller id, and null results when no arena is selectable.
    /// </summary>
    public string DefaultArenaId() =>
        SelectableArenaId("arena") ?? Database.Arenas.All.Where(a => a.selectable)
            .OrderBy(a => a.menuOrder).ThenBy(a => a.id, StringComparer.Ordinal)
            .Select(a => a.id).FirstOrDefault();

    public string ArenaName(string arenaId) =>
        Database.Arenas.Get(arenaId)?.displayName ?? arenaId ?? "";

    public string ClassName(string classId) =>
        Database.GetFighter(classId)?.DisplayName ?? classId ?? "";

    public QuantTable QuantFor(string arenaId) {
        if (!quantByArena.TryGetValue(arenaId, out var table)) {
            // An unknown arena throws before anything is cached, so a later call retries the
            // lookup.
            table = QuantTable.Build(Database.Arenas.Get(arenaId) ??
                throw new ArgumentException("unknown arena '" + arenaId + "'", nameof(arenaId)),
                Database);
            quantByArena[arenaId] = table;
        }
        return table;
    }

    public static Hash32 KeyOf(Hash32 baseHash, Hash32 packageHash) =>
        ContentHash.KeyOf(baseHash, packageHash);

    private bool IsPlayable(string id) {
        var fighter = string.IsNullOrEmpty(id) ? null : Database.GetFighter(id);
        return fighter is not null && !fighter.NonCombatant &&
            (Database.GetClassJson(fighter.Id)?.playable ?? true);
    }
}
