using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using GameCommons.CustomContent;
using NoQuarter.Net;
using NoQuarter.Scripting;

namespace NoQuarter.Server
{
	/// <summary>
	/// Custom game types: one room's type, downloads to every member, uploads for play and publishing, validation,
	/// the published list, the library downloads, and reports.
	/// </summary>
	public sealed class ContentService
	{
		/// <summary>No content bytes, progress or validation report for this long draws STALLED.</summary>
		public const double StallSeconds = 15.0;
		/// <summary>An upload that doesn't complete in this long fails (`GameTypeRejected`).</summary>
		public const double UploadDeadlineSeconds = 60.0;
		/// <summary>At most this many uploads validate at a time.</summary>
		public const int MaxConcurrentUploads = 4;
		/// <summary>How many times a person may upload (not just play) a game type in an hour.</summary>
		public const int UploadsPerHour = 10;
		/// <summary>How many times a person may upload game types in a day.</summary>
		public const int UploadsPerDay = 30;
		/// <summary>The most one address may download from these services in an hour (no room needed).</summary>
		public const long DownloadBytesPerHourPerAddress = 64L * 1024 * 1024;
		/// <summary>What the server sends for game types, in total.</summary>
		public const int ServerBytesPerSecond = 2 * 1024 * 1024;
		/// <summary>What one download may use each second.</summary>
		public const int ConnectionBytesPerSecond = 256 * 1024;
		/// <summary>Type definitions the server has installed at once.</summary>
		public const int ContentCacheSize = 16;

		private readonly Dictionary<Session, Download> downloads = new Dictionary<Session, Download>();
		private readonly Dictionary<Session, Upload> uploads = new Dictionary<Session, Upload>();
		private readonly Dictionary<Hash32, GameTypeContent> contentCache = new Dictionary<Hash32, GameTypeContent>();
		private readonly LinkedList<Hash32> cacheOrder = new LinkedList<Hash32>();
		private readonly Dictionary<object, List<double>> uploadTimes = new Dictionary<object, List<double>>();
		private readonly Dictionary<System.Net.IPAddress, List<(double at, long bytes)>> downloadBytes = new Dictionary<System.Net.IPAddress, List<(double at, long bytes)>>();
		private readonly RoomServices s;
		private readonly IContentSource baseSource;
		private ushort lastTransferId;
		private readonly Queue<PackageSnapshot> renewals = new Queue<PackageSnapshot>();
		private double nextBlockPollAt;
		private double nextSweepAt;
		private bool renewing;

		public ContentService(RoomServices services, IGameTypeStore store, IValidationService validation, IContentSource baseSource)
		{
			s = services;
			Store = store;
			Validation = validation;
			this.baseSource = baseSource;
		}

		public IGameTypeStore Store { get; }
		public IValidationService Validation { get; }
		public int ActiveUploads => uploads.Count;
		public int ActiveDownloads => downloads.Count;
		/// <summary>Someone blocked this game type elsewhere; the hub stops rooms running it (the cached copy is dropped).</summary>
		public event Action<Hash32> TypeBlocked;

		// ---------- the room's type ----------

		/// <summary>What a room running this game type needs: the standard type for the zero hash, otherwise the
		/// game type the store has for it (`null` if it has none or won't load, in which case the room uses the standard type).</summary>
		public GameTypeContent ContentFor(Hash32 hash)
		{
			if (hash.IsZero) return s.Content;
			// The store is asked before the cache, so a cached type the store no longer accepts is
			// not returned.
			if (Store == null || Store.Lookup(hash, out var stored) != StoredState.Accepted) return null;   // removed since play started: standard type
			if (contentCache.TryGetValue(hash, out var cached))
			{
				// Moves the hash to the front, so the cache drops the least recently used type
				// first.
				cacheOrder.Remove(hash); cacheOrder.AddFirst(hash);
				return cached;
			}
			GameTypeContent fresh;
			try
			{
				var database = ContentDatabase.Load(new ContentLoadOptions
				{
					Source = ContentSources.ForGameType(baseSource, stored.Package),
					Mode = ContentLoadMode.Presentation,
					Log = new ServerLuaLog(s.Log)
				});
				fresh = new GameTypeContent(database, stored.Package, stored.Summary ?? stored.Package.Summarize(baseSource));
			}
			catch (Exception e)
			{
				s.Log.Error("game type " + hash.Short + " would not load: " + LogText.Clean(e.Message));
				return null;
			}
			// Data, types or data-layout errors on persisted content: same as not having it.
			if (!fresh.Database.Report.IsUsable)
			{
				s.Log.Error("game type " + hash.Short + " has load errors: " +
					LogText.Clean(string.Join("; ", fresh.Database.Report.Issues.Take(3))));
				return null;
			}
			contentCache[hash] = fresh;
			cacheOrder.AddFirst(hash);
			// The seventeenth type installed pushes out the one at the back of the order, so at
			// most 16 definitions stay loaded.
			while (cacheOrder.Count > ContentCacheSize)
			{
				var drop = cacheOrder.Last.Value;
				cacheOrder.RemoveLast();
				contentCache.Remove(drop);
			}
			return fresh;
		}

