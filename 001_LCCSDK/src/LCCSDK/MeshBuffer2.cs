/*
 * Holds one mesh block's counts and decoded geometry, along with a small type for a pair of
 * endpoints. ParseTangentBlock turns a raw byte array into a float position array, a uint index
 * array and, when version is above 1, an extra byte block, then sets IsReady. Every other method
 * except the constructor does the reverse: it drops all three arrays and writes a fixed pair of
 * IsReady and LoadState values. VertexCount, WeightCount and PayloadSize must be set before
 * parsing, because they size every read.
 */
using UnityEngine;

class MeshBuffer2 {
    internal int LodLevel;
    internal int ChannelCount;
    internal long DataOffset;
    /// <summary>
    /// Every method here that sets LoadState gives it either 0 or 1, and ParseTangentBlock leaves
    /// it unchanged.
    /// </summary>
    internal int LoadState;
    /// <summary>
    /// ParseTangentBlock reads this many xyz float triples, and the index section starts right
    /// after them at byte VertexCount * 12.
    /// </summary>
    internal uint VertexCount;
    /// <summary>
    /// ParseTangentBlock reads three uint indices for each unit of this count.
    /// </summary>
    internal uint WeightCount;
    /// <summary>
    /// ExtraData is PayloadSize minus 16 bytes long, so a value below 16 gives a negative array
    /// size and the parse throws when version is above 1.
    /// </summary>
    internal uint PayloadSize;
    internal Bounds BoundingBox;
    internal bool IsReady;
    internal float[] Positions;
    internal uint[] Indices;
    internal byte[] ExtraData;
    /// <summary>
    /// Each clearing method follows this pattern: it releases the three arrays so their memory can
    /// be reclaimed, then sets IsReady and LoadState. This one leaves IsReady true and LoadState 0.
    /// The others differ only in that pair, so check each body rather than its name to know the
    /// result.
    /// </summary>
    internal void ClearWhenReady()
    {
        IsReady = true;
        Positions = null;
        Indices = null;
        ExtraData = null;
        LoadState = 0;
    }

    internal void ResetPending()
    {
        IsReady = true;
        Positions = null;
        Indices = null;
        ExtraData = null;
        LoadState = 1;
    }

    internal void DiscardPending()
    {
        IsReady = true;
        Positions = null;
        Indices = null;
        ExtraData = null;
        LoadState = 1;
    }

    internal void ReleasePending()
    {
        IsReady = true;
        Positions = null;
        Indices = null;
        ExtraData = null;
        LoadState = 1;
    }

    /// <summary>
    /// IsReady false with LoadState 1, the same pair that RestartLoad, RecycleBuffers,
    /// UnlockBuffers and several others produce.
    /// </summary>
    internal void FlushNotReady()
    {
        IsReady = false;
        Positions = null;
        Indices = null;
        ExtraData = null;
        LoadState = 1;
    }

    internal void InvalidateStale()
    {
        IsReady = true;
        Positions = null;
        Indices = null;
        ExtraData = null;
        LoadState = 0;
    }

    internal void UnloadReady()
    {
        IsReady = true;
        Positions = null;
        Indices = null;
        ExtraData = null;
        LoadState = 1;
    }

    /// <summary>
    /// IsReady false with LoadState 0, which matches the state a newly constructed instance starts
    /// in.
    /// </summary>
    internal void DropCachedZero()
    {
        IsReady = false;
        Positions = null;
        Indices = null;
        ExtraData = null;
        LoadState = 0;
    }

    internal void PurgeReady()
    {
        IsReady = true;
        Positions = null;
        Indices = null;
        ExtraData = null;
        LoadState = 0;
    }

    internal void EmptyBuffers()
    {
        IsReady = true;
        Positions = null;
        Indices = null;
        ExtraData = null;
        LoadState = 0;
    }

    internal void WipeReady()
    {
        IsReady = true;
        Positions = null;
        Indices = null;
        ExtraData = null;
        LoadState = 0;
    }

