/*
 * Runs a point-to-point measuring tool. While the toolbar's measure command is active, left clicks
 * on the scene drop points, right clicks remove them, and a gizmo drags the selected point. Points
 * are pooled in m_points and only deactivated, never destroyed, and their order in that list is
 * the order of the polyline. Any change sets m_measureDirty, and Update then redraws once by
 * rebuilding a line and a millimetre label for each pair of consecutive active points. The tool
 * switches itself off and hides its points when the main camera leaves perspective view or a
 * modeling panel or drawing is active.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using DordaTra;
using DordaTra.Gizmo;

public class Measurement : MonoBehaviour
{
    /// <summary>
    /// Segments from the last redraw; RenderMesureData destroys and rebuilds all of them and
    /// m_labels each time.
    /// </summary>
    private List<LineRenderer> m_lines = new List<LineRenderer>();
    /// <summary>
    /// Every marker ever created, active or not; list order decides which points are joined.
    /// </summary>
    private List<MeasurePoint> m_points = new List<MeasurePoint>();
    private List<MeasureLabel> m_labels = new List<MeasureLabel>();
    /// <summary>
    /// Set by any change to points or mode, and cleared after one redraw in Update.
    /// </summary>
    private bool m_measureDirty = false;

    [SerializeField]
    private LineRenderer m_linePrefab;

    [SerializeField]
    private MeasurePoint m_pointPrefab;

    [SerializeField]
    private MeasureLabel m_labelPrefab;

    [SerializeField]
    private GameObject m_measurementTip;

    [SerializeField]
    private MyGizmo m_gizmoPrefab;

    /// <summary>
    /// Point the gizmo edits; null means no selection, which makes UpdateGizmo destroy the gizmo.
    /// </summary>
    private MeasurePoint m_selectingPoint;
    private MyGizmo m_gizmo;

    /// <summary>
    /// Read through UIManager on each access rather than cached.
    /// </summary>
    private UIToolBarCommand m_measureCommand
    {
        get { return UIManager.ToolBar.MeasureCommand; }
    }

    void Start()
    {
        m_measureCommand.SetClickHandler(OnMeasureCommandClick);
    }

    /// <summary>
    /// Toggles measuring, but refuses to turn on outside perspective view; whenever the result is
    /// inactive, all points are hidden.
    /// </summary>
    void OnMeasureCommandClick()
    {
        if (m_measureCommand.Activated)
        {
            m_measureCommand.Activated = false;
        }
        else
        {
            if (CameraManager.isMainCameraPerspectiveView)
            {
                m_measureCommand.Activated = true;
            }
        }
        if (!m_measureCommand.Activated)
        {
            ClearAllPoints();
        }
        // Forces a redraw so lines and labels vanish once points are cleared.
        m_measureDirty = true;
    }

    /// <summary>
    /// Reuses the first inactive pooled marker before instantiating a new one.
    /// </summary>
    internal MeasurePoint AddPoint(Vector3 pos)
    {
        var point = m_points.Find((p) => !p.gameObject.activeSelf);
        if (point == null)
        {
            point = Instantiate(m_pointPrefab.gameObject, pos, Quaternion.identity, transform)
                .GetComponent<MeasurePoint>();
            m_points.Add(point);
        }
        else
        {
            point.transform.position = pos;
            point.gameObject.SetActive(true);
            // Moving the reused marker to the end keeps list order equal to placement order, so
            // the new point joins the last placed point rather than its old slot.
            m_points.Remove(point);
            m_points.Add(point);
        }
        return point;
    }

    /// <summary>
    /// Deactivates instead of destroying so AddPoint can reuse markers; callers set m_measureDirty
    /// to refresh the lines.
    /// </summary>
    internal void ClearAllPoints()
    {
        foreach (var point in m_points)
        {
            point.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Tries the scene raycast first. On a miss, it unprojects the cursor at the depth of the last
    /// entry in m_points: if that point lies 5 units ahead along the camera's forward axis, the
    /// mouse is converted at z = 5. Returns false outside perspective view or before any point
    /// exists.
    /// </summary>
    internal bool RayCast(out Vector3 hitPos)
    {
        hitPos = Vector3.zero;
        if (CameraManager.isMainCameraPerspectiveView)
        {
            if (Main.RayCast(out hitPos))
            {
                return true;
            }
            else
            {
                if (m_points.Count > 0)
                {
                    var camera = CameraManager.MainCameraControl.Camera;
                    float distance = Vector3.Project(m_points[m_points.Count - 1].transform.position - camera.transform.position, camera.transform.forward).magnitude;
                    var mousePos = Input.mousePosition;
                    mousePos.z = distance;
                    hitPos = DordaTra.CameraManager.ScreenToWorldPoint(mousePos);
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the first active marker, in list order, whose collider bounds the mouse ray crosses,
    /// or null.
    /// </summary>
    internal MeasurePoint GetHoverPoint()
    {
        var mousePos = Input.mousePosition;
        var ray = CameraManager.ScreenPointToRay(DordaTra.CameraManager.GetMainViewCamera(), mousePos);
        foreach (var point in m_points)
        {
            if (point.gameObject.activeSelf)
            {
                if (point.Bounds.IntersectRay(ray))
                {
                    return point;
                }
            }
        }
        return null;
    }

    void Update()
    {
        // Measuring is only offered in perspective view with no modeling panel open and nothing
        // being drawn.
        m_measureCommand.interactable = CameraManager.isMainCameraPerspectiveView && !DordaTra.UIModelingTools.anyPanelVisible && !DordaTra.UIModelingTools.isDrawingAnyTarget;
        // m_points also counts deactivated markers, so once any point has existed this shuts the
        // tool down whenever it becomes unavailable.
        if (m_points.Count > 0 && !m_measureCommand.interactable)
        {
            m_measureCommand.Activated = false;
            ClearAllPoints();
            m_measureDirty = true;
        }
        if (m_measureCommand.Activated)
        {
            if (Input.GetMouseButtonDown(0))
            {
                var hoverPoint = GetHoverPoint();
                // Clicking an existing marker selects it and moves the gizmo onto it instead of
                // adding a point.
                if (hoverPoint != null)
                {
                    m_selectingPoint = hoverPoint;
                    if (m_gizmo != null)
                    {
                        m_gizmo.transform.position = m_selectingPoint.transform.position;
                    }
                }
                
                if (m_gizmo != null)
                {
                    m_gizmo.ForceUpdate();
                }
                
                // A new point needs a click on empty scene, not on UI and not while the gizmo is
                // dragged; placing one clears the selection.
                if (hoverPoint == null && !UIManager.IsPointOverAnyUI())
                {
                    if (m_gizmo == null || !m_gizmo.Holding)
                    {
                        Vector3 pos;
                        if (RayCast(out pos))
                        {
                            AddPoint(pos);
                            m_selectingPoint = null;
                            m_measureDirty = true;
                        }
                    }
                }
            }
        }
        // Right click works even when measuring is off: on a marker it removes that point,
        // elsewhere it drops the selection.
        if (Input.GetMouseButtonDown(1))
        {
            var hoverPoint = GetHoverPoint();
            if (hoverPoint != null)
            {
                hoverPoint.gameObject.SetActive(false);
                m_measureDirty = true;
            }
            else
            {
                m_selectingPoint = null;
            }
        }
        // Runs before the redraw so a point moved by the gizmo this frame is drawn at its new
        // position.
        UpdateGizmo();
        if (m_measureDirty)
        {
            RenderMesureData();
            m_measureDirty = false;
        }

        // Pan cursor while the gizmo is held or hovered, cross while measuring over the scene,
        // otherwise this component's cursor request is withdrawn.
        if (m_gizmo != null)
        {
            if (m_gizmo.Holding || m_gizmo.IsMouseHover())
            {
                CursorManager.RegisterCursor(this, EIcon.Pan);
            }
            else if(m_measureCommand.Activated && !UIManager.IsPointOverAnyUI())
            {
                CursorManager.RegisterCursor(this, EIcon.Cross);
            }
            else
            {
                CursorManager.Unregister(this);
            }
        }
        else
        {
            if (m_measureCommand.Activated && !UIManager.IsPointOverAnyUI())
            {
                CursorManager.RegisterCursor(this, EIcon.Cross);
            }
            else
            {
                CursorManager.Unregister(this);
            }
        }

        m_measurementTip.SetActive(m_measureCommand.Activated);
    }

    /// <summary>
    /// Keeps at most one gizmo: it is created when a live selection exists and destroyed when the
    /// selection is cleared or its marker deactivated. When the gizmo reports Moved, the selected
    /// point follows it and a redraw is requested.
    /// </summary>
    internal void UpdateGizmo()
    {
        if (m_selectingPoint != null && m_selectingPoint.gameObject.activeSelf)
        {
            if (m_gizmo == null)
            {
                m_gizmo = Instantiate(m_gizmoPrefab.gameObject, m_selectingPoint.transform.position, Quaternion.identity, transform).GetComponent<MyGizmo>();
                m_gizmo.ForceUpdate();
            }
        }
        else
        {
            if (m_gizmo != null)
            {
                Destroy(m_gizmo.gameObject);
                m_gizmo = null;
            }
        }

        if (m_gizmo != null && m_selectingPoint != null)
        {
            if (m_gizmo.Moved)
            {
                m_selectingPoint.transform.position = m_gizmo.transform.position;
                m_measureDirty = true;
            }
        }
    }

    /// <summary>
    /// Throws away all earlier lines and labels and rebuilds them from the active markers in list
    /// order, so N active points give N-1 segments, each with a label at its midpoint.
    /// </summary>
    internal void RenderMesureData()
    {
        foreach (var line in m_lines)
        {
            Destroy(line.gameObject);
        }
        m_lines.Clear();
        foreach (var label in m_labels)
        {
            Destroy(label.gameObject);
        }
        m_labels.Clear();
        var pnts = m_points.FindAll((p) => p.gameObject.activeSelf)?.Select(p => p.transform.position)?.ToList();

        if (pnts.Count > 0)
        {
            for (int i = 1; i < pnts.Count; i++)
            {
                var start = pnts[i - 1];
                var end = pnts[i];
                var line = Instantiate(m_linePrefab.gameObject, transform).GetComponent<LineRenderer>();
                line.startColor = line.endColor = Color.white;
                line.positionCount = 2;
                line.SetPosition(0, start);
                line.SetPosition(1, end);
                line.useWorldSpace = true;
                line.loop = false;
                m_lines.Add(line);

                var label = Instantiate(m_labelPrefab.gameObject, transform).GetComponent<MeasureLabel>();
                label.transform.position = (start + end) / 2;
                // Called at once so the new label faces the camera before its first frame.
                label.Update();
                // World distance times 1000, rounded to a whole number: a segment 0.2504 units
                // long reads "250mm".
                label.Text.text = string.Format("{0}mm", Mathf.RoundToInt((end - start).magnitude * 1000));
                m_labels.Add(label);
            }
        }
    }
}
