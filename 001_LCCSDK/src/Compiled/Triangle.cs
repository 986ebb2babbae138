/*
 * Holds a mutable triangle as three Vector3 corners and answers geometric queries on it:
 * barycentric weights, containment, interpolation of per-corner values, unit normal, area, a
 * back-face test and the closest point on the triangle. Instance queries pass the three fields to
 * static helpers, so the same math also works on raw vertices without an instance. Many
 * differently named setter, copy and clone methods perform the same field assignments, and setters
 * return this so calls can be chained.
 */
using UnityEngine;

internal class Triangle
{
    /// <summary>
    /// Corner order matters: the normal, the area and the back-face test all use the cross product
    /// of (C - B) and (A - B), so swapping two corners flips the normal.
    /// </summary>
    internal Vector3 VertexA;

    internal Vector3 VertexB;

    internal Vector3 VertexC;


    /// <summary>
    /// Passes the corners in A, B, C order to the plane's setter and returns whatever that call
    /// returns; this triangle is not changed.
    /// </summary>
    internal Plane2 ApplyTo(Plane2 plane)
    {
        return plane.SetFromTriangleB(VertexA, VertexB, VertexC);
    }

    /// <summary>
    /// Vector3 is a struct, so the corners are copied by value and later changes to other do not
    /// reach this instance; a null other throws NullReferenceException.
    /// </summary>
    internal Triangle CopyFrom(Triangle other)
    {
        VertexA = other.VertexA;
        VertexB = other.VertexB;
        VertexC = other.VertexC;
        return this;
    }

    /// <summary>
    /// Returns a new, independent instance, so edits to the copy leave this triangle untouched.
    /// </summary>
    internal Triangle Clone()
    {
        return new Triangle(VertexA, VertexB, VertexC);
    }

    /// <summary>
    /// Solves for the weights of B and C from the dot products of the edge vectors from A. Weights
    /// sum to one, so a zero vector can only mean a degenerate triangle.
    /// </summary>
    internal static Vector3 ComputeBarycentric(Vector3 point, Vector3 vertexA, Vector3 vertexB, Vector3 vertexC)
    {
        Vector3 z = vertexC - vertexA;
        Vector3 a = vertexB - vertexA;
        Vector3 b = point - vertexA;

        float d = Vector3.Dot(z, z);
        float e = Vector3.Dot(z, a);
        float i = Vector3.Dot(z, b);
        float k = Vector3.Dot(a, a);
        float p = Vector3.Dot(a, b);

        // v is zero exactly when the edges A to B and A to C are parallel or zero-length; the
        // exact comparison catches only an exactly zero value.
        float v = d * k - e * e;
        if (v == 0f)
        {
            return Vector3.zero;
        }
        float w = 1f / v;
        float x = (k * i - e * p) * w;
        float y = (d * p - e * i) * w;
        // x is C's weight and y is B's. Example: A=(0,0,0), B=(1,0,0), C=(0,1,0),
        // point=(0.25,0.5,0) gives d=1, e=0, i=0.5, k=1, p=0.25, so x=0.5, y=0.25, and the result
        // is (0.25,0.25,0.5).
        return new Vector3(1f - x - y, y, x);
    }

    internal Triangle SetPoints(Vector3 vertexA, Vector3 vertexB, Vector3 vertexC)
    {
        this.VertexA = vertexA;
        this.VertexB = vertexB;
        this.VertexC = vertexC;
        return this;
    }

    internal Vector3 GetNormalUnit()
    {
        return ComputeUnitNormal(VertexA, VertexB, VertexC);
    }

    /// <summary>
    /// Unity's Vector3 == tolerates tiny float differences, but corners are matched by position, so
    /// the same corners in a different order compare unequal.
    /// </summary>
    internal bool SameVertices(Triangle other)
    {
        return other.VertexA == VertexA && other.VertexB == VertexB && other.VertexC == VertexC;
    }