		/// <summary>Whether this server can run `hash` at all. When it can, but the game type has to come from
		/// the uploader, the caller asks for the bytes instead (the room holds the change until they come).</summary>
		public ErrorCode CheckUsable(Hash32 hash, out string detail, out bool needsUpload)
		{
			needsUpload = false;
			detail = null;
			if (hash.IsZero) return ErrorCode.Ok;   // Standard: the server's own type, always runnable
			if (Store == null || Store.Policy == GameTypePolicy.Off)
			{
				detail = "This server only runs Standard.";
				return ErrorCode.UploadsDisabled;
			}
			switch (Store.Lookup(hash, out var stored))
			{
				case StoredState.Accepted:
					return ErrorCode.Ok;
				case StoredState.Rejected:
					detail = Clip("The server rejected this game type: " + stored.Report);
					return ErrorCode.GameTypeRejected;
				case StoredState.Blocked:
					detail = "This game type was removed from this server.";
					return ErrorCode.GameTypeRejected;
				case StoredState.Held:
					detail = "This game type is waiting for a moderator's review.";
					return ErrorCode.GameTypeRejected;
			}
			// Not stored at all.
			if (Store.Policy == GameTypePolicy.Curated)
			{
				detail = "This server only runs its own game types.";
				return ErrorCode.UploadsDisabled;   // nothing for anyone else can be published here
			}
			needsUpload = true;
			return ErrorCode.Ok;
		}

		/// <summary>Offer the current type to one joining session (room already has the rights). Standard needs
		/// nothing (`Ready` straight away); otherwise a `ContentProvider` is queued and paced by `Pump`.</summary>
		public void Offer(Room room, RoomMember member)
		{
			if (member.IsBot) return;
			var session = member.Session;
			// Any earlier transfer to this session is cancelled first, so the client hears that
			// the old transfer id ended before the new offer comes.
			CancelDownload(session, ContentCode.Cancelled);
			var content = room.Content;
			// Standard needs no transfer. The member is Ready at 100% and no Download entry is
			// made.
			if (content.IsStandard) { room.SetMemberContent(member, MemberContent.Ready, 100); return; }
			var archive = content.Package.ToArchive();
			var provider = new ContentProvider(NextTransferId(), content.PackageHash, archive,
				(ushort)content.Package.Manifest.LuaApi, s.Now);
			downloads[session] = new Download
			{
				Session = session, Room = room, Hash = content.PackageHash,
				Provider = provider
			};
			// The member is Missing until the first ContentRequest, which turns them to
			// Downloading.
			room.SetMemberContent(member, MemberContent.Missing, 0);
			s.Outbox.Send(session, in provider.Offer);
		}

		/// <summary>Tear down everything a leaving session held: its download (sending a `Cancelled` `ContentDone`)
		/// and its upload (the waiting `done` callback, if any, is handed a failure).</summary>
		public void SessionLeft(Session session)
		{
			CancelDownload(session, ContentCode.Cancelled);
			// An upload being validated is left alone. Its Validated callback still runs, and
			// FinishUpload removes it then.
			if (uploads.TryGetValue(session, out var upload) && !upload.Validating)
			{
				// Validating stays owned by the validation worker; its result (or the timeout) cleans it up.
				uploads.Remove(session);
				upload.Done?.Invoke(UploadOutcome.Failed(ErrorCode.WrongState, "The upload stopped."));
			}
		}

		private void CancelDownload(Session session, ContentCode code)
		{
			if (!downloads.TryGetValue(session, out var download)) return;
			downloads.Remove(session);
			s.Outbox.Send(session, new ContentDone
			{
				TransferId = download.Provider.TransferId, Status = ContentStatus.Cancelled,
				Code = code, Detail = ""
			});
		}

		/// <summary>Stop a download; tell the member why.</summary>
		private void FailDownload(Download d, ContentCode code, string text)
		{
			downloads.Remove(d.Session);
			s.Outbox.Send(d.Session, new ContentDone
			{
				TransferId = d.Provider.TransferId, Status = ContentStatus.Failed,
				Code = code, Detail = Clip(text)
			});
			if (d.ForLibrary)
				s.Log.Info($"library download of {d.Hash.Short} to {d.Session} failed: {code}");
			else
			{
				var member = d.Room.Find(d.Session);
				if (member != null && !d.Room.IsClosed && d.Room.Content.PackageHash == d.Hash)
					d.Room.MemberContentFailed(member, text);
			}
		}

		// ---------- uploading ----------

