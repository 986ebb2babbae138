// Stand-in for the Unity engine (UnityEngine GPU types, UnityEngine.Rendering, .XR, .Profiling): Shader, Material, MaterialPropertyBlock, GraphicsBuffer, ComputeShader, Graphics... inert, keeping what was set on them.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>Values set by property id, as materials, blocks and compute shaders keep them.</summary>
    public abstract class PropertyStore
    {
        private readonly Dictionary<int, object> m_Values = new Dictionary<int, object>();

        internal void Put(int id, object value)
        {
            lock (m_Values)
            {
                m_Values[id] = value;
            }
        }

        internal void Put(string name, object value) => Put(Shader.PropertyToID(name), value);

        /// <summary>The last value set for the property (stand-in state), or null.</summary>
        public object GetValue(int id)
        {
            lock (m_Values)
            {
                return m_Values.TryGetValue(id, out object v) ? v : null;
            }
        }

        public object GetValue(string name) => GetValue(Shader.PropertyToID(name));

        internal void CopyValuesFrom(PropertyStore other)
        {
            lock (other.m_Values)
            {
                foreach (KeyValuePair<int, object> kv in other.m_Values)
                {
                    Put(kv.Key, kv.Value);
                }
            }
        }
    }

    public class Shader : Object
    {
        private static readonly ConcurrentDictionary<string, int> s_Ids = new ConcurrentDictionary<string, int>();
        private static int s_NextId;
        private static readonly HashSet<string> s_GlobalKeywords = new HashSet<string>();
        private static readonly Dictionary<string, Shader> s_Found = new Dictionary<string, Shader>();

        /// <summary>A stable id per property name, distinct for distinct names.</summary>
        public static int PropertyToID(string name)
        {
            return s_Ids.GetOrAdd(name ?? "", _ => Interlocked.Increment(ref s_NextId));
        }

        public static void EnableKeyword(string keyword)
        {
            lock (s_GlobalKeywords)
            {
                s_GlobalKeywords.Add(keyword);
            }
        }

        public static void DisableKeyword(string keyword)
        {
            lock (s_GlobalKeywords)
            {
                s_GlobalKeywords.Remove(keyword);
            }
        }

        public static bool IsKeywordEnabled(string keyword)
        {
            lock (s_GlobalKeywords)
            {
                return s_GlobalKeywords.Contains(keyword);
            }
        }

        /// <summary>A blank shader of that name (the same one each time).</summary>
        public static Shader Find(string name)
        {
            lock (s_Found)
            {
                // Any name yields a shader here, even one that names no shader. Unity's
                // Shader.Find returns null when no shader of that name is found.
                if (!s_Found.TryGetValue(name, out Shader shader) || shader == null)
                {
                    shader = new Shader { name = name };
                    s_Found[name] = shader;
                }
                return shader;
            }
        }

        internal static void ResetGlobals()
        {
            lock (s_GlobalKeywords)
            {
                s_GlobalKeywords.Clear();
            }
            lock (s_Found)
            {
                s_Found.Clear();
            }
        }
    }

    public class Material : Object
    {
        private readonly PropertyValues m_Props = new PropertyValues();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            enableInstancing = source.enableInstancing;
            m_Props.CopyValuesFrom(source.m_Props);
        }

        internal Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public bool enableInstancing { get; set; }

        /// <summary>Values set on the material (stand-in state).</summary>
        public PropertyStore Properties => m_Props;

        public void SetInt(int nameID, int value) => m_Props.Put(nameID, value);
        public void SetFloat(string name, float value) => m_Props.Put(name, value);
        public void SetColor(string name, Color value) => m_Props.Put(name, value);
        public void SetTexture(string name, Texture value) => m_Props.Put(name, value);

        public Color GetColor(string name) => m_Props.GetValue(name) is Color c ? c : default;

        internal override Object CloneAsset() => new Material(this);

        private sealed class PropertyValues : PropertyStore
        {
        }
    }

    /// <summary>Per-draw values, kept by property id.</summary>
    public class MaterialPropertyBlock : PropertyStore
    {
        public void SetInt(int nameID, int value) => Put(nameID, value);
        public void SetInteger(int nameID, int value) => Put(nameID, value);
        public void SetInteger(string name, int value) => Put(name, value);
        public void SetFloat(int nameID, float value) => Put(nameID, value);
        public void SetVector(int nameID, Vector4 value) => Put(nameID, value);
        public void SetMatrix(int nameID, Matrix4x4 value) => Put(nameID, value);
        public void SetMatrix(string name, Matrix4x4 value) => Put(name, value);
        public void SetBuffer(int nameID, GraphicsBuffer value) => Put(nameID, value);
        public void SetBuffer(string name, GraphicsBuffer value) => Put(name, value);
        public void SetTexture(int nameID, Texture value) => Put(nameID, value);
        public void SetVectorArray(int nameID, List<Vector4> values) => Put(nameID, values.ToArray());
        public void SetVectorArray(int nameID, Vector4[] values) => Put(nameID, (Vector4[])values.Clone());
    }

    /// <summary>A GPU buffer: keeps its shape and a copy of the last data set.</summary>
    public class GraphicsBuffer : IDisposable
    {
        [Flags]
        public enum Target
        {
            Vertex = 1,
            CopySource = 4,
            CopyDestination = 8,
            Structured = 16,
            Raw = 32,
        }

        public GraphicsBuffer(Target target, int count, int stride)
        {
            if (count <= 0)
            {
                throw new ArgumentException("Attempting to create a zero length graphics buffer", nameof(count));
            }
            if (stride <= 0)
            {
                throw new ArgumentException("Attempting to create a graphics buffer with a negative or null stride", nameof(stride));
            }
            this.target = target;
            this.count = count;
            this.stride = stride;
        }

        public Target target { get; }
        public int count { get; }
        public int stride { get; }
        public string name { get; set; }

        /// <summary>A copy of the last array given to SetData (stand-in state).</summary>
        public Array Data { get; private set; }

        /// <summary>True once disposed (stand-in state).</summary>
        public bool Disposed { get; private set; }

        public void SetData(Array data)
        {
            Data = (Array)data.Clone();
        }

        public void SetData<T>(Unity.Collections.NativeArray<T> data) where T : struct
        {
            Data = data.ToArray();
        }

        public void Dispose()
        {
            Disposed = true;
        }
    }

    /// <summary>Only named by a type alias in the SDK.</summary>
    public class ComputeBuffer
    {
    }

    /// <summary>A compute shader: keeps the values and buffers set on it and counts dispatches.</summary>
    public class ComputeShader : Object
    {
        private readonly KernelValues m_Values = new KernelValues();
        private readonly HashSet<string> m_EnabledKeywords = new HashSet<string>();

        /// <summary>Values and buffers set (by property id; stand-in state).</summary>
        public PropertyStore Values => m_Values;

        /// <summary>Dispatch calls so far (stand-in state).</summary>
        public int DispatchCount { get; private set; }

        /// <summary>
        /// The kernel index is ignored, so a buffer set for one kernel is seen under every index.
        /// Unity binds a buffer to the one kernel given.
        /// </summary>
        public void SetBuffer(int kernelIndex, int nameID, GraphicsBuffer buffer) => m_Values.Put(nameID, buffer);
        internal void SetBuffer(int kernelIndex, string name, GraphicsBuffer buffer) => m_Values.Put(name, buffer);
        public void SetInt(int nameID, int val) => m_Values.Put(nameID, val);
        internal void SetInt(string name, int val) => m_Values.Put(name, val);
        public void SetVector(int nameID, Vector4 val) => m_Values.Put(nameID, val);

        public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ)
        {
            // Nothing runs and no buffer changes; only the count rises. Unity runs the kernel on
            // the GPU.
            DispatchCount++;
        }

        /// <summary>The stand-in's kernels have 256x1x1 threads per group.</summary>
        public void GetKernelThreadGroupSizes(int kernelIndex, out uint x, out uint y, out uint z)
        {
            // These sizes are fixed and the kernel index is ignored. Unity returns the thread
            // group sizes that the kernel itself declares.
            x = 256;
            y = 1;
            z = 1;
        }

        internal void SetKeyword(LocalKeyword keyword, bool value)
        {
            if (value)
            {
                m_EnabledKeywords.Add(keyword.name);
            }
            else
            {
                m_EnabledKeywords.Remove(keyword.name);
            }
        }

        public bool IsKeywordEnabled(in LocalKeyword keyword) => m_EnabledKeywords.Contains(keyword.name);

        internal override Object CloneAsset()
        {
            ComputeShader copy = new ComputeShader { name = name };
            copy.m_Values.CopyValuesFrom(m_Values);
            copy.m_EnabledKeywords.UnionWith(m_EnabledKeywords);
            return copy;
        }

        private sealed class KernelValues : PropertyStore
        {
        }
    }

    public enum MeshTopology
    {
        Triangles = 0,
        Points = 5,
    }

    /// <summary>What a draw call draws with.</summary>
    public struct RenderParams
    {
        public RenderParams(Material mat)
        {
            material = mat;
            matProps = null;
            camera = null;
            worldBounds = new Bounds(Vector3.zero, Vector3.zero);
        }

        public Material material;
        public MaterialPropertyBlock matProps;
        public Camera camera;
        public Bounds worldBounds;
    }

    /// <summary>Draw calls are not drawn; they are counted (stand-in state).</summary>
    public static class Graphics
    {
        private static int s_RenderPrimitivesCount;
        private static int s_RenderMeshCount;
        private static int s_CommandBuffersExecuted;
        private static int s_CopyTextureCount;

        public static int RenderPrimitivesCount => s_RenderPrimitivesCount;
        public static int RenderMeshCount => s_RenderMeshCount;
        public static int CommandBuffersExecuted => s_CommandBuffersExecuted;
        public static int CopyTextureCount => s_CopyTextureCount;

        public static void RenderPrimitives(in RenderParams rparams, MeshTopology topology, int vertexCount, int instanceCount = 1)
        {
            // No draw is submitted and nothing reaches a render target; only this counter rises.
            // The same holds for RenderMesh and CopyTexture below, where Unity draws or copies on
            // the GPU.
            Interlocked.Increment(ref s_RenderPrimitivesCount);
        }

        public static void RenderMesh(in RenderParams rparams, Mesh mesh, int submeshIndex, Matrix4x4 objectToWorld)
        {
            Interlocked.Increment(ref s_RenderMeshCount);
        }

        public static void ExecuteCommandBuffer(CommandBuffer buffer)
        {
            Interlocked.Increment(ref s_CommandBuffersExecuted);
            buffer.Execute();
        }

        public static void CopyTexture(Texture src, int srcElement, Texture dst, int dstElement)
        {
            Interlocked.Increment(ref s_CopyTextureCount);
        }

        internal static void ResetCounters()
        {
            s_RenderPrimitivesCount = 0;
            s_RenderMeshCount = 0;
            s_CommandBuffersExecuted = 0;
            s_CopyTextureCount = 0;
        }
    }

    public enum ColorSpace
    {
        Gamma = 0,
        Linear = 1,
    }

    public static class QualitySettings
    {
        /// <summary>
        /// Always Linear, where Unity reports the colour space set in the project's player
        /// settings.
        /// </summary>
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
    }

    public static class SystemInfo
    {
        /// <summary>
        /// All of these are fixed values. Unity reports the actual graphics device and machine.
        /// </summary>
        public static string graphicsDeviceName => "Stand-in GPU";
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Direct3D11;
        public static bool supportsComputeShaders => true;

        /// <summary>Video memory in megabytes.</summary>
        public static int graphicsMemorySize => 8192;

        /// <summary>System memory in megabytes.</summary>
        public static int systemMemorySize => 16384;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Direct3D9 = 1,
        Direct3D11 = 2,
        Metal = 16,
        Direct3D12 = 18,
        Vulkan = 21,
    }

    public readonly struct LocalKeyword
    {
        public LocalKeyword(ComputeShader shader, string name)
        {
            // The shader argument is not used, so any name makes a keyword. In Unity a
            // LocalKeyword belongs to that shader's keyword space.
            this.name = name;
        }

        internal string name { get; }
    }

    /// <summary>Recorded commands run on the inert compute shaders when executed.</summary>
    public class CommandBuffer
    {
        private readonly List<Action> m_Commands = new List<Action>();

        public string name { get; set; }

        /// <summary>Commands recorded since the last Clear (stand-in state).</summary>
        public int CommandCount => m_Commands.Count;

        public void Clear()
        {
            m_Commands.Clear();
        }

        public void SetKeyword(ComputeShader computeShader, in LocalKeyword keyword, bool value)
        {
            LocalKeyword k = keyword;
            m_Commands.Add(() => computeShader.SetKeyword(k, value));
        }

        public void SetComputeIntParam(ComputeShader computeShader, string name, int val)
        {
            m_Commands.Add(() => computeShader.SetInt(name, val));
        }

        public void SetComputeBufferParam(ComputeShader computeShader, int kernelIndex, string name, GraphicsBuffer buffer)
        {
            m_Commands.Add(() => computeShader.SetBuffer(kernelIndex, name, buffer));
        }

        public void DispatchCompute(ComputeShader computeShader, int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ)
        {
            m_Commands.Add(() => computeShader.Dispatch(kernelIndex, threadGroupsX, threadGroupsY, threadGroupsZ));
        }

        internal void Execute()
        {
            foreach (Action a in m_Commands.ToArray())
            {
                a();
            }
        }
    }

    public struct ScriptableRenderContext
    {
    }

    public static class RenderPipelineManager
    {
        /// <summary>Raised by FrameDriver for each enabled camera after LateUpdate.</summary>
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

        internal static void RaiseEndCameraRendering(ScriptableRenderContext context, Camera camera)
        {
            endCameraRendering?.Invoke(context, camera);
        }

        internal static void Reset()
        {
            endCameraRendering = null;
        }
    }
}

namespace UnityEngine.XR
{
    public static class XRSettings
    {
        /// <summary>No headset: zero-sized eye textures.</summary>
        public static int eyeTextureWidth => 0;

        public static int eyeTextureHeight => 0;
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        /// <summary>
        /// This counts only the managed heap that the .NET garbage collector reports. Unity's
        /// figure is the memory Unity itself has allocated.
        /// </summary>
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
    }
}
