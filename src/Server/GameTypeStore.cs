/*
 * Keeps game types in memory, keyed by package hash, each with a state that uploads, revalidation,
 * publishing, crashes and moderation move between. Accept, Reject and Renew leave a Blocked entry
 * untouched, while AddCurated and Hold overwrite whatever is stored. Block also records the hashes
 * of the package's images, so IsBlocked refuses other packages that reuse that art, and it queues
 * the hash for PollBlocked to hand out once. Listed builds the room list from accepted entries
 * only.
 */
using System.Net;
using GameCommons;
using GameCommons.CustomContent;
using NoQuarter.Net;
using NoQuarter.Scripting;

namespace NoQuarter.Server;

/// <summary>Who uploaded, published or reported a game type.</summary>
public readonly struct Uploader
{
    public readonly PlayerKey Key;
    public readonly IPAddress Address;
    public readonly string Name;
    public Uploader(PlayerKey key, IPAddress address, string name)
    {
        Key = key;
        Address = address;
        // A null name is stored as an empty string, so readers need no null check.
        Name = name ?? "";
    }
}

/// <summary>Everything the server knows about one game type.</summary>
public sealed class StoredGameType
{
    public PackageSnapshot Package;
    public GameTypeSummary Summary;
    public StoredState State;
    public bool Curated;
    /// <summary>On the listed version of the game types list (Open policy).</summary>
    public bool Published;
    public DateTime PublishedAt;
    /// <summary>The catalogue item for the room listing. Built when it lists.</summary>
    public GameTypeRef Ref;
    /// <summary>
    /// Entries that Block creates for an unknown hash have no Package, so their Hash is read from
    /// Ref instead.
    /// </summary>
    public GameCommons.CustomContent.Hash32 Hash => Package?.Hash ?? Ref.ContentHash;

    /// <summary>Rebuilds the catalogue item from the package, after publishing changes it.</summary>
    public StoredGameType WithListing()
    {
        // Without a package, Ref and Description are left as they were.
        if (Package == null)
            return this;
        // When no summary was stored, for example when AddCurated got none, one is computed from
        // the package.
        Ref = GameTypeRefs.From(Package, Summary ?? Package.Summarize(null));
        Description = GameTypeRefs.Description(Package);
        return this;
    }
    public string Report = "";    // why it was refused / the last issue
    public string PublisherName = "";
    public string PublisherKey = "";
    public string Description = "";
}

/// <summary>In memory, for tests. Same rules as the database one.</summary>
public sealed class MemoryGameTypeStore : IGameTypeStore
{
    /// <summary>Crashes from one hash on this server before it is disabled here.</summary>
    public const int FaultsToBlock = 3;

    /// <summary>
    /// The last PublishedAt handed out, kept so that every publish gets a strictly later time than
    /// the one before.
    /// </summary>
    DateTime lastPublishedAt;
    readonly Dictionary<Hash32, StoredGameType> types = [];
    readonly Dictionary<Hash32, int> faults = [];
    /// <summary>
    /// Hashes of single images from blocked packages, checked by IsBlocked against any package's
    /// images.
    /// </summary>
    readonly HashSet<Hash32> blockedImages = [];
    readonly HashSet<PlayerKey> bannedKeys = [];
    readonly HashSet<IPAddress> bannedAddresses = [];
    readonly Dictionary<Hash32, HashSet<PlayerKey>> reports = [];
    /// <summary>
    /// Hashes blocked since the last PollBlocked. A hash appears again each time it is blocked
    /// again.
    /// </summary>
    readonly List<Hash32> newlyBlocked = [];

    /// <summary>Reports, for the test.</summary>
    public readonly List<(Hash32 hash, Uploader reporter, ReportReason reason, string text)> Reports = [];
    public MemoryGameTypeStore(GameTypePolicy policy = GameTypePolicy.Open, PackageLimits limits = null)
    {
        Policy = policy;
        Limits = limits ?? PackageLimits.ServerDefault;
    }
    public GameTypePolicy Policy { get; set; }
    public PackageLimits Limits { get; }

    public StoredState Lookup(Hash32 hash, out StoredGameType entry)
    {
        if (types.TryGetValue(hash, out entry))
            return entry.State;
        return StoredState.Unknown;
    }
    public IReadOnlyList<StoredGameType> Listed
    {
        get
        {
            // Curated by name, then published ones newest first.
            var accepted = types.Values.Where(t => t.State == StoredState.Accepted).ToList();
            // Curated entries sort by manifest name, which needs a package; AddCurated always
            // supplies one. Accepted entries that are neither curated nor published are left off
            // the list.
            return [.. accepted.Where(t => t.Curated).OrderBy(t => t.Package.Manifest.Name, StringComparer.OrdinalIgnoreCase),
                .. accepted.Where(t => !t.Curated && t.Published).OrderByDescending(t => t.PublishedAt)];
        }
    }
    public void AddCurated(PackageSnapshot package, GameTypeSummary summary = null)
        => types[package.Hash] = new StoredGameType
            { Package = package, Summary = summary, State = StoredState.Accepted, Curated = true }.WithListing();

