/*
 * Keeps a static registry of line renderers, each cloned from a dashed or solid prefab under the
 * one scene instance and looked up by an integer id, plus helpers that clone point markers into a
 * UI container. Callers keep the id returned by a first draw, pass it back to redraw that line
 * with new points, and give it to Destroy to remove the object. Every static entry point reaches
 * the prefabs through the instance stored in Awake.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DordaTra
{
    public class Drawer : MonoBehaviour
    {
        /// <summary>
        /// Ids start at 9999 and only grow, so -1, the failure and destroyed marker, never names a
        /// live line.
        /// </summary>
        private static int m_nextDrawId = 9999;

        private static Dictionary<int, LineRenderer> m_renders = new Dictionary<int, LineRenderer>();
        private static Drawer m_instance;
        [SerializeField] private LineRenderer m_dashLineRenderPrefab;
        [SerializeField] private LineRenderer m_solidLineRenderPrefab;
        [SerializeField] private PointSymble m_pointPrefab;
        [SerializeField] private RectTransform m_pointsContainer;

        private void Awake()
        {
            // The static draw methods read prefabs and parents from this instance, so they need
            // this Awake to have run; a later Drawer replaces an earlier one.
            m_instance = this;
        }

        private static int GetNextId()
        {
            return m_nextDrawId++;
        }

        private static Vector3 GetCenterOfPoints(Vector3[] points)
        {
            var bounds = new Bounds(points[0], Vector3.zero);
            for (int i = 1; i < points.Length; i++)
            {
                bounds.Encapsulate(points[i]);
            }
            return bounds.center;
        }
        private class ClockwiseComparer : IComparer<Vector3>
        {
            private Vector3 m_center;
            public ClockwiseComparer(Vector3 center)
            {
                m_center = center;
            }
            public int Compare(Vector3 v1, Vector3 v2)
            {
                if (v1 == v2)
                {
                    return 0;
                }

                var oa = v1 - m_center;
                var ob = v2 - m_center;

                var a1 = Mathf.Atan2(oa.x, oa.z);
                var a2 = Mathf.Atan2(ob.x, ob.z);

                if (a1 < a2)
                {
                    return 1;
                }
                else if (a1 > a2)
                {
                    return -1;
                }

                if (oa.sqrMagnitude < ob.sqrMagnitude)
                {
                    return 1;
                }
                return -1;
            }
        }

        private static void DrawPolylineInternal(LineRenderer render, Vector3[] points, bool loop)
        {
            if (points.Length > 0) GetCenterOfPoints(points);
            // The count is set before the positions so the renderer holds exactly these points;
            // world space keeps the Drawer's transform from moving them.
            render.positionCount = points.Length;
            render.SetPositions(points);
            render.useWorldSpace = true;
            render.loop = loop;
        }

        public static void Destroy(ref int id)
        {
            Destroy(id);
            // Resetting to -1 makes Exist false, so a later DrawPolyline(ref id, ...) creates a
            // new line instead of updating a removed one.
            id = -1;
        }

        public static void Destroy(int id)
        {
            if (m_renders.TryGetValue(id, out var render))
            {
                m_renders.Remove(id);
                Destroy(render.gameObject);
            }
        }

        public static T DrawPoint<T>(T pointPrefab) where T : UIPoint
        {
            var gObj = Instantiate(pointPrefab.gameObject, m_instance.m_pointsContainer);
            return gObj.GetComponent<T>();
        }

        public static PointSymble DrawPoint()
        {
            if (m_instance == null) return null;
            return DrawPoint<PointSymble>(m_instance?.m_pointPrefab);
        }

        public static void DrawPolyline(ref int id, List<Vector3> points, bool loop, Color color = default, bool dash = false)
        {
            // Creates a line and writes its new id back on first use; later calls with that id
            // only replace points, loop and colour, so the dash choice made on creation stays.
            if (!Exist(id))
            {
                id = DrawPolyline(points, loop, color, dash);
            }
            else
            {
                DrawPolyline(id, points, loop, color);
            }
        }

        public static void DrawPolyline(int id, List<Vector3> points, bool loop, Color color = default)
        {
            if(m_renders.TryGetValue(id,out LineRenderer render))
            {
                // A default colour, all components zero, keeps the renderer's current colours.
                if (color != default)
                {
                    render.endColor = render.startColor = color;
                }
                DrawPolylineInternal(render, points.ToArray(), loop);
            }
        }

        public static bool Exist(int id)
        {
            return m_renders.ContainsKey(id);
        }

        public static int DrawPolyline(List<Vector3> points, bool loop, Color color = default, bool dash = true)
        {
            int id = GetNextId();
            // The dashed prefab is the default here, unlike the ref overload whose default is
            // solid; with no instance or no prefab the method returns -1 and registers nothing.
            var preFab = dash ? m_instance?.m_dashLineRenderPrefab : m_instance?.m_solidLineRenderPrefab;
            if(preFab == null)
            {
                return -1;
            }
            var render = Instantiate(preFab.gameObject, m_instance.transform).GetComponent<LineRenderer>();

            if (color != default)
            {
                render.endColor = render.startColor = color;
            }

            // With an empty list the clone keeps the positions and loop setting of the prefab.
            if(points.Count > 0)
            {
                DrawPolylineInternal(render, points.ToArray(), loop);
            }

            m_renders.Add(id, render);
            return id;
        }
    }
}
