using UnityEngine;

namespace DordaTra.Gizmo
{
    /// <summary>
    /// Move gizmo: three axis handles drawn from its position; dragging a handle moves the gizmo along that axis.
    /// </summary>
    public class MyGizmo : MonoBehaviour
    {
        [SerializeField] private float m_handleLength = 80f;   // pixels on screen
        [SerializeField] private float m_pickDistance = 8f;    // pixels

        private static readonly Vector3[] m_axes = { Vector3.right, Vector3.up, Vector3.forward };
        private int m_hoverAxis = -1;
        private int m_holdingAxis = -1;
        private float m_holdingOffset;

        public bool Holding => m_holdingAxis >= 0;
        public bool Moved { get; private set; }

        public bool IsMouseHover()
        {
            return m_hoverAxis >= 0;
        }

        /// <summary>
        /// Reads the mouse now: the hovered handle, and a press on it starts holding.
        /// </summary>
        public void ForceUpdate()
        {
            m_hoverAxis = PickAxis(Input.mousePosition);
            if (!Holding && m_hoverAxis >= 0 && Input.GetMouseButtonDown(0))
            {
                m_holdingAxis = m_hoverAxis;
                m_holdingOffset = AxisParameter(m_holdingAxis, Input.mousePosition);
            }
        }

        private void Update()
        {
            Moved = false;
            if (Holding)
            {
                if (Input.GetMouseButton(0))
                {
                    float move = AxisParameter(m_holdingAxis, Input.mousePosition) - m_holdingOffset;
                    if (move != 0)
                    {
                        transform.position += m_axes[m_holdingAxis] * move;
                        Moved = true;
                    }
                }
                else
                {
                    m_holdingAxis = -1;
                }
            }
            ForceUpdate();
        }

        // distance along the axis from the gizmo to the point of the axis line nearest to the mouse ray
        private float AxisParameter(int axis, Vector3 mousePosition)
        {
            Ray ray = CameraManager.ScreenPointToRay(mousePosition);
            Vector3 a = m_axes[axis];
            Vector3 d = ray.direction.normalized;
            Vector3 w = transform.position - ray.origin;
            float b = Vector3.Dot(a, d);
            float denom = 1 - b * b;
            if (denom < 1e-6f)
            {
                return m_holdingOffset;
            }
            return (b * Vector3.Dot(d, w) - Vector3.Dot(a, w)) / denom;
        }

        // the handle nearest to the mouse on screen, -1 if none is within the pick distance
        private int PickAxis(Vector3 mousePosition)
        {
            Camera cmr = CameraManager.GetMainViewCamera();
            Vector3 center = cmr.WorldToScreenPoint(transform.position);
            if (center.z <= 0)
            {
                return -1;
            }

            int nearest = -1;
            float nearestDistance = m_pickDistance;
            Vector3 start = new Vector3(center.x, center.y, 0);
            Vector3 mouse = new Vector3(mousePosition.x, mousePosition.y, 0);
            for (int i = 0; i < m_axes.Length; i++)
            {
                Vector3 end = cmr.WorldToScreenPoint(transform.position + m_axes[i]);
                Vector3 dir = new Vector3(end.x, end.y, 0) - start;
                if (end.z <= 0 || dir.magnitude < 1e-3f)
                {
                    continue;
                }

                dir = dir.normalized;
                float along = Mathf.Clamp(Vector3.Dot(mouse - start, dir), 0, m_handleLength);
                float distance = (mouse - (start + dir * along)).magnitude;
                if (distance <= nearestDistance)
                {
                    nearest = i;
                    nearestDistance = distance;
                }
            }
            return nearest;
        }
    }
}
