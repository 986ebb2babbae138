/*
 * Keeps one editable floor-plan state: points, wall lines that join two point ids, and door and
 * window accessories, each in its own collection. Edits such as dissolving, merging, splitting and
 * connecting all go through ConnectPoint, DisolvePoint and RemoveHangingPoints, so lines and
 * points stay consistent with each other. A rounded-coordinate index lets callers find the lines
 * ending at a position, but it is only rebuilt by UpdateLineQuery and goes stale after any edit.
 * FigureHistory builds these records through CreateNewRecord and stashes an initial one when it is
 * constructed.
 */
using System.Collections.Generic;
using UnityEngine;
using Garlera.SDK;
using UnityEngine.Events;
using UnityObject = UnityEngine.Object;
using System;
using System.Linq;
using DordaTra.Utils;
using DordaTra.AIInteract;

namespace DordaTra.SimpleDrawer
{
    public class FigureRecord : IRecord
    {
        /// <summary>
        /// Created fresh on every Simplify call; it reads this record and later writes its result
        /// back into it.
        /// </summary>
        private LinesSimplifier m_simplifier;

        public Figure Figure { get; private set; }

        private PointCollection m_points = new PointCollection();
        private LineCollection m_lines = new LineCollection();
        private AccessoryCollection m_doors = new AccessoryCollection();
        private AccessoryCollection m_windows = new AccessoryCollection();
        /// <summary>
        /// Index from endpoint position to the lines ending there. It is keyed first by x and then
        /// by z, each rounded to thousandths; y is ignored.
        /// </summary>
        private Dictionary<int, Dictionary<int, HashSet<Line>>> m_lineQuery = new Dictionary<int, Dictionary<int, HashSet<Line>>>();

        public FigureRecord(Figure figure)
        {
            Figure = figure;

            if (figure == null) { Debug.LogError("FigureRecord: figure missing!!!"); }
        }

        /// <summary>
        /// Rebuilds the endpoint index from scratch, so it must be called again after points move
        /// or lines change. Lines whose point ids are not both found are left out.
        /// </summary>
        public void UpdateLineQuery()
        {
            m_lineQuery.Clear();

            UnityAction<Vector3, Line> addLinePoint = (pos, line) =>
            {
                // Rounding to thousandths means endpoints closer than about half a thousandth
                // share a key. For example, x = 1.2344 gives 1234.4 and becomes 1234.
                int x = Mathf.RoundToInt(pos.x * 1000);
                int y = Mathf.RoundToInt(pos.z * 1000);
                if (!m_lineQuery.TryGetValue(x, out var list0))
                {
                    list0 = new Dictionary<int, HashSet<Line>>();
                    m_lineQuery.Add(x, list0);
                }
                if (!list0.TryGetValue(y, out var list1))
                {
                    list1 = new HashSet<Line>();
                    list0.Add(y, list1);
                }
                list1.Add(line);
            };

            m_lines.Foreach(line =>
            {
                if (m_points.TryGetValue(line.PointId0, out var p0) && m_points.TryGetValue(line.PointId1, out var p1))
                {
                    addLinePoint(p0.Position, line);
                    addLinePoint(p1.Position, line);
                }
            });
        }

        /// <summary>
        /// Looks up the lines ending at this position, using the same rounding as UpdateLineQuery,
        /// so only an exact key match counts. Returns null rather than an empty list when nothing
        /// is indexed there. When skip is given, it can return an empty list if skip was the only
        /// line.
        /// </summary>
        public List<Line> QueryLines(Vector3 point, Line skip = null)
        {
            if (m_lineQuery.TryGetValue(Mathf.RoundToInt(point.x * 1000), out var list0) &&
                list0.TryGetValue(Mathf.RoundToInt(point.z * 1000), out var list1) &&
                list1 != null && list1.Count > 0)
            {
                if (skip != null)
                {
                    return list1.Where(l => l != skip)?.ToList();
                }
                else
                {
                    return list1.ToList();
                }
            }
            return null;
        }

