/*
 * Holds vertex positions, normals and Interval segments as plain arrays, with no logic.
 */
using UnityEngine;

internal class MeshBuffers
{
    internal Vector3[] Vertices;

    internal Vector3[] Normals;

    internal Interval[] Segments;
}