    internal static bool IsBackFacing(Vector3 vertexA, Vector3 vertexB, Vector3 vertexC, Vector3 direction)
    {
        Vector3 b = vertexC - vertexB;
        Vector3 a = vertexA - vertexB;
        // Example: A=(0,0,0), B=(1,0,0), C=(0,1,0) gives a normal of (0,0,1), so direction
        // (0,0,-1) yields a dot of -1 and true. An edge-on or degenerate triangle gives 0 and
        // false.
        return Vector3.Dot(Vector3.Cross(b, a), direction) < 0f;
    }

    internal static Vector3 InterpolateChecked(Vector3 point, Vector3 vertexA, Vector3 vertexB, Vector3 vertexC, Vector3 valueA, Vector3 valueB, Vector3 valueC, Vector3 result)
    {
        // The weights are not clamped, so a point outside the triangle extrapolates. With weights
        // (0.25,0.25,0.5) the result is 0.25*valueA + 0.25*valueB + 0.5*valueC.
        Vector3 a = ComputeBarycentric(point, vertexA, vertexB, vertexC);
        if (a == Vector3.zero)
        {
            result = Vector3.zero;
            return Vector3.zero;
        }
        result = Vector3.zero;
        result += valueA * a.x;
        result += valueB * a.y;
        result += valueC * a.z;
        return result;
    }

    internal Plane2 ApplyToReverse(Plane2 plane)
    {
        return plane.SetFromTriangleCCW(VertexA, VertexB, VertexC);
    }

    /// <summary>
    /// Omitted corners default to the zero vector, so a parameterless instance is a degenerate
    /// triangle at the origin.
    /// </summary>
    internal Triangle(Vector3 vertexA = default(Vector3), Vector3 vertexB = default(Vector3), Vector3 vertexC = default(Vector3))
    {
        this.VertexA = vertexA;
        this.VertexB = vertexB;
        this.VertexC = vertexC;
    }

    internal Triangle CopyValuesFrom(Triangle other)
    {
        VertexA = other.VertexA;
        VertexB = other.VertexB;
        VertexC = other.VertexC;
        return this;
    }

    internal Vector3 Centroid()
    {
        // Example: corners (0,0,0), (3,0,0) and (0,3,0) give (1,1,0).
        return (VertexA + VertexB + VertexC) / 3f;
    }

    internal Plane2 ApplyToSecond(Plane2 plane)
    {
        return plane.SetFromTriangleCCW(VertexA, VertexB, VertexC);
    }

    internal bool SameVerticesAlt(Triangle other)
    {
        return other.VertexA == VertexA && other.VertexB == VertexB && other.VertexC == VertexC;
    }

    internal Triangle SetCorners(Vector3 vertexA, Vector3 vertexB, Vector3 vertexC)
    {
        this.VertexA = vertexA;
        this.VertexB = vertexB;
        this.VertexC = vertexC;
        return this;
    }

    /// <summary>
    /// Out-of-range indices throw IndexOutOfRangeException, and a repeated index gives a degenerate
    /// triangle.
    /// </summary>
    internal Triangle SetFromArray(Vector3[] vertices, int indexA, int indexB, int indexC)
    {
        VertexA = vertices[indexA];
        VertexB = vertices[indexB];
        VertexC = vertices[indexC];
        return this;
    }

    internal Triangle AssignFrom(Triangle other)
    {
        VertexA = other.VertexA;
        VertexB = other.VertexB;
        VertexC = other.VertexC;
        return this;
    }

    internal static bool ContainsBarycentric(Vector3 point, Vector3 vertexA, Vector3 vertexB, Vector3 vertexC)
    {
        Vector3 a = ComputeBarycentric(point, vertexA, vertexB, vertexC);
        if (a == Vector3.zero)
        {
            return false;
        }
        // The third weight is non-negative exactly when the first two sum to at most one, so this
        // tests all three; points on an edge or corner count as inside.
        return a.x >= 0f && a.y >= 0f && a.x + a.y <= 1f;
    }


    internal Triangle CreateCopy()
    {
        return new Triangle(VertexA, VertexB, VertexC);
    }