		/// <summary>Begin accepting `hash` from `from` for play. On completion `done(outcome)` runs.</summary>
		public ErrorCode BeginUpload(Session from, Hash32 hash, Action<UploadOutcome> done, out string detail)
		{
			detail = null;
			if (Store == null || Validation == null || Store.Policy != GameTypePolicy.Open)
			{
				detail = "This server doesn't take game types from players.";
				return ErrorCode.UploadsDisabled;
			}
			if (Store.IsUploadBanned(from.Key, from.Address))
			{
				detail = "You can't upload game types to this server.";
				return ErrorCode.UploadsDisabled;
			}
			if (uploads.ContainsKey(from))
			{
				detail = "An upload of yours is still running.";
				return ErrorCode.TooSoon;
			}
			if (uploads.Count >= MaxConcurrentUploads)
			{
				detail = "The server is busy taking other game types. Try again shortly.";
				return ErrorCode.ServerBusy;
			}
			var now = s.Now;
			// Rate limits are per person: an address (what IP bans act on) and a key (what stops someone switching
			// addresses to validate a lot of work it has no room for).
			if (!UnderUploadRate(from.Address, now) || !UnderUploadRate(from.Key, now))
			{
				detail = $"At most {UploadsPerHour} game type uploads an hour.";
				return ErrorCode.RateLimited;
			}
			NoteUpload(from.Address, now);
			NoteUpload(from.Key, now);
			var transfer = NextTransferId();
			uploads[from] = new Upload
			{
				Session = from, Hash = hash, TransferId = transfer,
				StartedAt = now, LastProgressAt = now, Done = done
			};
			s.Outbox.Send(from, new ContentWanted { TransferId = transfer, ContentHash = hash });
			s.Log.Info($"upload of {hash.Short} from {from} started");
			return ErrorCode.Ok;
		}

		/// <inheritdoc cref="UploadsPerHour"/>
		private bool UnderUploadRate(object who, double now)
		{
			if (!uploadTimes.TryGetValue(who, out var times)) return true;
			times.RemoveAll(t => now - t > 86400);
			// Entries older than a day are dropped first. The person must then be under both
			// limits: fewer than 10 in the last hour and fewer than 30 in the last day.
			return times.Count(t => now - t <= 3600) < UploadsPerHour && times.Count < UploadsPerDay;
		}

		private void NoteUpload(object who, double now)
		{
			if (!uploadTimes.TryGetValue(who, out var times)) uploadTimes[who] = times = new List<double>();
			times.Add(now);
		}

		private void FinishUpload(Upload upload, UploadOutcome outcome, ContentStatus status, ContentCode code, string detail)
		{
			uploads.Remove(upload.Session);
			s.Outbox.Send(upload.Session, new ContentDone
			{
				TransferId = upload.TransferId, Status = status, Code = code, Detail = Clip(detail ?? "")
			});
			s.Log.Info($"upload of {upload.Hash.Short} from {upload.Session}: {(outcome.Accepted ? "accepted" : outcome.Code + " " + LogText.Clean(outcome.Detail, 200))}");
			upload.Done?.Invoke(outcome);
		}

		/// <summary>The package arrived; unpack and gate it, then hand it to validation.</summary>
		private void Received(Upload upload, byte[] blob)
		{
			// Made here so the store keeps who sent the package with whatever result it gets.
			var uploader = new Uploader(upload.Session.Key, upload.Session.Address, upload.Session.Name);
			if (blob == null)
			{
				FinishUpload(upload, UploadOutcome.Failed(ErrorCode.GameTypeRejected, "The upload was damaged. Try again."),
					ContentStatus.Failed, ContentCode.HashMismatch, "the data didn't match");
				return;
			}
			var problems = new List<string>();
			var package = PackageSnapshot.FromArchive(blob, Store.Limits, problems);
			if (package == null)
			{
				var text = "The game type can't be read: " + string.Join("; ", problems.Take(3));
				// Too large or unreadable is decided from the text of the problems: a problem
				// containing "over the" or "at most" counts as too large.
				var code = problems.Any(p => p.Contains("over the") || p.Contains("at most")) ? ErrorCode.GameTypeTooLarge : ErrorCode.GameTypeRejected;
				FinishUpload(upload, UploadOutcome.Failed(code, text), ContentStatus.Failed,
					code == ErrorCode.GameTypeTooLarge ? ContentCode.TooLarge : ContentCode.Unpack, text);
				return;
			}
			if (package.Hash != upload.Hash)
			{
				FinishUpload(upload, UploadOutcome.Failed(ErrorCode.GameTypeRejected, "The upload doesn't match the game type it was for."),
					ContentStatus.Failed, ContentCode.HashMismatch, "PackageHash mismatch");
				return;
			}
			// Lazy. The image hashes are only computed as IsBlocked enumerates them.
			var imageHashes = package.ImagePaths.Select(path => PackageHash.OfBytes(package.GetBytes(path)));
			if (Store.IsBlocked(package.Hash, imageHashes))
			{
				FinishUpload(upload, UploadOutcome.Failed(ErrorCode.GameTypeRejected, "This game type, or art in it, was removed from this server."),
					ContentStatus.Failed, ContentCode.PolicyForbids, "removed by the moderators");
				return;
			}
			// Static checks here reject a broken package before a worker starts.
			var preCheck = GameTypeValidator.Validate(package, baseSource, ValidationLevel.Static,
				new ValidationOptions { Limits = Store.Limits, ParseLua = false, DecodeImages = true });
			if (!preCheck.Accepted)
			{
				var report = preCheck.ToShortText();
				// A static failure is stored as rejected, so a later CheckUsable for this hash
				// answers from the store.
				Store.Reject(package, uploader, report);
				s.Outbox.Send(upload.Session, new ValidationStatus
				{
					TransferId = upload.TransferId, State = ValidationState.Rejected, Report = OneLine(report)
				});
				FinishUpload(upload, UploadOutcome.Failed(ErrorCode.GameTypeRejected,
					"The server rejected the game type: " + FirstLine(report)), ContentStatus.Failed, ContentCode.Invalid,
					FirstLine(report));
				return;
			}
			// Set before Submit. While it is set, Pump's timeouts, SessionLeft, extra chunks and
			// cancelling ContentDones all leave this upload alone.
			upload.Validating = true;
			// The callback can run more than once. Only the final update stores a result and
			// finishes the upload.
			if (!Validation.Submit(package, update => Validated(upload, package, uploader, update), out var backlog))
				// No worker at all: the upload is refused, not stored unvalidated.
				FinishUpload(upload, UploadOutcome.Failed(ErrorCode.ServerBusy, backlog),
					ContentStatus.Failed, ContentCode.Busy, backlog);
		}

