/*
 * Keeps a set of line segments indexed two ways: by line Id, and by the Ids of their two endpoints
 * in both orders, so either endpoint finds the segment. Add and Remove update both indexes
 * together. The endpoint lookups (Contains, TryGetLine by points, GetConnectedLines) read only the
 * endpoint index. Clone makes a new collection from Line.Clone copies of each line, while Dispose,
 * and Remove with dispose set, release the lines themselves.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;


namespace DordaTra.SimpleDrawer
{
    public class LineCollection
    {
        public int Count => m_lines.Count;
        /// <summary>
        /// Endpoint index maps a point Id to a map from the other point Id to the line. Each line
        /// is stored under both endpoints, so Contains(a, b) and Contains(b, a) agree.
        /// </summary>
        Dictionary<int, Dictionary<int, Line>> m_queryByPoint = new Dictionary<int, Dictionary<int, Line>>();
        Dictionary<int, Line> m_lines = new Dictionary<int, Line>();
        public LineCollection( )
        {
        }
        public LineCollection Clone()
        {
            LineCollection clone = new LineCollection();
            foreach( Line line in m_lines.Values )
            {
                Line copyLine = line.Clone();
                clone.Add( copyLine );

            }
            return clone;
        }
        public void Dispose()
        {
            foreach(var line in m_lines.Values)
            {
                line.Dispose();
            }
            m_lines.Clear();
            m_queryByPoint.Clear();
        }
        public List<Line> GetAll()
        {
            return m_lines.Values.ToList();
        }
        /// <summary>
        /// The handler must not add or remove lines, because changing m_lines while enumerating its
        /// values throws; iterate the list from GetAll for that.
        /// </summary>
        public void Foreach( UnityAction<Line> handle )
        {
            foreach( var line in m_lines.Values )
            {
                handle( line );
            }
        }

        /// <summary>
        /// 两点是否连接着相同的线段
        /// </summary>
        /// <param name="point0"></param>
        /// <param name="point1"></param>
        /// <returns></returns>
        public bool IsConnected( Point point0, Point point1 )
        {
            return Contains( point0, point1 );
        }
        public bool Contains( Point point0, Point point1 )
        {

            return m_queryByPoint.ContainsKey( point0.Id ) && m_queryByPoint[point0.Id].ContainsKey( point1.Id );
        }
        public bool Contains( Line line )
        {
            return m_lines.ContainsKey( line.Id );
        }
        /// <summary>
        /// Returns 0 with lines null for a point that was never added. A point whose lines were all
        /// removed keeps an empty inner dictionary, so it returns 0 with an empty, non-null set.
        /// </summary>
        public int GetConnectedLines( Point point, out HashSet<Line> lines )
        {
            lines = null;
            if( !m_queryByPoint.ContainsKey( point.Id ) )
            {
                return 0;
            }
            lines = m_queryByPoint[point.Id].Values.ToHashSet();
            return lines.Count;
        }
        public bool TryGetLine( int id, out Line line )
        {
            return m_lines.TryGetValue( id, out line );
        }
        public bool TryGetLine( Point point0, Point point1, out Line line )
        {
            line = null;
            if( Contains( point0, point1 ) )
            {
                line = m_queryByPoint[point0.Id][point1.Id];
                return true;
            }
            return false;
        }
        /// <summary>
        /// A line whose Id is already stored is ignored. Only one line fits per point pair: a
        /// second line with another Id between the same two points makes the inner Add throw.
        /// </summary>
        public void Add( Line line )
        {
            if( m_lines.ContainsKey( line.Id ) )
            {
                return;
            }
            m_lines.Add( line.Id, line );
            if( !m_queryByPoint.TryGetValue( line.PointId0, out var query0 ) )
            {
                query0 = new Dictionary<int, Line>();
                m_queryByPoint.Add( line.PointId0, query0 );
            }
            if( !m_queryByPoint.TryGetValue( line.PointId1, out var query1 ) )
            {
                query1 = new Dictionary<int, Line>();
                m_queryByPoint.Add( line.PointId1, query1 );
            }
            query0.Add( line.PointId1, line );
            query1.Add( line.PointId0, line );

        }
        /// <summary>
        /// Unknown lines are ignored. Without dispose the caller still owns the removed line.
        /// Emptied inner dictionaries stay in the endpoint index.
        /// </summary>
        public void Remove( Line line, bool dispose = false )
        {
            if( !m_lines.ContainsKey( line.Id ) )
            {
                return;
            }
            if( m_queryByPoint.TryGetValue( line.PointId0, out var query0 ) )
            {
                query0.Remove( line.PointId1 );
            }
            if( m_queryByPoint.TryGetValue( line.PointId1, out var query1 ) )
            {
                query1.Remove( line.PointId0 );
            }
            m_lines.Remove( line.Id );
            if( dispose )
            {
                line.Dispose();
            }
        }
    }
}
