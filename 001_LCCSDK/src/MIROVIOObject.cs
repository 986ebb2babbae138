/*
 * Groups a batch's vertex bytes, positions, indices, their counts, raw bytes, two linked objects
 * and an active flag.
 */
using UnityEngine;
using Unity.Mathematics;

internal class RenderBatch
{
	internal bool IsActive;

	internal byte[] VertexData;

	internal float[] Positions;

	internal uint[] Indices;

	internal uint VertexCount;

	internal uint IndexCount;

	internal byte[] RawData;

	internal SceneObjectInfo Material;

	internal BvhBuildCallback Skeleton;
}
