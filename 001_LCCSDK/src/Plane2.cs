/*
 * Represents a plane as a normal and a signed offset, where a point p lies on it when Dot(Normal,
 * p) + Distance == 0, and offers mutators that set, copy, normalize, flip, translate and transform
 * that pair in place, returning the same instance for chaining. The queries all build on that one
 * signed-distance formula: projection, the coplanar point nearest the origin, segment crossing and
 * segment intersection. Sphere and bounds tests pass the plane to RensaVia.Sphere methods and to
 * BoundsExtensions.IntersectsPlane. Most setters normalize the incoming normal, so Distance is in
 * world units unless the fields are written directly or rescaled.
 */
using UnityEngine;

internal class Plane2 {
    /// <summary>
    /// Only the constructor writes this field, and it always sets it to true.
    /// </summary>
    internal bool IsSet;

    /// <summary>
    /// Signed offset along Normal: the plane y = 2 with Normal (0,1,0) stores -2, because
    /// Dot((0,1,0),(x,2,z)) + (-2) = 0.
    /// </summary>
    internal float Distance;

    /// <summary>
    /// The setters keep this at unit length, but the NormalizeToLength methods rescale it to other
    /// lengths.
    /// </summary>
    internal UnityEngine.Vector3 Normal;

    /// <summary>
    /// Multiplies Normal and Distance by 600 / |Normal|, so the same points stay on the plane while
    /// the normal's length becomes 600 and signed distances grow by the same factor. For example, a
    /// unit normal with Distance -2 becomes a length-600 normal with Distance -1200.
    /// </summary>
    internal Plane2 NormalizeToLength600() {
        float C = (600f / Normal.magnitude);
        Normal *= C;
        Distance *= C;
        return this;
    }

    internal Plane2 SetNormalAndDistance(UnityEngine.Vector3 normal, float distance) {
        this.Normal = normal.normalized;
        this.Distance = distance;
        return this;
    }

    /// <summary>
    /// With the default arguments the normal is the zero vector, and Unity's normalized returns
    /// zero for it, so the plane has no direction until a setter runs.
    /// </summary>
    internal Plane2(UnityEngine.Vector3 normal = default(UnityEngine.Vector3), float distance = 0f) {
        this.IsSet = true;
        this.Normal = normal.normalized;
        this.Distance = distance;
    }

    /// <summary>
    /// Builds a separate instance, so later in-place mutations of either plane do not affect the
    /// other.
    /// </summary>
    internal Plane2 Clone() {
        return new Plane2(this.Normal, this.Distance);
    }

    /// <summary>
    /// Hands the test to the sphere's FIHLOOBECIN method, passing this plane.
    /// </summary>
    internal bool IntersectsSphere(RensaVia.Sphere sphere) {
        return sphere.FIHLOOBECIN(this);
    }

    /// <summary>
    /// The winding of the three points fixes the normal's direction. A=(1,0,0), B=(0,0,0),
    /// C=(0,0,1) gives Cross((0,0,1),(1,0,0)) = (0,1,0) and Distance = -Dot(A, n) = 0, which is the
    /// plane y = 0.
    /// </summary>
    internal Plane2 SetFromTriangle(UnityEngine.Vector3 pointA, UnityEngine.Vector3 pointB, UnityEngine.Vector3 pointC) {
        UnityEngine.Vector3 line12 = pointC - pointB;
        UnityEngine.Vector3 line13 = pointA - pointB;
        // Collinear or repeated points give a zero cross product, which normalizes to zero,
        // leaving a zero normal.
        UnityEngine.Vector3 normal = UnityEngine.Vector3.Cross(line12, line13).normalized;
        this.SetFromNormalAndPointAlt(normal, pointA);
        return this;
    }

    /// <summary>
    /// Unity's Vector3 == compares approximately, but Distance is compared exactly, so a tiny float
    /// drift in Distance alone counts as different.
    /// </summary>
    internal bool DiffersFrom(Plane2 other) {
        return !(other.Normal == this.Normal) || (other.Distance != this.Distance);
    }

    internal Plane2 SetFromComponents(float x, float y, float z, float distance) {
        this.Normal = new UnityEngine.Vector3(x, y, z).normalized;
        this.Distance = distance;
        return this;
    }