    public void Accept(PackageSnapshot package, GameTypeSummary summary, Uploader uploader, string report)
    {
        // A blocked hash never comes back.
        types.TryGetValue(package.Hash, out var previous);
        if (previous is { State: StoredState.Blocked })
            return;
        // The Curated flag is carried over, so re-accepting a curated hash keeps it at the top of
        // the list.
        var entry = new StoredGameType
            { Package = package, Summary = summary, State = StoredState.Accepted, Report = report ?? "", Curated = previous is { Curated: true } }.WithListing();

        // Revalidation against a newer base keeps it where it was on the list.
        if (previous is { Published: true })
        {
            entry.Published = true;
            entry.PublishedAt = previous.PublishedAt;
            entry.PublisherName = previous.PublisherName;
            entry.PublisherKey = previous.PublisherKey;
        }
        types[package.Hash] = entry;
    }

    /// <summary>
    /// Nothing in memory goes stale, so there is never anything to revalidate.
    /// </summary>
    public IReadOnlyList<PackageSnapshot> StalePublished() => [];
    public void Renew(PackageSnapshot package, GameTypeSummary summary, bool accepted, string report)
    {
        // Unknown hashes are ignored: Renew only updates an existing entry and never creates one.
        if (!types.TryGetValue(package.Hash, out var entry) || entry.State == StoredState.Blocked) return;
        // Published is not cleared. A rejected entry drops out of Listed because it is no longer
        // Accepted, and it returns at its old place if a later Renew accepts it.
        entry.State = accepted ? StoredState.Accepted : StoredState.Rejected;
        entry.Report = report ?? "";
        if (accepted && summary != null) entry.Summary = summary;
    }

    public bool Publish(GameCommons.CustomContent.Hash32 hash, Uploader publisher)
    {
        // Returns true without changes for curated or already published entries, so publishing
        // twice keeps the first time and publisher.
        if (!types.TryGetValue(hash, out var t) || t.State != StoredState.Accepted)
            return false;
        if (t.Curated || t.Published)
            return true;
        var now = DateTime.UtcNow;
        // Two publishes in the same clock tick T get T and then T plus one tick. A clock that
        // steps backwards also still yields a later time.
        lastPublishedAt = now > lastPublishedAt ? now : lastPublishedAt.AddTicks(1);
        t.Published = true;
        t.PublishedAt = lastPublishedAt;
        t.PublisherName = publisher.Name;
        t.PublisherKey = publisher.Key.ToString();
        t.WithListing();
        return true;
    }

    public void Reject(PackageSnapshot package, Uploader uploader, string report)
    {
        if (types.TryGetValue(package.Hash, out var previous) && previous.State == StoredState.Blocked)
            return;
        // Any earlier summary, listing and publish data are dropped here.
        types[package.Hash] = new StoredGameType
            { Package = package, State = StoredState.Rejected, Report = report ?? "" };
    }

    /// <summary>
    /// Unlike Accept and Reject, this replaces even a Blocked entry.
    /// </summary>
    public void Hold(PackageSnapshot package, Uploader uploader, string reason)
        => types[package.Hash] = new StoredGameType
            { Package = package, State = StoredState.Held, Report = reason ?? "" };

    public void Used(Hash32 hash)
    {
    }

    public void Faulted(Hash32 hash, string text)
    {
        // With FaultsToBlock at 3, the third fault gives n = 3 and blocks the hash. Every later
        // fault blocks it again and queues it again.
        faults.TryGetValue(hash, out var n);
        faults[hash] = ++n;
        if (n >= FaultsToBlock)
            Block(hash, $"disabled on this server after {n} crashes: {text}");
    }

    public bool Report(Hash32 hash, Uploader reporter, ReportReason reason, string text)
    {
        // One report per reporter per game type, so nobody can pile up refusals.
        if (!reports.TryGetValue(hash, out var from))
            reports[hash] = from = [];
        // Duplicates are judged by player key alone. A second report from the same key returns
        // false and is not recorded.
        if (!from.Add(reporter.Key))
            return false;
        Reports.Add((hash, reporter, reason, text ?? ""));
        return true;
    }

    public void Block(Hash32 hash, string why)
    {
        // A blocked game type's art is blocked too, so the same bad pixels do not come
        // back under another name.
        if (types.TryGetValue(hash, out var t))
        {
            // Each image is hashed from its bytes, so the same image under another path or package
            // name still matches.
            if (t.Package != null)
                foreach (var p in t.Package.ImagePaths)
                    blockedImages.Add(PackageHash.OfBytes(t.Package.GetBytes(p)));
            t.State = StoredState.Blocked;
            t.Report = why ?? "";
        }
        else
        {
            // A placeholder entry makes later Accept and Reject calls for this hash do nothing.
            types[hash] = new StoredGameType { State = StoredState.Blocked, Report = why ?? "" };
        }
        newlyBlocked.Add(hash);
    }
    public void BanUploader(PlayerKey key, IPAddress address)
    {
        bannedKeys.Add(key);
        // With a null address, only the key is banned.
        if (address != null)
            bannedAddresses.Add(address);
    }
    public bool IsUploadBanned(PlayerKey key, IPAddress address)
        => bannedKeys.Contains(key) || (address != null && bannedAddresses.Contains(address));
    public bool IsBlocked(Hash32 packageHash, IEnumerable<Hash32> imageHashes)
    {
        if (types.TryGetValue(packageHash, out var t) && t.State == StoredState.Blocked)
            return true;
        // Null image hashes mean only the package hash is checked.
        return imageHashes != null && imageHashes.Any(blockedImages.Contains);
    }
    public IReadOnlyList<Hash32> PollBlocked(double now)
    {
        // The now argument is not used. Each queued hash is returned once, and then the queue is
        // cleared.
        if (newlyBlocked.Count == 0)
            return [];
        var r = newlyBlocked.ToArray();
        newlyBlocked.Clear();
        return r;
    }
}
