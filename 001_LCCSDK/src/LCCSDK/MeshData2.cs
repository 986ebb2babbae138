/*
 * Holds one mesh's decoded geometry, consisting of vertex positions, triangle indices and an
 * optional trailing byte block, along with counts, bounds and a stage/ready state. ParseMeshBuffer
 * reads a raw byte buffer into the arrays using VertexCount, AttributeCount and DataSize, so those
 * fields must be set before it is called. The remaining methods drop all three arrays and then set
 * IsReady and Stage to a fixed pair of values.
 */
using System;
using UnityEngine;

internal class MeshData2
{
    internal int UnusedCountA;
    internal int UnusedCountB;
    internal long UnusedOffset;
    internal int Stage;
    internal uint VertexCount;
    internal uint AttributeCount;
    internal uint DataSize;
    internal Bounds BoundingVolume;
    internal bool IsReady;
    /// <summary>
    /// Packed x, y, z floats, holding VertexCount * 3 entries once the buffer is parsed.
    /// </summary>
    internal float[] Positions;
    /// <summary>
    /// Three entries per AttributeCount, read as a flat uint list.
    /// </summary>
    internal uint[] Indices;
    internal byte[] ExtraData;
    /// <summary>
    /// Nulling the arrays lets the garbage collector reclaim them; this variant leaves IsReady
    /// false and Stage 1.
    /// </summary>
    internal void ResetStageOne()
    {
        this.IsReady = false;
        this.Positions = null;
        this.Indices = null;
        this.ExtraData = null;
        this.Stage = 1;
    }

    internal void ResetStageZeroReady()
    {
        this.IsReady = true;
        this.Positions = null;
        this.Indices = null;
        this.ExtraData = null;
        this.Stage = 0;
    }

    internal void ClearStageZero()
    {
        this.IsReady = false;
        this.Positions = null;
        this.Indices = null;
        this.ExtraData = null;
        this.Stage = 0;
    }

    internal void ClearStageOne()
    {
        this.IsReady = false;
        this.Positions = null;
        this.Indices = null;
        this.ExtraData = null;
        this.Stage = 1;
    }


    internal void MarkReadyStageOne()
    {
        this.IsReady = true;
        this.Positions = null;
        this.Indices = null;
        this.ExtraData = null;
        this.Stage = 1;
    }

    /// <summary>
    /// Copies positions from the start of the buffer and indices from directly after them, then on
    /// versions above 1 copies the extra block. Finally it nulls the caller's reference through ref
    /// and sets IsReady.
    /// </summary>
    internal void ParseMeshBuffer(ref byte[] buffer, uint version)
    {
        int indexCount = (int)this.AttributeCount * 3;
        int indexOffset = (int)this.VertexCount * 3;
        // Byte offset past the positions (12 bytes per vertex), the indices (4 bytes each) and 16
        // more bytes; for example, 2 vertices and 1 attribute give 24 + 12 + 16 = 52.
        int extraOffset = (int)this.VertexCount * 4 * 3 + indexCount * 32 / 8 + 16;
        this.Positions = new float[(int)this.VertexCount * 3];
        this.Indices = new uint[indexCount];
        int extraSize = (int)this.DataSize - 16;
        unsafe
        {
            fixed (byte* bytePtr = buffer)
            {
                // Both pointers view the same bytes, so any offset applied to them is counted in
                // 4-byte units.
                float* floatPtr = (float*)bytePtr;
                uint* uintPtr = (uint*)bytePtr;
                for (int i = 0; i < (int)this.VertexCount; i++)
                {
                    this.Positions[i * 3] = floatPtr[i * 3];
                    this.Positions[i * 3 + 1] = floatPtr[i * 3 + 1];
                    this.Positions[i * 3 + 2] = floatPtr[i * 3 + 2];
                }
                for (int i = 0; i < indexCount; i++)
                {
                    // indexOffset is VertexCount * 3 in uint units, which is the byte position
                    // just past the last position float.
                    this.Indices[i] = uintPtr[indexOffset + i];
                }
                // On version 1 or lower, ExtraData is not assigned and keeps its earlier value.
                if (version > 1u)
                {
                    this.ExtraData = new byte[extraSize];
                    System.Buffer.BlockCopy(buffer, extraOffset, this.ExtraData, 0, extraSize);
                }
            }
        }
        // Only the caller's variable is cleared here; the parsed arrays hold their own copies of
        // the data.
        buffer = null;
        this.IsReady = true;
    }

    internal void ResetDataStageZero()
    {
        this.IsReady = false;
        this.Positions = null;
        this.Indices = null;
        this.ExtraData = null;
        this.Stage = 0;
    }

    internal void ClearDataStageZero()
    {
        this.IsReady = false;
        this.Positions = null;
        this.Indices = null;
        this.ExtraData = null;
        this.Stage = 0;
    }

    internal void MarkReadyStageZero()
    {
        this.IsReady = true;
        this.Positions = null;
        this.Indices = null;
        this.ExtraData = null;
        this.Stage = 0;
    }


    internal void MarkReadyStageOneAlt()
    {
        this.IsReady = true;
        this.Positions = null;
        this.Indices = null;
        this.ExtraData = null;
        this.Stage = 1;
    }

    internal void MarkReadyStageZeroAlt()
    {
        this.IsReady = true;
        this.Positions = null;
        this.Indices = null;
        this.ExtraData = null;
        this.Stage = 0;
    }

    /// <summary>
    /// Leaves the mesh ready at stage 0 but with no arrays loaded.
    /// </summary>
    internal void MarkReadyStageZeroLatch()
    {
        this.IsReady = true;
        this.Positions = null;
        this.Indices = null;
        this.ExtraData = null;
        this.Stage = 0;
    }

    internal void ClearStageZeroLatch()
    {
        this.IsReady = false;
        this.Positions = null;
        this.Indices = null;
        this.ExtraData = null;
        this.Stage = 0;
    }


}