    internal Vector3 GetNormalValue()
    {
        return ComputeUnitNormal(VertexA, VertexB, VertexC);
    }

    internal Triangle MakeCopy()
    {
        return new Triangle(VertexA, VertexB, VertexC);
    }

    internal Triangle ReplaceWith(Triangle other)
    {
        VertexA = other.VertexA;
        VertexB = other.VertexB;
        VertexC = other.VertexC;
        return this;
    }

    internal Triangle OverwriteWith(Triangle other)
    {
        VertexA = other.VertexA;
        VertexB = other.VertexB;
        VertexC = other.VertexC;
        return this;
    }

    internal Triangle LoadFrom(Triangle other)
    {
        VertexA = other.VertexA;
        VertexB = other.VertexB;
        VertexC = other.VertexC;
        return this;
    }

    internal bool IsBackFacingA(Vector3 direction)
    {
        return IsBackFacing(VertexA, VertexB, VertexC, direction);
    }

    internal Triangle SetTriangle(Vector3 vertexA, Vector3 vertexB, Vector3 vertexC)
    {
        this.VertexA = vertexA;
        this.VertexB = vertexB;
        this.VertexC = vertexC;
        return this;
    }

    internal bool IsBackFacingB(Vector3 direction)
    {
        return IsBackFacing(VertexA, VertexB, VertexC, direction);
    }

    internal Triangle AssignValuesFrom(Triangle other)
    {
        VertexA = other.VertexA;
        VertexB = other.VertexB;
        VertexC = other.VertexC;
        return this;
    }

    internal bool IsBackFacingC(Vector3 direction)
    {
        return IsBackFacing(VertexA, VertexB, VertexC, direction);
    }

    internal Triangle Replicate()
    {
        return new Triangle(VertexA, VertexB, VertexC);
    }

    internal bool Contains(Vector3 point)
    {
        return ContainsBarycentric(point, VertexA, VertexB, VertexC);
    }

    internal Triangle Snapshot()
    {
        return new Triangle(VertexA, VertexB, VertexC);
    }

    internal float Area()
    {
        Vector3 d = VertexC - VertexB;
        Vector3 a = VertexA - VertexB;
        // The cross product's length is the area of the parallelogram on the two edges, so half is
        // the triangle's area: corners (0,0,0), (1,0,0) and (0,1,0) give 0.5.
        return Vector3.Cross(d, a).magnitude * 0.5f;
    }

    internal Triangle SetPointsAlt(Vector3 vertexA, Vector3 vertexB, Vector3 vertexC)
    {
        this.VertexA = vertexA;
        this.VertexB = vertexB;
        this.VertexC = vertexC;
        return this;
    }

    internal Triangle SetPointsBeta(Vector3 vertexA, Vector3 vertexB, Vector3 vertexC)
    {
        this.VertexA = vertexA;
        this.VertexB = vertexB;
        this.VertexC = vertexC;
        return this;
    }

    internal Triangle CopyFromAlt(Triangle other)
    {
        VertexA = other.VertexA;
        VertexB = other.VertexB;
        VertexC = other.VertexC;
        return this;
    }

    internal Triangle Duplicate()
    {
        return new Triangle(VertexA, VertexB, VertexC);
    }

    internal Triangle SetVerticesFrom(Vector3 vertexA, Vector3 vertexB, Vector3 vertexC)
    {
        this.VertexA = vertexA;
        this.VertexB = vertexB;
        this.VertexC = vertexC;
        return this;
    }

    internal bool IsBackFacing(Vector3 direction)
    {
        return IsBackFacing(VertexA, VertexB, VertexC, direction);
    }

    internal Triangle CloneTriangle()
    {
        return new Triangle(VertexA, VertexB, VertexC);
    }

    internal bool SameVerticesB(Triangle other)
    {
        return other.VertexA == VertexA && other.VertexB == VertexB && other.VertexC == VertexC;
    }

    internal Triangle AssignFromArray(Vector3[] vertices, int indexA, int indexB, int indexC)
    {
        VertexA = vertices[indexA];
        VertexB = vertices[indexB];
        VertexC = vertices[indexC];
        return this;
    }