    internal void ScrubBuffers()
    {
        IsReady = true;
        Positions = null;
        Indices = null;
        ExtraData = null;
        LoadState = 0;
    }

    internal void AbandonLoad()
    {
        IsReady = true;
        Positions = null;
        Indices = null;
        ExtraData = null;
        LoadState = 1;
    }

    internal void RetireBuffers()
    {
        IsReady = true;
        Positions = null;
        Indices = null;
        ExtraData = null;
        LoadState = 1;
    }

    internal void DismissNotReady()
    {
        IsReady = false;
        Positions = null;
        Indices = null;
        ExtraData = null;
        LoadState = 0;
    }

    internal void ExpireBuffers()
    {
        IsReady = false;
        Positions = null;
        Indices = null;
        ExtraData = null;
        LoadState = 0;
    }

    internal void VoidNotReady()
    {
        IsReady = false;
        Positions = null;
        Indices = null;
        ExtraData = null;
        LoadState = 0;
    }

    internal void NullifyBuffers()
    {
        IsReady = false;
        Positions = null;
        Indices = null;
        ExtraData = null;
        LoadState = 1;
    }

    internal void RevertNotReady()
    {
        IsReady = false;
        Positions = null;
        Indices = null;
        ExtraData = null;
        LoadState = 0;
    }

    internal void RewindBuffers()
    {
        IsReady = true;
        Positions = null;
        Indices = null;
        ExtraData = null;
        LoadState = 0;
    }

    internal void RestartLoad()
    {
        IsReady = false;
        Positions = null;
        Indices = null;
        ExtraData = null;
        LoadState = 1;
    }

    internal void RecycleBuffers()
    {
        IsReady = false;
        Positions = null;
        Indices = null;
        ExtraData = null;
        LoadState = 1;
    }

    internal void RenewReady()
    {
        IsReady = true;
        Positions = null;
        Indices = null;
        ExtraData = null;
        LoadState = 0;
    }

    internal void RefreshBuffers()
    {
        IsReady = false;
        Positions = null;
        Indices = null;
        ExtraData = null;
        LoadState = 1;
    }

    internal void RecoverReady()
    {
        IsReady = true;
        Positions = null;
        Indices = null;
        ExtraData = null;
        LoadState = 0;
    }

    internal void RestoreNotReady()
    {
        IsReady = true;
        Positions = null;
        Indices = null;
        ExtraData = null;
        LoadState = 1;
    }

    internal void ReinitializeBuffers()
    {
        IsReady = true;
        Positions = null;
        Indices = null;
        ExtraData = null;
        LoadState = 0;
    }

    internal void RebuildReady()
    {
        IsReady = false;
        Positions = null;
        Indices = null;
        ExtraData = null;
        LoadState = 1;
    }

    internal void PrimeState()
    {
        IsReady = false;
        Positions = null;
        Indices = null;
        ExtraData = null;
        LoadState = 0;
    }

    internal void SeedBuffers()
    {
        IsReady = true;
        Positions = null;
        Indices = null;
        ExtraData = null;
        LoadState = 0;
    }

    internal void ArmNotReady()
    {
        IsReady = true;
        Positions = null;
        Indices = null;
        ExtraData = null;
        LoadState = 0;
    }

    internal void DisarmBuffers()
    {
        IsReady = true;
        Positions = null;
        Indices = null;
        ExtraData = null;
        LoadState = 1;
    }

    internal void LockReady()
    {
        IsReady = true;
        Positions = null;
        Indices = null;
        ExtraData = null;
        LoadState = 1;
    }

    internal void UnlockBuffers()
    {
        IsReady = false;
        Positions = null;
        Indices = null;
        ExtraData = null;
        LoadState = 1;
    }

    internal void PauseNotReady()
    {
        IsReady = true;
        Positions = null;
        Indices = null;
        ExtraData = null;
        LoadState = 1;
    }

    internal void ResumeReady()
    {
        IsReady = false;
        Positions = null;
        Indices = null;
        ExtraData = null;
        LoadState = 1;
    }

