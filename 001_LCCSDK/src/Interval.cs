/*
 * Computes min/max intervals of point sets, either along one coordinate or projected onto a
 * direction, and uses them for a separating-axis overlap check between two MeshBuffers. The static
 * test reuses one scratch Interval, refilling it for each axis and comparing it with the stored
 * Segments interval for that axis. It reports no overlap as soon as any tested axis separates
 * them.
 */
using UnityEngine;

internal class Interval
{
	private float min = float.PositiveInfinity;

	private float max = float.NegativeInfinity;

	/// <summary>
	/// An axis string other than "x", "y" or "z" counts every point as 0, giving [0,0] for a
	/// non-empty array. An empty array leaves min at +infinity and max at -infinity.
	/// </summary>
	internal void SpanByKey21(Vector3[] points, string axis)
	{
		float num = float.PositiveInfinity;
		float num2 = float.NegativeInfinity;
		Vector3[] array = points;
		for (int i = 0; i < array.Length; i++)
		{
			Vector3 vector = array[i];
			float num3 = 0f;
			switch (axis)
			{
			case "x":
				num3 = vector.x;
				break;
			case "y":
				num3 = vector.y;
				break;
			case "z":
				num3 = vector.z;
				break;
			}
			num = Mathf.Min(num, num3);
			num2 = Mathf.Max(num2, num3);
		}
		min = num;
		max = num2;
	}

	internal void ProjectPoints8(Vector3 axis, Vector3[] points)
	{
		float num = float.PositiveInfinity;
		float num2 = float.NegativeInfinity;
		foreach (Vector3 vector in points)
		{
			float num3 = Vector3.Dot(axis, vector);
			num = Mathf.Min(num, num3);
			num2 = Mathf.Max(num2, num3);
		}
		min = num;
		max = num2;
	}

	internal void ProjectBoxCorners22(Vector3 axis, Bounds bounds)
	{
		float num = float.PositiveInfinity;
		float num2 = float.NegativeInfinity;
		Vector3 corner = default(Vector3);
		for (int i = 0; i <= 1; i++)
		{
			for (int j = 0; j <= 1; j++)
			{
				for (int k = 0; k <= 1; k++)
				{
					// An index of 0 takes the max coordinate and 1 takes the min, so the three
					// loops visit all eight corners. For min (0,0,0), max (1,2,3) and axis (1,0,0)
					// this gives [0,1].
					corner.x = bounds.min.x * i + bounds.max.x * (1 - i);
					corner.y = bounds.min.y * j + bounds.max.y * (1 - j);
					corner.z = bounds.min.z * k + bounds.max.z * (1 - k);
					float num3 = Vector3.Dot(axis, corner);
					num = Mathf.Min(num, num3);
					num2 = Mathf.Max(num2, num3);
				}
			}
		}
		min = num;
		max = num2;
	}

	internal bool IsSeparatedFrom8(Interval other)
	{
		// The comparisons are strict, so touching intervals such as [0,1] and [1,2] count as
		// overlapping.
		return min > other.max || other.min > max;
	}

	internal static bool SeparatingAxisTest12(MeshBuffers first, MeshBuffers second)
	{
		Interval projection = new Interval();
		Vector3[] firstVertices = first.Vertices;
		Vector3[] firstNormals = first.Normals;
		Interval[] firstSegments = first.Segments;
		Vector3[] secondVertices = second.Vertices;
		Vector3[] secondNormals = second.Normals;
		Interval[] secondSegments = second.Segments;
		// Reads indices 0 to 2 of first's Segments and Normals, so each needs at least three
		// entries; the second loop needs the same of second's.
		for (int i = 0; i < 3; i++)
		{
			Interval segment = firstSegments[i];
			Vector3 normal = firstNormals[i];
			projection.ProjectPoints8(normal, secondVertices);
			if (segment.IsSeparatedFrom8(projection))
			{
				return false;
			}
		}
		for (int j = 0; j < 3; j++)
		{
			Interval segment2 = secondSegments[j];
			Vector3 normal2 = secondNormals[j];
			projection.ProjectPoints8(normal2, firstVertices);
			if (segment2.IsSeparatedFrom8(projection))
			{
				return false;
			}
		}
		return true;
	}
}
