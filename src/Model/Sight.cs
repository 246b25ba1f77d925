using System;
using System.Collections.Generic;

namespace NoQuarter.Model {

	/// <summary>A seeing sweep as plain values: where the eyes are, which way they face, and both ranges.</summary>
	public struct SightCone {
		public UnityEngine.Vector2 Origin;
		/// <summary>Radians, the direction the cone faces.</summary>
		public float Facing;
		/// <summary>Half the cone's opening angle; anything reaching Pi reads as a full circle.</summary>
		public float HalfAngle;
		public float Length;
		public float Near;

		/// <summary>Whether the cone covers the full circle.</summary>
		public bool AllRound { get { return HalfAngle >= 3.1414928f; } }

		/// <summary>How far the eyes carry along direction <c>angle</c>; <c>Near</c> outside the cone.</summary>
		public float Reach(float angle) {
			// The angle is measured from Facing, so only its difference from Facing matters.
			return AllRound || System.Math.Abs(SimMath.AngleDelta(Facing, angle)) <= HalfAngle ? Length : Near;
		}
	}

	/// <summary>
	/// The cover sight is cast against: every live level object tagged as rock,
	/// taken from the world's level objects and replicated actors.
	/// </summary>
	public sealed class SightLines {

		/// <summary>Angle between rays inside the cone.</summary>
		public const float ConeStep = 0.02617994f;
		/// <summary>Angle between rays outside the cone, where they reach only Near.</summary>
		public const float NearStep = 0.20943952f;

		const float Pi = 3.1415927f;

		readonly List<HitShape> rocks = new List<HitShape>();
		/// <summary>
		/// Parallel to rocks: reach[i] is a bounding radius for rocks[i], the circumradius for a
		/// box.
		/// </summary>
		readonly List<float> reach = new List<float>();
		/// <summary>Angle relative to Facing, how far that ray reaches, and the order it was added in.</summary>
		readonly List<(float rel, float len, int tie)> rays = new List<(float, float, int)>(512);
		readonly Comparison<(float rel, float len, int tie)> sweepOrder = SweepOrder;

		static int SweepOrder((float rel, float len, int tie) p, (float rel, float len, int tie) q) {
			// The tie index keeps sorting stable, so rays at equal angles stay in insertion order.
			int by = p.rel.CompareTo(q.rel);
			return by != 0 ? by : p.tie.CompareTo(q.tie);
		}
		/// <summary>How far either side of a silhouette edge's angle its two extra rays are cast.</summary>
		const float CornerNudge = 0.0008f;

		public int Count { get { return rocks.Count; } }

		public static bool Blocks(Actor a) {
			return a.IsLevelObject && !a.IsDead && a.HasTag("rock");
		}

		public void Refresh(World world) {
			rocks.Clear();
			reach.Clear();
			if (world == null) return;
			foreach (var o in world.LevelObjects) Add(o);
			foreach (var o in world.ReplicaActors) Add(o);
		}

		void Add(Actor a) {
			if (!Blocks(a)) return;
			var s = a.HitBox;
			// Degenerate shapes are skipped. The public Add(HitShape) does not filter them.
			if (s.HalfWidth <= 0f || (s.Kind != ShapeKind.Circle && s.HalfLength <= 0f)) return;
			rocks.Add(s);
			reach.Add(s.Kind == ShapeKind.Circle ? s.HalfWidth : UnityEngine.Mathf.Sqrt(s.HalfWidth * s.HalfWidth + s.HalfLength * s.HalfLength));
		}

		/// <summary>Adds a shape to the cover directly.</summary>
		public void Add(HitShape shape) {
			rocks.Add(shape);
			reach.Add(shape.Kind == ShapeKind.Circle ? shape.HalfWidth : UnityEngine.Mathf.Sqrt(shape.HalfWidth * shape.HalfWidth + shape.HalfLength * shape.HalfLength));
		}

		/// <summary>Distance along <c>dir</c> to the first rock, or <c>max</c> if none is hit sooner.</summary>
		public float Cast(UnityEngine.Vector2 from, UnityEngine.Vector2 dir, float max) {
			float t = max;
			for (int i = 0; i < rocks.Count; i++) {
				var s = rocks[i];
				var to = s.Center - from;
				float along = to.x * dir.x + to.y * dir.y;
				float pad = reach[i];
				// Rejects rocks whose bounding circle lies behind the ray start or beyond the
				// current best hit; t shrinks as hits are found.
				if (along < -pad || along - pad > t) continue;
				// Squared perpendicular distance from the rock centre to the ray; further than pad
				// means the ray cannot touch it.
				if (to.sqrMagnitude - along * along > pad * pad) continue;
				float hit = s.Kind == ShapeKind.Circle ? CastCircle(to, dir, s.HalfWidth) : CastBox(in s, from, dir);
				if (hit >= 0f && hit < t) t = hit;
			}
			return t;
		}

