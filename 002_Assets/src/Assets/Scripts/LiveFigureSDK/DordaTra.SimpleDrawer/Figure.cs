/*
 * Wraps a FigureHistory and forwards every query and edit to the record in
 * m_figureHistory.Current, calling Stash before user-driven changes so Undo and Redo can step
 * between records. Render is the per-frame entry point. It draws the element kinds that are
 * switched on and collects them as input targets. It passes them to Inputs.Update, then handles
 * the Delete key, the right-click context menu and hiding that menu. Inputs' holding events drive
 * drag commits: OnHoldingStart snapshots the dragged element, and OnHoldingEnd writes the final
 * state into a new history step. The StartEdit and StopAllEditing methods set which kinds are
 * drawn and selectable, and so which edit mode is active.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using DordaTra.AIInteract;
using DordaTra.Utils;

namespace DordaTra.SimpleDrawer
{
    public class Figure
    {
        /// <summary>
        /// Raised with the Door or Window that the context menu targets when its side view button
        /// is clicked; nothing is raised if the target id no longer resolves.
        /// </summary>
        public UnityAction<Accessory> OnSideViewButtonClickEvent;

        public Camera Camera => m_camera;

        /// <summary>
        /// Owns the records; every element lookup, edit and draw call in this class goes through
        /// its Current.
        /// </summary>
        private FigureHistory m_figureHistory;

        private Inputs m_inputs;
        public Inputs Inputs => m_inputs;
        /// <summary>
        /// These reflect whatever Inputs decided during its last Update, so they lag the mouse by
        /// up to one Render call.
        /// </summary>
        public IInputHandler CurrentHover => this.Inputs.CurrentHover;
        public IInputHandler CurrentSelected => this.Inputs.CurrentSelected;

        private UIFigureContexMenu m_contexMenu;
        private Camera m_camera;
        /// <summary>
        /// Set only through SetVisible and read by Render, where a false flag both skips drawing a
        /// kind and keeps its elements out of the input targets, so hidden kinds cannot be hovered
        /// or selected.
        /// </summary>
        private bool m_pointsRenderable;
        private bool m_linesRenderable;
        private bool m_doorsRenderable;
        private bool m_windowsRenderable;

        /// <summary>
        /// All four render flags start false and Inputs starts with no selectable types, so nothing
        /// is drawn or clickable until one of the StartEdit methods runs.
        /// </summary>
        public Figure(Canvas canvas, Camera camera)
        {
            m_camera = camera;
            // The prefab is loaded from a Resources folder and instantiated under the given
            // canvas, so each Figure owns its own menu instance.
            GameObject contex_menu_prefab = Resources.Load<GameObject>("ContexMenu");
            m_figureHistory = new FigureHistory(this);
            m_inputTargets = new List<IInputHandler>();
            m_inputs = new Inputs(camera);
            m_contexMenu = GameObject.Instantiate(contex_menu_prefab, canvas.transform).GetComponent<UIFigureContexMenu>();

            // These subscriptions are the only link between raw mouse holding and the drag-commit
            // logic in OnHoldingStart and OnHoldingEnd.
            m_inputs.OnHoldingStart += OnHoldingStart;
            m_inputs.OnHoldingEnd += OnHoldingEnd;
        }
        public bool IsEmpty()
        {
            // Reports empty when there is no history or no current record, rather than throwing.
            if (m_figureHistory?.Current == null) return true;
            return m_figureHistory.Current.IsEmpty();
        }

        /// <summary>
        /// Flattens the current record to 2D. Each line endpoint keeps x and moves z into the Y
        /// field, dropping height; for example, endpoints (3, 0, 5) and (7, 0, 5) become StartX 3,
        /// StartY 5, EndX 7, EndY 5.
        /// </summary>
        public FigureSaveData GetCurrentSaveData()
        {
            FigureSaveData figure_data = new FigureSaveData();
            figure_data.Lines = new List<FigureSaveData.Line>();
            figure_data.Accesories = new List<AccesoryCreationData>();
            m_figureHistory.Current.ForEachLine((Line line) =>
            {
                line.GetEndpoint(out Vector3 pos0, out Vector3 pos1);
                figure_data.Lines.Add(new FigureSaveData.Line()
                {
                    StartX = pos0.x,
                    StartY = pos0.z,
                    EndX = pos1.x,
                    EndY = pos1.z,
                    Thiness = line.Thiness,
                });
            });

            // The returned bool is not used by either caller below.
            Func<Accessory, EFamilyInstanceType, bool> addAccesory = (Accessory accessory, EFamilyInstanceType type) =>
            {
                Vector3 accessory_position = accessory.Position;
                // The saved position uses the accessory's Up value as its height instead of the y
                // of Position.
                accessory_position.y = accessory.Up;
                figure_data.Accesories.Add(new AccesoryCreationData()
                {
                    Type = type,
                    Position = Utils.Utils.ToArray(accessory_position),
                    Direction = Utils.Utils.ToArray(accessory.Direction),
                    Normal = Utils.Utils.ToArray(accessory.Normal),
                    Width = accessory.Width,
                    Height = accessory.Height,
                    Thiness = accessory.Thiness
                });
                return true;
            };

            // Doors are appended before windows, so Accesories lists all doors first.
            m_figureHistory.Current.ForEachDoor((Door accessory) =>
            {
                addAccesory(accessory, EFamilyInstanceType.Door);
            });
            m_figureHistory.Current.ForEachWindow((Window accessory) =>
            {
                addAccesory(accessory, EFamilyInstanceType.Window);
            });
            return figure_data;
        }

        /// <summary>
        /// Stashes first so the simplify runs on a fresh step. If it reports failure, that step is
        /// undone and ClearUntilCurrentRecord is called on the history, and false is returned to
        /// the caller.
        /// </summary>
        public bool Simplify()
        {
            Stash();
            bool success = m_figureHistory.Current.Simplify();

            if (!success)
            {
                m_figureHistory.Undo();
                m_figureHistory.ClearUntilCurrentRecord();
            }
            return success;
        }

        public void ClearWalls()
        {
            // Stashed first, so clearing the walls is a separate undoable step.
            Stash();
            m_figureHistory.Current.ClearWalls();
        }

        #region 获取building数据
        public bool TryGetDoor(int id, out Door door)
        {
            return m_figureHistory.Current.TryGetDoor(id, out door);
        }

        public bool TryGetWindow(int id, out Window window)
        {
            return m_figureHistory.Current.TryGetWindow(id, out window);
        }

        public List<Door> GetAllDoors()
        {
            return m_figureHistory.Current.GetAllDoors();
        }
        public List<Window> GetAllWindows()
        {
            return m_figureHistory.Current.GetAllWindows();
        }
        public void ForEachDoor(UnityAction<Door> doorHandler)
        {
            m_figureHistory.Current.ForEachDoor(doorHandler);
        }

        public void ForEachWindow(UnityAction<Window> windowHandler)
        {
            m_figureHistory.Current.ForEachWindow(windowHandler);
        }
        public void ForEachLine(UnityAction<Line> onLineHandle)
        {
            m_figureHistory.Current.ForEachLine(onLineHandle);
        }
        #endregion

        #region 公开方法
        public int GetConnectedLines(Point point, out HashSet<Line> lines)
        {
            return m_figureHistory.Current.GetConnectedLines(point, out lines);
        }
        /// <summary>
        /// Unions the lines meeting either endpoint, excluding the given line itself. If either
        /// endpoint id is not found, it returns 0 with an empty set. Example: line L runs from A to
        /// B, A touches {L, M} and B touches {L, M, N}; the result is {M, N}, count 2.
        /// </summary>
        public int GetConnectedLines(Line line, out HashSet<Line> lines)
        {
            lines = new HashSet<Line>();
            if (!this.TryGetPoint(line.PointId0, out Point p0) || !this.TryGetPoint(line.PointId1, out Point p1))
            {
                return 0;
            }
            int count0 = this.GetConnectedLines(p0, out HashSet<Line> points0);
            if (count0 > 0)
            {
                foreach (Line item in points0)
                {
                    if (item != line)
                    {
                        lines.Add(item);
                    }
                }
            }
            int count1 = this.GetConnectedLines(p1, out HashSet<Line> points1);
            if (count1 > 0)
            {
                foreach (Line item in points1)
                {
                    if (item != line && !lines.Contains(item))
                    {
                        lines.Add(item);
                    }
                }
            }
            return lines.Count;
        }
        /// <summary>
        /// The list overload returns how many points lie within radius of position; the single
        /// overload below only reports whether one was found.
        /// </summary>
        public int DetectPoint(Vector3 position, float radius, out List<Point> targets)
        {
            return m_figureHistory.Current.DetectPoint(position, radius, out targets);
        }
        public bool DetectPoint(Vector3 position, float radius, out Point target)
        {
            return m_figureHistory.Current.DetectPoint(position, radius, out target);
        }

        public bool TryGetPoint(int id, out Point point)
        {
            return m_figureHistory.Current.TryGetPoint(id, out point);
        }
        public bool TryGetLine(int id, out Line line)
        {
            return m_figureHistory.Current.TryGetLine(id, out line);
        }
        #endregion

        #region 增加building组件
        public List<Line> QueryLines(Vector3 point, Line skip)
        {
            return m_figureHistory.Current.QueryLines(point, skip);
        }
        public List<Point> AddPoints(params Vector3[] positions)
        {
            return m_figureHistory.Current.AddPoints(positions);
        }

        public Door AddDoor(OBBData aiData)
        {
            return m_figureHistory.Current.AddDoor(aiData);
        }
        public Window AddWindow(OBBData aiData)
        {
            return m_figureHistory.Current.AddWindow(aiData);
        }

        public Door AddDoor(AccesoryCreationData data)
        {
            return m_figureHistory.Current.AddDoor(data);
        }
        public Window AddWindow(AccesoryCreationData data)
        {
            return m_figureHistory.Current.AddWindow(data);
        }
        public Point AddPoint(Vector3 position)
        {
            return m_figureHistory.Current.AddPoint(position);
        }

        public List<Line> AddLines(params Vector3[] positions)
        {
            return m_figureHistory.Current.AddLines(positions);
        }


        public Line AddLine(Vector3 pos0, Vector3 pos1)
        {
            return m_figureHistory.Current.AddLine(pos0, pos1);

        }

        public Line ConnectPoint(Point point0, Point point1)
        {
            return m_figureHistory.Current.ConnectPoint(point0, point1);
        }
        #endregion

        #region IO 处理
        /// <summary>
        /// Insert Point is offered only for a Point or Line and Side View only for a Door or
        /// Window, while Delete is always offered. Each button's listeners are removed before
        /// adding, so repeated right clicks never stack handlers. Show stores targetId and
        /// targetType on the menu, and the button handlers read them back later.
        /// </summary>
        private void SetupContextMenu(int targetId, Type targetType)
        {
            //create point button
            m_contexMenu.InsertPointButton.onClick.RemoveAllListeners();
            m_contexMenu.InsertPointButton.gameObject.SetActive(targetType == typeof(Point) || targetType == typeof(Line));
            m_contexMenu.SideViewButton.gameObject.SetActive(targetType == typeof(Window) || targetType == typeof(Door));
            if (m_contexMenu.InsertPointButton.gameObject.activeSelf)
            {
                m_contexMenu.InsertPointButton.onClick.AddListener(OnFigureInsertPoint);
            }
            m_contexMenu.DeleteButton.onClick.RemoveAllListeners();
            m_contexMenu.DeleteButton.onClick.AddListener(OnFigureElementDelete);
            m_contexMenu.SideViewButton.onClick.RemoveAllListeners();
            m_contexMenu.SideViewButton.onClick.AddListener(OnSideViewButtonClick);
            m_contexMenu.Show(targetId, targetType);

        }


        public void Stash()
        {
            m_figureHistory.Stash();
        }
        public bool CanUndo()
        {
            return m_figureHistory.CanUndo();
        }
        public bool CanRedo()
        {
            return m_figureHistory.CanRedo();
        }
        /// <summary>
        /// The menu is hidden because its stored target id and type were taken from the record that
        /// was current before the switch.
        /// </summary>
        public void Redo()
        {
            m_figureHistory.Redo();
            if (m_contexMenu.Visible)
            {
                m_contexMenu.Hide();
            }
        }

        public void Undo()
        {
            m_figureHistory.Undo();
            if (m_contexMenu.Visible)
            {
                m_contexMenu.Hide();
            }
        }

        /// <summary>
        /// Ignores clicks once the menu is hidden. Otherwise it inserts at the screen position the
        /// menu recorded when it opened, not at the current mouse position.
        /// </summary>
        private void OnFigureInsertPoint()
        {
            if (!m_contexMenu.Visible)
            {
                return;
            }
            Stash();
            int targetId = m_contexMenu.TargetId;
            Type targetType = m_contexMenu.TargetType;
            m_figureHistory.Current.InsertPointFromScreen(targetId, targetType, m_contexMenu.MouseStartPosition);
            m_contexMenu.Hide();
        }

        /// <summary>
        /// Changes nothing in the figure, so no Stash; the menu closes whether or not the target
        /// was found.
        /// </summary>
        private void OnSideViewButtonClick()
        {
            int targetId = m_contexMenu.TargetId;
            Type targetType = m_contexMenu.TargetType;
            if (targetType == typeof(Door) && m_figureHistory.Current.TryGetDoor(targetId, out Door door))
            {
                OnSideViewButtonClickEvent?.Invoke(door);
            }
            else if (targetType == typeof(Window) && m_figureHistory.Current.TryGetWindow(targetId, out Window window))
            {
                OnSideViewButtonClickEvent?.Invoke(window);
            }
            m_contexMenu.Hide();
        }

        /// <summary>
        /// Stashes before the target is dissolved through the current record, so the deletion can
        /// be undone.
        /// </summary>
        private void OnFigureElementDelete()
        {
            int targetId = m_contexMenu.TargetId;
            Type targetType = m_contexMenu.TargetType;
            if (!m_contexMenu.Visible)
            {
                return;
            }
            Stash();
            m_figureHistory.Current.DisolveElement(targetId, targetType);

            m_contexMenu.Hide();
        }

        private void RemoveHangingPoints()
        {
            m_figureHistory.Current.RemoveHangingPoints();
        }

        private void DisolvePoint(Point point)
        {
            m_figureHistory.Current.DisolvePoint(point);
        }
        private void DisolveLine(Line line)
        {
            m_figureHistory.Current.DisolveLine(line);
        }
        private bool MergeLine(Line fromLine, Line toLine)
        {
            return m_figureHistory.Current.MergeLine(fromLine, toLine);
        }
        private bool MergePoint(int fromPointId, int toPointId)
        {
            return m_figureHistory.Current.MergePoint(fromPointId, toPointId);
        }


        /// <summary>
        /// Uses CameraManager rather than m_camera, and forces y to 0 so every result lies on the
        /// drawing plane.
        /// </summary>
        public Vector3 ScreenToWorldPoint(Vector3 screenPos)
        {
            Vector3 pos = CameraManager.ScreenToWorldPoint(screenPos);
            pos.y = 0;
            return pos;
        }
        #endregion

        /// <summary>
        /// Maps T to its render flag; any other IInputHandler type is silently ignored.
        /// </summary>
        private void SetVisible<T>(bool visible) where T : IInputHandler
        {
            Type type = typeof(T);

            if (type == typeof(Point))
            {
                m_pointsRenderable = visible;
            }
            else if (type == typeof(Line))
            {
                m_linesRenderable = visible;
            }
            else if (type == typeof(Door))
            {
                m_doorsRenderable = visible;
            }
            else if (type == typeof(Window))
            {
                m_windowsRenderable = visible;
            }
        }

        private void SetSelectable<T>(bool selectable) where T : IInputHandler
        {
            m_inputs.SetSelectable<T>(selectable);
        }
        /// <summary>
        /// Point.Editable is static, so this switch affects every Point, not just this figure's.
        /// </summary>
        public void StopAllEditing()
        {
            SetVisible<Point>(false);
            SetVisible<Line>(false);
            SetVisible<Window>(false);
            SetVisible<Door>(false);

            SetSelectable<Point>(false);
            SetSelectable<Line>(false);
            SetSelectable<Window>(false);
            SetSelectable<Door>(false);

            Point.Editable = false;
        }
        /// <summary>
        /// Entering any edit mode first calls ClearAllOtherRecords on the history. Wall mode is the
        /// only mode where points and lines are both shown and selectable and points are editable.
        /// </summary>
        public void StartEditWall()
        {
            m_figureHistory.ClearAllOtherRecords();

            SetVisible<Point>(true);
            SetVisible<Line>(true);
            SetVisible<Window>(false);
            SetVisible<Door>(false);

            SetSelectable<Point>(true);
            SetSelectable<Line>(true);
            SetSelectable<Window>(false);
            SetSelectable<Door>(false);

            Point.Editable = true;
        }

        /// <summary>
        /// Points and lines stay visible as context, but only doors can be hovered, selected or
        /// dragged.
        /// </summary>
        public void StartEditDoor()
        {
            m_figureHistory.ClearAllOtherRecords();

            SetVisible<Point>(true);
            SetVisible<Line>(true);
            SetVisible<Window>(false);
            SetVisible<Door>(true);

            SetSelectable<Point>(false);
            SetSelectable<Line>(false);
            SetSelectable<Window>(false);
            SetSelectable<Door>(true);
            Point.Editable = false;
        }
        /// <summary>
        /// Same as door mode with the roles swapped: windows are shown and selectable, doors are
        /// hidden.
        /// </summary>
        public void StartEditWindow()
        {
            m_figureHistory.ClearAllOtherRecords();

            SetVisible<Point>(true);
            SetVisible<Line>(true);
            SetVisible<Window>(true);
            SetVisible<Door>(false);

            SetSelectable<Point>(false);
            SetSelectable<Line>(false);
            SetSelectable<Door>(false);
            SetSelectable<Window>(true);
            Point.Editable = false;
        }

        /// <summary>
        /// Reused each frame to avoid allocating; Render clears it before refilling.
        /// </summary>
        private List<IInputHandler> m_inputTargets;
        /// <summary>
        /// Must run once per frame. The collection order matters because Inputs.Update picks the
        /// first handler the ray hits: a point overlapping a line wins over it, and doors win over
        /// windows.
        /// </summary>
        public void Render()
        {
            m_inputTargets.Clear();
            m_figureHistory?.Current?.UpdateLineQuery();

            if (m_pointsRenderable)
            {
                m_figureHistory.Current.RenderPoints();
                m_figureHistory.Current.GetInputHandlers<Point>(m_inputTargets);
            }
            if (m_linesRenderable)
            {
                m_figureHistory.Current.RenderLines();
                m_figureHistory.Current.GetInputHandlers<Line>(m_inputTargets);
            }
            if (m_doorsRenderable)
            {
                m_figureHistory.Current.RenderDoors();
                m_figureHistory.Current.GetInputHandlers<Door>(m_inputTargets);
            }
            if (m_windowsRenderable)
            {
                m_figureHistory.Current.RenderWindows();
                m_figureHistory.Current.GetInputHandlers<Window>(m_inputTargets);
            }

            m_inputs.Update(m_inputTargets);

            // The id and type are read before Deselect, which clears CurrentSelected. OnUnSelected
            // runs before the element is dissolved, and Stash makes the deletion undoable.
            if (Input.GetKeyDown(KeyCode.Delete))
            {
                if (m_inputs.CurrentSelected != null)
                {
                    int targetId = m_inputs.CurrentSelected.Id;
                    Type targetType = m_inputs.CurrentSelected.GetType();

                    m_inputs.Deselect();
                    Stash();

                    m_figureHistory.Current.DisolveElement(targetId, targetType);
                }
            }
            // Inputs.Update has already selected the hovered element on this right press, so the
            // menu opens for the element under the cursor.
            if (m_inputs.RightMouseButtonDown)
            {
                if (m_inputs.CurrentSelected != null)
                {
                    SetupContextMenu(m_inputs.CurrentSelected.Id, m_inputs.CurrentSelected.GetType());
                }
            }
            // The menu closes once the selection no longer matches its target. The hover check
            // keeps it open while the pointer is over it: a click on a menu button hits no figure
            // element, clears the selection, and would otherwise hide the menu before its button
            // handler ran.
            if (m_inputs.CurrentSelected == null || m_inputs.CurrentSelected.GetType() != m_contexMenu.TargetType || m_inputs.CurrentSelected.Id != m_contexMenu.TargetId)
            {
                if (!m_contexMenu.isMouseHover)
                {
                    m_contexMenu.Hide();
                }
            }
        }

        /// <summary>
        /// Snapshot taken when holding starts, compared and restored in OnHoldingEnd.
        /// </summary>
        private DragingStateData m_startDragingData;
        private void OnHoldingStart(IInputHandler target)
        {
            m_startDragingData = target.GetDragStateData();
        }

        /// <summary>
        /// Ignores an end whose snapshot belongs to another element. A drag that changed nothing
        /// deselects and leaves no history step. Otherwise the element is put back to its start
        /// state before Stash, then looked up again by id and type in Current and given the end
        /// state.
        /// </summary>
        private void OnHoldingEnd(IInputHandler target, Vector3 delta)
        {
            if (m_startDragingData == null || m_startDragingData.TargetId != target.Id || m_startDragingData.TargetType != target.GetType())
            {
                return;
            }
            DragingStateData end_data = target.GetDragStateData();
            int targetId = target.Id;
            Type targetType = target.GetType();

            m_inputs.Deselect();

            if (!m_startDragingData.IsDataChanged(end_data))
            {
                return;
            }

            target.ApplyDragStateData(m_startDragingData);
            Stash();

            //重组
            target = null;
            // A dragged point that ends within 0.1 of another point is merged into it.
            if (targetType == typeof(Point) && m_figureHistory.Current.TryGetPoint(targetId, out Point point))
            {
                target = point;
                target.ApplyDragStateData(end_data);
                // if use drag and drop the vertex to anchor to another existing wall-line's
                // corner to finish the rectangular drawing, also enable it
                Point targetPoint = GetOverlapedPoint(point, 0.1f);
                if (targetPoint != null)
                {
                    MergePoint(point.Id, targetPoint.Id);
                }
            }
            else if (targetType == typeof(Line) && m_figureHistory.Current.TryGetLine(targetId, out Line line))
            {
                target = line;
                target.ApplyDragStateData(end_data);
            }
            else if (targetType == typeof(Door) && m_figureHistory.Current.TryGetDoor(targetId, out Door door))
            {
                target = door;
                target.ApplyDragStateData(end_data);
            }
            else if (targetType == typeof(Window) && m_figureHistory.Current.TryGetWindow(targetId, out Window window))
            {
                target = window;
                target.ApplyDragStateData(end_data);
            }
        }

        /// <summary>
        /// The default tolerances are 0.01; the drag path above passes a wider 0.1 for points.
        /// </summary>
        private Line GetOverlapedLine(Line oriLine, float maxDistance = 0.01f)
        {
            return m_figureHistory.Current.GetOverlapedLine(oriLine, maxDistance);
        }
        private Point GetOverlapedPoint(Point point, float radius = 0.01f)
        {
            return m_figureHistory.Current.GetOverlapedPoint(point, radius);
        }

    }
}
