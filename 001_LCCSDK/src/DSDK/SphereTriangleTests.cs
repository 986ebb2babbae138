/*
 * Tests spheres against triangles and finds the closest points between two line segments, using
 * the project's Sphere, Triangle, Plane2 and LineSegment types. The sphere test checks the three
 * edges first and the triangle's face last. ClosestPointsOuter takes unclamped line parameters
 * from SolveSegmentParamsMargin and clamps them to segment endpoints when they fall outside [0,1].
 * The methods keep no state between calls.
 */
using Unity.Mathematics;

using UnityEngine;

using RensaVia;
internal class SphereTriangleTests
{
    /// <summary>
    /// Returns true when an edge's clamped closest point lies within the radius, with touching
    /// counted as a hit, or when the center is within the radius of the plane and its projection
    /// lies inside the triangle.
    /// </summary>
    internal static bool SphereHitsTriangleLoose(Sphere sphere, Triangle triangle)
    {
        Plane2 scratchPlane = new Plane2(Vector3.zero, 0);
        LineSegment edge = new LineSegment(Vector3.zero, Vector3.zero);
        Vector3 center = sphere.Center;
        float radius = sphere.Radius;
        Vector3 vertexA = triangle.VertexA, vertexB = triangle.VertexB, vertexC = triangle.VertexC;
        // A single segment object is reused for all three edges, so both Start and End are set
        // again before each projection.
        edge.Start = vertexA;
        edge.End = vertexB;
        Vector3 toEdge = edge.ProjectOntoSegmentClamped(center, true) - center;
        if (toEdge.magnitude <= radius) return true;
        edge.Start = vertexA;
        edge.End = vertexC;
        toEdge = edge.ProjectOntoSegmentClamped(center, true) - center;
        if (toEdge.magnitude <= radius) return true;
        edge.Start = vertexB;
        edge.End = vertexC;
        toEdge = edge.ProjectOntoSegmentClamped(center, true) - center;
        if (toEdge.magnitude <= radius) return true;
        // This is reached only when every edge is farther away than the radius, so only a face hit
        // is still possible.
        Plane2 plane = triangle.ApplyTo(scratchPlane);
        if (math.abs(plane.GetSignedDistanceB(center)) <= radius)
        {
            Vector3 projected = plane.ProjectPointG(center);
            if (triangle.Contains(projected)) return true;
        }
        return false;
    }
    internal static void ClosestPointsOuter(LineSegment first, LineSegment second, ref Vector3 closestOnFirst, ref Vector3 closestOnSecond)
    {
        Vector2 parameters = new Vector2();
        SolveSegmentParamsMargin(first, second, ref parameters);
        float s = parameters.x;
        float t = parameters.y;
        // When both parameters fall within [0,1], the closest points lie inside both segments and
        // need no clamping.
        if (s >= 0 && s <= 1 && t >= 0 && t <= 1)
        {
            first.InterpolateBeta(s, ref closestOnFirst);
            second.InterpolateBeta(t, ref closestOnSecond);
            return;
        }
        // Only t is out of range here, so the second point is clamped to the nearer end and the
        // first point is projected again onto its own segment.
        if (s >= 0 && s <= 1)
        {
            if (t < 0) second.InterpolateBeta(0, ref closestOnSecond); else second.InterpolateBeta(1, ref closestOnSecond);
            closestOnFirst = first.ProjectOntoSegmentClamped(closestOnSecond, true);
            return;
        }
        if (t >= 0 && t <= 1)
        {
            if (s < 0) first.InterpolateBeta(0, ref closestOnFirst); else first.InterpolateBeta(1, ref closestOnFirst);
            closestOnSecond = second.ProjectOntoSegmentClamped(closestOnFirst, true);
            return;
        }
        // When both parameters are out of range, each segment's end nearest its parameter is
        // projected onto the other segment, and the closer of the two pairs wins.
        Vector3 firstEndpoint;
        if (s < 0) firstEndpoint = first.Start; else firstEndpoint = first.End;
        Vector3 secondEndpoint;
        if (t < 0) secondEndpoint = second.Start; else secondEndpoint = second.End;
        Vector3 onFirst = first.ProjectOntoSegmentClamped(secondEndpoint, true);
        Vector3 onSecond = second.ProjectOntoSegmentClamped(firstEndpoint, true);
        // On equal distances the pair with the projection onto the first segment is kept.
        if ((onFirst - secondEndpoint).sqrMagnitude <= (onSecond - firstEndpoint).sqrMagnitude)
        {
            closestOnFirst = onFirst;
            closestOnSecond = secondEndpoint;
        } else
        {
            closestOnFirst = firstEndpoint;
            closestOnSecond = onSecond;
        }
    }
    /// <summary>
    /// Worked example: first (0,0,0)-(2,0,0) and second (1,-1,1)-(1,1,1) give denominator 16, s =
    /// 8/16 = 0.5 and t = 2/4 = 0.5, so the points are (1,0,0) and (1,0,1).
    /// </summary>
    internal static void SolveSegmentParamsMargin(LineSegment first, LineSegment second, ref Vector2 result)
    {
        Vector3 firstStart = first.Start;
        Vector3 firstDir = first.End - first.Start;
        Vector3 secondStart = second.Start;
        Vector3 secondDir = second.End - second.Start;
        Vector3 offset = firstStart - secondStart;
        float offsetOnSecond = Vector3.Dot(offset, secondDir);
        float dirDot = Vector3.Dot(secondDir, firstDir);
        float secondLengthSq = Vector3.Dot(secondDir, secondDir);
        float offsetOnFirst = Vector3.Dot(offset, firstDir);
        float denominator = Vector3.Dot(firstDir, firstDir) * secondLengthSq - dirDot * dirDot;
        float s;
        // A zero denominator means the direction vectors are parallel or degenerate, so s is set
        // to 0 and t becomes the projection of the first start onto the second line.
        if (denominator != 0) s = (offsetOnSecond * dirDot - offsetOnFirst * secondLengthSq) / denominator; else s = 0;
        float t = (offsetOnSecond + s * dirDot) / secondLengthSq;
        result.x = s;
        result.y = t;
    }
}
