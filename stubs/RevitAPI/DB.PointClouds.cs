// Stand-in for Autodesk Revit API (Autodesk.Revit.DB.PointClouds): plane filters and point collections of point-cloud instances.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.PointClouds
{
    public enum SelectionFilterAction
    {
        Ignore,
        Highlight,
        Isolate,
    }

    // keeps the points on the positive side of every plane
    public class PointCloudFilter
    {
        internal PointCloudFilter(IEnumerable<Plane> planes)
        {
            Planes = planes.ToList();
        }

        internal IList<Plane> Planes { get; }
    }

    public static class PointCloudFilterFactory
    {
        public static PointCloudFilter CreateMultiPlaneFilter(IList<Plane> planes)
        {
            if (planes == null || planes.Count == 0)
            {
                throw new ArgumentException("At least one plane is needed.", nameof(planes));
            }
            return new PointCloudFilter(planes);
        }
    }

    public class PointCollection : IDisposable
    {
        private readonly List<XYZ> m_points = new List<XYZ>();

        internal PointCollection()
        {
        }

        public int Count => m_points.Count;

        public void Dispose()
        {
        }
    }
}
