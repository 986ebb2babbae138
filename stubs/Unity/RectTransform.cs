// Stand-in for the Unity engine (UnityEngine RectTransform, Canvas, CanvasGroup, RectTransformUtility): a simple screen-space rect model.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// A Transform with a rectangle. Simple model of a screen-space overlay canvas: world units are screen
    /// pixels. The rect's size is sizeDelta plus the anchors' share of the parent rect; anchoredPosition is
    /// the pivot's place relative to the anchors' reference point in the parent rect. Changing anchors,
    /// pivot or size keeps the anchoredPosition of this rect and of the rects below it.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_SizeDelta = new Vector2(100f, 100f);
        private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

        internal RectTransform()
        {
        }

        internal void CopyRectFrom(RectTransform other)
        {
            m_AnchorMin = other.m_AnchorMin;
            m_AnchorMax = other.m_AnchorMax;
            m_SizeDelta = other.m_SizeDelta;
            m_Pivot = other.m_Pivot;
        }

        private Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        public Rect rect
        {
            get
            {
                Rect pr = ParentRect;
                Vector2 size = new Vector2(
                    m_SizeDelta.x + (m_AnchorMax.x - m_AnchorMin.x) * pr.width,
                    m_SizeDelta.y + (m_AnchorMax.y - m_AnchorMin.y) * pr.height);
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        private Vector2 AnchorReference
        {
            get
            {
                Rect pr = ParentRect;
                float ax = m_AnchorMin.x + (m_AnchorMax.x - m_AnchorMin.x) * m_Pivot.x;
                float ay = m_AnchorMin.y + (m_AnchorMax.y - m_AnchorMin.y) * m_Pivot.y;
                return new Vector2(pr.x + ax * pr.width, pr.y + ay * pr.height);
            }
        }

        public Vector2 anchoredPosition
        {
            get
            {
                Vector2 r = AnchorReference;
                Vector3 lp = localPosition;
                return new Vector2(lp.x - r.x, lp.y - r.y);
            }
            set
            {
                Vector2 r = AnchorReference;
                localPosition = new Vector3(r.x + value.x, r.y + value.y, localPosition.z);
            }
        }

        public Vector2 anchorMin
        {
            get => m_AnchorMin;
            set => ChangeLayout(() => m_AnchorMin = value);
        }

        public Vector2 anchorMax
        {
            get => m_AnchorMax;
            set => ChangeLayout(() => m_AnchorMax = value);
        }

        public Vector2 sizeDelta
        {
            get => m_SizeDelta;
            set => ChangeLayout(() => m_SizeDelta = value);
        }

        internal Vector2 pivot
        {
            get => m_Pivot;
            set => ChangeLayout(() => m_Pivot = value);
        }

        /// <summary>Applies a layout change keeping the anchoredPosition of this rect and the rects below it.</summary>
        private void ChangeLayout(Action change)
        {
            List<(RectTransform rt, Vector2 pos)> kept = new List<(RectTransform, Vector2)>();
            Collect(this, kept);
            change();
            foreach ((RectTransform rt, Vector2 pos) in kept)
            {
                rt.anchoredPosition = pos;
            }
        }

        private static void Collect(RectTransform rt, List<(RectTransform, Vector2)> kept)
        {
            kept.Add((rt, rt.anchoredPosition));
            foreach (Transform child in rt.ChildrenSnapshot())
            {
                if (child is RectTransform crt)
                {
                    Collect(crt, kept);
                }
            }
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>Whether the screen point lies in the rect (screen-space model: world units are pixels).</summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint)
        {
            if (rect == null)
            {
                return false;
            }
            if (!ScreenPointToLocalPointInRectangle(rect, screenPoint, null, out Vector2 local))
            {
                return false;
            }
            Rect r = rect.rect;
            return local.x >= r.xMin && local.x <= r.xMax && local.y >= r.yMin && local.y <= r.yMax;
        }

        /// <summary>The screen point in the rect's local coordinates (relative to its pivot).</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (rect == null)
            {
                return false;
            }
            Matrix4x4 toLocal = rect.worldToLocalMatrix;
            // the rect's plane: z = 0 in local space; the screen point sits on the canvas plane
            Vector3 p = toLocal.MultiplyPoint3x4(new Vector3(screenPoint.x, screenPoint.y, rect.position.z));
            localPoint = new Vector2(p.x, p.y);
            return true;
        }
    }

    /// <summary>
    /// A screen-space overlay canvas: a root canvas covers the screen (its rect is the screen size,
    /// centred), and world units under it are pixels.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour
    {
        public Canvas()
        {
            if (transform is RectTransform rt && rt.parent == null)
            {
                rt.sizeDelta = new Vector2(Screen.width, Screen.height);
                rt.position = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
            }
        }

        /// <summary>The factor the code reads for its screen conversions: 1 unless set (as a canvas scaler sets it); the stand-in's rects stay in pixels.</summary>
        public float scaleFactor { get; set; } = 1f;
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}
