/*
 * Keeps one process-wide list of Renderers and passes each request on to every one of them:
 * per-camera rendering, projection updates, memory trimming, disposal, and raycasts where the
 * nearest hit wins. It also remembers each camera's last transform matrix, so RenderForCameraD can
 * tell renderers whether the view changed since that camera's previous frame. Most loops run over
 * a ToArray snapshot, so a renderer may add or remove entries while being called.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RensaVia
{
    /// <summary>
    /// The registry of loaded Renderers: LCCManager renders, raycasts and trims memory through it.
    /// </summary>
    internal class RenderSystem
    {
        private static RenderSystem instance;

        private readonly List<Renderer> renderers = new List<Renderer>();
        // last camera placement per camera, to tell the renderers when the view moved
        private readonly Dictionary<Camera, Matrix4x4> cameraPoses = new Dictionary<Camera, Matrix4x4>();

        internal static RenderSystem Instance
        {
            get
            {
                // The instance is created on first access, and the getter takes no lock.
                if (instance == null)
                {
                    instance = new RenderSystem();
                }
                return instance;
            }
        }

        /// <summary>
        /// These are aliases of Instance, and each returns the same object.
        /// </summary>
        internal static RenderSystem GetInstanceB() => Instance;
        internal static RenderSystem GetInstanceD() => Instance;
        internal static RenderSystem GetInstanceE() => Instance;
        internal static RenderSystem GetInstanceG() => Instance;

        internal void AddRenderer(Renderer renderer)
        {
            // A renderer already in the list is ignored, so it is never rendered twice per call.
            if (!renderers.Contains(renderer))
            {
                renderers.Add(renderer);
            }
        }

        internal void AddRendererD(Renderer renderer) => AddRenderer(renderer);
        internal void AddRendererE(Renderer renderer) => AddRenderer(renderer);
        internal void AttachRenderer(Renderer renderer) => AddRenderer(renderer);

        internal void RemoveRendererC(Renderer renderer)
        {
            // Removing a renderer that is not in the list does nothing.
            renderers.Remove(renderer);
        }

        internal void RemoveRendererD(Renderer renderer) => RemoveRendererC(renderer);
        internal void RemoveRendererG(Renderer renderer) => RemoveRendererC(renderer);

        /// <summary>
        /// Each renderer renders for the camera; the frame is marked visible when the camera moved.
        /// </summary>
        internal void RenderForCameraD(Camera camera)
        {
            if (camera == null)
            {
                return;
            }
            Matrix4x4 pose = camera.transform.localToWorldMatrix;
            Matrix4x4 lastPose;
            FrameContext context = new FrameContext();
            // IsVisible is true the first time a camera is seen, or when its matrix differs at all
            // from the last one. For example, a camera held still gets true on its first frame,
            // then false.
            context.IsVisible = !cameraPoses.TryGetValue(camera, out lastPose) || lastPose != pose;
            // The pose is stored after the test, so the next call compares against this frame.
            cameraPoses[camera] = pose;
            foreach (Renderer renderer in renderers.ToArray())
            {
                renderer.RenderFrame(context, camera);
            }
        }

        /// <summary>
        /// When graphics or system memory runs high, the streaming renderers release their least recently used nodes.
        /// </summary>
        internal void UpdatePlatformStateC()
        {
            // Either limit alone is enough to trim; when both are under their limits, no renderer
            // is called.
            if (!GlobalParam.IsGraphicsMemoryFull() && !GlobalParam.IsSystemMemoryUsageHigh())
            {
                return;
            }
            foreach (Renderer renderer in renderers.ToArray())
            {
                renderer.RefreshShading(false);
            }
        }

        internal void DisposeRendererSetB()
        {
            foreach (Renderer renderer in renderers.ToArray())
            {
                renderer.Dispose();
            }
            renderers.Clear();
            // Clearing the poses makes the next render of every camera count as moved.
            cameraPoses.Clear();
        }

        internal void DrawRenderersG(int width, int height, float verticalFov, float aspect)
        {
            // This loop runs over the live list, not a copy, so UpdateProjection must not add or
            // remove renderers.
            foreach (Renderer renderer in renderers)
            {
                renderer.UpdateProjection(width, height, verticalFov, aspect);
            }
        }

        /// <summary>
        /// Nearest splat hit over all renderers (by distance to the ray origin).
        /// </summary>
        internal bool RaycastAny(Ray ray, out HitResult result, float maxDistance)
        {
            result = new HitResult(false);
            bool found = false;
            foreach (Renderer renderer in renderers.ToArray())
            {
                HitResult hit;
                // The comparison is strict less-than, so on equal distances the renderer earlier
                // in the list keeps the hit. maxDistance is passed to each renderer and not
                // checked here.
                if (renderer.Raycast(ray, out hit, maxDistance) && (!found || hit.dist2Origin < result.dist2Origin))
                {
                    result = hit;
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// Nearest collision-mesh hit over all renderers (by distance to the ray origin).
        /// </summary>
        internal bool RaycastMeshSeventh(Ray ray, out HitResult result)
        {
            result = new HitResult(false);
            bool found = false;
            foreach (Renderer renderer in renderers.ToArray())
            {
                HitResult hit;
                Bounds hitBounds;
                // hitBounds is not used. With no hit, result stays HitResult(false).
                if (renderer.RaycastMesh(ray, out hit, out hitBounds) && (!found || hit.dist2Origin < result.dist2Origin))
                {
                    result = hit;
                    found = true;
                }
            }
            return found;
        }

        internal List<Renderer> CopyRendererListJ()
        {
            // This returns a new list, so changes to it leave the registry alone; the Renderer
            // objects themselves are shared.
            return new List<Renderer>(renderers);
        }
    }
}
