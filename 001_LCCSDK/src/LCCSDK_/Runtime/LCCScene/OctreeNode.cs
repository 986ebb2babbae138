/*
 * Plain data record for one octree node: coordinates, chunk and parent indices, bounds, LOD values
 * and a child mask.
 */
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;

class OctreeNode
{
    internal int2 GridCoord = new int2(0, 0);
    internal int2 LocalCoord = new int2(0, 0);
    internal uint ChunkIndex;
    internal uint ParentIndex;
    internal Vector3 BoundsMin;
    internal Vector3 BoundsMax;
    internal float LodDistance;
    internal float ScreenError;
    internal uint ChildMask; 
    /// <summary>
    /// Not initialized here, so it stays null until assigned.
    /// </summary>
    internal Dictionary<uint, MeshData2> children;
}
