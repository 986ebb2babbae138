/*
 * Models a rectangular wall accessory and the collection that owns such accessories. Each
 * accessory draws as a thin body quad with a small square handle at each end. Render rebuilds the
 * vertices and bounds that IntersectRay later tests against, so picking sees the state from the
 * last render. Mouse-down records whether the press landed on an end handle or the body, and later
 * drag and selection calls act on that stored choice. Drag state snapshots let a caller capture
 * and restore position, size and orientation, and the collection keys accessories by Id and
 * disposes them when it removes or clears them.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DordaTra.SimpleDrawer
{
    /// <summary>
    /// Abstract base: subclasses supply the colour, a minimum thickness and a factory that rebuilds
    /// an instance with the same constructor arguments, which Clone relies on.
    /// </summary>
    public abstract class Accessory : IInputHandler
    {
        int m_id;
        public float Width { get; protected set; }
        public float Height { get; private set; }
        public Vector3 Position { get; set; }
        public Vector3 Direction { get; private set; }
        public Vector3 Normal { get; private set; }
        public virtual float Up { get; protected set; }

        public Bounds Bounds { get { return m_bounds; } }
        public int Id { get { return m_id; } }

        /// <summary>
        /// Fixed body thickness of 0.1 / 1.5 ≈ 0.0667, independent of the constructor's thiness
        /// argument.
        /// </summary>
        public float Thiness { get { return 0.1f / 1.5f; } }

        public static bool Selectable { get; set; }
        public Figure Figure { get; private set; }

        #region Render
        /// <summary>
        /// Rebuilt on every Render; corners run around the quad so IntersectRay can sum the angles
        /// between neighbours.
        /// </summary>
        Vector3[] m_bodyVertexes;        //  0 1
        Vector3[] m_endVertexes0;        //    
        Vector3[] m_endVertexes1;        //  3 2
        Color m_defaultColor { get { return DefaultColor; } }
        Color m_highlightenColor = new Color(1.0f, 0.884434f, 0.5424528f, 1.0f);

        Bounds m_bounds;
        RectangleRender m_bodyRender;
        RectangleRender m_endRender0;
        RectangleRender m_endRender1;

        /// <summary>
        /// Handle size 0.15, so the minimum drag width is 0.15 * 2 + 0.1 = 0.4 and two handles plus
        /// a gap always fit.
        /// </summary>
        float m_handlerLength { get { return 0.15f; } }
        float m_minWidth { get { return m_handlerLength * 2 + 0.1f; } }
        float m_minHeight { get { return m_minWidth; } }
        #endregion

        protected abstract Color DefaultColor { get; }
        protected abstract Accessory NewInstance();
        protected abstract float MinThiness { get; }

        public Accessory(Vector3 position, Vector3 direction, Vector3 normal, float width, float height, float thiness, Figure figure)
        {
            // Clone copies this value, so a clone keeps its original's Id and a cloned collection
            // keeps the same keys.
            m_id = GetHashCode();
            this.Position = position;
            this.Direction = direction;
            this.Normal = normal;
            this.Width = width;
            this.Height = height;

            // Width is clamped to at least 0.3 here, while width drags stop at the larger 0.4;
            // Height is stored as given.
            this.Width = Mathf.Max(0.3f, Width);
            this.Figure = figure;

            m_bodyVertexes = new Vector3[4];
            m_endVertexes0 = new Vector3[4];
            m_endVertexes1 = new Vector3[4];

            m_bodyRender = new RectangleRender("DoorWindowLineRenderMaterial", -1);
            m_bodyRender.SetColor(m_defaultColor);
            m_endRender0 = new RectangleRender("DoorWindowPointRenderMaterial", -1);
            m_endRender1 = new RectangleRender("DoorWindowPointRenderMaterial", -1);
        }

        /// <summary>
        /// Builds the copy through the subclass factory, which creates fresh renderers, then copies
        /// the Id, Up and the cached vertices so the copy can be picked before its first Render.
        /// </summary>
        public Accessory Clone()
        {
            Accessory door = this.NewInstance();
            door.m_id = this.m_id;
            door.Position = this.Position;
            door.Up = this.Up;
            door.m_bodyVertexes[0] = this.m_bodyVertexes[0];
            door.m_bodyVertexes[1] = this.m_bodyVertexes[1];
            door.m_bodyVertexes[2] = this.m_bodyVertexes[2];
            door.m_bodyVertexes[3] = this.m_bodyVertexes[3];
            door.m_endVertexes0[0] = this.m_endVertexes0[0];
            door.m_endVertexes0[1] = this.m_endVertexes0[1];
            door.m_endVertexes0[2] = this.m_endVertexes0[2];
            door.m_endVertexes0[3] = this.m_endVertexes0[3];
            door.m_endVertexes1[0] = this.m_endVertexes1[0];
            door.m_endVertexes1[1] = this.m_endVertexes1[1];
            door.m_endVertexes1[2] = this.m_endVertexes1[2];
            door.m_endVertexes1[3] = this.m_endVertexes1[3];
            return door;
        }

        public void Render()
        {
            UpdateVertexes();
            m_bodyRender.Render(m_bodyVertexes);
            m_endRender0.Render(m_endVertexes0);
            m_endRender1.Render(m_endVertexes1);
        }

        /// <summary>
        /// Derives the body quad from the centre, Direction, Normal and Width. For example,
        /// Position (0,0,0), Direction (1,0,0), Width 2 gives ends at x = ±1, each offset ±0.033
        /// along Normal.
        /// </summary>
        void UpdateVertexes()
        {
            if (this.Figure == null)
            {
                throw new System.Exception("Figure == null ");
            }

            var p0 = this.Position + Direction * Width / 2;
            var p1 = this.Position - Direction * Width / 2;
            var vertexes = new List<Vector3> { p0 + Normal * Thiness / 2, p0 - Normal * Thiness / 2, p1 - Normal * Thiness / 2, p1 + Normal * Thiness / 2 };
            // Bounds restart from the centre with zero size and grow to the four corners, so they
            // track the current body only.
            m_bounds = new Bounds(this.Position, Vector3.zero);
            m_bounds.Encapsulate(vertexes[0]);
            m_bounds.Encapsulate(vertexes[1]);
            m_bounds.Encapsulate(vertexes[2]);
            m_bounds.Encapsulate(vertexes[3]);
            m_bodyVertexes = vertexes.ToArray();

            {
                var m0 = this.Position + Direction * Width / 2;
                var m1 = m0 - Direction * m_handlerLength;
                var vertexes0 = new List<Vector3> { m0 + Normal * m_handlerLength / 2, m0 - Normal * m_handlerLength / 2, m1 - Normal * m_handlerLength / 2, m1 + Normal * m_handlerLength / 2 };
                m_endVertexes0 = vertexes0.ToArray();
            }

            {
                var m0 = this.Position - Direction * Width / 2;
                var m1 = m0 + Direction * m_handlerLength;
                var vertexes1 = new List<Vector3> { m0 + Normal * m_handlerLength / 2, m0 - Normal * m_handlerLength / 2, m1 - Normal * m_handlerLength / 2, m1 + Normal * m_handlerLength / 2 };
                m_endVertexes1 = vertexes1.ToArray();
            }
        }

        #region Draging
        /* 拖拽类型 */
        public enum EDragingType
        {
            Invalid = 0,
            Body,
            Left,
            Right,
            Bottom,
            Top
        }

        /// <summary>
        /// Treats Up as the centre height and returns whichever of the top or bottom edge is
        /// vertically closer to the point; ties go to Bottom.
        /// </summary>
        public EDragingType GetHeightDragingType(Vector3 worldPos)
        {
            var pos = this.Position;
            pos.y = this.Up;

            var pos0 = pos + Vector3.up * Height / 2;
            var pos1 = pos + Vector3.down * Height / 2;
            if (Mathf.Abs(worldPos.y - pos0.y) < Mathf.Abs(worldPos.y - pos1.y))
            {
                return EDragingType.Top;
            }
            return EDragingType.Bottom;
        }

        public EDragingType GetWidthDragingType(Vector3 worldPos)
        {
            var pos0 = this.Position - Direction * Width / 2;
            var pos1 = this.Position + Direction * Width / 2;
            // Both ends are lifted to the pointer's height so only horizontal distance counts
            // against the handle radius.
            pos0.y = pos1.y = worldPos.y;

            { // left
                var d = (worldPos - pos0);
                // Left is checked first, so when both ends are within 0.15 of the pointer, Left
                // wins.
                if (d.magnitude < m_handlerLength)
                {
                    return EDragingType.Left;
                }
            }

            { // right
                var d = (worldPos - pos1);
                if (d.magnitude < m_handlerLength)
                {
                    return EDragingType.Right;
                }
            }
            return EDragingType.Invalid;
        }

        /// <summary>
        /// Keeps the opposite edge fixed and recentres Up. For example, Up 1 and Height 2 place the
        /// edges at 0 and 2; dragging Top to y = 3 gives Height 3 and Up 1.5. Heights below 0.4 are
        /// ignored.
        /// </summary>
        public void DragingHeight(Vector3 worldPos, EDragingType dragingType)
        {
            var originalUp = this.Up;
            var originalTopPosY = originalUp + Height / 2;
            var originalBottomPosY = originalUp - Height / 2;

            if (dragingType == EDragingType.Top)
            {
                float posY = worldPos.y;
                var height = posY - originalBottomPosY;

                if (height < m_minHeight)
                    return;

                this.Up = (posY + originalBottomPosY) / 2;
                this.Height = height;
            }
            else if (dragingType == EDragingType.Bottom)
            {
                float posY = worldPos.y;
                var height = originalTopPosY - posY;

                if (height < m_minHeight)
                    return;

                this.Up = (originalTopPosY + posY) / 2;
                this.Height = height;
            }
        }

        /// <summary>
        /// Keeps the opposite end fixed, projects the pointer onto the accessory's line and
        /// rebuilds Width, Direction, Normal and Position from the two ends. All work is on the y =
        /// 0 plane, so Position.y becomes 0 after a resize.
        /// </summary>
        public void DragingWidth(Vector3 worldPos, EDragingType dragingType)
        {
            worldPos.y = 0;
            var pos0 = this.Position - Direction * Width / 2;   // 左
            var pos1 = this.Position + Direction * Width / 2;   // 右

            pos0.y = pos1.y = worldPos.y;
            if (dragingType == EDragingType.Left)
            {
                // Projects onto -Direction from the right end, so movement across the line is
                // discarded and only movement along it changes the width.
                var posR = Vector3.Project(worldPos - pos1, Direction * (-1)) + pos1;   // 向量1投影到向量0

                {
                    var newWidth = (posR - pos1).magnitude;
                    if (newWidth <= m_minWidth)
                    {
                        return;
                    }

                    this.Width = newWidth;
                    // Direction is recomputed from the projected point rather than kept, and it
                    // points from the new left end toward the fixed right end.
                    this.Direction = (pos1 - posR).normalized;
                    // Normal stays horizontal and perpendicular: Direction (1,0,0) gives
                    // Cross((1,0,0),(0,1,0)) = (0,0,1).
                    this.Normal = Vector3.Cross(this.Direction, Vector3.up);
                    this.Position = (posR + pos1) / 2;
                }
            }
            else if (dragingType == EDragingType.Right)
            {
                var posR = Vector3.Project(worldPos - pos0, Direction) + pos0;   // 向量1投影到向量0

                {
                    var newWidth = (posR - pos0).magnitude;
                    if (newWidth <= m_minWidth)
                        return;

                    var newDir = (posR - pos0).normalized;
                    // Rejects a drag that would carry the right end past the fixed left end and
                    // flip the direction.
                    if (Vector3.Dot(this.Direction, newDir) < 0)
                        return;

                    this.Width = newWidth;
                    this.Direction = newDir;
                    this.Normal = Vector3.Cross(this.Direction, Vector3.up);
                    this.Position = (posR + pos0) / 2;
                }
            }
        }

        #endregion

        #region Action
        /// <summary>
        /// Offset from the pointer to the centre at mouse-down, so a body drag keeps the grab point
        /// under the cursor.
        /// </summary>
        Vector3 m_dragPositionOffset;
        EDragingType m_dragingType = EDragingType.Invalid;
        /// <summary>
        /// Must run before OnMouseButtonDraging and OnSelected, which both read the drag type
        /// chosen here.
        /// </summary>
        public void OnMouseButtonDown(Inputs inputs)
        {
            // Reads Unity's mouse position directly instead of the passed inputs.
            var worldPos = this.Figure.ScreenToWorldPoint(Input.mousePosition);
            m_dragPositionOffset = this.Position - worldPos;
            m_dragingType = GetWidthDragingType(worldPos);
            if (m_dragingType == EDragingType.Invalid)
            {
                m_dragingType = EDragingType.Body;
            }
        }

        public void OnMouseButtonHolding(Inputs inputs)
        {
            // nothing
        }

        /// <summary>
        /// Moves the whole accessory for a body drag and otherwise resizes it. Height dragging is
        /// not reached from here.
        /// </summary>
        public void OnMouseButtonDraging(Inputs inputs)
        {
            var worldPos = this.Figure.ScreenToWorldPoint(Input.mousePosition);
            if (m_dragingType == EDragingType.Body)
            {
                this.Position = worldPos + m_dragPositionOffset;
            }
            else
            {
                DragingWidth(worldPos, m_dragingType);
            }
        }

        /// <summary>
        /// Uses the cheap bounds test first, then checks whether the hit point lies inside the body
        /// quad. The angles to the four corners sum to 360 only for a point inside, and a point
        /// outside gives a smaller sum.
        /// </summary>
        public bool IntersectRay(Ray ray)
        {
            float intersect;
            if (!m_bounds.IntersectRay(ray, out intersect)) return false;

            var worldInterPos = ray.GetPoint(intersect);
            var vector0 = m_bodyVertexes[0] - worldInterPos;
            var vector1 = m_bodyVertexes[1] - worldInterPos;
            var vector2 = m_bodyVertexes[2] - worldInterPos;
            var vector3 = m_bodyVertexes[3] - worldInterPos;

            var angle01 = Vector3.Angle(vector0, vector1);
            var angle12 = Vector3.Angle(vector1, vector2);
            var angle23 = Vector3.Angle(vector2, vector3);
            var angle30 = Vector3.Angle(vector3, vector0);
            var angleSum = angle01 + angle12 + angle23 + angle30;

            return Mathf.Abs(angleSum - 360) < 0.001f;
        }

        public void OnSelected(Inputs inputs)
        {
            // endRender0 draws the +Direction end, which GetWidthDragingType calls Right, so the
            // handle that was grabbed is the one flagged.
            if (m_dragingType == EDragingType.Right)
            {
                m_endRender0?.SetBool("_Selected", true);
                
            }
            else if (m_dragingType == EDragingType.Left)
            {
                m_endRender1?.SetBool("_Selected", true);
            }
            else
            {
                // A body press tints the whole body instead of a handle.
                m_bodyRender.SetColor(m_highlightenColor);
            }
        }

        /// <summary>
        /// Resets all three renderers, whichever one OnSelected changed.
        /// </summary>
        public void OnUnSelected(Inputs inputs)
        {
            m_bodyRender.SetColor(m_defaultColor);
            m_endRender0?.SetBool("_Selected", false);
            m_endRender1?.SetBool("_Selected", false);
        }

        public void Dispose()
        {
            m_bodyRender.Dispose();
            m_endRender0.Dispose();
            m_endRender1.Dispose();
        }

        #endregion

        #region IDragCommand
        public class AccessoryDragingStateData : DragingStateData
        {
            public Vector3 Position, Direction, Normal;
            public float Width, Up, Height;

            public AccessoryDragingStateData(IInputHandler target) : base(target)
            { }

            /// <summary>
            /// Casts without a type check, so it expects another AccessoryDragingStateData. Values
            /// count as changed past 0.001, or when the directions differ by more than about 8
            /// degrees (dot ≤ 0.99). Normal is not compared.
            /// </summary>
            public override bool IsDataChanged(DragingStateData otherData)
            {
                var data = otherData as AccessoryDragingStateData;
                return (data.Position - this.Position).magnitude > 0.001f
                    || Mathf.Abs(data.Width - this.Width) > 0.001f
                    || Mathf.Abs(data.Up - this.Up) > 0.001f
                    || Mathf.Abs(data.Height - this.Height) > 0.001f
                    || Vector3.Dot(this.Direction.normalized, data.Direction.normalized) <= 0.99f;
            }
        }

        /// <summary>
        /// Snapshot of every value a drag can change, for later comparison or restoration through
        /// ApplyDragStateData.
        /// </summary>
        public DragingStateData GetDragStateData()
        {
            return new AccessoryDragingStateData(this)
            {
                Position = this.Position,
                Width = this.Width,
                Direction = this.Direction,
                Normal = this.Normal,
                Up = this.Up,
                Height = this.Height
            };
        }

        public void ApplyDragStateData(DragingStateData data)
        {
            // Data of any other type is ignored silently.
            if (data is AccessoryDragingStateData)
            {
                var stateData = (data as AccessoryDragingStateData);
                Position = stateData.Position;
                Width = stateData.Width;
                Direction = stateData.Direction;
                Normal = stateData.Normal;
                Up = stateData.Up;
                Height = stateData.Height;
            }
        }

        #endregion
    }

    /// <summary>
    /// Owns its accessories: removing or disposing through the collection also disposes their
    /// renderers.
    /// </summary>
    public class AccessoryCollection
    {
        private Dictionary<int, Accessory> m_query = new Dictionary<int, Accessory>();
        public int Count => this.m_query.Count;

        /// <summary>
        /// Returns a new list, so callers can change the collection while iterating the result.
        /// </summary>
        public List<Accessory> GetAll()
        {
            return this.m_query.Values.ToList();
        }

        public void Foreach(UnityEngine.Events.UnityAction<Accessory> handle)
        {
            foreach (var value in this.m_query.Values)
            {
                handle.Invoke(value);
            }
        }

        /// <summary>
        /// A missing id logs an error and returns false with accessory left at its default value.
        /// </summary>
        public bool TryGetAccessory(int id,out Accessory accessory)
        {
            if (!this.m_query.TryGetValue(id,out accessory))
            {
                Debug.LogError($"get accessory {id} failed");
                return false;
            }
            return true;
        }

        /// <summary>
        /// An unknown key is a no-op. The entry is removed from the dictionary before it is
        /// disposed.
        /// </summary>
        public void Remove(int key)
        {
            if (!m_query.ContainsKey(key))
            {
                return;
            }

            var accessory = m_query[key];
            m_query.Remove(key);
            

            accessory.Dispose();
        }

        public void Add(Accessory obb)
        {
            // Dictionary.Add throws on a duplicate Id, such as when an accessory and its clone are
            // added to the same collection.
            m_query.Add(obb.Id, obb);
        }

        /// <summary>
        /// Deep copy: each accessory is cloned with its Id kept, so lookups by Id behave the same
        /// in both collections.
        /// </summary>
        public AccessoryCollection Clone()
        {
            var figure = new AccessoryCollection();
            foreach (var original in this.m_query.Values)
            {
                var cloned = original.Clone();
                figure.Add(cloned);
            }
            return figure;
        }

        public void Dispose()
        {
            foreach (var obb in m_query.Values)
            {
                obb.Dispose();
            }
            // Every accessory is disposed before the collection is emptied, so the collection can
            // be reused afterwards.
            m_query.Clear();
        }
    }
}
