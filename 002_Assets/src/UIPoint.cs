/*
 * Keeps a screen element over a world point by reprojecting that point whenever it is set and
 * again late in every frame.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DordaTra
{
    /// <summary>
    /// A screen marker that follows a point of the world.
    /// </summary>
    public class UIPoint : MonoBehaviour
    {
        [SerializeField] private Text m_tip;

        private Vector3 m_worldPosition;

        public RectTransform rectTransform => transform as RectTransform;
        public Vector3 WorldPosition => m_worldPosition;

        public void SetPosition(Vector3 worldPosition)
        {
            m_worldPosition = worldPosition;
            // Projected at once so the marker is placed correctly before its first LateUpdate.
            UpdateDisplay();
        }

        public void SetTip(string tip)
        {
            m_tip.text = tip;
        }

        private void LateUpdate()
        {
            // LateUpdate runs after the camera has moved in Update, so the marker matches the
            // frame being drawn.
            UpdateDisplay();
        }

        /// <summary>
        /// Virtual so subclasses can change how the marker is placed.
        /// </summary>
        protected virtual void UpdateDisplay()
        {
            transform.position = CameraManager.WorldToScreenPoint(m_worldPosition);
        }
    }
}
