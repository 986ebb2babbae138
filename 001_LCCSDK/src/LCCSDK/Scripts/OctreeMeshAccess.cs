/*
 * Answers raycasts and sphere or capsule overlap queries against a triangle mesh through a
 * bounding volume hierarchy stored in the MeshBuffer, read through float, ushort and uint views.
 * Each node spans eight 32-bit words: six floats of min/max bounds, one word with the right child
 * or a leaf's first triangle, and one word split into a triangle count and a leaf marker. A node's
 * left child directly follows it. Raycasts recurse from node 0 and collect hits, while the overlap
 * queries go through QueryNode, which prunes subtrees with a bounds filter and hands each leaf
 * triangle to a visitor that can end the search.
 */
using System;
using System.Collections.Generic;
using RensaVia;
using UnityEngine;

internal class BvhCollisionQuery {
    /// <summary>
    /// One triangle object is overwritten for every visited triangle, so a visitor must not keep a
    /// reference to it after its call returns.
    /// </summary>
    private readonly SphereFitTriangle scratchTriangle = new SphereFitTriangle(default(Vector3), default(Vector3), default(Vector3));

    public BvhCollisionQuery() {
    }

    /// <summary>
    /// Node indices are word offsets and each node takes eight words, so the left child starts
    /// eight words after its parent.
    /// </summary>
    internal int NextNodeIndex(int node) {
        return node + 8;
    }

    internal int IdentityIndexOne(int node) {
        return node;
    }

    /// <summary>
    /// Word 6 holds the right child for inner nodes and the first triangle for leaves, so
    /// ReadLeafStartAt6 reads the same slot.
    /// </summary>
    internal int ReadRightChild(int node, Span<uint> words) {
        return (int)words[node + 6];
    }

    internal int ReadLeafStartAt6(int node, Span<uint> words) {
        return (int)words[node + 6];
    }

    /// <summary>
    /// halfIndex is node * 2, so offsets 14 and 15 are the two ushorts of the node's eighth word.
    /// </summary>
    internal int ReadLeafCount(int halfIndex, Span<ushort> halves) {
        return halves[halfIndex + 14];
    }

    /// <summary>
    /// A marker of 65535 is what every traversal here treats as a leaf; any other value means an
    /// inner node.
    /// </summary>
    internal bool IsEmptyLeaf(int halfIndex, Span<ushort> halves) {
        return halves[halfIndex + 15] == 65535;
    }

    /// <summary>
    /// Follows left children down to the first leaf and returns its first triangle index; half is
    /// recomputed from the updated node on each pass.
    /// </summary>
    internal int FindLeafStart(int node, ushort[] halves, uint[] words) {
        for (int half = node * 2; !IsEmptyLeaf(half, halves); half = node * 2) {
            node = NextNodeIndex(node);
        }
        return ReadLeafStartAt6(node, words);
    }

    /// <summary>
    /// Follows right children to the rightmost leaf and returns one past its last triangle, e.g.
    /// start 40 and count 3 give 43.
    /// </summary>
    internal int FindLeafStartAndCount(int node, ushort[] halves, uint[] words) {
        int half = node * 2;
        for (; !IsEmptyLeaf(half, halves); half = node * 2) {
            node = ReadRightChild(node, words);
        }
        return ReadLeafStartAt6(node, words) + ReadLeafCount(half, halves);
    }

    private Bounds ReadNodeBounds(int node, Span<float> floats) {
        return new Bounds() {
            min = new Vector3(floats[node], floats[node + 1], floats[node + 2]),
            max = new Vector3(floats[node + 3], floats[node + 4], floats[node + 5])
        };
    }

