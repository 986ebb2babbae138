/*
 * Wraps a Triangle with distance and overlap queries and keeps cached bounding data for it. The
 * point and segment distance queries rely on the base ClosestPoint, while the sphere overlap
 * checks pass the triangle to SegmentCollisionUtil. ClosestFaceSearch09 measures the gap between a
 * segment and the triangle in three stages: a face crossing, then each edge, then both segment
 * ends. RefitBoundsFromCorners16 fills the four axes and intervals, the bounding sphere and the
 * plane from the vertices and the stored corners.
 */
using UnityEngine;

internal class SphereFitTriangle : Triangle
{
    /// <summary>
    /// Four slots, paired by index with intervals: slot 0 holds the face normal and slots 1 to 3
    /// hold the edges AB, BC and CA, as read in RefitBoundsFromCorners16.
    /// </summary>
    private UnityEngine.Vector3[] axes;
    private Interval[] intervals;
    /// <summary>
    /// Holds the three vertices as passed to the constructor; RefitBoundsFromCorners16 projects and
    /// bounds these points.
    /// </summary>
    private UnityEngine.Vector3[] corners;
    private RensaVia.Sphere boundingSphere;
    private Plane2 plane;
    /// <summary>
    /// Starts true in the constructor and is set to false at the end of RefitBoundsFromCorners16.
    /// </summary>
    internal bool IsValid;

    internal SphereFitTriangle(UnityEngine.Vector3 vertexA = default, UnityEngine.Vector3 vertexB = default, UnityEngine.Vector3 vertexC = default) : base(vertexA, vertexB, vertexC)
    {
        axes = new UnityEngine.Vector3[4];
        for (int i = 0; i < 4; i++)
        {
            axes[i] = default(UnityEngine.Vector3);
        }

        intervals = new Interval[4];
        for (int i = 0; i < 4; i++)
        {
            intervals[i] = new Interval();
        }

        corners = new UnityEngine.Vector3[] { vertexA, vertexB, vertexC };
        boundingSphere = new RensaVia.Sphere(UnityEngine.Vector3.zero, 0f);
        plane = new Plane2(UnityEngine.Vector3.zero, 0f);
        IsValid = true;
    }

    internal float DistanceToSearchPoint01(UnityEngine.Vector3 point)
    {
        // Distance from the point to the point that the base ClosestPoint returns.
        var closestPointOnTriangle = ClosestPoint(point);
        return UnityEngine.Vector3.Distance(point, closestPointOnTriangle);
    }

    internal bool SphereOverlapTest01(RensaVia.Sphere sphere)
    {
        return SegmentCollisionUtil.SphereTriangleTest1(sphere, this);
    }

    internal bool SphereOverlapTest02(RensaVia.Sphere sphere)
    {
        // Calls the same SphereTriangleTest1 as SphereOverlapTest01, so both give the same result
        // for a given sphere.
        return SegmentCollisionUtil.SphereTriangleTest1(sphere, this);
    }

    internal bool SphereOverlapTest14(RensaVia.Sphere sphere)
    {
        return SegmentCollisionUtil.SphereTriangleTest14(sphere, this);
    }

