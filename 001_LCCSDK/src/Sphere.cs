/*
 * Represents a bounding sphere as a center and radius, where any negative radius means the sphere
 * is empty. Mutating methods change the instance in place and return it, so calls can be chained.
 * Growth goes through ExpandToInclude, which MergeWith calls twice per merge. SetFromPoints builds
 * a sphere from a point set. Several members share identical bodies: the clamp, overlap, plane,
 * copy and clone variants.
 */
using UnityEngine;
using System.Runtime.CompilerServices;


namespace RensaVia
{
    public partial class Sphere
    {
        internal Vector3 Center;

        /// <summary>
        /// Negative means empty (see IsEmpty); the constructor and MakeEmpty use -1.
        /// </summary>
        internal float Radius;

        /// <summary>
        /// Compares squared distances, so it needs no square root for points already inside. Points
        /// inside or on the surface come back unchanged; points outside are projected onto the
        /// surface. For example, with center at the origin and radius 2, the point (4,0,0) becomes
        /// (2,0,0).
        /// </summary>
        internal Vector3 ClampPointInside(Vector3 point)
        {
            float d = (point - Center).sqrMagnitude;
            Vector3 result = point;
            
            if (d > Radius * Radius)
            {
                result = (point - Center).normalized * Radius + Center;
            }
            
            return result;
        }

        /// <summary>
        /// Grows this sphere in place until it encloses other. An empty other leaves it unchanged,
        /// and an empty this becomes a copy of other.
        /// </summary>
        internal Sphere MergeWith(Sphere other)
        {
            if (other.IsEmpty()) return this;

            if (IsEmpty())
            {
                Copy(other);
            }
            else
            {
                // With equal centers the direction below would normalize a zero vector, so only
                // the larger radius is kept.
                if (Center == other.Center)
                {
                    Radius = Mathf.Max(Radius, other.Radius);
                }
                else
                {
                    // Offset of length other.Radius along the line between the centers. Including
                    // the far and near points of other on that line encloses it. For example, this
                    // at the origin with r=1 and other at (4,0,0) with r=1: (5,0,0) moves the
                    // center to (2,0,0) with r=3, and (3,0,0) is then already inside.
                    Vector3 point = (other.Center - Center).normalized * other.Radius;
                    
                    Vector3 test = other.Center + (point);
                    ExpandToInclude(test);
                    test = other.Center - (point);
                    ExpandToInclude(test);
                }
            }
            return this;
        }

        /// <summary>
        /// Uses squared distances; spheres that only touch count as overlapping.
        /// </summary>
        internal bool Overlaps(Sphere other)
        {
            float num = Radius + other.Radius;
            return (other.Center - Center).sqrMagnitude <= num * num;
        }

        internal bool IntersectsPlane(Plane2 plane)
        {
            // Counts the sphere as intersecting when the absolute value returned for its center is
            // no greater than Radius.
            return Mathf.Abs(plane.GetSignedDistanceB(Center)) <= Radius;
        }

        internal bool EqualsSphere(Sphere other)
        {
            return other.Center == Center && other.Radius == Radius;
        }
        /// <summary>
        /// The center is optionalCenter if given, otherwise the center of the points' axis-aligned
        /// box. The radius is the largest distance from that center to any point. With no points
        /// and no center, the result is a zero-radius sphere at the origin, not an empty one.
        /// </summary>
        public Sphere SetFromPoints(Vector3[] points, Vector3? optionalCenter = null)
        {
            if (optionalCenter.HasValue)
            {
                Center = optionalCenter.Value;
            }
            else
            {
                var bounds = new Bounds();

                // Seeding the box with the first point keeps the default box at the origin from
                // being included.
                if (points.Length > 0)
                {
                    bounds = new Bounds(points[0], Vector3.zero);
                }

                foreach (var point in points)
                {
                    bounds.Encapsulate(point);
                }

                Center = bounds.center;
            }

            float delta = 0;

            foreach (var point in points)
            {
                // Tracks the squared maximum so only one square root is taken below.
                delta = Mathf.Max(delta, (point - Center).sqrMagnitude);
            }

            Radius = Mathf.Sqrt(delta);

            return this;
        }

        internal bool IsEqualTo(Sphere other)
        {
            return (other.Center == Center && other.Radius == Radius);
        }

        internal Sphere Translate(Vector3 offset)
        {
            Center += offset;
            return this;
        }

        public Sphere MakeEmpty()
        {
            Center = Vector3.zero;
            Radius = -1;

            return this;
        }

        public Sphere Copy(Sphere sphere)
        {
            Center = sphere.Center;
            Radius = sphere.Radius;
            return this;
        }

        internal Sphere TranslateBy(Vector3 offset)
        {
            Center += offset;
            return this;
        }

        internal Sphere Clone()
        {
            return new Sphere(Center, Radius);
        }
        internal float DistanceToSurface(Vector3 point)
        {
            return ((point - Center).magnitude - Radius);
        }

        internal bool IntersectsPlaneOffset(Plane2 plane)
        {
            return Mathf.Abs(plane.GetSignedDistanceB(Center)) <= Radius;
        }

