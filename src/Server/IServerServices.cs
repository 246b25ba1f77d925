using System;
using System.Net;
using System.Security.Cryptography;
using GameCommons.CustomContent;
using NoQuarter.Net;
using NoQuarter.Scripting;

namespace NoQuarter.Server
{
	public interface IValidationService
	{
		/// <summary>
		/// False when the package is not taken, with the reason in refusal; onUpdate is called only
		/// for accepted submissions.
		/// </summary>
		bool Submit(PackageSnapshot package, Action<ValidationUpdate> onUpdate, out string refusal);
		/// <summary>called on the pump's own thread (validation never waits for a match).</summary>
		void Poll();
	}

	public enum StoredState
	{
		/// <summary>
		/// Unknown is 0 so a defaulted value reads as not yet anywhere, matching Lookup's null
		/// entry.
		/// </summary>
		Unknown = 0,
		Accepted = 1,
		Rejected = 2,
		Blocked = 3,
		/// <summary>
		/// Held keeps the file but leaves it out of Listed.
		/// </summary>
		Held = 4,
	}

	public interface IGameTypeStore
	{
		GameTypePolicy Policy { get; }
		PackageLimits Limits { get; }
		/// <summary>whether a package may be offered for a hash: known PACKAGE_* answer, or
		/// PACKAGE_UNKNOWN with <paramref name="entry"/>=null, meaning not yet anywhere.</summary>
		StoredState Lookup(Hash32 hash, out StoredGameType entry);
		System.Collections.Generic.IReadOnlyList<StoredGameType> Listed { get; }
		void Accept(PackageSnapshot package, GameTypeSummary summary, Uploader uploader, string report);
		/// <summary>a reach confirmed this build is actually running the type: the other half
		/// of eligibility. False, and the stored file still
		/// deleted, when the type cannot be listed any more.</summary>
		bool Publish(Hash32 hash, Uploader publisher);
		void Reject(PackageSnapshot package, Uploader uploader, string report);
		/// <summary>keep the file out of the list without deleting it: the answer is not made known
		/// to clients and is handed out again unchanged.</summary>
		void Hold(PackageSnapshot package, Uploader uploader, string reason);
		/// <summary>the published packages whose acceptance is old enough to be reviewed again,
		/// so a nightly job can re-run them under the current engine and word lists.</summary>
		System.Collections.Generic.IReadOnlyList<PackageSnapshot> StalePublished();
		/// <summary>a review pass finished: restamp the acceptance with the new time and engine
		/// build and the new (usually empty) rejection report. A listed entry may come back
		/// unlisted (still in the store, nothing more to show), which is the point of reviewing.</summary>
		void Renew(PackageSnapshot package, GameTypeSummary summary, bool accepted, string report);
		/// <summary>
		/// Records a use of the type by hash.
		/// </summary>
		void Used(Hash32 hash);
		/// <summary>
		/// Records a match fault against the type with its text.
		/// </summary>
		void Faulted(Hash32 hash, string text);

		// ── the store's other answer, demand ──

		/// <summary>a listed file has been reported. False when the file is not one this store lists, which is the packet's "does not
		/// include it", so it is ignored even if the reporter names it.</summary>
		bool Report(Hash32 hash, Uploader reporter, ReportReason reason, string text);
		/// <summary>whether an uploader's right to send a file is withdrawn, by account or by
		/// network address: the gate that runs before anything else,
		/// so a campaign cannot spend the server's time at all.</summary>
		bool IsUploadBanned(PlayerKey key, IPAddress address);
		/// <summary>whether a type that names any of these hashes may be offered, started or
		/// acknowledged: one image ban or one type ban anywhere in the set.</summary>
		bool IsBlocked(Hash32 packageHash, System.Collections.Generic.IEnumerable<Hash32> imageHashes);
		/// <summary>hashes that became blocked since the last call, for the session that is
		/// running them now to stop, each returned exactly once.</summary>
		System.Collections.Generic.IReadOnlyList<Hash32> PollBlocked(double now);
	}

	public interface IServerClock
	{
		/// <summary>
		/// Seconds as a double; PollBlocked takes this value as now.
		/// </summary>
		double Now { get; }
		/// <summary>
		/// Whole seconds since the Unix epoch, unsigned 32-bit.
		/// </summary>
		uint UnixTime { get; }
	}

	public interface IServerLog
	{
		void Info(string message);
		void Warn(string message);
		void Error(string message);
	}

	public interface IServerServices
	{
		IServerClock Clock { get; }
		IServerLog Log { get; }
		StandardContent Content { get; }
		IMatchRunnerFactory Runners { get; }
		IGameTypeStore GameTypes { get; }
		IValidationService Validation { get; }
		/// <summary>
		/// Records a client's prediction fault, tied to package, account and address so bans can
		/// use either.
		/// </summary>
		void ReportClientFault(Hash32 packageHash, Net.PlayerKey playerKey, IPAddress address, Net.PredictionFaultKind kind);
		Scripting.IContentSource BaseSource { get; }
	}
}