        public bool IsEmpty()
        {
            return m_points.Count <= 0 &&
                   m_lines.Count <= 0 &&
                   m_doors.Count <= 0 &&
                   m_windows.Count <= 0;
        }

        /// <summary>
        /// Copies the four collections through their own Clone. The endpoint index and simplifier
        /// are not copied, so UpdateLineQuery must run on the copy before QueryLines can return
        /// anything.
        /// </summary>
        public IRecord Clone()
        {
            return new FigureRecord(Figure)
            {
                m_points = m_points.Clone(),
                m_lines = m_lines.Clone(),
                m_doors = m_doors.Clone(),
                m_windows = m_windows.Clone(),
            };
        }

        public void Dispose()
        {
            m_points.Dispose();
            m_lines.Dispose();
            m_doors.Dispose();
            m_windows.Dispose();
        }

        /// <summary>
        /// Releases only the point and line collections; doors and windows are kept.
        /// </summary>
        public void ClearWalls()
        {
            m_lines.Dispose();
            m_points.Dispose();
        }

        /// <summary>
        /// The simplifier is built from the current walls before they are cleared, then its Output
        /// writes into this record. Swapping these steps would hand the simplifier an empty record.
        /// </summary>
        public bool Simplify()
        {
            m_simplifier = new LinesSimplifier(this);
            var changed = m_simplifier.Simplify();
            ClearWalls();
            m_simplifier.Output(this);
            return changed;
        }

        public void ForEachLine(UnityAction<Line> onLineHandle)
        {
            m_lines.Foreach(onLineHandle);
        }

        public void ForEachDoor(UnityAction<Door> doorHandler)
        {
            m_doors.Foreach(accessory =>
            {
                doorHandler(accessory as Door);
            });
        }

        public void ForEachWindow(UnityAction<Window> windowHandler)
        {
            m_windows.Foreach(accessory =>
            {
                windowHandler(accessory as Window);
            });
        }

        /// <summary>
        /// Chooses the collection by comparing T exactly; any other type adds nothing to results.
        /// </summary>
        public void GetInputHandlers<T>(List<IInputHandler> results) where T : IInputHandler
        {
            if (typeof(T) == typeof(Point))
            {
                results.AddRange(m_points.Values.Select(p => p));
            }
            else if (typeof(T) == typeof(Line))
            {
                results.AddRange(m_lines.GetAll());
            }
            else if (typeof(T) == typeof(Door))
            {
                results.AddRange(m_doors.GetAll());
            }
            else if (typeof(T) == typeof(Window))
            {
                results.AddRange(m_windows.GetAll());
            }
        }

        public int GetConnectedLines(Point point, out HashSet<Line> lines)
        {
            return m_lines.GetConnectedLines(point, out lines);
        }

        /// <summary>
        /// Collects every point within radius, inclusive. targets stays null when none match, and
        /// the return value is the count.
        /// </summary>
        public int DetectPoint(Vector3 position, float radius, out List<Point> targets)
        {
            targets = null;
            foreach (var point in m_points.Values)
            {
                if (Vector3.Distance(position, point.Position) <= radius)
                {
                    if (targets == null) { targets = new List<Point>(); }

                    targets.Add(point);
                }
            }

            return targets == null ? 0 : targets.Count;
        }

        /// <summary>
        /// Stops at the first point within radius, in the order the point collection enumerates,
        /// not the nearest one.
        /// </summary>
        public bool DetectPoint(Vector3 position, float radius, out Point target)
        {
            target = null;
            foreach (var point in m_points.Values)
            {
                if (Vector3.Distance(position, point.Position) <= radius)
                {
                    target = point;
                    break;
                }
            }

            return target != null;
        }

        public List<Door> GetAllDoors()
        {
            var doors = m_doors.GetAll();
            if (doors == null) { return null; }

            // Entries that are not Door become null through the as cast, rather than being
            // dropped.
            var results = doors.Select(a => a as Door);
            if (results == null) { return null; }
            return results.ToList();
        }