    /// <summary>
    /// Returns the smallest distance between segment and triangle and writes the matching closest
    /// points into the refs; candidates are compared as squared distances, and only the winner is
    /// square-rooted at the end.
    /// </summary>
    internal float ClosestFaceSearch09(LineSegment2 segment, ref UnityEngine.Vector3 closestOnTriangle, ref UnityEngine.Vector3 closestOnSegment)
    {
        var start = segment.Start;
        var end = segment.End;

        var vertices = new UnityEngine.Vector3[]
        {
            VertexA,
            VertexB,
            VertexC,
        };

        float sqrDistance;
        // Starting at float.MaxValue means the first finite candidate always replaces it and sets
        // both ref outputs.
        float minSqrDistance = float.MaxValue;

        UnityEngine.Vector3 closestPointOnTriangle;

        // Case 0: Check whether the segment crosses the triangle face.
        var faceNormal = UnityEngine.Vector3.Cross(vertices[1] - vertices[0], vertices[2] - vertices[0]);
        var startSide = UnityEngine.Vector3.Dot(faceNormal, start - vertices[0]);
        var endSide = UnityEngine.Vector3.Dot(faceNormal, end - vertices[0]);
        // The product is zero or negative when the ends lie on opposite sides of the plane or one
        // end touches it; requiring unequal sides rules out both being zero, which would make
        // startSide - endSide zero in the division below.
        if (startSide * endSide <= 0f && startSide != endSide)
        {
            // Interpolates to where the signed distance is zero; for example, startSide 2 and
            // endSide -6 give 2 / 8 = 0.25, a quarter of the way from start to end.
            var crossing = start + (end - start) * (startSide / (startSide - endSide));
            // The crossing counts as inside or on the triangle only if, for all three edges, the
            // cross product agrees in direction with the face normal; in that case the distance is
            // zero.
            if (UnityEngine.Vector3.Dot(faceNormal, UnityEngine.Vector3.Cross(vertices[1] - vertices[0], crossing - vertices[0])) >= 0f &&
                UnityEngine.Vector3.Dot(faceNormal, UnityEngine.Vector3.Cross(vertices[2] - vertices[1], crossing - vertices[1])) >= 0f &&
                UnityEngine.Vector3.Dot(faceNormal, UnityEngine.Vector3.Cross(vertices[0] - vertices[2], crossing - vertices[2])) >= 0f)
            {
                closestOnTriangle = crossing;
                closestOnSegment = crossing;
                return 0f;
            }
        }

        // Case 1: Check each triangle edge against the segment.
        for (int i = 0; i < 3; i++)
        {
            // Wraps the index so the three edges run 0-1, 1-2 and 2-0.
            var j = (i + 1) % 3;
            var edge = new LineSegment2(vertices[i], vertices[j]);

            var pointOnEdge = new UnityEngine.Vector3(0f, 0f, 0f);
            var pointOnSegment = new UnityEngine.Vector3(0f, 0f, 0f);
            SegmentCollisionUtil.ClipSegmentPair2(edge, segment, ref pointOnEdge, ref pointOnSegment);
            sqrDistance = Vector3Extensions.SquaredDistance(pointOnEdge, pointOnSegment);

            if (sqrDistance < minSqrDistance)
            {
                minSqrDistance = sqrDistance;
                closestOnTriangle = pointOnEdge;
                closestOnSegment = pointOnSegment;
            }
        }

        // Case 2: Check the two end points of the segment.

        closestPointOnTriangle = ClosestPoint(start);
        sqrDistance = Vector3Extensions.SquaredDistance(start, closestPointOnTriangle);
        if (sqrDistance < minSqrDistance)
        {
            minSqrDistance = sqrDistance;
            closestOnTriangle = closestPointOnTriangle;
            closestOnSegment = start;
        }

        closestPointOnTriangle = ClosestPoint(end);
        sqrDistance = Vector3Extensions.SquaredDistance(end, closestPointOnTriangle);
        if (sqrDistance < minSqrDistance)
        {
            minSqrDistance = sqrDistance;
            closestOnTriangle = closestPointOnTriangle;
            closestOnSegment = end;
        }

        return UnityEngine.Mathf.Sqrt(minSqrDistance);
    }

    internal void RefitBoundsFromCorners16()
    {
        // update triangle and bounds
        var vertexA = VertexA;
        var vertexB = VertexB;
        var vertexC = VertexC;

        var points = corners;
        var axisList = axes;
        var intervalList = intervals;

        // Each axis is paired with the interval at the same index, and each axis is projected
        // against the same three corners.
        var normal = axisList[0];
        var normalInterval = intervalList[0];
        normal = this.ComputeNormal(normal);
        normalInterval.ProjectPoints8(normal, points);

        var edgeAB = axisList[1];
        var edgeABInterval = intervalList[1];
        // Points from B toward A; for example, A (0,0,0) and B (1,0,0) give (-1,0,0).
        edgeAB = vertexA - vertexB;
        edgeABInterval.ProjectPoints8(edgeAB, points);

        var edgeBC = axisList[2];
        var edgeBCInterval = intervalList[2];
        edgeBC = vertexB - vertexC;
        edgeBCInterval.ProjectPoints8(edgeBC, points);

        var edgeCA = axisList[3];
        var edgeCAInterval = intervalList[3];
        edgeCA = vertexC - vertexA;
        edgeCAInterval.ProjectPoints8(edgeCA, points);

        // Fits the sphere to the three stored corners, passing null as the second argument.
        boundingSphere.SetFromPoints(points, null);

        // The plane takes the computed face normal and passes through vertexA.
        plane.SetFromNormalAndPointAlt(normal, vertexA);
        IsValid = false;
    }
}