		/// <summary>The validation worker answered for this upload.</summary>
		private void Validated(Upload upload, PackageSnapshot package, Uploader uploader, ValidationUpdate update)
		{
			// Progress is for the uploader ("Queued (N)"); the final result is kept until it's read.
			s.Outbox.Send(upload.Session, new ValidationStatus
			{
				TransferId = upload.TransferId, State = update.State, QueuePosition = Math.Min(63, Math.Max(0, update.QueuePosition)),
				Report = update.IsFinal ? OneLine(update.Report) : ""
			});
			if (!update.IsFinal) return;
			if (update.State == ValidationState.Accepted)
			{
				Store.Accept(package, package.Summarize(baseSource), uploader, update.Report);
				// The store has already accepted it at this point, so a load failure gives a
				// failed outcome while the type stays accepted in the store.
				var content = ContentFor(package.Hash);   // warm the cache while we are here
				if (content == null)
				{
					FinishUpload(upload, UploadOutcome.Failed(ErrorCode.GameTypeRejected, "The game type was accepted but won't load on this server."),
						ContentStatus.Failed, ContentCode.LoadError, "load error");
					return;
				}
				FinishUpload(upload, UploadOutcome.Ok(content), ContentStatus.Ready, ContentCode.None, "");
				return;
			}
			// A hold and a rejection both give GameTypeRejected to the caller. Only the text tells
			// them apart.
			if (update.Held) Store.Hold(package, uploader, update.Report);   // queue problem: keep the upload, retry later
			else Store.Reject(package, uploader, update.Report);             // a definitive answer: cache it
			// Never a bare "GameTypeRejected" on a hold — the text says what really happened.
			var text = update.Held ? "The game type is waiting for a moderator's review." : "The server rejected the game type: " + FirstLine(update.Report);
			FinishUpload(upload, UploadOutcome.Failed(ErrorCode.GameTypeRejected, text),
				ContentStatus.Failed, ContentCode.Invalid, FirstLine(update.Report));
		}

		/// <summary>Queue the published types the server installed in an older build for another look (called once
		/// at startup, after the store has been read). They are still listed while this runs; only ones that pass
		/// get the new stamp, and one that fails gets its newest earlier report back.</summary>
		public void RenewPublished()
		{
			if (Store == null || Validation == null) return;
			foreach (var package in Store.StalePublished()) renewals.Enqueue(package);
			if (renewals.Count > 0)
				s.Log.Info($"[GameTypes] validating {renewals.Count} published game types again for this build");
			NextRenewal();
		}

		/// <summary>How many are still waiting for that, for the status screen.</summary>
		public int RenewalsLeft => renewals.Count + (renewing ? 1 : 0);

		private void NextRenewal()
		{
			// One package is with the validator at a time. Packages that fail the static checks
			// are settled at once, and the loop moves on to the next without a worker.
			while (!renewing && renewals.Count > 0)
			{
				var package = renewals.Dequeue();
				// The whole-package checks are worth redoing here, for the same reasons a fresh upload is held or
				// rejected: a limit is a limit (this may be a new build), and Static/Limits errors never waste a run.
				var preCheck = GameTypeValidator.Validate(package, baseSource, ValidationLevel.Static,
					new ValidationOptions { Limits = Store.Limits, ParseLua = false, DecodeImages = true });
				if (!preCheck.Accepted)
				{
					Store.Renew(package, null, false, preCheck.ToShortText());
					continue;
				}
				renewing = true;
				// If Submit refuses, the package has already been taken off the queue. It is
				// logged and not tried again in this run.
				if (!Validation.Submit(package, update => Renewed(package, update), out var backlog))
				{
					renewing = false;
					s.Log.Info($"[GameTypes] {package.Hash.Short} not validated again: {backlog}");
				}
			}
		}

		private void Renewed(PackageSnapshot package, ValidationUpdate update)
		{
			// Only the final update frees the slot and starts the next one, so progress updates
			// never start two at once.
			if (!update.IsFinal) return;
			renewing = false;
			if (update.State == ValidationState.Accepted)
				Store.Renew(package, package.Summarize(baseSource), true, update.Report);
			else if (!update.Held)
				Store.Renew(package, null, false, update.Report);   // definitive failure: the report wins
			// Held (queue problem): the current result stays for another try later.
			NextRenewal();
		}

