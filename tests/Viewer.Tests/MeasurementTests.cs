/*
 * Tests that place measure points by clicking on the scan and read back the MeasurePoint,
 * MeasureLabel and LineRenderer children of the Measurement object. LookAtTheScan builds each
 * session: it loads the scan, sets the camera and turns Measure on. Click turns a world point into
 * a screen point through the main camera, and ClickAt rests, presses and releases the mouse over
 * three frames. A label appears only between two points, so its text gives the distance in
 * millimetres.
 */
using System.Linq;
using DordaTra;
using DordaTra.Gizmo;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Viewer.Tests
{
    /// <summary>
    /// Measurement (toolbar Measure) on the test scan, seen from 3 m above its near edge, looking 45 degrees down.
    /// The scan's splats lie 1 m apart at y = 1, x -1..-8, z -1..-4.
    /// </summary>
    [Collection(ViewerSession.Collection)]
    public class MeasurementTests
    {
        static Measurement Measurement => ViewerSession.Find<Measurement>("Canvas/Measurement");
        static Camera Camera => CameraManager.MainCameraControl.Camera;

        [Fact]
        public void ClicksOnTheScan_AddPointsAndLengthsInMillimetres_TheGizmoMovesAPoint_RightClickHidesOne()
        {
            // Two points 4 m apart along x give one label, "4000mm", and one line.
            using var session = LookAtTheScan();
            Click(session, 0, new Vector3(-2f, 1f, -2f));
            Click(session, 0, new Vector3(-6f, 1f, -2f));
            MeasurePoint[] points = Points();
            Assert.Equal(2, points.Length);
            // the splats' centres
            Views.Near(new Vector3(-2f, 1f, -2f), points[0].transform.position);
            Views.Near(new Vector3(-6f, 1f, -2f), points[1].transform.position);
            Assert.Equal(new[] { "4000mm" }, Labels());
            Assert.Single(Measurement.GetComponentsInChildren<LineRenderer>());

            // a click on the second point selects it; its gizmo's x handle dragged 0.5 m
            Vector3 start = points[1].transform.position;
            // Clicking an existing point selects it instead of adding another, so exactly one
            // gizmo appears.
            Click(session, 0, start);
            Assert.Single(Measurement.GetComponentsInChildren<MyGizmo>());
            // Pressing 0.1 m along +x from the point grabs the x handle. Moving to 0.6 m drags it
            // 0.5 m: the point goes from x -6 to -5.5, and its distance to x -2 becomes 3.5 m,
            // "3500mm".
            FrameDriver.SetMousePosition(Camera.WorldToScreenPoint(start + Vector3.right * 0.1f));
            FrameDriver.PressMouseButton(0);
            session.Frames(1);
            FrameDriver.SetMousePosition(Camera.WorldToScreenPoint(start + Vector3.right * 0.6f));
            session.Frames(2);
            FrameDriver.ReleaseMouseButton(0);
            session.Frames(1);
            Views.Near(start + Vector3.right * 0.5f, points[1].transform.position);
            Assert.Equal(new[] { "3500mm" }, Labels());

            // A right click on the first point removes it. The remaining point has no partner, so
            // no label is left.
            Click(session, 1, points[0].transform.position);
            Assert.Equal(new[] { points[1] }, Points());
            Assert.Empty(Labels());

            // measuring is for the perspective view only
            UIPanel.GetPanel<UIEditingCanvas>().SetViewMode(ECameraType.TopCameraOrth);
            session.Frames(1);
            // In the top orthographic view, Measure is both turned off and made non-interactable,
            // and its points are cleared.
            Assert.Equal((false, false), (UIManager.ToolBar.MeasureCommand.Activated, UIManager.ToolBar.MeasureCommand.interactable));
            Assert.Empty(Points());
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }

        [Fact]
        public void AClickThatMissesTheScan_AddsAPointOnlyAfterAnother_AtTheDepthOfTheLastPoint()
        {
            using var session = LookAtTheScan();
            // a ray that meets the splats' plane at z -6.25, beyond the scan
            var beyond = new Vector3(960f, 900f, 0f);
            // A click that misses the scan, with no point placed yet, adds nothing.
            ClickAt(session, 0, beyond);
            Assert.Empty(Points());

            Click(session, 0, new Vector3(-4f, 1f, -2f));
            ClickAt(session, 0, beyond);
            MeasurePoint[] points = Points();
            Assert.Equal(2, points.Length);
            Vector3 forward = Camera.transform.forward;
            Vector3 eye = Camera.transform.position;
            // The missed click's point takes the depth of the point before it, measured along the
            // camera's forward, equal to 3 decimals.
            Assert.Equal(Vector3.Dot(points[0].transform.position - eye, forward), Vector3.Dot(points[1].transform.position - eye, forward), 3);
            // Projecting onto the plane with normal (0, 0, 1) drops the screen z, so only the
            // point's screen x and y are compared with the click.
            Views.Near(new Vector3(beyond.x, beyond.y, 0f), Vector3.ProjectOnPlane(Camera.WorldToScreenPoint(points[1].transform.position), Vector3.forward), 0.01f);
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }

        // the scan loaded, the camera at (-4, 4, 0.5) looking down 45 degrees towards -z, Measure on
        static ViewerSession LookAtTheScan()
        {
            var session = new ViewerSession();
            // If setup fails, the session is disposed here, because the caller's using only takes
            // over once the session is returned.
            try
            {
                session.LoadScan();
                // LookRotation along (0, -1, -1) faces toward -z while looking 45 degrees down.
                CameraManager.MainCameraControl.SetPositionRotation(new Vector3(-4f, 4f, 0.5f), Quaternion.LookRotation(new Vector3(0f, -1f, -1f)));
                session.Click(ViewerSession.Find<Button>("Canvas/m_toolBar/MeasureCommand/m_button"));
                Assert.True(UIManager.ToolBar.MeasureCommand.Activated);
                return session;
            }
            catch
            {
                session.Dispose();
                throw;
            }
        }

        static void Click(ViewerSession session, int button, Vector3 world)
        {
            ClickAt(session, button, Camera.WorldToScreenPoint(world));
        }

        static void ClickAt(ViewerSession session, int button, Vector3 screen)
        {
            // the mouse comes to rest first (a right drag would turn the camera)
            FrameDriver.SetMousePosition(new Vector3(screen.x, screen.y, 0f));
            session.Frames(1);
            FrameDriver.PressMouseButton(button);
            session.Frames(1);
            FrameDriver.ReleaseMouseButton(button);
            session.Frames(1);
        }

        static MeasurePoint[] Points() => Measurement.GetComponentsInChildren<MeasurePoint>();

        static string[] Labels() => Measurement.GetComponentsInChildren<MeasureLabel>().Select(label => label.Text.text).ToArray();
    }
}