    /// <summary>
    /// Slab test: clips the ray's parameter interval against the x, y and z slabs in turn, e.g.
    /// origin x 0, direction x 1 and box x from 2 to 5 give the interval [2, 5].
    /// </summary>
    private bool IntersectsNodeBounds(int node, Span<float> floats, Ray2 ray, float minDistance, float maxDistance) {
        float tMin, tMax, tyMin, tyMax, tzMin, tzMax;
        float invX = 1f / ray.Direction.x;
        float invY = 1f / ray.Direction.y;
        float invZ = 1f / ray.Direction.z;
        float originX = ray.Origin.x;
        float originY = ray.Origin.y;
        float originZ = ray.Origin.z;
        float minX = floats[node];
        float maxX = floats[node + 3];
        float minY = floats[node + 1];
        float maxY = floats[node + 4];
        float minZ = floats[node + 2];
        float maxZ = floats[node + 5];
        // A negative inverse direction swaps which face the ray enters first, so min and max are
        // exchanged.
        if (invX >= 0f) {
            tMin = (minX - originX) * invX;
            tMax = (maxX - originX) * invX;
        } else {
            tMin = (maxX - originX) * invX;
            tMax = (minX - originX) * invX;
        }
        if (invY >= 0f) {
            tyMin = (minY - originY) * invY;
            tyMax = (maxY - originY) * invY;
        } else {
            tyMin = (maxY - originY) * invY;
            tyMax = (minY - originY) * invY;
        }
        if (tMin > tyMax || tyMin > tMax) {
            return false;
        }
        // A zero direction component makes the inverse infinite, and an origin lying on that
        // slab's plane yields 0 * infinity = NaN; taking the other axis's bound then keeps the
        // interval usable.
        if (tyMin > tMin || float.IsNaN(tMin)) {
            tMin = tyMin;
        }
        if (tyMax < tMax || float.IsNaN(tMax)) {
            tMax = tyMax;
        }
        if (invZ >= 0f) {
            tzMin = (minZ - originZ) * invZ;
            tzMax = (maxZ - originZ) * invZ;
        } else {
            tzMin = (maxZ - originZ) * invZ;
            tzMax = (minZ - originZ) * invZ;
        }
        if (tMin > tzMax || tzMin > tMax) {
            return false;
        }
        if (tzMin > tMin || float.IsNaN(tMin)) {
            tMin = tzMin;
        }
        if (tzMax < tMax || float.IsNaN(tMax)) {
            tMax = tzMax;
        }
        // The box counts only if the clipped interval overlaps [minDistance, maxDistance].
        return tMin <= maxDistance && tMax >= minDistance;
    }

    /// <summary>
    /// Returns the hit appended last, with no sorting here; with no hits it returns false and a
    /// default hit.
    /// </summary>
    internal bool RaycastLastHit(MeshBuffer mesh, Ray2 ray, out HitResult hit) {
        List<HitResult> hits = new List<HitResult>();
        RaycastNode(0, mesh, ray, hits);
        hit = default(HitResult);
        if (hits.Count == 0) {
            return false;
        }
        hit = hits[hits.Count - 1];
        return true;
    }

    /// <summary>
    /// The root's own box is never tested; inner nodes descend left then right, each only if its
    /// box is crossed within [0, MaxDistance].
    /// </summary>
    private void RaycastNode(int node, MeshBuffer mesh, Ray2 ray, List<HitResult> hits) {
        Span<float> floats = mesh.AsFloatView46();
        Span<ushort> halves = mesh.AsUInt16View9();
        Span<uint> words = mesh.AsUInt32View15();
        int half = node * 2;
        int start, count;
        if (IsEmptyLeaf(half, halves)) {
            start = ReadLeafStartAt6(node, words);
            count = ReadLeafCount(half, halves);
            RaycastLeaf(mesh, ray, start, count, hits, true);
            return;
        }
        int left = NextNodeIndex(node);
        if (IntersectsNodeBounds(left, floats, ray, 0f, ray.MaxDistance)) {
            RaycastNode(left, mesh, ray, hits);
        }
        int right = ReadRightChild(node, words);
        if (IntersectsNodeBounds(right, floats, ray, 0f, ray.MaxDistance)) {
            RaycastNode(right, mesh, ray, hits);
        }
    }

