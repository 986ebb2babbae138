/*
 * Represents a wall segment that stores only the ids of its two endpoints and resolves their
 * positions through its Figure on every use. Each geometry query and the midpoint Position go
 * through GetEndpoint, so an id missing from the Figure makes them throw. Render turns the segment
 * into a four-corner strip of the current thickness and caches those corners and their bounds. Ray
 * picking and overlap checks read that cache, so they reflect the last Render. Dragging records
 * each endpoint's offset from the cursor on mouse down, then moves both endpoints by the same
 * amount while the cursor moves.
 */
using Garlera.SDK;
using UnityEngine;
using System;
using System.Linq;

namespace DordaTra.SimpleDrawer
{
    public class Line : IInputHandler
    {
        private int m_id;
        /// <summary>
        /// Strip corners in the order p0 + n, p0 - n, p1 - n, p1 + n, where n is half the thickness
        /// along the normal. They are only refreshed by UpdateVertexes.
        /// </summary>
        private Vector3[] m_vertexes;
        private float m_thiness;
        private Bounds m_bounds;
        private RectangleRender m_render;

        private Vector3 m_pointId0DragingOffset;
        private Vector3 m_pointId1DragingOffset;

        /// <summary>
        /// Thickness is never set below this value.
        /// </summary>
        private float m_defaultThiness = 0.079f;

        private Color m_defaultColor = new Color(107f / 255f, 142f / 255f, 1f);
        private Color m_highlightenColor = new Color(194f / 255, 208f / 255, 1f);

        public int PointId0 { get; private set; }
        public int PointId1 { get; private set; }
        public Figure Figure { get; private set; }
        public Vector3 Position
        {
            get
            {
                GetEndpoint(out Point p0, out Point p1);
                return (p0.Position + p1.Position) / 2;
            }
            // Translates both endpoints by the same amount, keeping length and direction. For
            // example, with endpoints (0,0,0) and (2,0,0), setting (1,0,1) moves both by (0,0,1).
            set
            {
                GetEndpoint(out Point p0, out Point p1);
                var center = (p0.Position + p1.Position) / 2f;
                var diff = value - center;
                p0.Position += diff;
                p1.Position += diff;
            }
        }
        public Bounds Bounds => m_bounds;
        public int Id => m_id;
        public float Thiness => m_thiness;
        private Camera m_camera => Figure.Camera;

        public Line(int nodeId0, int nodeId1, Figure figure)
        {
            if (figure == null) { Debug.LogError("Line: figure missing!!!"); }
            // The id comes from the object's hash code; Clone copies it, so a clone and its source
            // share one id.
            m_id = GetHashCode();
            PointId0 = nodeId0;
            PointId1 = nodeId1;
            Figure = figure;
            m_vertexes = new Vector3[4];
            m_render = new RectangleRender("WallLineRenderMaterial", -1);
            m_render.SetColor(m_defaultColor);
            m_thiness = m_defaultThiness;
        }

        /// <summary>
        /// Copies the id, thickness and cached corners but not the bounds or drag offsets; the copy
        /// gets its own renderer with the default color.
        /// </summary>
        public Line Clone()
        {
            var line = new Line(PointId0, PointId1, Figure)
            {
                m_id = this.m_id,
                m_thiness = this.m_thiness
            };

            line.m_vertexes[0] = m_vertexes[0];
            line.m_vertexes[1] = m_vertexes[1];
            line.m_vertexes[2] = m_vertexes[2];
            line.m_vertexes[3] = m_vertexes[3];

            return line;
        }

        public void Render()
        {
            UpdateVertexes();
            m_render.Render(m_vertexes);
        }

        /// <summary>
        /// Only values above the default are taken. For example, 0.05 is ignored, while 0.1
        /// replaces even a thicker current value.
        /// </summary>
        public void SetThiness(float overideThiness)
        {
            if (overideThiness > m_defaultThiness)
            {
                m_thiness = overideThiness;
            }
        }

        public float GetLength()
        {
            GetEndpoint(out Point p0, out Point p1);
            if (p0 == null || p1 == null)
            {
                throw new Exception("Line Error!!");
            }

            return (p1.Position - p0.Position).magnitude;
        }

        /// <summary>
        /// Horizontal perpendicular of the direction. For a line along +x, Cross((1,0,0), up) gives
        /// (0,0,1).
        /// </summary>
        public Vector3 GetNormal()
        {
            return Vector3.Cross(GetNormalizedDirection(), Vector3.up).normalized;
        }

        public Vector3 GetDirection(out Vector3 from, out Vector3 to)
        {
            GetEndpoint(out Point p0, out Point p1);
            if (p0 == null || p1 == null)
            {
                throw new Exception("Line Error!!");
            }

            from = p0.Position;
            to = p1.Position;

            return (p1.Position - p0.Position);
        }

        /// <summary>
        /// Returns the part of the endpoint-to-endpoint vector that lies along the given direction.
        /// </summary>
        public Vector3 ProjectOnNormal(Vector3 normal)
        {
            GetEndpoint(out Point p0, out Point p1);
            if (p0 == null || p1 == null)
            {
                throw new Exception("Line Error!!");
            }

            return Vector3.Project((p1.Position - p0.Position), normal);
        }

        public Vector3 GetNormalizedDirection()
        {
            GetEndpoint(out Point p0, out Point p1);
            if (p0 == null || p1 == null)
            {
                throw new Exception("Line Error!!");
            }

            return (p1.Position - p0.Position).normalized;
        }

