/*
 * Builds a bounding volume hierarchy over indexed triangles and writes it into a flat byte array
 * of 32-byte node records. EncodeTreeStrideThirtyTwo runs the steps in order.
 * ComputeTriangleBoxesEight turns each triangle into a box given by its center and half-extent.
 * BuildTreeFromVerticesSixteen recursively splits triangle ranges at the midpoint of their
 * centroid range on the longest axis. WriteNode then emits the nodes depth-first. Partition
 * reorders the boxes and the caller's index array together, so each leaf's first index and count
 * address a contiguous run of triangles in that index array.
 */
using System;
using GARNOTIX;
using UnityEngine;

internal class SplitTreeExporter
{
    /// <summary>
    /// Writes the whole subtree starting at byte 0 and returns the number of bytes written, which
    /// is 32 times the node count; the buffer must already be that large.
    /// </summary>
    public int PopulateBuffer(BvhNode2 node, ref byte[] buffer)
    {
        return this.WriteNode(0, node, ref buffer);
    }

    private BvhNode2 CreateNode()
    {
        return new BvhNode2();
    }

    /// <summary>
    /// The buffer is read as 32-bit words: the first vertexCount*3 are x,y,z floats and the next
    /// triangleCount*3 are uint indices, e.g. with 2 vertices and 1 triangle, words 0 to 5 are
    /// positions and words 6 to 8 are indices.
    /// </summary>
    internal ValueTuple<float[], uint[]> ReadPackedGeometryTwo(byte[] data, uint vertexCount, uint triangleCount)
    {
        float[] vertices = new float[vertexCount * 3];
        uint[] indices = new uint[triangleCount * 3];
        // BlockCopy copies data.Length bytes into a view of data.Length/4 elements, so a length
        // that is not a multiple of four throws.
        float[] floatView = new float[data.Length / 4];
        Buffer.BlockCopy(data, 0, floatView, 0, data.Length);
        uint[] uintView = new uint[data.Length / 4];
        Buffer.BlockCopy(data, 0, uintView, 0, data.Length);
        for (int i = 0; i < (long)((ulong)vertexCount); i++)
        {
            vertices[i * 3] = floatView[i * 3];
            vertices[i * 3 + 1] = floatView[i * 3 + 1];
            vertices[i * 3 + 2] = floatView[i * 3 + 2];
        }
        for (uint tri = 0U; tri < triangleCount; tri++)
        {
            uint source = (vertexCount + tri) * 3U;
            indices[(int)tri * 3] = uintView[(int)source];
            indices[(int)tri * 3 + 1] = uintView[(int)source + 1];
            indices[(int)tri * 3 + 2] = uintView[(int)source + 2];
        }
        return new ValueTuple<float[], uint[]>(vertices, indices);
    }

    /// <summary>
    /// Each box is six floats, center then half-extent per axis (cx, hx, cy, hy, cz, hz). Writes
    /// the union of the boxes in [first, first+count) into bounds and the range of their centers
    /// into centroidBounds, each as min x,y,z then max x,y,z. With count zero the mins stay
    /// +infinity and the maxes -infinity.
    /// </summary>
    internal void ComputeRangeBoundsSix(float[] boxes, int first, uint count, float[] bounds, float[] centroidBounds)
    {
        float boxMinX = float.PositiveInfinity;
        float boxMinY = float.PositiveInfinity;
        float boxMinZ = float.PositiveInfinity;
        float boxMaxX = float.NegativeInfinity;
        float boxMaxY = float.NegativeInfinity;
        float boxMaxZ = float.NegativeInfinity;
        float centerMinX = float.PositiveInfinity;
        float centerMinY = float.PositiveInfinity;
        float centerMinZ = float.PositiveInfinity;
        float centerMaxX = float.NegativeInfinity;
        float centerMaxY = float.NegativeInfinity;
        float centerMaxZ = float.NegativeInfinity;
        int offset = first * 6;
        int end = (first + (int)count) * 6;
        while (offset < end)
        {
            float centerX = boxes[offset];
            float halfX = boxes[offset + 1];
            float lowX = centerX - halfX;
            float highX = centerX + halfX;
            if (lowX < boxMinX)
            {
                boxMinX = lowX;
            }
            if (highX > boxMaxX)
            {
                boxMaxX = highX;
            }
            if (centerX < centerMinX)
            {
                centerMinX = centerX;
            }
            if (centerX > centerMaxX)
            {
                centerMaxX = centerX;
            }
            float centerY = boxes[offset + 2];
            float halfY = boxes[offset + 3];
            float lowY = centerY - halfY;
            float highY = centerY + halfY;
            if (lowY < boxMinY)
            {
                boxMinY = lowY;
            }
            if (highY > boxMaxY)
            {
                boxMaxY = highY;
            }
            if (centerY < centerMinY)
            {
                centerMinY = centerY;
            }
            if (centerY > centerMaxY)
            {
                centerMaxY = centerY;
            }
            float centerZ = boxes[offset + 4];
            float halfZ = boxes[offset + 5];
            float lowZ = centerZ - halfZ;
            float highZ = centerZ + halfZ;
            if (lowZ < boxMinZ)
            {
                boxMinZ = lowZ;
            }
            if (highZ > boxMaxZ)
            {
                boxMaxZ = highZ;
            }
            if (centerZ < centerMinZ)
            {
                centerMinZ = centerZ;
            }
            if (centerZ > centerMaxZ)
            {
                centerMaxZ = centerZ;
            }
            offset = offset + 6;
        }
        bounds[0] = boxMinX;
        bounds[1] = boxMinY;
        bounds[2] = boxMinZ;
        bounds[3] = boxMaxX;
        bounds[4] = boxMaxY;
        bounds[5] = boxMaxZ;
        centroidBounds[0] = centerMinX;
        centroidBounds[1] = centerMinY;
        centroidBounds[2] = centerMinZ;
        centroidBounds[3] = centerMaxX;
        centroidBounds[4] = centerMaxY;
        centroidBounds[5] = centerMaxZ;
    }

