using System;
using System.Collections.Generic;

namespace NoQuarter.Model {

	/// <summary>
	/// Finds where a body stuck inside solid geometry must go: the nearest clear
	/// point, tested with <c>Collision.Overlaps</c> against every solid.
	///
	/// Contacts are tried nearest-first and a candidate is only clear when that
	/// test says so of it.
	/// </summary>
	public sealed class SolidEscape {

		/// <summary>
		/// Extra clearance added beyond each contact.
		/// </summary>
		public const float Margin = 1f;

		// The search reach starts here and doubles up to MaxReach.
		const float FirstReach = 256f;
		const float MaxReach = 65536f;
		// Cap on the candidates made from crossing pairs of lines.
		const int MaxCandidates = 65536;
		const float MinDet = 1e-4f;

		readonly List<int> near = new List<int>();
		readonly List<Line> lines = new List<Line>();
		readonly List<Candidate> candidates = new List<Candidate>();
		readonly Comparison<Candidate> nearestFirst = NearestFirst;

		// Nearest first; ties keep the order the candidates were made in.
		static int NearestFirst(Candidate a, Candidate b) {
			int dist = a.DistSq.CompareTo(b.DistSq);
			return dist != 0 ? dist : a.Order.CompareTo(b.Order);
		}

		struct Candidate {
			public UnityEngine.Vector2 At;
			public float DistSq;
			public int Order;
		}

		struct Line {
			public UnityEngine.Vector2 N;
			public float C;
		}

		/// <summary>Whether any of the solids contains <paramref name="point"/>.</summary>
		public static bool Holds(IReadOnlyList<HitShape> solids, UnityEngine.Vector2 point) {
			for (int i = 0; i < solids.Count; i++) {
				var h = solids[i];
				float reach = Reach(in h);
				// Cheap bounding-circle check before the exact containment test.
				if ((point - h.Center).sqrMagnitude <= reach * reach && h.Contains(point)) return true;
			}
			return false;
		}

		/// <summary>
		/// A point inside <paramref name="bounds"/> where <paramref name="body"/>
		/// overlaps none of <paramref name="solids"/>, as near <c>body.Center</c> as
		/// the solids allow: the contact lines of nearby solids and the crossings of
		/// each pair, with the reach doubling until one is clear. False if the
		/// centre is not inside a solid or no clear point is found.
		/// </summary>
		public bool TryEscape(in HitShape body, IReadOnlyList<HitShape> solids, UnityEngine.Rect bounds, out UnityEngine.Vector2 to) {
			var from = Clamp(body.Center, bounds);
			to = from;
			// Fails if the clamped centre is not inside a solid, so a free body is left unmoved.
			if (solids.Count == 0 || !SimLimits.IsFinite(from.x) || !SimLimits.IsFinite(from.y) || !Holds(solids, from)) return false;

			float bodyReach = Reach(in body);
			// The search never needs to reach past the map plus the body's own reach.
			float cap = (bounds.width + bounds.height) * 2f + bodyReach;
			// The cap covers an infinite or huge map; the doubling loop stops once reach reaches
			// the cap.
			if (!SimLimits.IsFinite(cap) || cap > MaxReach) cap = MaxReach;

			for (float reach = FirstReach; ; reach *= 2f) {
				bool last = reach >= cap;
				// A candidate further than this could have a nearer one among solids
				// not gathered at this reach.
				float limit = last ? float.MaxValue : reach - bodyReach - Margin;
				// On early small passes the limit can be zero or negative; such a pass is skipped
				// and the reach doubles.
				if (limit > 0f) {
					Gather(from, solids, reach);
					MakeCandidates(from, in body, solids, bounds, limit);
					float limitSq = last ? float.MaxValue : limit * limit;
					for (int i = 0; i < candidates.Count; i++) {
						var c = candidates[i];
						// Candidates are sorted nearest-first, so the first one past the limit
						// ends the scan.
						if (c.DistSq > limitSq) break;
						if (Clear(in body, c.At, solids)) {
							to = c.At;
							return true;
						}
					}
				}
				if (last) return false;
			}
		}

		/// <summary>The solids which could reach out <paramref name="reach"/> of <paramref name="from"/>.</summary>
		/// <remarks>Reach already covers each solid's own extent.</remarks>
		void Gather(UnityEngine.Vector2 from, IReadOnlyList<HitShape> solids, float reach) {
			near.Clear();
			for (int i = 0; i < solids.Count; i++) {
				var h = solids[i];
				float r = Reach(in h) + reach;
				if ((h.Center - from).sqrMagnitude <= r * r) near.Add(i);
			}
		}