		/// <summary>Distance to where the ray first enters the circle; -1 if it misses or starts inside.</summary>
		static float CastCircle(UnityEngine.Vector2 to, UnityEngine.Vector2 dir, float radius) {
			float along = to.x * dir.x + to.y * dir.y;
			float offSq = to.sqrMagnitude - radius * radius;
			// A ray starting inside reports no hit, so the eyes see out of a rock they stand in.
			if (offSq <= 0f) return -1f; // already inside
			float disc = along * along - offSq;
			if (disc < 0f) return -1f; // the ray passes wide
			// The nearer root is the entry point; a negative value means the circle lies behind.
			float t = along - UnityEngine.Mathf.Sqrt(disc);
			return t >= 0f ? t : -1f;
		}

		/// <summary>
		/// Slab method in the box's own axes; -1 if the ray misses or starts inside.
		/// </summary>
		static float CastBox(in HitShape s, UnityEngine.Vector2 from, UnityEngine.Vector2 dir) {
			var x = s.AxisX;
			var y = s.AxisY;
			var rel = from - s.Center;
			float o1 = rel.x * x.x + rel.y * x.y;
			float o2 = rel.x * y.x + rel.y * y.y;
			float d1 = dir.x * x.x + dir.y * x.y;
			float d2 = dir.x * y.x + dir.y * y.y;
			float h1 = s.HalfWidth;
			float h2 = s.HalfLength;
			if (UnityEngine.Mathf.Abs(o1) <= h1 && UnityEngine.Mathf.Abs(o2) <= h2) return -1f;
			float tMin = float.NegativeInfinity;
			float tMax = float.PositiveInfinity;
			if (!Slab(o1, d1, h1, ref tMin, ref tMax) || !Slab(o2, d2, h2, ref tMin, ref tMax)) return -1f;
			return tMin >= 0f ? tMin : -1f;
		}

		static bool Slab(float o, float d, float half, ref float tMin, ref float tMax) {
			// A ray parallel to a slab hits only if it already lies between that slab's planes.
			if (UnityEngine.Mathf.Abs(d) < 1e-6f) return UnityEngine.Mathf.Abs(o) <= half;
			float a = (-half - o) / d;
			float b = (half - o) / d;
			if (a > b) {
				float tmp = a;
				a = b;
				b = tmp;
			}
			if (a > tMin) tMin = a;
			if (b < tMax) tMax = b;
			return tMin <= tMax;
		}

		/// <summary>Whether nothing blocks the line from <c>a</c> to <c>b</c>, allowing half a unit short of <c>b</c>.</summary>
		public bool Clear(UnityEngine.Vector2 a, UnityEngine.Vector2 b) {
			var delta = b - a;
			float len = delta.magnitude;
			if (len < 0.001f) return true;
			// The half-unit allowance lets a target touching cover at b still count as visible.
			return Cast(a, delta / len, len) >= len - 0.5f;
		}

		/// <summary>
		/// Whether a circle of <c>radius</c> centred at <c>point</c> is in sight of a cone with its eyes at <c>origin</c>.
		/// </summary>
		public bool Sees(in SightCone cone, UnityEngine.Vector2 point, float radius) {
			var to = point - cone.Origin;
			float range = to.magnitude;
			// A circle enclosing the eyes is always seen, with no line test.
			if (range <= radius) return true;
			// Within Near the angle does not matter, only the line.
			if (range > cone.Near + radius) {
				if (range > cone.Length + radius) return false;
				if (!cone.AllRound) {
					// A circle at this range spans asin(radius / range) either side of its centre.
					float off = UnityEngine.Mathf.Abs(SimMath.AngleDelta(cone.Facing, SimMath.Angle(to)));
					if (off > cone.HalfAngle + (float)Math.Asin(UnityEngine.Mathf.Clamp01(radius / range)))
						return false;
				}
			}
			if (Clear(cone.Origin, point)) return true;
			if (radius <= 0f) return false;
			// Failing the centre line, try either side of the circle.
			float side = radius * 0.9f;
			// Perpendicular to the line of sight, scaled to 90% of the radius so the side rays
			// stay inside the circle.
			var dir = new UnityEngine.Vector2(-to.y, to.x) / range * side;
			return Clear(cone.Origin, point + dir) || Clear(cone.Origin, point - dir);
		}

