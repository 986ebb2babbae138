/*
 * Sorts 32-bit keys and their values on the GPU through a command buffer. SupportResources.Load
 * allocates scratch buffers once for a maximum count. Dispatch records one global histogram
 * dispatch over all keys, then four scatter dispatches, each on the next 8 bits, swapping input
 * and alternate buffers after each.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// GPU radix sort of 32-bit keys with their values: a global histogram, then four 8-bit passes
/// that scatter between the input buffers and the alternate buffers (ending back in the input).
/// </summary>
internal class GpuSorter
{
    private const int RadixPasses = 4;
    private const int RadixBits = 8;
    private const int Radix = 1 << RadixBits;
    /// <summary>
    /// This is the number of keys per partition, with one thread group each. The pass histogram
    /// holds 256 bins per partition.
    /// </summary>
    private const int PartitionSize = 3840;

    /// <summary>
    /// Kernels are addressed by index, so the compute shader must declare them in this order.
    /// </summary>
    private const int GlobalHistogramKernel = 0;
    private const int ScatterKernel = 1;

    private ComputeShader m_Shader;

    internal struct Args
    {
        internal uint count;
        internal GraphicsBuffer inputKeys;
        internal GraphicsBuffer inputValues;
        internal SupportResources resources;
    }

    /// <summary>
    /// Scratch buffers for a sort of up to the given count.
    /// </summary>
    internal struct SupportResources
    {
        internal GraphicsBuffer altKeys;
        internal GraphicsBuffer altValues;
        internal GraphicsBuffer passHistogram;
        internal GraphicsBuffer globalHistogram;

        /// <summary>
        /// Args.count must not exceed the count given here, because the alternate and pass
        /// histogram buffers are sized from it. A count of 0 still makes one-element buffers.
        /// </summary>
        internal static SupportResources Load(uint count)
        {
            int n = Math.Max(1, (int)count);
            return new SupportResources
            {
                altKeys = new GraphicsBuffer(GraphicsBuffer.Target.Structured, n, 4) { name = "DeviceRadixAlt" },
                altValues = new GraphicsBuffer(GraphicsBuffer.Target.Structured, n, 4) { name = "DeviceRadixAltPayload" },
                passHistogram = new GraphicsBuffer(GraphicsBuffer.Target.Structured, Radix * PartitionCount(n), 4) { name = "DeviceRadixPassHistogram" },
                globalHistogram = new GraphicsBuffer(GraphicsBuffer.Target.Structured, Radix * RadixPasses, 4) { name = "DeviceRadixGlobalHistogram" }
            };
        }

        /// <summary>
        /// SupportResources is a struct, so its copies share these buffers. Disposing one copy
        /// releases the buffers for all copies but nulls the fields of that copy only.
        /// </summary>
        internal void Dispose()
        {
            altKeys?.Dispose();
            altKeys = null;
            altValues?.Dispose();
            altValues = null;
            passHistogram?.Dispose();
            passHistogram = null;
            globalHistogram?.Dispose();
            globalHistogram = null;
        }
    }

    internal GpuSorter(ComputeShader cs)
    {
        m_Shader = cs;
    }

    /// <summary>
    /// This rounds up: 10000 keys give (10000 + 3839) / 3840 = 3 partitions, and so 768 pass
    /// histogram entries.
    /// </summary>
    private static int PartitionCount(int count)
    {
        return (count + PartitionSize - 1) / PartitionSize;
    }

    internal void Dispatch(CommandBuffer cmd, Args args)
    {
        // At least one group is dispatched, even for a count of 0.
        int partitions = Math.Max(1, PartitionCount((int)args.count));
        cmd.SetComputeIntParam(m_Shader, "_Total", (int)args.count);
        cmd.SetComputeBufferParam(m_Shader, GlobalHistogramKernel, "_KeyBuffer", args.inputKeys);
        cmd.SetComputeBufferParam(m_Shader, GlobalHistogramKernel, "b_globalHist", args.resources.globalHistogram);
        // The global histogram buffer holds 256 × 4 entries, one block per pass. This dispatch
        // runs once, before all the scatters.
        cmd.DispatchCompute(m_Shader, GlobalHistogramKernel, partitions, 1, 1);

        GraphicsBuffer keys = args.inputKeys;
        GraphicsBuffer values = args.inputValues;
        GraphicsBuffer altKeys = args.resources.altKeys;
        GraphicsBuffer altValues = args.resources.altValues;
        for (int pass = 0; pass < RadixPasses; pass++)
        {
            // Shifts of 0, 8, 16 and 24 select the byte of the key each pass orders by.
            cmd.SetComputeIntParam(m_Shader, "_Shift", pass * RadixBits);
            cmd.SetComputeBufferParam(m_Shader, ScatterKernel, "_KeyBuffer", keys);
            cmd.SetComputeBufferParam(m_Shader, ScatterKernel, "_ValueBuffer", values);
            cmd.SetComputeBufferParam(m_Shader, ScatterKernel, "_AltKeyBuffer", altKeys);
            cmd.SetComputeBufferParam(m_Shader, ScatterKernel, "_AltValueBuffer", altValues);
            cmd.SetComputeBufferParam(m_Shader, ScatterKernel, "b_passHist", args.resources.passHistogram);
            cmd.SetComputeBufferParam(m_Shader, ScatterKernel, "b_globalHist", args.resources.globalHistogram);
            cmd.DispatchCompute(m_Shader, ScatterKernel, partitions, 1, 1);

            // Swapping the local references makes each pass's output the next pass's input. An odd
            // RadixPasses would leave the result in the alternate buffers.
            GraphicsBuffer swap = keys;
            keys = altKeys;
            altKeys = swap;
            swap = values;
            values = altValues;
            altValues = swap;
        }
    }
}
