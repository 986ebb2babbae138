/*
 * Declares the callback signature that receives vertex, face and bvh buffers, their counts and a
 * SpatialNode2.
 */
using UnityEngine;
using Unity.Mathematics;

internal delegate void BuildCallback(float[] vertexes, uint[] faces, byte[] bvh, uint vertexNum, uint faceNum, SpatialNode2 meta);
