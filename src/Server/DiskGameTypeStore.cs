/*
 * Keeps uploaded game-type packages on disk under one root folder, with an index.json that records
 * each package's state, uploader, publication and validation stamp. Lookup checks the block list
 * first, then the curated packages, then the index. It returns Unknown when an index entry was
 * validated against a different base hash or server version, so that package is judged again.
 * Accept, Reject, Hold, Renew and Publish change an index entry, rewrite index.json, append to
 * audit.jsonl and reset the cached Listed view. The operator files blocklist.json, bans.json and
 * approved.json are reread when their write time changes. The static TakeDown, BanUploader,
 * Approve and Reports methods edit or read those same files by root path, without a store
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using GameCommons.CustomContent;
using NoQuarter.Net;
using NoQuarter.Scripting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NoQuarter.Server
{
    /// <summary>
    /// Instances keep index entries, loaded packages and operator lists in memory, and each change
    /// to the index is written back to index.json before the changing method returns.
    /// </summary>
    public sealed class DiskGameTypeStore : IGameTypeStore
    {
        /// <summary>
        /// Evict counts only accepted index entries against this limit, so held and rejected
        /// packages in quarantine don't count.
        /// </summary>
        public const int MaxPackages = 500;
        /// <summary>
        /// 200 MiB, that is 209,715,200 bytes, summed from each accepted entry's recorded archive
        /// size rather than from the files on disk.
        /// </summary>
        public const long MaxBytes = 200L << 20;
        /// <summary>
        /// An unpublished package can be evicted only once its LastUsedAt is at least this many
        /// days old, even while the store is over its limits.
        /// </summary>
        public const int UnusedDays = 30;
        /// <summary>
        /// Files in the quarantine folder older than this are deleted at construction, and that
        /// includes held packages that are still waiting for approval.
        /// </summary>
        public const int QuarantineDays = 7;
        /// <summary>
        /// Faulted blocks a package on the call that brings its persisted fault count to this
        /// value, so with 3 that is the third fault.
        /// </summary>
        public const int FaultsToBlock = 3;

        /// <summary>
        /// Stored as a full path so that files written here and by the static operator methods
        /// resolve to the same folders.
        /// </summary>
        private readonly string root;
        /// <summary>
        /// Each entry is stamped with this value and serverVersion as ValidatedBase and
        /// ValidatedVersion, and an entry carrying other values counts as stale.
        /// </summary>
        private readonly Hash32 baseHash;
        private readonly string serverVersion;
        private readonly IServerLog log;
        /// <summary>
        /// Keyed by the hash's ToHex text, which is the same key used under "types" in index.json.
        /// </summary>
        private readonly Dictionary<string, Entry> index = new Dictionary<string, Entry>(StringComparer.Ordinal);
        /// <summary>
        /// Holds parsed packages by hash so that repeated lookups don't reread archives, and is
        /// cleared all at once when it grows past 64 entries.
        /// </summary>
        private readonly Dictionary<Hash32, StoredGameType> loaded = new Dictionary<Hash32, StoredGameType>();
        private readonly List<StoredGameType> curated = new List<StoredGameType>();
        /// <summary>
        /// Reporter keys per hash, kept only in memory, so each key can report a given package once
        /// per process.
        /// </summary>
        private readonly Dictionary<Hash32, HashSet<string>> reporters = new Dictionary<Hash32, HashSet<string>>();
        /// <summary>
        /// This set and the four after it are replaced, never edited, whenever an operator file is
        /// reread, and PollBlocked relies on that to compare the old list with the new one.
        /// </summary>
        private HashSet<Hash32> blockedPackages = new HashSet<Hash32>();
        private HashSet<Hash32> blockedImages = new HashSet<Hash32>();
        private HashSet<string> bannedKeys = new HashSet<string>(StringComparer.Ordinal);
        private HashSet<string> bannedAddresses = new HashSet<string>(StringComparer.Ordinal);
        private HashSet<Hash32> approved = new HashSet<Hash32>();
        /// <summary>
        /// Null means the listing must be rebuilt. Every change that can alter the listing sets it
        /// back to null, and Listed then rebuilds it.
        /// </summary>
        private List<StoredGameType> listed;
        /// <summary>
        /// Holds the last write time seen for each operator file, which Changed compares against
        /// the file's current time.
        /// </summary>
        private readonly Dictionary<string, DateTime> seenWrites = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        /// <summary>
        /// Starts at the default DateTime, so the first Publish in a process takes the clock time.
        /// </summary>
        private DateTime lastPublishedAt;

        public DiskGameTypeStore(string root, GameTypePolicy policy, PackageLimits limits, Hash32 baseHash,
            string serverVersion, IServerLog log)
        {
            this.root = Path.GetFullPath(root);
            Policy = policy;
            Limits = limits ?? PackageLimits.ServerDefault;
            this.baseHash = baseHash;
            this.serverVersion = serverVersion ?? "";
            this.log = log ?? NullServerLog.Instance;
            foreach (string folder in new[] { "packages", "curated", "quarantine", "preserved", "tmp" })
                Directory.CreateDirectory(Path.Combine(this.root, folder));
            // The index is loaded first, then the curated packages, then the operator files with
            // force so the block, ban and approval lists are in place before any lookup.
            // Quarantine cleanup runs only here.
            LoadIndex();
            LoadCurated();
            ReadOperatorFiles(force: true);
            CleanQuarantine();
        }

        public GameTypePolicy Policy { get; }
        public PackageLimits Limits { get; }
        public string TmpDir { get { return Path.Combine(root, "tmp"); } }

        // ---------------------------------------------------------- lookups

        public StoredState Lookup(Hash32 hash, out StoredGameType entry)
        {
            // A blocked hash wins over everything else, and a curated hash wins over the index, so
            // a curated package is Accepted whatever its index entry says.
            entry = null;
            if (blockedPackages.Contains(hash))
                return StoredState.Blocked;
            StoredGameType bundled = curated.FirstOrDefault(c => c.Hash == hash);
            if (bundled != null) { entry = bundled; return StoredState.Accepted; }
            Entry e;
            if (!index.TryGetValue(hash.ToHex(), out e))
                return StoredState.Unknown;
            switch (e.State)
            {
                case "accepted":
                    // For example, an entry stamped with an older serverVersion returns Unknown
                    // here even though its file is still in packages, until Renew restamps it.
                    if (e.ValidatedBase != baseHash.ToHex() || e.ValidatedVersion != serverVersion)
                        return StoredState.Unknown;
                    entry = Load(hash, "packages");
                    if (entry == null) return StoredState.Unknown;
                    // The cached entry from Load is updated in place with the index's publication
                    // data on each lookup, and the publisher key is exposed only for published
                    // entries.
                    entry.Published = e.Published;
                    entry.PublishedAt = e.PublishedAt;
                    entry.PublisherName = e.PublisherName ?? "";
                    entry.PublisherKey = e.Published ? (e.PublisherKey ?? "") : "";
                    return StoredState.Accepted;
                case "held":
                    // An operator puts a held package on the list by hash.
                    if (approved.Contains(hash)) return PromoteApproved(hash, e, out entry);
                    // A held answer carries only the report and no package.
                    entry = new StoredGameType { State = StoredState.Held, Report = e.Report };
                    return StoredState.Held;
                case "accepted-by-operator":
                    return PromoteApproved(hash, e, out entry);
                case "rejected":
                    // A rejection is a decision about these bytes against this
                    // build of the game; a new build gets to look again.
                    if (e.ValidatedBase != baseHash.ToHex() || e.ValidatedVersion != serverVersion)
                        return StoredState.Unknown;
                    entry = new StoredGameType { State = StoredState.Rejected, Report = e.Report };
                    return StoredState.Rejected;
                case "blocked":
                    return StoredState.Blocked;
                default:
                    return StoredState.Unknown;
            }
        }

        public IReadOnlyList<StoredGameType> Listed
        {
            // Built on first use and then reused until some change sets listed back to null.
            get { return listed ?? (listed = BuildListed()); }
        }

        private List<StoredGameType> BuildListed()
        {
            // Curated packages come first in load order, followed by published uploads newest
            // first. The seen set keeps a hash that is both curated and published from appearing
            // twice.
            List<StoredGameType> result = curated.Where(c => !blockedPackages.Contains(c.Hash)).ToList();
            HashSet<Hash32> seen = new HashSet<Hash32>(result.Select(c => c.Hash));
            foreach (KeyValuePair<string, Entry> item in index.Where(kv => kv.Value.Published)
                .OrderByDescending(kv => kv.Value.PublishedAt))
            {
                Entry e = item.Value;
                Hash32 hash;
                // Skips any entry that has no saved listing, isn't accepted, is stamped for
                // another build, has a key that isn't a valid hash, is blocked, is already listed,
                // or whose archive file is gone.
                if (e.Listing == null || e.State != "accepted"
                    || e.ValidatedBase != baseHash.ToHex() || e.ValidatedVersion != serverVersion
                    || !Hash32.TryParseHex(item.Key, out hash) || blockedPackages.Contains(hash)
                    || !seen.Add(hash)
                    || !File.Exists(Path.Combine(root, "packages", item.Key + ".nqgt")))
                    continue;
                // Listed items are built from the saved Listing without reading the archive, so no
                // Package is attached to them.
                result.Add(new StoredGameType
                {
                    State = StoredState.Accepted,
                    Published = true,
                    PublishedAt = e.PublishedAt,
                    PublisherName = e.PublisherName ?? "",
                    Ref = e.Listing.ToRef(hash),
                    Description = e.Listing.Description ?? "",
                });
            }
            return result;
        }

        private StoredGameType Load(Hash32 hash, string folder)
        {
            StoredGameType cached;
            // Returns the cached entry when there is one. Otherwise it reads folder/<hex>.nqgt and
            // returns null if that file is missing, unreadable or hashes to a different value.
            if (loaded.TryGetValue(hash, out cached))
                return cached;
            string file = Path.Combine(root, folder, hash.ToHex() + ".nqgt");
            if (!File.Exists(file))
                return null;
            List<string> problems = new List<string>();
            // The archive is read with the protocol limits, and its computed hash must equal the
            // hash in the file name.
            PackageSnapshot package = PackageSnapshot.FromArchive(File.ReadAllBytes(file),
                PackageLimits.Protocol, problems);
            if (package == null || package.Hash != hash)
            {
                log.Error("stored game type " + hash.Short + " doesn't read back: " + string.Join("; ", problems));
                return null;
            }
            StoredGameType entry = new StoredGameType { Package = package, State = StoredState.Accepted };
            // For example, with 65 cached entries the whole cache is dropped before this one is
            // added, which leaves one entry.
            if (loaded.Count > 64) loaded.Clear();
            loaded[hash] = entry;
            return entry;
        }

        private StoredState PromoteApproved(Hash32 hash, Entry e, out StoredGameType entry)
        {
            // Moves the quarantined archive into packages unless packages already has it. If the
            // move throws an IOException, the package stays held and the index is left untouched.
            entry = null;
            string src = Path.Combine(root, "quarantine", hash.ToHex() + ".nqgt");
            string dest = Path.Combine(root, "packages", hash.ToHex() + ".nqgt");
            try
            {
                if (File.Exists(src) && !File.Exists(dest))
                    File.Move(src, dest);
            }
            catch (IOException) { return StoredState.Held; }
            // Restamped with the current base and version so that the accepted case in Lookup
            // passes from now on.
            e.State = "accepted";
            e.ValidatedBase = baseHash.ToHex();
            e.ValidatedVersion = serverVersion;
            entry = Load(hash, "packages");
            // A listing is built once from the loaded package if the entry doesn't already have
            // one.
            if (entry != null && e.Listing == null)
                e.Listing = Listing.Of(entry.WithListing());
            listed = null;
            SaveIndex();
            Audit("approved", hash, e.UploaderKey, e.UploaderAddress, "held upload approved by an operator");
            // Returns Unknown when no archive could be loaded from packages, for example after the
            // quarantine copy aged out past QuarantineDays.
            return entry != null ? StoredState.Accepted : StoredState.Unknown;
        }

        private void LoadCurated()
        {
            // Files are read in ordinal name order, which fixes the order curated packages appear
            // at the top of Listed. Unreadable files are logged and skipped.
            foreach (string file in Directory.GetFiles(Path.Combine(root, "curated"), "*.nqgt")
                .OrderBy(f => f, StringComparer.Ordinal))
            {
                List<string> problems = new List<string>();
                PackageSnapshot package = PackageSnapshot.FromArchive(File.ReadAllBytes(file), PackageLimits.Protocol, problems);
                if (package == null)
                {
                    log.Error("curated game type " + Path.GetFileName(file) + " doesn't read: " + string.Join("; ", problems));
                    continue;
                }
                curated.Add(new StoredGameType { Package = package, State = StoredState.Accepted, Curated = true }.WithListing());
            }
        }

        /// <summary>Adds a bundled package to the curated list.</summary>
        public void AddBundled(PackageSnapshot package)
        {
            // A null package or an already curated hash is ignored, so adding the same package
            // twice has no further effect.
            if (package == null) return;
            if (curated.Any(c => c.Hash == package.Hash)) return;
            curated.Add(new StoredGameType { Package = package, State = StoredState.Accepted, Curated = true }.WithListing());
            listed = null;
        }

        // ---------------------------------------------------------- writes

        public void Accept(PackageSnapshot package, GameTypeSummary summary, Uploader uploader, string report)
        {
            // A blocked hash is dropped without writing files, changing the index or auditing.
            if (blockedPackages.Contains(package.Hash))
                return;
            string hex = package.Hash.ToHex();
            // The archive is written before the index entry, so an entry saved by this call has
            // its file in place.
            AtomicWrite(Path.Combine(root, "packages", hex + ".nqgt"), package.ToArchive());
            StoredGameType entry = new StoredGameType
            {
                Package = package, Summary = summary, State = StoredState.Accepted, Report = report ?? "",
            }.WithListing();
            // EntryFor carries over the publication data if this hash was already published.
            Entry e = EntryFor(package, uploader, "accepted", report);
            e.Listing = Listing.Of(entry);
            entry.Published = e.Published;
            entry.PublishedAt = e.PublishedAt;
            entry.PublisherName = e.PublisherName;
            index[hex] = e;
            // Caching the new entry lets the next Lookup return it, with its Summary and Report,
            // without rereading the file.
            loaded[package.Hash] = entry;
            listed = null;
            SaveIndex();
            Audit("accepted", package.Hash, e.UploaderKey, e.UploaderAddress, package.Manifest.Name);
            // Eviction runs after each accept and saves the index again.
            Evict();
        }

        public void Reject(PackageSnapshot package, Uploader uploader, string report)
        {
            if (blockedPackages.Contains(package.Hash))
                return;
            // Rejected bytes go to quarantine rather than packages, next to a .report.txt file.
            Quarantine(package, report);
            index[package.Hash.ToHex()] = EntryFor(package, uploader, "rejected", report);
            listed = null;
            SaveIndex();
            Audit("rejected", package.Hash, uploader.Key.ToString(), uploader.Address?.ToString(), FirstLine(report));
        }

        /// <summary>
        /// Puts a package in quarantine with a `held` entry until an operator
        /// approves its hash (--approve); Lookup then moves it into the store.
        /// </summary>
        public void Hold(PackageSnapshot package, Uploader uploader, string reason)
        {
            Quarantine(package, reason);
            index[package.Hash.ToHex()] = EntryFor(package, uploader, "held", reason);
            listed = null;
            SaveIndex();
            Audit("held", package.Hash, uploader.Key.ToString(), uploader.Address?.ToString(), reason);
            log.Warn("game type " + package.Hash.Short + " '" + LogText.Clean(package.Manifest.Name, 400)
                + "' is held for review: " + LogText.Clean(reason, 400)
                + " (approve with --approve " + package.Hash.ToHex() + ")");
        }

        private Entry EntryFor(PackageSnapshot package, Uploader uploader, string state, string report)
        {
            // The new entry is stamped with the current build, uses the current time as both
            // upload time and last use, and keeps the report clipped to 2000 characters.
            Entry e = new Entry
            {
                State = state,
                Name = package.Manifest.Name ?? "", Author = package.Manifest.Author ?? "", Version = package.Manifest.Version ?? "",
                Bytes = package.ToArchive().Length,
                UploaderKey = uploader.Key.ToString(), UploaderAddress = uploader.Address?.ToString() ?? "",
                UploaderName = uploader.Name ?? "", UploadedAt = DateTime.UtcNow, LastUsedAt = DateTime.UtcNow,
                Report = Clip(report, 2000), ValidatedBase = baseHash.ToHex(), ValidatedVersion = serverVersion,
            };
            Entry existing;
            // Publication survives a re-upload or a new judgement of a published hash. Without
            // this, rewriting the entry would drop it from Listed.
            if (index.TryGetValue(package.Hash.ToHex(), out existing) && existing.Published)
            {
                e.Published = true;
                e.PublishedAt = existing.PublishedAt;
                e.PublisherKey = existing.PublisherKey;
                e.PublisherAddress = existing.PublisherAddress;
                e.PublisherName = existing.PublisherName;
            }
            return e;
        }

        /// <summary>
        /// Published, accepted packages whose stored validation is for a game
        /// build or server version this server no longer is.
        /// </summary>
        public IReadOnlyList<PackageSnapshot> StalePublished()
        {
            // Reads each stale archive from packages. Entries that are unpublished, not accepted,
            // already current, blocked, missing on disk or unreadable are left out.
            List<PackageSnapshot> stale = new List<PackageSnapshot>();
            foreach (KeyValuePair<string, Entry> item in index)
            {
                Entry e = item.Value;
                if (!e.Published || e.State != "accepted")
                    continue;
                if (e.ValidatedBase == baseHash.ToHex() && e.ValidatedVersion == serverVersion)
                    continue;
                Hash32 hash;
                if (!Hash32.TryParseHex(item.Key, out hash) || blockedPackages.Contains(hash))
                    continue;
                string file = Path.Combine(root, "packages", item.Key + ".nqgt");
                if (!File.Exists(file)) continue;
                List<string> problems = new List<string>();
                PackageSnapshot package = PackageSnapshot.FromArchive(File.ReadAllBytes(file), PackageLimits.Protocol,
                    problems);
                if (package == null || package.Hash != hash)
                {
                    log.Error("published game type " + hash.Short + " doesn't read back: " + string.Join("; ", problems));
                    continue;
                }
                stale.Add(package);
            }
            return stale;
        }

        public void Renew(PackageSnapshot package, GameTypeSummary summary, bool accepted, string report)
        {
            // Records the result of rechecking an indexed package against the current build, and
            // ignores hashes that are unindexed or blocked.
            string hex = package.Hash.ToHex();
            Entry e;
            if (!index.TryGetValue(hex, out e) || blockedPackages.Contains(package.Hash))
                return;
            // A rejection leaves Published set, but Lookup then answers Rejected and BuildListed
            // skips the entry because its state isn't accepted.
            e.State = accepted ? "accepted" : "rejected";
            e.Report = Clip(report, 2000);
            e.ValidatedBase = baseHash.ToHex();
            e.ValidatedVersion = serverVersion;
            // The old cached entry carries the previous listing and summary, so it is dropped
            // whichever way the check went.
            loaded.Remove(package.Hash);
            if (accepted)
            {
                // Re-examined against this build, so its listing is rebuilt too.
                StoredGameType kept = new StoredGameType
                {
                    Package = package, Summary = summary, State = StoredState.Accepted, Report = e.Report,
                }.WithListing();
                e.Listing = Listing.Of(kept);
                kept.Published = e.Published;
                kept.PublishedAt = e.PublishedAt;
                kept.PublisherName = e.PublisherName;
                loaded[package.Hash] = kept;
            }
            listed = null;
            SaveIndex();
            Audit(accepted ? "renewed" : "renewal rejected", package.Hash, e.UploaderKey, e.UploaderAddress,
                accepted ? package.Manifest.Name : FirstLine(report));
        }

        /// <summary>
        /// A published package is listed with the display name of the player
        /// who published it. Curated packages are always listed.
        /// </summary>
        public bool Publish(Hash32 hash, Uploader publisher)
        {
            StoredGameType entry;
            // Going through Lookup means a held package whose hash is approved gets promoted here
            // first, while stale, held or rejected packages can't be published.
            if (Lookup(hash, out entry) != StoredState.Accepted)
                return false;
            // Curated packages are listed anyway, so nothing is recorded for them.
            if (entry.Curated)
                return true;
            Entry e;
            if (!index.TryGetValue(hash.ToHex(), out e))
                return false;
            // Publishing again keeps the first publisher and time.
            if (e.Published)
                return true;
            DateTime now = DateTime.UtcNow;
            // Listed newest-first, so publication times are kept strictly
            // increasing even when two publish in the same clock tick.
            lastPublishedAt = now > lastPublishedAt ? now : lastPublishedAt.AddTicks(1);
            // For example, if the clock reads T on two publishes in a row, the second gets T plus
            // one tick, which keeps its place in the newest-first sort of BuildListed.
            e.Published = true;
            e.PublishedAt = lastPublishedAt;
            e.PublisherKey = publisher.Key.ToString();
            e.PublisherAddress = publisher.Address?.ToString() ?? "";
            e.PublisherName = publisher.Name ?? "";
            // Builds the listing from the looked-up entry when the index entry has none yet.
            if (e.Listing == null)
                e.Listing = Listing.Of(entry.WithListing());
            entry.Published = true;
            entry.PublishedAt = e.PublishedAt;
            entry.PublisherName = e.PublisherName;
            listed = null;
            SaveIndex();
            Audit("published", hash, e.PublisherKey, e.PublisherAddress, "'" + e.Name + "' published by " + e.PublisherName);
            return true;
        }

        private void Quarantine(PackageSnapshot package, string report)
        {
            // Writes <hex>.nqgt through AtomicWrite and the report as <hex>.report.txt, and a null
            // report writes an empty text file.
            string hex = package.Hash.ToHex();
            AtomicWrite(Path.Combine(root, "quarantine", hex + ".nqgt"), package.ToArchive());
            File.WriteAllText(Path.Combine(root, "quarantine", hex + ".report.txt"), report ?? "");
        }

        public void Used(Hash32 hash)
        {
            Entry e;
            if (!index.TryGetValue(hash.ToHex(), out e))
                return;
            // Bumps LastUsedAt, which Evict sorts by, and rewrites the whole index on every use.
            // Hashes with no index entry, such as curated ones, are ignored.
            e.LastUsedAt = DateTime.UtcNow;
            e.Uses++;
            SaveIndex();
        }

        // A game type won't stay up if loading it is how the server goes down.
        // State writes go through a temp-and-rename, so a crash in here doesn't
        // lose the count.
        public void Faulted(Hash32 hash, string text)
        {
            Entry e;
            if (!index.TryGetValue(hash.ToHex(), out e))
                return;
            e.Faults++;
            SaveIndex();
            // With FaultsToBlock at 3, the first two faults are only counted and the third goes on
            // to TakeDown.
            if (e.Faults < FaultsToBlock)
                return;
            log.Warn("game type " + hash.Short + " faulted " + e.Faults + " times: blocked on this server");
            // TakeDown moves the archive to preserved and adds the hash to blocklist.json. The
            // forced reread then loads that list at once instead of waiting for PollBlocked.
            TakeDown(root, hash, "disabled on this server after " + e.Faults + " crashes: " + text, banUploader: false, log: log);
            ReadOperatorFiles(force: true);
        }

        public bool Report(Hash32 hash, Uploader reporter, ReportReason reason, string text)
        {
            // A second report from the same key returns false and writes nothing.
            HashSet<string> by;
            if (!reporters.TryGetValue(hash, out by))
                reporters[hash] = by = new HashSet<string>(StringComparer.Ordinal);
            if (!by.Add(reporter.Key.ToString()))
                return false;
            Entry e;
            // e stays null for a hash with no index entry, such as a curated package, so the type
            // and uploader key are written as empty strings.
            index.TryGetValue(hash.ToHex(), out e);
            JObject line = new JObject
            {
                ["time"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                ["hash"] = hash.ToHex(), ["type"] = e?.Name ?? "",
                ["reason"] = reason.ToString(), ["text"] = text ?? "",
                ["reporterKey"] = reporter.Key.ToString(), ["reporterAddress"] = reporter.Address?.ToString() ?? "",
                ["reporterName"] = reporter.Name ?? "", ["uploaderKey"] = e?.UploaderKey ?? "",
            };
            // reports.jsonl is the file that the static Reports method summarises.
            AppendLine("reports.jsonl", line);
            Audit("report", hash, reporter.Key.ToString(), reporter.Address?.ToString(), reason + ": " + text);
            return true;
        }

        // ---------------------------------------------------------- operator

        public bool IsUploadBanned(PlayerKey key, System.Net.IPAddress address)
        {
            // Keys and addresses are compared as their ToString text, which is the same form that
            // Ban and EntryFor write.
            return bannedKeys.Contains(key.ToString())
                || (address != null && bannedAddresses.Contains(address.ToString()));
        }

        public bool IsBlocked(Hash32 packageHash, IEnumerable<Hash32> imageHashes)
        {
            if (blockedPackages.Contains(packageHash)) return true;
            // Image hashes are compared with the ones TakeDown stores, which hash each image's
            // bytes with PackageHash.OfBytes.
            return imageHashes != null && imageHashes.Any(blockedImages.Contains);
        }

        /// <summary>
        /// Game types newly on the block list since the operator files were
        /// last read.
        /// </summary>
        public IReadOnlyList<Hash32> PollBlocked(double now)
        {
            // The old set is kept by reference. ReadOperatorFiles assigns new sets instead of
            // editing them, so before still holds the previous list afterwards.
            HashSet<Hash32> before = blockedPackages;
            // Returns an empty list when no operator file changed. If only bans or approvals
            // changed, the computed difference is empty as well.
            if (!ReadOperatorFiles(force: false))
                return Array.Empty<Hash32>();
            List<Hash32> taken = blockedPackages.Where(h => !before.Contains(h)).ToList();
            foreach (Hash32 hash in taken)
            {
                // Dropping the cached package stops a later Load from handing it out, in addition
                // to Lookup refusing blocked hashes.
                loaded.Remove(hash);
                log.Warn("game type " + hash.Short + " was taken down by an operator");
            }
            return taken;
        }

        private bool ReadOperatorFiles(bool force)
        {
            // Each file is reread only when Changed reports a new write time, or always when
            // forced. A missing or malformed file reads as null and gives empty sets.
            bool anyChanged = false;
            if (Changed("blocklist.json", force))
            {
                JObject doc = ReadJson("blocklist.json");
                blockedPackages = Hashes(doc?["packages"]);
                blockedImages = Hashes(doc?["images"]);
                anyChanged = true;
            }
            if (Changed("bans.json", force))
            {
                JObject doc = ReadJson("bans.json");
                bannedKeys = new HashSet<string>(Strings(doc?["keys"]), StringComparer.Ordinal);
                bannedAddresses = new HashSet<string>(Strings(doc?["addresses"]), StringComparer.Ordinal);
                anyChanged = true;
            }
            if (Changed("approved.json", force))
            {
                approved = Hashes(ReadJson("approved.json")?["packages"]);
                anyChanged = true;
            }
            // Any of these changes can block curated or published entries, so the listing is
            // rebuilt.
            if (anyChanged)
                listed = null;
            return anyChanged;
        }

        private bool Changed(string name, bool force)
        {
            string path = Path.Combine(root, name);
            // A missing file is recorded as DateTime.MinValue, so deleting a file counts as one
            // change and then staying missing counts as none.
            DateTime stamp = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
            DateTime before;
            // Forced reads still record the stamp, so the next unforced poll compares against it.
            if (!force && seenWrites.TryGetValue(name, out before) && before == stamp)
                return false;
            seenWrites[name] = stamp;
            return true;
        }

        /// <summary>
        /// Adds the package and its images to the block list, optionally bans
        /// its uploader, and moves the bytes into the preserved folder.
        /// Running servers pick the block list up when it changes.
        /// </summary>
        public static string TakeDown(string root, Hash32 hash, string reason, bool banUploader, IServerLog log = null)
        {
            // Static, so an operator command can run it against the folder without a store
            // instance.
            root = Path.GetFullPath(root);
            Directory.CreateDirectory(Path.Combine(root, "preserved"));
            string hex = hash.ToHex();
            List<string> images = new List<string>();
            string preserved = Path.Combine(root, "preserved", hex + ".nqgt");
            // Each copy found in packages, quarantine or curated is handled in turn. The first one
            // becomes the preserved archive and any later copies are deleted.
            foreach (string folder in new[] { "packages", "quarantine", "curated" })
            {
                string file = Path.Combine(root, folder, hex + ".nqgt");
                if (!File.Exists(file)) continue;
                PackageSnapshot snapshot = PackageSnapshot.FromArchive(File.ReadAllBytes(file), PackageLimits.Protocol, new List<string>());
                // Image hashes are gathered from every readable copy, and duplicates collapse when
                // AddAll merges them into a sorted set.
                if (snapshot != null)
                    foreach (string image in snapshot.ImagePaths)
                        images.Add(PackageHash.OfBytes(snapshot.GetBytes(image)).ToHex());
                if (!File.Exists(preserved))
                    File.Move(file, preserved);
                else
                    File.Delete(file);
            }
            // The index entry is copied into the preserved JSON but left in place in index.json.
            JObject entry = ReadIndexFile(root)?["types"]?[hex] as JObject;
            File.WriteAllText(Path.Combine(root, "preserved", hex + ".json"), new JObject
            {
                ["hash"] = hex, ["takenDownAt"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                ["reason"] = reason ?? "", ["entry"] = entry,
            }.ToString(Formatting.Indented));
            JObject blocklist = ReadJsonFile(Path.Combine(root, "blocklist.json")) ?? new JObject();
            AddAll(blocklist, "packages", new[] { hex });
            AddAll(blocklist, "images", images);
            AtomicWriteText(Path.Combine(root, "blocklist.json"), blocklist.ToString(Formatting.Indented));
            // The uploader key and address come from the copied index entry, so no ban can happen
            // for a hash that has no index entry, such as a curated one.
            string uploaderKey = entry?.Value<string>("UploaderKey") ?? "";
            string uploaderAddress = entry?.Value<string>("UploaderAddress") ?? "";
            if (banUploader && uploaderKey.Length > 0)
                Ban(root, uploaderKey, uploaderAddress);
            // The takedown is audited in the root's audit.jsonl even when no store instance
            // exists.
            AppendLineTo(root, "audit.jsonl", AuditLine("takedown", hex, uploaderKey, uploaderAddress, reason));
            string result = "took down " + hex + ": " + images.Count + " image(s) blocked, files preserved in "
                + Path.Combine(root, "preserved")
                + (banUploader && uploaderKey.Length > 0 ? ", uploader " + uploaderKey + " banned" : "");
            if (log != null) log.Warn(result);
            return result;
        }

        public static string BanUploader(string root, string hashOrKey)
        {
            root = Path.GetFullPath(root);
            // hashOrKey is treated as a package hash if it parses as one, and the uploader is then
            // read from the index. Otherwise the text itself is banned as a key with no address.
            string key = hashOrKey, address = "";
            Hash32 hash;
            if (Hash32.TryParseHex(hashOrKey, out hash))
            {
                JObject entry = ReadIndexFile(root)?["types"]?[hash.ToHex()] as JObject;
                if (entry == null)
                    return "no uploaded game type " + hashOrKey;
                key = entry.Value<string>("UploaderKey") ?? "";
                address = entry.Value<string>("UploaderAddress") ?? "";
            }
            if (string.IsNullOrEmpty(key))
                return "no uploader key";
            Ban(root, key, address);
            AppendLineTo(root, "audit.jsonl", AuditLine("ban", "", key, address, "banned from uploading"));
            return "banned " + key + (address.Length > 0 ? " and " + address : "");
        }

        public static string Approve(string root, Hash32 hash)
        {
            root = Path.GetFullPath(root);
            // Adds the hash to approved.json. A running server rereads that file when its write
            // time changes, and Lookup then promotes the held entry.
            JObject list = ReadJsonFile(Path.Combine(root, "approved.json")) ?? new JObject();
            AddAll(list, "packages", new[] { hash.ToHex() });
            AtomicWriteText(Path.Combine(root, "approved.json"), list.ToString(Formatting.Indented));
            return "approved " + hash.ToHex();
        }

        public static string Reports(string root)
        {
            root = Path.GetFullPath(root);
            string file = Path.Combine(root, "reports.jsonl");
            if (!File.Exists(file)) return "no reports";
            // Lines that aren't valid JSON are skipped.
            var all = File.ReadAllLines(file).Select(l => { try { return JObject.Parse(l); } catch (Exception) { return null; } })
                .Where(o => o != null).ToList();
            HashSet<Hash32> blocked = Hashes(ReadJsonFile(Path.Combine(root, "blocklist.json"))?["packages"]);
            StringBuilder sb = new StringBuilder();
            // Groups reports by hash, most reported first, and shows the first report's type and
            // uploader with at most ten reports per hash.
            foreach (var group in all.GroupBy(o => o.Value<string>("hash")).OrderByDescending(g => g.Count()))
            {
                JObject first = group.First();
                Hash32 h;
                Hash32.TryParseHex(group.Key, out h);
                sb.AppendLine($"{group.Key}  '{first.Value<string>("type")}'  {group.Count()} report(s){(blocked.Contains(h) ? "  [taken down]" : "")}  uploader {first.Value<string>("uploaderKey")}");
                foreach (JObject o in group.Take(10))
                    sb.AppendLine($"    {o.Value<string>("time")}  {o.Value<string>("reason")}  by {o.Value<string>("reporterName")} ({o.Value<string>("reporterKey")}): {o.Value<string>("text")}");
            }
            return sb.ToString();
        }

        private static void Ban(string root, string key, string address)
        {
            // Merges into any existing bans.json, and an empty address adds only the key.
            JObject doc = ReadJsonFile(Path.Combine(root, "bans.json")) ?? new JObject();
            AddAll(doc, "keys", new[] { key });
            if (!string.IsNullOrEmpty(address)) AddAll(doc, "addresses", new[] { address });
            AtomicWriteText(Path.Combine(root, "bans.json"), doc.ToString(Formatting.Indented));
        }

        // ---------------------------------------------------------- storage

        private void LoadIndex()
        {
            // A missing index.json, or one without a types object, leaves the index empty.
            // Individual entries that fail to convert are skipped.
            JObject doc = ReadIndexFile(root);
            JObject types = doc?["types"] as JObject;
            if (types == null) return;
            foreach (JProperty p in types.Properties())
            {
                try { index[p.Name] = p.Value.ToObject<Entry>(); }
                catch (Exception) { }
            }
        }

        private void SaveIndex()
        {
            JObject types = new JObject();
            // The whole index is rewritten each time, sorted by key in ordinal order, so the
            // file's layout doesn't depend on dictionary order.
            foreach (KeyValuePair<string, Entry> kv in index.OrderBy(k => k.Key, StringComparer.Ordinal))
                types[kv.Key] = JObject.FromObject(kv.Value);
            AtomicWriteText(Path.Combine(root, "index.json"), new JObject { ["types"] = types }.ToString(Formatting.Indented));
        }

        private static JObject ReadIndexFile(string root) { return ReadJsonFile(Path.Combine(root, "index.json")); }

        private JObject ReadJson(string name)
        {
            // Unlike ReadJsonFile, this catches parse errors and returns null.
            try { return ReadJsonFile(Path.Combine(root, name)); }
            catch (Exception) { return null; }
        }

        private static JObject ReadJsonFile(string file)
        {
            // JObject.Parse throws on malformed text, and callers other than ReadJson let that
            // exception propagate.
            return File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : null;
        }

        /// <summary>
        /// Removes least recently used, unpublished packages that have gone
        /// unused for UnusedDays until the store fits its limits.
        /// </summary>
        private void Evict()
        {
            // Only accepted entries count toward the limits, ordered least recently used first.
            List<KeyValuePair<string, Entry>> lru = index.Where(kv => kv.Value.State == "accepted")
                .OrderBy(kv => kv.Value.LastUsedAt).ToList();
            long bytes = lru.Sum(kv => kv.Value.Bytes);
            int count = lru.Count;
            foreach (KeyValuePair<string, Entry> kv in lru)
            {
                // For example, 501 accepted entries totalling 150 MiB exceed MaxPackages, so the
                // oldest unpublished entry that has been idle 30 days or more is deleted, count
                // drops to 500 and the next pass stops.
                if (count <= MaxPackages && bytes <= MaxBytes) break;
                // A published game type is someone's pick; it stays until an
                // operator takes it down, no matter how little it is downloaded.
                if (kv.Value.Published) continue;
                // Entries are sorted by LastUsedAt, so once one is too recent every later one is
                // too, and the loop stops here even if the store is still over its limits.
                if (DateTime.UtcNow - kv.Value.LastUsedAt < TimeSpan.FromDays(UnusedDays)) break;
                TryDelete(Path.Combine(root, "packages", kv.Key + ".nqgt"));
                index.Remove(kv.Key);
                count--;
                bytes -= kv.Value.Bytes;
            }
            SaveIndex();
        }

        private void CleanQuarantine()
        {
            // This covers archives, .report.txt files and anything else in the folder, each judged
            // by its own write time.
            foreach (string f in Directory.GetFiles(Path.Combine(root, "quarantine")))
                if (DateTime.UtcNow - File.GetLastWriteTimeUtc(f) > TimeSpan.FromDays(QuarantineDays))
                    TryDelete(f);
        }

        // ---------------------------------------------------------- bookkeeping

        private void Audit(string what, Hash32 hash, string key, string address, string detail)
        {
            AppendLine("audit.jsonl", AuditLine(what, hash.ToHex(), key, address, detail));
        }

        private static JObject AuditLine(string what, string hash, string key, string address, string detail)
        {
            // The detail is clipped to 500 characters, and null fields become empty strings.
            return new JObject
            {
                ["time"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                ["event"] = what, ["hash"] = hash ?? "", ["key"] = key ?? "", ["address"] = address ?? "",
                ["detail"] = Clip(detail, 500),
            };
        }

        /// <summary>
        /// Json.NET serializes this from its public fields, so the field names are the keys in
        /// index.json. TakeDown and BanUploader read UploaderKey and UploaderAddress by those
        /// names.
        /// </summary>
        private sealed class Entry
        {
            /// <summary>
            /// Lookup recognises accepted, held, accepted-by-operator, rejected and blocked, and
            /// treats any other value as Unknown.
            /// </summary>
            public string State = "accepted";
            public string Name = "", Author = "", Version = "";
            /// <summary>
            /// The archive size recorded at upload, which Evict sums instead of the file sizes on
            /// disk.
            /// </summary>
            public long Bytes;
            public string UploaderKey = "", UploaderAddress = "", UploaderName = "";
            public DateTime UploadedAt, LastUsedAt;
            public int Uses, Faults;
            public string Report = "";
            public string ValidatedBase = "", ValidatedVersion = "";
            public bool Published;
            public DateTime PublishedAt;
            public string PublisherKey = "", PublisherAddress = "", PublisherName = "";
            /// <summary>
            /// A saved copy of the listing fields, so BuildListed doesn't have to open archives.
            /// </summary>
            public Listing Listing;
        }

        private sealed class Listing
        {
            public string Name = "", Author = "", Version = "", Description = "";
            public long Bytes;
            public bool Scripts;
            public int Tuning, Lua, Json, Removed, Images;
            public int Views;

            public static Listing Of(StoredGameType stored)
            {
                // Views is narrowed to a byte here and clamped to the range 0 to 2 in ToRef.
                GameTypeRef r = stored.Ref;
                return new Listing
                {
                    Name = r.Name ?? "", Author = r.Author ?? "", Version = r.Version ?? "",
                    Bytes = r.ArchiveBytes, Scripts = r.HasScripts, Tuning = r.TuningChanges,
                    Lua = r.LuaFiles, Json = r.JsonFiles, Removed = r.Removed, Images = r.SpriteFiles,
                    Views = (byte)r.Views, Description = stored.Description ?? "",
                };
            }

            public GameTypeRef ToRef(Hash32 hash)
            {
                // Counts saved as ints or longs are clamped back to the protocol field widths. For
                // example, a Tuning of 70000 becomes 65535 and a negative Lua count becomes 0.
                return new GameTypeRef
                {
                    ContentHash = hash, Name = Name ?? "", Author = Author ?? "", Version = Version ?? "",
                    ArchiveBytes = (uint)Math.Max(0, Math.Min((long)uint.MaxValue, Bytes)),
                    HasScripts = Scripts, TuningChanges = (ushort)Clamp(Tuning, 0xffff),
                    LuaFiles = (byte)Clamp(Lua, 255), JsonFiles = (byte)Clamp(Json, 255),
                    Removed = (byte)Clamp(Removed, 255), SpriteFiles = (byte)Clamp(Images, 255),
                    Views = (GameTypeViews)(byte)Clamp(Views, 2),
                };
            }

            private static int Clamp(int value, int max) { return Math.Max(0, Math.Min(max, value)); }
        }

        private void AppendLine(string name, JObject line) { AppendLineTo(root, name, line); }

        private static void AppendLineTo(string root, string name, JObject line)
        {
            // Write failures are swallowed, so failing to log a report or audit line never fails
            // the caller's operation.
            try { File.AppendAllText(Path.Combine(root, name), line.ToString(Formatting.None) + "\n"); }
            catch (Exception) { }
        }

        private static void AtomicWrite(string file, byte[] bytes)
        {
            // Writes a sibling .tmp file, deletes the target and then moves the temp file into
            // place, so a failure while writing the temp file leaves the target untouched.
            string tmp = file + ".tmp";
            File.WriteAllBytes(tmp, bytes);
            if (File.Exists(file)) File.Delete(file);
            File.Move(tmp, file);
        }

        private static void AtomicWriteText(string file, string text)
        {
            // A random six-character suffix gives each write its own temp name, so two writers of
            // the same JSON file, such as the server and an operator command, don't share one.
            string tmp = file + "." + Guid.NewGuid().ToString("N").Substring(0, 6) + ".tmp";
            File.WriteAllText(tmp, text);
            if (File.Exists(file)) File.Delete(file);
            File.Move(tmp, file);
        }

        private static void AddAll(JObject doc, string key, IEnumerable<string> values)
        {
            // Existing strings are kept and new ones added, and the array is stored in ordinal
            // order without duplicates.
            SortedSet<string> set = new SortedSet<string>(Strings(doc[key]), StringComparer.Ordinal);
            foreach (string value in values) set.Add(value);
            doc[key] = new JArray(set.Cast<object>().ToArray());
        }

        private static IEnumerable<string> Strings(JToken t)
        {
            JArray array = t as JArray;
            // Anything other than a JSON array yields nothing, and items that aren't strings are
            // skipped.
            return array == null ? Enumerable.Empty<string>() : array.Where(x => x.Type == JTokenType.String).Select(x => x.Value<string>());
        }

        private static HashSet<Hash32> Hashes(JToken t)
        {
            HashSet<Hash32> result = new HashSet<Hash32>();
            foreach (string s in Strings(t))
            {
                Hash32 h;
                // Strings that don't parse as a hash are dropped.
                if (Hash32.TryParseHex(s, out h)) result.Add(h);
            }
            return result;
        }

        private static void TryDelete(string file)
        {
            // Failures are ignored, so a file that can't be deleted stays where it is.
            try { if (File.Exists(file)) File.Delete(file); }
            catch (Exception) { }
        }

        private static string FirstLine(string text)
        {
            // Returns the text up to the first newline, and any carriage return before that
            // newline is kept.
            if (string.IsNullOrEmpty(text)) return "";
            int at = text.IndexOf('\n');
            return at < 0 ? text : text.Substring(0, at);
        }

        /// <summary>
        /// Truncates by UTF-16 code units, and null or empty text gives an empty string.
        /// </summary>
        private static string Clip(string text, int max) { return string.IsNullOrEmpty(text) ? "" : (text.Length <= max ? text : text.Substring(0, max)); }
    }
}
