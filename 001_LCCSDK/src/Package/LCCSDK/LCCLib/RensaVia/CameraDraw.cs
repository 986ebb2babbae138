/*
 * Asks the bound LCCManager to refresh its watermark after rendering. It uses OnPostRender for the
 * built-in pipeline and RenderPipelineManager.endCameraRendering for scriptable pipelines. Until
 * one of the equivalent binding methods sets the manager, both callbacks do nothing. The pipeline
 * event is subscribed in OnEnable and removed in OnDisable, which keeps the handler from outliving
 * the component's enabled state.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace RensaVia
{
    public class CameraDraw : MonoBehaviour
    {
        /// <summary>
        /// Every binding method below does the same assignment, so whichever was called last
        /// determines the manager.
        /// </summary>
        internal void BindManager(LCCManager manager)
        {
            this.manager = manager;
        }

        internal void AttachManager(LCCManager manager)
        {
            this.manager = manager;
        }

        internal void ConnectManager(LCCManager manager)
        {
            this.manager = manager;
        }

        internal void LinkManager(LCCManager manager)
        {
            this.manager = manager;
        }

        /// <summary>
        /// Unity calls this only when the component sits on a camera's GameObject under the
        /// built-in render pipeline.
        /// </summary>
        private void OnPostRender()
        {
            LCCManager owner = this.manager;
            // The null-conditional call makes this a no-op until a manager is bound.
            owner?.NotifyWatermarkRefresh();
        }

        internal void AssignManager(LCCManager manager)
        {
            this.manager = manager;
        }

        /// <summary>
        /// The static event outlives this component, so the subscription has to be undone in
        /// OnDisable or the handler keeps firing.
        /// </summary>
        private void OnEnable()
        {
            RenderPipelineManager.endCameraRendering += this.OnEndCameraRendering;
        }

        internal void WireManager(LCCManager manager)
        {
            this.manager = manager;
        }

        internal void PlugManager(LCCManager manager)
        {
            this.manager = manager;
        }

        internal void RegisterManager(LCCManager manager)
        {
            this.manager = manager;
        }

        internal void TakeManager(LCCManager manager)
        {
            this.manager = manager;
        }

        /// <summary>
        /// The camera argument is ignored, so the refresh runs once for every camera rendered in a
        /// frame, not only this object's camera.
        /// </summary>
        private void OnEndCameraRendering(ScriptableRenderContext context, Camera camera)
        {
            LCCManager owner = this.manager;
            owner?.NotifyWatermarkRefresh();
        }

        private void OnDisable()
        {
            RenderPipelineManager.endCameraRendering -= this.OnEndCameraRendering;
        }

        internal void SetOwner(LCCManager manager)
        {
            this.manager = manager;
        }

        internal void UseManager(LCCManager manager)
        {
            this.manager = manager;
        }

        private LCCManager manager;
    }
}