		// ---------- publishing ----------

		/// <summary>Put a game type on the shelf (`NamePublish`). Standard is already there.
		/// It is already stored and accepted when upload isn't needed; otherwise this validates it through the same
		/// path as any upload (`answer(ok, code, detail)`, run from the room's thread like everything else).</summary>
		public void Publish(Session from, Hash32 hash, Action<ErrorCode, string> answer)
		{
			// The zero hash is Standard, which is always listed, so it is refused before any store
			// lookup.
			if (hash.IsZero) { answer(ErrorCode.NotHost, "Standard comes with the game."); return; }
			var error = CheckUsable(hash, out var detail, out var needsUpload);
			if (error != ErrorCode.Ok) { answer(error, detail); return; }
			if (Store.Policy != GameTypePolicy.Open) { answer(ErrorCode.BadSettings, "This server only lists its own game types."); return; }
			if (Store.IsUploadBanned(from.Key, from.Address)) { answer(ErrorCode.BadSettings, "You can't publish game types on this server."); return; }
			var publisher = new Uploader(from.Key, from.Address, from.Name);
			if (!needsUpload) { MarkPublished(hash, publisher, answer); return; }
			// Publish reuses the upload path. Listing happens only in the done callback, after
			// validation accepts the type.
			error = BeginUpload(from, hash, outcome =>
			{
				if (outcome.Accepted) MarkPublished(hash, publisher, answer);
				else answer(outcome.Code, outcome.Detail);
			}, out detail);
			// When BeginUpload refuses, the callback is never run, so answer is called here
			// instead, once.
			if (error != ErrorCode.Ok) answer(error, detail);
		}

		private void MarkPublished(Hash32 hash, Uploader publisher, Action<ErrorCode, string> answer)
		{
			if (!Store.Publish(hash, publisher)) { answer(ErrorCode.GameTypeRejected, "It can't be listed on this server."); return; }   // its stored state moved on in the meantime
			s.Log.Info($"game type {hash.Short} published by {LogText.Clean(publisher.Name)} (key {publisher.Key.Short})");
			answer(ErrorCode.Ok, "");
		}

		// ---------- library downloads ----------

		/// <summary>Send a listed game type to someone browsing, with no room attached. The type must be
		/// one the servlist lists: published here, or one of these rooms' (`visible` — `Visible.GameTypes`).</summary>
		public ErrorCode BeginLibraryDownload(Session session, Hash32 hash, IEnumerable<Hash32> visible, out string detail)
		{
			detail = null;
			if (hash.IsZero) { detail = "Standard comes with the game."; return ErrorCode.BadSettings; }   // built in
			// A session has at most one download at a time, whether it is for a room or for the
			// library.
			if (downloads.ContainsKey(session)) { detail = "A download of yours is still running."; return ErrorCode.TooSoon; }
			// The type must be visible in a room or in the store's listed types, and it must also
			// be stored as Accepted with a package.
			if (Store == null || ((visible == null || !visible.Contains(hash)) && !Store.Listed.Any(t => t.Hash == hash))
				|| Store.Lookup(hash, out var stored) != StoredState.Accepted || stored.Package == null)
			{ detail = "That game type isn't on this server."; return ErrorCode.RoomNotFound; }
			var archive = stored.Package.ToArchive();
			// A first check against the whole archive. Each chunk is counted again as it goes out
			// in Pump.
			if (DownloadedLastHour(session.Address, s.Now) + archive.Length > DownloadBytesPerHourPerAddress)
			{ detail = "You downloaded too much from this server in the last hour."; return ErrorCode.RateLimited; }
			OfferToLibrary(session, hash, stored.Package);
			s.Log.Info($"library download of {hash.Short} ({PackageArchive.Kb(archive.Length)}) to {session} started");
			return ErrorCode.Ok;
		}

		private void OfferToLibrary(Session session, Hash32 hash, PackageSnapshot package, int retries = 0)
		{
			var archive = package.ToArchive();
			var provider = new ContentProvider(NextTransferId(), hash, archive, (ushort)package.Manifest.LuaApi, s.Now);
			downloads[session] = new Download
			{
				Session = session, Room = null, Hash = hash, Provider = provider, Retries = retries, Package = package
			};
			s.Outbox.Send(session, in provider.Offer);
		}

		// ---------- incoming uploader messages ----------

