/*
 * Stores a node's bounds, primitive index, flags, and parent and child indices, which start at -1.
 */
using UnityEngine;

internal class SpatialNode2
{
    internal int PrimitiveIndex;

    internal Bounds NodeBounds;

    internal uint PrimitiveFlags;

    internal int ParentIndex = -1;

    internal int ChildIndex = -1;
}
