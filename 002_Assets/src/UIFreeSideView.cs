/*
 * A panel that shows a door or window through its own camera, outlines it and lets the user drag
 * its edges to resize it. Update calls UpdateTarget, UpdateCamera and UpdateRender in that order.
 * UpdateTarget looks the target up again by type and id from the figure every frame, so m_target
 * is null whenever the panel is hidden or the item is gone. UpdateRender rebuilds the corners,
 * draws the outline, hit-tests the mouse against the four edges and tracks a held edge. On
 * release, OnHoldingEnd writes the drag back as a before-and-after pair around a figure Stash.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Vector3 = UnityEngine.Vector3;
using Vector2 = UnityEngine.Vector2;
using System.Runtime.CompilerServices;
using DordaTra.SimpleDrawer;
using I2.Loc;

namespace DordaTra
{
    public class UIFreeSideView : UIPanel
    {
        [SerializeField] private Camera m_camera;
        [SerializeField] private RawImage m_renderImage;
        [SerializeField] private Text m_tittle;
        [SerializeField] private Button m_closeButton;

        [SerializeField] private LocalizedString m_doorTittleText;
        [SerializeField] private LocalizedString m_windowTittleText;

        /// <summary>
        /// Type and id persist between frames. m_target is only a per-frame lookup result built
        /// from them.
        /// </summary>
        private EFamilyInstanceType m_targetType;
        private int m_targetId;
        private Accessory m_target;

        /// <summary>
        /// Set by a new target or a visibility change; UpdateCamera repositions the camera once and
        /// clears it.
        /// </summary>
        private bool m_cameraDirty = false;
        
        private Vector3 m_lookat = Vector3.zero;
        private Vector3 m_lookNormal = Vector3.zero;

        /// <summary>
        /// Handle of the outline polyline in Drawer; -1 means none has been created.
        /// </summary>
        private int m_polyId = -1;
        private List<Vector3> m_corners = new List<Vector3>();

        private ELine m_hoverLine = ELine.Invalid;
        private ELine m_holdingLine = ELine.Invalid;

        /// <summary>
        /// Corners are recomputed in every UpdateRender and are the edge endpoints that
        /// GetLineAtPosition tests.
        /// </summary>
        private Vector3 m_upperLeftCorner;
        private Vector3 m_upperRightCorner;
        private Vector3 m_bottomRightCorner;
        private Vector3 m_bottomLeftCorner;

        /// <summary>
        /// Target centre, used in GetWorldPosition as the depth at which mouse hits are placed.
        /// </summary>
        private Vector3 m_center;

        public Camera Camera
        {
            get { return m_camera; }
        }

        private Accessory.EDragingType m_dragingType = Accessory.EDragingType.Invalid;
        /// <summary>
        /// Drag state taken on the press frame; OnHoldingEnd compares against it and restores it.
        /// </summary>
        private DragingStateData m_startHoldingData;

        private bool m_hoverAnyLine
        {
            get { return m_hoverLine != ELine.Invalid; }
        }

        internal enum ELine
        {
            Invalid = 0,
            Upper = 1,
            Bottom = 2,
            Left = 3,
            Right = 4,
        }

        public Button CloseButton
        {
            get { return m_closeButton; }
        }

        /// <summary>
        /// For each edge, the point's offset from the edge start is projected onto the edge. Edges
        /// are skipped when the point lies behind the start or beyond the end. The perpendicular
        /// distance decides the nearest edge, which must be within maxDistance. For example, an
        /// edge from (0,0,0) to (1,0,0) and point (0.5,0.05,0) give distance 0.05.
        /// </summary>
        bool GetLineAtPosition(Vector3 pos, float maxDistance, out (Vector3, Vector3, ELine) ret)
        {
            // The default tuple carries ELine.Invalid (0), which is what a failed lookup leaves.
            ret = new();
            if (!Visible || m_target == null)
                return false;

            List <(Vector3, Vector3, ELine)> lines = new();
            lines.Add((m_upperLeftCorner, m_upperRightCorner, ELine.Upper));
            lines.Add((m_bottomLeftCorner, m_bottomRightCorner, ELine.Bottom));
            lines.Add((m_bottomLeftCorner, m_upperLeftCorner, ELine.Left));
            lines.Add((m_bottomRightCorner, m_upperRightCorner, ELine.Right));

            float minDis = float.MaxValue;
            (Vector3, Vector3, ELine) minLineInfo = new();

            foreach (var old in lines)
            {
                var target = old.Item1;
                var p = pos - target;
                var vector = old.Item2 - old.Item1;
                var direction = vector.normalized;
                var projection = Vector3.Project(p, direction);

                if (Vector3.Dot(p.normalized, direction) < 0)
                    continue;
                if (projection.magnitude > vector.magnitude)
                    continue;

                var dis = (projection - p).magnitude;
                if (dis < minDis)
                {
                    minDis = dis;
                    minLineInfo = old;
                }
            }

            // If every edge was skipped, minLineInfo keeps Invalid and no edge is returned,
            // however small maxDistance is.
            if (minLineInfo.Item3 != ELine.Invalid && minDis <= maxDistance)
            {
                ret = minLineInfo;
                return true;
            }

            return false;
        }
        
        /// <summary>
        /// Horizontal edges get the vertical-stretch icon and vertical edges the horizontal one.
        /// </summary>
        public EIcon UpdateEditingCursorType()
        {
            if (m_hoverLine == ELine.Upper || m_hoverLine == ELine.Bottom)
                return EIcon.StretchV;
            if (m_hoverLine == ELine.Left || m_hoverLine == ELine.Right)
                return EIcon.StretchH;
            return EIcon.Normal;
        }

        public void SetTarget(Accessory target)
        {
            // A target that is neither Door nor Window keeps the previous type and title but takes
            // the new id.
            if (target is Door)
            {
                m_targetType = EFamilyInstanceType.Door;
                m_tittle.text = m_doorTittleText;
            }
            else if (target is Window)
            {
                m_targetType = EFamilyInstanceType.Window;
                m_tittle.text = m_windowTittleText;
            }

            m_targetId = target.Id;
            m_cameraDirty = true;
        }

        void UpdateTarget()
        {
            // Cleared first so that a hidden panel, or a target missing from the figure, leaves it
            // null for this frame.
            m_target = null;
            if (!Visible)
                return;
            // A left click that selects a door or window makes it the panel's target on the same
            // frame.
            if (UIEditingCanvas.Figure.Inputs.LeftMouseButtonDown && UIEditingCanvas.Figure.Inputs.CurrentSelected != null && UIEditingCanvas.Figure.Inputs.CurrentSelected is Accessory)
                SetTarget(UIEditingCanvas.Figure.Inputs.CurrentSelected as Accessory);

            if (m_targetType == EFamilyInstanceType.Window && UIEditingCanvas.Figure.TryGetWindow(m_targetId, out var window))
            {
                m_target = window;
            }
            else if (m_targetType == EFamilyInstanceType.Door && UIEditingCanvas.Figure.TryGetDoor(m_targetId, out var door))
            {
                m_target = door;
            }

            if (m_target != null)
            {
                var pos = m_target.Position;
                pos.y = m_target.Up;
                var normal = m_target.Normal;
                var dir = pos.normalized;
                // The normal is flipped to point away from the world origin, so the camera placed
                // behind it views from the origin's side.
                if (Vector3.Dot(normal, dir) < 0)
                    normal = normal * -1;

                SetLookatPosition(pos, normal);
            }
        }

        void UpdateCamera()
        {
            if (Visible && m_target != null && m_cameraDirty)
            {
                // The normal is flattened to horizontal, and the camera sits 2 units back looking
                // along it. For example, lookat (5,1,0) and normal (1,0,0) give a camera at
                // (3,1,0) facing +x.
                var dir = Vector3.ProjectOnPlane(m_lookNormal, Vector3.up).normalized;
                var camPos = m_lookat + dir * -2f;

                m_camera.transform.position = camPos;
                m_camera.transform.rotation = Quaternion.LookRotation(dir);
                m_cameraDirty = false;
            }
        }

        bool GetViewport(out Vector2 viewport)
        {
            viewport = Vector2.zero;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(m_renderImage.rectTransform, Input.mousePosition, null, out var localPos))
            {
                // Unlike the clamped version in ClipableView, a point outside 0..1 fails here, so
                // a drag ends when the mouse leaves the image.
                float uvx = (localPos.x + m_renderImage.rectTransform.rect.width / 2f) / m_renderImage.rectTransform.rect.width;
                float uvy = (localPos.y + m_renderImage.rectTransform.rect.height / 2f) / m_renderImage.rectTransform.rect.height;
                if (uvx < 0 || uvx > 1 || uvy < 0 || uvy > 1)
                    return false;

                viewport.x = uvx;
                viewport.y = uvy;
                return true;
            }

            return false;
        }

        bool GetWorldPosition(out Vector3 worldPos)
        {
            worldPos = Vector3.zero;
            if (GetViewport(out var uv))
            {
                // Only the centre's depth is kept and its x and y are replaced with the mouse's,
                // so the hit lands at the target's distance from the camera.
                var viewport = Camera.WorldToViewportPoint(m_center);
                viewport.x = uv.x;
                viewport.y = uv.y;
                worldPos = Camera.ViewportToWorldPoint(viewport);
                return true;
            }

            return false;
        }

        void UpdateRender()
        {
            if (!Visible || m_target == null)
            {
                // Hiding the panel or losing the target removes the outline and resets the handle,
                // so the next frame creates a fresh polyline.
                if (Drawer.Exist(m_polyId))
                {
                    Drawer.Destroy(m_polyId);
                    m_polyId = -1;
                }

                return;
            }

            Vector3 pos = m_target.Position;
            pos.y = m_target.Up;

            m_corners.Clear();
            m_center = pos;
            // Corners are offset by half the height on world up and half the width along
            // Direction. For example, pos (0,1,0), width 1, height 2 and Direction (1,0,0) give an
            // upper left of (-0.5,2,0).
            m_upperLeftCorner = pos + Vector3.up * m_target.Height / 2f - m_target.Direction * m_target.Width / 2f;
            m_upperRightCorner = pos + Vector3.up * m_target.Height / 2f + m_target.Direction * m_target.Width / 2f;
            m_bottomRightCorner = pos - Vector3.up * m_target.Height / 2f + m_target.Direction * m_target.Width / 2f;
            m_bottomLeftCorner = pos - Vector3.up * m_target.Height / 2f - m_target.Direction * m_target.Width / 2f;

            m_corners.Add(m_upperLeftCorner);
            m_corners.Add(m_upperRightCorner);
            m_corners.Add(m_bottomRightCorner);
            m_corners.Add(m_bottomLeftCorner);

            if (m_polyId == -1)
            {
                m_polyId = Drawer.DrawPolyline(m_corners, true, Color.white, false);
            }
            else
            {
                Drawer.DrawPolyline(m_polyId, m_corners, true, Color.white);
            }

            // A held edge stays the hovered one, so the stretch cursor persists while dragging
            // even if the mouse drifts off the line.
            m_hoverLine = m_holdingLine;
            Vector3 worldPos = Vector3.zero;
            if (m_hoverLine == ELine.Invalid && GetWorldPosition(out worldPos))
            {
                // Hover tolerance is 0.1 world units, measured at the target's depth.
                if (GetLineAtPosition(worldPos, 0.1f, out var ret))
                {
                    m_hoverLine = ret.Item3;
                }
            }

            // A hold starts only on the press frame. worldPos is valid here because hover could
            // only come from the hit test above.
            if (m_holdingLine == ELine.Invalid && m_hoverLine != ELine.Invalid && Input.GetMouseButtonDown(0))
            {
                m_holdingLine = m_hoverLine;
                m_dragingType = Accessory.EDragingType.Invalid;
                if (m_holdingLine == ELine.Left || m_holdingLine == ELine.Right)
                {
                    // The target decides from the press position which side moves; side edges
                    // choose a width drag and the top or bottom edge a height drag.
                    m_dragingType = m_target.GetWidthDragingType(worldPos);
                }
                else if (m_holdingLine == ELine.Upper || m_holdingLine == ELine.Bottom)
                {
                    m_dragingType = m_target.GetHeightDragingType(worldPos);
                }

                OnHoldingStart(m_target);
            }

            if (m_holdingLine != ELine.Invalid)
            {
                // Releasing the button or leaving the image ends the hold.
                if (!(Input.GetMouseButton(0) && GetViewport(out var viewport)))
                {
                    m_holdingLine = ELine.Invalid;
                    OnHoldingEnd(m_target);
                }
            }

            if (m_holdingLine != ELine.Invalid)
            {
                OnHoldingLine();
            }
        }

        void OnHoldingEnd(Accessory target)
        {
            // Nothing is recorded if the snapshot belongs to a different target or the state did
            // not change.
            if (m_startHoldingData != null && m_startHoldingData.TargetId == target.Id)
            {
                var newStateData = target.GetDragStateData();
                if (!newStateData.IsDataChanged(m_startHoldingData))
                    return;

                var figure = target.Figure;
                // The start state is restored before Stash. The target is then looked up again by
                // id and given the new state, so the stash sees the pre-drag values.
                target.ApplyDragStateData(m_startHoldingData);
                figure.Stash();
                if (target is Door && figure.TryGetDoor(target.Id, out var door))
                {
                    door.ApplyDragStateData(newStateData);
                }
                else if (target is Window && figure.TryGetWindow(target.Id, out var window))
                {
                    window.ApplyDragStateData(newStateData);
                }
            }
        }

        void OnHoldingStart(Accessory target)
        {
            m_startHoldingData = target.GetDragStateData();
        }

        protected void SetLookatPosition(Vector3 pos, Vector3 normal)
        {
            m_lookat = pos;
            m_lookNormal = normal;
        }

        protected override void OnVisibleChange()
        {
            base.OnVisibleChange();
            // Any show or hide marks the camera dirty so it is placed again on the next visible
            // frame.
            m_cameraDirty = true;
        }

        void OnHoldingLine()
        {
            if (GetWorldPosition(out var worldPos))
            {
                // An Invalid drag type matches neither branch, so the hold then changes nothing.
                if (m_dragingType == Accessory.EDragingType.Left || m_dragingType == Accessory.EDragingType.Right)
                {
                    m_target.DragingWidth(worldPos, m_dragingType);
                }
                else if (m_dragingType == Accessory.EDragingType.Top || m_dragingType == Accessory.EDragingType.Bottom)
                {
                    m_target.DragingHeight(worldPos, m_dragingType);
                }
            }
        }

        private void Update()
        {
            UpdateTarget();
            UpdateCamera();
            UpdateRender();
        }
    }
}