        public List<Window> GetAllWindows()
        {
            var windows = m_windows.GetAll();
            if (windows == null) { return null; }

            var results = windows.Select(a => a as Window);
            if (results == null) { return null; }
            return results.ToList();
        }

        public bool TryGetDoor(int id, out Door door)
        {
            door = null;
            if (m_doors.TryGetAccessory(id, out var accessory))
            {
                if (accessory != null && (accessory is Door))
                {
                    door = accessory as Door;
                    return true;
                }
            }
            return false;
        }

        public bool TryGetWindow(int id, out Window window)
        {
            window = null;
            if (m_windows.TryGetAccessory(id, out var accessory))
            {
                if (accessory != null && (accessory is Window))
                {
                    window = accessory as Window;
                    return true;
                }
            }
            return false;
        }

        public bool TryGetLine(int id, out Line line)
        {
            return m_lines.TryGetLine(id, out line);
        }

        public bool TryGetPoint(int id, out Point point)
        {
            return m_points.TryGetValue(id, out point);
        }

        /// <summary>
        /// Works on a snapshot list so points can be removed while looping. Each point with no
        /// connected line is removed.
        /// </summary>
        public void RemoveHangingPoints()
        {
            var hangingPoints = m_points.Values.ToList();
            if (hangingPoints.Count > 0)
            {
                foreach (var point in hangingPoints)
                {
                    if (m_lines.GetConnectedLines(point, out var connectedLines) <= 0)
                    {
                        m_points.Remove(point.Id);
                    }
                }
            }
        }

        /// <summary>
        /// Removes a point together with every line that touches it. For example, for a chain
        /// A-B-C, dissolving B adds A-C before removing A-B, B-C and B itself.
        /// </summary>
        public void DisolvePoint(Point point)
        {
            int conectedLinesCount = GetConnectedLines(point, out var connectedLines);
            if (conectedLinesCount > 0)
            {
                var connectedLineList = connectedLines.ToList();
                //if dissolved point has two connected line, 
                //make a new line between other two points of this two connected line, ignoring the result of this connection
                if (conectedLinesCount >= 2)
                {
                    // With three or more connected lines, only the first two in list order are
                    // bridged; the rest are simply removed.
                    connectedLineList[0].GetEndpoint(out Point p00, out Point p01);
                    connectedLineList[1].GetEndpoint(out Point p10, out Point p11);
                    var p0 = point == p00 ? p01 : p00;
                    var p1 = point == p10 ? p11 : p10;
                    if (!m_lines.IsConnected(p0, p1))
                    {
                        ConnectPoint(p0, p1);
                    }
                }

                foreach (var line in connectedLineList)
                {
                    m_lines.Remove(line);
                }
            }

            m_points.Remove(point.Id);
        }

        public void DisolveLine(Line line)
        {
            m_lines.Remove(line, false);
            RemoveHangingPoints();
        }

        public void DisolveDoor(Door door)
        {
            m_doors.Remove(door.Id);
            door.Dispose();
        }

        public void DisolveWindow(Window window)
        {
            m_windows.Remove(window.Id);
            window.Dispose();
        }

