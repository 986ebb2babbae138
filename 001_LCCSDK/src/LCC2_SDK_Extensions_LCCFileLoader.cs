/*
 * Keeps mesh data as float vertices, uint indices and a raw byte buffer, with counts and bounds
 * beside them. The As...Span methods each reinterpret the same RawData array, so they all share
 * one backing store and show its bytes as ushort, uint or float values. A Vector3 extension gives
 * the squared distance between two points.
 */
using System;
using System.Runtime.InteropServices;

internal class MeshBuffer {
    internal float[] Vertices;
    internal uint[] Indices;
    internal byte[] RawData;
    /// <summary>
    /// These counts are stored apart from the arrays and are not checked against the array lengths
    /// here.
    /// </summary>
    internal uint VertexCount, IndexCount;
    internal UnityEngine.Bounds BoundingVolume;
    internal float Radius;

    /// <summary>
    /// Casts RawData without copying. The span length is RawData.Length divided by the element
    /// size, with leftover bytes dropped: 10 bytes give 5 ushorts or 2 uints. Writes through the
    /// span change RawData, and values follow the machine's byte order.
    /// </summary>
    internal Span<ushort> AsUShortSpan1() => MemoryMarshal.Cast<byte, ushort>(RawData.AsSpan());
    internal Span<uint> AsUIntSpan1() => MemoryMarshal.Cast<byte, uint>(RawData.AsSpan());
    internal Span<uint> AsUIntSpan2() => MemoryMarshal.Cast<byte, uint>(RawData.AsSpan());
    internal Span<float> AsFloatSpan1() => MemoryMarshal.Cast<byte, float>(RawData.AsSpan());
    internal Span<float> AsFloatSpan2() => MemoryMarshal.Cast<byte, float>(RawData.AsSpan());
    internal Span<ushort> AsUShortSpan2() => MemoryMarshal.Cast<byte, ushort>(RawData.AsSpan());
    internal Span<uint> AsUIntSpan3() => MemoryMarshal.Cast<byte, uint>(RawData.AsSpan());
    internal Span<float> AsFloatSpan3() => MemoryMarshal.Cast<byte, float>(RawData.AsSpan());
    internal Span<float> AsFloatSpan4() => MemoryMarshal.Cast<byte, float>(RawData.AsSpan());
    internal Span<ushort> AsUShortSpan3() => MemoryMarshal.Cast<byte, ushort>(RawData.AsSpan());
    internal Span<ushort> AsUShortSpan4() => MemoryMarshal.Cast<byte, ushort>(RawData.AsSpan());

    /// <summary>
    /// The arrays are stored by reference, and BoundingVolume and Radius keep their default values.
    /// </summary>
    internal MeshBuffer(float[] vertices, uint[] indices, byte[] rawData,
                        uint vertexCount, uint indexCount) {
        this.Vertices = vertices; this.Indices = indices; this.RawData = rawData;
        this.VertexCount = vertexCount; this.IndexCount = indexCount;
    }

    /// <summary>
    /// This is the same in-place cast of RawData as the methods above.
    /// </summary>
    internal Span<float> AsFloatSpan5() => MemoryMarshal.Cast<byte, float>(RawData.AsSpan());
    internal Span<uint> AsUIntSpan4() => MemoryMarshal.Cast<byte, uint>(RawData.AsSpan());
    internal Span<ushort> AsUShortSpan5() => MemoryMarshal.Cast<byte, ushort>(RawData.AsSpan());
    internal Span<ushort> AsUShortSpan6() => MemoryMarshal.Cast<byte, ushort>(RawData.AsSpan());
    internal Span<uint> AsUIntSpan5() => MemoryMarshal.Cast<byte, uint>(RawData.AsSpan());
    internal Span<float> AsFloatSpan6() => MemoryMarshal.Cast<byte, float>(RawData.AsSpan());
    internal Span<float> AsFloatSpan7() => MemoryMarshal.Cast<byte, float>(RawData.AsSpan());
    internal Span<ushort> AsUShortSpan7() => MemoryMarshal.Cast<byte, ushort>(RawData.AsSpan());
    internal Span<ushort> AsUShortSpan8() => MemoryMarshal.Cast<byte, ushort>(RawData.AsSpan());
    internal Span<float> AsFloatSpan8() => MemoryMarshal.Cast<byte, float>(RawData.AsSpan());
    internal Span<uint> AsUIntSpan6() => MemoryMarshal.Cast<byte, uint>(RawData.AsSpan());
    internal Span<ushort> AsUShortSpan9() => MemoryMarshal.Cast<byte, ushort>(RawData.AsSpan());
    internal Span<ushort> AsUShortSpan10() => MemoryMarshal.Cast<byte, ushort>(RawData.AsSpan());
}

internal static class Vector3Extensions {
    /// <summary>
    /// Skips the square root, so it costs less than Vector3.Distance and keeps the same ordering.
    /// For example, (0,0,0) to (1,2,2) gives 9, which is 3 squared.
    /// </summary>
    internal static float SquaredDistance(this UnityEngine.Vector3 a, UnityEngine.Vector3 b) {
        float dx = a.x - b.x;
        float dy = a.y - b.y;
        float dz = a.z - b.z;
        return dx * dx + dy * dy + dz * dz;
    }
}