		/// <summary>`ContentRequest`/`ContentCredit` from a downloading member, `ContentOffer` from an uploader,
		/// `ContentChunk` from an uploader. `error` means the sender is removed.</summary>
		public bool Handle(Session from, in Envelope m, out string error)
		{
			error = null;
			var now = s.Now;
			switch (m.Type)
			{
				case MsgType.ContentRequest:
					// A message with an old transfer id finds no match and is ignored. It does not
					// count as an error.
					if (downloads.TryGetValue(from, out var download) && download.Provider.TransferId == m.ContentRequest.TransferId)
					{
						error = download.Provider.OnRequest(in m.ContentRequest, now);
						// Progress goes back to 0% (Downloading) when the client first asks for
						// data.
						if (error == null) SetDownloading(download, 0);
					}
					return error == null;
				case MsgType.ContentCredit:
					if (downloads.TryGetValue(from, out download) && download.Provider.TransferId == m.ContentCredit.TransferId)
						error = download.Provider.OnCredit(in m.ContentCredit, now);
					return error == null;
				case MsgType.ContentDone:
					DoneFrom(from, in m.ContentDone);
					return true;
				case MsgType.ContentOffer:
					return OfferFrom(from, in m.ContentOffer, now, out error);
				case MsgType.ContentChunk:
					// Chunks are taken only after an accepted offer made a ContentNeeder, and only
					// until validation starts.
					if (uploads.TryGetValue(from, out var upload) && upload.Needer != null &&
						upload.TransferId == m.ContentChunk.TransferId && !upload.Validating)
					{
						error = upload.Needer.OnChunk(in m.ContentChunk, now, out var credit);
						if (error != null) return false;
						upload.LastProgressAt = now;
						if (credit.HasValue) s.Outbox.Send(from, credit.Value);
						// VerifiedBlob can give null. Received treats that as a damaged upload.
						if (upload.Needer.Complete) Received(upload, upload.Needer.VerifiedBlob());
					}
					return true;
			}
			return true;
		}

		private void DoneFrom(Session from, in ContentDone done)
		{
			if (downloads.TryGetValue(from, out var download) && download.Provider.TransferId == done.TransferId)
			{
				// Removed no matter what the client reports, so a failed download is not retried
				// by Pump.
				downloads.Remove(from);   // the client says it has the content, succeeded or failed its own verification
				if (download.ForLibrary)
				{
					s.Log.Info($"library download of {download.Hash.Short} to {from}: {done.Status}" +
						(done.Status == ContentStatus.Failed ? $" {done.Code} {LogText.Clean(done.Detail, 120)}" : ""));
					return;
				}
				var member = download.Room.Find(from);
				// If the member left or the room moved to another type, the result no longer
				// applies and is dropped.
				if (member == null || download.Room.IsClosed || download.Room.Content.PackageHash != download.Hash) return;
				if (done.Status == ContentStatus.Ready || done.Status == ContentStatus.Resumed)
					download.Room.SetMemberContent(member, MemberContent.Ready, 100);
				else
				{
					var text = !string.IsNullOrEmpty(done.Detail) ? "Your game couldn't use the game type: " + done.Detail
						: "Your game couldn't download the game type (" + done.Code + ").";
					download.Room.MemberContentFailed(member, text);   // not cached: a bad build will work another time
				}
				return;
			}
			if (uploads.TryGetValue(from, out var upload) && upload.TransferId == done.TransferId && !upload.Validating)
				// A `ContentDone` for a running upload is cancellation.
				FinishUpload(upload, UploadOutcome.Failed(ErrorCode.GameTypeRejected, "The upload stopped: " + (!string.IsNullOrEmpty(done.Detail) ? done.Detail : done.Code.ToString())),
					ContentStatus.Cancelled, ContentCode.Cancelled, "");
		}

		private bool OfferFrom(Session from, in ContentOffer offer, double now, out string error)
		{
			error = null;
			if (!uploads.TryGetValue(from, out var upload) || upload.TransferId != offer.TransferId)
				return true;   // stale transfer id from a previous upload attempt: ignore
			if (upload.Needer != null) { error = "a second ContentOffer for one upload"; return false; }
			if (offer.ContentHash != upload.Hash) { error = "the upload's offer names another game type"; return false; }
			// Checked before a byte is sent. The upload is finished here but the sender stays
			// connected.
			if (offer.BlobSize > Store.Limits.MaxArchiveBytes)
			{
				// The room's rule (`TooLarge`): a limit is a limit; told about before a byte is sent.
				var text = $"'{upload.Hash.Short}' is {PackageArchive.Kb(offer.BlobSize)}; this server takes at most {PackageArchive.Kb(Store.Limits.MaxArchiveBytes)}.";
				FinishUpload(upload, UploadOutcome.Failed(ErrorCode.GameTypeTooLarge, text), ContentStatus.Failed, ContentCode.TooLarge, text);
				return true;
			}
			// With no server content, Lua API 1 is assumed.
			var serverLuaApi = s.Content?.Database.LuaApi ?? 1;
			if (offer.LuaApi > serverLuaApi)
			{
				var text = $"The game type needs a newer No Quarter (Lua API {offer.LuaApi}; this server has {serverLuaApi}).";
				FinishUpload(upload, UploadOutcome.Failed(ErrorCode.LuaApi, text), ContentStatus.Failed, ContentCode.LuaApi, text);
				return true;
			}
			upload.Needer = new ContentNeeder(in offer, now);
			upload.LastProgressAt = now;
			s.Outbox.Send(from, upload.Needer.FirstRequest());
			return true;
		}

		// ---------- pacing and timeouts ----------

