/*
 * Registers this object's mesh-collider bounds as a clip box with Main, refreshing it on each
 * view-type change and clearing it when disabled or in multi-view mode.
 */
using UnityEngine;

namespace DordaTra
{
    public class LCCBoxColiderCliper : MonoBehaviour
    {
        private void UpdateClip()
        {
            if (!this.enabled || CameraManager.isMultiViews)
            {
                Main.SetClipBoxs(this, null);
                return;
            }

            var cd = GetComponent<MeshCollider>();
            // Without a MeshCollider nothing is sent, so any earlier registration stays.
            if (cd != null)
            {
                // The inverse maps world points into box space, where the bounds span -0.5 to 0.5;
                // size (2,4,2) sends (1,2,1) to (0.5,0.5,0.5).
                var clipMatrix = Matrix4x4.TRS(cd.bounds.center, Quaternion.identity, cd.bounds.size);
                Main.SetClipBoxs(this, clipMatrix.inverse);
            }
        }

        private void OnEnable()
        {
            CameraManager.OnViewTypeUpdate += UpdateClip;
            UpdateClip();
        }
        private void OnDisable()
        {
            CameraManager.OnViewTypeUpdate -= UpdateClip;
            Main.SetClipBoxs(this, null);
        }
    }
}