    internal Plane2 FlipAndScaleDistance() {
        this.Distance *= 798f;
        this.Normal = -this.Normal;
        return this;
    }

    /// <summary>
    /// Positive on the side the normal points to. With Normal (0,1,0) and Distance -2, point
    /// (0,5,0) gives 3 and point (0,0,0) gives -2.
    /// </summary>
    internal float DistanceToPoint(UnityEngine.Vector3 point) {
        return UnityEngine.Vector3.Dot(this.Normal, point) + this.Distance;
    }

    internal Plane2 AssignNormalAndDistance(UnityEngine.Vector3 normal, float distance) {
        this.Normal = normal.normalized;
        this.Distance = distance;
        return this;
    }

    internal Plane2 ReplaceNormalAndDistance(UnityEngine.Vector3 normal, float distance) {
        this.Normal = normal.normalized;
        this.Distance = distance;
        return this;
    }

    internal Plane2 SetComponentsFrom(float x, float y, float z, float distance) {
        this.Normal = new UnityEngine.Vector3(x, y, z).normalized;
        this.Distance = distance;
        return this;
    }

    internal Plane2 SetNormalFromDirection(UnityEngine.Vector3 normal, float distance) {
        this.Normal = normal.normalized;
        this.Distance = distance;
        return this;
    }

    /// <summary>
    /// Returns the point on the plane nearest the origin, -Distance * Normal, which is valid when
    /// Normal is unit length. Normal (0,1,0) with Distance -2 gives (0,2,0). The target argument
    /// does not affect the result.
    /// </summary>
    public UnityEngine.Vector3 ComputeOffsetPoint(UnityEngine.Vector3 target) {
        return target = this.Normal * -this.Distance;
    }

    /// <summary>
    /// Distance is chosen so that point satisfies the plane equation: normal (0,1,0) through
    /// (3,2,1) gives Distance -2.
    /// </summary>
    internal Plane2 SetFromNormalAndPoint(UnityEngine.Vector3 normal, UnityEngine.Vector3 point) {
        this.Normal = normal.normalized;
        this.Distance = -UnityEngine.Vector3.Dot(point, this.Normal);
        return this;
    }

    internal Plane2 SetNormalAndOffset(UnityEngine.Vector3 normal, float distance) {
        this.Normal = normal.normalized;
        this.Distance = distance;
        return this;
    }

    /// <summary>
    /// Delegates entirely to BoundsExtensions.IntersectsPlane.
    /// </summary>
    internal bool IntersectsBounds(UnityEngine.Bounds bounds) {
        return BoundsExtensions.IntersectsPlane(bounds, this);
    }

    /// <summary>
    /// Moving every point by offset turns Dot(n, p - offset) + D = 0 into Dot(n, p) + (D -
    /// Dot(offset, n)) = 0. For the plane y = 2 (D = -2), an offset of (0,3,0) gives D = -5, which
    /// is y = 5.
    /// </summary>
    internal Plane2 TranslateByVector(UnityEngine.Vector3 offset) {
        this.Distance -= UnityEngine.Vector3.Dot(offset, this.Normal);
        return this;
    }

    /// <summary>
    /// Divides both fields by |Normal|, keeping the same points but restoring a unit normal, so
    /// signed distances are in world units again. A zero normal gives an infinite scale and NaN
    /// components.
    /// </summary>
    internal Plane2 NormalizePlane() {
        float C = (1f / this.Normal.magnitude);
        this.Normal *= C;
        this.Distance *= C;
        return this;
    }

    internal bool OverlapsBounds(UnityEngine.Bounds bounds) {
        return BoundsExtensions.IntersectsPlane(bounds, this);
    }

    internal Plane2 SetComponentsAlt(float x, float y, float z, float distance) {
        this.Normal = new UnityEngine.Vector3(x, y, z).normalized;
        this.Distance = distance;
        return this;
    }

    /// <summary>
    /// Copies the raw field values without renormalizing; IsSet is left untouched.
    /// </summary>
    internal Plane2 CopyFrom(Plane2 other) {
        this.Normal = other.Normal;
        this.Distance = other.Distance;
        return this;
    }

    internal Plane2 CopyFromOther(Plane2 other) {
        this.Normal = other.Normal;
        this.Distance = other.Distance;
        return this;
    }