		/// <summary>
		/// The outline of what the cone sees, as points in sweep order: rays through
		/// the cone and the near ring around it, plus rays just either side of every
		/// rock's silhouette, each cut short by the first rock it meets.
		/// </summary>
		public void Fan(in SightCone cone, List<UnityEngine.Vector2> points) {
			points.Clear();
			rays.Clear();
			if (cone.AllRound) {
				int count = 240;
				// Full circle: 240 rays at 1.5 degree spacing, all full length.
				for (int i = 0; i < count; i++) Ray(-Pi + i * (2f * Pi / count), cone.Length);
			}
			else {
				float half = cone.HalfAngle;
				// Order matters only for tie-breaking: each cone edge gets rays at both near and
				// full length, so the outline steps out at the edge instead of slanting.
				Sample(-Pi, -half, NearStep, cone.Near, true);
				Ray(-half, cone.Near);
				Ray(-half, cone.Length);
				Sample(-half, half, ConeStep, cone.Length, false);
				Ray(half, cone.Length);
				Ray(half, cone.Near);
				Sample(half, Pi, NearStep, cone.Near, false);
			}
			AddCornerRays(in cone);
			rays.Sort(sweepOrder);
			foreach (var ray in rays) {
				// A zero-length ray would give the origin point, so it is skipped.
				if (ray.len <= 0f) continue;
				var dir = SimMath.Direction(cone.Facing + ray.rel);
				points.Add(cone.Origin + dir * Cast(cone.Origin, dir, ray.len));
			}
		}

		void Sample(float from, float to, float step, float len, bool includeFrom) {
			// At least one segment. The endpoint 'to' is never sampled here, because callers add
			// edge rays themselves.
			int count = UnityEngine.Mathf.Max(1, (int)Math.Ceiling((double)((to - from) / step)));
			for (int i = includeFrom ? 0 : 1; i < count; i++) Ray(from + (to - from) * i / count, len);
		}

		void Ray(float rel, float len) {
			rays.Add((rel, len, rays.Count));
		}

		void AddCornerRays(in SightCone cone) {
			// Rocks beyond the longest ray cannot shape the outline.
			float range = cone.AllRound ? cone.Length : UnityEngine.Mathf.Max(cone.Length, cone.Near);
			for (int i = 0; i < rocks.Count; i++) {
				var s = rocks[i];
				var to = s.Center - cone.Origin;
				if (to.magnitude - reach[i] > range) continue;
				if (s.Kind == ShapeKind.Circle) {
					float dist = to.magnitude;
					// Eyes inside a circle rock give it no silhouette edges.
					if (dist <= s.HalfWidth) continue;
					float angle = SimMath.Angle(to);
					// Tangent angle either side of the circle. Example: radius 1 at distance 2
					// gives asin(0.5), about 0.52 rad.
					float spread = (float)Math.Asin(UnityEngine.Mathf.Clamp01(s.HalfWidth / dist));
					Corner(in cone, angle - spread);
					Corner(in cone, angle + spread);
				}
				else {
					s.GetCorners(out var c0, out var c1, out var c2, out var c3);
					Corner(in cone, SimMath.Angle(c0 - cone.Origin));
					Corner(in cone, SimMath.Angle(c1 - cone.Origin));
					Corner(in cone, SimMath.Angle(c2 - cone.Origin));
					Corner(in cone, SimMath.Angle(c3 - cone.Origin));
				}
			}
		}

		void Corner(in SightCone cone, float angle) {
			float rel = SimMath.AngleDelta(cone.Facing, angle);
			for (int side = -1; side <= 1; side += 2) {
				float at = rel + side * CornerNudge;
				// Nudged rays that cross the back seam at plus or minus Pi are dropped.
				if (at <= -Pi || at >= Pi) continue;
				// Length follows the nudged angle, so a corner near the cone edge can get a short
				// ray on one side and a long one on the other.
				float len = cone.AllRound || UnityEngine.Mathf.Abs(at) <= cone.HalfAngle ? cone.Length : cone.Near;
				Ray(at, len);
			}
		}
	}
}