    /// <summary>
    /// Logs and returns null if any step throws. The index array is reordered in place during the
    /// build, so leaf ranges refer to the indices the caller now holds.
    /// </summary>
    internal byte[] EncodeTreeStrideThirtyTwo(float[] vertices, uint[] indices, uint vertexCount, uint triangleCount)
    {
        byte[] result;
        try
        {
            float[] boxes = this.ComputeTriangleBoxesEight(vertices, indices, triangleCount);
            BvhNode2 root = this.BuildTreeFromVerticesSixteen(boxes, indices, triangleCount);
            int nodeCount = this.CountNodes(root);
            // Counting first lets the buffer be allocated once at its exact size.
            byte[] buffer = new byte[NodeRecordSize * nodeCount];
            this.PopulateBuffer(root, ref buffer);
            result = buffer;
        }
        catch (Exception ex)
        {
            Debug.LogError(ex.Message);
            Debug.LogError(ex.StackTrace);
            result = null;
        }
        return result;
    }

    /// <summary>
    /// Bytes 0 to 23 hold the six bound floats. A leaf stores its first triangle at byte 24, its
    /// count as 16 bits at byte 28 and 0xFFFF at byte 30. An interior node stores its right child's
    /// offset in 4-byte words at byte 24 and the split axis as a 32-bit int at byte 28. On
    /// little-endian platforms an axis of 0 to 2 leaves bytes 30 and 31 zero, unlike a leaf.
    /// Returns the offset just past the last record.
    /// </summary>
    private int WriteNode(int offset, BvhNode2 node, ref byte[] buffer)
    {
        // Offsets here are always multiples of 32, so wordIndex*4 and halfIndex*2 both equal
        // offset.
        int wordIndex = offset / 4;
        int halfIndex = offset / 2;
        bool isLeaf = node.IsLeaf;
        float[] bounds = node.Bounds;
        for (int i = 0; i < 6; i++)
        {
            Array.Copy(BitConverter.GetBytes(bounds[i]), 0, buffer, wordIndex * 4 + i * 4, 4);
        }
        if (isLeaf)
        {
            // BuildNode stores a leaf's first triangle in Depth and its triangle count in
            // FirstIndex.
            int firstIndex = node.Depth;
            int count = node.FirstIndex;
            Array.Copy(BitConverter.GetBytes(firstIndex), 0, buffer, wordIndex * 4 + 24, 4);
            // The count is narrowed to 16 bits, so only values up to 65535 are kept.
            Array.Copy(BitConverter.GetBytes((ushort)count), 0, buffer, halfIndex * 2 + 28, 2);
            Array.Copy(BitConverter.GetBytes(65535), 0, buffer, halfIndex * 2 + 30, 2);
            return offset + 32;
        }
        BvhNode2 left = node.Left;
        BvhNode2 right = node.Right;
        int splitAxis = node.ObjectCount;
        // The left child is written directly after its parent, so only the right child's position
        // is stored, and it is known only once the left subtree is done. A root with two leaf
        // children writes the left at 32 and stores 64/4 = 16.
        int next = this.WriteNode(offset + 32, left, ref buffer);
        Array.Copy(BitConverter.GetBytes(next / 4), 0, buffer, wordIndex * 4 + 24, 4);
        next = this.WriteNode(next, right, ref buffer);
        Array.Copy(BitConverter.GetBytes(splitAxis), 0, buffer, wordIndex * 4 + 28, 4);
        return next;
    }

