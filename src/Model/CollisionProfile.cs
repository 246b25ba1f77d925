using System;
using System.Collections.Generic;

namespace NoQuarter.Model {

	/// <summary>
	/// One participant's say in who it collides with: the tags it wears, and the
	/// tags worth reacting to, by whether the other thing is on its team.
	/// </summary>
	public sealed class CollisionProfile {

		/// <summary>
		/// All four sets compare case-insensitively, so tag case never matters.
		/// </summary>
		public readonly HashSet<string> Tags;

		/// <summary>Collides whatever the other thing's team.</summary>
		public readonly HashSet<string> Neutral;

		/// <summary>Collides only with something on another team.</summary>
		public readonly HashSet<string> Foe;

		/// <summary>Collides only with something on our own team.</summary>
		public readonly HashSet<string> Friend;

		public CollisionProfile(IEnumerable<string> tags, IEnumerable<string> neutral, IEnumerable<string> foe, IEnumerable<string> friend) {
			// A null list becomes an empty set, so a profile with nulls matches nothing.
			Tags = new HashSet<string>(tags ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
			Neutral = new HashSet<string>(neutral ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
			Foe = new HashSet<string>(foe ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
			Friend = new HashSet<string>(friend ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Returns a new instance on every call. CollisionCache keys on reference identity, so each
		/// None gets its own cache entries.
		/// </summary>
		public static CollisionProfile None { get { return new CollisionProfile(null, null, null, null); } }
		public bool HasTag(string tag) { return Tags.Contains(tag); }

		public static bool CanCollide(CollisionProfile a, CollisionProfile b, bool sameTeam) {
			// Symmetric: one side reacting is enough for the pair to collide.
			return a.Reacts(b, sameTeam) || b.Reacts(a, sameTeam);
		}

		bool Reacts(CollisionProfile other, bool sameTeam) {
			// Neutral tags win before team is considered.
			if (Neutral.Overlaps(other.Tags)) return true;
			if (sameTeam) return Friend.Overlaps(other.Tags);
			return Foe.Overlaps(other.Tags);
		}
	}

	/// <summary>
	/// Remembers each answer, keyed by the two profiles and whether they share a
	/// team, so the tag sets are compared only once per pair.
	/// </summary>
	public sealed class CollisionCache {
		/// <summary>
		/// Keys are ordered, so (a, b) and (b, a) are cached separately, though both give the same
		/// answer.
		/// </summary>
		readonly Dictionary<(CollisionProfile, CollisionProfile, bool), bool> answers = new Dictionary<(CollisionProfile, CollisionProfile, bool), bool>();

		public bool CanCollide(CollisionProfile a, CollisionProfile b, bool sameTeam) {
			var key = (a, b, sameTeam);
			if (answers.TryGetValue(key, out bool hit)) return hit;
			hit = CollisionProfile.CanCollide(a, b, sameTeam);
			answers[key] = hit;
			return hit;
		}
	}
}
