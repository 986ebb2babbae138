/*
 * Manages one splat-data source for the renderer. InitializeSource checks the path and records the
 * platform, path, format and whether the source is local. UpdateRenderMode then reads
 * nodeManager.PrimaryMeta to choose FrustumDisabled, configures the three render parameter sets,
 * and starts the assembly thread and the traversal for the platform. UpdateTraversal runs each
 * frame and ends in a sort dispatch, RenderFrame or DrawFrame. The clip, highlight and VFX methods
 * switch global shader keywords, so every material sees their state. ReleaseResources stops the
 * threads and releases buffers and textures, so a later initialization starts from null
 * references.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using System.IO;
using UnityEngine.XR;
using static ShaderPropertyIds;

namespace RensaVia
{
    public partial class Renderer
    {
        /// <summary>
        /// Stops the traversal and the load, assembly and cache threads before disposing the GPU
        /// buffers, then resets clip and highlight keywords and per-camera buffers. Most references
        /// are set to null after release, so the null-conditional calls skip them if this runs
        /// again.
        /// </summary>
        void ReleaseResources()
        {
            // The traversal is built with references to ActiveLoad and AssemblyThread (see
            // StartIphoneTraversal), so it is finished before those are stopped.
            Traversal?.Finish();
            Traversal = null;
            AssemblyThread?.StopWorkerDisposeT();
            AssemblyThread = null;
            ActiveLoad?.Prepare();
            ActiveLoad = null;
            nodeManager?.ClearAllLevels();
            nodeManager = null;
            Colliders?.DeactivateColliders();
            Colliders = null;
            Loader = null;
            cacheThread?.StopWorker2();
            cacheThread = null;
            SplatPositionBuffer?.Dispose();
            SplatPositionBuffer = null;
            SplatColorBuffer?.Dispose();
            SplatColorBuffer = null;
            SplatScaleBuffer?.Dispose();
            SplatScaleBuffer = null;
            SortKeyBuffer?.Dispose();
            SortKeyBuffer = null;
            SortIndexBuffer?.Dispose();
            SortIndexBuffer = null;
            SplatRotationBuffer?.Dispose();
            SplatRotationBuffer = null;
            PendingCommands?.Clear();
            SorterArgs.resources.Dispose();
            Sorter?.Dispose();
            SplatMeanBuffer?.Dispose();
            SplatMeanBuffer = null;
            SplatCovarianceBuffer?.Dispose();
            SplatCovarianceBuffer = null;
            SplatShBuffer?.Dispose();
            SplatShBuffer = null;
            ClipBuffer?.Dispose();
            ClipBuffer = null;
            ClipDataBuffer?.Dispose();
            ClipDataBuffer = null;
            MixDataBuffer?.Dispose();
            MixDataBuffer = null;
            // Textures are Unity objects, so they are released with Object.Destroy rather than
            // Dispose.
            if (AuxTextureArray != null)
            {
                Object.Destroy(AuxTextureArray);
                AuxTextureArray = null;
            }
            if (ClipTextureArray != null)
            {
                Object.Destroy(ClipTextureArray);
                ClipTextureArray = null;
            }
            // QuitHighlightMode returns the global highlight keywords to _HNULL; without these
            // calls the keywords would stay set for whatever renders next.
            QuitClipMode();
            QuitHighlightMode();
            // Each per-camera buffer is disposed before the dictionary is cleared. Null entries
            // are skipped by the null-conditional call.
            foreach (var item in CameraBuffers.Values)
            {
                item?.Dispose();
            }
            CameraBuffers.Clear();
            PendingNodes?.Clear();
            PendingNodes = null;
            RetiredNodes?.Clear();
            RetiredNodes = null;
        }
        /// <summary>
        /// Returns false, after logging, in four cases: a null or empty path, a remote path whose
        /// extension is not .lcc, a local extension other than .lcc or .ply, or a .ply that
        /// ResolveSourcePath rejects. GlobalParam is written before the extension checks, so it
        /// changes even when false is returned for a bad extension.
        /// </summary>
        bool InitializeSource(string path, PlatformType type,System.Action onready)
        {
            if (path == null || path == string.Empty)
            {
                Debug.LogError("file path cannot be null or empty");
                return false;
            }
            GlobalParam.TargetPlatform = type;

            if(type == PlatformType.Android ||type == PlatformType.iOS||
                type == PlatformType.Velbebex || type == PlatformType.Quest || type == PlatformType.AVP) GlobalParam.IsTelemetryEnabled = true;
            SourcePath = path;
            LoadCompleted = onready;
            // A path beginning with "http" in any letter case is treated as remote. Only the URI's
            // AbsolutePath is used for the extension, so a query string after the file name does
            // not affect the check.
            if (path.ToLower().StartsWith("http"))
            {
                string extension = Path.GetExtension(new System.Uri(path).AbsolutePath);
                
                if (!extension.ToLower().Trim().Equals(".lcc"))
                {
                    Debug.LogError("Web server data only support .lcc format !");
                    return false;
                }
                // Remote sources force traversal. UpdateRenderMode then sets FrustumDisabled, and
                // on PC/Mac it starts the web traversal.
                IsLocalFile = false;
                ForceTraversal = true;
            }
            else
            {
                string extension = Path.GetExtension(path).ToLower();
                switch (extension.ToLower())
                {
                    case ".lcc":
                        SourceFormat = SourceType.LCC;
                        break;
                    case ".ply":
                        SourceFormat = SourceType.PLY;
                        // A .ply file must also pass ResolveSourcePath before it is accepted.
                        if (!ResolveSourcePath(path))
                        {
                            Debug.LogError("process ply file fail,please check file data format !");
                            return false;
                        }  
                        break;
                    default:
                        Debug.LogError("Only support .lcc or .ply file !");
                        return false;
                }

                IsLocalFile = true;
                ForceTraversal = false;
            }
            return true;
        }
        /// <summary>
        /// Trigger visual icon effect
        /// </summary>
        /// <param name="_vfxOriginW">vfx world position</param>
        /// <param name="_vfxid">vfx id (currently only supports version 0)</param>
        public void TriggerVFX(Vector3 _vfxOriginW,int _vfxid=0)
        {
            // Restarts the effect from zero. It saves whether the overlay was visible, hides it,
            // and stamps the start time in units of 100000 ticks; each tick is 100 ns, so each
            // unit is 10 ms.
            NeedsSync = true;
            VfxWasActive = IsOverlayVisible;
            IsOverlayVisible = false;
            VfxElapsed = 0;
            VfxIntensity = 0;
            VfxStartTick = System.DateTime.Now.Ticks / 100000;
            // Switches the shader variant globally from the point and 3DGS keywords to the VFX mix
            // variant.
            Shader.DisableKeyword("_LCCPOINTS");
            Shader.DisableKeyword("_LCC3DGS");
            Shader.EnableKeyword("_VFXMIX");
            // The camera forward and the VFX origin are moved into the root's local space, so the
            // ray matches the local BoundsMin/BoundsMax set in UpdateRenderMode. The ray points
            // from the origin back toward the camera.
            Vector3 forward = rootTransform.worldToLocalMatrix.MultiplyVector(ActiveCamera.transform.forward);
            var r=new Ray(rootTransform.worldToLocalMatrix.MultiplyPoint(_vfxOriginW),-forward);
            
            Bounds bounds = new Bounds();
            bounds.max = BoundsMax;
            bounds.min = BoundsMin;
            // d is capped at -10, so -d is at least 10. Example: d = 2 becomes -10, giving
            // MaxSpeed 10; with MinDistance 0.5, SmoothFactor is 10 / 50 = 0.2 and FieldOfView is
            // 0.2 × 200 = 40. A d of -25 stays as it is. If the ray misses the box, Config is left
            // unchanged.
            if (bounds.IntersectRay(r,out float d))
            {
                if ( d> -10f) d=-10f; 
                Config.MaxSpeed = -d;
                Config.SmoothFactor = (-d) / (Config.MinDistance * 100);
                Config.FieldOfView = Config.SmoothFactor * 200f ;
            }
            // The world-space origin goes straight into the main material properties when frustum
            // traversal is off. Otherwise nodeManager receives it as the center.
            if (FrustumDisabled)
            {
                mainRenderParams.matProps.SetVector(PropertyId37, _vfxOriginW);
            }
            else
            {
                nodeManager.SetCenter(_vfxOriginW);
            }
                
        }
        /// <summary>
        /// Disables every highlight variant and enables _HNULL, so exactly one of these four
        /// keywords stays active. It also records that no highlight is set.
        /// </summary>
        public void QuitHighlightMode()
        {
            Shader.DisableKeyword("_H3D");
            Shader.DisableKeyword("_HMIX");
            Shader.DisableKeyword("_H2D");
            Shader.EnableKeyword("_HNULL");
            HighlightType = ClipKind.NULL;
        }
        /// <summary>
        /// Hands data from another thread to the renderer under PendingLock, with HasPendingData
        /// marking it as waiting. Only the NativeArray handles are stored, so the caller and the
        /// renderer share the same native memory. Disposing it on either side invalidates the
        /// other's copy. Always returns true.
        /// </summary>
        internal bool SetPendingData(ref NativeArray<byte> _gBoundData, ref NativeArray<byte> _gGeomData, int _coeCount)
        {
            lock (PendingLock)
            {
                PendingPositions = _gBoundData;
                PendingAuxPayload = _gGeomData;
                BufferCount = _coeCount;
                HasPendingData = true;
            }
            return true;
        }

        /// <summary>
        /// Enable clipping functionality
        /// </summary>
        /// <param name="_enable">enable or disable</param>
        /// <param name="_color">clip outside plan visual color (defalut:transparent)</param>
        /// <returns>return the open or close state</returns>
        public bool SetClipColors(bool _enable, Vector4[] _color=null)
        {
            // A palette, when given, must hold exactly 100 entries. Any other length logs an error
            // and returns before the keyword is touched, so _enable is ignored in that case. Every
            // path returns true.
            if (_color != null)
            {
                if (_color.Length != 100)
                {
                    Debug.LogError("_clipSide");
                    return true;
                }
                Config.PaletteColors = _color;
                // The palette is stored in Config before RefreshColors is called. UpdateRenderMode
                // also uploads Config.PaletteColors to the main set as PropertyId40.
                RefreshColors();
            }
            // _CLIPPLANE is a global keyword, so it switches the variant for every material that
            // uses it.
            if (_enable)
                Shader.EnableKeyword("_CLIPPLANE");
            else
                Shader.DisableKeyword("_CLIPPLANE");
            return true;
        }

        /// <summary>
        /// Runs once node metadata exists. It only ever sets FrustumDisabled to true and never back
        /// to false. It also fills the bounds and render parameters, starts the assembly thread and
        /// platform traversal, and seeds the traversal with the current camera.
        /// </summary>
        void UpdateRenderMode()
        {
            if (IsHighlightForced)
            {
                FrustumDisabled = true;
            }
            else if (GlobalParam.TargetPlatform == PlatformType.PC || GlobalParam.TargetPlatform == PlatformType.Mac)
            {
                // On PC/Mac with local data, frustum traversal is turned off when the top level
                // holds fewer splats than Config.PrimaryBudgetBytes. With the debug overlay on and
                // at least two levels, the second level being under budget is also enough.
                // Example: with a budget of 1000, splats[0] = 5000 and splats[1] = 800, it is
                // turned off only when the overlay is enabled.
                if (!ForceTraversal)
                {
                    if (Config.EnableDebugOverlay)
                    {
                        if (nodeManager.PrimaryMeta.totalLevel >= 2)
                        {
                            if (nodeManager.PrimaryMeta.splats[0] < Config.PrimaryBudgetBytes || nodeManager.PrimaryMeta.splats[1] < Config.PrimaryBudgetBytes)
                                FrustumDisabled = true;
                        }
                        else if (nodeManager.PrimaryMeta.splats[0] < Config.PrimaryBudgetBytes)
                            FrustumDisabled = true;
                    } else if (nodeManager.PrimaryMeta.splats[0] < Config.PrimaryBudgetBytes)
                        FrustumDisabled = true;
                }
            }
            if (ForceTraversal)
            {
                FrustumDisabled = true;
            }

            // BoundsMax and BoundsMin are in the root's local space; TriggerVFX tests its ray
            // against them.
            BoundsMax = new Vector3(nodeManager.PrimaryMeta.boundingBox.max[0],
                                nodeManager.PrimaryMeta.boundingBox.max[1],
                                nodeManager.PrimaryMeta.boundingBox.max[2]);
            BoundsMin = new Vector3(nodeManager.PrimaryMeta.boundingBox.min[0],
                                nodeManager.PrimaryMeta.boundingBox.min[1],
                                nodeManager.PrimaryMeta.boundingBox.min[2]);
            // Each parameter set gets a box at the origin with float.MaxValue size, so Unity's
            // bounds culling never drops these draws.
            var max1 = new Vector3(0,0, 0);
            var max2 = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            mainRenderParams.worldBounds = new Bounds(max1, max2);
            PointRenderParams.worldBounds = new Bounds(max1, max2);
            AuxRenderParams.worldBounds = new Bounds(max1, max2);
            // All three sets get the same node parameters, point size, clip matrix and root
            // transform. Only the point set gets DefaultTexture, and only the main set gets the
            // palette.
            mainRenderParams.matProps.SetVectorArray(PropertyId08, nodeManager.GetParamView());
            mainRenderParams.matProps.SetVector(PropertyId12, new Vector2(PointSize, PointSize));
            mainRenderParams.matProps.SetFloat(PropertyId16, 1.0f);
            mainRenderParams.matProps.SetMatrix(PropertyId10, ClipMatrix);
            mainRenderParams.matProps.SetMatrix(PropertyId09, rootTransform.localToWorldMatrix);
            mainRenderParams.matProps.SetVectorArray(PropertyId40, Config.PaletteColors);

            PointRenderParams.matProps.SetVectorArray(PropertyId08, nodeManager.GetParamView());
            PointRenderParams.matProps.SetVector(PropertyId12, new Vector2(PointSize, PointSize));
            PointRenderParams.matProps.SetFloat(PropertyId16, 1.0f);
            PointRenderParams.matProps.SetTexture(PropertyId15, DefaultTexture);
            PointRenderParams.matProps.SetMatrix(PropertyId10, ClipMatrix);
            PointRenderParams.matProps.SetMatrix(PropertyId09, rootTransform.localToWorldMatrix);
            AuxRenderParams.matProps.SetVectorArray(PropertyId08, nodeManager.GetParamView());
            AuxRenderParams.matProps.SetVector(PropertyId12, new Vector2(PointSize, PointSize));
            AuxRenderParams.matProps.SetFloat(PropertyId16, 1.0f);
            AuxRenderParams.matProps.SetMatrix(PropertyId10, ClipMatrix);
            AuxRenderParams.matProps.SetMatrix(PropertyId09, rootTransform.localToWorldMatrix);
            // On Quest and AVP, the eye texture size is passed to the main and aux sets, falling
            // back to Camera.main's pixel size when XR reports 0. Config.AltPort also replaces
            // ServerPortPrimary, which becomes the render queue below.
            if(GlobalParam.TargetPlatform == PlatformType.Quest ||GlobalParam.TargetPlatform == PlatformType.AVP)
            {
                int viewWidth = XRSettings.eyeTextureWidth;
                int viewHeight = XRSettings.eyeTextureHeight;
                Vector4 v4 = new Vector4(viewWidth == 0 ? Camera.main.pixelWidth : viewWidth,
                    viewHeight == 0 ? Camera.main.pixelHeight : viewHeight, 0, 0);
                mainRenderParams.matProps.SetVector(PropertyId11, v4);
                AuxRenderParams.matProps.SetVector(PropertyId11, v4);
                Config.ServerPortPrimary = Config.AltPort;
            }
            mainRenderParams.material.renderQueue = Config.ServerPortPrimary;
            // The aux material's queue is one lower than the main one, so Unity draws it first.
            AuxRenderParams.material.renderQueue = Config.ServerPortPrimary - 1;

            // The assembly thread is created only once; later calls reuse it.
            if (AssemblyThread== null)
            {
                AssemblyThread = new DataAssemblyThread(this);
                AssemblyThread.StartSyncWorkerTrueD();
            }
            // Chooses the traversal for each platform. PC/Mac use the web traversal when forced
            // and UpdateSortState otherwise. Velbebex and Quest call InitializePipeline, and
            // Android calls InitTraversal. AVP and iOS use the iPhone traversal, and AVP also
            // enables _3DGS.
            switch (GlobalParam.TargetPlatform)
            {
                case PlatformType.PC:
                case PlatformType.Mac:
                    if (ForceTraversal)
                    {
                        StartWebTraversal();
                    } else UpdateSortState();
                    break;
                case PlatformType.Velbebex:
                case PlatformType.Quest:
                    InitializePipeline();
                    break;
                case PlatformType.Android:
                    InitTraversal();
                    break;
                case PlatformType.AVP:
                    Shader.EnableKeyword("_3DGS");
                    StartIphoneTraversal();
                    break;
                case PlatformType.iOS:
                    StartIphoneTraversal();
                    break;
                default:
                    Debug.LogWarning("NOT supported platform !");
                    break;
            }

            // When a traversal exists, the camera position, forward and frustum planes are moved
            // into root-local space, and one segment is traversed right away.
            IsEnabled = true;
            if (Traversal != null)
            {
                Vector3 camPos = rootTransform.worldToLocalMatrix.MultiplyPoint(ActiveCamera.transform.position);
                Vector3 camFor = rootTransform.worldToLocalMatrix.MultiplyVector(ActiveCamera.transform.forward);
                EditFlags cameraParameter = new EditFlags();
                cameraParameter.IsVisible = true;
                FrustumPlanes = GeometryUtility.CalculateFrustumPlanes(ActiveCamera);
                for (int i = 0; i < 6; i++)
                {
                    PlaneNormal = FrustumPlanes[i].normal;
                    // A Plane stores only a normal and a distance, so a point on it, the one
                    // closest to the world origin, is taken so the plane can be rebuilt in local
                    // space.
                    PlanePoint = FrustumPlanes[i].ClosestPointOnPlane(Vector3.zero);
                    LocalPlaneNormal = rootTransform.InverseTransformDirection(PlaneNormal).normalized;
                    LocalPlanePoint = rootTransform.InverseTransformPoint(PlanePoint);
                    CullPlanes[i] = new Plane3(LocalPlaneNormal, LocalPlanePoint);
                }
                Traversal?.TraverseSegment(camPos, camFor, cameraParameter, CullPlanes);
            }
        }

        /// <summary>
        /// Builds the cache thread, load thread and iPhone traversal once, guarded by ActiveLoad
        /// being null. The traversal is sized from the camera's pixel height and field of view.
        /// IsLocalFile is set false and _SHCOEF disabled on every call.
        /// </summary>
        void StartIphoneTraversal()
        {
            Shader.DisableKeyword("_SHCOEF");
            IsLocalFile = false;
            if (ActiveLoad == null)
            {
                cacheThread = new DataCacheThread(this, Loader);
                ActiveLoad = new IphoneDataLoadThread(AssemblyThread);
                Traversal = new IphoneTraversal(ActiveLoad, AssemblyThread, this, ActiveCamera.pixelRect.height, ActiveCamera.fieldOfView);
                // The cache worker starts and the traversal gets the level count before the load
                // thread is bound to Loader.
                cacheThread.StartDelayedWorker3();
                Traversal.EnterChild(nodeManager.PrimaryMeta.totalLevel);
                ActiveLoad.Bind(Loader);
            }
        }

        /// <summary>
        /// The per-frame step. It refreshes the root-local camera position and forward, updates the
        /// cull planes and prefetches colliders. With telemetry on, it dispatches a sort and
        /// returns without drawing here. Otherwise it traverses, then draws through RenderFrame
        /// when frustum traversal is off or DrawFrame when it is on.
        /// </summary>
        void UpdateTraversal(EditFlags frame)
        {
            cameraPosition = rootTransform.worldToLocalMatrix.MultiplyPoint(ActiveCamera.transform.position);
            CameraLocalForward = rootTransform.worldToLocalMatrix.MultiplyVector(ActiveCamera.transform.forward);
            if (!FrustumDisabled)
            {
                FrustumPlanes = GeometryUtility.CalculateFrustumPlanes(ActiveCamera);
                for (int i = 0; i < 6; i++)
            {
                PlaneNormal = FrustumPlanes[i].normal.normalized;
                PlanePoint = FrustumPlanes[i].ClosestPointOnPlane(Vector3.zero);
                LocalPlaneNormal = rootTransform.worldToLocalMatrix.MultiplyVector(PlaneNormal).normalized;
                LocalPlanePoint = rootTransform.worldToLocalMatrix.MultiplyPoint(PlanePoint);
                // The planes are redefined in place rather than reallocated. While FrustumDisabled
                // is true, CullPlanes keeps its last values and those are still passed on.
                CullPlanes[i].RedefineNormalAndPoint(LocalPlaneNormal, LocalPlanePoint);
            }
            }
            // Collider prefetch needs both the culling flag and nodes that carry colliders.
            if (ColliderCullingEnabled&& nodeManager.HasColliders)
            {
             Colliders.UpdateCellAndPrefetch(cameraPosition);
            }
            if (GlobalParam.IsTelemetryEnabled)
            {
                DispatchSort(frame, CullPlanes);
                return;
            }
            else
            {
                if (ForceTraversal)
                {
                    Traversal?.TraverseSegment(cameraPosition, CameraLocalForward, frame, CullPlanes);
                }
                else if (GlobalParam.TargetPlatform == PlatformType.PC || GlobalParam.TargetPlatform == PlatformType.Mac)
                {
                    // On PC/Mac with local data and frustum traversal off, no traversal runs, and
                    // RenderFrame draws below.
                    if (!FrustumDisabled)
                    {
                        Traversal?.TraverseSegment(cameraPosition, CameraLocalForward, frame, CullPlanes);
                    }
                }
                else
                {
                    Traversal?.TraverseSegment(cameraPosition, CameraLocalForward, frame, CullPlanes);
                }
            }
            if (FrustumDisabled)
            {
                RenderFrame(frame);
            }
            else
            {
                DrawFrame(frame);
            }
        }

        /// <summary>
        /// Draws each pending node unsorted with the camera position from the last UpdateTraversal.
        /// The matrix inverted here maps back from clip-adjusted view space to root-local space.
        /// Every node receives the same queue value, Config.ServerPortPrimary.
        /// </summary>
        void RenderPendingNodes()
        {
            if (PendingNodes == null)
                return;
            RenderQueueSnapshot = Config.ServerPortPrimary;
            inverseViewMatrix = Matrix4x4.Inverse(ClipMatrix * ActiveCamera.worldToCameraMatrix * rootTransform.localToWorldMatrix);
            foreach (SplatRenderer node in PendingNodes)
            {
                Vector3 p = cameraPosition;
                Matrix4x4 h = inverseViewMatrix;
                int r = RenderQueueSnapshot;
                RenderQueueSnapshot = r + 0;
                node.RenderUnsortedWithMatrix(p, h, r);
            }
        }

        /// <summary>
        /// Set clip object 
        /// </summary>
        /// <param name="_2Ds">Data for Clip2D</param>
        /// <returns> 0 success </returns>
        public int SetClip( List<Data2D> _2Ds)
        {
            // Returns -1 unless Config.ForceLowQuality is set, 1 for a null or empty list, 2 when
            // the count exceeds Config.MaxByteValue, and 0 once the clip is applied.
            if (!Config.ForceLowQuality) return -1;
            if (_2Ds == null || _2Ds.Count < 1 )
            {
                Debug.LogError("Clip 2D structure can not be null or 2D list count can not less than 1 ! ");
                return 1;
            }
            if (_2Ds.Count > Config.MaxByteValue)
            {
                Debug.LogError($"Clip 2D list count can not greater than {Config.MaxByteValue} ! ");
                return 2;
            }
            // The array is rebuilt on every call with one R8 layer per entry, so the previous one
            // is destroyed first.
            if (ClipTextureArray != null)
            {
                Object.Destroy(ClipTextureArray);
                ClipTextureArray = null;
            }
            int c2Dcount = _2Ds.Count;
            ClipTextureArray = new Texture2DArray(TextureSize, TextureSize, c2Dcount, TextureFormat.R8, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp
            };
            ProjectionParams[] c = new ProjectionParams[c2Dcount];
            for (int i = 0; i < c2Dcount; i++)
            {
                ref ProjectionParams x = ref c[i];
                // Size encodes the mode: add is 1, invert is 0 and any other mode is -1. Only add
                // entries copy their texture into layer i, so their textures must match the
                // array's size and format for CopyTexture. Every entry carries its matrices.
                x.Size = (_2Ds[i].mode == SelectMode.add) ? 1 : ((_2Ds[i].mode == SelectMode.invert) ? 0 : -1);
                if (_2Ds[i].mode == SelectMode.add)
                {
                    Graphics.CopyTexture(_2Ds[i].texture, 0, ClipTextureArray, i);
                    c[i].ModelView = _2Ds[i].mv;
                    c[i].ModelViewProjection = _2Ds[i].mvp;
                }
                else
                {
                    c[i].ModelView = _2Ds[i].mv;
                    c[i].ModelViewProjection = _2Ds[i].mvp;
                }

            }
            // Uploads without building mipmaps and makes the array no longer readable from the
            // CPU.
            ClipTextureArray.Apply(false, true);

            // Entering 2D clipping disables the other clip keywords; later calls with the same
            // type skip this.
            if (CurrentClipType != ClipType.Data2D)
            {
                Shader.DisableKeyword("_CLIPPLANE");
                Shader.DisableKeyword("_CLIP3D");
                Shader.DisableKeyword("_CMIX");
                Shader.DisableKeyword("_CNULL");
                Shader.DisableKeyword("_CLIPAEC");
                Shader.EnableKeyword("_CLIP2D");
                CurrentClipType = ClipType.Data2D;
            }
            if (FrustumDisabled)
            {
                ClipDataBuffer?.Dispose();
                ClipDataBuffer = null;
                ClipMaterial.SetTexture("_CTexArray", ClipTextureArray);
                // The stride is 36 floats × 4 bytes = 144 bytes per ProjectionParams element,
                // which SetData relies on.
                ClipDataBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, c2Dcount, 36 * 4);
                ClipDataBuffer.SetData(c);
                mainRenderParams.matProps.SetBuffer(PropertyId27, ClipDataBuffer);
                mainRenderParams.matProps.SetInteger(PropertyId28, c2Dcount);
            }
            else
            {
                // With frustum traversal on, nodeManager receives the clip data and texture array
                // by ref instead.
                nodeManager.SortShData(ref c, ref ClipTextureArray, c2Dcount);
            }
            return 0;
        }

        /// <summary>
        /// Exports one level. Each node's NodeSaveTask runs on its own Task, and the tasks are
        /// awaited in batches. After each batch, the results are merged into one box and one splat
        /// list, and node data is released. Returns true without writing when nothing was
        /// collected; otherwise returns WriteSplatFile's result.
        /// </summary>
        bool SavePointCloud(int framesIndex, 
 SelectionState[] datas2D, List<Data3D> datas3D, 
 EditRequest[] mixsDats, string sourceDir, ExportKind _saveType)
        {
            SaveContext _param = new SaveContext();
            _param.owner = this;
            _param._2Ds = datas2D;
            _param._3Ds = datas3D;
            _param._Mix = mixsDats;
            _param._saveType = _saveType;
            Bounds3 bounds;
            // The bounds start inverted, so the first min/max merge simply takes a result's
            // values.
            bounds.Min = Vector3.positiveInfinity;
            bounds.Max = Vector3.negativeInfinity;
            // Index 0 gives "_GlobalAlpha " and index 3 gives "_GlobalAlpha 3point_cloud.ply";
            // either is joined to sourceDir.
            string dirPath ="_GlobalAlpha";
            if (framesIndex == 0)
                dirPath += " ";
            else
                dirPath = dirPath + " " + framesIndex.ToString() + "point_cloud.ply";
            sourceDir = Path.Combine(sourceDir, dirPath);
            var dicNode = nodeManager.GetLevelNodes(framesIndex);
            System.Collections.Generic.LinkedList<PoseData> splats;
            splats = new System.Collections.Generic.LinkedList<PoseData>();
            System.Collections.Generic.List<System.Threading.Tasks.Task<SpatialCell>> tasks;
            tasks = new System.Collections.Generic.List<System.Threading.Tasks.Task<SpatialCell>>();
            int running = 0;
            int i = 1;
            int v = dicNode.Values.Count;
            foreach (var node in dicNode.Values)
            {
                NodeSaveTask _nodes = new NodeSaveTask();
                _nodes.saveRequest = _param;
                _nodes._node = node;
                // Nodes whose data is not ready go through Loader.LoadCellDispatchAlt before their
                // task is created.
                if (!_nodes._node.dataReady)
                    Loader.LoadCellDispatchAlt(_nodes._node);
                var task = new System.Threading.Tasks.Task<SpatialCell>(_nodes.RunSave);
                tasks.Add(task);
                task.Start();
                running += 1;
                i++;
                // A batch is awaited when i reaches v or when FrameBufferDepth tasks are running.
                // Example: with 3 nodes, i becomes 2, 3, 4, so waits happen after the second and
                // third nodes. WaitAll rethrows a failed task as an AggregateException.
                if (i >= (v) || running == Config.FrameBufferDepth)
                {
                    var w = tasks.ToArray();
                    System.Threading.Tasks.Task.WaitAll(w);
                    foreach (var t in tasks)
                    {
                        bounds.Min = math.min(t.Result.Min, bounds.Min);
                        bounds.Max = math.max(t.Result.Max, bounds.Max);
                        foreach (var c in t.Result.Items)
                        {
                            splats.AddLast(c);
                        }
                        // Each node's data and item list are released before the next batch
                        // starts.
                        t.Result.Node.ReleaseData();
                        t.Result.Items.Clear();
                    }
                    tasks.Clear();
                    running = 1;
                }
            }
            // An empty level writes no file and still reports success.
            if (splats.Count == 0)
                return true;
            return Utils.WriteSplatFile(ref splats, bounds, sourceDir, nodeManager);
        }
    }
}