    /// <summary>
    /// Counts the records WriteNode emits; a leaf stops the recursion.
    /// </summary>
    private int CountNodes(BvhNode2 node)
    {
        if (node == null)
        {
            return 0;
        }
        if (node.IsLeaf)
        {
            return 1;
        }
        return 1 + this.CountNodes(node.Left) + this.CountNodes(node.Right);
    }

    /// <summary>
    /// Two-pointer partition of triangles [first, first+count): those whose center on the split
    /// axis is below position go to the front. axisOffset selects the center slot (0, 2 or 4).
    /// Index triplets and boxes are swapped together so triangle i's box stays at slot i. Centers
    /// 1,5,2 with position 3 become 1,2,5 and the method returns first+2.
    /// </summary>
    private int Partition(uint[] indices, float[] boxes, int first, int count, ValueTuple<int, float> split)
    {
        int left = first;
        int right = first + count - 1;
        float position = split.Item2;
        int axisOffset = split.Item1 * 2;
        for (;;)
        {
            while (left <= right && boxes[left * 6 + axisOffset] < position)
            {
                left++;
            }
            while (left <= right && boxes[right * 6 + axisOffset] >= position)
            {
                right--;
            }
            if (left >= right)
            {
                break;
            }
            for (int i = 0; i < 3; i++)
            {
                uint index = indices[left * 3 + i];
                indices[left * 3 + i] = indices[right * 3 + i];
                indices[right * 3 + i] = index;
            }
            for (int i = 0; i < 6; i++)
            {
                float value = boxes[left * 6 + i];
                boxes[left * 6 + i] = boxes[right * 6 + i];
                boxes[right * 6 + i] = value;
            }
            left++;
            right--;
        }
        return left;
    }

    /// <summary>
    /// Only Center picks a plane, at the midpoint of the centroid range on the longest axis, e.g.
    /// centroid x from 0 to 4 gives axis 0 at 2. Any other mode logs an error and returns axis -1,
    /// so BuildNode makes a leaf.
    /// </summary>
    internal ValueTuple<int, float> SelectSplitPlaneOnChannelFourteen(float[] nodeBounds, float[] centroidBounds, float[] boxes, int first, int count, SplitHeuristic heuristic)
    {
        int axis = -1;
        float position = 0f;
        if (heuristic == SplitHeuristic.Center)
        {
            axis = this.FindLongestExtentAxisNine(centroidBounds);
            if (axis != -1)
            {
                position = (centroidBounds[axis] + centroidBounds[axis + 3]) / 2f;
            }
        }
        else
        {
            Debug.LogError("not implement !!!");
        }
        return new ValueTuple<int, float>(axis, position);
    }

    /// <summary>
    /// Each half-extent is widened by (|min| + half) times Epsilon, a term that grows with
    /// coordinate magnitude. Only the first 6*triangleCount floats are filled.
    /// </summary>
    internal float[] ComputeTriangleBoxesEight(float[] vertices, uint[] indices, uint triangleCount)
    {
        float[] boxes = new float[triangleCount * 6 * 4];
        for (uint tri = 0U; tri < triangleCount; tri++)
        {
            uint index0 = indices[(int)(tri * 3U)];
            uint index1 = indices[(int)(tri * 3U + 1U)];
            uint index2 = indices[(int)(tri * 3U + 2U)];
            float x0 = vertices[(int)index0 * 3];
            float y0 = vertices[(int)index0 * 3 + 1];
            float z0 = vertices[(int)index0 * 3 + 2];
            float x1 = vertices[(int)index1 * 3];
            float y1 = vertices[(int)index1 * 3 + 1];
            float z1 = vertices[(int)index1 * 3 + 2];
            float x2 = vertices[(int)index2 * 3];
            float y2 = vertices[(int)index2 * 3 + 1];
            float z2 = vertices[(int)index2 * 3 + 2];
            float minX = Math.Min(x0, Math.Min(x1, x2));
            float maxX = Math.Max(x0, Math.Max(x1, x2));
            float minY = Math.Min(y0, Math.Min(y1, y2));
            float maxY = Math.Max(y0, Math.Max(y1, y2));
            float minZ = Math.Min(z0, Math.Min(z1, z2));
            float maxZ = Math.Max(z0, Math.Max(z1, z2));
            float halfX = (maxX - minX) / 2f;
            float halfY = (maxY - minY) / 2f;
            float halfZ = (maxZ - minZ) / 2f;
            boxes[(int)(tri * 6U)] = minX + halfX;
            boxes[(int)(tri * 6U + 1U)] = halfX + (Math.Abs(minX) + halfX) * Epsilon;
            boxes[(int)(tri * 6U + 2U)] = minY + halfY;
            boxes[(int)(tri * 6U + 3U)] = halfY + (Math.Abs(minY) + halfY) * Epsilon;
            boxes[(int)(tri * 6U + 4U)] = minZ + halfZ;
            boxes[(int)(tri * 6U + 5U)] = halfZ + (Math.Abs(minZ) + halfZ) * Epsilon;
        }
        return boxes;
    }

