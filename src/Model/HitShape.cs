/*
 * HitShape keeps a shape's kind, centre, half-sizes and rotation, and works out its two unit axes
 * from the rotation. The corners, bounds, local-to-world mapping and box containment are all built
 * from those axes. For circles, the bounds and containment use HalfWidth alone.
 */
namespace NoQuarter.Model {

	/// <summary>
	/// Overlap geometry for hitboxes and solids: a circle's HalfWidth is its
	/// radius, a box is HalfWidth by HalfLength through Rotation.
	/// </summary>
	public struct HitShape {

		public ShapeKind Kind;
		public UnityEngine.Vector2 Center;
		public float HalfWidth;
		public float HalfLength;
		/// <summary>Radians.</summary>
		public float Rotation;

		public float Radius { get { return HalfWidth; } }

		/// <summary>
		/// AxisX is (cos, sin) of Rotation. AxisY is AxisX turned a quarter turn anticlockwise, so
		/// the two are unit length and perpendicular; at Rotation 0 they are (1,0) and (0,1).
		/// </summary>
		public UnityEngine.Vector2 AxisX { get { return new UnityEngine.Vector2(UnityEngine.Mathf.Cos(Rotation), UnityEngine.Mathf.Sin(Rotation)); } }
		public UnityEngine.Vector2 AxisY { get { return new UnityEngine.Vector2(-UnityEngine.Mathf.Sin(Rotation), UnityEngine.Mathf.Cos(Rotation)); } }

		public void GetCorners(UnityEngine.Vector2[] corners) {
			// The array must have room for at least four elements.
			GetCorners(out corners[0], out corners[1], out corners[2], out corners[3]);
		}

		public void GetCorners(out UnityEngine.Vector2 c0, out UnityEngine.Vector2 c1, out UnityEngine.Vector2 c2, out UnityEngine.Vector2 c3) {
			var across = AxisX * HalfWidth;
			var along = AxisY * HalfLength;
			// The corners go round the box in this order: minus-minus, plus-minus, plus-plus,
			// minus-plus along the box's own axes.
			c0 = Center - across - along;
			c1 = Center + across - along;
			c2 = Center + across + along;
			c3 = Center - across + along;
		}

		/// <summary>The axis-aligned rectangle the shape fits in.</summary>
		public void GetBounds(out UnityEngine.Vector2 min, out UnityEngine.Vector2 max) {
			if (Kind == ShapeKind.Circle) {
				min = Center - new UnityEngine.Vector2(HalfWidth, HalfWidth);
				max = Center + new UnityEngine.Vector2(HalfWidth, HalfWidth);
				return;
			}
			var across = AxisX * HalfWidth;
			var along = AxisY * HalfLength;
			// Each world extent adds up the absolute projections of both half-axes. For example, a
			// box with half-sizes 2 by 1 at Rotation pi/2 gives extentX 1 and extentY 2.
			float extentX = UnityEngine.Mathf.Abs(across.x) + UnityEngine.Mathf.Abs(along.x);
			float extentY = UnityEngine.Mathf.Abs(across.y) + UnityEngine.Mathf.Abs(along.y);
			min = new UnityEngine.Vector2(Center.x - extentX, Center.y - extentY);
			max = new UnityEngine.Vector2(Center.x + extentX, Center.y + extentY);
		}

		public UnityEngine.Vector2 LocalToWorld(UnityEngine.Vector2 local) {
			return Center + AxisX * local.x + AxisY * local.y;
		}

		public bool Contains(UnityEngine.Vector2 point) {
			var offset = point - Center;
			// Both tests use <=, so a point exactly on the edge counts as inside.
			if (Kind == ShapeKind.Circle) return offset.sqrMagnitude <= HalfWidth * HalfWidth;
			return UnityEngine.Mathf.Abs(UnityEngine.Vector2.Dot(offset, AxisX)) <= HalfWidth
				&& UnityEngine.Mathf.Abs(UnityEngine.Vector2.Dot(offset, AxisY)) <= HalfLength;
		}
	}
}
