using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace RensaVia
{
    public partial class Renderer
    {
        // set at each load until its first data is shown
        bool IsSwitchingMode;
        // true while the main (splat) params draw; false for a camera tagged "points"
        bool PointsMode;
        bool IsLocalFile;
        object PendingLock;
        int RenderQueueSnapshot;
        RenderMode CurrentRenderMode;

        internal Renderer(Transform _transform, ref AssetBundle _bundle, LCCManager _manager)
        {
            rootTransform = _transform;
            shaderBundle = _bundle;
            splatManager = _manager;
            ActiveCamera = Camera.main;
            CameraBuffers = new Dictionary<Camera, GraphicsBuffer>();
            CullPlanes = new Barrier[6];
            for (int i = 0; i < CullPlanes.Length; i++)
            {
                CullPlanes[i] = new Barrier(Vector3.up, Vector3.zero);
            }
            PendingLock = new object();
        }

        /// <summary>
        /// Render-all mode: take the splats the assembly thread gathered to the GPU buffers and sort them for the camera.
        /// </summary>
        private void RebuildSortBuffers()
        {
            lock (PendingLock)
            {
                SplatColorBuffer?.Dispose();
                SplatColorBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Raw, BufferCount, 32) { name = "splatData" };
                SplatColorBuffer.SetData(PendingPositions);
                if (EnableShcoef && nodeManager.EnableShcoef)
                {
                    SplatScaleBuffer?.Dispose();
                    SplatScaleBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Raw, BufferCount, Config.TileSize) { name = "splatSH" };
                    SplatScaleBuffer.SetData(PendingAuxPayload);
                    mainRenderParams.matProps.SetBuffer(ShaderPropertyIds.PropertyId04, SplatScaleBuffer);
                }

                SplatPositionBuffer?.Dispose();
                SplatPositionBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, BufferCount, 4) { name = "SortDistance" };

                // the index buffers of the cameras have the old count: start again with the active camera
                foreach (GraphicsBuffer item in CameraBuffers.Values)
                {
                    item?.Dispose();
                }
                CameraBuffers.Clear();
                CurrentBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, BufferCount, 4) { name = "SortIndices" };
                CameraBuffers.Add(ActiveCamera, CurrentBuffer);

                mainRenderParams.matProps.SetBuffer(ShaderPropertyIds.PropertyId01, CurrentBuffer);
                mainRenderParams.matProps.SetBuffer(ShaderPropertyIds.PropertyId03, SplatColorBuffer);
                mainRenderParams.matProps.SetInt(ShaderPropertyIds.PropertyId14, BufferCount - 1);
                PointRenderParams.matProps.SetBuffer(ShaderPropertyIds.PropertyId01, CurrentBuffer);
                PointRenderParams.matProps.SetBuffer(ShaderPropertyIds.PropertyId03, SplatColorBuffer);
                PointRenderParams.matProps.SetInt(ShaderPropertyIds.PropertyId14, BufferCount - 1);

                distSorterCompute.SetBuffer(0, ShaderPropertyIds.PropertyId17, CurrentBuffer);
                distSorterCompute.SetBuffer(1, ShaderPropertyIds.PropertyId17, CurrentBuffer);
                distSorterCompute.SetBuffer(1, ShaderPropertyIds.PropertyId18, SplatPositionBuffer);
                distSorterCompute.SetBuffer(1, ShaderPropertyIds.PropertyId03, SplatColorBuffer);
                distSorterCompute.SetInt(ShaderPropertyIds.PropertyId14, BufferCount);

                HasPendingData = false;
            }

            // the assembly thread may hand over the next batch
            renderHandler.isUesed = true;
            SortSplats();
        }

        /// <summary>
        /// Velbebex / Quest start: traversal, loader and cache thread, as the other mobile platforms start them.
        /// </summary>
        private void InitializePipeline()
        {
            Shader.DisableKeyword("_SHCOEF");
            IsLocalFile = false;
            if (ActiveLoad == null)
            {
                cacheThread = new DataCacheThread(this, Loader);
                ActiveLoad = new VelbebexDataLoadThread(AssemblyThread);
                Traversal = new VelbebexTraversal(ActiveLoad, AssemblyThread, this, ActiveCamera.pixelRect.height, ActiveCamera.fieldOfView);
                cacheThread.StartDelayedWorker3();
                Traversal.EnterChild(nodeManager.PrimaryMeta.totalLevel);
                ActiveLoad.Bind(Loader);
            }
        }

        /// <summary>
        /// Focal length and projection for a render target of the given size and vertical field of view.
        /// </summary>
        internal void UpdateProjection(int width, int height, float fov, float aspect)
        {
            ApplyProjection();
            PointSize = 0.5f * height / Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);
            lastPixelWidth = width;
            if (FrustumDisabled)
            {
                mainRenderParams.matProps.SetVector(ShaderProps.PropertyId12, new Vector2(PointSize, PointSize));
                mainRenderParams.matProps.SetMatrix(ShaderProps.PropertyId10, ClipMatrix);
                PointRenderParams.matProps.SetMatrix(ShaderProps.PropertyId10, ClipMatrix);
            }
            else
            {
                nodeManager.ApplyMatrixAll(PointSize, ClipMatrix);
            }
            AuxRenderParams.matProps.SetVector(ShaderProps.PropertyId12, new Vector2(PointSize, PointSize));
            AuxRenderParams.matProps.SetMatrix(ShaderProps.PropertyId10, ClipMatrix);
        }

        // The meta of the scan goes beside the exported levels for the converter
        private void WriteExportManifest(string _binPath)
        {
            File.Copy(SourcePath, Path.Combine(_binPath, "meta.lcc"), true);
        }

        private int CompareNodeKeys(SplatRenderer x, SplatRenderer y)
        {
            return ComparerCache.ItemComparer.CompareNodeKeysCached(x, y);
        }
    }
}
