/*
 * Builds a bounding volume hierarchy over a triangle mesh and serializes it into a flat byte array
 * of 32-byte node records. Vertex positions and triangle indices can first be unpacked from one
 * raw buffer, where both are stored as consecutive 4-byte words. EncodeTreeToBytesEight drives the
 * pipeline. It computes a center/half-extent box for each triangle, recursively splits the
 * triangle range at the centroid midpoint of its widest axis, counts the nodes, and writes them
 * depth-first. Partitioning swaps triangles in place in both the box table and the caller's index
 * array, so leaf offsets refer to the reordered index array rather than the original triangle
 * order.
 */
using System;
using System.Linq;
using UnityEngine;
using System.Text;
/// <summary>
/// Holds the build limits; a node becomes a leaf once it has at most MinPrimitiveCount triangles or
/// reaches MaxDepth.
/// </summary>
internal class BvhEncoder {
    internal const float Epsilon = 1e-45f;
    internal const int NodeRecordSize = 32;
    internal const int MaxUInt16Value = 65535;
    /// <summary>
    /// Only SplitSource.Center is handled; with any other value, each split attempt logs an error,
    /// so the root becomes one leaf once it holds more than MinPrimitiveCount triangles.
    /// </summary>
    internal SplitSource SplitMethod;
    internal int MaxDepth = 40;
    internal int MinPrimitiveCount = 10;
    /// <summary>
    /// Reads the buffer as vertexCount*3 floats of positions, followed directly by triangleCount*3
    /// uint indices, using machine byte order. For example, with 4 vertices, the indices start at
    /// word 12.
    /// </summary>
    internal System.ValueTuple<float[], uint[]> DecodeIndexedBuffersNine(byte[] data, uint vertexCount, uint triangleCount) {
      var vertices = new float[(int)vertexCount * 3];
      var indices = new uint[(int)triangleCount * 3];
      var floatView = new float[data.Length / 4];
      Buffer.BlockCopy(data, 0, floatView, 0, data.Length);
      var uintView = new uint[data.Length / 4];
      Buffer.BlockCopy(data, 0, uintView, 0, data.Length);
      for (int vertex = 0; vertex < vertexCount; vertex++) {
        vertices[vertex * 3] = floatView[vertex * 3];
        vertices[(vertex * 3) + 1] = floatView[(vertex * 3) + 1];
        vertices[(vertex * 3) + 2] = floatView[(vertex * 3) + 2];
      }
      for (uint triangle = 0u; triangle < triangleCount; triangle++) {
        // Index words start right after the 3*vertexCount position words.
        uint source = (vertexCount + triangle) * 3;
        indices[triangle * 3] = uintView[source];
        indices[(triangle * 3) + 1] = uintView[source + 1];
        indices[(triangle * 3) + 2] = uintView[source + 2];
      }
      return (vertices, indices);
    }
    /// <summary>
    /// Produces six floats per triangle (centerX, halfX, centerY, halfY, centerZ, halfZ), indexed
    /// as triangle*6. ComputeBoundsFromInfinity and PartitionPrimitives rely on this layout. For
    /// example, x values 1, 3 and 2 give center 2 and half-extent 1.
    /// </summary>
    internal float[] ComputeBoundsTableTen(float[] vertices, uint[] indices, uint triangleCount) {
      var primitives = new float[(int)((triangleCount * 6) * 4)];
      for (int triangle = 0; triangle < triangleCount; triangle++) {
        uint first = indices[triangle * 3];
        uint second = indices[(triangle * 3) + 1];
        uint third = indices[(triangle * 3) + 2];
        float x0 = vertices[((int)first * 3)];
        float y0 = vertices[((int)first * 3) + 1];
        float z0 = vertices[((int)first * 3) + 2];
        float x1 = vertices[((int)second * 3)];
        float y1 = vertices[((int)second * 3) + 1];
        float z1 = vertices[((int)second * 3) + 2];
        float x2 = vertices[((int)third * 3)];
        float y2 = vertices[((int)third * 3) + 1];
        float z2 = vertices[((int)third * 3) + 2];
        float minX = Math.Min(x0, Math.Min(x1, x2));
        float maxX = Math.Max(x0, Math.Max(x1, x2));
        float minY = Math.Min(y0, Math.Min(y1, y2));
        float maxY = Math.Max(y0, Math.Max(y1, y2));
        float minZ = Math.Min(z0, Math.Min(z1, z2));
        float maxZ = Math.Max(z0, Math.Max(z1, z2));
        float halfX = (maxX - minX) / 2f;
        float halfY = (maxY - minY) / 2f;
        float halfZ = (maxZ - minZ) / 2f;
        primitives[(triangle * 6)] = minX + halfX;
        // Widens each half-extent by a term scaled by Epsilon and the coordinate magnitude; for
        // ordinary magnitudes this is far below float precision.
        primitives[((triangle * 6) + 1)] = halfX + ((Math.Abs(minX) + halfX) * Epsilon);
        primitives[((triangle * 6) + 2)] = minY + halfY;
        primitives[((triangle * 6) + 3)] = halfY + ((Math.Abs(minY) + halfY) * Epsilon);
        primitives[((triangle * 6) + 4)] = minZ + halfZ;
        primitives[((triangle * 6) + 5)] = halfZ + ((Math.Abs(minZ) + halfZ) * Epsilon);
      }
      return primitives;
    }
    /// <summary>
    /// The root's box is filled in place from all primitives, and its centroid bounds seed the
    /// first split choice.
    /// </summary>
    internal BoundingNode BuildRootNodeFromPrimitives(float[] primitives, uint[] indices, uint triangleCount) {
      var root = this.CreateNode();
      var centroidBounds = new float[6];
      this.ComputeBoundsFromInfinity(primitives, 0, triangleCount, root.Bounds, centroidBounds);
      root = this.BuildSubtree(root, 0, primitives, indices, triangleCount, centroidBounds, 0);
      return root;
    }
    /// <summary>
    /// Any exception is logged and yields null. The indices array is reordered as a side effect,
    /// and vertexCount is not read here.
    /// </summary>
    internal byte[] EncodeTreeToBytesEight(float[] vertices, uint[] indices, uint vertexCount, uint triangleCount) {
      try {
        var primitives = this.ComputeBoundsTableTen(vertices, indices, triangleCount);
        var root = this.BuildRootNodeFromPrimitives(primitives, indices, triangleCount);
        int nodeCount = this.CountNodes(root);
        // Exactly one record per node, so the buffer size must match what WriteNode emits.
        var buffer = new byte[NodeRecordSize * nodeCount];
        this.PopulateBuffer(root, ref buffer);
        return buffer;
      } catch (System.Exception exception) {
        Debug.LogError(exception.Message);
        Debug.LogError(exception.StackTrace);
        return null;
      }
    }
    /// <summary>
    /// Writes from byte 0 and returns the total number of bytes written, which equals the buffer
    /// length.
    /// </summary>
    public int PopulateBuffer(BoundingNode node, ref byte[] buffer) {
      return this.WriteNode(0, node, ref buffer);
    }
    private BoundingNode CreateNode() {
      return new BoundingNode();
    }
    private int CountNodes(BoundingNode node) {
      if (node == null) {
        return 0;
      }
      if (node.IsLeaf) {
        return 1;
      }
      return 1 + this.CountNodes(node.Left) + this.CountNodes(node.Right);
    }
    /// <summary>
    /// Returns the axis (0=x, 1=y, 2=z) with the largest centroid spread, preferring the lower axis
    /// on ties. An empty range leaves the bounds at +inf/-inf, so every extent is -inf and the
    /// result is -1.
    /// </summary>
    internal int FindWidestAxisNegInf(float[] centroidBounds) {
      var bestAxis = -1;
      var bestExtent = float.NegativeInfinity;
      for (int axis = 0; axis < 3; axis++) {
        float extent = centroidBounds[axis + 3] - centroidBounds[axis];
        if (extent > bestExtent) {
          bestExtent = extent;
          bestAxis = axis;
        }
      }
      return bestAxis;
    }
    /// <summary>
    /// Splits at the midpoint of the centroid bounds on the widest axis. For example, centroids
    /// spanning x 0..10 give (0, 5). An axis of -1 tells BuildSubtree to make a leaf.
    /// </summary>
    internal System.ValueTuple<int, float> FindSplitPlaneUnimplemented(float[] nodeBounds, float[] centroidBounds, float[] primitives, int offset, int length, SplitSource splitSource) {
      int axis = -1;
      float position = 0f;
      if (splitSource == SplitSource.Center) {
        axis = this.FindWidestAxisNegInf(centroidBounds);
        if (axis != -1) {
          position = (centroidBounds[axis] + centroidBounds[(axis + 3)]) / 2f;
        }
      } else {
        Debug.LogError("not implement !!!");
      }
      return (axis, position);
    }
    /// <summary>
    /// Scans the primitives offset through offset+length-1. It writes the union of their boxes to
    /// bounds and the range of their centers to centroidBounds, both as [minX, minY, minZ, maxX,
    /// maxY, maxZ]. A zero length leaves +inf mins and -inf maxes.
    /// </summary>
    internal void ComputeBoundsFromInfinity(float[] primitives, int offset, uint length, float[] bounds, float[] centroidBounds) {
      var minX = float.PositiveInfinity;
      var minY = float.PositiveInfinity;
      var minZ = float.PositiveInfinity;
      var maxX = float.NegativeInfinity;
      var maxY = float.NegativeInfinity;
      var maxZ = float.NegativeInfinity;
      var centerMinX = float.PositiveInfinity;
      var centerMinY = float.PositiveInfinity;
      var centerMinZ = float.PositiveInfinity;
      var centerMaxX = float.NegativeInfinity;
      var centerMaxY = float.NegativeInfinity;
      var centerMaxZ = float.NegativeInfinity;
      for (int index = offset * 6, end = (offset + (int)length) * 6; index < end; index += 6) {
        float centerX = primitives[index];
        float halfX = primitives[index + 1];
        float lowX = centerX - halfX;
        float highX = centerX + halfX;
        if (lowX < minX) {
          minX = lowX;
        }
        if (highX > maxX) {
          maxX = highX;
        }
        if (centerX < centerMinX) {
          centerMinX = centerX;
        }
        if (centerX > centerMaxX) {
          centerMaxX = centerX;
        }
        float centerY = primitives[index + 2];
        float halfY = primitives[index + 3];
        float lowY = centerY - halfY;
        float highY = centerY + halfY;
        if (lowY < minY) {
          minY = lowY;
        }
        if (highY > maxY) {
          maxY = highY;
        }
        if (centerY < centerMinY) {
          centerMinY = centerY;
        }
        if (centerY > centerMaxY) {
          centerMaxY = centerY;
        }
        float centerZ = primitives[index + 4];
        float halfZ = primitives[index + 5];
        float lowZ = centerZ - halfZ;
        float highZ = centerZ + halfZ;
        if (lowZ < minZ) {
          minZ = lowZ;
        }
        if (highZ > maxZ) {
          maxZ = highZ;
        }
        if (centerZ < centerMinZ) {
          centerMinZ = centerZ;
        }
        if (centerZ > centerMaxZ) {
          centerMaxZ = centerZ;
        }
      }
      bounds[0] = minX;
      bounds[0 + 1] = minY;
      bounds[0 + 2] = minZ;
      bounds[0 + 3] = maxX;
      bounds[0 + 4] = maxY;
      bounds[0 + 5] = maxZ;
      centroidBounds[0] = centerMinX;
      centroidBounds[0 + 1] = centerMinY;
      centroidBounds[0 + 2] = centerMinZ;
      centroidBounds[0 + 3] = centerMaxX;
      centroidBounds[0 + 4] = centerMaxY;
      centroidBounds[0 + 5] = centerMaxZ;
    }
    /// <summary>
    /// Hoare-style partition: triangles whose center on the split axis is below the position move
    /// to the front. The return value is the first index of the back group.
    /// </summary>
    private int PartitionPrimitives(uint[] indices, float[] primitives, int offset, int length, System.ValueTuple<int, float> split) {
      int left = offset;
      int right = offset + length - 1;
      float position = split.Item2;
      // Centers sit at components 0, 2 and 4 of each record, hence axis*2.
      int axisOffset = split.Item1 * 2;
      while (true) {
        while (left <= right && primitives[(left * 6) + axisOffset] < position) {
          left++;
        }
        while (left <= right && primitives[(right * 6) + axisOffset] >= position) {
          right--;
        }
        // Once the scans meet, everything before left is below the position and everything from
        // left on is not. For example, x centers 1, 8, 3, 9 with position 5 become 1, 3, 8, 9 and
        // return 2.
        if (left >= right) {
          break;
        }
        // Index triplets and box records are swapped together, so record i always describes
        // triangle i.
        for (int component = 0; component < 3; component++) {
          var leftIndex = indices[(left * 3) + component];
          indices[(left * 3) + component] = indices[(right * 3) + component];
          indices[(right * 3) + component] = leftIndex;
        }
        for (int component = 0; component < 6; component++) {
          var leftValue = primitives[(left * 6) + component];
          primitives[(left * 6) + component] = primitives[(right * 6) + component];
          primitives[(right * 6) + component] = leftValue;
        }
        left++;
        right--;
      }
      return left;
    }
    /// <summary>
    /// Returns the same node it was given, filled in as either a leaf over [offset, offset+length)
    /// or an inner node with two children.
    /// </summary>
    private BoundingNode BuildSubtree(BoundingNode node, int offset, float[] primitives, uint[] indices, uint length, float[] centroidBounds = null, int depth = 0) {
      // Shared by both children. This works because the left child has finished using it before
      // the right child's bounds overwrite it.
      float[] childCentroidBounds = new float[6];
      if ((length <= (uint)MinPrimitiveCount) || (depth >= MaxDepth)) {
        node.Offset = offset;
        node.Length = (int)length;
        node.IsLeaf = true;
        return node;
      }
      var split = this.FindSplitPlaneUnimplemented(node.Bounds, centroidBounds, primitives, offset, (int)length, SplitMethod);
      if (split.Item1 == -1) {
        node.Offset = offset;
        node.Length = (int)length;
        node.IsLeaf = true;
        return node;
      }
      int middle = this.PartitionPrimitives(indices, primitives, offset, (int)length, split);
      // When every centroid lies on one side, the node stays a leaf to stop endless recursion. For
      // example, identical centroids give extent 0 and a split at that value, and since all are >=
      // it, middle equals offset.
      if (middle == offset || middle == (offset + length)) {
        node.Offset = offset;
        node.Length = (int)length;
        node.IsLeaf = true;
      } else {
        // Level stores the split axis, which WriteNode emits for inner nodes.
        node.Level = split.Item1;
        var leftNode = this.CreateNode();
        var leftStart = offset;
        var leftCount = middle - offset;
        node.Left = leftNode;
        this.ComputeBoundsFromInfinity(primitives, leftStart, (uint)leftCount, leftNode.Bounds, childCentroidBounds);
        this.BuildSubtree(leftNode, leftStart, primitives, indices, (uint)leftCount, childCentroidBounds, depth + 1);
        var rightNode = this.CreateNode();
        var rightStart = middle;
        var rightCount = (int)length - leftCount;
        node.Right = rightNode;
        this.ComputeBoundsFromInfinity(primitives, rightStart, (uint)rightCount, rightNode.Bounds, childCentroidBounds);
        this.BuildSubtree(rightNode, rightStart, primitives, indices, (uint)rightCount, childCentroidBounds, depth + 1);
      }
      return node;
    }
    /// <summary>
    /// Emits nodes in preorder, each 32 bytes: six bound floats at bytes 0-23, then two
    /// node-specific fields. The return value is the position after this subtree. wordIndex*4 and
    /// halfIndex*2 both equal position, because positions are multiples of 32.
    /// </summary>
    private int WriteNode(int position, BoundingNode node, ref byte[] buffer) {
      int wordIndex = position / 4;
      int halfIndex = position / 2;
      bool isLeaf = node.IsLeaf;
      float[] bounds = node.Bounds;
      for (int component = 0; component < 6; component++) {
        Array.Copy(BitConverter.GetBytes(bounds[component]), 0, buffer, (wordIndex * 4) + (component * 4), 4);
      }
      if (isLeaf) {
        int primitiveOffset = node.Offset;
        int primitiveCount = node.Length;
        // Leaf: bytes 24-27 hold the first triangle index and bytes 28-29 hold the triangle count
        // as a 16-bit value.
        Array.Copy(BitConverter.GetBytes(primitiveOffset), 0, buffer, (wordIndex * 4) + 24, 4);
        Array.Copy(BitConverter.GetBytes((ushort)primitiveCount), 0, buffer, (halfIndex * 2) + 28, 2);
        // Bytes 30-31 receive the first two bytes of 65535's encoding, which on little-endian
        // machines is 0xFFFF. An inner node's small axis value leaves 0 there instead.
        Array.Copy(BitConverter.GetBytes(MaxUInt16Value), 0, buffer, (halfIndex * 2) + 30, 2);
        return position + NodeRecordSize;
      }
      var leftNode = node.Left;
      var rightNode = node.Right;
      int axis = node.Level;
      // The left child directly follows its parent, so only the right child's location has to be
      // stored.
      int next = this.WriteNode(position + NodeRecordSize, leftNode, ref buffer);
      // Stores the right child's start in 4-byte words. For example, a root at 0 with a leaf left
      // child at 32 puts the right child at 64, stored as 16.
      Array.Copy(BitConverter.GetBytes(next / 4), 0, buffer, (wordIndex * 4) + 24, 4);
      next = this.WriteNode(next, rightNode, ref buffer);
      // Inner node: bytes 28-31 hold the split axis.
      Array.Copy(BitConverter.GetBytes(axis), 0, buffer, (wordIndex * 4) + 28, 4);
      return next;
    }
}