    /// <summary>
    /// Each triangle uses three consecutive entries of Indices, and each vertex index selects three
    /// consecutive floats in Values. With updateMaxDistance, this ray value's MaxDistance drops to
    /// each hit's distance before later triangles in the loop are tested.
    /// </summary>
    private void RaycastLeaf(MeshBuffer mesh, Ray2 ray, int start, int count, List<HitResult> hits, bool updateMaxDistance = true) {
        float[] values = mesh.Values;
        uint[] indices = mesh.Indices;
        for (int tri = start; tri < start + count; tri++) {
            uint ia = indices[tri * 3];
            uint ib = indices[tri * 3 + 1];
            uint ic = indices[tri * 3 + 2];
            Vector3 a = new Vector3(values[(int)ia * 3], values[(int)ia * 3 + 1], values[(int)ia * 3 + 2]);
            Vector3 b = new Vector3(values[(int)ib * 3], values[(int)ib * 3 + 1], values[(int)ib * 3 + 2]);
            Vector3 c = new Vector3(values[(int)ic * 3], values[(int)ic * 3 + 1], values[(int)ic * 3 + 2]);
            HitResult result;
            if (ray.IntersectTriangle8(a, b, c, false, out result)) {
                if (updateMaxDistance) {
                    ray.MaxDistance = result.distance;
                }
                hits.Add(result);
            }
        }
    }

    /// <summary>
    /// The visitor returns the overlap result itself, so the search stops at the first overlapping
    /// triangle and the return tells whether any was found.
    /// </summary>
    internal bool TestSphereOverlap(MeshBuffer mesh, Sphere sphere) {
        BvhCollisionQuery.SphereQuery query = new BvhCollisionQuery.SphereQuery();
        query.sphere = sphere;
        return QueryTriangles(mesh, new Func<Bounds, bool>(query.sphere.IntersectsBounds), new Func<SphereFitTriangle, bool>(query.Test));
    }

    /// <summary>
    /// The sphere's centre is copied into diff and each overlapping triangle pushes diff out, but
    /// the overlap test keeps using the unmoved sphere.
    /// </summary>
    internal bool ResolveSphereOverlap(MeshBuffer mesh, Sphere sphere, out Vector3 offset) {
        BvhCollisionQuery.SphereSlider slider = new BvhCollisionQuery.SphereSlider();
        slider.sphere = sphere;
        slider.radius = slider.sphere.Radius;
        slider.hit = false;
        offset = Vector3.zero;
        slider.diff = slider.sphere.Center;
        QueryTriangles(mesh, new Func<Bounds, bool>(slider.sphere.IntersectsBounds), new Func<SphereFitTriangle, bool>(slider.Slide));
        if (slider.hit) {
            // The offset is the sum of all pushes, zero when nothing overlapped.
            offset = slider.diff - slider.sphere.Center;
        }
        return slider.hit;
    }

    /// <summary>
    /// The bounds filter uses the box of the unmoved capsule, while pushes move only the copied
    /// segment.
    /// </summary>
    internal bool ResolveCapsuleOverlapZero(MeshBuffer mesh, Capsule capsule, out Vector3 offset) {
        BvhCollisionQuery.CapsulePusher pusher = new BvhCollisionQuery.CapsulePusher();
        pusher.capsuleBox = capsule.GetBounds();
        pusher.capsuleRadius = capsule.Radius;
        pusher.capsuleSegment = new LineSegment2(capsule.Start, capsule.End);
        pusher.hit = false;
        offset = new Vector3(0f, 0f, 0f);
        QueryTriangles(mesh, new Func<Bounds, bool>(pusher.OverlapsBox), new Func<SphereFitTriangle, bool>(pusher.PushOut));
        if (pusher.hit) {
            // Both endpoints move by the same vector, so the start's displacement is the total
            // push.
            offset = pusher.capsuleSegment.Start - capsule.Start;
        }
        return pusher.hit;
    }

    private bool QueryTriangles(MeshBuffer mesh, Func<Bounds, bool> boundsFilter, Func<SphereFitTriangle, bool> triangleVisitor) {
        return QueryNode(0, mesh, boundsFilter, triangleVisitor);
    }

