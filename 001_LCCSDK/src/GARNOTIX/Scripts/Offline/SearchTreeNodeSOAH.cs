/*
 * Holds a segment as start and end Vector3 points passed to its constructor.
 */
using Unity.Mathematics;
using RensaVia;
using UnityEngine;
internal class Segment3D
{
	internal Segment3D(Vector3 start, Vector3 end)
	{
		this.End = end;
		this.Start = start;
	}

	internal Vector3 Start;

	internal Vector3 End;
}