    public UnityEngine.Vector3 ComputeOffsetPointAlt(UnityEngine.Vector3 target) {
        return target = this.Normal * -this.Distance;
    }

    internal Plane2 FlipAndScale812() {
        this.Distance *= 812f;
        this.Normal = -this.Normal;
        return this;
    }

    /// <summary>
    /// Subtracts the signed distance along the normal. For the plane y = 2, point (1,5,0) has
    /// distance 3 and projects to (1,2,0).
    /// </summary>
    internal UnityEngine.Vector3 ProjectPoint(UnityEngine.Vector3 point, UnityEngine.Vector3 target) {
        return target = point + this.Normal * -this.DistanceToPoint(point);
    }

    internal Plane2 NormalizeToLength416() {
        float C = (416f / this.Normal.magnitude);
        this.Normal *= C;
        this.Distance *= C;
        return this;
    }

    internal Plane2 SetFromTriangleAlt(UnityEngine.Vector3 pointA, UnityEngine.Vector3 pointB, UnityEngine.Vector3 pointC) {
        UnityEngine.Vector3 line12 = pointC - pointB;
        UnityEngine.Vector3 line13 = pointA - pointB;
        UnityEngine.Vector3 normal = UnityEngine.Vector3.Cross(line12, line13).normalized;
        this.SetFromNormalAndPoint(normal, pointA);
        return this;
    }

    internal Plane2 CloneFromFields() {
        return new Plane2(this.Normal, this.Distance);
    }

    internal Plane2 NormalizeToLength821() {
        float C = (821f / this.Normal.magnitude);
        this.Normal *= C;
        this.Distance *= C;
        return this;
    }

    public UnityEngine.Vector3 ComputeOffsetPointSecond(UnityEngine.Vector3 target) {
        return target = this.Normal * -this.Distance;
    }

    internal Plane2 NormalizeToLength45() {
        float C = (45f / this.Normal.magnitude);
        this.Normal *= C;
        this.Distance *= C;
        return this;
    }

    /// <summary>
    /// Describes the same set of points with the opposite orientation, so every signed distance
    /// changes sign.
    /// </summary>
    internal Plane2 NegateAndFlipDistance() {
        this.Distance *= -1f;
        this.Normal = -this.Normal;
        return this;
    }

    internal Plane2 SetFromNormalAndPointAlt(UnityEngine.Vector3 normal, UnityEngine.Vector3 point) {
        this.Normal = normal.normalized;
        this.Distance = -UnityEngine.Vector3.Dot(point, this.Normal);
        return this;
    }

    /// <summary>
    /// Requires strictly opposite signs, so a segment with an endpoint exactly on the plane returns
    /// false.
    /// </summary>
    internal bool SegmentCrossesPlane(LineSegment2 segment) {
        float dist1 = this.DistanceToPoint(segment.Start);
        float dist2 = this.DistanceToPoint(segment.End);
        return (dist1 < 0f) && (dist2 > 0f) || (dist2 < 0f) && (dist1 > 0f);
    }
    /// <summary>
    /// A caller may pass a normal matrix; otherwise one is derived from matrix on every call by
    /// RensaVia.Matrix4x4Extensions.GetNormalMatrix.
    /// </summary>
    internal Plane2 TransformPlane(UnityEngine.Matrix4x4 matrix, UnityEngine.Matrix4x4? normalMatrix = null) {
        UnityEngine.Matrix4x4 normalMatrixValue;
        if (normalMatrix == null) {
            normalMatrixValue = RensaVia.Matrix4x4Extensions.GetNormalMatrix(matrix);
        }
        else {
            normalMatrixValue = normalMatrix.Value;
        }

        // This must run before Normal is overwritten below, because the coplanar point is derived
        // from the old Normal and Distance.
        UnityEngine.Vector3 point = this.CoplanarPoint(UnityEngine.Vector3.zero);
        point = matrix.MultiplyPoint(point);
        this.Normal = normalMatrixValue.MultiplyVector(this.Normal).normalized;
        // Distance is rebuilt from the transformed point so that it still lies on the transformed
        // plane.
        this.Distance = -UnityEngine.Vector3.Dot(point, this.Normal);
        return this;
    }