    internal BvhNode2 BuildTreeFromVerticesSixteen(float[] boxes, uint[] indices, uint triangleCount)
    {
        BvhNode2 root = this.CreateNode();
        float[] centroidBounds = new float[6];
        this.ComputeRangeBoundsSix(boxes, 0, triangleCount, root.Bounds, centroidBounds);
        return this.BuildNode(root, 0, boxes, indices, triangleCount, centroidBounds, 0);
    }

    /// <summary>
    /// Fills node in place; the return values of the recursive calls are ignored because the
    /// children are already attached. A node becomes a leaf with at most LeafThreshold triangles,
    /// at MaxDepth, with no split axis, or when the partition leaves one side empty.
    /// </summary>
    private BvhNode2 BuildNode(BvhNode2 node, int first, float[] boxes, uint[] indices, uint count, float[] centroidBounds = null, int depth = 0)
    {
        float[] childCentroidBounds = new float[6];
        if ((long)count <= this.LeafThreshold || depth >= this.MaxDepth)
        {
            node.Depth = first;
            node.FirstIndex = (int)count;
            node.IsLeaf = true;
            return node;
        }
        ValueTuple<int, float> split = this.SelectSplitPlaneOnChannelFourteen(node.Bounds, centroidBounds, boxes, first, (int)count, this.Mode);
        if (split.Item1 == -1)
        {
            node.Depth = first;
            node.FirstIndex = (int)count;
            node.IsLeaf = true;
            return node;
        }
        int middle = this.Partition(indices, boxes, first, (int)count, split);
        // When all centroids coincide on the axis, the midpoint equals them, nothing is below it
        // and middle equals first, so the range becomes a leaf and the recursion ends.
        if (middle == first || middle == first + (long)count)
        {
            node.Depth = first;
            node.FirstIndex = (int)count;
            node.IsLeaf = true;
        }
        else
        {
            // ObjectCount holds the split axis, which WriteNode stores at byte 28.
            node.ObjectCount = split.Item1;
            BvhNode2 left = this.CreateNode();
            int leftCount = middle - first;
            node.Left = left;
            this.ComputeRangeBoundsSix(boxes, first, (uint)leftCount, left.Bounds, childCentroidBounds);
            this.BuildNode(left, first, boxes, indices, (uint)leftCount, childCentroidBounds, depth + 1);
            BvhNode2 right = this.CreateNode();
            int rightCount = (int)count - leftCount;
            node.Right = right;
            // childCentroidBounds can be reused here because the left subtree's recursion has
            // finished with it.
            this.ComputeRangeBoundsSix(boxes, middle, (uint)rightCount, right.Bounds, childCentroidBounds);
            this.BuildNode(right, middle, boxes, indices, (uint)rightCount, childCentroidBounds, depth + 1);
        }
        return node;
    }

    /// <summary>
    /// Picks the axis with the largest max minus min; ties keep the lower axis, so extents 2,5,5
    /// give axis 1. Returns -1 only when no extent exceeds negative infinity, as with the infinite
    /// bounds of an empty range.
    /// </summary>
    internal int FindLongestExtentAxisNine(float[] centroidBounds)
    {
        int axis = -1;
        float longest = float.NegativeInfinity;
        for (int i = 0; i < 3; i++)
        {
            float extent = centroidBounds[i + 3] - centroidBounds[i];
            if (extent > longest)
            {
                longest = extent;
                axis = i;
            }
        }
        return axis;
    }

    /// <summary>
    /// Depth at which BuildNode stops splitting, whatever the triangle count.
    /// </summary>
    internal int MaxDepth = 40;

    /// <summary>
    /// Ranges with this many triangles or fewer become leaves.
    /// </summary>
    internal int LeafThreshold = 10;

    /// <summary>
    /// Scale of the half-extent padding in ComputeTriangleBoxesEight.
    /// </summary>
    internal const float Epsilon = 1E-45f;

    /// <summary>
    /// Passed to SelectSplitPlaneOnChannelFourteen; only Center yields splits.
    /// </summary>
    internal SplitHeuristic Mode;

    internal const int NodeRecordSize = 32;

    /// <summary>
    /// Same value as the leaf marker that WriteNode writes at byte 30.
    /// </summary>
    internal const int MaxUInt16Value = 65535;
}