    internal Triangle LoadFromArray(Vector3[] vertices, int indexA, int indexB, int indexC)
    {
        VertexA = vertices[indexA];
        VertexB = vertices[indexB];
        VertexC = vertices[indexC];
        return this;
    }

    internal bool SameVerticesC(Triangle other)
    {
        return other.VertexA == VertexA && other.VertexB == VertexB && other.VertexC == VertexC;
    }

    internal static Vector3 ComputeUnitNormal(Vector3 vertexA, Vector3 vertexB, Vector3 vertexC)
    {
        Vector3 a = vertexC - vertexB;
        Vector3 b = vertexA - vertexB;
        a = Vector3.Cross(a, b);
        // A degenerate triangle has a zero cross product and returns the zero vector instead of
        // normalizing.
        if (a.sqrMagnitude > 0f)
        {
            return a.normalized;
        }
        return Vector3.zero;
    }

    internal Triangle ReadFromArray(Vector3[] vertices, int indexA, int indexB, int indexC)
    {
        VertexA = vertices[indexA];
        VertexB = vertices[indexB];
        VertexC = vertices[indexC];
        return this;
    }

    internal Triangle SetVerticesAlt(Vector3 vertexA, Vector3 vertexB, Vector3 vertexC)
    {
        this.VertexA = vertexA;
        this.VertexB = vertexB;
        this.VertexC = vertexC;
        return this;
    }

    internal bool IsBackFacingD(Vector3 direction)
    {
        return IsBackFacing(VertexA, VertexB, VertexC, direction);
    }

    /// <summary>
    /// Tests the Voronoi regions of the corners, then the edges, then the interior, returning at
    /// the first region that holds the projection. Example: with A=(0,0,0), B=(1,0,0), C=(0,1,0),
    /// the point (-1,-1,0) returns A.
    /// </summary>
    internal Vector3 ClosestPointClamped(Vector3 point)
    {
        Vector3 a = VertexB - VertexA;
        Vector3 b = VertexC - VertexA;
        Vector3 d = point - VertexA;

        float e = Vector3.Dot(a, d);
        float i = Vector3.Dot(b, d);
        if (e <= 0f && i <= 0f)
        {
            return VertexA;
        }

        Vector3 k = point - VertexB;
        float p = Vector3.Dot(a, k);
        float v = Vector3.Dot(b, k);
        // The point lies beyond B along edge AB and not toward C, so B is closest.
        if (p >= 0f && v <= p)
        {
            return VertexB;
        }

        float w = e * v - p * i;
        // w is the signed area term for C's side; when it is not positive, the projection falls on
        // edge AB. Example: point (0.5,-1,0) gives e=0.5, p=-0.5 and x=0.5, so the result is
        // (0.5,0,0).
        if (w <= 0f && e >= 0f && p <= 0f)
        {
            float x = e / (e - p);
            return VertexA + a * x;
        }

        Vector3 z = point - VertexC;
        float y = Vector3.Dot(a, z);
        float z1 = Vector3.Dot(b, z);
        if (z1 >= 0f && y <= z1)
        {
            return VertexC;
        }

        float @as = y * i - e * z1;
        // Same edge test for AC, using B's term @as.
        if (@as <= 0f && i >= 0f && z1 <= 0f)
        {
            float by = i / (i - z1);
            return VertexA + b * by;
        }

        float cs = p * z1 - y * v;
        // Edge BC is used when A's term cs is not positive and the point projects between B and C.
        if (cs <= 0f && v - p >= 0f && y - z1 >= 0f)
        {
            Vector3 cu = VertexC - VertexB;
            float cv = (v - p) / (v - p + (y - z1));
            return VertexB + cu * cv;
        }

        // Inside the triangle the three terms act as unnormalized barycentric weights; dividing by
        // their sum gives the offsets along AB and AC.
        float cw = 1f / (cs + @as + w);
        float cx = @as * cw;
        float cy = w * cw;
        return VertexA + a * cx + b * cy;
    }
}