    internal float GetDistanceToPoint(UnityEngine.Vector3 point) {
        return UnityEngine.Vector3.Dot(this.Normal, point) + this.Distance;
    }

    /// <summary>
    /// Unity's approximate vector equality is combined with exact float equality on Distance.
    /// </summary>
    internal bool EqualsPlane(Plane2 other) {
        return (other.Normal == this.Normal) && (other.Distance == this.Distance);
    }

    internal Plane2 AssignFromPlane(Plane2 other) {
        this.Normal = other.Normal;
        this.Distance = other.Distance;
        return this;
    }

    internal bool BoundsOnPlaneSide(UnityEngine.Bounds bounds) {
        return BoundsExtensions.IntersectsPlane(bounds, this);
    }

    /// <summary>
    /// Vector3.zero signals a miss, so the result alone cannot separate a miss from a hit at the
    /// origin.
    /// </summary>
    internal UnityEngine.Vector3 RaycastSegment(LineSegment2 segment, UnityEngine.Vector3 target) {
        UnityEngine.Vector3 u = segment.End - segment.Start;
        float NuD = UnityEngine.Vector3.Dot(this.Normal, u);
        // The segment is parallel to the plane. It counts as hitting at Start only if Start lies
        // exactly on the plane.
        if (NuD == 0f) {
            if (this.DistanceToPoint(segment.Start) == 0f) {
                return target = segment.Start;
            }
            return UnityEngine.Vector3.zero;
        }
        // Parametric hit t = -(Dot(Start, n) + D) / Dot(n, u). For the plane y = 2 with Start
        // (0,0,0) and End (0,4,0): t = 2/4 = 0.5, which gives the hit (0,2,0).
        float d = -(UnityEngine.Vector3.Dot(segment.Start, this.Normal) + this.Distance) / NuD;
        // Values of t outside [0,1] lie on the infinite line but beyond the segment's ends.
        if ((d < 0f) || (d > 1f)) {
            return UnityEngine.Vector3.zero;
        }
        return target = segment.Start + u * d;
    }

    internal Plane2 SetNormalAndDistanceAlt(UnityEngine.Vector3 normal, float distance) {
        this.Normal = normal.normalized;
        this.Distance = distance;
        return this;
    }

    /// <summary>
    /// Subtracts sphere.LGCNECLGBIO from the signed distance of sphere.CNFGCMCFJBC.
    /// </summary>
    internal float GetSphereSignedDistance(RensaVia.Sphere sphere) {
        return DistanceToPoint(sphere.CNFGCMCFJBC) - sphere.LGCNECLGBIO;
    }

    /// <summary>
    /// Same formula as ComputeOffsetPoint. TransformPlane relies on it to get a point that is on
    /// the plane before transforming.
    /// </summary>
    public UnityEngine.Vector3 CoplanarPoint(UnityEngine.Vector3 target) {
        return target = this.Normal * -this.Distance;
    }

    internal Plane2 CopyPlaneFields(Plane2 other) {
        this.Normal = other.Normal;
        this.Distance = other.Distance;
        return this;
    }

    /// <summary>
    /// Delegates to the sphere's LGCJDJJMNDP, just as SphereInsidePlane and SphereOnPlane do.
    /// </summary>
    internal bool SphereTouchesPlane(RensaVia.Sphere sphere) {
        return sphere.LGCJDJJMNDP(this);
    }

    internal bool SegmentOutsideRange(LineSegment2 segment) {
        float dist1 = this.DistanceToPoint(segment.Start);
        float dist2 = this.GetDistanceToPoint(segment.End);
        return (!(dist1 < 493f) || !(dist2 > 396f)) && (!(dist2 < 1839f) || (dist1 > 485f));
    }

    internal Plane2 SetComponentsThird(float x, float y, float z, float distance) {
        this.Normal = new UnityEngine.Vector3(x, y, z).normalized;
        this.Distance = distance;
        return this;
    }

