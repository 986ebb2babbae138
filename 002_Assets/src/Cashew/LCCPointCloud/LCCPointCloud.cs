/*
 * Streams a gridded point-cloud scene over HTTP and draws it as GPU point primitives. Load
 * registers an LCCObject under the hash of its path and starts DataLoader fetching the JSON meta
 * and then index.bin, whose records create one IndexNode per grid cell through
 * NodeManager.CreateNode. Each frame the singleton's Update calls NodeManager.Update, which first
 * requests each node's byte range (at most ten downloads at a time) and, once every node's data is
 * cached, redraws all nodes whenever a registered camera's transform has changed. Downloaded
 * splats are decoded off the main thread, copied into a GraphicsBuffer and drawn with the shared
 * Material; all registries are static, so the singleton must exist before Load is called.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using System.IO;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace DordaTra
{
    /// <summary>
    /// Its coroutines perform every download and its Update drives node scheduling;
    /// DontDestroyOnLoad keeps it alive across scene loads.
    /// </summary>
    public class LCCPointCloud : MonoBehaviour
    {
        #region LCCStructure
        /// <summary>
        /// Filled by JsonUtility, which maps JSON keys to fields by name, so field names must match
        /// the meta file's keys exactly.
        /// </summary>
        [Serializable]
        protected class LCCMeta
        {
            [Serializable]
            public class BoundingBox
            {
                /// <summary>
                /// Expected to hold at least three values (x, y, z); GetMetaCellSize and
                /// GetMetaBounds read indices 0 to 2 without checking the length.
                /// </summary>
                public float[] min;
                public float[] max;
            }
            public string version;      // file format version
            public string name;         // lcc name
            public string description;  // lcc description
            public string encoding;     // lcc binary data encoding set for the format
            public int totalSplats;               // total number of gaussian splats
            public int totalLevel;                 // total level of lod
            public float cellLengthX;              // grid size x
            public float cellLengthY;              // grid size y
            public int indexDataSize;        // index.bin structure size(in bytes)
            public int[] splats;           // splat number of each lod, sorted from far away to close
            public int[] offset;           // index.bin offset from lod0 to lod N in bytes, sorted from far away to close
            public int[] scale;            // resolution of each lod, sorted from far away to close
            public BoundingBox boundingBox;          // bounding box of the scene      
            /// <summary>
            /// Per-attribute value ranges; GetScaleInfo looks up the entry named "scale" and reads
            /// its first three min and max values.
            /// </summary>
            public CompressData[] attributes;
            [Serializable]
            public class CompressData
            {
                public string name;       // attribute name
                public float[] min;       // attribute minimum value
                public float[] max;       // attribute maximum value
            }
            /// <summary>
            /// Returns null when JsonUtility throws on malformed JSON, after logging the message;
            /// LoadingMeta checks for null and then skips the index download.
            /// </summary>
            public static LCCMeta FromJson(string content)
            {
                LCCMeta lccMeta = null;
                try
                {
                    lccMeta = UnityEngine.JsonUtility.FromJson<LCCMeta>(content);
                }
                catch (System.Exception exception)
                {
                    UnityEngine.Debug.LogError(exception.Message);
                }

                return lccMeta;
            }

            /// <summary>
            /// Returns the first attribute named exactly "scale" as (min, max) vectors, or two zero
            /// vectors when none matches; attributes must be non-null for the foreach.
            /// </summary>
            public (Vector3, Vector3) GetScaleInfo()
            {
                foreach (var attr in attributes)
                {
                    if (attr.name == "scale")
                    {
                        return (new Vector3(attr.min[0], attr.min[1], attr.min[2]), new Vector3(attr.max[0], attr.max[1], attr.max[2]));
                    }
                }
                return default((Vector3, Vector3));
            }
        }
        #endregion

        public enum ERenderMode
        {
            LCCGS,
            PointCloudColor,
            PointCloudRecolor
        }

        /// <summary>
        /// Set by Awake and cleared by OnDestroy; the static loaders start their coroutines on it,
        /// so Load refuses to run while it is null.
        /// </summary>
        private static LCCPointCloud m_instance;
        /// <summary>
        /// Registered as a render camera in Awake; must be assigned in the inspector because
        /// AddCamera reads its transform.
        /// </summary>
        [SerializeField] private Camera m_topCamera;
        public static LCCPointCloud Instance
        {
            get { return m_instance; }
        }

        /// <summary>
        /// Loaded objects keyed by the hash of their data path; nodes look up their owner here, and
        /// a node whose owner is missing is cleared by NodeManager.
        /// </summary>
        private static Dictionary<int, LCCObject> m_lccObjects = new Dictionary<int, LCCObject>();
        /// <summary>
        /// Cameras whose movement triggers a redraw; Rendering also switches their clear flags.
        /// </summary>
        private static List<Camera> m_renderCameras = new List<Camera>();
        /// <summary>
        /// Created once by LoadShader; stays null if the shader is not found, in which case
        /// NodeRender ends up with a null material and Render returns early.
        /// </summary>
        public static Material Material { get; private set; }

        /// <summary>
        /// Throws if an instance is already registered, so only the first component becomes the
        /// singleton and later ones abort before touching shared state.
        /// </summary>
        void Awake()
        {
            if(m_instance != null)
            {
                throw new System.Exception("存在多个LCCPointCloud!");
            }

            m_instance = this;
            LoadShader();
            DontDestroyOnLoad(gameObject);

            AddCamera(m_topCamera);
            Debug.Log("存在多个LCCPointCloud Start");
        }

        private void OnLCCObjectDestroy(LCCObject lccObj)
        {
            m_lccObjects.Remove(lccObj.LCCID);
        }

        /// <summary>
        /// Skips creation when the static material already exists; a missing shader logs an error
        /// and leaves Material null.
        /// </summary>
        private void LoadShader()
        {
            if(Material != null)
            {
                return;
            }

            Shader shader = Shader.Find("LCCPointCloud");
            if (shader == null)
            {
                Debug.LogError("point cloud shader not found");
                return;
            }

            if (shader != null && Material == null)
            {
                Material = new Material(shader);
                Material.enableInstancing = true;
            }
        }

        /// <summary>
        /// The id is dataPath.GetHashCode(), so loading the same path twice gives the same id and
        /// m_lccObjects.Add throws on the second call. Meta loading is a coroutine, so the object
        /// is returned before any node exists; nodes appear once the meta and index.bin have
        /// arrived.
        /// </summary>
        public static LCCObject Load(string dataPath)
        {
            if(m_instance == null)
            {
                Debug.LogError("Need LCCManager!!");
                return null;
            }

            int lccId = dataPath.GetHashCode();
            DataLoader.LoadMeta(lccId, dataPath);
            GameObject obj = new GameObject(dataPath);
            var pcObj = obj.AddComponent<LCCObject>();
            // The fixed -90 degree rotation about X and negative X scale live on this transform;
            // NodeRender passes its matrices to the shader, so every splat is drawn through them.
            pcObj.transform.Rotate(Vector3.right, -90f);
            pcObj.transform.localScale = new Vector3(-1, 1, 1);

            pcObj.Init(lccId, dataPath);
            // OnLCCDestroy unsubscribes and removes the entry, after which GetLCCObject returns
            // null and the object's nodes get cleared.
            pcObj.OnDestroyEvent += OnLCCDestroy;

            m_lccObjects.Add(lccId, pcObj);

            return pcObj;
        }

        private static void OnLCCDestroy(LCCObject lccObj)
        {
            lccObj.OnDestroyEvent -= OnLCCDestroy;
            m_lccObjects.Remove(lccObj.LCCID);
        }

        /// <summary>
        /// Returns null for unknown or removed ids; nodes treat null as the sign that their owner
        /// is gone.
        /// </summary>
        public static LCCObject GetLCCObject(int lccId)
        {
            LCCObject lccObj;
            if (m_lccObjects.TryGetValue(lccId, out lccObj))
            {
                return lccObj;
            }

            return null;
        }

        private void Update()
        {
            NodeManager.Update();
        }

        /// <summary>
        /// Only clears the static reference if it points to this component; the static node and
        /// cache dictionaries are left as they are.
        /// </summary>
        private void OnDestroy()
        {
            if(m_instance == this)
            {
                m_instance = null;
            }
        }

        /// <summary>
        /// Static download layer: tracks node ids in flight, caches decoded splats per node id and
        /// meta per lcc id; all its coroutines run on the LCCPointCloud singleton.
        /// </summary>
        protected class DataLoader
        {
            /// <summary>
            /// Decoded splats for one node; SplatCount equals Splats.Length.
            /// </summary>
            public class GSData
            {
                public int NodeId;
                public SplatData[] Splats;
                public int SplatCount;
            }

            /// <summary>
            /// Uploaded as-is to the GPU buffer: three floats then a uint, so Marshal.SizeOf gives
            /// a 16-byte stride and the shader's structure must use the same order.
            /// </summary>
            public struct SplatData
            {
                public Vector3 position;
                public uint color;
            }

            /// <summary>
            /// When ten downloads are in flight TryDownload refuses new ones; NodeManager.Update
            /// retries them on later frames.
            /// </summary>
            private const int MAX_DOWNLOADING_COUNT = 10;
            private static HashSet<int> m_downloadingNodes = new HashSet<int>();
            private static Dictionary<int, GSData> m_dataCaches = new Dictionary<int, GSData>();

            private static Dictionary<int, LCCMeta> m_metaCaches = new Dictionary<int, LCCMeta>();
            /// <summary>
            /// Stride in bytes of one splat record in the data file; LoadData reads only the first
            /// 16 bytes of each record. GetDimension also uses it as its starting side length.
            /// </summary>
            private const int SPLAT_NECCESSARY_EDATA_SIZE = 32;

            public static int DownloadingCount
            {
                get { return m_downloadingNodes.Count; }
            }

            public static bool IsDownloading(int nodeId)
            {
                return m_downloadingNodes.Contains(nodeId);
            }

            public static bool IsDataReady(int nodeId)
            {
                return m_dataCaches.ContainsKey(nodeId);
            }

            /// <summary>
            /// Returns false with no side effects if the node is cached, already downloading or the
            /// cap is reached; otherwise starts LoadData, whose first step marks the node as
            /// downloading before StartCoroutine returns.
            /// </summary>
            public static bool TryDownload(int nodeId, string path, long offset, int size, UnityAction onReady)
            {
                if (IsDataReady(nodeId) || IsDownloading(nodeId) || DownloadingCount >= MAX_DOWNLOADING_COUNT)
                {
                    return false;
                }

                LCCPointCloud.m_instance.StartCoroutine(LoadData(nodeId, path, offset, size, onReady));
                return true;
            }

            /// <summary>
            /// Returns true both when cached data was removed and when none was cached, so true
            /// means the cache no longer holds the node.
            /// </summary>
            public static bool TryClearData(int nodeId)
            {
                if (m_dataCaches.ContainsKey(nodeId))
                {
                    m_dataCaches.Remove(nodeId);
                    return true;
                }

                return !m_dataCaches.ContainsKey(nodeId);
            }

            public static GSData GetGSData(int nodeId)
            {
                if(m_dataCaches.ContainsKey(nodeId))
                {
                    return m_dataCaches[nodeId];
                }

                return null;
            }

            public static void LoadMeta(int lccId, string metaPath)
            {
                LCCPointCloud.m_instance.StartCoroutine(LoadingMeta(lccId, metaPath));
            }

            /// <summary>
            /// Uses a 30-second timeout, caches the meta under lccId and then waits for index.bin
            /// in the same directory; a failed request or bad JSON only logs, so that object never
            /// gets nodes.
            /// </summary>
            private static IEnumerator LoadingMeta(int lccId, string metaPath)
            {
                var request = UnityWebRequest.Get(metaPath);
                request.timeout = 30;
                yield return request.SendWebRequest();
                if (request.result == UnityWebRequest.Result.Success)
                {
                    LCCMeta meta = LCCMeta.FromJson(request.downloadHandler.text);
                    if(meta != null)
                    {
                        m_metaCaches.Add(lccId, meta);
                        string dirPath = Path.GetDirectoryName(metaPath);


                        yield return LoadingIndex(lccId, dirPath + "/index.bin");
                    }
                }
                else
                {
                    Debug.LogError($"{request.error}");
                }
                request.Dispose();
            }

            /// <summary>
            /// index.bin is a run of cell records in BitConverter's byte order: two Int16 grid
            /// coordinates, then for each of meta.totalLevel LODs an Int32 splat count, Int64 byte
            /// offset and Int32 byte size, so 4 + 16 × totalLevel bytes per record. With totalLevel
            /// 3, records are 52 bytes and the loop reads bytes 0–51, 52–103 and so on until offset
            /// reaches the end. The meta must already be cached under lccId.
            /// </summary>
            private static IEnumerator LoadingIndex(int lccId, string indexBinPath)
            {
                var request = UnityWebRequest.Get(indexBinPath);
                yield return request.SendWebRequest();
                if (request.result == UnityWebRequest.Result.Success)
                {
                    if(request.downloadHandler?.data != null)
                    {
                        Debug.Log(indexBinPath + " loaded");
                        byte[] data = request.downloadHandler.data;
                        LCCMeta meta = m_metaCaches[lccId];
                        int offset = 0;
                        do
                        {
                            short x = BitConverter.ToInt16(data, offset);
                            offset += 2;
                            short y = BitConverter.ToInt16(data, offset);
                            offset += 2;
                            for (int lod = 0; lod < meta.totalLevel; lod++)
                            {
                                int splatCount = BitConverter.ToInt32(data, offset);
                                offset += 4;
                                long splatOffset = BitConverter.ToInt64(data, offset);
                                offset += 8;
                                int splatSize = BitConverter.ToInt32(data, offset);
                                offset += 4;

                                // Higher LOD entries are parsed only to advance the offset; only
                                // LOD 0 becomes a node.
                                if (lod == 0)
                                {
                                    LCCPointCloud.NodeManager.CreateNode(lccId, x, y, lod, splatCount, splatOffset, splatSize);
                                    Debug.Log($"node: index:{x}, {y} ponts:{splatCount} offset:{splatOffset} size:{splatSize} lod:{lod}");
                                }
                            }
                        }
                        while (offset <= data.Length - 1);
                    }
                }
            }

            /// <summary>
            /// Returns (cellLengthX, cellLengthY, bounding box height along z), or the zero vector
            /// while the meta has not arrived.
            /// </summary>
            public static Vector3 GetMetaCellSize(int lccId)
            {
                LCCMeta meta;
                if(m_metaCaches.TryGetValue(lccId, out meta))
                {
                    Vector3 bbmin = new Vector3(meta.boundingBox.min[0], meta.boundingBox.min[1], meta.boundingBox.min[2]);
                    Vector3 bbmax = new Vector3(meta.boundingBox.max[0], meta.boundingBox.max[1], meta.boundingBox.max[2]);
                    return new Vector3(meta.cellLengthX, meta.cellLengthY, bbmax.z - bbmin.z);
                }
                return Vector3.zero;
            }

            /// <summary>
            /// Centre is min + size / 2: min (0,0,0) and max (10,4,2) give a box centred at (5,2,1)
            /// with size (10,4,2). Returns empty Bounds while the meta is not cached.
            /// </summary>
            public static Bounds GetMetaBounds(int lccId)
            {
                LCCMeta meta;
                if (m_metaCaches.TryGetValue(lccId, out meta))
                {
                    Vector3 bbmin = new Vector3(meta.boundingBox.min[0], meta.boundingBox.min[1], meta.boundingBox.min[2]);
                    Vector3 bbmax = new Vector3(meta.boundingBox.max[0], meta.boundingBox.max[1], meta.boundingBox.max[2]);
                    Vector3 size = bbmax - bbmin;
                    return new Bounds(bbmin + size / 2, size);
                }
                return new Bounds();
            }

            public static (Vector3, Vector3) GetMetaScale(int lccId)
            {
                LCCMeta meta;
                if (m_metaCaches.TryGetValue(lccId, out meta))
                {
                    return meta.GetScaleInfo();
                }
                return default((Vector3, Vector3));
            }

            /// <summary>
            /// Starting at 32×32, doubles the shorter side (y on ties) until the area covers
            /// splatCount: for 3000 splats, 32×32=1024, then 32×64=2048, then 64×64=4096.
            /// </summary>
            private static Vector2Int GetDimension(int splatCount)
            {
                Vector2Int dim = new Vector2Int(SPLAT_NECCESSARY_EDATA_SIZE, SPLAT_NECCESSARY_EDATA_SIZE);
                while (dim.x * dim.y < splatCount)
                {
                    if (dim.x >= dim.y)
                    {
                        dim.y *= 2;
                    }
                    else
                    {
                        dim.x *= 2;
                    }
                }
                return dim;
            }

            /// <summary>
            /// Requests bytes offset to offset+size-1 with an HTTP Range header whose end is
            /// inclusive, so size 64 at offset 128 asks for bytes=128-191. Decodes on a thread-pool
            /// task, then one frame later caches the result and calls onReady.
            /// </summary>
            private static IEnumerator LoadData(int nodeId, string fullPath, long offset, int size, UnityAction onReady)
            {
                bool isDataReady = false;
                m_downloadingNodes.Add(nodeId);
                // The count from index.bin is treated as an upper bound and clamped below to what
                // the response actually holds.
                int splatCount = NodeManager.GetNodeSplatCount(nodeId);

                UnityWebRequest request = UnityWebRequest.Get(fullPath);
                request.timeout = 30;
                string range = $"bytes={offset}-{offset+size-1}";
                request.SetRequestHeader("Range", range);

                yield return request.SendWebRequest();

                var gsData = (GSData)null;

                // On failure the id leaves the downloading set with nothing cached, so
                // NodeManager.Update requests the node again on a later frame.
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogError("Error sending BackEnd request error(" + fullPath + "): " + request.error);
                    m_downloadingNodes.Remove(nodeId);
                }
                else
                {
                    byte[] rawData = request.downloadHandler.data;
                    // Counts whole 32-byte records: a 1000-byte response holds 31, so an index
                    // count of 40 is cut to 31; a null body gives zero splats.
                    int availableCount = (rawData != null ? rawData.Length : 0) / SPLAT_NECCESSARY_EDATA_SIZE;
                    splatCount = Math.Max(0, Math.Min(splatCount, availableCount));
                    gsData = new GSData() { NodeId = nodeId, Splats = new SplatData[splatCount], SplatCount = splatCount };
                    // Runs off the main thread and touches only rawData and the new array, no
                    // Unity API; each record gives position floats at bytes 0, 4 and 8 and a
                    // packed colour uint at byte 12.
                    Task task = Task.Run(() => { 
                        int SPLAT_BUFFER_EDATA_SIZE = SPLAT_NECCESSARY_EDATA_SIZE;
                        for (int i = 0; i < splatCount; i++)
                        {
                            gsData.Splats[i].position.x = BitConverter.ToSingle(rawData, i * SPLAT_BUFFER_EDATA_SIZE);
                            gsData.Splats[i].position.y = BitConverter.ToSingle(rawData, i * SPLAT_BUFFER_EDATA_SIZE + 4);
                            gsData.Splats[i].position.z = BitConverter.ToSingle(rawData, i * SPLAT_BUFFER_EDATA_SIZE + 8);
                            gsData.Splats[i].color = BitConverter.ToUInt32(rawData, i * SPLAT_BUFFER_EDATA_SIZE + 12);
                        }
                    });

                    // WaitUntil re-checks the task once per frame, so the coroutine resumes on the
                    // main thread.
                    yield return new WaitUntil(() => task.IsCompleted);
                    isDataReady = true;
                }

                request.Dispose();

                // The cache entry is added before the id leaves the downloading set, so the node
                // is never reported as neither downloading nor ready, and TryDownload cannot start
                // it twice.
                if (isDataReady)
                {
                    yield return null;
                    m_dataCaches.Add(nodeId, gsData);
                    m_downloadingNodes.Remove(nodeId);
                    onReady.Invoke();
                }
            }
        }

        /// <summary>
        /// Static registry of grid nodes from all loaded objects, keyed by node id. Update runs in
        /// two phases: while some node's data is missing it keeps requesting downloads; once all
        /// are cached it redraws every node after a camera move.
        /// </summary>
        protected class NodeManager
        {
            protected class IndexNode
            {
                /// <summary>
                /// GPU side of one node: owns the GraphicsBuffer built from the cached splats and
                /// the RenderParams used to draw them.
                /// </summary>
                protected class NodeRender
                {
                    private int m_nodeId;
                    private int m_lccId;
                    private int m_splatCount;
                    private GraphicsBuffer m_gsBuffer;
                    private RenderParams m_renderParams;
                    public bool isReady { get; private set; }
                    /// <summary>
                    /// Shared by all NodeRender instances and copied from LCCPointCloud.Material
                    /// the first time any node builds its data.
                    /// </summary>
                    public static Material material { get; private set; }

                    public NodeRender(int nodeId, int lccId, int splatCount)
                    {
                        m_nodeId = nodeId;
                        m_lccId = lccId;
                        m_splatCount = splatCount;
                        isReady = false;
                    }

                    private void BuildMaterial()
                    {
                        if (material == null)
                        {
                            material = LCCPointCloud.Material;
                        }
                    }

                    /// <summary>
                    /// World bounds are a fixed 20000-unit cube at the origin rather than this
                    /// node's extent. _ColorSpace is 0 in gamma projects and 1 in linear ones.
                    /// _SplatCount comes from m_splatCount, so BuildData updates that field first.
                    /// </summary>
                    private void BuildRenderParams(DataLoader.GSData gsData)
                    {
                        m_renderParams = new RenderParams(material);
                        m_renderParams.matProps = new MaterialPropertyBlock();
                        m_renderParams.worldBounds = new Bounds(Vector3.zero, new Vector3(20000, 20000, 20000));
                        m_renderParams.matProps.SetInteger("_ColorSpace", QualitySettings.activeColorSpace == ColorSpace.Gamma ? 0 : 1);
                        m_renderParams.matProps.SetInteger("_SplatCount", m_splatCount);
                    }

                    /// <summary>
                    /// Does nothing if the cache has no entry for the node. A node with zero splats
                    /// is still marked ready, but no buffer is created or bound.
                    /// </summary>
                    public void BuildData()
                    {
                        var gsData = DataLoader.GetGSData(m_nodeId);
                        if(gsData != null)
                        {
                            m_splatCount = gsData.SplatCount;
                            BuildMaterial();
                            BuildRenderParams(gsData);

                            if(m_splatCount > 0)
                            {
                                int dataSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(DataLoader.SplatData));
                                m_gsBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, m_splatCount, dataSize);
                                m_gsBuffer.SetData(gsData.Splats);
                                m_renderParams.matProps.SetBuffer("_SplatDataBuff", m_gsBuffer);
                            }
                            isReady = true;
                        }
                    }

                    /// <summary>
                    /// Releases the GPU buffer and marks the render not ready; BuildData can
                    /// rebuild both once the data is cached again.
                    /// </summary>
                    public void Dispose()
                    {
                        isReady = false;
                        if (m_gsBuffer != null)
                        {
                            m_gsBuffer.Dispose();
                            m_gsBuffer = null;
                        }
                    }

                    /// <summary>
                    /// Reads the owner's transform on every call, so moving the LCCObject moves the
                    /// cloud. Draws m_splatCount instances of a single point with no vertex data,
                    /// so the shader reads each splat from _SplatDataBuff.
                    /// </summary>
                    public void Render()
                    {
                        if (!isReady || m_renderParams.material == null)
                        {
                            return;
                        }

                        var lccObj = LCCPointCloud.GetLCCObject(m_lccId);
                        if(lccObj == null)
                        {
                            return;
                        }

                        Transform objTrans = lccObj.transform;
                        m_renderParams.matProps.SetMatrix("_MatrixObjectToWorld", objTrans.localToWorldMatrix);
                        m_renderParams.matProps.SetMatrix("_MatrixWorldToObject", objTrans.worldToLocalMatrix);
                        Graphics.RenderPrimitives(m_renderParams, MeshTopology.Points, 1, m_splatCount);
                    }
                }

                /// <summary>
                /// Byte range of this cell's LOD 0 splats in the data file, taken from index.bin.
                /// </summary>
                private long m_dataOffset;
                private int m_dataSize;
                private bool m_destroyed;
                private int m_lccId;

                public string Name { get; private set; }              // name
                public int x { get; private set; }
                public int y { get; private set; }
                public int SplatCount { get; private set; }
                public int NodeID { get; private set; }
                public bool IsDownloading
                {
                    get { return DataLoader.IsDownloading(NodeID); }
                }
                public bool isDataReady
                {
                    get { return DataLoader.IsDataReady(NodeID); }
                }

                public int LCCID
                {
                    get { return m_lccId; }
                }

                NodeRender m_render;
                Texture2D m_transformTexture;
                Texture2D m_scaleTexture;

                public IndexNode(int lccId, int x, int y, int points, long offset, int size)
                {
                    // This id keys both NodeManager.m_nodes and DataLoader's download set and data
                    // cache.
                    NodeID = UnityEngine.Random.Range(0, int.MaxValue);
                    this.x = x;
                    this.y = y;
                    m_dataOffset = offset;
                    m_dataSize = size;
                    SplatCount = points;
                    m_lccId = lccId;
                    // Cell (3, -2) at offset 4096 is named "3_-2_4096".
                    Name = $"{x}_{y}_{offset}";
                    m_destroyed = false;
                }

                /// <summary>
                /// Uses the owner's NeccessaryDataPath as the URL; with no owner nothing is
                /// requested and RemoveDestroyedNodes later drops the node. TryDownload may refuse
                /// when the cap is reached, and Update calls again next frame. The callback creates
                /// the NodeRender on first use and rebuilds its GPU data after each completed
                /// download.
                /// </summary>
                public void RequestData()
                {
                    if(IsDownloading || m_destroyed)
                    {
                        return;
                    }

                    LCCObject lccObj = LCCPointCloud.GetLCCObject(m_lccId);
                    if(lccObj != null)
                    {
                        string path = lccObj.NeccessaryDataPath;
                        DataLoader.TryDownload(NodeID, path, m_dataOffset, m_dataSize, () => {
                            if(m_render == null)
                            {
                                m_render = new NodeRender(NodeID, LCCID, SplatCount);
                            }
                            m_render.BuildData();
                        });
                    }
                }

                /// <summary>
                /// Returns false while the cached data or GPU buffer is missing; Rendering keeps
                /// looping until every node returns true.
                /// </summary>
                public bool TryRender()
                {
                    if(!isDataReady || m_render == null || m_destroyed ||!m_render.isReady)
                    {
                        return false;
                    }
                    m_render.Render();
                    return true;
                }

                /// <summary>
                /// Refuses while a download is in flight, so a download finishing later cannot
                /// recreate cached data and a GPU buffer for a node being removed.
                /// </summary>
                public bool TryClearData()
                {
                    if(IsDownloading)
                    {
                        return false;
                    }

                    if(DataLoader.TryClearData(NodeID))
                    {
                        if(m_render != null)
                        {
                            m_render.Dispose();
                        }

                        return true;
                    }

                    return false;
                }
            }

            /// <summary>
            /// Ordered list plus a hash set for quick duplicate checks; length and SplatCount are
            /// running totals kept by Add and reset by Clear.
            /// </summary>
            protected class NodeCollection
            {
                HashSet<IndexNode> query = new HashSet<IndexNode>();
                public List<IndexNode> all = new List<IndexNode>();
                public int length { get; private set; }
                public int SplatCount { get; private set; }

                public NodeCollection()
                {
                    length = 0;
                    SplatCount = 0;
                }

                public void Add(IndexNode node)
                {
                    if (query.Contains(node))
                    {
                        return;
                    }

                    all.Add(node);
                    query.Add(node);
                    SplatCount += node.SplatCount;
                    length++;
                }

                /// <summary>
                /// Re-sorts only the list; the set and the totals stay the same.
                /// </summary>
                public void OrderByDescending(Func<IndexNode, int> compare)
                {
                    all = all.OrderByDescending(compare).ToList();
                }

                public void ForEach(UnityAction<IndexNode> handler)
                {
                    foreach (var item in all)
                    {
                        handler?.Invoke(item);
                    }
                }

                public bool Contains(IndexNode node)
                {
                    return query.Contains(node);
                }

                public void Clear()
                {
                    all.Clear();
                    query.Clear();
                    length = 0;
                    SplatCount = 0;
                }
            }

            /// <summary>
            /// Orders larger values first.
            /// </summary>
            protected class DepthComparer : Comparer<int>
            {
                public override int Compare(int x, int y)
                {
                    return y - x;
                }
            }

            static Dictionary<int, IndexNode> m_nodes = new Dictionary<int, IndexNode>();
            /// <summary>
            /// Reset by CreateNode, so nodes added by a later Load put Update back into the
            /// download phase.
            /// </summary>
            static bool m_allNodeReady = false;
            /// <summary>
            /// Set when a camera has moved; cleared only when a Rendering pass finishes.
            /// </summary>
            static bool m_viewDirty = false;
            /// <summary>
            /// Keeps a second Rendering coroutine from starting while one is running.
            /// </summary>
            static bool m_rendering = false;

            public static void CreateNode(int lccId, short x, short y, int lod, int points, long offset, int size)
            {
                var node = new IndexNode(lccId, x, y, points, offset, size);
                m_nodes.Add(node.NodeID, node);
                m_allNodeReady = false;
            }

            public static int GetNodeSplatCount(int id)
            {
                IndexNode node;
                if(m_nodes.TryGetValue(id, out node))
                {
                    return node.SplatCount;
                }
                return 0;
            }

            /// <summary>
            /// Returns -1 for an unknown node id.
            /// </summary>
            public static int GetLCCIdOfNode(int id)
            {
                IndexNode node;
                if (m_nodes.TryGetValue(id, out node))
                {
                    return node.LCCID;
                }
                return -1;
            }

            /// <summary>
            /// Collects ids first because removing from a Dictionary during enumeration throws. A
            /// node whose owner is gone stays until TryClearData succeeds, that is, until its
            /// download has finished.
            /// </summary>
            private static void RemoveDestroyedNodes()
            {
                List<int> removed = null;
                foreach (var keyValue in m_nodes)
                {
                    if (LCCPointCloud.GetLCCObject(keyValue.Value.LCCID) == null && keyValue.Value.TryClearData())
                    {
                        if (removed == null)
                        {
                            removed = new List<int>();
                        }
                        removed.Add(keyValue.Key);
                    }
                }

                if (removed != null)
                {
                    foreach (int id in removed)
                    {
                        m_nodes.Remove(id);
                    }
                }
            }

            public static void Update()
            {
                RemoveDestroyedNodes();
                if(m_nodes.Count == 0)
                {
                    return;
                }

                // Download phase: any node without cached data that is not downloading is
                // requested again, and the phase ends only on a pass in which every node is ready.
                if (!m_allNodeReady)
                {
                    bool allReady = true;
                    foreach (var keyValue in m_nodes)
                    {
                        IndexNode node = keyValue.Value;
                        if (!node.isDataReady)
                        {
                            if(!node.IsDownloading)
                            {
                                node.RequestData();
                            }
                            allReady = false;
                        }
                    }
                    m_allNodeReady = allReady;
                }
                else
                {
                    // Unity sets hasChanged on any transform change and never clears it, so it is
                    // reset here. Only the first changed camera is reset before the break; the
                    // others keep their flag and trigger another pass later.
                    if (!m_viewDirty)
                    {
                        bool updated = false;
                        foreach (var cmr in m_renderCameras)
                        {
                            if (cmr.transform.hasChanged)
                            {
                                cmr.transform.hasChanged = false;
                                updated = true;
                                break;
                            }
                        }
                        m_viewDirty = updated;
                    }

                    // Needs the singleton, which runs the coroutine; the callback clears both
                    // flags so the next camera move can start a new pass.
                    if (m_viewDirty && !m_rendering && m_renderCameras.Count > 0)
                    {
                        m_rendering = true;
                        LCCPointCloud.Instance.StartCoroutine(Rendering(() => {
                            m_rendering = false;
                            m_viewDirty = false;
                        }));
                    }
                }
            }

            /// <summary>
            /// Clears each camera to black for one frame, then stops clearing, so points drawn in
            /// the following frames land on the existing image rather than a cleared one. All nodes
            /// are redrawn every frame until each TryRender succeeds, then one more frame passes
            /// before onFinish.
            /// </summary>
            private static IEnumerator Rendering(UnityAction onFinish)
            {
                foreach (var cmr in m_renderCameras)
                {
                    cmr.clearFlags = CameraClearFlags.SolidColor;
                    cmr.backgroundColor = Color.black;
                }

                yield return null;

                foreach (var cmr in m_renderCameras)
                {
                    cmr.clearFlags = CameraClearFlags.Nothing;
                }

                var success = false;

                while (!success)
                {
                    success = true;
                    foreach (var keyValue in m_nodes)
                    {
                        if(!keyValue.Value.TryRender())
                        {
                            success = false;
                        }
                    }
                    yield return null;
                }

                yield return null;
                onFinish.Invoke();
            }
        }

        /// <summary>
        /// Marks the transform changed so the first view check after all data is ready starts a
        /// render; the list does not reject the same camera added twice.
        /// </summary>
        public static void AddCamera(Camera cmr)
        {
            cmr.transform.hasChanged = true;
            m_renderCameras.Add(cmr);
        }
    }
}
