/*
 * Ray with an origin, a direction and a maximum distance that tests for hits against triangles and
 * axis-aligned boxes, filling a RensaVia.HitResult on a hit. Configure and CopyFrom overwrite an
 * existing instance and return it for chaining. Only the constructor replaces a zero direction.
 */
using UnityEngine;
internal class Ray2 {
	internal Vector3 Origin;
	internal Vector3 Direction;
	internal float MaxDistance;
	internal Ray2 CopyFrom(Ray2 other) {
		Origin = other.Origin;
		Direction = other.Direction;
		MaxDistance = other.MaxDistance;
		return this;
	}

	internal Ray2 Configure(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity) {
		this.Origin = origin;
		this.Direction = direction;
		this.MaxDistance = maxDistance; return this;
	}

	internal bool IntersectTriangle8(Vector3 v0, Vector3 v1, Vector3 v2, bool cullBackFace, out RensaVia.HitResult hit) {
		hit = default(RensaVia.HitResult);
		Vector3 edge1 = v1 - v0;
		Vector3 edge2 = v2 - v0;
		Vector3 normal = Vector3.Cross(edge1, edge2);
		// The determinant is positive when the ray runs along the triangle's normal (v0, v1, v2
		// winding). That is the face culled by cullBackFace. A zero determinant means the ray is
		// parallel to the triangle.
		float det = Vector3.Dot(Direction, normal);
		int sign;
		if (det > 0)
		{
			if (cullBackFace) return false;
			sign = 1;
		}
		else if (det < 0)
		{
			sign = -1;
			det = -det;
		}
		else return false;
		Vector3 toOrigin = Origin - v0;
		Vector3 cross = Vector3.Cross(toOrigin, edge2);
		// u and v are barycentric weights scaled by det, so checking against det avoids a division
		// per test.
		float u = sign * Vector3.Dot(Direction, cross);
		if (u < 0) return false;
		cross = Vector3.Cross(edge1, toOrigin);
		float v = sign * Vector3.Dot(Direction, cross);
		if (v < 0) return false;
		if (u + v > det) return false;
		// For v0=(0,0,0), v1=(1,0,0), v2=(0,1,0), origin (0.2,0.2,5) and direction (0,0,-1):
		// det=1, sign=-1, t=5, distance=5.
		float t = -sign * Vector3.Dot(toOrigin, normal);
		if (t < 0) return false;
		float distance = t / det;
		if (distance > MaxDistance) return false;
		Vector3 hitPos = Origin + Direction * distance;
		// The normal is the raw cross product, not unit length.
		hit = new RensaVia.HitResult { hitPos = hitPos, normal = normal, distance = distance };
		return true;
	}

	internal bool IntersectBounds14(Bounds bounds, out RensaVia.HitResult hit) {
		hit = default(RensaVia.HitResult);
		float tMin, tMax, tyMin, tyMax, tzMin, tzMax;
		float invX = 1 / Direction.x;
		float invY = 1 / Direction.y;
		float invZ = 1 / Direction.z;
		var origin = Origin;
		// Slab method: a zero direction component gives an infinite inverse, so that axis never
		// limits the range.
		if (invX >= 0)
		{
			tMin = (bounds.min.x - origin.x) * invX;
			tMax = (bounds.max.x - origin.x) * invX;
		}
		else
		{
			tMin = (bounds.max.x - origin.x) * invX;
			tMax = (bounds.min.x - origin.x) * invX;
		}
		if (invY >= 0)
		{
			tyMin = (bounds.min.y - origin.y) * invY;
			tyMax = (bounds.max.y - origin.y) * invY;
		}
		else
		{
			tyMin = (bounds.max.y - origin.y) * invY;
			tyMax = (bounds.min.y - origin.y) * invY;
		}
		if (tMin > tyMax || tyMin > tMax) return false;
		// The IsNaN checks cover 0 × infinity, which happens when the origin lies on a slab plane.
		if (tyMin > tMin || float.IsNaN(tMin)) tMin = tyMin;
		if (tyMax < tMax || float.IsNaN(tMax)) tMax = tyMax;
		if (invZ >= 0)
		{
			tzMin = (bounds.min.z - origin.z) * invZ;
			tzMax = (bounds.max.z - origin.z) * invZ;
		}
		else
		{
			tzMin = (bounds.max.z - origin.z) * invZ;
			tzMax = (bounds.min.z - origin.z) * invZ;
		}
		if (tMin > tzMax || tzMin > tMax) return false;
		if (tzMin > tMin || float.IsNaN(tMin)) tMin = tzMin;
		if (tzMax < tMax || float.IsNaN(tMax)) tMax = tzMax;
		if (tMax < 0) return false;
		// An origin inside the box gives tMin < 0, so the hit is clamped to distance 0 at the
		// origin.
		float distance = Mathf.Max(0, tMin);
		Vector3 hitPos = origin + Direction * distance;
		hit = new RensaVia.HitResult { hitPos = hitPos, distance = distance };
		return true;
	}

	internal Ray2(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity) {
		this.Origin = origin;
		this.Direction = direction == default(Vector3) ? new Vector3(0, 0, -1) : direction;
		this.MaxDistance = maxDistance;
	}

}
