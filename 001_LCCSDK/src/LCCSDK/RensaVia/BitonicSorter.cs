/*
 * Sorts a key buffer and its value buffer together on the GPU with a bitonic network. Load stores
 * the buffers and the count; Dispatch then binds them and issues one kernel-0 dispatch per merge
 * step.
 */
using UnityEngine;

/// <summary>
/// GPU bitonic sort of keys with their values, dispatched on the compute shader one merge step at a time.
/// </summary>
internal class BitonicSorter
{
    private const int ThreadGroupSize = 256;

    private static readonly int KeysId = Shader.PropertyToID("_KeyBuffer");
    private static readonly int ValuesId = Shader.PropertyToID("_ValueBuffer");
    private static readonly int CountId = Shader.PropertyToID("_Total");
    private static readonly int BlockId = Shader.PropertyToID("_Block");
    private static readonly int StepId = Shader.PropertyToID("_Step");
    private static readonly int AscendId = Shader.PropertyToID("_Ascend");

    private ComputeShader m_Shader;
    private GraphicsBuffer m_Values;
    private GraphicsBuffer m_Keys;
    private bool m_Ascend;
    private int m_Count;

    internal BitonicSorter(ComputeShader cs)
    {
        m_Shader = cs;
    }

    /// <summary>
    /// Set the buffers to sort; a negative count sorts the whole key buffer.
    /// </summary>
    internal void Load(GraphicsBuffer values, GraphicsBuffer keys, bool ascend, int count)
    {
        m_Values = values;
        m_Keys = keys;
        m_Ascend = ascend;
        // A count of 0 or 1 makes Dispatch return without touching the shader.
        m_Count = count < 0 ? keys.count : count;
    }

    internal void Dispatch()
    {
        if (m_Count < 2)
        {
            return;
        }
        // Worked case: a count of 1000 gives size 1024 and groups (512 + 255) / 256 = 3, with one
        // thread per compared pair. The loops run block 2..1024 and step block/2..1, which makes
        // 10 blocks and 55 dispatches in all.
        int size = Mathf.NextPowerOfTwo(m_Count);
        int groups = (size / 2 + ThreadGroupSize - 1) / ThreadGroupSize;
        m_Shader.SetBuffer(0, KeysId, m_Keys);
        m_Shader.SetBuffer(0, ValuesId, m_Values);
        m_Shader.SetInt(CountId, m_Count);
        m_Shader.SetInt(AscendId, m_Ascend ? 1 : 0);
        for (int block = 2; block <= size; block *= 2)
        {
            for (int step = block / 2; step > 0; step /= 2)
            {
                m_Shader.SetInt(BlockId, block);
                m_Shader.SetInt(StepId, step);
                m_Shader.Dispatch(0, groups, 1, 1);
            }
        }
    }

    internal void Dispose()
    {
        // This only drops the references. The buffers belong to the caller and are not released
        // here.
        m_Values = null;
        m_Keys = null;
        m_Count = 0;
    }
}
