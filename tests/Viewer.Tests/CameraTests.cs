using System.Linq;
using System.Reflection;
using DordaTra;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Viewer.Tests
{
    /// <summary>
    /// The main camera's navigation and reset, the camera manager's view types and the orthographic conversions,
    /// through ViewerHost's scene with the test scan loaded.
    /// </summary>
    [Collection(ViewerSession.Collection)]
    public class CameraTests
    {
        [Fact]
        public void MainCamera_RightDragLooks_MiddleDragPans_WheelDollies_ToolbarResetPutsItBack()
        {
            using var session = new ViewerSession();
            session.LoadScan();
            Transform camera = CameraManager.MainCameraControl.transform;
            (Vector3 startPosition, Quaternion startRotation) = (camera.position, camera.rotation);
            // over the scan, away from the UI
            FrameDriver.SetMousePosition(new Vector3(960f, 400f, 0f));
            // One frame at the new mouse position, so the first drag starts from a settled
            // position.
            session.Frames(1);

            // A 50 px drag at 0.2 degrees a pixel gives 10 degrees.
            Drag(session, 1, new Vector3(50f, 0f, 0f));
            // 0.2 degrees a pixel about the world's up
            Views.Near(Quaternion.AngleAxis(10f, Vector3.up) * (startRotation * Vector3.forward), camera.forward);

            Vector3 position = camera.position;
            Vector3 up = camera.up;
            // A 100 px drag up at 1 cm a pixel moves the camera 1 m along its own down.
            Drag(session, 2, new Vector3(0f, 100f, 0f));
            // 1 cm a pixel, the scene follows the mouse
            Views.Near(position - up, camera.position);

            position = camera.position;
            // A scroll of 0.2 at 5 m a wheel unit gives 1 m forward.
            FrameDriver.SetScroll(0.2f);
            session.Frames(1);
            // 5 m a wheel unit
            Views.Near(position + camera.forward, camera.position);

            session.Click(ViewerSession.Find<Button>("Canvas/m_toolBar/CameraResetCommand/m_button"));
            // Compared exactly, so the reset must restore the stored values rather than recompute
            // them.
            Assert.Equal((startPosition, startRotation), (camera.position, camera.rotation));
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }

        // A scan made around the origin, as a scanner starts there: a wall of splats 3 m ahead along the world's z (LCC y -3),
        // x -4..3, rows at 1.1 and 1.6 m. The camera starts over the origin at eye height, so Measure hits the wall at once.
        [Fact]
        public void MainCamera_StartsAtEyeHeightOverTheOriginLookingAlongZ_ACentreClickMeasuresTheScan()
        {
            using var session = new ViewerSession();
            // i / 8 % 2 switches rows every 8 splats: 1.1 m for 0 to 7, 1.6 m for 8 to 15, and so
            // on.
            session.LoadScan(i => new Vector3(i % 8 - 3f, -3f, 1.1f + i / 8 % 2 * 0.5f));
            Transform camera = CameraManager.MainCameraControl.transform;
            Views.Near(new Vector3(0f, 1.6f, 0f), camera.position);
            Views.Near(Vector3.forward, camera.forward);

            session.Click(ViewerSession.Find<Button>("Canvas/m_toolBar/MeasureCommand/m_button"));
            session.ClickAt(new Vector3(Screen.width / 2f, Screen.height / 2f, 0f));
            Vector3 hit = Assert.Single(ViewerSession.Find<Measurement>("Canvas/Measurement").GetComponentsInChildren<MeasurePoint>()).transform.position;
            // Hits land on splats, so a 1 cm tolerance is allowed.
            Views.Near(new Vector3(0f, 1.6f, 3f), hit, 0.01f);
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }

        [Fact]
        public void ViewTypes_ShowTheirCameras_FrontAndLeftTagTheTopCameraPoints_NoneGoesBackToPerspective()
        {
            using var session = new ViewerSession();
            // the free side view edits the figure the AI data gives
            session.WriteAIFile("limit_z.json", "{\"z_ground\":0,\"z_ceiling\":3}");
            session.WriteAIFile("line_result_list.json", "[{\"color\":[255,0,0],\"line_from\":[1,1,0],\"line_to\":[8,1,0]}]");
            session.WriteAIFile("window_door_candidate_list.json", "{\"objects\":[]}");
            session.LoadScan();
            var editingCanvas = UIPanel.GetPanel<UIEditingCanvas>();
            Camera main = CameraManager.MainCameraControl.Camera;
            Camera top = editingCanvas.TopView.Camera;
            Camera left = editingCanvas.LeftView.Camera;
            int updates = 0;
            // Five updates are expected: four modes, then the switch back to None.
            CameraManager.OnViewTypeUpdate += () => updates++;

            var views = new (ECameraType Type, Camera Camera, string TopTag, bool MiniWindows)[]
            {
                (ECameraType.FrontCameraOrth, editingCanvas.FrontView.Camera, "points", true),
                (ECameraType.LeftCameraOrth, left, "points", true),
                (ECameraType.TopCameraOrth, top, "Untagged", true),
                (ECameraType.FreeSideCameraOrth, top, "Untagged", false),
            };
            foreach (var view in views)
            {
                editingCanvas.SetViewMode(view.Type);
                session.Frames(1);
                // One tuple, so a failure shows every value at once. The main camera stays off
                // while several views are shown.
                Assert.Equal((view.Type, true, view.Camera, view.TopTag, view.MiniWindows, !view.MiniWindows, false),
                    (CameraManager.CurrentMainViewType, CameraManager.isMultiViews, CameraManager.GetMainViewCamera(), top.tag,
                     left.gameObject.activeSelf, editingCanvas.FreeSideView.Camera.gameObject.activeSelf, main.enabled));
            }

            editingCanvas.SetViewMode(ECameraType.None);
            session.Frames(1);
            Assert.Equal((ECameraType.MainCameraPerspective, false, main, main, false, false),
                (CameraManager.CurrentMainViewType, CameraManager.isMultiViews, CameraManager.GetMainViewCamera(), Camera.main,
                 top.gameObject.activeSelf, editingCanvas.Visible));
            Assert.Equal(5, updates);
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }

        [Fact]
        public void OrthographicConversions_MapAKnownPoint_ThroughTheCanvasScale()
        {
            using var session = new ViewerSession();
            // the scan's box is 10 m wide: the top camera goes 10 m above the origin, looking down, half height 5 m
            session.LoadScan();
            // The scale is set after the frame so that the camera's pixels stay 1920 x 1080.
            UIPanel.GetPanel<UIEditingCanvas>().SetViewMode(ECameraType.TopCameraOrth);
            session.Frames(1);
            UIManager.Canvas.scaleFactor = 2f;

            // on the camera's 1920 x 1080 pixels: x = 960 - 4 / (5 * 16 / 9) * 960 = 528, y = 540 - 2 / 5 * 540 = 324;
            // screen points are twice that on a canvas scaled 2x
            var point = new Vector3(-4f, 1f, -2f);
            Views.Near(new Vector3(1056f, 648f, 0f), CameraManager.WorldToScreenPoint(point));
            // back: the point of the camera's plane above it, and the ray down through it
            Views.Near(new Vector3(-4f, 10f, -2f), CameraManager.ScreenToWorldPoint(new Vector3(1056f, 648f, 0f)));
            // ScreenToWorldPoint lands on the camera's plane, 10 m up.
            Ray ray = CameraManager.ScreenPointToRay(new Vector3(1056f, 648f, 0f));
            Views.Near(Vector3.down, ray.direction.normalized);
            // ProjectOnPlane drops y, so where along the ray its origin sits does not matter.
            Views.Near(new Vector3(-4f, 0f, -2f), Vector3.ProjectOnPlane(ray.origin, Vector3.up));
        }

        // holds a mouse button while the mouse moves by the offset in one frame
        static void Drag(ViewerSession session, int button, Vector3 offset)
        {
            // Press, move and release each take their own frame, so the controls see the button
            // held while the mouse moves.
            FrameDriver.PressMouseButton(button);
            session.Frames(1);
            FrameDriver.SetMousePosition(Input.mousePosition + offset);
            session.Frames(1);
            FrameDriver.ReleaseMouseButton(button);
            session.Frames(1);
        }
    }

    /// <summary>Geometry checks of the view tests, and the clip boxes the renderer holds.</summary>
    static class Views
    {
        /// <summary>
        /// The default tolerance is 1 mm.
        /// </summary>
        public static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-3f)
        {
            Assert.True(Vector3.Distance(expected, actual) <= tolerance, $"expected {expected}, got {actual}");
        }

        /// <summary>The world-to-box matrices of the renderer's clip boxes (none while it does not clip).</summary>
        public static Matrix4x4[] ClipBoxes()
        {
            // With the keyword off the renderer does not clip, so there are no boxes.
            if (!Shader.IsKeywordEnabled("_CLIP3D"))
            {
                return new Matrix4x4[0];
            }
            // Private fields are read by name through reflection; renaming "mainRenderParams" or
            // "Transform" breaks this only at run time.
            var renderParams = (RenderParams)typeof(RensaVia.Renderer).GetField("mainRenderParams", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Main.LCCRender);
            var data = ((GraphicsBuffer)renderParams.matProps.GetValue("_cgeos")).Data;
            return data.Cast<object>().Select(box => (Matrix4x4)box.GetType().GetField("Transform", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box)).ToArray();
        }

        /// <summary>Whether the world point lies in the unit box of a world-to-box matrix.</summary>
        public static bool Inside(Matrix4x4 box, Vector3 point)
        {
            Vector3 local = box.MultiplyPoint(point);
            // The 0.0001 slack over 0.5 keeps points on a face inside despite float error.
            return Mathf.Abs(local.x) <= 0.5001f && Mathf.Abs(local.y) <= 0.5001f && Mathf.Abs(local.z) <= 0.5001f;
        }
    }
}
