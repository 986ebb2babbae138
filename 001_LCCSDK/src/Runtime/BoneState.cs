/*
 * Holds one bone's transform, fifteen vertices, weight, direction and rotation, and packs them
 * into byte arrays in one of two fixed layouts. Both layouts use the same write helpers, which
 * place each float at an absolute byte offset, so the layouts differ only in which fields they
 * write and where.
 */
using System;
using Unity.Mathematics;

internal struct BoneState
{
    private const int VertexCount = 15;

    internal float3 Position;
    internal float3 Scale;
    internal float3 Offset;
    /// <summary>
    /// SerializeLayout02 reads indices 0 to 14, so this array needs at least fifteen entries first.
    /// </summary>
    internal float3[] Vertices;
    internal float Weight;
    internal float3 Direction;
    internal float4 Rotation;

    /// <summary>
    /// Full record of 248 bytes: transform, the fifteen vertices as separate
    /// x, y and z blocks, then weight, direction and rotation (w, x, y, z).
    /// </summary>
    internal byte[] SerializeLayout02()
    {
        byte[] buffer = new byte[248];
        WriteFloat3(buffer, 0, Position);
        WriteFloat3(buffer, 12, Scale);
        WriteFloat3(buffer, 24, Offset);
        for (int i = 0; i < VertexCount; i++)
        {
            WriteFloat(buffer, 36 + i * 4, Vertices[i].x);
        }
        for (int i = 0; i < VertexCount; i++)
        {
            // The y block starts after the fifteen x values: 36 + 15 × 4 = 96; likewise the z
            // block starts at 156 and Weight at 216.
            WriteFloat(buffer, 96 + i * 4, Vertices[i].y);
        }
        for (int i = 0; i < VertexCount; i++)
        {
            WriteFloat(buffer, 156 + i * 4, Vertices[i].z);
        }
        WriteFloat(buffer, 216, Weight);
        WriteFloat3(buffer, 220, Direction);
        WriteRotation(buffer, 232, Rotation);
        return buffer;
    }

    /// <summary>
    /// Compact record of 68 bytes without vertices: transform, weight,
    /// direction and rotation (w, x, y, z).
    /// </summary>
    internal byte[] SerializeLayout25()
    {
        byte[] buffer = new byte[68];
        WriteFloat3(buffer, 0, Position);
        WriteFloat3(buffer, 12, Scale);
        WriteFloat3(buffer, 24, Offset);
        WriteFloat(buffer, 36, Weight);
        WriteFloat3(buffer, 40, Direction);
        // The four rotation floats fill offsets 52 to 67, ending exactly at the buffer length.
        WriteRotation(buffer, 52, Rotation);
        return buffer;
    }

    private static void WriteFloat(byte[] buffer, int offset, float value)
    {
        // Bytes come out in the machine's byte order; with under four bytes left, TryWriteBytes
        // writes nothing and returns false.
        BitConverter.TryWriteBytes(buffer.AsSpan(offset), value);
    }

    private static void WriteFloat3(byte[] buffer, int offset, float3 value)
    {
        WriteFloat(buffer, offset, value.x);
        WriteFloat(buffer, offset + 4, value.y);
        WriteFloat(buffer, offset + 8, value.z);
    }

    private static void WriteRotation(byte[] buffer, int offset, float4 value)
    {
        // w goes first, ahead of x, y and z.
        WriteFloat(buffer, offset, value.w);
        WriteFloat(buffer, offset + 4, value.x);
        WriteFloat(buffer, offset + 8, value.y);
        WriteFloat(buffer, offset + 12, value.z);
    }
}
