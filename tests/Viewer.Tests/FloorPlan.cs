using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DordaTra;
using DordaTra.SimpleDrawer;
using UnityEngine;
using UnityEngine.UI;

namespace Viewer.Tests
{
    /// <summary>
    /// The AI floor plan of the editing tests: the AI files beside the scan, given on the viewer's floor (x, z; the AI
    /// writes LCC-local points, which the viewer shows at (-x, z, -y)), and the figure of the editing canvas read back.
    /// The top view (10 m above the origin, half height 5 m) shows a floor point (x, z) at pixel (960 + 108 x, 540 + 108 z).
    /// </summary>
    static class FloorPlan
    {
        /// <summary>Writes the AI files: ground 0, ceiling 3, the wall lines and the boxes (doors, windows, furniture).</summary>
        public static void WriteAI(ViewerSession session, string[] walls, params string[] boxes)
        {
            session.WriteAIFile("limit_z.json", "{\"z_ground\":0,\"z_ceiling\":3}");
            session.WriteAIFile("line_result_list.json", "[" + string.Join(",", walls) + "]");
            session.WriteAIFile("window_door_candidate_list.json", "{\"objects\":[" + string.Join(",", boxes) + "]}");
        }

        /// <summary>A wall line of the AI from (x0, z0) to (x1, z1) on the floor.</summary>
        public static string Wall(float x0, float z0, float x1, float z1)
        {
            // The viewer shows an LCC point (x, y, z) at (-x, z, -y), so the floor point (x, z) is
            // written as (-x, -z) at height 0; for example (2, 3) becomes [-2,-3,0].
            return Invariant($"{{\"color\":[255,0,0],\"line_from\":[{-x0},{-z0},0],\"line_to\":[{-x1},{-z1},0]}}");
        }

        /// <summary>An AI box centred at (x, y, z), its width along x, its depth along z.</summary>
        public static string Box(string className, float x, float y, float z, float width, float depth, float height)
        {
            // By the same mapping the viewer's (x, y, z) is written as (-x, -z, y). The extents
            // are sizes, so they keep their sign.
            return Invariant($"{{\"ClassName\":\"{className}\",\"Position\":[{-x},{-z},{y}],\"Rotation\":[0,0,0,1],\"Extend\":[{width},{depth},{height}]}}");
        }

        /// <summary>The figure's wall lines, each as "x0,z0 x1,z1" (cm, ends in order), sorted.</summary>
        public static List<string> Lines()
        {
            var lines = new List<string>();
            UIEditingCanvas.Figure.ForEachLine(line =>
            {
                line.GetEndpoint(out Vector3 a, out Vector3 b);
                // The two ends are sorted, so a line reads the same whichever end the figure
                // starts from.
                var ends = new[] { Invariant($"{a.x:0.##},{a.z:0.##}"), Invariant($"{b.x:0.##},{b.z:0.##}") }.OrderBy(e => e, StringComparer.Ordinal);
                lines.Add(string.Join(" ", ends));
            });
            // The figure's own order of lines is not compared; ordinal sorting keeps the order the
            // same in every culture.
            return lines.OrderBy(l => l, StringComparer.Ordinal).ToList();
        }

        /// <summary>A door or window as "x,z up width height" (cm).</summary>
        public static string Describe(Accessory accessory)
        {
            return Invariant($"{accessory.Position.x:0.##},{accessory.Position.z:0.##} {accessory.Up:0.##} {accessory.Width:0.##} {accessory.Height:0.##}");
        }

        /// <summary>The pixel of the top view showing the floor point (x, z).</summary>
        public static Vector3 Pixel(float x, float z)
        {
            return CameraManager.WorldToScreenPoint(new Vector3(x, 0f, z));
        }

        /// <summary>Shows the modeling tools (if hidden) and runs the Canvas button of a panel ("m_wallPanel"...), as its click does.</summary>
        public static void OpenCanvas(ViewerSession session, string panel)
        {
            // The toggle button flips the tools, so it is clicked only while they are hidden.
            if (!UIPanel.GetPanel<UIModelingTools>().Visible)
            {
                session.Click(ViewerSession.Find<Button>("Canvas/m_toolBar/ModelingToolsToggleCommand/m_button"));
            }
            // the panels' buttons are laid out with the panels' contents: the handler runs as a click runs it
            ViewerSession.Find<Button>("Canvas/ModelingTools/" + panel + "/m_canvasButton").onClick.Invoke();
            // Two frames let the canvas open before the test goes on.
            session.Frames(2);
        }

        /// <summary>Presses the left button at a pixel, holds it a frame, moves to another and lets go there.</summary>
        public static void Drag(ViewerSession session, Vector3 from, Vector3 to)
        {
            FrameDriver.SetMousePosition(from);
            // Each step gets frames of its own, so the viewer sees the press, the move and the
            // release in separate frames.
            session.Frames(1);
            FrameDriver.PressMouseButton(0);
            session.Frames(2);
            FrameDriver.SetMousePosition(to);
            session.Frames(1);
            FrameDriver.ReleaseMouseButton(0);
            session.Frames(2);
        }

        /// <summary>A right click at a pixel: it selects what lies there and opens the context menu on it.</summary>
        public static UIFigureContexMenu RightClick(ViewerSession session, Vector3 at)
        {
            FrameDriver.SetMousePosition(at);
            session.Frames(1);
            FrameDriver.PressMouseButton(1);
            session.Frames(1);
            FrameDriver.ReleaseMouseButton(1);
            session.Frames(1);
            // FindObjectsOfTypeAll also returns inactive objects and loaded assets. Only the one
            // with a parent counts, and Single fails the test unless there is exactly one.
            return Resources.FindObjectsOfTypeAll<UIFigureContexMenu>().Single(m => m.transform.parent != null);
        }

        /// <summary>
        /// Invariant culture keeps "." as the decimal sign in the JSON and in the expected strings;
        /// 1.5 never becomes "1,5".
        /// </summary>
        static string Invariant(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
    }
}
