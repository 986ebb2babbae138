/*
 * Wraps a triangle with collision helpers: cached projection ranges of its vertices onto the face
 * normal and the three edge directions, a bounding sphere and a plane. UpdateContactFaceOne
 * refreshes this cached data and clears IsFrontFacing. Closest-point queries against a point or a
 * line segment build on the base class's clamped closest point, and the loose sphere overlap test
 * is handed to SphereTriangleTests.
 */
using Unity.Mathematics;
using UnityEngine;

internal class TriangleSphereCollider : Triangle
{
	/// <summary>
	/// Creates four axis and projection slots and caches the three vertices for projection; the
	/// sphere and plane start empty at the origin until UpdateContactFaceOne fills them.
	/// </summary>
	internal TriangleSphereCollider(Vector3 vertexA = default(Vector3), Vector3 vertexB = default(Vector3), Vector3 vertexC = default(Vector3)) : base(vertexA, vertexB, vertexC)
	{
		this.axes = new Vector3[4];
		for (int i = 0; i < 4; i++)
		{
			this.axes[i] = default(Vector3);
		}
		this.projections = new ProjectionRange[4];
		for (int j = 0; j < 4; j++)
		{
			this.projections[j] = new ProjectionRange();
		}
		this.vertices = new Vector3[]
		{
			vertexA,
			vertexB,
			vertexC
		};
		this.boundingSphere = new RensaVia.Sphere(Vector3.zero, 0f);
		this.plane = new Plane2(Vector3.zero, 0f);
		this.IsFrontFacing = true;
	}

	internal void UpdateContactFaceOne()
	{
		Vector3 vertexA = this.VertexA;
		Vector3 vertexB = this.VertexB;
		Vector3 vertexC = this.VertexC;
		Vector3[] points = this.vertices;
		Vector3[] axisList = this.axes;
		ProjectionRange[] ranges = this.projections;
		Vector3 v = axisList[0];
		ProjectionRange projection = ranges[0];
		// Axis 0 is the face normal; axes 1 to 3 are the edge directions A−B, B−C and C−A, and
		// each one projects the cached vertex array.
		v = this.GetNormalValue();
		projection.ProjectPoints(v, points);
		Vector3 v2 = axisList[1];
		ProjectionRange projection2 = ranges[1];
		v2 = vertexA - vertexB;
		projection2.ProjectPoints(v2, points);
		Vector3 v3 = axisList[2];
		ProjectionRange projection3 = ranges[2];
		v3 = vertexB - vertexC;
		projection3.ProjectPoints(v3, points);
		Vector3 v4 = axisList[3];
		ProjectionRange projection4 = ranges[3];
		v4 = vertexC - vertexA;
		projection4.ProjectPoints(v4, points);
		this.boundingSphere.SetFromPoints(points, null);
		// The plane passes through vertex A and uses the same normal as axis 0.
		this.plane.SetNormalAndPointG(v, vertexA);
		this.IsFrontFacing = false;
	}

	internal float DistanceToClosestPointA(Vector3 point)
	{
		Vector3 b = this.ClosestPointClamped(point);
		return Vector3.Distance(point, b);
	}

	/// <summary>
	/// Takes the smallest squared distance among the three edge-to-segment pairs and the two
	/// segment endpoints, each endpoint paired with its clamped closest point on the triangle. Only
	/// the winning pair is written to the refs.
	/// </summary>
	internal float ClosestPointOnEdgeE(LineSegment segment, ref Vector3 closestOnTriangle, ref Vector3 closestOnSegment)
	{
		Vector3 start = segment.Start;
		Vector3 end = segment.End;
		Vector3[] array = new Vector3[]
		{
			this.VertexA,
			this.VertexB,
			this.VertexC
		};
		float num;
		float num2 = float.MaxValue;
		for (int i = 0; i < 3; i++)
		{
			// Wraps around so that i = 2 gives the edge from C back to A.
			int num3 = (i + 1) % 3;
			LineSegment edge = new LineSegment(array[i], array[num3]);
			Vector3 a = new Vector3(0f, 0f, 0f);
			Vector3 b = new Vector3(0f, 0f, 0f);
			SphereTriangleTests.ClosestPointsOuter(edge, segment, ref a, ref b);
			num = Vector3Extensions.SquaredDistance(a, b);
			// A strict less-than keeps the earlier candidate on ties. Because num2 starts at
			// float.MaxValue, the first finite edge distance sets the refs.
			bool flag = num < num2;
			if (flag)
			{
				num2 = num;
				closestOnTriangle = a;
				closestOnSegment = b;
			}
		}
		Vector3 vector = this.ClosestPointClamped(start);
		num = Vector3Extensions.SquaredDistance(start, vector);
		bool flag2 = num < num2;
		if (flag2)
		{
			num2 = num;
			closestOnTriangle = vector;
			closestOnSegment = start;
		}
		vector = this.ClosestPointClamped(end);
		num = Vector3Extensions.SquaredDistance(end, vector);
		bool flag3 = num < num2;
		if (flag3)
		{
			num2 = num;
			closestOnTriangle = vector;
			closestOnSegment = end;
		}
		// Square roots are taken only once, on the final minimum; squared distances keep the same
		// order, so the comparisons above still pick the right pair.
		return Mathf.Sqrt(num2);
	}

	internal bool TestSphereOverlapR(RensaVia.Sphere sphere)
	{
		return SphereTriangleTests.SphereHitsTriangleLoose(sphere, this);
	}

	private Vector3[] axes;

	private ProjectionRange[] projections;

	private Vector3[] vertices;

	private RensaVia.Sphere boundingSphere;

	private Plane2 plane;

	internal bool IsFrontFacing;
}