    /// <summary>
    /// Short-circuits: if the left subtree reports true, the right subtree is never filtered or
    /// visited.
    /// </summary>
    private bool QueryNode(int node, MeshBuffer mesh, Func<Bounds, bool> boundsFilter, Func<SphereFitTriangle, bool> triangleVisitor) {
        Span<float> floats = mesh.AsFloatView46();
        Span<ushort> halves = mesh.AsUInt16View9();
        Span<uint> words = mesh.AsUInt32View15();
        int half = node * 2;
        int start, count;
        if (IsEmptyLeaf(half, halves)) {
            start = ReadLeafStartAt6(node, words);
            count = ReadLeafCount(half, halves);
            return VisitLeafTriangles(mesh, start, count, triangleVisitor);
        }
        int left = NextNodeIndex(node);
        int right = ReadRightChild(node, words);
        Bounds leftBounds = ReadNodeBounds(IdentityIndexOne(left), floats);
        if (boundsFilter(leftBounds) && QueryNode(left, mesh, boundsFilter, triangleVisitor)) {
            return true;
        }
        Bounds rightBounds = ReadNodeBounds(IdentityIndexOne(right), floats);
        return boundsFilter(rightBounds) && QueryNode(right, mesh, boundsFilter, triangleVisitor);
    }

    private bool VisitLeafTriangles(MeshBuffer mesh, int start, int count, Func<SphereFitTriangle, bool> triangleVisitor) {
        float[] values = mesh.Values;
        uint[] indices = mesh.Indices;
        // Visits triangles start through start + count - 1; a true visitor result ends the leaf
        // and the whole query.
        for (int tri = start, end = start + count; tri < end; tri++) {
            uint ia = indices[tri * 3];
            uint ib = indices[tri * 3 + 1];
            uint ic = indices[tri * 3 + 2];
            scratchTriangle.VertexA = new Vector3(values[(int)ia * 3], values[(int)ia * 3 + 1], values[(int)ia * 3 + 2]);
            scratchTriangle.VertexB = new Vector3(values[(int)ib * 3], values[(int)ib * 3 + 1], values[(int)ib * 3 + 2]);
            scratchTriangle.VertexC = new Vector3(values[(int)ic * 3], values[(int)ic * 3 + 1], values[(int)ic * 3 + 2]);
            scratchTriangle.IsValid = true;
            if (triangleVisitor(scratchTriangle)) {
                return true;
            }
        }
        return false;
    }

    private sealed class SphereQuery {
        public Sphere sphere;

        internal bool Test(SphereFitTriangle tri) {
            return tri.SphereOverlapTest02(sphere);
        }
    }

    private sealed class SphereSlider {
        public Sphere sphere;
        public Vector3 diff;
        public float radius;
        public bool hit;

        /// <summary>
        /// Example: radius 1 and closest point 0.4 away give depth 0.6, moving diff 0.6 directly
        /// away from the triangle. If diff lies on the triangle, the normalized zero vector is
        /// zero, so nothing moves but hit is still set.
        /// </summary>
        internal bool Slide(SphereFitTriangle tri) {
            if (tri.SphereOverlapTest02(sphere)) {
                Vector3 closest = tri.ClosestPoint(diff);
                float distance = Vector3.Distance(diff, closest);
                if (distance < radius) {
                    float depth = radius - distance;
                    Vector3 direction = (diff - closest).normalized;
                    diff += direction * depth;
                }
                hit = true;
            }
            // Always returns false so every triangle that passes the filter gets a chance to push.
            return false;
        }
    }

    private sealed class CapsulePusher {
        public Bounds capsuleBox;
        public LineSegment2 capsuleSegment;
        public float capsuleRadius;
        public bool hit;

        internal bool OverlapsBox(Bounds box) {
            return box.Intersects(capsuleBox);
        }

        internal bool PushOut(SphereFitTriangle tri) {
            Vector3 onTriangle = Vector3.zero;
            Vector3 onSegment = Vector3.zero;
            // Returns the distance between segment and triangle, writing the two closest points
            // through the refs.
            float distance = tri.ClosestFaceSearch09(capsuleSegment, ref onTriangle, ref onSegment);
            // Example: radius 0.5 and distance 0.2 push both endpoints 0.3 along the line from the
            // triangle point to the segment point.
            if (distance < capsuleRadius) {
                float depth = capsuleRadius - distance;
                Vector3 direction = (onSegment - onTriangle).normalized;
                capsuleSegment.Start += direction * depth;
                capsuleSegment.End += direction * depth;
                hit = true;
            }
            // Returning false keeps the traversal going, so pushes from all overlapping triangles
            // accumulate.
            return false;
        }
    }
}
