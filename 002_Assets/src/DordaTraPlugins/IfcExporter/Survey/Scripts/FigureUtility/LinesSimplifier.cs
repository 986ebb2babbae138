/*
 * Reads the line segments of a FigureRecord, reworks them as a plan of walls in the XZ plane, and
 * writes the result back through Output. A LineQuery index groups lines by endpoint position
 * rounded to a 0.001 grid in x and z. Nearly every step asks it which lines meet at a point and
 * gets LineFlow views that point away from that point. The index files each line under its
 * endpoints as they were when it was added, so steps that move endpoints or change the list are
 * followed by ResetLineQuery before the index is read again. Simplify runs the pipeline on
 * m_lines: bridge oblique gaps, split parallel neighbours into rectangles, set aside the outer
 * loop, peel paired parallel lines into centre lines carrying Thiness, then reattach, deduplicate,
 * split lines at hanging ends and collapse short lines; Output adds points deduplicated on the
 * same grid and connects them in the record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using DordaTra.SimpleDrawer;

namespace DordaTra
{
    public class LinesSimplifier
    {
        /// <summary>
        /// Endpoint index over the working lines; it stays null until the first ResetLineQuery, and
        /// the methods that read it find lines by their positions at the last rebuild, so it has to
        /// be rebuilt after endpoints move.
        /// </summary>
        private LineQuery m_lineQueryByEndpoint;
        /// <summary>
        /// Working set of segments: filled by the constructor, edited, replaced and reordered by
        /// Simplify, and the only data Output writes.
        /// </summary>
        private List<Line> m_lines = new List<Line>();

        /// <summary>
        /// Each record line becomes a Line holding its two endpoints, with Thiness left at 0; the
        /// record is only read here.
        /// </summary>
        public LinesSimplifier(FigureRecord record)
        {
            record.ForEachLine(new UnityAction<SimpleDrawer.Line>((data) =>
            {
                data.GetEndpoint(out Vector3 start,out Vector3 end);
                Line line = new Line()
                {
                    Start = start,
                    End = end
                };
                m_lines.Add(line);
            }));

            Debug.Log($"init lines:{m_lines.Count}");
        }

        /// <summary>
        /// Mutable segment from Start to End; port 0 addresses Start and any other port addresses
        /// End, so LineFlow and the index can treat both ends the same way.
        /// </summary>
        internal class Line
        {
            public Vector3 Start;
            public Vector3 End;
            /// <summary>
            /// Stays 0 for lines read from the record; Simplify sets it on the centre lines made by
            /// PeelOff, and Output passes it on only when it is above 0.
            /// </summary>
            public float Thiness;
            public float Length => (End - Start).magnitude;

            /// <summary>
            /// Copies keep Thiness, so pieces made by splitting or bridging from an existing line
            /// inherit its value.
            /// </summary>
            public Line Copy()
            {
                return new Line()
                {
                    Start = this.Start,
                    End = this.End,
                    Thiness = this.Thiness
                };
            }


            /// <summary>
            /// Any port other than 0 reads End, so port 2 behaves like port 1.
            /// </summary>
            public Vector3 GetEndpointPosition(int port)
            {
                return port == 0 ? Start : End;
            }

            public void SetEndpointPosition(int port, Vector3 pos)
            {
                if (port == 0)
                    Start = pos;
                else
                    End = pos;
            }

            /// <summary>
            /// Reports whether the two lines share an endpoint within 0.01, checking Start-Start,
            /// Start-End, End-Start and End-End in that order and stopping at the first match.
            /// flow0 is oriented to arrive at the shared point and flow1 to leave it; for example,
            /// when this.End touches otherLine.Start, flow0 runs this line Start to End and flow1
            /// runs otherLine Start to End. A line never connects with itself, and both outs stay
            /// null when the result is false.
            /// </summary>
            public bool IsConnectedWith(Line otherLine, out LineFlow flow0, out LineFlow flow1)
            {
                flow0 = flow1 = null;
                var line0 = this;
                var line1 = otherLine;
                if (line0 != null && line1 != null)
                {
                    if (line0 != line1)
                    {
                        if (Vector3.Distance(line0.Start, line1.Start) < 0.01f)
                        {
                            flow0 = new LineFlow(line0, 1, 0);
                            flow1 = new LineFlow(line1, 0, 1);
                            return true;
                        }

                        if (Vector3.Distance(line0.Start, line1.End) < 0.01f)
                        {
                            flow0 = new LineFlow(line0, 1, 0);
                            flow1 = new LineFlow(line1, 1, 0);
                            return true;
                        }

                        if (Vector3.Distance(line0.End, line1.Start) < 0.01f)
                        {
                            flow0 = new LineFlow(line0, 0, 1);
                            flow1 = new LineFlow(line1, 0, 1);
                            return true;
                        }

                        if (Vector3.Distance(line0.End, line1.End) < 0.01f)
                        {
                            flow0 = new LineFlow(line0, 0, 1);
                            flow1 = new LineFlow(line1, 1, 0);
                            return true;
                        }
                    }
                }

                return false;
            }

            /// <summary>
            /// True when the two lines are parallel in either orientation, with |cos| above 0.99
            /// (within about 8 degrees). A zero-length line normalizes to the zero vector and gives
            /// a dot of 0, so it is never parallel here but counts as perpendicular in
            /// IsVerticalWith.
            /// </summary>
            public bool IsHorizontalWith(Line otherLine)
            {
                var line0 = this;
                var line1 = otherLine;
                if (line0 != null && line1 != null)
                {
                    if (line0 != line1)
                    {
                        var dir0 = (line0.End - line0.Start).normalized;
                        var dir1 = (line1.End - line1.Start).normalized;
                        return Mathf.Abs(Vector3.Dot(dir0, dir1)) > 0.99f;
                    }
                }

                return false;
            }

            /// <summary>
            /// True when the lines are perpendicular to within |cos| below 0.01, about 0.6 degrees;
            /// the same line or a null argument gives false.
            /// </summary>
            public bool IsVerticalWith(Line otherLine)
            {
                var line0 = this;
                var line1 = otherLine;
                if (line0 != null && line1 != null)
                {
                    if (line0 != line1)
                    {
                        var dir0 = (line0.End - line0.Start).normalized;
                        var dir1 = (line1.End - line1.Start).normalized;
                        return Mathf.Abs(Vector3.Dot(dir0, dir1)) < 0.01f;
                    }
                }

                return false;
            }

            public Vector3 GetDirection()
            {
                return (End - Start).normalized;
            }

            /// <summary>
            /// Points outside the range snap to the nearer endpoint; points inside are projected
            /// onto the line through Start.
            /// </summary>
            public Vector3 GetClosestPoint(Vector3 point)
            {
                if (IsPointOutRange(point))
                {
                    return (point - Start).magnitude < (point - End).magnitude ? Start : End;
                }
                else
                {
                    var direction = (point - Start);
                    var point0 = Vector3.Project(direction, GetDirection()) + Start;
                    return point0;
                }
            }

            public bool IsPointInRange(Vector3 point)
            {
                return !IsPointOutRange(point);
            }

            /// <summary>
            /// A point is out of range when it lies behind Start (negative dot with the direction)
            /// or farther from Start than Length. Example: Start (0,0,0), End (1,0,0), point
            /// (0.9,0,0.5) is about 1.03 from Start, so it is out of range even though its
            /// projection lands inside. A point equal to Start is in range, since its zero offset
            /// gives a dot of 0.
            /// </summary>
            public bool IsPointOutRange(Vector3 point)
            {
                var direction = (point - Start);
                if (Vector3.Dot(direction.normalized, GetDirection()) < 0.0f) return true;
                if (direction.magnitude > Length) return true;
                return false;
            }
        }

        /// <summary>
        /// A directed view of one Line, walking from port From to port To; it refers to the Line
        /// itself, so setting endpoints through a flow changes the shared line.
        /// </summary>
        internal class LineFlow
        {
            public Line Line;
            public Vector3 FromPosition => Line.GetEndpointPosition(From);

            public Vector3 ToPosition => Line.GetEndpointPosition(To);

            /// <summary>
            /// Recomputed from the current endpoints on every read, so it follows later edits to
            /// the line.
            /// </summary>
            public Vector3 Direction => (Line.GetEndpointPosition(To) - Line.GetEndpointPosition(From)).normalized;

            public int From;
            public int To;
            public LineFlow(Line line, int from, int to)
            {
                Line = line;
                this.From = from;
                this.To = to;
            }

            float DotWith(Vector3 normalizedDirection)
            {
                return Vector3.Dot(Direction, normalizedDirection);
            }

            float DotWith(LineFlow flow)
            {
                return DotWith(flow.Direction);
            }

            /// <summary>
            /// The same line walked the other way, e.g. From 0 To 1 becomes From 1 To 0.
            /// </summary>
            public LineFlow Inverse()
            {
                return new LineFlow(Line, To, From);
            }


            public bool IsSampleDirectionWith(LineFlow flow)
            {
                return IsSampleDirectionWith(flow.Direction);
            }

            /// <summary>
            /// Needs the same heading, a dot above 0.99; a flow pointing the opposite way gives a
            /// dot near -1 and fails. The argument is expected to be normalized, as Direction is.
            /// </summary>
            public bool IsSampleDirectionWith(Vector3 normalizedDirection)
            {
                return DotWith(normalizedDirection) > 0.99f;
            }

            /// <summary>
            /// Compares only the two line lengths within err, ignoring direction and position;
            /// PeelOff passes 0.1.
            /// </summary>
            public bool IsSampleLengthWith(LineFlow flow, float err = 0.01f)
            {
                return Mathf.Abs(Line.Length - flow.Line.Length) < err;
            }
        }



        /// <summary>
        /// Spatial index: the outer key is round(x*1000), the inner key is round(z*1000), and each
        /// cell holds the lines with an endpoint there. The y coordinate is ignored, so lines that
        /// differ only in height share cells.
        /// </summary>
        internal class LineQuery : Dictionary<int, Dictionary<int, HashSet<Line>>>
        {
            /// <summary>
            /// Every line added, kept beside the cells so GetAllLines lists each line once,
            /// although a line sits in two cells.
            /// </summary>
            HashSet<Line> allLines = new HashSet<Line>();

            public List<Line> GetAllLines()
            {
                return allLines.ToList();
            }
            /// <summary>
            /// Files the line under both endpoint cells; when both ends round to the same cell, the
            /// set stores it only once there.
            /// </summary>
            public void AddLine(Line line)
            {
                AddLine(line, 0);
                AddLine(line, 1);
            }

            void AddLine(Line line, int endpoint)
            {
                var p = line.GetEndpointPosition(endpoint);
                // Example: x 1.2344 gives key 1234 and x 1.2346 gives 1235, so endpoints closer
                // together than 0.001 can still fall in neighbouring cells and not be found
                // together.
                int x = Mathf.RoundToInt(p.x * 1000f);
                int y = Mathf.RoundToInt(p.z * 1000f);
                Dictionary<int, HashSet<Line>> queryAtX;
                if (!TryGetValue(x, out queryAtX))
                {
                    queryAtX = new Dictionary<int, HashSet<Line>>();
                    Add(x, queryAtX);
                }

                HashSet<Line> queryAtY;
                if (!queryAtX.TryGetValue(y, out queryAtY))
                {
                    queryAtY = new HashSet<Line>();
                    queryAtX.Add(y, queryAtY);  
                }
                queryAtY.Add(line);
                allLines.Add(line);
            }

            /// <summary>
            /// Looks up cells from the line's current endpoints, so a line moved after AddLine
            /// stays in its old cells; callers rebuild with ResetLineQuery instead. Emptied sets
            /// are left in place, which is why queries treat an empty cell as missing.
            /// </summary>
            void RemoveLine(Line line, int endpoint)
            {
                var p = line.GetEndpointPosition(endpoint);
                int x = Mathf.RoundToInt(p.x * 1000f);
                int y = Mathf.RoundToInt(p.z * 1000f);
                Dictionary<int, HashSet<Line>> queryAtX;
                if (!TryGetValue(x, out queryAtX))
                {
                    return;
                }

                HashSet<Line> queryAtY;
                if (!queryAtX.TryGetValue(y, out queryAtY))
                {
                    return;
                }
                queryAtY.Remove(line);
                allLines.Remove(line);
            }

            public void RemoveLine(Line line)
            {
                RemoveLine(line, 0);
                RemoveLine(line, 1);
            }

            /// <summary>
            /// Returns null when the point's cell is absent or empty; otherwise returns one flow
            /// per line in the cell except skipLine, each oriented to leave the point. The list is
            /// empty when skipLine was the only line there, and its order follows the set's
            /// enumeration, so callers that take the first match depend on that order.
            /// </summary>
            public List<LineFlow> QueryLineFlowAtEndPoint(Vector3 point,Line skipLine = null)
            {
                int x = Mathf.RoundToInt(point.x * 1000f);
                int y = Mathf.RoundToInt(point.z * 1000f);
                Dictionary<int, HashSet<Line>> queryAtX;
                if (!TryGetValue(x, out queryAtX))
                {
                    return null;
                }

                HashSet<Line> queryAtY;
                if (!queryAtX.TryGetValue(y, out queryAtY))
                {
                    return null;
                }

                if (queryAtY.Count == 0)
                    return null;

                List<LineFlow> flows = new List<LineFlow>(); 
                foreach (var l in queryAtY)
                {
                    if(skipLine==null || !(skipLine == l))
                    {
                        int after = 0;
                        int before = 1;
                        // The endpoint nearer the point becomes From; on a tie, such as a
                        // zero-length line, From is End.
                        if (Vector3.Distance(l.Start,point) >= Vector3.Distance(l.End, point))
                        {
                            after = 1;
                            before = 0;
                        }
                        LineFlow flow = new LineFlow(l, after, before);
                        flows.Add(flow);
                    }
                }
                return flows;
            }

            /// <summary>
            /// True when one line has endpoints at both points, or when a line from each point ends
            /// at the same far position within 0.01, i.e. the points are joined by one line or by a
            /// two-line path.
            /// </summary>
            public bool IsConnected(Vector3 point0, Vector3 point1)
            {
                var flows0 = QueryLineFlowAtEndPoint(point0);
                var flows1 = QueryLineFlowAtEndPoint(point1);
                foreach (var flow0 in flows0)
                {
                    foreach (var flow1 in flows1)
                    {
                        if (flow0.Line == flow1.Line) return true;
                        if (Vector3.Distance(flow0.ToPosition, flow1.ToPosition) < 0.01f) return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Walks from point0 along lines heading toward point1 (dot above 0.99), continuing
            /// from each far end, and succeeds when a far end lands within 0.01 of point1. The walk
            /// stops when no line continues or when the last far end has passed point1. On failure
            /// connectFlows is emptied, so callers get either the full chain or nothing.
            /// </summary>
            public bool IsConnectedByFlows(Vector3 point0,Vector3 point1,out List<LineFlow> connectFlows)
            {
                var dir = (point1-point0).normalized;
                connectFlows = new List<LineFlow>();
                bool success = false;
                var lastPoint = point0;
                while (true)
                {
                    var flows = QueryLineFlowAtEndPoint(lastPoint);
                    if (flows == null || flows.Count == 0) break;
                    // If several lines leave in the right direction, the first in set order is
                    // taken.
                    var flow = flows.Find((f) =>
                    {
                        return f.IsSampleDirectionWith(dir);
                    });
                    if (flow == null) break;
                    connectFlows.Add(flow);
                    if (Vector3.Distance(flow.ToPosition,point1) < 0.01f)
                    {
                        success = true;
                        break;
                    }
                    else if(Vector3.Dot((point1 - flow.ToPosition).normalized,dir)<0.0f)
                    {
                        break;
                    }
                    lastPoint = flow.ToPosition;
                }

                if(!success)
                {
                    connectFlows.Clear();
                }

                return success;
            }

           /// <summary>
           /// Finds one line filed in both points' cells; when both points fall in the same cell,
           /// any line there qualifies.
           /// </summary>
           public bool IsConnectedByLine(Vector3 point0,Vector3 point1, out Line connectedLine)
            {
                connectedLine = null;
                var flows0 = QueryLineAtEndPoint(point0);
                var flows1 = QueryLineAtEndPoint(point1);
                // Either point without lines means there is no joining line.
                if (flows0 == null || flows1 == null) return false;
                foreach (var l in flows0)
                {
                    if(flows1.Contains(l))
                    {
                        connectedLine = l;
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Returns the index's own set, not a copy, so changing it changes the index; null
            /// stands for a missing or empty cell.
            /// </summary>
            public HashSet<Line> QueryLineAtEndPoint(Vector3 point)
            {
                int x = Mathf.RoundToInt(point.x * 1000f);
                int y = Mathf.RoundToInt(point.z * 1000f);
                Dictionary<int, HashSet<Line>> queryAtX;
                if (!TryGetValue(x, out queryAtX))
                {
                    return null;
                }

                HashSet<Line> queryAtY;
                if (!queryAtX.TryGetValue(y, out queryAtY))
                {
                    return null;
                }

                if (queryAtY.Count == 0)
                    return null;

                return queryAtY;
            }

            /// <summary>
            /// When exactly one other line meets line0 at the chosen end (the cell holds line0 and
            /// one more), returns that line's flow leaving the junction; otherwise returns null,
            /// including for endpoint values other than 0 and 1.
            /// </summary>
            public LineFlow QuerySingleConnectedLine(Line line0,int endpoint)
            {
                LineFlow singleFlow = null;
                HashSet<Line> queryAtY = null;
                if(endpoint == 0)
                {
                    queryAtY = QueryLineAtEndPoint(line0.Start);
                }
                else if(endpoint == 1)
                {
                    queryAtY = QueryLineAtEndPoint(line0.End);
                }
                if(queryAtY!=null && queryAtY.Count == 2 && queryAtY.Contains(line0))
                {
                    // With two members, First and Last are the two lines, so this picks whichever
                    // is not line0.
                    var line1 = queryAtY.First() == line0 ? queryAtY.Last() : queryAtY.First();
                    LineFlow flow0, flow1;
                    if (line0.IsConnectedWith(line1, out flow0, out flow1))
                    {
                        singleFlow = flow1;
                    }
                }
                return singleFlow;
            }
        }
        class LoopNode
        {
            public LineFlow Flow;
            public LoopNode Next;
            public LoopNode Prev;
        }
        /// <summary>
        /// Recursively collects each line parallel to direction, in either orientation, that can be
        /// reached from point through shared endpoints, following both ends of each line it finds;
        /// the results set gathers the lines and stops revisits.
        /// </summary>
        private void GetDirectionFlows(Vector3 point, Vector3 direction, HashSet<Line> results)
        {
            var flows = m_lineQueryByEndpoint.QueryLineFlowAtEndPoint(point);
            foreach (var flow in flows)
            {
                if (Mathf.Abs(Vector3.Dot(flow.Direction, direction)) > 0.99f)
                {
                    if (!results.Contains(flow.Line))
                    {
                        results.Add(flow.Line);
                        GetDirectionFlows(flow.FromPosition, direction, results);
                        GetDirectionFlows(flow.ToPosition, direction, results);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the index with a fresh one over the given list; needed after any step that
        /// moves endpoints or adds or removes lines, since the index does not track those edits.
        /// </summary>
        private void ResetLineQuery(List<Line> lines)
        {
            m_lineQueryByEndpoint = new LineQuery();
            foreach (var line in lines)
            {
                m_lineQueryByEndpoint.AddLine(line);
            }
        }

        /// <summary>
        /// Removes lines no longer than minLength that have no other line at either endpoint; a
        /// short line attached at one end stays.
        /// </summary>
        private void RemoveSmallHangingLines(List<Line> lines, float minLength)
        {
            //remove short hanged lines
            for (int i = 0; i < lines.Count; i++)
            {
                var line = lines[i];
                if (line.Length <= minLength)
                {
                    var flowStart = m_lineQueryByEndpoint.QueryLineFlowAtEndPoint(line.Start, line);
                    var flowEnd = m_lineQueryByEndpoint.QueryLineFlowAtEndPoint(line.End, line);
                    if (flowStart == null || flowStart.Count < 1)
                    {
                        if (flowEnd == null || flowEnd.Count < 1)
                        {
                            lines.RemoveAt(i);
                            m_lineQueryByEndpoint.RemoveLine(line);
                            // Steps back so the element shifted into slot i by RemoveAt is also
                            // checked.
                            i--;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Merges pairs of parallel lines that meet where no third line touches: the neighbour is
        /// removed and l0 is stretched to the neighbour's far end. Returns true if at least one
        /// merge happened. It builds its own local index, so m_lineQueryByEndpoint is left stale
        /// and callers reset it.
        /// </summary>
        private bool RemoveSinglePointInLine(List<Line> lines)
        {
            LineQuery lineQuery = new LineQuery();
            // Rebuilds the local index from the list; runs before the first scan and after every
            // merge, because a merge moves an endpoint and drops a line.
            var init = (() =>
            {
                lineQuery = new LineQuery();
                foreach (var l in lines)
                {
                    lineQuery.AddLine(l);
                }
                return true;
            });
            init();
            bool success = false;
            while (true)
            {
                bool foundPair = false;
                for (int i = 0; i < lines.Count; i++)
                {
                    var l0 = lines[i];
                    var queryAtStart = lineQuery.QueryLineFlowAtEndPoint(l0.Start, l0);
                    // Exactly one other line at this end means a plain joint between two lines.
                    if (queryAtStart != null && queryAtStart.Count == 1)
                    {
                        if (queryAtStart[0].Line.IsHorizontalWith(l0))
                        {
                            lines.Remove(queryAtStart[0].Line);
                            // Example: l0 (0,0,0)-(1,0,0) and neighbour (1,0,0)-(3,0,0): the
                            // neighbour is removed and l0 becomes (0,0,0)-(3,0,0). Because the
                            // parallel test ignores orientation, a neighbour that doubles back,
                            // (1,0,0)-(0.5,0,0), also merges, and l0 becomes (0,0,0)-(0.5,0,0).
                            l0.SetEndpointPosition(0, queryAtStart[0].ToPosition);
                            foundPair = true;
                            success = true;
                            // One merge per pass; the while loop rebuilds the index and rescans
                            // from the start, stopping after a pass with no merge.
                            break;
                        }
                    }
                    var queryAtEnd = lineQuery.QueryLineFlowAtEndPoint(l0.End, l0);
                    if (queryAtEnd != null && queryAtEnd.Count == 1)
                    {
                        if (queryAtEnd[0].Line.IsHorizontalWith(l0))
                        {
                            lines.Remove(queryAtEnd[0].Line);
                            l0.SetEndpointPosition(1, queryAtEnd[0].ToPosition);
                            foundPair = true;
                            success = true;
                            break;
                        }
                    }
                }
                if (!foundPair)
                {
                    break;
                }
                else
                {
                    init();
                }
            }
            return success;
        }
        /// <summary>
        /// Splits line at the foot of point and adds a connector from point to that foot when point
        /// is at neither endpoint, not straight across from an endpoint, inside the line's range
        /// and no farther than maxDistance from it. Example: line (0,0,0)-(4,0,0), point (1,0,0.2),
        /// maxDistance 0.3: line becomes (0,0,0)-(1,0,0), and a copy (1,0,0)-(4,0,0) and a
        /// connector (1,0,0.2)-(1,0,0) are appended. In every other case it returns false and
        /// changes nothing.
        /// </summary>
        private bool TrySplitLine(List<Line> lines, Line line, Vector3 point, float maxDistance)
        {
            var direction = line.GetDirection();
            if ((point - line.Start).magnitude < 0.01f) return false;
            if ((point - line.End).magnitude < 0.01f) return false;
            // A point whose offset from Start or End is perpendicular to the line has its foot on
            // that endpoint, and it is rejected.
            if (Mathf.Abs(Vector3.Dot(direction, (point - line.Start).normalized)) < 0.01f) return false;
            if (Mathf.Abs(Vector3.Dot(direction, (point - line.End).normalized)) < 0.01f) return false;

            if (line.IsPointOutRange(point)) return false;
            var closestPoint = line.GetClosestPoint(point);
            if (Vector3.Distance(point, closestPoint) > maxDistance) return false;
            // Both appended lines are copies and carry the original Thiness; the original keeps
            // its Start and the first copy keeps the old End.
            var newLine0 = line.Copy();
            line.SetEndpointPosition(1, closestPoint);
            newLine0.SetEndpointPosition(0, closestPoint);
            lines.Add(newLine0);

            var newLine1 = newLine0.Copy();
            newLine1.SetEndpointPosition(0, point);
            newLine1.SetEndpointPosition(1, closestPoint);
            lines.Add(newLine1);
            return true;
        }

        /// <summary>
        /// Bridges short gaps between endpoints of different lines with new lines. A pair of
        /// endpoints is bridged only when no line or two-line path already joins them, the gap is
        /// between 0.01 and maxGapLength, no line already leaves either end along the gap, and the
        /// gap runs oblique to both lines. Returns true if any bridge was added.
        /// </summary>
        private bool ConnectOpenGap(List<Line> lines, float maxGapLength)
        {
            var changed = false;

            List<Line> newLines = new List<Line>();
            for (int i = 0; i < lines.Count - 1; i++)
            {
                var l0 = lines[i];
                var dir0 = l0.GetDirection();
                for (int j = i + 1; j < lines.Count; j++)
                {
                    var l1 = lines[j];
                    if (l0 == l1) { continue; }
                    var dir1 = l1.GetDirection();

                    List<(Vector3, Vector3)> points = new List<(Vector3, Vector3)>() { (l0.Start, l1.Start), (l0.Start, l1.End), (l0.End, l1.Start), (l0.End, l1.End) };
                    foreach(var point in points)
                    {
                        // Reads the index, so it must be current; gaps already joined, including
                        // by bridges added earlier in this call, are skipped.
                        if (m_lineQueryByEndpoint.IsConnected(point.Item1, point.Item2))
                            continue;
                        var distance = (point.Item2 - point.Item1).magnitude;
                        if (distance > maxGapLength) { continue; }
                        if (distance < 0.01f) { continue; }

                        var gapDir = ( point.Item2-point.Item1).normalized;
                       
                        {
                            // If a line already heads from point.Item1 toward point.Item2, or from
                            // point.Item2 back toward point.Item1, the gap is treated as covered.
                            var flowFrom = m_lineQueryByEndpoint.QueryLineFlowAtEndPoint(point.Item1);
                            var flowTo = m_lineQueryByEndpoint.QueryLineFlowAtEndPoint(point.Item2);
                            if(flowFrom?.Find((f)=>
                            {
                                return f.IsSampleDirectionWith(gapDir);
                            })==null)
                            {
                                if(flowTo?.Find((f) =>
                                {
                                    return f.IsSampleDirectionWith(gapDir*-1);
                                }) == null)
                                {
                                    {
                                        // Both |cos| values must lie in [0.01, 0.99], so gaps
                                        // parallel or perpendicular to either line stay open.
                                        // Example: l0 along x ending at (0,0,0) and l1 along z
                                        // starting at (0.2,0,0.1): the gap direction
                                        // (0.894,0,0.447) gives 0.894 and 0.447, both in range,
                                        // and its length 0.224 is within 0.3, so a bridge is
                                        // added.
                                        var dotL0 = Mathf.Abs(Vector3.Dot(gapDir, dir0));
                                        var dotL1 = Mathf.Abs(Vector3.Dot(gapDir,  dir1));
                                        if (dotL0 >= 0.01f && dotL0 <= 0.99f &&
                                            dotL1 >= 0.01f && dotL1 <= 0.99f)
                                        {
                                            var newLine = l0.Copy();
                                            newLine.Start = point.Item1;
                                            newLine.End = point.Item2;
                                            newLines.Add(newLine);
                                            // Indexed at once so that later pairs see it through
                                            // IsConnected, which stops the same gap being bridged
                                            // twice.
                                            m_lineQueryByEndpoint.AddLine(newLine);
                                            changed = true;
                                        }
                                    }
                                }
                            }
                        }
                    }                 
                }
            }
            // Appended only after the scan, so the pair loops never visit bridges made in this
            // call.
            lines.AddRange(newLines);

            return changed;
        }

        /// <summary>
        /// First splits parallel lines that do not touch at the feet of each other's endpoints
        /// within maxThiness, adding cross connectors. Then it removes short crossing lines whose
        /// ends each sit between two parallel pieces, joining those pieces back into one line.
        /// modified becomes true if any split happened; the second phase does not set it.
        /// </summary>
        internal void BuildWallRectangles(List<Line> lines, float maxThiness, ref bool modified)
        {
            //split line
            while (true)
            {
                var foundNew = false;
                for (int i = 0; i < lines.Count; i++)
                {
                    var l0 = lines[i];
                    for (int j = 0; j < lines.Count; j++)
                    {
                        var l1 = lines[j];
                        if (l0 == l1) continue;
                        // Lines that already share an endpoint, and lines that are not parallel,
                        // are never split against each other.
                        if (l0.IsConnectedWith(l1, out _, out _)) continue;
                        if (!l0.IsHorizontalWith(l1)) continue;
                        if (TrySplitLine(lines, l0, l1.Start, maxThiness))
                        {
                            foundNew = true;
                            // TrySplitLine has changed the list, so the scan restarts from the
                            // top; the loop ends after a full scan with no split.
                            break;
                        }
                        else if (TrySplitLine(lines, l0, l1.End, maxThiness))
                        {
                            foundNew = true;
                            break;
                        }
                        else if (TrySplitLine(lines, l1, l0.Start, maxThiness))
                        {
                            foundNew = true;
                            break;
                        }
                        else if (TrySplitLine(lines, l1, l0.End, maxThiness))
                        {
                            foundNew = true;
                            break;
                        }
                    }
                    if (foundNew)
                    {
                        modified = true;
                        break;
                    }
                }
                if (!foundNew) break;
            }

            // Phase two reads the index, which the splits left stale.
            ResetLineQuery(lines);
            while (true)
            {
                bool foundPair = false;
                for (int i = 0; i < lines.Count; i++)
                {
                    var l0 = lines[i];
                    var queryAtStart = m_lineQueryByEndpoint.QueryLineFlowAtEndPoint(l0.Start, l0);
                    var queryAtEnd = m_lineQueryByEndpoint.QueryLineFlowAtEndPoint(l0.End, l0);
                    if (queryAtStart != null && queryAtEnd != null)
                    {
                        // Needs exactly two other lines at each end of l0.
                        if (queryAtStart.Count == 2 && queryAtEnd.Count == 2)
                        {
                            // The two lines at each end must be parallel to each other, and the
                            // first line at each end perpendicular to l0; which line counts as
                            // first follows set order.
                            if (queryAtStart[0].Line.IsHorizontalWith(queryAtStart[1].Line) &&
                                queryAtEnd[0].Line.IsHorizontalWith(queryAtEnd[1].Line) &&
                                queryAtStart[0].Line.IsVerticalWith(l0) &&
                                queryAtEnd[0].Line.IsVerticalWith(l0)
                                )
                            {
                                // Only the start-side pieces are tested for shortness; e.g. with
                                // maxThiness 0.3, a crossing l0 of length 0.2 qualifies whatever
                                // the other lengths are.
                                if (l0.Length <= maxThiness || queryAtStart[0].Line.Length <= maxThiness || queryAtStart[1].Line.Length <= maxThiness)
                                {
                                    lines.RemoveAt(i);
                                    lines.Remove(queryAtStart[1].Line);
                                    lines.Remove(queryAtEnd[1].Line);
                                    // Each surviving piece has its junction end (From) moved to
                                    // the far end of the removed piece, so the two pieces at each
                                    // end become one line and l0 is gone.
                                    queryAtStart[0].Line.SetEndpointPosition(queryAtStart[0].From, queryAtStart[1].ToPosition);
                                    queryAtEnd[0].Line.SetEndpointPosition(queryAtEnd[0].From, queryAtEnd[1].ToPosition);
                                    foundPair = true;
                                    break;
                                }

                            }
                        }
                    }
                }
                if (!foundPair)
                {
                    break;
                }
                else
                {
                    // The list and the endpoints have changed, so the index is rebuilt before the
                    // next pass.
                    ResetLineQuery(lines);
                }
            }
        }
        /// <summary>
        /// get isolate rectangle wall from start line
        /// </summary>
        private bool GetIsolandWall(Line startLine, out List<Line> lines, out Vector3 newLineStart, out Vector3 newLineEnd,out float thiness)
        {
            lines = new List<Line>();
            thiness = 0.0f;
            newLineStart = newLineEnd = Vector3.zero;
            // The walk starts along startLine from Start to End.
            LineFlow lineFlow = new LineFlow(startLine, 0, 1);
            bool isRetangle = false;
            while (lines.Count < 4)
            {
                lines.Add(lineFlow.Line);
                var sampleLine = m_lineQueryByEndpoint.QueryLineFlowAtEndPoint(lineFlow.ToPosition, lineFlow.Line);
                // The walk continues only through an unbranched corner: exactly one other line
                // must meet the current far end.
                if (sampleLine == null || sampleLine.Count != 1) break;
                var connectedFlow = sampleLine[0];

                var dot = Vector3.Dot(connectedFlow.Direction, lineFlow.Direction);
                // Each turn must be a right angle within |cos| 0.01; a straight or oblique
                // continuation ends the walk.
                if (Mathf.Abs(dot) > 0.01f)
                {
                    break;
                }
                else
                {

                    // After the fourth side, the rectangle closes only if the next line is the
                    // first one again.
                    if (lines.Count == 4)
                    {
                        if (connectedFlow.Line == lines[0])
                        {
                            isRetangle = true;
                            break;
                        }
                    }
                    lineFlow = connectedFlow;
                }
            }
            if (isRetangle)
            {
                {
                    // The thickness is the shortest of the four sides.
                    thiness = lines.OrderBy((l) => { return l.Length; }).First().Length;
                }

                //get sample line
                if (lines[0].Length < lines[1].Length)
                {
                    {
                        // Here lines[0] is a short side, so joining the midpoints of sides 0 and 2
                        // gives the centre line along the long axis; e.g. a 4 by 0.2 rectangle
                        // yields thiness 0.2 and a centre line of length 4. Otherwise sides 1 and
                        // 3 are the short ones.
                        newLineStart = (lines[0].Start + lines[0].End) / 2f;
                        newLineEnd = (lines[2].Start + lines[2].End) / 2f;
                    }
                }
                else
                {
                    {
                        newLineStart = (lines[1].Start + lines[1].End) / 2f;
                        newLineEnd = (lines[3].Start + lines[3].End) / 2f;
                    }
                }
            }

            return isRetangle;
        }

        /// <summary>
        /// find loop from initial
        /// </summary>
        private bool GetLeftHandLoop(LineFlow startFlow, LineFlow currentFlow, HashSet<Line> flows)
        {
            // Records each line walked; a next line already in this set ends the search as a
            // failure, so the walk cannot keep circling a loop that leaves out the start line.
            flows.Add(currentFlow.Line);
            var connected = m_lineQueryByEndpoint.QueryLineFlowAtEndPoint(currentFlow.ToPosition, currentFlow.Line);
            if (connected == null || connected.Count() == 0) { return false; }
            // A line at the current far end that is the start line closes the loop; this is
            // checked before any turn is chosen.
            if (connected.Find((f) => f.Line == startFlow.Line) != null) { return true; }
            LineFlow nextFlow = null;
            if (connected.Count == 1)
            {
                nextFlow = connected[0];
            }
            else
            {

                {
                    // Each candidate gets the signed angle about Vector3.down from its direction
                    // to the current direction, and the smallest positive angle wins. Example:
                    // heading +x with candidates +z and -z, -z scores +90 and +z scores -90, so -z
                    // is taken.
                    nextFlow = connected.Select((f) => { return (UnityEngine.Vector3.SignedAngle(f.Direction, currentFlow.Direction, UnityEngine.Vector3.down), f); })
                        .Where((info) => { return info.Item1 > 0; })
                        .OrderBy((info) => { return info.Item1; })
                        .FirstOrDefault().Item2;
                }
                // FirstOrDefault on an empty tuple sequence gives a default tuple whose Item2 is
                // null, which leads here; the angle nearest zero from below is then taken, so
                // straight ahead comes first.
                if (nextFlow == null)
                {
                    nextFlow = connected.Select((f) => { return (UnityEngine.Vector3.SignedAngle(f.Direction, currentFlow.Direction, UnityEngine.Vector3.down), f); })
                         .Where((info) => { return info.Item1 <= 0; })
                         .OrderByDescending((info) => { return info.Item1; })
                         .FirstOrDefault().Item2;

                }
            }
            // No candidate, or a line already seen, means no closed loop through the start line.
            if (nextFlow == null) return false;
            if (flows.Contains(nextFlow.Line)) return false;
            return GetLeftHandLoop(startFlow, nextFlow, flows);
        }

        /// <summary>
        /// Tries a loop walk in both directions from every line and returns the lines of the loop
        /// with the largest bounding extent, preferring fewer lines on a tie; returns null when no
        /// walk closes.
        /// </summary>
        private HashSet<Line> GetOutsideLines(List<Line> lines)
        {
            HashSet<Line> targetLoop = null;
            // Starts below any real extent so that the first loop found is always kept.
            var targetLoopExtend = int.MinValue;
            var computeLoop = ((HashSet<Line> loop) =>
            {
                //get bounding box
                float minX = float.MaxValue;
                float minZ = float.MaxValue;
                float maxX = float.MinValue;
                float maxZ = float.MinValue;
                foreach (var l in loop)
                {
                    minX = Mathf.Min(minX, l.Start.x);
                    minX = Mathf.Min(minX, l.End.x);
                    minZ = Mathf.Min(minZ, l.Start.z);
                    minZ = Mathf.Min(minZ, l.End.z);
                    maxX = Mathf.Max(maxX, l.Start.x);
                    maxX = Mathf.Max(maxX, l.End.x);
                    maxZ = Mathf.Max(maxZ, l.Start.z);
                    maxZ = Mathf.Max(maxZ, l.End.z);
                }

                // The extent is the larger of the x and z spans rounded to a whole number, so
                // spans of 10.4 and 9.6 both score 10 and count as a tie.
                var extend = Mathf.RoundToInt(Mathf.Max(maxX - minX, maxZ - minZ));
                if (targetLoop == null || extend > targetLoopExtend)
                {
                    targetLoop = loop;
                    targetLoopExtend = extend;
                }
                else if (targetLoop != null && extend == targetLoopExtend && loop.Count < targetLoop.Count)
                {
                    //more simple
                    targetLoop = loop;
                    // On a tie, the loop with fewer lines replaces the current choice.
                    targetLoopExtend = extend;
                }
                return true;
            });

            for (int i = 0; i < lines.Count; i++)
            {
                var line = lines[i];
                HashSet<Line> leftLoop = new HashSet<Line>();
                HashSet<Line> rightLoop = new HashSet<Line>();
                // Forward orientation, from Start to End.
                var lineFld = new LineFlow(line, 0, 1);
                if (GetLeftHandLoop(lineFld, lineFld, leftLoop))
                {
                    computeLoop(leftLoop);
                }
                // The same line walked from End to Start, which can close a different loop.
                var lineFlr = new LineFlow(line, 1, 0);
                if (GetLeftHandLoop(lineFlr, lineFlr, rightLoop))
                {
                    computeLoop(rightLoop);
                }
            }
            if (targetLoop != null)
            {
                Debug.Log($"flow extends:{targetLoopExtend} lines:{targetLoop.Count()}");
                return targetLoop;
            }
            return null;
        }



        /// <summary>
        /// Turns strips made of two parallel rails joined by a short end line into centre lines.
        /// Each hit adds to results a copy of the end line, moved to run down the middle of the
        /// strip, together with the strip width, and the strip's lines are removed from lines after
        /// the scan. Relies on m_lineQueryByEndpoint matching lines on entry.
        /// </summary>
        private void PeelOff(List<Line> lines,float maxThiness, List<(Line,float)> results)
        {
            HashSet<Line> toRemove = new HashSet<Line>();
            HashSet<Line> toRemoveForNext = new HashSet<Line>();
            // Returns (true, flowL, flowR) when startLine is a short end line with a rail leaving
            // each end in the same direction, and (false, null, null) otherwise.
            var extractPeelOff = ((Line startLine) =>
            {
                //(is peel off line,from flow,to flow)
                (bool, LineFlow, LineFlow) failedAction = (false, null, null);

                // Only lines no longer than maxThiness can span the width of a strip.
                if (startLine.Length > maxThiness)
                {
                    return failedAction;
                }
                //find peel off line
                var flowSL = m_lineQueryByEndpoint.QueryLineFlowAtEndPoint(startLine.Start, startLine);
                var flowEL = m_lineQueryByEndpoint.QueryLineFlowAtEndPoint(startLine.End, startLine);
                // Both ends must have other lines attached.
                if (flowSL == null || flowEL == null)
                {
                    return failedAction;
                }

                if (flowSL.Count == 0 || flowEL.Count == 0)
                {
                    return failedAction;
                }
                LineFlow flowL = null, flowR = null, flowIn = null;
                // An end with a single other line fixes the rail direction, and the other end must
                // have a line heading the same way. If neither end has exactly one line, both
                // rails stay null and the line is rejected.
                if (flowSL.Count == 1)
                {
                    flowL = flowSL[0];
                    flowR = flowEL.Find((f) => { return f.IsSampleDirectionWith(flowL); });
                    // flowIn is a line at the opposite end that runs parallel to startLine,
                    // continuing straight past that corner.
                    flowIn = flowEL.Find((f) => { return f.Line.IsHorizontalWith(startLine); });
                }
                else if (flowEL.Count == 1)
                {
                    flowR = flowEL[0];
                    flowL = flowSL.Find((f) => { return f.IsSampleDirectionWith(flowR); });
                    flowIn = flowSL.Find((f) => { return f.Line.IsHorizontalWith(startLine); });
                }

                if (flowL == null || flowR == null)
                {
                    return failedAction;
                }

                // Rails that differ in length by 0.1 or more are rejected.
                if (!flowL.IsSampleLengthWith(flowR, 0.1f))
                {
                    return failedAction;
                }


                if (flowIn != null)
                {
                    var linesAtFlowIn = m_lineQueryByEndpoint.QueryLineFlowAtEndPoint(flowIn.ToPosition, flowIn.Line);
                    // If the line continuing past the corner meets another line heading along the
                    // rails, the candidate is rejected.
                    if (linesAtFlowIn != null && linesAtFlowIn.Find((f) => f.IsSampleDirectionWith(flowL)) != null)
                    {
                        return failedAction;
                    }
                }
                return (true, flowL, flowR);
            });

            for (int i = 0; i < lines.Count; i++)
            {
                var startLine = lines[i];
                var collectPeelOffLoop = extractPeelOff(startLine);
                if (collectPeelOffLoop.Item1)
                {
                    var flowL = collectPeelOffLoop.Item2;
                    var flowR = collectPeelOffLoop.Item3;
                    List<Line> check = new List<Line>();
                    var lastDir = startLine.GetDirection();
                    // Follows both rails in step, one line at a time, collecting every rail line
                    // in check, as long as each rail continues in the same direction.
                    while (true)
                    {
                        check.Add(flowR.Line);
                        check.Add(flowL.Line);
                        var sampleLinesL = m_lineQueryByEndpoint.QueryLineFlowAtEndPoint(flowL.ToPosition, flowL.Line);
                        var sampleLinesR = m_lineQueryByEndpoint.QueryLineFlowAtEndPoint(flowR.ToPosition, flowR.Line);
                        var nextFlowSampleLinesL = sampleLinesL.Find((f) => { return f.IsSampleDirectionWith(flowL); });
                        var nextFlowSampleLinesR = sampleLinesR.Find((f) => { return f.IsSampleDirectionWith(flowR); });
                        // A rail that stops or turns ends the walk; flowL and flowR then hold the
                        // last rail lines.
                        if (nextFlowSampleLinesL == null || nextFlowSampleLinesR == null)
                        {
                            break;
                        }


                        //check direction different
                        if (
                                Mathf.Abs(Vector3.Dot((nextFlowSampleLinesL.ToPosition - nextFlowSampleLinesR.ToPosition).normalized, lastDir)) < 0.99f
                                )
                        {
                            Debug.Log(Mathf.Abs(Vector3.Dot((nextFlowSampleLinesL.ToPosition - nextFlowSampleLinesR.ToPosition).normalized, lastDir)));
                            break;
                        }
                        // Reached only when the segment between the two next far ends stays within
                        // |cos| 0.99 of startLine's direction, so the strip keeps the same cross
                        // direction.
                        flowL = nextFlowSampleLinesL;
                        flowR = nextFlowSampleLinesR;

                       
                    }
                    // The strip is peeled only when its far ends are joined by a straight chain of
                    // lines, and that chain is also collected for removal.
                    if (m_lineQueryByEndpoint.IsConnectedByFlows(flowL.ToPosition, flowR.ToPosition, out var queuePath2))
                    {
                        //wall rectangle
                        float thiness = startLine.Length;

                        // The centre line runs from the middle of startLine to the middle of the
                        // far ends, and its thickness is startLine's length.
                        var pos = (startLine.Start + startLine.End) / 2f;
                        var norPos = (flowL.ToPosition + flowR.ToPosition) / 2f;
                        if (check.Count > 2)
                        {

                            // With more than one rail pair, a short last rail pulls the far end
                            // back by half its length, or else a short first rail pushes the near
                            // end forward by half its length. check holds flowR then flowL for
                            // each step, so its last item is the final flowL line and its first
                            // item is the first flowR line.
                            if (check[check.Count - 1].Length < maxThiness) norPos -= flowL.Direction * flowL.Line.Length / 2.0f;
                            else if (check[0].Length < maxThiness) pos += flowL.Direction * check[0].Length / 2.0f;
                        }

                        // Example: end line (0,0,0)-(0,0,0.2) with rails along +x to (3,0,0) and
                        // (3,0,0.2), closed by a line between them, gives pos (0,0,0.1) and norPos
                        // (3,0,0.1); the length 3 is at least 0.2, so a centre line of thickness
                        // 0.2 is recorded. Strips shorter than their width are skipped.
                        if ((norPos - pos).magnitude >= thiness)
                        {
                            var newLine = startLine.Copy();
                            newLine.Start = pos;
                            newLine.End = norPos;
                            results.Add((newLine, thiness));

                            // The end line, every rail line and the closing chain are marked so
                            // they leave the list together.
                            foreach (var q in queuePath2)
                            {
                                toRemoveForNext.Add(q.Line);
                            }
                            toRemoveForNext.Add(startLine);
                            foreach (var c in check)
                            {
                                toRemoveForNext.Add(c);
                            }
                            if (queuePath2.Count == 1)
                            {
                                toRemove.Add(queuePath2[0].Line);
                            }
                            toRemove.Add(startLine);

                        }
                    }
                }
            }
            // Removal waits until the scan ends, so the indices of lines still to be scanned do
            // not shift; the index is not updated here, so callers rebuild it.
            if (toRemoveForNext.Count > 0)
            {
                for (int i = 0; i < lines.Count; i++)
                {
                    if (toRemoveForNext.Contains(lines[i]))
                    {
                        lines.RemoveAt(i);
                        i--;
                    }
                }
            }
        }

        /// <summary>
        /// Writes m_lines into the record: endpoints that round to the same 0.001 cell in x and z
        /// share one point, and each line whose two ends map to different points becomes a
        /// connection.
        /// </summary>
        public void Output(FigureRecord record)
        {
            var pointsQuery = new Dictionary<int, Dictionary<int, Point>>();
            // Returns the point already created for this cell, or adds a new point to the record
            // and remembers it; the first position seen in a cell is the one stored.
            var findPoint = ((Vector3 position) =>
            {
                int x = Mathf.RoundToInt(position.x * 1000f);
                int y = Mathf.RoundToInt(position.z * 1000f);
                if(pointsQuery.ContainsKey(x))
                {
                    if(pointsQuery[x].ContainsKey(y))
                    {
                        return pointsQuery[x][y];
                    }
                }

                var point = record.AddPoint(position);
                if(!pointsQuery.ContainsKey(x))
                {
                    pointsQuery.Add(x, new Dictionary<int, Point>());
                }
                pointsQuery[x].Add(y, point);
                return point;
            });
            foreach (var l in m_lines)
            {
                var startPoint = findPoint(l.Start);
                var endPoint = findPoint(l.End);
                // Lines whose ends fall in one cell, such as zero-length lines, are not written.
                if (startPoint != endPoint)
                {
                    var newLine = record.ConnectPoint(startPoint, endPoint);
                    // A null connection from the record is allowed for; thickness is set only when
                    // above 0.
                    if (l.Thiness > 0.0f) newLine?.SetThiness(l.Thiness);
                }
            }
        }

        /// <summary>
        /// Wherever an endpoint touches no other line but lies inside another line, splits that
        /// other line there so the free end becomes a junction. Makes one split at a time and
        /// rebuilds the index after each, until a scan finds none.
        /// </summary>
        internal void ConnectHangingLines(List<Line> lines)
        {
            ResetLineQuery(lines);
            // Finds the first line other than skip whose body contains pos: pos must be at least
            // 0.001 from its Start, no farther than its length, heading along it within 0.99, and
            // no more than 0.01 off the line.
            var findActwall = ((Vector3 pos, Line skip) =>
            {
                for (int i = 0; i < lines.Count; i++)
                {
                    var l0 = lines[i];
                    if (l0 == skip) continue;
                    var dir = (pos - l0.Start);
                    if (dir.magnitude < 0.001f) continue;
                    if (dir.magnitude > l0.Length) continue;
                    if (Vector3.Dot(dir.normalized, l0.GetDirection()) < 0.99f) continue;
                    if ((Vector3.Project(dir, l0.End - l0.Start) - dir).magnitude > 0.01f) continue;
                    return l0;
                }
                return null;
            });
            // Cuts l0 at pos: l0 keeps Start to pos, and a copy with the same Thiness runs from
            // pos to the old End and is appended.
            var newActwall = ((Line l0, Vector3 pos0) =>
            {
                var newLine = l0.Copy();
                l0.End = pos0;
                newLine.Thiness = l0.Thiness;
                newLine.Start = pos0;
                lines.Add(newLine);
                return true;
            });
            while (true)
            {
                bool finished = true;
                for (int i = 0; i < lines.Count; i++)
                {
                    var l0 = lines[i];
                    var endFlow = m_lineQueryByEndpoint.QueryLineFlowAtEndPoint(l0.Start, l0);
                    Line l1 = null;
                    // The Start end is free; the End end is tested the same way below.
                    if (endFlow == null || endFlow.Count == 0)
                    {
                        l1 = findActwall(l0.Start, l0);
                        if (l1 != null)
                        {
                            newActwall(l1, l0.Start);
                            finished = false;
                            break;
                        }
                    }
                    l1 = null;
                    endFlow = m_lineQueryByEndpoint.QueryLineFlowAtEndPoint(l0.End, l0);
                    if (endFlow == null || endFlow.Count == 0)
                    {
                        l1 = findActwall(l0.End, l0);
                        if (l1 != null)
                        {
                            newActwall(l1, l0.End);
                            finished = false;
                            break;
                        }
                    }
                }
                if (finished) break;
                // The split changed endpoints and the list, so the index is rebuilt before the
                // rescan.
                ResetLineQuery(lines);
            }

        }

        /// <summary>
        /// Collapses lines no longer than maxLength one at a time: lines under 0.001 are dropped,
        /// and others are shrunk to a point by moving what meets one end onto the other end, then
        /// removed. After each removal the index is rebuilt and parallel joints are merged. The
        /// list is scanned in its current order, which Simplify sorts shortest first.
        /// </summary>
        internal void RemoveSmallVerticalLine(List<Line> lines, float maxLength)
        {
            // Moves the lines at smallLine's fromPort end by dir, the vector to its toPort end;
            // returns false and changes nothing when no other line meets that end.
            var mergeEndpoint = ((Line smallLine,int fromPort,int toPort ) =>
            {
                var queryAtFromEPs = m_lineQueryByEndpoint.QueryLineFlowAtEndPoint(smallLine.GetEndpointPosition(fromPort), smallLine);
                var dir = smallLine.GetEndpointPosition(toPort) - smallLine.GetEndpointPosition(fromPort);
                if (queryAtFromEPs != null && queryAtFromEPs.Count > 0)
                {
                    foreach (var queryAtFromEP in queryAtFromEPs)
                    {
                        // A parallel neighbour has only its touching end moved, so it grows or
                        // shrinks by dir.
                        if (queryAtFromEP.Line.IsHorizontalWith(smallLine))
                        {
                            queryAtFromEP.Line.SetEndpointPosition(queryAtFromEP.From, queryAtFromEP.FromPosition + dir);
                        }
                        else
                        {
                            //move through and endpoint at small line
                            List<LineFlow> queryAtToEPs = m_lineQueryByEndpoint.QueryLineFlowAtEndPoint(queryAtFromEP.ToPosition, queryAtFromEP.Line);
                            if (queryAtToEPs != null && queryAtToEPs.Count > 0)
                            {
                                foreach (var queryAtToEP in queryAtToEPs)
                                {
                                    queryAtToEP.Line.SetEndpointPosition(queryAtToEP.From, queryAtToEP.FromPosition + dir);
                                }
                            }

                            // A non-parallel neighbour is shifted whole by dir, after the lines at
                            // its far end have had their touching ends moved by dir so they stay
                            // attached. Those lines come from the index, which still holds the
                            // positions from before the move.
                            queryAtFromEP.Line.Start += dir;
                            queryAtFromEP.Line.End += dir;
                        }
                    }
                    return true;
                }
                return false;
            });
            while(true)
            {
                bool changed = false;
                for (int i = 0; i < lines.Count; i++)
                {
                    var line = lines[i];
                    var length = line.Length;
                    if (length > maxLength) continue;
                    // Near-zero lines are removed without moving anything.
                    if(length < 0.001f)
                    {
                        lines.RemoveAt(i);
                        changed = true;
                        break;
                    }
                    float maxLengthAtEnd0 = 0,  maxLengthAtEnd1 = 0;
                    // The longest neighbour at each end decides which end moves.
                    var flowsAtEnd0 = m_lineQueryByEndpoint.QueryLineFlowAtEndPoint(line.Start, line)?.OrderByDescending((f)=> { return f.Line.Length; });
                    var flowsAtEnd1 = m_lineQueryByEndpoint.QueryLineFlowAtEndPoint(line.End, line)?.OrderByDescending((f) => { return f.Line.Length; });
                    if (flowsAtEnd0 != null && flowsAtEnd0.Count()>0)
                    {
                        maxLengthAtEnd0 = flowsAtEnd0.First().Line.Length;
                    }
                    if (flowsAtEnd1 != null && flowsAtEnd1.Count() > 0)
                    {
                        maxLengthAtEnd1 = flowsAtEnd1.First().Line.Length;
                    }
                    int port0 = 0, port1 = 1;
                    // The end whose longest neighbour is longer stays put. Example: longest 5 at
                    // Start and 2 at End gives port0 1, so the lines at End are moved by Start
                    // minus End onto Start.
                    if (maxLengthAtEnd0 > maxLengthAtEnd1)
                    {
                        port0 = 1;
                        port1 = 0;
                    }

                    // If nothing meets the chosen end, the other end is tried; the line is removed
                    // either way.
                    if (!mergeEndpoint(line, port0, port1))
                    { 
                        mergeEndpoint(line, port1, port0);
                    }
                    lines.RemoveAt(i);
                    changed = true;
                    break;

                }
                if (!changed) break;
                // The index is rebuilt for the changed geometry, then parallel pieces left meeting
                // at a plain joint are merged, which needs another rebuild.
                ResetLineQuery(lines);
                if(RemoveSinglePointInLine(lines))
                {
                    ResetLineQuery(lines);
                }
            }
           
        }

        /// <summary>
        /// Removes later lines whose endpoints match an earlier line within 0.001, in the same or
        /// reversed order, keeping the first copy. Returns true if any were removed, and the index
        /// is stale in that case.
        /// </summary>
        internal bool RemoveSamelines(List<Line> lines)
        {
            bool changed = false;

            for (int i = 0; i < lines.Count - 1; i++)
            {
                var l0 = lines[i];
                for (int j = i + 1; j < lines.Count; j++)
                {
                    var l1 = lines[j];
                    if ((l0.Start - l1.Start).magnitude < 0.001f)
                    { 
                        if((l0.End - l1.End).magnitude < 0.001f) 
                        {
                            changed = true;
                            lines.RemoveAt(j);
                            j--;
                            // Skips the reversed test, since slot j now holds the next line.
                            continue;
                        }
                    }
                    if((l0.Start - l1.End).magnitude < 0.001f)
                    {
                        if ((l0.End - l1.Start).magnitude < 0.001f)
                        {
                            changed = true;
                            lines.RemoveAt(j);
                            j--;
                        }
                    }
                }
            }
            return changed;
        }


        /// <summary>
        /// Runs the whole pipeline on m_lines and returns whether the first gap bridging or the
        /// rectangle splitting changed anything; later steps can change m_lines without affecting
        /// the result.
        /// </summary>
        public bool Simplify()
        {
            bool modified = false;


            ResetLineQuery(m_lines);
            // Oblique gaps up to 0.3 are bridged before rectangles are built.
            if (ConnectOpenGap(m_lines, 0.3f))
            {
                modified = true;
            }
            //rebuild the wall retangle
            BuildWallRectangles(m_lines, 0.3f,ref modified);

            ResetLineQuery(m_lines);
            // The outer boundary loop is taken out of m_lines before peeling and added back near
            // the end.
            var outsideLines = GetOutsideLines(m_lines);
            List<Line> outsideWalls = null;
            if (outsideLines != null)
            {
                for (int i = 0; i < m_lines.Count; i++)
                {
                    if (outsideLines.Contains(m_lines[i]))
                    {
                        m_lines.RemoveAt(i);
                        i--;
                    }
                }
                ResetLineQuery(m_lines);
                outsideWalls = outsideLines.ToList();

                // Parallel joints in the outer loop are merged, using that method's own index.
                RemoveSinglePointInLine(outsideWalls);

            
            }

            // The remaining lines get another bridging pass at 0.3, against the index rebuilt
            // after the outer loop was removed.
            ConnectOpenGap(m_lines, 0.3f);
            List<(Line, float)> nonOutlineLines = new List<(Line, float)>();

            // The list is never null, so this loop ends only at the break, after a pass that peels
            // nothing.
            while (nonOutlineLines != null)
            {
                bool peeloffModified = false;
                List<(Line, float)> peelOffCache = new List<(Line, float)>();

                // Strips up to 0.5 wide are peeled; each productive pass is followed by
                // reindexing, bridging at 0.5 and merging parallel joints, which can expose
                // further strips.
                PeelOff(m_lines, 0.5f, peelOffCache);
                if (peelOffCache.Count > 0)
                {
                    nonOutlineLines.AddRange(peelOffCache);
                    peeloffModified = true;
                }
                if (!peeloffModified) { break; }
               
                ResetLineQuery(m_lines);
                ConnectOpenGap(m_lines, 0.5f);
                RemoveSinglePointInLine(m_lines);
                ResetLineQuery(m_lines);
            }

            // Isolated lines up to 0.3 long that are left after peeling are dropped before the
            // centre lines return.
            RemoveSmallHangingLines(m_lines, 0.3f);

            //continue layout
            if(nonOutlineLines!=null)
            {
                // Each centre line gets its strip width as Thiness and joins the working set.
                foreach (var l in nonOutlineLines)
                {
                    l.Item1.Thiness = l.Item2;
                    m_lines.Add(l.Item1);

                }
            }
            // The outer walls return, with their joints already merged.
            if(outsideWalls!=null)
            {
                m_lines.AddRange(outsideWalls);
            }

            ResetLineQuery(m_lines);

            // Duplicate lines are removed and the index is rebuilt before lines are split at
            // hanging ends.
            if (RemoveSamelines(m_lines))
            {
                ResetLineQuery(m_lines);
            }
            //connect free line, make hanged wall active
            ConnectHangingLines(m_lines);
            //remove small same wall
            if (RemoveSamelines(m_lines))
            {
                // A second duplicate pass runs after those splits.
                ResetLineQuery(m_lines);
            }
            //remove small lines have two connections
            m_lines = m_lines.OrderBy((l) => l.Length).ToList();
            // The list was sorted shortest first just above, so the shortest lines up to 0.2
            // collapse first.
            RemoveSmallVerticalLine(m_lines, 0.2f);
            return modified;
        }
    }
}
