/*
 * Represents a draggable vertex of a Figure: it holds a world position, draws itself as a small
 * flat square through a RectangleRender, and answers ray hits and mouse input. Render rebuilds the
 * square and its hit bounds from the current position each time, so IntersectRay tests the
 * position as of the last Render. Dragging moves the point to the world point under the mouse,
 * then snaps it so a connected line nearly parallel to the camera's right or up axis becomes
 * exactly parallel. Drag state snapshots carry only the position, so the caller can compare and
 * restore it.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;

namespace DordaTra.SimpleDrawer
{
    /// <summary>
    /// 点是所有图元的基础，其具备所有图元的公共属性与方法
    /// </summary>
    public class Point : IInputHandler
    {
        public class PointDragingStateData : DragingStateData
        {
            public Vector3 Position;
            public PointDragingStateData( IInputHandler target ) : base( target )
            {
            }
            /// <summary>
            /// Expects otherData to be a PointDragingStateData; it counts as changed once the two
            /// positions are more than 0.001 apart.
            /// </summary>
            public override bool IsDataChanged( DragingStateData otherData )
            {
                var data = otherData as PointDragingStateData;
                return ( data.Position - Position ).magnitude > 0.001f;
            }
        }

        /// <summary>
        /// Shared by all points; each constructor call takes the current value and advances it,
        /// starting at 100.
        /// </summary>
        static int m_nextId = 100;
        int m_id;
        Bounds m_bounds;
        Vector3[] m_vertexes;
        RectangleRender m_render = null;

        /// <summary>
        /// Half the side of the drawn square, so the square spans 0.15 in x and in z.
        /// </summary>
        float m_size = 0.075f;

        public Figure Figure { get; private set; }
        public int Id => m_id;
        public Vector3 Position { get; set; }
        public float x { get { return Position.x; } set { Vector3 tmp = Position; tmp.x = value; Position = tmp; } }
        public float y { get { return Position.y; } set { Vector3 tmp = Position; tmp.y = value; Position = tmp; } }
        public float z { get { return Position.z; } set { Vector3 tmp = Position; tmp.z = value; Position = tmp; } }
        /// <summary>
        /// Static, so one switch covers every point; Render passes it to the material on every
        /// call.
        /// </summary>
        public static bool Editable { get; set; }

        /// <summary>
        /// 构造一个点并将其所有权赋予图元
        /// </summary>
        /// <param name="position"></param>
        /// <param name="owner"></param>
        public Point( Vector3 position, Figure owner )
        {
            m_id = m_nextId++;
            Figure = owner;
            m_vertexes = new Vector3[4];
            Position = position;
            m_render = new RectangleRender( "PointRenderMaterial" );
            m_render.SetColor( "_NormalColor", new Color( 0.3803922f, 0.9568627f, 0.5647059f, 1.0f ) );
            m_render.SetColor( "_SelectedColor", new Color( 0.5568628f, 1.0f, 0.6980392f, 1.0f ) );

        }

        /// <summary>
        /// The copy keeps this point's Id and vertex corners but gets its own RectangleRender. Its
        /// constructor still takes a value from m_nextId before the Id is overwritten.
        /// </summary>
        public Point Clone()
        {
            Point clone = new Point( Position, Figure )
            {
                m_id = Id
            };
            clone.m_vertexes[0] = m_vertexes[0];
            clone.m_vertexes[1] = m_vertexes[1];
            clone.m_vertexes[2] = m_vertexes[2];
            clone.m_vertexes[3] = m_vertexes[3];
            return clone;
        }

        /// <summary>
        /// 检查当前点是否是某条线的端点
        /// </summary>
        /// <param name="line"></param>
        /// <returns></returns>
        public bool IsEndpointOf( Line line )
        {
            return line.ContainsEndpoint( this );
        }
        /// <summary>
        /// 射线是否相交
        /// </summary>
        /// <param name="ray"></param>
        /// <returns></returns>
        public bool IntersectRay( Ray ray )
        {
            return m_bounds.IntersectRay( ray );
        }
        public DragingStateData GetDragStateData()
        {
            return new PointDragingStateData( this ) { Position = Position };
        }
        public void ApplyDragStateData( DragingStateData data )
        {
            if( data is PointDragingStateData )
            {
                Position = ( data as PointDragingStateData ).Position;
            }
        }
        public void OnMouseButtonDraging( Inputs inputs )
        {
            Vector3 worldPoint = Figure.ScreenToWorldPoint( Input.mousePosition );
            Position = worldPoint;

            // The snapping below runs only when the Figure reports at least one connected line.
            if( Figure.GetConnectedLines( this, out HashSet<Line> lines ) > 0 )
            {
                float DivRadius = 0.0011111111f;
                //线段方向与相机右方向平行
                Vector3 CameraLeftDir = Figure.Camera.transform.right;
                // Picks the connected line most aligned with the camera's right axis in either
                // sense, ranked by the absolute cosine.
                var line = lines.OrderByDescending( line => { return Mathf.Abs( Vector3.Dot( line.GetNormalizedDirection(), CameraLeftDir ) ); } ).First();
                var vcos = Vector3.Dot( line.GetNormalizedDirection(), CameraLeftDir );
                // Snaps only when 1 - |cos| is below DivRadius, that is, when the line is nearly
                // parallel to the axis.
                if( 1 - Mathf.Abs( vcos ) < DivRadius  )
                {
                    line.GetEndpoint( out Point from, out Point to );
                    Vector3 diff = to.Position - from.Position;
                    // Makes diff the vector from the line's other endpoint to this point. Adding
                    // its projection minus itself removes the part off the axis. Example: other
                    // endpoint (0,0,0), this point (2,0,0.01), axis (1,0,0): diff (2,0,0.01)
                    // projects to (2,0,0), so Position moves by (0,0,-0.01) to (2,0,0).
                    if( this == from )
                    {
                        diff *= -1;
                    }
                    Position += Vector3.Project( diff, CameraLeftDir ) - diff;
                }
                //线段方向与相机前方向平行
                Vector3 CameraPositiveDir = Figure.Camera.transform.up;
                // Same check against the camera's up axis. It runs after the right-axis snap, so
                // both snaps can apply in one drag step.
                line = lines.OrderByDescending( line => { return Mathf.Abs( Vector3.Dot( line.GetNormalizedDirection(), CameraPositiveDir ) ); } ).First();
                vcos = Vector3.Dot( line.GetNormalizedDirection(), CameraPositiveDir );
                if( 1 - Mathf.Abs( vcos ) < DivRadius )
                {
                    line.GetEndpoint( out Point from, out Point to );
                    Vector3 diff = to.Position - from.Position;
                    if( this == from )
                    {
                        diff *= -1;
                    }
                    Position += Vector3.Project( diff, CameraPositiveDir ) - diff;
                }
            }

        }
        public void OnMouseButtonHolding( Inputs inputs )
        {
        }
        public void OnMouseButtonDown( Inputs inputs )
        {
        }
        public void Render()
        {
            UpdateVertexes();
            m_render.SetBool("_Editable", Editable);
            m_render.Render( m_vertexes );
        }
        /// <summary>
        /// Builds the square at y = 0 around x and z and ignores Position.y. For example, a point
        /// at (1,3,2) gets corners from (0.925,0,1.925) to (1.075,0,2.075). Corners 0 and 2 are
        /// opposite, so SetMinMax gives bounds covering that flat square.
        /// </summary>
        private void UpdateVertexes()
        {
            m_vertexes[0].x = x - m_size;
            m_vertexes[0].y = 0;
            m_vertexes[0].z = z - m_size;
            m_vertexes[1].x = x - m_size;
            m_vertexes[1].y = 0;
            m_vertexes[1].z = z + m_size;
            m_vertexes[2].x = x + m_size;
            m_vertexes[2].y = 0;
            m_vertexes[2].z = z + m_size;
            m_vertexes[3].x = x + m_size;
            m_vertexes[3].y = 0;
            m_vertexes[3].z = z - m_size;

            m_bounds.center = Position;
            m_bounds.SetMinMax( m_vertexes[0], m_vertexes[2] );
        }
        #region IHighlightable
        /// <summary>
        /// The null checks make selection calls after Dispose do nothing.
        /// </summary>
        public void OnSelected( Inputs inputs )
        {
            m_render?.SetBool( "_Selected", true );
        }
        public void OnUnSelected( Inputs inputs )
        {
            m_render?.SetBool( "_Selected", false );
        }
        #endregion
        public void Dispose()
        {
            m_render?.Dispose();
            m_render = null;
        }

    }
}