        /// <summary>
        /// Treats two roughly parallel lines as one wall. It joins each endpoint of fromLine to the
        /// matching endpoint of toLine, then dissolves fromLine's endpoints, and each dissolve
        /// bridges across the point it removes.
        /// </summary>
        public bool MergeLine(Line fromLine, Line toLine)
        {
            if(fromLine == null || toLine == null)
            {
                return false;
            }

            fromLine.GetEndpoint(out Point fp0, out Point fp1);
            toLine.GetEndpoint(out Point tp0, out Point tp1);
            var fDir = fromLine.GetNormalizedDirection();
            var tDir = toLine.GetNormalizedDirection();
            var dot = Vector3.Dot(fDir, tDir);
            // A dot above 0.9 means the directions differ by less than about 25.8 degrees. Lines
            // closer to perpendicular fall through, and nothing is changed.
            if (dot > 0.9f)
            {   //此时友线方向相同
                if (!m_lines.IsConnected(fp0, tp0))
                {
                    ConnectPoint(fp0, tp0);
                }
                if (!m_lines.IsConnected(fp1, tp1))
                {
                    ConnectPoint(fp1, tp1);
                }
                DisolvePoint(fp0);
                DisolvePoint(fp1);
            }
            else if (dot < -0.9f)
            {//此时友线方向相反
                if (!m_lines.IsConnected(fp0, tp1))
                {
                    ConnectPoint(fp0, tp1);
                }
                if (!m_lines.IsConnected(fp1, tp0))
                {
                    ConnectPoint(fp1, tp0);
                }
                DisolvePoint(fp0);
                DisolvePoint(fp1);
            }

            return false;
        }