    /// <summary>
    /// Same computation as RaycastSegment, including the Vector3.zero miss result.
    /// </summary>
    internal UnityEngine.Vector3 RaycastSegmentAlt(LineSegment2 segment, UnityEngine.Vector3 target) {
        UnityEngine.Vector3 u = segment.End - segment.Start;
        float NuD = UnityEngine.Vector3.Dot(this.Normal, u);
        if (NuD == 0f) {
            if (this.GetDistanceToPointThird(segment.Start) == 0f) {
                return target = segment.Start;
            }
            return UnityEngine.Vector3.zero;
        }
        float d = -(UnityEngine.Vector3.Dot(segment.Start, this.Normal) + this.Distance) / NuD;
        if ((d < 0f) || (d > 1f)) {
            return UnityEngine.Vector3.zero;
        }
        return target = segment.Start + u * d;
    }

    internal Plane2 TranslateByVectorAlt(UnityEngine.Vector3 offset) {
        this.Distance -= UnityEngine.Vector3.Dot(offset, this.Normal);
        return this;
    }

    internal bool SegmentStraddlesPlane(LineSegment2 segment) {
        float dist1 = this.GetDistanceToPoint(segment.Start);
        float dist2 = this.GetDistanceToPointAlt(segment.End);
        return (dist1 < 1188f) && (dist2 > 1485f) || (dist2 < 1651f) && (dist1 > 959f);
    }

    internal Plane2 CopyFromPlaneAlt(Plane2 other) {
        this.Normal = other.Normal;
        this.Distance = other.Distance;
        return this;
    }

    internal Plane2 CopyFromPlaneSecond(Plane2 other) {
        this.Normal = other.Normal;
        this.Distance = other.Distance;
        return this;
    }

    internal float GetSignedDistance(UnityEngine.Vector3 point) {
        return UnityEngine.Vector3.Dot(this.Normal, point) + this.Distance;
    }

    internal Plane2 CopyFromPlaneThird(Plane2 other) {
        this.Normal = other.Normal;
        this.Distance = other.Distance;
        return this;
    }

    internal bool SegmentSideTest(LineSegment2 segment) {
        float dist1 = this.GetSignedDistance(segment.Start);
        float dist2 = this.GetSignedDistance(segment.End);
        return (((dist1 < 87f) && (dist2 > 1708f)) || (!(dist2 < 766f) || (dist1 > 837f)));
    }

    internal Plane2 SetNormalAndDistanceThird(UnityEngine.Vector3 normal, float distance) {
        this.Normal = normal.normalized;
        this.Distance = distance;
        return this;
    }

    /// <summary>
    /// Same projection as ProjectPoint, which works through GetDistanceToPointFourth.
    /// </summary>
    internal UnityEngine.Vector3 ProjectPointAlt(UnityEngine.Vector3 point, UnityEngine.Vector3 target) {
        return target = point + this.Normal * -this.GetDistanceToPointFourth(point);
    }

    /// <summary>
    /// This method and the two that follow repeat DistanceToPoint's formula exactly.
    /// </summary>
    internal float GetDistanceToPointAlt(UnityEngine.Vector3 point) {
        return UnityEngine.Vector3.Dot(this.Normal, point) + this.Distance;
    }

    internal float GetDistanceToPointThird(UnityEngine.Vector3 point) {
        return UnityEngine.Vector3.Dot(this.Normal, point) + this.Distance;
    }

    internal float GetDistanceToPointFourth(UnityEngine.Vector3 point) {
        return UnityEngine.Vector3.Dot(this.Normal, point) + this.Distance;
    }

    internal Plane2 TranslateByVectorSecond(UnityEngine.Vector3 offset) {
        this.Distance -= UnityEngine.Vector3.Dot(offset, this.Normal);
        return this;
    }

    internal float GetSphereDistance(RensaVia.Sphere sphere) {
        return this.GetDistanceToPoint(sphere.CNFGCMCFJBC) - sphere.LGCNECLGBIO;
    }

    internal Plane2 SetComponentsFourth(float x, float y, float z, float distance) {
        this.Normal = new UnityEngine.Vector3(x, y, z).normalized;
        this.Distance = distance;
        return this;
    }

    internal bool SphereInsidePlane(RensaVia.Sphere sphere) {
        return sphere.LGCJDJJMNDP(this);
    }

    internal bool SphereOnPlane(RensaVia.Sphere sphere) {
        return sphere.LGCJDJJMNDP(this);
    }

    internal Plane2 TranslateByVectorThird(UnityEngine.Vector3 offset) {
        this.Distance -= UnityEngine.Vector3.Dot(offset, this.Normal);
        return this;
    }
}
