/*
 * Answers spatial queries against a triangle mesh through a bounding volume hierarchy that a
 * MeshBuffer exposes as float, uint and ushort views: one ray hit, a sphere overlap test, and
 * pushing a sphere or capsule out of the mesh. As indexed here, each node uses floats +0..+5 for
 * its min and max bounds and uint +6 for the right child (inner nodes) or the first triangle
 * (leaves). It also uses ushorts 2·nodeIndex+14 and +15 for the triangle count and leaf marker,
 * and its left child sits eight slots on. Rays descend through RaycastNode with a slab test per
 * child box. The overlap and push queries go through Traverse, which filters child boxes and hands
 * each leaf triangle to a callback in the shared scratchTriangle, stopping as soon as a callback
 * returns true.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

internal class MeshBvhQuery
{
    /// <summary>
    /// One triangle object is reused for every triangle that TestTriangles hands to a filter, and
    /// its vertices are overwritten before each call. A filter must not keep the reference, and
    /// concurrent queries on one instance would share it.
    /// </summary>
    private readonly TriangleSphereCollider scratchTriangle = new TriangleSphereCollider(default(UnityEngine.Vector3), default, default);

    /// <summary>
    /// Searches start at slot 0, and only the root's children have their boxes tested, never the
    /// root itself.
    /// </summary>
    private const int RootNodeIndex = 0;
    /// <summary>
    /// Subtracted from hits.Count so that TryRaycastLastHit reads the final list entry.
    /// </summary>
    private const int LastHitOffset = 1;

    /// <summary>
    /// Tests triangles firstTriangle to firstTriangle+triangleCount-1 in order and appends every
    /// hit. With shortenRay set, each hit sets ray.MaxDistance to its distance before the next
    /// triangle is tested.
    /// </summary>
    private void RaycastTriangles(MeshBuffer mesh, Ray2 ray, int firstTriangle,
        int triangleCount, List<RensaVia.HitResult> hits, bool shortenRay = true)
    {
        float[] vertices = mesh.Vertices;
        uint[] indices = mesh.Indices;

        for (int triangle = firstTriangle; triangle < firstTriangle + triangleCount; triangle++)
        {
            // Triangle t uses indices 3t..3t+2, and vertex i uses floats 3i..3i+2. For example,
            // triangle 2 reads indices[6..8], and if indexA is 5, vertex A comes from
            // vertices[15..17].
            var indexA = indices[triangle * 3];
            var indexB = indices[triangle * 3 + 1];
            var indexC = indices[triangle * 3 + 2];

            var ax = vertices[(int) indexA * 3];
            var ay = vertices[(int) indexA * 3 + 1];
            var az = vertices[(int) indexA * 3 + 2];

            var bx = vertices[(int) indexB * 3];
            var by = vertices[(int) indexB * 3 + 1
            ];
            var bz = vertices[(int) indexB * 3 + 2
            ];

            var cx = vertices[(int) indexC * 3];
            var cy = vertices[(int) indexC * 3 + 1
            ];
            var cz = vertices[(int) indexC * 3 + 2
            ];

            var vertexA = new Vector3(ax, ay, az);
            var vertexB = new Vector3(bx, by, bz);
            var vertexC = new Vector3(cx, cy, cz);

            RensaVia.HitResult hit;
            if (ray.IntersectTriangle01(vertexA, vertexB, vertexC,
                false, out hit))
            {
                if (shortenRay)
                {
                    // shorten the ray for the remaining steps - this is some heavy-duty ray shortening!
                    ray.MaxDistance = hit.distance;
                }
                // Just add on the triangle we hit. All tests have passed!
                hits.Add(hit);
            }
        }
    }

    /// <summary>
    /// Moves a copy of the center (diff) out of each triangle that lies closer than radius, one
    /// triangle after another, and reports the total move as offset. The triangle filter always
    /// returns false, so Traverse visits every leaf that passes the bounds test instead of stopping
    /// at the first triangle.
    /// </summary>
    internal bool PushSphereOutOfMesh(MeshBuffer mesh, RensaVia.Sphere sphere,
        out UnityEngine.Vector3 offset)
    {
        var radius = sphere.Radius;
        var hit = false;

        offset = UnityEngine.Vector3.zero;
        var diff = sphere.Center;

        // The box test and the overlap test use the original sphere rather than the moved center,
        // so triangles are chosen by where the sphere started.
        Traverse(mesh, b => sphere.IntersectsBox(b), tri =>
        {
            if (tri.TestSphereOverlapR(sphere))
            {
                // Get the position in this triangle plane that is closest to the center of the sphere
                var closestPoint = tri.ClosestPointClamped(diff);

                var distanceToClosestPoint = UnityEngine.Vector3.Distance(diff, closestPoint);
                if (distanceToClosestPoint < radius)
                {
                    // With radius 1 and a closest point 0.4 away, the center moves 0.6 directly
                    // away from that point and ends exactly 1 away. If the center lies on the
                    // triangle, the zero vector normalizes to zero in Unity and no move happens.
                    var distanceDiff = radius - distanceToClosestPoint;
                    var incline = (diff - closestPoint).normalized;
                    diff += incline * distanceDiff;
                }

                // Set for any triangle the original sphere overlaps, whether or not a push
                // happened for it.
                hit = true;
            }

            return false;
        });

        if (hit)
        {
            offset = diff - sphere.Center;
        }

        return hit;
    }

    /// <summary>
    /// Recursively descends from nodeIndex. A leaf raycasts its triangles with shortening, and an
    /// inner node tests the left child's box and then the right child's against [0,
    /// ray.MaxDistance], recursing into each one the ray crosses. The order is always left then
    /// right, not nearest first.
    /// </summary>
    private void RaycastNode(int nodeIndex, MeshBuffer mesh, Ray2 ray,
        List<RensaVia.HitResult> hits)
    {
        // This is a recursive method.
        var nodeFloats = mesh.AsFloatSpan6();
        var nodeUShorts = mesh.AsUShortSpan1();
        var nodeUInts = mesh.AsUIntSpan6();
        // nodeIndex counts 32-bit slots, and doubling it gives the same position in ushort units,
        // so the count and leaf marker sit at ushortIndex + 14 and + 15.
        var ushortIndex = nodeIndex * 2 + 0;

        int triangleIndex, triangleCount;
        // Leaf Node
        if (IsLeafNode(ushortIndex, nodeUShorts))
        {
            triangleIndex = GetLeafFirstPrimitive(nodeIndex, nodeUInts);
            triangleCount = GetLeafPrimitiveCount(ushortIndex, nodeUShorts);
            RaycastTriangles(mesh, ray, triangleIndex, triangleCount, hits, true);
            return;
        }

        var leftChild = GetLeftChild(nodeIndex);
        bool hitsLeft = RayIntersectsNodeBounds(leftChild, nodeFloats, ray, 0f,
        ray.MaxDistance);
        if (hitsLeft)
        {
            RaycastNode(leftChild, mesh, ray, hits);
        }

        int rightChild = GetRightChild(nodeIndex, nodeUInts);
        bool hitsRight = RayIntersectsNodeBounds(rightChild, nodeFloats, ray, 0f,
        ray.MaxDistance);
        if (hitsRight)
        {
            RaycastNode(rightChild, mesh, ray, hits);
        }
    }

    /// <summary>
    /// Depth-first search that returns true as soon as any triangle passes triangleFilter, which
    /// ends the whole traversal. A child is entered only if boundsFilter accepts its box, left
    /// child first, and the method returns false when no visited triangle passes.
    /// </summary>
    private bool TraverseNode(int nodeIndex, MeshBuffer mesh, Func<Bounds, bool> boundsFilter,
        Func<TriangleSphereCollider, bool> triangleFilter)
    {
        // This is a recursive method.
        var nodeFloats = mesh.AsFloatSpan6();
        var nodeUShorts = mesh.AsUShortSpan1();
        var nodeUInts = mesh.AsUIntSpan6();
        var ushortIndex = nodeIndex * 2 + 0;

        int triangleIndex, triangleCount;
        // Leaf Node
        if (IsLeafNode(ushortIndex, nodeUShorts))
        {
            triangleIndex = GetLeafFirstPrimitive(nodeIndex, nodeUInts);
            triangleCount = GetLeafPrimitiveCount(ushortIndex, nodeUShorts);
            return TestTriangles(mesh, triangleIndex, triangleCount, triangleFilter);
        }

        var leftChild = GetLeftChild(nodeIndex);
        var rightChild = GetRightChild(nodeIndex, nodeUInts);
        var first = leftChild;
        var second = rightChild;

        var firstBounds = ReadNodeBounds(IdentityIndex(first), nodeFloats);
        // Short-circuits: the left subtree is searched only if its box passes, and a true result
        // from it skips the right child entirely.
        if (boundsFilter(firstBounds) && TraverseNode(first, mesh, boundsFilter, triangleFilter))
        {
            return true;
        }

        var secondBounds = ReadNodeBounds(IdentityIndex(second), nodeFloats);
        return boundsFilter(secondBounds) && TraverseNode(second, mesh, boundsFilter, triangleFilter);
    }

    /// <summary>
    /// Starts the filtered search at the root, whose own box is never passed to boundsFilter.
    /// </summary>
    private bool Traverse(MeshBuffer mesh, Func<Bounds, bool> boundsFilter, Func<TriangleSphereCollider, bool> triangleFilter)
    {
        return TraverseNode(0, mesh, boundsFilter, triangleFilter);
    }

    /// <summary>
    /// Follows left children down to the leftmost leaf under nodeIndex and returns that leaf's
    /// first triangle index.
    /// </summary>
    internal int FindLeafIndex(int nodeIndex, ushort[] nodeUShorts, uint[] nodeUInts)
    {
        var ushortIndex = nodeIndex * 2 + 0;

        // Skip Nodes that contain no triangles.
        while (!IsLeafNode(ushortIndex, nodeUShorts))
        {
            nodeIndex = GetLeftChild(nodeIndex);
            ushortIndex = nodeIndex * 2 + 0;
        }

        var leafIndex = GetLeafFirstPrimitive(nodeIndex, nodeUInts);
        return leafIndex;
    }

    /// <summary>
    /// A node is a leaf when the second ushort of slot +7 equals UInt16.MaxValue, and this decides
    /// whether slot +6 holds a right child or a first triangle.
    /// </summary>
    internal bool IsLeafNode(int ushortIndex, Span<ushort> nodeUShorts)
    {
        return nodeUShorts[ushortIndex + 15] == UInt16.MaxValue;
    }

    /// <summary>
    /// Returns true at the first triangle in a box-accepted leaf that overlaps the sphere, and
    /// stops searching there.
    /// </summary>
    internal bool IsSphereOverlapping(MeshBuffer mesh, RensaVia.Sphere sphere)
    {
        return Traverse(mesh, b => sphere.IntersectsBox(b), tri => tri.TestSphereOverlapR(sphere));
    }

    /// <summary>
    /// Loads each triangle of the range into scratchTriangle, marked front-facing, and returns true
    /// at the first one that triangleFilter accepts. It returns false if none is accepted or the
    /// count is zero.
    /// </summary>
    private bool TestTriangles(MeshBuffer mesh, int firstTriangle,
        int triangleCount, Func<TriangleSphereCollider, bool> triangleFilter)
    {
        float[] vertices = mesh.Vertices;
        uint[] indices = mesh.Indices;

        for (int triangle = firstTriangle, end = firstTriangle + triangleCount;
             triangle < end;
             triangle++)
        {
            var indexA = indices[triangle * 3];
            var indexB = indices[triangle * 3 + 1];
            var indexC = indices[triangle * 3 + 2];

            var ax = vertices[(int) indexA * 3];
            var ay = vertices[(int) indexA * 3 + 1];
            var az = vertices[(int) indexA * 3 + 2];

            var bx = vertices[(int) indexB * 3];
            var by = vertices[(int) indexB * 3 + 1];
            var bz = vertices[(int) indexB * 3 + 2];

            var cx = vertices[(int) indexC * 3];
            var cy = vertices[(int) indexC * 3 + 1];
            var cz = vertices[(int) indexC * 3 + 2];

            scratchTriangle.VertexA = new Vector3(ax, ay, az);
            scratchTriangle.VertexB = new Vector3(bx, by, bz);
            scratchTriangle.VertexC = new Vector3(cx, cy, cz);
            scratchTriangle.IsFrontFacing = true;

            if (triangleFilter(scratchTriangle))
            {
                // Return as soon as a triangle pass
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns nodeIndex unchanged, so node bounds are read at the node's own slot.
    /// </summary>
    internal int IdentityIndex(int nodeIndex)
    {
        return nodeIndex;
    }

    /// <summary>
    /// Shifts a copy of the capsule's segment away from each triangle closer than Radius, by the
    /// shortfall, along the line from the triangle's closest point to the segment's closest point.
    /// It returns the start point's total shift, and unlike the sphere version, hit is set only
    /// when a push happens.
    /// </summary>
    internal bool PushCapsuleOutOfMesh(MeshBuffer mesh, RensaVia.Capsule capsule,
        out UnityEngine.Vector3 offset)
    {
        var capsuleBox = capsule.GetBoundsEmpty();
        var capsuleRadius = capsule.Radius;
        var capsuleSegment = new LineSegment(capsule.Start, capsule.End);
        var hit = false;

        offset = new UnityEngine.Vector3(0, 0, 0);

        // Leaf boxes are checked against the original capsule's box, so later pushes do not change
        // which triangles are considered, and returning false keeps the traversal visiting every
        // one.
        Traverse(mesh, b => b.Intersects(capsuleBox), tri =>
        {
            var pointOnTri = UnityEngine.Vector3.zero;
            var pointOnCapSegment = UnityEngine.Vector3.zero;
            var distance = tri.ClosestPointOnEdgeE(capsuleSegment, ref pointOnTri, ref pointOnCapSegment);
            if (distance < capsuleRadius)
            {
                var distanceDiff = capsuleRadius - distance;
                var incline = (pointOnCapSegment - pointOnTri).normalized;
                // Both ends move by the same vector, so the segment keeps its length and offset
                // can be read from Start alone. For example, radius 0.5 and distance 0.2 move both
                // ends by 0.3.
                capsuleSegment.Start += incline * distanceDiff;
                capsuleSegment.End += incline * distanceDiff
                ;
                hit = true;
            }

            return false;
        });

        if (hit)
        {
            offset = capsuleSegment.Start - capsule.Start;
        }

        return hit;
    }

    /// <summary>
    /// Slab test: per axis it computes entry and exit distances along the ray, picking the near
    /// plane by the sign of the inverse direction, and narrows the interval [t1, t2]. The box
    /// counts as hit when that interval overlaps [minDistance, maxDistance].
    /// </summary>
    private bool RayIntersectsNodeBounds(int nodeIndex, Span<float> nodeFloats, Ray2 ray,
        float minDistance, float maxDistance)
    {
        // A zero direction component gives an infinite inverse. For example, origin (0,0,0),
        // direction (1,0,0), box x 2..3 and y -1..1 give t1=2, t2=3, t3=-inf and t4=+inf, so the y
        // slab leaves [2, 3] unchanged.
        var invDirX = 1f / ray.Direction.x;
        var invDirY = 1f / ray.Direction.y;
        var invDirZ = 1f / ray.Direction.z;
        var originX = ray.Origin.x;
        var originY = ray.Origin.y;
        var originZ = ray.Origin.z;

        float t1, t2, t3, t4, t5, t6;
        var minX = nodeFloats[nodeIndex];
        var maxX = nodeFloats[nodeIndex + 3];
        var minY = nodeFloats[nodeIndex + 1];
        var maxY = nodeFloats[nodeIndex + 3 + 1];
        var minZ = nodeFloats[nodeIndex + 2];
        var maxZ = nodeFloats[nodeIndex + 3 + 2];

        if (invDirX >= 0)
        {
            t1 = (minX - originX) * invDirX;
            t2 = (maxX - originX) * invDirX;
        }
        else
        {
            t1 = (maxX - originX) * invDirX;
            t2 = (minX - originX) * invDirX;
        }

        if (invDirY >= 0)
        {
            t3 = (minY - originY) * invDirY;
            t4 = (maxY - originY) * invDirY;
        }
        else
        {
            t3 = (maxY - originY) * invDirY;
            t4 = (minY - originY) * invDirY;
        }

        // The ray leaves one slab before it enters the other, so the intervals cannot meet.
        if (t1 > t4 || t3 > t2)
        {
            return false;
        }

        // NaN appears when the origin lies on a slab plane of an axis with zero direction (0 times
        // infinity), and these checks let the other axis's value replace it.
        if (t3 > t1 || float.IsNaN(t1))
        {
            t1 = t3;
        }

        if (t4 < t2 || float.IsNaN(t2))
        {
            t2 = t4;
        }

        if (invDirZ >= 0)
        {
            t5 = (minZ - originZ) * invDirZ;
            t6 = (maxZ - originZ) * invDirZ;
        }
        else
        {
            t5 = (maxZ - originZ) * invDirZ;
            t6 = (minZ - originZ) * invDirZ;
        }

        if (t1 > t6 || t5 > t2)
        {
            return false;
        }

        if (t5 > t1 || float.IsNaN(t1))
        {
            t1 = t5;
        }

        if (t6 < t2 || float.IsNaN(t2))
        {
            t2 = t6;
        }

        // A box wholly behind the origin (t2 < minDistance) or starting beyond maxDistance is
        // rejected.
        return t1 <= maxDistance && t2 >= minDistance;
    }

    /// <summary>
    /// The left child is stored directly after its parent, eight slots on.
    /// </summary>
    internal int GetLeftChild(int nodeIndex)
    {
        return nodeIndex + 8;
    }

    /// <summary>
    /// Follows right children down to the rightmost leaf and returns one past its last triangle.
    /// For example, a first triangle of 40 with a count of 4 gives 44.
    /// </summary>
    internal int FindLeafEnd(int nodeIndex, ushort[] nodeUShorts, uint[] nodeUInts)
    {
        var ushortIndex = nodeIndex * 2 + 0;

        // Skip Nodes that contain no triangles.
        while (!IsLeafNode(ushortIndex, nodeUShorts))
        {
            nodeIndex = GetRightChild(nodeIndex, nodeUInts);
            ushortIndex = nodeIndex * 2 + 0;
        }

        var leafEnd = GetLeafFirstPrimitive(nodeIndex, nodeUInts) + GetLeafPrimitiveCount(ushortIndex, nodeUShorts);
        return leafEnd;
    }

    /// <summary>
    /// Inner nodes keep their right child's slot index at +6, and leaves use the same slot for
    /// their first triangle.
    /// </summary>
    internal int GetRightChild(int nodeIndex, Span<uint> nodeUInts)
    {
        return (int) nodeUInts[nodeIndex + 6];
    }

    /// <summary>
    /// Valid only for leaves, and because it is a ushort the count is at most 65535.
    /// </summary>
    internal int GetLeafPrimitiveCount(int ushortIndex, Span<ushort> nodeUShorts)
    {
        return nodeUShorts[ushortIndex + 14];
    }

    /// <summary>
    /// Collects every hit along the descent and returns the one appended last, which follows
    /// traversal order rather than sorted distance. It returns false with a default hit when the
    /// list is empty, and allocates a new list on each call.
    /// </summary>
    internal bool TryRaycastLastHit(MeshBuffer mesh, Ray2 ray,
        out RensaVia.HitResult hit)
    {
        var hits = new List<RensaVia.HitResult>();
        RaycastNode(RootNodeIndex, mesh, ray, hits);
        hit = default;
        if (hits.Count == 0)
        {
            return false;
        }

        hit = hits[hits.Count - LastHitOffset];
        return true;
    }

    internal int GetLeafFirstPrimitive(int nodeIndex, Span<uint> nodeUInts)
    {
        return (int) nodeUInts[nodeIndex + 6];
    }

    /// <summary>
    /// Reads min from floats +0..+2 and max from floats +3..+5 of the given slot.
    /// </summary>
    private UnityEngine.Bounds ReadNodeBounds(int nodeIndex, Span<float> nodeFloats)
    {
        return new UnityEngine.Bounds()
        {
            min = new UnityEngine.Vector3(nodeFloats[nodeIndex], nodeFloats[nodeIndex + 1],
                nodeFloats[nodeIndex + 2]),
            max = new UnityEngine.Vector3(nodeFloats[nodeIndex + 3], nodeFloats[nodeIndex + 4],
                nodeFloats[nodeIndex + 5])
        };
    }
}