		/// <summary>Feed chunks to every download within the server byte rate, fail stalled transfers, and poll the
		/// store for blocked game types.</summary>
		public void Pump()
		{
			var now = s.Now;
			Validation?.Poll();
			// The budget is shared by all downloads in this call: 2 MiB / 60 = 34952 bytes. A
			// chunk may take it below zero, which ends sending for the rest of this call.
			var budget = ServerBytesPerSecond / 60;   // this call's share of a second's total, shared
			foreach (var download in downloads.Values.ToList())
			{
				// A library download stops once its session has left its first state.
				if (download.ForLibrary && download.Session.State != default)
				{
					CancelDownload(download.Session, ContentCode.Cancelled);
					continue;
				}
				// Stall time is measured from the provider's last progress, not from when the
				// download started.
				if (now - download.Provider.LastProgressAt > StallSeconds)
				{
					RetryOrFail(download);
					continue;
				}
				// Each download gets at most its own share, so one download can't spend the whole budget
				// before the next is offered anything.
				var allowance = ConnectionBytesPerSecond / 60;
				while (budget > 0 && allowance > 0 && download.Provider.TryNextChunk(out var chunk))
				{
					if (!TakeDownloadBytes(download.Session, chunk.Data.Length, now))
					{
						// The content is fine; this address wants more than Downloads.*PerHourPerAddress allows.
						FailDownload(download, ContentCode.RateLimited, "You downloaded too much from this server in the last hour.");
						break;
					}
					s.Outbox.Send(download.Session, in chunk);
					budget -= chunk.Data.Length; allowance -= chunk.Data.Length;
				}
				// FailDownload may have removed this download in the loop, so progress is only set
				// while it is still there.
				if (downloads.ContainsKey(download.Session)) SetDownloading(download, download.Provider.Percent);
			}
			// Uploads that don't finish in time, and ones that stopped making progress.
			foreach (var upload in uploads.Values.ToList())
			{
				if (upload.Validating) continue;
				// Two limits: 60 seconds in all, or 15 seconds with no offer or chunk.
				if (now - upload.StartedAt > UploadDeadlineSeconds || now - upload.LastProgressAt > StallSeconds)
					FinishUpload(upload, UploadOutcome.Failed(ErrorCode.GameTypeRejected, "The upload took too long. Try again."),
						ContentStatus.Failed, ContentCode.Timeout, "timed out");
			}
			// Game types that gained a blocked image since they were stored stop running.
			if (Store != null && now >= nextBlockPollAt)
			{
				// The store is polled for blocked types at most once a second.
				nextBlockPollAt = now + 1.0;
				foreach (var hash in Store.PollBlocked(now))
				{
					// Dropped from the cache before the event fires, so a ContentFor call from a
					// handler loads from the store again.
					contentCache.Remove(hash);
					cacheOrder.Remove(hash);
					TypeBlocked?.Invoke(hash);
				}
			}
			// The per-person rate limits and download budgets: entries drop out once they're past their window.
			if (now >= nextSweepAt)
			{
				// Sweeps run every 60 seconds, the same length as the upload deadline.
				nextSweepAt = now + UploadDeadlineSeconds;
				SweepBudgets(now);
			}
		}

		/// <summary>Drop everything that can no longer refuse anyone anything: sliding windows past their hour/day,
		/// addresses with nothing in them.</summary>
		private void SweepBudgets(double now)
		{
			// The last entry is the newest. If it is more than an hour old, the whole list is, so
			// the address can go.
			foreach (var key in downloadBytes.Where(kv => kv.Value.Count == 0 || now - kv.Value[kv.Value.Count - 1].at > 3600).Select(kv => kv.Key).ToList())
				downloadBytes.Remove(key);
			foreach (var key in uploadTimes.Where(kv => kv.Value.Count == 0 || now - kv.Value[kv.Value.Count - 1] > 86400).Select(kv => kv.Key).ToList())
				uploadTimes.Remove(key);
		}

		/// <summary>Retry once with a fresh provider, otherwise (or if the member left) fail the download.</summary>
		private void RetryOrFail(Download d)
		{
			if (d.ForLibrary)
			{
				// A library retry resends the stored package, so a second stall ends it.
				if (d.Retries >= 1) FailDownload(d, ContentCode.Timeout, "The game type download stalled.");
				else OfferToLibrary(d.Session, d.Hash, d.Package, d.Retries + 1);
				return;
			}
			var member = d.Room.Find(d.Session);
			if (member == null || d.Room.IsClosed || d.Room.Content.PackageHash != d.Hash)
			{
				// The member left or the room changed type, so the download is dropped without a
				// message.
				downloads.Remove(d.Session);
				return;
			}
			if (d.Retries >= 1) FailDownload(d, ContentCode.Timeout, "The game type download stalled.");
			else
			{
				// Offer cancels this transfer (a Cancelled ContentDone) and puts a new Download in
				// its place. The retry count is copied to the new one afterwards.
				Offer(d.Room, member);            // a fresh transfer (new transfer id, fresh pacing) replaces this one
				if (downloads.TryGetValue(d.Session, out var fresh)) fresh.Retries = d.Retries + 1;
			}
		}