        /// <summary>
        /// An empty sphere yields a zero-size box at the origin; otherwise a cube with side
        /// 2*Radius.
        /// </summary>
        internal Bounds ToBounds()
        {
            var box = new Bounds();

            if (IsEmpty())
            {
                box.SetMinMax(Vector3.zero, Vector3.zero);
            }
            else
            {
                box = new Bounds(Center, Vector3.one * Radius * 2);
            }

            return box;
        }

        public Sphere CopyFrom(Sphere sphere)
        {
            Center = sphere.Center;
            Radius = sphere.Radius;
            return this;
        }

        /// <summary>
        /// Default arguments produce an empty sphere.
        /// </summary>
        public Sphere(Vector3 center = default, float radius = -1)
        {
            Center = center;
            Radius = radius;
        }

        internal Sphere Duplicate()
        {
            return new Sphere(Center, Radius);
        }

        internal Vector3 ClampPoint(Vector3 point)
        {
            float d = (point - Center).sqrMagnitude;
            Vector3 result = point;
            
            if (d > Radius * Radius)
            {
                result = (point - Center).normalized * Radius + Center;
            }
            
            return result;
        }

        internal bool OverlapsSphere(Sphere other)
        {
            float num = Radius + other.Radius;
            return (other.Center - Center).sqrMagnitude <= num * num;
        }

        internal bool ContainsPoint(Vector3 point)
        {
            return (point - Center).sqrMagnitude <= Radius * Radius;
        }

        internal bool IntersectsPlaneShifted(Plane2 plane)
        {
            return Mathf.Abs(plane.GetSignedDistanceB(Center)) <= Radius;
        }

        internal Sphere Replicate()
        {
            return new Sphere(Center, Radius);
        }

        public Sphere Assign(Sphere sphere)
        {
            Center = sphere.Center;
            Radius = sphere.Radius;
            return this;
        }

        /// <summary>
        /// Grows by the least amount needed. The center moves half the gap toward the point and the
        /// radius grows by the same amount. That keeps the far side of the old sphere on the new
        /// surface. For example, center at the origin with r=1 and point (3,0,0): gap (3-1)*0.5 =
        /// 1, giving center (1,0,0) and r=2.
        /// </summary>
        internal Sphere ExpandToInclude(Vector3 point)
        {
            if (IsEmpty())
            {
                Center = point;
                Radius = 0;
            }
            else
            {
                Vector3 delta = point - Center;

                float distanceToPointSquared = delta.sqrMagnitude;

                if (distanceToPointSquared > Radius * Radius)
                {
                    float distanceToPoint = (Mathf.Sqrt(distanceToPointSquared) - Radius) * 0.5f;

                    Center += (delta.normalized * distanceToPoint);
                    Radius += distanceToPoint;
                }
            }

            return this;
        }

        internal bool IntersectsPlaneAlternate(Plane2 plane)
        {
            // Same test as IntersectsPlane, but it calls GetDistanceToPointB.
            return Mathf.Abs(plane.GetDistanceToPointB(Center)) <= Radius;
        }

        internal Sphere CopyState()
        {
            return new Sphere(Center, Radius);
        }

        internal Sphere Snapshot()
        {
            return new Sphere(Center, Radius);
        }

        /// <summary>
        /// Scales the radius by the longest of the first three matrix columns, so the result still
        /// encloses the sphere under non-uniform scale.
        /// </summary>
        internal Sphere TransformByMatrix(Matrix4x4 matrix)
        {
            Center = matrix.MultiplyPoint(Center);
            Radius *= Mathf.Max(matrix.GetColumn(0).magnitude, matrix.GetColumn(1).magnitude, matrix.GetColumn(2).magnitude);
            return this;
        }

        public Sphere Set(Vector3 center, float radius)
        {
            Center = center;
            Radius = radius;
            return this;
        }

        internal bool TouchesSphere(Sphere other)
        {
            float num = Radius + other.Radius;
            return (other.Center - Center).sqrMagnitude <= num * num;
        }

        public Sphere SetCenterAndRadius(Vector3 center, float radius)
        {
            Center = center;
            Radius = radius;
            return this;
        }


        /// <summary>
        /// Tests the sphere's enclosing cube, so boxes near the cube's corners can report true
        /// without touching the sphere itself.
        /// </summary>
        internal bool IntersectsBox(Bounds box)
        {
           return box.Intersects(new Bounds(Center, Vector3.one * Radius * 2));
        }

        /// <summary>
        /// Negative inside, zero on the surface, positive outside.
        /// </summary>
        internal float SignedDistanceTo(Vector3 point)
        {
            return ((point - Center).magnitude - Radius);
        }

        public Sphere AssignFrom(Sphere sphere)
        {
            Center = sphere.Center;
            Radius = sphere.Radius;
            return this;
        }

        public bool IsEmpty()
        {
            return Radius < 0;
        }

        internal Vector3 ClampPointOnSurface(Vector3 point)
        {
            float d = (point - Center).sqrMagnitude;
            Vector3 result = point;
            
            if (d > Radius * Radius)
            {
                result = (point - Center).normalized * Radius + Center;
            }
            
            return result;
        }

        internal bool TouchesOther(Sphere other)
        {
            float num = Radius + other.Radius;
            return (other.Center - Center).sqrMagnitude <= num * num;
        }
    }
}