        public bool ContainsEndpoint(int pointId)
        {
            return PointId0 == pointId || PointId1 == pointId;
        }

        public bool ContainsEndpoint(Point point)
        {
            return PointId0 == point.Id || PointId1 == point.Id;
        }

        public void GetEndpoint(out Vector3 pos0, out Vector3 pos1)
        {
            GetEndpoint(out Point p0, out Point p1);
            pos0 = p0.Position;
            pos1 = p1.Position;
        }

        /// <summary>
        /// Throws when the Figure is null or either endpoint id is unknown to it.
        /// </summary>
        public void GetEndpoint(out Point p0, out Point p1)
        {
            if (Figure == null ||
                !Figure.TryGetPoint(PointId0, out p0) ||
                !Figure.TryGetPoint(PointId1, out p1))
            {
                throw new Exception("Figure == null || !Figure.TryGetPoint(PointId0, out Point p0) || !Figure.TryGetPoint(PointId1, out Point p1)");
            }
        }

        private void UpdateVertexes()
        {
            if (Figure == null ||
                !Figure.TryGetPoint(PointId0, out Point p0) ||
                !Figure.TryGetPoint(PointId1, out Point p1))
            {
                throw new Exception("Figure == null || !Figure.TryGetPoint(PointId0, out Point p0) || !Figure.TryGetPoint(PointId1, out Point p1)");
            }

            // For example, p0 = (0,0,0), p1 = (2,0,0) and thickness 0.079 give normal (0,0,1) and
            // corners at z = ±0.0395 at each end.
            Vector3 normal = Vector3.Cross((p1.Position - p0.Position).normalized, Vector3.up);
            var vs = new Vector3[4]
            {
                    p0.Position + normal * m_thiness / 2,
                    p0.Position - normal * m_thiness / 2,
                    p1.Position - normal * m_thiness / 2,
                    p1.Position + normal * m_thiness / 2
            }.ToList();

            //バウンズの初期化
            m_bounds = new Bounds(Position, Vector3.zero);
            // The bounds start as a zero-size box at the midpoint and grow to enclose all four
            // corners.
            m_bounds.Encapsulate(vs[0]);
            m_bounds.Encapsulate(vs[1]);
            m_bounds.Encapsulate(vs[2]);
            m_bounds.Encapsulate(vs[3]);
            m_vertexes = vs.ToArray();
        }

        public DragingStateData GetDragStateData()
        {
            return new LineDragingStateData(this)
            {
                Position = this.Position
            };
        }

        public void ApplyDragStateData(DragingStateData data)
        {
            if (data is LineDragingStateData ldata)
            {
                this.Position = ldata.Position;
            }
        }

        public void OnMouseButtonDown(Inputs inputs)
        {
            var screenPosition = Input.mousePosition;
            var worldPosition = Figure.ScreenToWorldPoint(screenPosition);
            GetEndpoint(out Point point0, out Point point1);
            // Keeping the offsets stops the line from jumping to the cursor when dragging begins.
            // OnMouseButtonDraging relies on this having run first.
            m_pointId0DragingOffset = (point0.Position - worldPosition);
            m_pointId1DragingOffset = (point1.Position - worldPosition);
        }

        public void OnMouseButtonHolding(Inputs inputs)
        {

        }

        public void OnMouseButtonDraging(Inputs inputs)
        {
            GetEndpoint(out Point point0, out Point point1);
            var worldPosition = Figure.ScreenToWorldPoint(Input.mousePosition);
            point0.Position = worldPosition + m_pointId0DragingOffset;
            point1.Position = worldPosition + m_pointId1DragingOffset;
        }

        /// <summary>
        /// First rejects rays that miss the cached bounds. It then checks whether the hit point
        /// lies inside the strip: the angles to consecutive corners add up to 360 degrees, within
        /// 0.001, only when the point is inside.
        /// </summary>
        public bool IntersectRay(Ray ray)
        {
            if (!m_bounds.IntersectRay(ray, out var dist))
            {
                return false;
            }
            var intersectPoint = ray.GetPoint(dist);

            var AP0 = m_vertexes[0] - intersectPoint;
            var AP1 = m_vertexes[1] - intersectPoint;
            var P1P2 = m_vertexes[2] - intersectPoint;
            var P2B = m_vertexes[3] - intersectPoint;

            return Mathf.Abs(Vector3.Angle(AP0, AP1) + Vector3.Angle(AP1, P1P2) + Vector3.Angle(P1P2, P2B) + Vector3.Angle(P2B, AP0) - 360) < 0.001f;
        }

        public void OnSelected(Inputs inputs)
        {
            m_render.SetColor(m_highlightenColor);
        }

        public void OnUnSelected(Inputs inputs)
        {
            m_render.SetColor(m_defaultColor);
        }

        public void Dispose()
        {
            m_render.Dispose();
        }

        public class LineDragingStateData : DragingStateData
        {
            public Vector3 Position;
            public LineDragingStateData(IInputHandler target) : base(target) { }

            /// <summary>
            /// Counts as changed once the midpoint has moved more than 0.001 units.
            /// </summary>
            public override bool IsDataChanged(DragingStateData otherData)
            {
                return ((otherData as LineDragingStateData).Position - this.Position).magnitude > 0.001f;
            }
        }
    }
}