		private void SetDownloading(Download d, int percent)
		{
			// Only a changed percentage is passed on, so the room isn't updated on every Pump
			// call.
			if (percent == d.ShownPercent) return;
			d.ShownPercent = percent;
			if (d.ForLibrary) return;   // browsing downloads aren't member states
			var member = d.Room.Find(d.Session);
			// A member already Ready is never set back to Downloading.
			if (member != null && member.Content != MemberContent.Ready)
				d.Room.SetMemberContent(member, MemberContent.Downloading, percent);
		}

		/// <summary>Count `bytes` against an address's download budget for the last hour; refuse past it.</summary>
		private bool TakeDownloadBytes(Session session, int bytes, double now)
		{
			if (DownloadedLastHour(session.Address, now) + bytes > DownloadBytesPerHourPerAddress) return false;
			// The indexer can't throw here: the call to DownloadedLastHour just above always
			// creates the address's list.
			var list = downloadBytes[session.Address];
			// Chunks within a second of the last entry are added to that entry, so the list grows
			// by at most one entry a second rather than one per chunk.
			if (list.Count > 0 && now - list[list.Count - 1].at < 1.0)
				list[list.Count - 1] = (list[list.Count - 1].at, list[list.Count - 1].bytes + bytes);
			else
				list.Add((now, bytes));
			return true;
		}

		private long DownloadedLastHour(System.Net.IPAddress address, double now)
		{
			// Entries older than an hour are removed on every read, so the total is a sliding
			// one-hour window.
			if (!downloadBytes.TryGetValue(address, out var list)) downloadBytes[address] = list = new List<(double, long)>();
			list.RemoveAll(e => now - e.at > 3600);
			long total = 0;
			foreach (var e in list) total += e.bytes;
			return total;
		}

		// ---------- reports ----------

		/// <summary>File a `ReportGameType`. It must be for a game type this servlist lists (one of these rooms' `visible`,
		/// or one the store has), and a short hash must resolve to a full one in `visible`.</summary>
		public ErrorCode Report(Session from, in ReportGameType report, IEnumerable<Hash32> visible)
		{
			var hash = report.ContentHash;
			if (hash.IsZero) return ErrorCode.BadSettings;   // Standard isn't about any server
			// With no store there is nowhere to file the report, yet the sender is still told Ok.
			if (Store == null) return ErrorCode.Ok;
			if (hash.IsPrefixOnly)
			{
				var prefix = hash.Prefix;
				// With no match, FirstOrDefault gives the default hash, which the check below
				// reads as not found. Zero hashes are skipped so they never count as a match.
				var match = visible.FirstOrDefault(v => !v.IsZero && v.Prefix == prefix);
				if (match.IsZero) return ErrorCode.RoomNotFound;
				hash = match;
			}
			else if (!visible.Contains(hash) && Store.Lookup(hash, out _) == StoredState.Unknown) return ErrorCode.RoomNotFound;
			if (Store.Report(hash, new Uploader(from.Key, from.Address, from.Name), report.Reason, LogText.Clean(report.Text ?? "", 256)))
				s.Log.Warn($"report: {from} reported game type {hash.Short} ({report.Reason}): {LogText.Clean(report.Text ?? "", 200)}");
			return ErrorCode.Ok;
		}

		private ushort NextTransferId()
		{
			// Counts 1 to 65535 and wraps back to 1, so a transfer id is never 0. From 65535,
			// 65535 % 65535 is 0 and the next id is 1.
			lastTransferId = (ushort)((lastTransferId % 0xFFFF) + 1);
			return lastTransferId;
		}

		/// <summary>Put a report on one line, so the uploader's `ValidationStatus` line stays one protocol line.</summary>
		private static string OneLine(string report) => Clip((report ?? "").Replace("\n", " · "), 2000);

		/// <summary>The report's first line (what an `ErrorDetail` can carry besides a code).</summary>
		private static string FirstLine(string text)
		{
			if (string.IsNullOrEmpty(text)) return "";
			var newline = text.IndexOf('\n');
			return newline < 0 ? text : text.Substring(0, newline);
		}

		/// <summary>
		/// The result is never longer than max: with max 120 it keeps 119 characters plus "…".
		/// </summary>
		private static string Clip(string text, int max = 120) =>
			string.IsNullOrEmpty(text) ? "" : text.Length <= max ? text : text.Substring(0, max - 1) + "…";

		private sealed class Download
		{
			public Session Session;
			public Room Room;
			public Hash32 Hash;
			public ContentProvider Provider;
			public int Retries;
			/// <summary>
			/// Room downloads get their package from the room's content again when retried, so this
			/// is left null for them.
			/// </summary>
			public PackageSnapshot Package;   // only for library downloads (a retry offers the same thing again)
			public bool ForLibrary => Room == null;
			/// <summary>
			/// -1 means nothing has been shown yet, so the first progress report (even 0%) always
			/// goes through.
			/// </summary>
			public int ShownPercent = -1;
		}

		private sealed class Upload
		{
			public Session Session;
			public Hash32 Hash;
			public ushort TransferId;
			public ContentNeeder Needer;
			public double StartedAt;
			public double LastProgressAt;
			public bool Validating;
			public Action<UploadOutcome> Done;
		}
	}
}
