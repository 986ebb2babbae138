/*
 * Drives a splat-based scene renderer inside Unity. LoadFile sets up the source and rendering in a
 * fixed order, then registers the renderer with RenderSystem. From then on, RenderFrame runs once
 * per camera frame: it refreshes projection and focal data and renders through RenderCamera.
 * DispatchSort walks the node hierarchy, swaps in node queues produced elsewhere under
 * PendingLock, and draws an instanced overlay whose splats are depth-ordered on the CPU by
 * BuildEnvSort. Clip, depth-write and focal settings go either straight into this class's
 * RenderParams when FrustumDisabled is true, or to NodeManager otherwise.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.XR;

using Unity.Mathematics;
using UnityEngine.Rendering;

namespace RensaVia
{
    public partial class Renderer
    {
        LCCManager splatManager;
        AssetBundle shaderBundle = null;
        Shader mainShader = null;
        Shader envShader = null;
        Shader pointsShader = null;
        ComputeShader distSorterCompute = null;
        ComputeShader gpuSorterCompute = null;
        ComputeShader dx11SorterCompute = null;
        ComputeShader bitonicSorterCompute = null;

        Dx11Sorter dx11Sorter;
        Dx11Sorter.Args dx11SortArgs;
        GpuSorter gpuSorter = null;
        GpuSorter.Args SorterArgs;
        BitonicSorter Sorter = null;
        CommandBuffer PendingCommands = null;
        /// <summary>
        /// Unused in this part of the class; kept as a constant so any texture sizing derived from
        /// it stays compile-time fixed.
        /// </summary>
        const int TextureSize = 1024;

        Transform rootTransform = null;

        bool IsEnabled = false;
        bool IsHighlightForced = false;
        bool ForceTraversal = false;

        NodeManager nodeManager;
        ColliderManager Colliders;
        DataLoader Loader;

        RenderParams mainRenderParams;
        RenderParams PointRenderParams;
        Material ClipMaterial;

        RenderParams AuxRenderParams;
        Material envMaterial;

        GraphicsBuffer CurrentBuffer;
        GraphicsBuffer SplatPositionBuffer;
        GraphicsBuffer SplatColorBuffer;
        GraphicsBuffer SplatScaleBuffer;
        GraphicsBuffer SplatRotationBuffer;
        GraphicsBuffer SortKeyBuffer;
        GraphicsBuffer SortIndexBuffer;

        bool IsOverlayVisible = false;

        int OverlayInstanceCount;
        bool VfxWasActive = false;

        /// <summary>
        /// Maps each camera to its own GraphicsBuffer, so per-camera GPU state is not shared when
        /// several cameras render this object.
        /// </summary>
        Dictionary<Camera, GraphicsBuffer> CameraBuffers;

        int BufferCount = 0;

        NativeArray<byte> PendingPositions;
        NativeArray<byte> PendingAuxPayload;
        IRenderHandler renderHandler;

        float PointSize;
        Camera ActiveCamera = null;
        int lastPixelWidth = 0;

        AbstractTraversal Traversal;
        DataAssemblyThread AssemblyThread;
        AbstractDataLoad ActiveLoad;
        DataCacheThread cacheThread;

        /// <summary>
        /// Set elsewhere once a new node queue is ready in RetiredNodes; DispatchSort reads and
        /// clears it under PendingLock.
        /// </summary>
        bool HasPendingData = false;

        Vector3 BoundsMax;
        Vector3 BoundsMin;
        /// <summary>
        /// When true, this class writes shader state into mainRenderParams, PointRenderParams and
        /// AuxRenderParams itself. When false, NodeManager receives the same settings (see
        /// SetZDepth, SetClip, UpdateFocal and RefreshShading). Initialize resets it to false.
        /// </summary>
        bool FrustumDisabled = false;

        ClipType CurrentClipType;
        ClipKind HighlightType;
        SourceType SourceFormat;
        string SourcePath;
        Action LoadCompleted = null;
        /// <summary>
        /// GPU-ready projection matrix. ApplyProjection refreshes it only while the application is
        /// playing.
        /// </summary>
        Matrix4x4 ClipMatrix;

        /// <summary>
        /// PendingNodes is the queue in use for drawing. RetiredNodes holds the next one, which
        /// DispatchSort takes over whole by reference swap rather than by copying elements.
        /// </summary>
        Queue<PathNode> PendingNodes;
        Queue<PathNode> RetiredNodes;

        int queuedCount;

        Vector3 cameraPosition;
        Vector3 CameraLocalForward;

        Plane[] FrustumPlanes;
        Barrier[] CullPlanes;

        Vector3 PlaneNormal;
        Vector3 PlanePoint;
        Vector3 LocalPlaneNormal;
        Vector3 LocalPlanePoint;

        Action<float> onFocalChanged = null;
        Matrix4x4 NodeTransform;

        Action OnComplete = null;

        bool IsCameraChanged = false;
        Texture2D DefaultTexture = null;
        bool ColliderCullingEnabled = false;
        Matrix4x4 inverseViewMatrix;

        bool NeedsSync = false;
        float VfxElapsed = 0.0f;
        float VfxIntensity = 0.0f;

        int frameIndex = 0;

        long VfxStartTick = 0;
        long totalBytes = 0;

        GraphicsBuffer SplatMeanBuffer;
        GraphicsBuffer SplatCovarianceBuffer;
        GraphicsBuffer SplatShBuffer;

        Texture2DArray AuxTextureArray;

        GraphicsBuffer ClipBuffer;
        GraphicsBuffer ClipDataBuffer;
        GraphicsBuffer MixDataBuffer;

        Texture2DArray ClipTextureArray;

        CollisionMode collisionMode;
        bool HasSplatCount;
        Matrix4x4 gpuViewMatrix;

        #region
        /// <summary>
        /// Native entry points that take a source path and a destination path as UTF-16 strings and
        /// return an int status.
        /// </summary>
        [DllImport("ClipConverter", EntryPoint = "ClipConvert", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        static extern int ClipConvert(string sourcePath, string destPath);

        [DllImport("plyconverter", EntryPoint = "plyConvert", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        static extern int PlyConvert(string sourcePath, string destPath);
        #endregion

        /// <summary>
        /// Returns at once while disabled. On a camera switch, IsCameraChanged stays true for the
        /// whole of SetActiveCamera and RenderCamera, so code that runs inside them can tell a
        /// first frame for a new camera apart from a repeat frame. Only repeat frames go through
        /// UpdateFocal.
        /// </summary>
        internal void RenderFrame(FrameContext context, Camera camera)
        {
            if (!IsEnabled)
                return;

            if (ActiveCamera != camera)
            {
                IsCameraChanged = true;
                SetActiveCamera(camera);
                RenderCamera(context);
                IsCameraChanged = false;
            }
            else
            {
                UpdateFocal();
                RenderCamera(context);
            }
            // Time uniforms are pushed after rendering, and only while NeedsSync is set.
            if (NeedsSync)
                UpdateTimeUniforms();
        }

        /// <summary>
        /// Builds the overlay buffers from NodeManager.CurrentNode and orders its splats by
        /// distance on the CPU. With no current node the overlay is simply hidden. It needs
        /// ActiveCamera and rootTransform, so it must run after SetActiveCamera.
        /// </summary>
        private void BuildEnvSort()
        {
            DistanceSortState sortState = new DistanceSortState();
            sortState.owner = this;
            if (nodeManager.CurrentNode != null)
            {
                OverlayInstanceCount = nodeManager.CurrentNode.splatCount;
                // buffer size
                SortKeyBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Raw, OverlayInstanceCount, 32) { name = "envSplatData" };
                // Raw buffer of splatCount elements at 32 bytes each, filled straight from
                // rawSplatData.
                SortKeyBuffer.SetData(nodeManager.CurrentNode.rawSplatData);

                // Spherical-harmonic data is uploaded only when NodeManager has it enabled. Its
                // stride is Config.TileSize bytes per splat.
                if (nodeManager.ShEnabled)
                {
                    SortIndexBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Raw, nodeManager.CurrentNode.splatCount, Config.TileSize) { name = "envSplatSH" };
                    SortIndexBuffer.SetData(nodeManager.CurrentNode.shCoefficients);
                    AuxRenderParams.matProps.SetBuffer(ShaderProps.PropertyId06, SortIndexBuffer);
                }

                AuxRenderParams.matProps.SetBuffer(ShaderProps.PropertyId05, SortKeyBuffer);
                AuxRenderParams.matProps.SetInt(ShaderProps.PropertyId07, OverlayInstanceCount);

                //camera local position
                Vector3 gcp = ActiveCamera.transform.position;

                // The camera is moved into the root's local space so distances are measured in the
                // same frame as the splat positions.
                sortState._camPosL = rootTransform.worldToLocalMatrix.MultiplyPoint(gcp);

                sortState._sortIndex = new uint[OverlayInstanceCount];
                sortState._sortDistance = new uint[OverlayInstanceCount];

                //calc distance, sort in cpu
                Parallel.For(0, OverlayInstanceCount, sortState.ComputeSortKey);

                // Array.Sort with two arrays sorts the distance keys in ascending order and moves
                // each index with its key. For keys {30,10,20} with indices {0,1,2}, the result is
                // indices {1,2,0}.
                Array.Sort(sortState._sortDistance, sortState._sortIndex);

                // The sorted index list is what the overlay shader reads to draw splats in that
                // order.
                SplatRotationBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, OverlayInstanceCount, sizeof(uint)) { name = "envSortIndices" };
                SplatRotationBuffer.SetData(sortState._sortIndex);
                AuxRenderParams.matProps.SetBuffer(ShaderProps.PropertyId02, SplatRotationBuffer);

                IsOverlayVisible = true;
            }
            else
                IsOverlayVisible = false;
        }

        /// <summary>
        /// Picks the shared render-queue value from one of two Config values depending on _zwrite.
        /// With FrustumDisabled, the main material gets the flag (1 or 0), a second int (8 or 4)
        /// and the queue. Otherwise NodeManager handles it.
        /// </summary>
        public void SetZDepth(bool _zwrite)
        {
            if (_zwrite)
                Config.ServerPortPrimary = Config.ReconnectDelayMs;
            else
                Config.ServerPortPrimary = Config.DefaultPort;

            if (FrustumDisabled)
            {
                mainRenderParams.material.SetInt(ShaderProps.PropertyId23, _zwrite ? 1 : 0);
                mainRenderParams.material.SetInt(ShaderProps.PropertyId24, _zwrite ? 8 : 4);
                mainRenderParams.material.renderQueue = Config.ServerPortPrimary;
            }
            else
                nodeManager.SetCullingEnabled(_zwrite);

            // The overlay queue is kept one below the main queue, so Unity draws it just before
            // the main splats.
            AuxRenderParams.material.renderQueue = Config.ServerPortPrimary - 1;
        }

        internal void SetRenderHandler(IRenderHandler handler)
        {
            renderHandler = handler;
        }

        /// <summary>
        /// Returns -1 when Config.ForceLowQuality is off, 1 for a null or empty list, 2 when there
        /// are more than Config.MaxByteValue entries, 3 when no entry uses OperationMode.Minus, and
        /// 0 on success.
        /// </summary>
        public int SetClip(List<Data3D> _3Ds)
        {
            if (!Config.ForceLowQuality)
                return -1;

            if (_3Ds == null || _3Ds.Count < 1)
            {
                Debug.LogError("Clip 3D structure can not be null or 3D list count can not less than 1 ! ");
                return 1;
            }

            if (_3Ds.Count > Config.MaxByteValue)
            {
                Debug.LogError(string.Format("Clip 3D list count can not greater than {0} ! ", Config.MaxByteValue));
                return 2;
            }

            int clipCount = _3Ds.Count;

            // At least one Minus entry is required. Example: three entries with two Minus gives a
            // count of 2 and passes, while three non-Minus entries return 3.
            int validCirleCount = 0;
            for (int i = 0; i < clipCount; i++)
            {
                if (_3Ds[i].operation == OperationMode.Minus)
                    validCirleCount++;
            }

            if (validCirleCount == 0)
            {
                Debug.LogError("Clip 3D geometry count can not be 0 ! ");
                return 3;
            }

            //First clip mode and then assign value to GPU buffer 

            ClipData[] clip3Ds = new ClipData[clipCount];
            for (int i = 0; i < clipCount; i++)
            {
                // Weight is +1 for Minus and -1 for any other operation. Size is 1 for normal, 0
                // for invert and -1 for any other mode. Every entry stores the total clip count in
                // Index, not its own position.
                clip3Ds[i].Weight = _3Ds[i].operation == OperationMode.Minus ? 1.0f : -1.0f;
                clip3Ds[i].Size = _3Ds[i].mode == SelectMode.normal ? 1.0f : _3Ds[i].mode == SelectMode.invert ? 0.0f : -1.0f;
                clip3Ds[i].Shape = _3Ds[i].type;

                clip3Ds[i].Transform = _3Ds[i].invMat;
                clip3Ds[i].Index = clipCount;
            }

            // Once set here, HasSplatCount stays true until QuitClipMode clears it.
            if (Config.EnableDebugOverlay)
                HasSplatCount = true;

            // Keywords are switched only on a change of clip type. If the type is already Data3D,
            // the current _CLIP3D/_CLIPAEC choice is left as it is.
            if (CurrentClipType != ClipType.Data3D)
            {
                Shader.DisableKeyword(@"_CLIPPLANE");
                Shader.DisableKeyword(@"_CMIX");
                Shader.DisableKeyword(@"_CNULL");
                Shader.DisableKeyword(@"_CLIP2D");
                if (HasSplatCount)
                {
                    Shader.DisableKeyword(@"_CLIP3D");
                    Shader.EnableKeyword(@"_CLIPAEC");
                }
                else
                {
                    Shader.EnableKeyword(@"_CLIP3D");
                    Shader.DisableKeyword(@"_CLIPAEC");
                }
                CurrentClipType = ClipType.Data3D;
            }

            if (FrustumDisabled)
            {
                // The buffer is rebuilt on each call because the clip count can change. Its
                // 80-byte stride has to match the memory layout of ClipData for SetData to upload
                // the array element by element.
                ClipBuffer?.Dispose();
                ClipBuffer = null;

                ClipBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, clipCount, 80);
                ClipBuffer.SetData(clip3Ds);
                mainRenderParams.matProps.SetBuffer(ShaderProps.PropertyId26, ClipBuffer);
                // The main and point materials share one buffer, so both clip the same volumes.
                PointRenderParams.matProps.SetBuffer(ShaderProps.PropertyId26, ClipBuffer);
            }
            else
                nodeManager.SortLodRecords(ref clip3Ds, clipCount);

            return 0;
        }

        /// <summary>
        /// Returns false when no colliders are loaded. Otherwise it moves the sphere centre from
        /// world space into the root's local space, the space the collider data uses, before
        /// testing contact. It has the same body as IntersectsSphere.
        /// </summary>
        public bool CullSphere2(Sphere _sphereW)
        {
            if (!nodeManager.HasColliders)
                return false;


            Vector3 _sphereL = this.rootTransform.worldToLocalMatrix.MultiplyPoint(_sphereW.Center);
            _sphereW.Center = _sphereL;
            return Colliders.SphereContactSecondary(_sphereW);
        }

        internal void AttachRenderHandler(IRenderHandler handler)
        {
            renderHandler = handler;
        }

        public Transform GetRootTransform()
        {
            return rootTransform;
        }

        /// <summary>
        /// The order matters. The source is set first, the renderer is removed from RenderSystem
        /// while rendering is rebuilt, and ApplyProjection and BuildEnvSort both need the camera
        /// set by then. Re-registration comes last. An early return after the removal leaves the
        /// renderer unregistered.
        /// </summary>
        public void LoadFile(string _filePath, PlatformType _pType, Action _callBack)
        {
            if (!InitializeSource(_filePath, _pType, _callBack))
                return;

            RenderSystem.GetInstanceB().RemoveRendererC(this);

            if (!InitializeRendering())
                return;

            ApplyProjection();

            BuildEnvSort();

            ConfigureRendering();

            RenderSystem.GetInstanceG().AddRenderer(this);
        }

        public bool IntersectsSphere(Sphere _sphereW)
        {
            if (!nodeManager.HasColliders)
                return false;


            Vector3 _sphereL = this.rootTransform.worldToLocalMatrix.MultiplyPoint(_sphereW.Center);
            _sphereW.Center = _sphereL;
            return Colliders.SphereContactSecondary(_sphereW);
        }

        /// <summary>
        /// Each call first advances traversal and the cache region from the current local camera
        /// position and direction. Then it picks one of four node-update paths.
        /// </summary>
        private void DispatchSort(FrameContext context, Barrier[] barriers)
        {
            Traversal?.TraverseSegment(cameraPosition, CameraLocalForward, context, barriers);
            cacheThread?.UpdateViewerRegion7(cameraPosition);

            // While a mode switch is in progress, nothing is drawn until new data arrives. When it
            // does, the switch ends and LoadCompleted fires.
            if (IsSwitchingMode)
            {
                if (HasPendingData)
                {
                    lock (PendingLock) { PendingNodes = RetiredNodes; HasPendingData = false; } // taken with its flag (SetRenderQueue2)
                    UpdateNodeVisibility();
                    IsSwitchingMode = false;
                    LoadCompleted?.Invoke();
                }
            }
            else if (HasPendingData)
            {
                // The old queue is emptied and dropped before the new one is taken under the lock.
                PendingNodes?.Clear();
                PendingNodes = null;
                lock (PendingLock) { PendingNodes = RetiredNodes; HasPendingData = false; }

                UpdateNodeVisibility();
            }
            else if (context.IsVisible)
                UpdateNodeVisibility();
            else
                ApplyNodeState();

            // Each overlay instance draws 6 vertices, that is two triangles forming one quad per
            // splat. The overlay is skipped while a mode switch is pending.
            if (IsOverlayVisible && !IsSwitchingMode)
            {
                UpdateCenterVector();

                Graphics.RenderPrimitives(ref AuxRenderParams, MeshTopology.Triangles, 6, OverlayInstanceCount);
            }
        }

        public bool UsesRenderParams()
        {
            return FrustumDisabled;
        }

        public void SetShCoef(bool _shcoef)
        {

        }

        /// <summary>
        /// With force false, the task runs only when NodeManager owns the render state
        /// (FrustumDisabled false).
        /// </summary>
        internal void RefreshShading(bool force = true)
        {
            if (force)
                RunAsyncTask();
            else
            {
                if (!FrustumDisabled)
                    RunAsyncTask();
            }
        }

        /// <summary>
        /// Guarded by ActiveLoad, so the threads and traversal are built at most once. The cache
        /// worker is started before traversal enters the top level, and the loader is bound last.
        /// Traversal is sized from the active camera's pixel height and field of view, so
        /// ActiveCamera must be set.
        /// </summary>
        private void InitTraversal()
        {
            Shader.DisableKeyword("_SHCOEF");
            IsLocalFile = false;

            if (ActiveLoad != null)
                return;
            cacheThread = new DataCacheThread(this, Loader);
            ActiveLoad = new AndroidDataLoadThread(AssemblyThread);
            Traversal = new AndroidTraversal(ActiveLoad, AssemblyThread, this, ActiveCamera.pixelRect.height, ActiveCamera.fieldOfView);
            cacheThread.StartDelayedWorker3();
            Traversal.EnterChild(nodeManager.PrimaryMeta.totalLevel);
            ActiveLoad.Bind(Loader);
        }

        //get lcc source type
        public SourceType GetSourceType()
        {
            // The source field is read only from metadata version 3 or later and compared
            // case-insensitively. Unknown values and older versions both give SourceType.None.
            if (nodeManager.PrimaryMeta.fversion >= 3)
            {
                if (nodeManager.PrimaryMeta.source.ToLower().Equals("lcc"))
                    return SourceType.LCC;
                if (nodeManager.PrimaryMeta.source.ToLower().Equals("ply"))
                    return SourceType.PLY;
                if (nodeManager.PrimaryMeta.source.ToLower().Equals("splat"))
                    return SourceType.SPLAT;
                return SourceType.None;
            }
            return SourceType.None;
        }

        internal NodeManager Nodes
        {
            get
            {
                return nodeManager;
            }
        }


        public bool IsEnable
        {
            get
            {
                return IsEnabled;
            }
        }


        /// <summary>
        /// Turns every clip keyword off and _CNULL on, which undoes any mode SetClip chose.
        /// Clearing HasSplatCount means a later SetClip picks _CLIP3D again unless the debug
        /// overlay is on.
        /// </summary>
        public void QuitClipMode()
        {
            Shader.DisableKeyword(@"_CLIPPLANE");
            Shader.DisableKeyword(@"_CLIP2D");
            Shader.DisableKeyword(@"_CLIP3D");
            Shader.DisableKeyword(@"_CMIX");
            Shader.DisableKeyword(@"_CLIPAEC");
            Shader.EnableKeyword(@"_CNULL");
         
            CurrentClipType = ClipType.NULL;

            if (HasSplatCount)
                HasSplatCount = false;
        }

        /// <summary>
        /// In play mode, the matrix is converted for rendering into a texture (second argument
        /// true), and the editor keyword is off. Outside play mode, ClipMatrix is left unchanged,
        /// the render queue falls back to Config.DefaultPort and the editor shader variant is
        /// enabled.
        /// </summary>
        private void ApplyProjection()
        {
            if (UnityEngine.Application.isPlaying)
            {
                ClipMatrix = GL.GetGPUProjectionMatrix(ActiveCamera.projectionMatrix, true);
                Shader.DisableKeyword(@"_USEREDITOR");
            }
            else
            {
                Config.ServerPortPrimary = Config.DefaultPort;
                Shader.EnableKeyword(@"_USEREDITOR");
            }
        }

        /// <summary>
        /// Returns false when ForceTraversal is set or Config.ForceLowQuality is off. Otherwise it
        /// starts the copy or save on a thread-pool task and returns true at once, so completion is
        /// reported only through OnComplete.
        /// </summary>
        public bool Export(string _savePath, Action _callBack, DestFileType _fileType = DestFileType.LCC)
        {
            ExportContext exportContext = new ExportContext();
            exportContext.owner = this;
            exportContext._savePath = _savePath;

            if (ForceTraversal || !Config.ForceLowQuality)
                return false;

            OnComplete = _callBack;
            if (_fileType == DestFileType.LCC)
            {
                // LCC export copies the directory that holds SourcePath into _savePath, creating
                // _savePath first. Other types create only the parent folder of the target file.
                CopyPathState copyState = new CopyPathState();
                copyState.saveState = exportContext;

                if (!Directory.Exists(copyState.saveState._savePath))
                    Directory.CreateDirectory(copyState.saveState._savePath);

                copyState._sourcePath = System.IO.Path.GetDirectoryName(SourcePath);
                Task.Run(copyState.CopyToSavePath);
            }
            else
            {
                if (!Directory.Exists(Path.GetDirectoryName(exportContext._savePath)))
                    Directory.CreateDirectory(Path.GetDirectoryName(exportContext._savePath));

                Task.Run(exportContext.SaveToPath);
            }

            return true;
        }


        /// <summary>
        /// Unregisters the renderer before releasing resources, so RenderSystem does not keep
        /// calling into it afterwards.
        /// </summary>
        public void Dispose()
        {
            RenderSystem.Instance.RemoveRendererG(this);

            ReleaseResources2();
        }

        /// <summary>
        /// Runs at most every 100th frame. It computes the focal length in pixels, fc = 0.5 *
        /// pixelHeight / tan(fov/2). For 1080 pixels at 60 degrees, that is 540 / 0.577, about
        /// 935.3.
        /// </summary>
        private void UpdateFocal()
        {
            if (Time.frameCount % 100 != 0)
                return;

            float fc = (float)0.5f * ActiveCamera.pixelHeight / Mathf.Tan(ActiveCamera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            // Updates only if the focal length moved by more than 0.0001 or the pixel width
            // changed. This also catches width-only resizes that leave fc the same.
            if (
                    (Unity.Mathematics.math.abs(PointSize - fc) > 0.0001f) ||
                    (lastPixelWidth != ActiveCamera.pixelWidth)
                )
            {
                ApplyProjection();

                if (FrustumDisabled)
                {
                    PointSize = fc;
                    lastPixelWidth = ActiveCamera.pixelWidth;


                    mainRenderParams.matProps.SetVector(ShaderProps.PropertyId12, new Vector2(PointSize, PointSize));
                    mainRenderParams.matProps.SetMatrix(ShaderProps.PropertyId10, ClipMatrix);

                    AuxRenderParams.matProps.SetVector(ShaderProps.PropertyId12, new Vector2(PointSize, PointSize));
                    AuxRenderParams.matProps.SetMatrix(ShaderProps.PropertyId10, ClipMatrix);

                    PointRenderParams.matProps.SetMatrix(ShaderProps.PropertyId10, ClipMatrix);

                }
                else
                {
                    PointSize = fc;
                    lastPixelWidth = ActiveCamera.pixelWidth;

                    // NodeManager receives the new focal length and matrix for all its nodes. The
                    // overlay still uses this class's own params.
                    nodeManager.ApplyMatrixAll(fc, ClipMatrix);

                    AuxRenderParams.matProps.SetVector(ShaderProps.PropertyId12, new Vector2(PointSize, PointSize));
                    AuxRenderParams.matProps.SetMatrix(ShaderProps.PropertyId10, ClipMatrix);
                }
            }
        }

        /// <summary>
        /// Releases anything from a previous load, then resets the mode flags to their starting
        /// state. It requires shaderBundle, ActiveCamera, rootTransform and SourcePath to be set
        /// before it runs. Returns false if the main shader or distance sorter is missing, or if
        /// metadata cannot be read from SourcePath.
        /// </summary>
        bool Initialize()
        {
            ReleaseResources2();

            nodeManager = new NodeManager();
            Colliders = new ColliderManager(this);
            Loader = new DataLoader(nodeManager, Colliders, this);
            FrustumDisabled = false;
            IsSwitchingMode = true;
            CurrentClipType = ClipType.NULL;
            IsOverlayVisible = false;
            OverlayInstanceCount = 0;
            IsCameraChanged = false;

            PointsMode = true;

            ColliderCullingEnabled = false;

            collisionMode = CollisionMode.NULL;

            // The debug overlay flag is turned on only where compute shaders are supported, the
            // GPU name does not contain "mali", "maleoon" or "apple", and the target is not AVP.
            if (SystemInfo.supportsComputeShaders && 
                !SystemInfo.graphicsDeviceName.ToLower().Contains("mali") &&
                !SystemInfo.graphicsDeviceName.ToLower().Contains("maleoon") &&
                !SystemInfo.graphicsDeviceName.ToLower().Contains("apple") &&
                GlobalParam.TargetPlatform != PlatformType.AVP)
            {
                GlobalParam.IsDebugOverlayEnabled = true;
            }

            PendingCommands = new CommandBuffer() { name = "CMDBuffer" };

            Shader vmsShader = null;
            Shader qgsShader = null;

            // Assets are matched by lower-cased file-name suffix. The main shader is picked per
            // platform, with ForceLowQuality choosing the editor variant elsewhere. Most shaders
            // keep their first match, but each sorter compute shader and its sorter object are
            // rebuilt on every matching asset, so the last match wins.
            foreach(string it in shaderBundle.GetAllAssetNames())
            {
                if (GlobalParam.TargetPlatform == PlatformType.AVP)
                {
                    if (mainShader == null && it.ToLower().EndsWith(@"lccvisionos.shader"))
                        mainShader = shaderBundle.LoadAsset<Shader>(it);
                }
                else if (GlobalParam.TargetPlatform == PlatformType.Quest)
                {
                    if (mainShader == null && it.ToLower().EndsWith(@"lccquest.shader"))
                        mainShader = shaderBundle.LoadAsset<Shader>(it);
                }
                else
                {
                    if(Config.ForceLowQuality)
                    {
                        if (mainShader == null && it.ToLower().EndsWith(@"lccrendereditor.shader"))
                            mainShader = shaderBundle.LoadAsset<Shader>(it);
                    }
                    else
                    {
                        if (mainShader == null && it.ToLower().EndsWith(@"lccrender.shader"))
                            mainShader = shaderBundle.LoadAsset<Shader>(it);
                    }
                }

                if (pointsShader == null && it.ToLower().EndsWith(@"pointsrender.shader"))
                {
                    pointsShader = shaderBundle.LoadAsset<Shader>(it);
                }

                if (envShader == null && it.ToLower().EndsWith(@"envrender.shader"))
                {
                    envShader = shaderBundle.LoadAsset<Shader>(it);
                }

                if (vmsShader == null && it.ToLower().EndsWith(@"envvisionos.shader"))
                {
                    vmsShader = shaderBundle.LoadAsset<Shader>(it);
                }
                
                if(qgsShader==null && it.ToLower().EndsWith(@"envquest.shader"))
                {
                    qgsShader = shaderBundle.LoadAsset<Shader>(it);
                }


                if (distSorterCompute == null && it.ToLower().EndsWith(@"distsorter.compute"))
                {
                    distSorterCompute = shaderBundle.LoadAsset<ComputeShader>(it);
                }

                if (it.ToLower().EndsWith(@"gpusorter.compute"))
                {
                    gpuSorterCompute = shaderBundle.LoadAsset<ComputeShader>(it);
                    gpuSorter = new GpuSorter(gpuSorterCompute);
                }

                if (it.ToLower().EndsWith(@"dx11sorter.compute"))
                {
                    dx11SorterCompute = shaderBundle.LoadAsset<ComputeShader>(it);
                    dx11Sorter = new Dx11Sorter(dx11SorterCompute);
                }

                if (it.ToLower().EndsWith(@"bitonicsorter.compute"))
                {
                    bitonicSorterCompute = shaderBundle.LoadAsset<ComputeShader>(it);
                    Sorter = new BitonicSorter(bitonicSorterCompute);
                }
            }

            if (mainShader==null ||  distSorterCompute == null)
            {
                Debug.LogError(@"load shader fail ");
                return false;
            }

            // On Quest and AVP, the platform-specific environment shader replaces the generic one
            // found in the loop.
            if (GlobalParam.TargetPlatform == PlatformType.Quest)
                envShader = qgsShader;

            if (GlobalParam.TargetPlatform == PlatformType.AVP)
                envShader = vmsShader;

            ClipMaterial = new Material(mainShader);
            envMaterial = new Material(envShader);

            CurrentRenderMode = RenderMode.LCCGS;

            mainRenderParams = new RenderParams(ClipMaterial) { matProps = new MaterialPropertyBlock() };

            Material pointMat_tmp = new Material(pointsShader);
            PointRenderParams = new RenderParams(pointMat_tmp) { matProps = new MaterialPropertyBlock() };

            AuxRenderParams = new RenderParams(envMaterial) { matProps = new MaterialPropertyBlock() };

            ShaderProps.CacheSplatBufferIds();

            Shader.DisableKeyword("_LCCPOINTS");
            Shader.DisableKeyword("_VFXMIX");

            Shader.EnableKeyword("_LCC3DGS");
            Shader.DisableKeyword("_LCCCRACK");
            Shader.DisableKeyword("_USEREDITOR");
            Shader.DisableKeyword("_SEMANTIC");

            if(GlobalParam.FallbackGraphicsDevice == UnityEngine.Rendering.GraphicsDeviceType.Direct3D11)
                Shader.EnableKeyword("_DX11");
            else
                Shader.DisableKeyword("_DX11");

            // Same focal-length formula as UpdateFocal, so the first frame starts with a matching
            // PointSize.
            Vector2 rt = new Vector2(ActiveCamera.pixelWidth, ActiveCamera.pixelHeight);
            PointSize = (float)rt.y * 0.5f / Mathf.Tan(ActiveCamera.fieldOfView * 0.5f * Mathf.Deg2Rad);


            nodeManager.ConfigureShadersC(mainShader, distSorterCompute, gpuSorterCompute, dx11SorterCompute, PendingCommands, IsHighlightForced, PointSize, IsLocalFile, bitonicSorterCompute, rootTransform);

            if (!Loader.ConfigurePathsFromFolder(SourcePath))
            {
                Debug.LogError(@"read meta data fail ");
                return false;
            }
            return true;
        }
    }
}