		void MakeCandidates(UnityEngine.Vector2 from, in HitShape body, IReadOnlyList<HitShape> solids, UnityEngine.Rect bounds, float limit) {
			candidates.Clear();
			lines.Clear();
			int order = 0;
			// The map's edges are contact lines too.
			AddLine(new UnityEngine.Vector2(1f, 0f), bounds.xMin, from, limit);
			AddLine(new UnityEngine.Vector2(-1f, 0f), -bounds.xMax, from, limit);
			AddLine(new UnityEngine.Vector2(0f, 1f), bounds.yMin, from, limit);
			AddLine(new UnityEngine.Vector2(0f, -1f), -bounds.yMax, from, limit);

			// A circular contact leaves a whole ring of tangent planes, and the
			// nearest point is the one toward `from`.
			foreach (int i in near) {
				var h = solids[i];
				if (h.Kind == ShapeKind.Circle) {
					var toward = from - h.Center;
					float dist = toward.magnitude;
					var around = dist > 0f ? toward / dist : new UnityEngine.Vector2(1f, 0f);
					// Cleared by the circle radius, plus the body's extent toward it, plus Margin,
					// straight away from the circle centre.
					Add(h.Center + around * (h.Radius + Extent(in body, around) + Margin), from, bounds, ref order);
					continue;
				}
				var x = h.AxisX;
				var y = h.AxisY;
				AddFace(h.Center, x, h.HalfWidth, in body, from, limit);
				AddFace(h.Center, -x, h.HalfWidth, in body, from, limit);
				AddFace(h.Center, y, h.HalfLength, in body, from, limit);
				AddFace(h.Center, -y, h.HalfLength, in body, from, limit);
			}

			// The nearest point on each line, then the crossing of every pair of lines.
			for (int i = 0; i < lines.Count; i++) {
				var l = lines[i];
				// Projects from onto the line: moves along N by the clearance c - n·from.
				Add(from + l.N * (l.C - UnityEngine.Vector2.Dot(l.N, from)), from, bounds, ref order);
			}
			// Pairs grow as the square of the line count; MaxCandidates bounds this work.
			for (int i = 0; i < lines.Count && candidates.Count < MaxCandidates; i++) {
				var p = lines[i];
				for (int j = i + 1; j < lines.Count && candidates.Count < MaxCandidates; j++) {
					var q = lines[j];
					float det = p.N.x * q.N.y - p.N.y * q.N.x;
					// Nearly parallel lines have no useful crossing, so the pair is skipped.
					if (det > -MinDet && det < MinDet) continue;
					// Cramer: clearance along each normal comes out exactly the plane's c.
					var point = new UnityEngine.Vector2((p.C * q.N.y - q.C * p.N.y) / det, (p.N.x * q.C - q.N.x * p.C) / det);
					Add(point, from, bounds, ref order);
				}
			}
			candidates.Sort(nearestFirst);
		}

		void AddFace(UnityEngine.Vector2 center, UnityEngine.Vector2 normal, float half, in HitShape body, UnityEngine.Vector2 from, float limit) {
			// Plane offset is the face distance from the centre plus how far the body reaches
			// along the normal, plus Margin.
			AddLine(normal, UnityEngine.Vector2.Dot(normal, center) + half + Extent(in body, normal) + Margin, from, limit);
		}

		void AddLine(UnityEngine.Vector2 n, float c, UnityEngine.Vector2 from, float limit) {
			float clearance = c - UnityEngine.Vector2.Dot(n, from);
			// Lines too far to give a candidate within limit are dropped early.
			if (!SimLimits.IsFinite(clearance) || clearance > limit || clearance < -limit) return;
			lines.Add(new Line { N = n, C = c });
		}

		void Add(UnityEngine.Vector2 at, UnityEngine.Vector2 from, UnityEngine.Rect bounds, ref int order) {
			if (!SimLimits.IsFinite(at.x) || !SimLimits.IsFinite(at.y)) return;
			// Clamped into bounds before measuring, so DistSq is the distance to the point
			// actually tried.
			at = Clamp(at, bounds);
			candidates.Add(new Candidate { At = at, DistSq = (at - from).sqrMagnitude, Order = order++ });
		}

		static bool Clear(in HitShape body, UnityEngine.Vector2 at, IReadOnlyList<HitShape> solids) {
			var h = body;
			// Copy of the body moved to the candidate; the caller's shape is untouched.
			h.Center = at;
			float bodyReach = Reach(in body);
			for (int i = 0; i < solids.Count; i++) {
				var s = solids[i];
				float reach = Reach(in s) + bodyReach;
				if ((s.Center - at).sqrMagnitude > reach * reach) continue;
				if (Collision.Overlaps(in h, in s)) return false;
			}
			return true;
		}

		/// <summary>Furthest the shape reaches out along a unit direction.</summary>
		static float Extent(in HitShape s, UnityEngine.Vector2 dir) {
			if (s.Kind == ShapeKind.Circle) return s.Radius;
			// Support distance of a box along dir. Example: an axis-aligned 3 by 1 box along (1,
			// 0) gives 3.
			return UnityEngine.Mathf.Abs(UnityEngine.Vector2.Dot(dir, s.AxisX)) * s.HalfWidth
				+ UnityEngine.Mathf.Abs(UnityEngine.Vector2.Dot(dir, s.AxisY)) * s.HalfLength;
		}

		static float Reach(in HitShape s) {
			return s.Kind == ShapeKind.Circle ? s.Radius : UnityEngine.Mathf.Sqrt(s.HalfWidth * s.HalfWidth + s.HalfLength * s.HalfLength);
		}

		static UnityEngine.Vector2 Clamp(UnityEngine.Vector2 p, UnityEngine.Rect b) {
			return new UnityEngine.Vector2(UnityEngine.Mathf.Clamp(p.x, b.xMin, b.xMax), UnityEngine.Mathf.Clamp(p.y, b.yMin, b.yMax));
		}
	}
}
