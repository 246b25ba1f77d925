namespace NoQuarter.Model {
	/// <summary>
	/// Pure overlap maths on convex shapes: SAT for box-on-box, closed form for
	/// anything touching a circle. Depth is the smallest push that takes the
	/// mover clear of the shape, along Normal, both measured from the mover.
	/// </summary>
	public static class Collision {

		/// <summary>
		/// Dispatches on shape kinds; on a hit, normal points from b toward a and depth is how far
		/// a must move along it to clear b.
		/// </summary>
		public static bool Intersect(in HitShape a, in HitShape b, out UnityEngine.Vector2 normal, out float depth) {
			if (a.Kind == ShapeKind.Circle && b.Kind == ShapeKind.Circle) return CircleCircle(in a, in b, out normal, out depth);
			if (a.Kind == ShapeKind.Circle) return CircleBox(in a, in b, out normal, out depth);
			if (b.Kind == ShapeKind.Circle) {
				// Negated from b's point of view so the normal always points from `b` toward `a`.
				bool hit = CircleBox(in b, in a, out normal, out depth);
				normal = -normal;
				return hit;
			}
			return BoxBox(in a, in b, out normal, out depth);
		}

		/// <summary>True if the two shapes share area at all.</summary>
		public static bool Overlaps(in HitShape a, in HitShape b) {
			return Intersect(in a, in b, out _, out _);
		}

		static bool CircleCircle(in HitShape a, in HitShape b, out UnityEngine.Vector2 normal, out float depth) {
			var between = a.Center - b.Center;
			float dist = between.magnitude;
			float reach = a.Radius + b.Radius;
			// Exactly touching (dist == reach) still counts as a hit, with depth 0.
			if (dist > reach) { normal = UnityEngine.Vector2.zero; depth = 0f; return false; }
			depth = reach - dist;
			// Coincident centres give no direction, so a fallback direction is taken rather than
			// dividing by zero.
			normal = dist > 0f ? between / dist : SimMath.NormalizeNeverZero(UnityEngine.Vector2.zero);
			return true;
		}

		// Clamping the centre delta onto the box gives the closest point on it; the
		// offset between that point and the circle is both the distance and (once
		// rotated) the push direction.
		static bool CircleBox(in HitShape c, in HitShape box, out UnityEngine.Vector2 normal, out float depth) {
			var axisX = box.AxisX;
			var axisY = box.AxisY;
			var offset = c.Center - box.Center;
			float localX = UnityEngine.Vector2.Dot(offset, axisX);
			float localY = UnityEngine.Vector2.Dot(offset, axisY);

			float clampedX = UnityEngine.Mathf.Clamp(localX, -box.HalfWidth, box.HalfWidth);
			float clampedY = UnityEngine.Mathf.Clamp(localY, -box.HalfLength, box.HalfLength);

			float gapX = localX - clampedX;
			float gapY = localY - clampedY;
			float distSq = gapX * gapX + gapY * gapY;

			// A zero gap means the clamp changed nothing: the centre lies inside or on the box.
			if (distSq == 0f) {
				// The centre is inside the box, so the circle is pushed out through
				// the nearest face.
				float fromX = box.HalfWidth - UnityEngine.Mathf.Abs(localX);
				float fromY = box.HalfLength - UnityEngine.Mathf.Abs(localY);
				// Ties go to the Y face. Example: half sizes 4 by 2 with the centre at local (3,
				// 0) gives fromX 1 and fromY 2, so the circle leaves through the X face with depth
				// 1 + radius.
				if (fromX < fromY) {
					normal = axisX * (localX >= 0f ? 1f : -1f);
					depth = fromX + c.Radius;
				}
				else {
					normal = axisY * (localY >= 0f ? 1f : -1f);
					depth = fromY + c.Radius;
				}
				return true;
			}

			float dist = UnityEngine.Mathf.Sqrt(distSq);
			// Unlike CircleCircle, exact touching here is not a hit.
			if (dist >= c.Radius) { normal = UnityEngine.Vector2.zero; depth = 0f; return false; }

			depth = c.Radius - dist;
			// Maps the local gap back to world space through the box axes; dividing by dist makes
			// it unit length.
			normal = (axisX * gapX + axisY * gapY) / dist;
			return true;
		}

		/// <summary>
		/// Separating axis theorem across the two axes of each box. The axis with
		/// the least overlap is the push-out, and it is flipped so it points from
		/// `b`'s centre toward `a`'s.
		/// </summary>
		static bool BoxBox(in HitShape a, in HitShape b, out UnityEngine.Vector2 normal, out float depth) {
			var cornersA = new Corners(in a);
			var cornersB = new Corners(in b);

			normal = UnityEngine.Vector2.zero;
			// Starts at MaxValue so the first axis that overlaps always sets the normal.
			depth = float.MaxValue;

			var centerDelta = a.Center - b.Center;

			// Any axis with a gap proves there is no overlap, so testing stops there; normal and
			// depth are then partial and must not be used.
			if (!TestAxis(a.AxisX, centerDelta, in cornersA, in cornersB, ref normal, ref depth)) return false;
			if (!TestAxis(a.AxisY, centerDelta, in cornersA, in cornersB, ref normal, ref depth)) return false;
			if (!TestAxis(b.AxisX, centerDelta, in cornersA, in cornersB, ref normal, ref depth)) return false;
			if (!TestAxis(b.AxisY, centerDelta, in cornersA, in cornersB, ref normal, ref depth)) return false;

			return true;
		}

		/// <summary>A box's four corners as a value type, so projecting them does not allocate.</summary>
		readonly struct Corners {

			readonly UnityEngine.Vector2 c0;
			readonly UnityEngine.Vector2 c1;
			readonly UnityEngine.Vector2 c2;
			readonly UnityEngine.Vector2 c3;

			public Corners(in HitShape box) {
				box.GetCorners(out c0, out c1, out c2, out c3);
			}

			public void Project(UnityEngine.Vector2 axis, out float min, out float max) {
				min = max = UnityEngine.Vector2.Dot(c0, axis);
				Include(UnityEngine.Vector2.Dot(c1, axis), ref min, ref max);
				Include(UnityEngine.Vector2.Dot(c2, axis), ref min, ref max);
				Include(UnityEngine.Vector2.Dot(c3, axis), ref min, ref max);
			}

			static void Include(float p, ref float min, ref float max) {
				if (p < min) min = p;
				if (p > max) max = p;
			}
		}

		static bool TestAxis(UnityEngine.Vector2 axis, UnityEngine.Vector2 centerDelta, in Corners a, in Corners b, ref UnityEngine.Vector2 normal, ref float depth) {
			a.Project(axis, out float minA, out float maxA);
			b.Project(axis, out float minB, out float maxB);

			// Overlap of the two projected intervals. Example: [0, 4] and [3, 7] overlap by 1, and
			// touching edges give 0, which still counts as a hit.
			float overlap = UnityEngine.Mathf.Min(maxA, maxB) - UnityEngine.Mathf.Max(minA, minB);
			if (overlap < 0f) return false;

			if (overlap < depth) {
				depth = overlap;
				// The sign is chosen by the centre delta so the push always moves a away from b.
				normal = UnityEngine.Vector2.Dot(centerDelta, axis) < 0f ? -axis : axis;
			}
			return true;
		}
	}

	public readonly struct CollisionCheck {

		public readonly Entity A;
		public readonly Entity B;
		public readonly CheckOutcome Outcome;

		public CollisionCheck(Entity a, Entity b, CheckOutcome outcome) {
			A = a;
			B = b;
			Outcome = outcome;
		}
	}

	public readonly struct BroadphaseCell {

		public readonly int X;
		public readonly int Y;
		public readonly int Count;

		public BroadphaseCell(int x, int y, int count) {
			X = x;
			Y = y;
			Count = count;
		}
	}

	public sealed class Contact {

		public UnityEngine.Vector2 Normal;
		public float Depth;
		public Relation Relation;
		public bool IsOwn;

		public bool IsFoe { get { return Relation == NoQuarter.Model.Relation.Foe; } }
		public bool IsFriend { get { return Relation == NoQuarter.Model.Relation.Friend; } }

		/// <summary>The same contact seen from the other side.</summary>
		public Contact Flipped() {
			// Depth and relation do not change when the contact is seen from the other side; only
			// the normal reverses.
			return new Contact { Normal = -Normal, Depth = Depth, Relation = Relation, IsOwn = IsOwn };
		}
	}
}