        /// <summary>
        /// Redirects every line of the from-point to the to-point and then removes the from-point.
        /// Returns false, with nothing changed, if either id is unknown or the from-point has no
        /// lines.
        /// </summary>
        public bool MergePoint(int fromPointId, int toPointId)
        {
            if (!TryGetPoint(fromPointId, out var fromPoint) ||
                !TryGetPoint(toPointId, out var toPoint))
            {
                return false;
            }

            int connectedCount = GetConnectedLines(fromPoint, out var connectedLines);

            //if point to merge has onely one connected line, 
            //make new line between the other endpoint of this line and the point to merge to ignore the result of this connection, 
            //then remove the point to merge
            if (connectedCount == 1)
            {
                var line = connectedLines.First();
                line.GetEndpoint(out Point p0, out Point p1);
                m_lines.Remove(line);
                m_points.Remove(fromPoint.Id);
                var otherPoint = p0 == fromPoint ? p1 : p0;
                // Skipping the case where the other end already is toPoint avoids a line from a
                // point to itself.
                if (otherPoint != toPoint)
                {
                    if (!m_lines.IsConnected(otherPoint, toPoint))
                    {
                        ConnectPoint(otherPoint, toPoint);
                    }
                }
                return true;
            }
            //else merge the connected lines one by one
            else if (connectedCount > 1)
            {
                foreach (var line in connectedLines)
                {
                    Point targetpoint = null;
                    line.GetEndpoint(out Point p0, out Point p1);
                    if (p0 == fromPoint)
                    {
                        targetpoint = p1;
                    }
                    else
                    {
                        targetpoint = p0;
                    }
                    // Any line that would now run from toPoint to itself is dropped rather than
                    // rebuilt.
                    m_lines.Remove(line, false);
                    if (targetpoint != toPoint)
                    {
                        if (!m_lines.IsConnected(targetpoint, toPoint))
                        {
                            ConnectPoint(targetpoint, toPoint);
                        }
                    }
                }
                // Removes the from-point, which has no lines left, along with any other point this
                // loop orphaned.
                RemoveHangingPoints();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Finds the first other line that is nearly parallel and lies on almost the same wall. The
        /// two lines count as overlapping when their bounds intersect, their directions are within
        /// |dot| &gt;= 0.9, and the offset between their midpoints, measured along oriLine's
        /// normal, is under maxDistance. For example, two x-direction lines at z = 0 and z = 0.005
        /// are 0.005 apart, which is under 0.01. Bounds are the ones computed at each line's last
        /// Render.
        /// </summary>
        public Line GetOverlapedLine(Line oriLine, float maxDistance = 0.01f)
        {
            var allLines = m_lines.GetAll();
            oriLine.GetEndpoint(out Point p00, out Point p01);
            var curD0 = oriLine.GetNormalizedDirection();
            var curN0 = oriLine.GetNormal();

            foreach (var line in allLines)
            {
                if (line != oriLine)
                {
                    if (oriLine.Bounds.Intersects(line.Bounds))
                    {
                        line.GetEndpoint(out Point p10, out Point p11);
                        var curD1 = line.GetNormalizedDirection();
                        if (Mathf.Abs(Vector3.Dot(curD0, curD1)) >= 0.9f)
                        {
                            if (Vector3.Project(line.Position - oriLine.Position, curN0).magnitude < maxDistance)
                            {
                                return line;
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first other point strictly closer than radius, or null.
        /// </summary>
        public Point GetOverlapedPoint(Point point, float radius = 0.01f)
        {
            foreach (var p in m_points.Values)
            {
                if (p != point && Vector3.Distance(p.Position, point.Position) < radius)
                {
                    return p;
                }
            }

            return null;
        }

        /// <summary>
        /// Looks up and dissolves an element by id and type. A missing id logs an error; any other
        /// type is ignored.
        /// </summary>
        public void DisolveElement(int targetId, Type targetType)
        {
            if (targetType == typeof(Point))
            {
                if (!m_points.TryGetValue(targetId, out var p))
                {
                    Debug.LogError($"point missing({targetId})"); return;
                }

                DisolvePoint(p);
            }
            else if (targetType == typeof(Line))
            {
                if (!m_lines.TryGetLine(targetId, out var l))
                {
                    Debug.LogError($"line missing({targetId})"); return;
                }

                DisolveLine(l);
            }
            else if (targetType == typeof(Door))
            {
                if (!TryGetDoor(targetId, out var door))
                {
                    Debug.LogError($"door missing({targetId})"); return;
                }
                DisolveDoor(door);
            }
            else if (targetType == typeof(Window))
            {
                if (!TryGetWindow(targetId, out var window))
                {
                    Debug.LogError($"window missing({targetId})"); return;
                }
                DisolveWindow(window);
            }
        }

        public void InsertPointFromScreen(int targetId, System.Type targetType, Vector3 mousePosition)
        {
            if (targetType == typeof(Line))
            {
                if (!m_lines.TryGetLine(targetId, out var l))
                {
                    Debug.LogError($"line missing({targetId})"); return;
                }

                // The new point is placed where the cursor maps into the world, not snapped onto
                // the line.
                var newPointPos = Figure.ScreenToWorldPoint(mousePosition);
                // The endpoints are resolved before the new point is added, so a broken line adds
                // no stray point.
                if (!TryGetPoint(l.PointId0, out var p0) || !TryGetPoint(l.PointId1, out var p1))
                {
                    return;
                }
                var newPoint = AddPoint(newPointPos);
                // The old line is removed before its two halves are connected.
                m_lines.Remove(l);
                ConnectPoint(p0, newPoint);
                ConnectPoint(newPoint, p1);
            }
            else if (targetType == typeof(Point))
            {
                if (!m_points.TryGetValue(targetId, out var p))
                {
                    Debug.LogError($"point missing({targetId})"); return;
                }

                // For a point, the new point is offset by one unit along each of forward and left,
                // which is (-1, 0, 1), and then joined to the target.
                var newPoint = AddPoint(p.Position + Vector3.forward + Vector3.left);
                ConnectPoint(newPoint, p);
            }
        }

        /// <summary>
        /// Always creates new points, even at positions that already have one. A null array returns
        /// null.
        /// </summary>
        public List<Point> AddPoints(params Vector3[] positions)
        {
            List<Point> points = new List<Point>();
            if (positions == null) { return null; }

            for (int i = 0; i < positions.Length; i++)
            {
                points.Add(AddPoint(positions[i]));
            }

            return points;
        }

        public Door AddDoor(AccesoryCreationData info)
        {
            var door = new Door(info.Position.ToVector3(),
                                info.Direction.ToVector3(),
                                info.Normal.ToVector3(),
                                info.Width,
                                info.Height,
                                info.Thiness,
                                Figure);
            m_doors.Add(door);
            return door;
        }

        public Door AddDoor(OBBData aiData)
        {
            var info = AccesoryCreationData.FromOBB(aiData, EFamilyInstanceType.Door);
            return AddDoor(info);
        }

        public Window AddWindow(AccesoryCreationData info)
        {
            var window = new Window(info.Position.ToVector3(),
                                    info.Direction.ToVector3(),
                                    info.Normal.ToVector3(),
                                    info.Width,
                                    info.Height,
                                    info.Thiness,
                                    Figure);
            m_windows.Add(window);
            return window;
        }

        public Window AddWindow(OBBData aiData)
        {
            var info = AccesoryCreationData.FromOBB(aiData, EFamilyInstanceType.Window);
            return AddWindow(info);
        }

        public Point AddPoint(Vector3 position)
        {
            var point = new Point(position, Figure);
            m_points.Add(point.Id, point);
            return point;
        }

        /// <summary>
        /// Chains consecutive positions, so n positions give n - 1 lines. With fewer than two
        /// positions the list is empty, though a single position still adds its point.
        /// </summary>
        public List<Line> AddLines(params Vector3[] positions)
        {
            var points = AddPoints(positions);
            List<Line> lines = new List<Line>();

            if (points != null && points.Count >= 2)
            {
                for (int i = 0; i < points.Count - 1; i++)
                {
                    var line = ConnectPoint(points[i], points[i + 1]);
                    lines.Add(line);
                }
            }

            return lines;
        }

        /// <summary>
        /// Adds the line as given, with no check that its point ids exist or that the pair is
        /// already joined.
        /// </summary>
        public void AddLine(Line line)
        {
            m_lines.Add(line);
        }

        /// <summary>
        /// Always makes two new points and skips ConnectPoint's duplicate check.
        /// </summary>
        public Line AddLine(Vector3 pos0, Vector3 pos1)
        {
            var p0 = AddPoint(pos0);
            var p1 = AddPoint(pos1);
            var line = new Line(p0.Id, p1.Id, Figure);
            m_lines.Add(line);
            return line;
        }

        /// <summary>
        /// Throws when either point is not in this record. When the pair is already joined, it logs
        /// an error and returns null, so callers above check IsConnected first.
        /// </summary>
        public Line ConnectPoint(Point point0, Point point1)
        {
            if (!m_points.ContainsKey(point0.Id) || !m_points.ContainsKey(point1.Id))
            {
                throw new Exception("poiint not exist in figure.");
            }
            if (m_lines.Contains(point0, point1))
            {
                Debug.LogError("line already exist in figure.");
                return null;
            }

            var line = new Line(point0.Id, point1.Id, Figure);
            m_lines.Add(line);
            return line;
        }

        public void RenderDoors()
        {
            m_doors.Foreach(obb =>
            {
                obb.Render();
            });
        }

        public void RenderWindows()
        {
            m_windows.Foreach(obb =>
            {
                obb.Render();
            });
        }

        public void RenderPoints()
        {
            foreach (var point in m_points.Values)
            {
                point.Render();
            }
        }

        /// <summary>
        /// Rendering a line also recomputes its corners and bounds, which GetOverlapedLine and ray
        /// picking depend on.
        /// </summary>
        public void RenderLines()
        {
            m_lines.Foreach(line => line.Render());
        }
    }

    /// <summary>
    /// Undo history of figure records for one Figure; the base class decides when records are
    /// stashed and restored.
    /// </summary>
    public class FigureHistory : HistoryOperations<FigureRecord>
    {
        public Figure Figure { get; private set; }
        public FigureRecord Current => m_current;

        public FigureHistory(Figure figure)
        {
            Figure = figure;
            // Makes sure a starting record exists before any edit.
            Stash();// create origin record
        }

        /// <summary>
        /// Supplies an empty record bound to the same Figure.
        /// </summary>
        public override FigureRecord CreateNewRecord()
        {
            return new FigureRecord(Figure);
        }
    }
}
