/*
 * Extension test for whether a Unity Bounds box touches or crosses a plane given by a normal and
 * distance.
 */
using Unity.Mathematics;
using UnityEngine;
using RensaVia;


internal static class BoundsExtensions
{
	internal static bool IntersectsPlane(this UnityEngine.Bounds bounds, Plane2 plane)
	{
		float num = 0f;
		float num2 = 0f;
		// Per axis, the corner coordinate that minimizes or maximizes the normal's projection is
		// chosen, so num and num2 bound the projection of every corner of the box.
		if (plane.Normal.x > 0f)
		{
			num = plane.Normal.x * bounds.min.x;
			num2 = plane.Normal.x * bounds.max.x;
		}
		else
		{
			num = plane.Normal.x * bounds.max.x;
			num2 = plane.Normal.x * bounds.min.x;
		}
		if (plane.Normal.y > 0f)
		{
			num += plane.Normal.y * bounds.min.y;
			num2 += plane.Normal.y * bounds.max.y;
		}
		else
		{
			num += plane.Normal.y * bounds.max.y;
			num2 += plane.Normal.y * bounds.min.y;
		}
		if (plane.Normal.z > 0f)
		{
			num += plane.Normal.z * bounds.min.z;
			num2 += plane.Normal.z * bounds.max.z;
		}
		else
		{
			num += plane.Normal.z * bounds.max.z;
			num2 += plane.Normal.z * bounds.min.z;
		}
		// True when -Distance lies in [num, num2], touching included; normal (1,0,0), x in [0,2],
		// Distance -1 gives 1 in [0,2].
		return num <= -plane.Distance && num2 >= -plane.Distance;
	}
}
