/*
 * Records a sequence of compute passes over a key buffer and a value buffer into a command buffer,
 * all on kernel 0. Dispatch derives the group count and the size of each pass, and DispatchStage
 * turns on one stage keyword and binds the buffers and sizes for that pass.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

public struct Dx11Sorter
{
    private LocalKeyword[] m_Keywords;
    private ComputeShader m_Shader;

    public struct Args
    {
        public uint count;
        public uint maxDepth;
        public GraphicsBuffer keys;
        public GraphicsBuffer values;
        internal int groupCount;
    }

    private enum SortStage : int
    {
        LocalBMS = 0,
        LocalDisperse = 1,
        BigFlip = 2,
        BigDisperse = 3,
    }

    public Dx11Sorter(ComputeShader cs)
    {
        m_Shader = cs;
        m_Keywords = new LocalKeyword[]
        {
            new LocalKeyword(cs, "STAGE_BMS"),
            new LocalKeyword(cs, "STAGE_LOCAL_DISPERSE"),
            new LocalKeyword(cs, "STAGE_BIG_FLIP"),
            new LocalKeyword(cs, "STAGE_BIG_DISPERSE"),
        };
    }

    /// <summary>
    /// Ceiling division for positive inputs, for example 1000 and 512 give 2.
    /// </summary>
    private static int DivRoundUp(int value, int divisor)
    {
        return (value + divisor - 1) / divisor;
    }

    public void Dispatch(CommandBuffer cmd, Args args)
    {
        uint count = args.count;
        if (count == 0u)
        {
            return;
        }
        uint groupSizeX, groupSizeY, groupSizeZ;
        m_Shader.GetKernelThreadGroupSizes(0, out groupSizeX, out groupSizeY, out groupSizeZ);
        // Each thread covers two elements: 1000 elements with 256 threads per group give 2 groups.
        args.groupCount = Math.Max(1, DivRoundUp((int)count, (int)groupSizeX * 2));
        // Zero or an oversized maxDepth means no limit, so it becomes count.
        if (args.maxDepth == 0u || args.maxDepth > count)
        {
            args.maxDepth = count;
        }
        uint h = Math.Min(groupSizeX * 2u, args.maxDepth);
        DispatchStage(cmd, args, h, SortStage.LocalBMS);
        h *= 2u;
        // With count 2048 and 256 threads: a local pass at 512, then a flip at 1024 and a local
        // disperse at 512, then a flip at 2048, a big disperse at 1024 and a local disperse at
        // 512.
        for (; h <= Math.Min(count, args.maxDepth); h *= 2u)
        {
            DispatchStage(cmd, args, h, SortStage.BigFlip);
            for (uint hh = h / 2u; hh > 1u; hh /= 2u)
            {
                if (hh <= groupSizeX * 2u)
                {
                    DispatchStage(cmd, args, hh, SortStage.LocalDisperse);
                    break;
                }
                DispatchStage(cmd, args, hh, SortStage.BigDisperse);
            }
        }
    }

    private void DispatchStage(CommandBuffer cmd, Args args, uint h, SortStage stage)
    {
        // All four keywords are cleared first, so the previous pass's stage is not left on with
        // the new one.
        foreach (LocalKeyword keyword in m_Keywords)
        {
            LocalKeyword current = keyword;
            cmd.SetKeyword(m_Shader, current, false);
        }
        cmd.SetKeyword(m_Shader, m_Keywords[(int)stage], true);
        cmd.SetComputeIntParam(m_Shader, "_H", (int)h);
        cmd.SetComputeIntParam(m_Shader, "_Total", (int)args.count);
        cmd.SetComputeBufferParam(m_Shader, 0, "_KeyBuffer", args.keys);
        cmd.SetComputeBufferParam(m_Shader, 0, "_ValueBuffer", args.values);
        cmd.DispatchCompute(m_Shader, 0, args.groupCount, 1, 1);
    }
}