    internal void SuspendBuffers()
    {
        IsReady = false;
        Positions = null;
        Indices = null;
        ExtraData = null;
        LoadState = 0;
    }

    internal void HaltNotReady()
    {
        IsReady = false;
        Positions = null;
        Indices = null;
        ExtraData = null;
        LoadState = 1;
    }

    internal void StopBuffers()
    {
        IsReady = false;
        Positions = null;
        Indices = null;
        ExtraData = null;
        LoadState = 0;
    }

    /// <summary>
    /// Decodes one block laid out as positions, then indices, then a 16-byte gap, then the extra
    /// bytes. Afterwards it clears the caller's array and marks the buffer ready.
    /// </summary>
    internal unsafe void ParseTangentBlock(ref byte[] data, uint version)
    {
        int indexCount = (int)WeightCount * 3;
        int indexStart = (int)VertexCount * 3;
        // Example with VertexCount 2 and WeightCount 1: positions take bytes 0 to 23, the three
        // indices take bytes 24 to 35, and the extra bytes start at 24 + 12 + 16 = 52.
        int extraOffset = (int)VertexCount * 12 + indexCount * 4 + 16;
        this.Positions = new float[(int)VertexCount * 3];
        this.Indices = new uint[indexCount];
        // The 16 subtracted here matches the 16 added to extraOffset, so ExtraData covers the
        // payload less those 16 bytes.
        int extraLength = (int)PayloadSize - 16;
        // Pinning data allows 4-byte values to be read through pointers, and both views start at
        // byte 0 of the same array, in the machine's native byte order.
        fixed (byte* bytePtr = data)
        {
            float* floatPtr = (float*)bytePtr;
            uint* uintPtr = (uint*)bytePtr;
            for (int vertex = 0; vertex < (int)VertexCount; vertex++)
            {
                Positions[vertex * 3] = *(floatPtr + (vertex * 3 + 0));
                Positions[vertex * 3 + 1] = *(floatPtr + (vertex * 3 + 1));
                Positions[vertex * 3 + 2] = *(floatPtr + (vertex * 3 + 2));
            }
            for (int index = 0; index < indexCount; index++)
            {
                // Index reads begin at uint slot VertexCount * 3, directly after the last position
                // float.
                Indices[index] = *(uintPtr + (indexStart + index));
            }
            // At version 1 or below ExtraData is not assigned here, so it keeps whatever it held
            // before the call.
            if (version > 1)
            {
                ExtraData = new byte[extraLength];
                System.Buffer.BlockCopy(data, extraOffset, ExtraData, 0, extraLength);
            }
        }
        // Because data is passed by ref, this clears the caller's reference to the raw bytes once
        // they are copied out.
        data = null;
        IsReady = true;
    }

    internal void StartReady()
    {
        IsReady = true;
        Positions = null;
        Indices = null;
        ExtraData = null;
        LoadState = 1;
    }

    /// <summary>
    /// All fields keep their defaults: IsReady is false, LoadState is 0, the counts are 0 and the
    /// arrays are null.
    /// </summary>
    public MeshBuffer2()
    {

    }

    internal void BeginNotReady()
    {
        IsReady = false;
        Positions = null;
        Indices = null;
        ExtraData = null;
        LoadState = 1;
    }

    internal void EndBuffers()
    {
        IsReady = false;
        Positions = null;
        Indices = null;
        ExtraData = null;
        LoadState = 0;
    }

    internal void ZeroOutBuffers()
    {
        IsReady = true;
        Positions = null;
        Indices = null;
        ExtraData = null;
        LoadState = 0;
    }
}
/// <summary>
/// Holds two Vector3 endpoints, set once by the constructor and exposed as fields.
/// </summary>
class LineSegment {
    internal Vector3 Start;
    internal Vector3 End;
    internal LineSegment(Vector3 start, Vector3 end)
    {
        End = end;
        Start = start;
    }
}
