/*
 * Picks the camera whose view is drawn, exports one level of loaded splat nodes to a file, and
 * runs the per-frame cull, traverse and render path. SetActiveCamera must run before RenderCamera,
 * because RenderCamera reads ActiveCamera and the buffer and render parameters that
 * SetActiveCamera binds. CullPlanes and the camera's local pose are shared between the culling,
 * traversal and render steps.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Assertions;
namespace RensaVia
{
    public partial class Renderer
    {
        private void SetActiveCamera(Camera cc)
        {
            ActiveCamera = cc;
            GraphicsBuffer view;
            // Each camera gets its own structured buffer of BufferCount 4-byte entries, made on
            // first use and reused after that. If none is cached and BufferCount is 0,
            // CurrentBuffer keeps its previous buffer.
            if (CameraBuffers.TryGetValue(cc, out view))
                CurrentBuffer = view;
            else if (BufferCount > 0)
            {
                GraphicsBuffer to_pass = new GraphicsBuffer(GraphicsBuffer.Target.Structured, BufferCount, 4/*sizeof(uint)*/);
                // add to dictionary
                CameraBuffers.Add(cc, to_pass);

                CurrentBuffer = to_pass;
            }
            AuxRenderParams.camera = ActiveCamera;
            // Every branch leaves PointsMode equal to whether the camera is not tagged "points". A
            // "points" camera binds the buffer to PointRenderParams, and any other camera binds it
            // to mainRenderParams. For example, with PointsMode true and a "points" camera,
            // PointsMode becomes false and the point parameters are used.
            if (PointsMode)
            {
                if (cc.tag.Equals("points"))
                {
                    PointsMode = false;
                    PointRenderParams.camera = cc;
                    PointRenderParams.matProps.SetBuffer(ShaderPropertyIds.PropertyId01, CurrentBuffer);
                }
                else
                {
                    mainRenderParams.camera = cc;
                    mainRenderParams.matProps.SetBuffer(ShaderPropertyIds.PropertyId01, CurrentBuffer);
                }
            }
            else
            {
                if (!cc.tag.Equals("points"))
                {
                    PointsMode = true;
                    mainRenderParams.camera = cc;
                    mainRenderParams.matProps.SetBuffer(ShaderPropertyIds.PropertyId01, CurrentBuffer);
                }
                else
                {
                    PointRenderParams.camera = cc;
                    PointRenderParams.matProps.SetBuffer(ShaderPropertyIds.PropertyId01, CurrentBuffer);
                }
            }

            UpdateProjection(cc.pixelWidth, cc.pixelHeight, cc.fieldOfView, cc.aspect);

        }

        private void ExportCloud(string lccname, int iteration = 0)
        {
            Dictionary<uint, SplatRenderer> nodedict = nodeManager.GetLevelNodes(iteration);
            Bounds3 _bounds = new Bounds3
            {
                Min = BoundsMin,
                Max = BoundsMax,
            };
            LinkedList<PoseData> nodesplats_collector = new LinkedList<PoseData>();

            foreach (var n in nodedict.Values)
            {
                // Nodes whose data is not ready are loaded first, so extraction has splats to
                // read.
                if (!n.dataReady)
                    Loader.LoadCellDispatch(n);

                // The bounds that extraction reports are discarded, and the file uses BoundsMin
                // and BoundsMax instead.
                float3 dummy_bounds_min;
                float3 dummy_bounds_max;
                ExtractSplats(ref nodesplats_collector, n, null, null, null, ExportKind.Export,
                    out dummy_bounds_min, out dummy_bounds_max);
            }

            // With no splats collected, nothing is written and OnComplete is not called.
            if (nodesplats_collector.Count == 0)
                return;

            Utils.WriteSplatFile(ref nodesplats_collector, _bounds, lccname, nodeManager);

            OnComplete();
        }


        void RenderCamera(EditFlags e)
        {
            // Calculate positions in local space
            cameraPosition = rootTransform.worldToLocalMatrix.MultiplyPoint(ActiveCamera.transform.position);
            CameraLocalForward = rootTransform.worldToLocalMatrix.MultiplyVector(ActiveCamera.transform.forward);

            if (!FrustumDisabled)
            {
                // Each world-space frustum plane is moved into root-local space through its normal
                // and its point closest to the origin. This lets culling compare planes against
                // the local positions of the splats.
                FrustumPlanes = GeometryUtility.CalculateFrustumPlanes(ActiveCamera);
                for (int i = 0; i < 6; i++)
                {
                    PlaneNormal = FrustumPlanes[i].normal.normalized;
                    PlanePoint = FrustumPlanes[i].ClosestPointOnPlane(Vector3.zero);
                    LocalPlaneNormal = rootTransform.worldToLocalMatrix.MultiplyVector(PlaneNormal).normalized;
                    LocalPlanePoint = rootTransform.worldToLocalMatrix.MultiplyPoint(PlanePoint);
                    CullPlanes[i].SetFromNormalAndPoint(LocalPlaneNormal, LocalPlanePoint);
                }
            }

            // When the frustum is disabled, CullPlanes keep the values from the last frame that
            // computed them.
            if(ColliderCullingEnabled && nodeManager.HasColliders)
                Colliders.UpdateCellAndFlush(cameraPosition);

            if (GlobalParam.IsTelemetryEnabled)
            {
                // Telemetry mode only dispatches the sort and returns, which skips both traversal
                // and rendering.
                DispatchSort(e, CullPlanes);
                return;
            }

            // On Windows and Mac, traversal runs only while frustum culling is on, unless
            // ForceTraversal is set. On other platforms it always runs.
            if (ForceTraversal)
                Traversal?.TraverseSegment(cameraPosition, CameraLocalForward, e, CullPlanes);
            else if (GlobalParam.TargetPlatform == PlatformType.Windows || GlobalParam.TargetPlatform == PlatformType.Mac)
            {
                if (!FrustumDisabled)
                    Traversal?.TraverseSegment(cameraPosition, CameraLocalForward, e, CullPlanes);
            }
            else
            {
                Traversal?.TraverseSegment(cameraPosition, CameraLocalForward, e, CullPlanes);
            }

            // RenderFrame draws without frustum culling, and RenderFrame2 draws with the culling
            // planes computed above.
            if (FrustumDisabled)
            {
                RenderFrame(e);
                return;
            }
            RenderFrame2(e);

        }

        public void SetClampedDelta(float _delta)
        {
            if (_delta < 1126f)
                _delta = 334;
            if (_delta > 1461f)
                _delta = 1915;
            Config.MinWeight = _delta;
        }
        
        public void SetGraphicsAPI(GraphicsDeviceType _type)
        {
            GlobalParam.FallbackGraphicsDevice = _type;
            if (_type == GraphicsDeviceType.Direct3D11)
            {
                GlobalParam.FallbackGraphicsDevice = _type;
                Camera.main.allowHDR = true;
                Shader.EnableKeyword("_DX11");
            }
            else
            {
                GlobalParam.FallbackGraphicsDevice = _type;
                Camera.main.allowHDR = false;
                Shader.DisableKeyword("_DX11");
            }
            // A frame is drawn at once with the active camera, using the HDR setting and shader
            // keyword just applied.
            RenderFrame(new EditFlags { IsSelected = true, IsVisible = true }, ActiveCamera);

        }
        public bool IsFrustumDisabled()
        {
            return FrustumDisabled;
        }
    }
}
