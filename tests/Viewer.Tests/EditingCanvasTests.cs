/*
 * Tests for the editing canvas, run through a ViewerSession. Each test writes the AI files into
 * the session's folder, then loads the scan and advances frames before it looks at
 * UIEditingCanvas.Figure, the views or the saved file. Each test ends by checking that FrameDriver
 * counted no exceptions, so a frame that threw fails the test even when the state checks pass.
 */
using System.IO;
using System.Linq;
using DordaTra;
using DordaTra.SimpleDrawer;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Viewer.Tests.FloorPlan;

namespace Viewer.Tests
{
    /// <summary>
    /// The editing canvas through ViewerHost's scene: the figure it builds from the AI files beside the scan (or from
    /// its own saved canvas_result.json), its view modes, its Save button, and the canvas buttons without AI data.
    /// </summary>
    [Collection(ViewerSession.Collection)]
    public class EditingCanvasTests
    {
        /// <summary>
        /// Object path of the canvas editor; the mini window column and the Save button are found
        /// beneath it.
        /// </summary>
        const string Canvas = "Canvas/CameraManager/m_aiDataEditor";

        // a 6 x 6 m room; the AI found its south wall twice
        static readonly string[] Room = { Wall(-4f, -3f, 2f, -3f), Wall(2f, -3f, 2f, 3f), Wall(2f, 3f, -4f, 3f), Wall(-4f, 3f, -4f, -3f), Wall(2f, -3f, -4f, -3f) };

        [Fact]
        public void TheFigureHoldsTheAIWallsOnceAndItsDoorsAndWindows_TheChosenViewFillsTheCanvas()
        {
            using var session = new ViewerSession();
            // the south door found in two overlapping halves, a "door" as high as the room, a window, a chair
            WriteAI(session, Room, Box("door", -1.2f, 1.05f, -3f, 0.6f, 0.2f, 2.1f), Box("door", -0.8f, 1.05f, -3f, 0.6f, 0.2f, 2.1f),
                Box("door", 1f, 1.5f, -3f, 0.8f, 0.2f, 2.95f), Box("window", 0.5f, 1.5f, 3f, 1.2f, 0.2f, 1f), Box("chair", 0f, 0.5f, 0f, 0.5f, 0.5f, 1f));
            session.LoadScan();
            session.Frames(1);

            // Five walls go in and four come out: the reversed copy of the south wall (2,-3 to
            // -4,-3) merges into -4,-3 2,-3.
            Assert.Equal(new[] { "-4,-3 -4,3", "-4,-3 2,-3", "-4,3 2,3", "2,-3 2,3" }, Lines());
            // The two halves span -1.5..-0.9 and -1.1..-0.5 along the south wall; merged they give
            // one door centred at -1 and 1 m wide. The 2.95 m "door" is not among the doors, and
            // the chair appears as neither a door nor a window.
            Assert.Equal("-1,-3 1.05 1 2.1", Describe(Assert.Single(UIEditingCanvas.Figure.GetAllDoors())));
            // The window comes through unchanged: centre 0.5,3, centre height 1.5, width 1.2,
            // height 1.
            Assert.Equal("0.5,3 1.5 1.2 1", Describe(Assert.Single(UIEditingCanvas.Figure.GetAllWindows())));

            var canvas = UIPanel.GetPanel<UIEditingCanvas>();
            var miniWindows = ViewerSession.Find<Transform>(Canvas + "/m_miniWindowLayerouts");
            var views = new ClipableView[] { canvas.TopView, canvas.FrontView, canvas.LeftView };
            // The mode loop checks each view as the full-screen one in turn.
            foreach (var mode in new[] { ECameraType.TopCameraOrth, ECameraType.FrontCameraOrth, ECameraType.LeftCameraOrth })
            {
                canvas.SetViewMode(mode);
                session.Frames(1);
                // the chosen view over the canvas, the other two in the column of mini windows
                Assert.Equal(new[] { mode == ECameraType.TopCameraOrth, mode == ECameraType.FrontCameraOrth, mode == ECameraType.LeftCameraOrth },
                    views.Select(v => v.isFullScreen && v.transform.parent == canvas.transform));
                // Both views that are not full screen must sit active in the mini window column.
                Assert.Equal(2, views.Count(v => !v.isFullScreen && v.transform.parent == miniWindows && v.gameObject.activeSelf));
            }
            canvas.SetViewMode(ECameraType.FreeSideCameraOrth);
            session.Frames(1);
            // The free side mode keeps the top view full screen, hides the front and left views
            // and shows the free side view.
            Assert.Equal((true, false, false, true), (canvas.TopView.isFullScreen, canvas.FrontView.gameObject.activeSelf, canvas.LeftView.gameObject.activeSelf, canvas.FreeSideView.Visible));
            canvas.SetViewMode(ECameraType.None);
            session.Frames(1);
            // With no mode set, the canvas closes and the main camera goes back to perspective.
            Assert.Equal((false, false, ECameraType.MainCameraPerspective), (canvas.Visible, canvas.FreeSideView.Visible, CameraManager.CurrentMainViewType));
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }

        [Fact]
        public void Save_WritesCanvasResult_TheNextStartBuildsTheSameFigureFromIt_WindowHeightsIncluded()
        {
            string saved;
            string[] figure;
            using (var session = new ViewerSession())
            {
                WriteAI(session, Room, Box("door", -1f, 1.05f, -3f, 0.9f, 0.2f, 2.1f), Box("window", 0.5f, 1.5f, 3f, 1.2f, 0.2f, 1f));
                session.LoadScan();
                session.Frames(1);
                // the window's sill lowered to 0.6 m (as its bottom edge is dragged in the side view)
                UIEditingCanvas.Figure.GetAllWindows()[0].DragingHeight(new Vector3(0f, 0.6f, 0f), Accessory.EDragingType.Bottom);
                figure = Lines().Concat(UIEditingCanvas.Figure.GetAllDoors().Select(Describe)).Concat(UIEditingCanvas.Figure.GetAllWindows().Select(Describe)).ToArray();
                // The window first spanned 1.0 to 2.0 m; with its bottom at 0.6 it spans 0.6 to
                // 2.0, so its height is 1.4 and its centre 1.3.
                Assert.Equal("0.5,3 1.3 1.2 1.4", figure.Last());

                // The Save button is clicked only after the canvas is opened from the window
                // panel.
                OpenCanvas(session, "m_windowPanel");
                session.Click(ViewerSession.Find<Button>(Canvas + "/m_figureSaveButton"));
                saved = File.ReadAllText(Path.Combine(session.Folder, "semantic_result", "wall_seg", "canvas_result.json"));
            }

            using (var session = new ViewerSession())
            {
                // the AI files are still there: the saved figure is taken instead
                WriteAI(session, new[] { Wall(-4f, -3f, 2f, -3f) }, Box("window", 0f, 1.5f, -3f, 1f, 0.2f, 1f));
                session.WriteAIFile("canvas_result.json", saved);
                session.LoadScan();
                session.Frames(1);
                // Walls, doors and windows are compared in the order the first session recorded
                // them.
                Assert.Equal(figure, Lines().Concat(UIEditingCanvas.Figure.GetAllDoors().Select(Describe)).Concat(UIEditingCanvas.Figure.GetAllWindows().Select(Describe)));
                Assert.Equal(0, FrameDriver.ExceptionCount);
            }
        }

        [Fact]
        public void WithoutTheDoorAndWindowFile_AFinishedDrawingLeavesTheSavedFigureAsItIs()
        {
            using var session = new ViewerSession();
            // The saved figure has one wall and no accessories.
            const string saved = "{\"Lines\":[{\"StartX\":-4,\"StartY\":-3,\"EndX\":2,\"EndY\":-3,\"Thiness\":0.2}],\"Accesories\":[]}";
            session.WriteAIFile("limit_z.json", "{\"z_ground\":0,\"z_ceiling\":3}");
            // The door and window file is left out on purpose; only the ground and ceiling limits
            // and the walls are written.
            session.WriteAIFile("line_result_list.json", "[" + string.Join(",", Room) + "]");
            session.WriteAIFile("canvas_result.json", saved);
            session.LoadScan();
            session.Frames(2);

            // a finished drawing saves the figure, which is empty without the AI's door and window file
            UIModelingTools.OnEditFinish?.Invoke();
            // The file must still match the saved text exactly.
            Assert.Equal(saved, File.ReadAllText(Path.Combine(session.Folder, "semantic_result", "wall_seg", "canvas_result.json")));
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }

        [Fact]
        public void WithoutAIData_TheWallsCanvasButtonDoesNothing_TheLevelsCanvasShowsTheFrontView()
        {
            using var session = new ViewerSession();
            // No AI files are written, so the scan loads without AI data.
            session.LoadScan();

            OpenCanvas(session, "m_wallPanel");
            Assert.Null(UIEditingCanvas.Figure);
            // The walls canvas button leaves the camera in perspective and starts no drawing.
            Assert.Equal((ECameraType.MainCameraPerspective, false), (CameraManager.CurrentMainViewType, UIModelingTools.isDrawingAnyTarget));
            Assert.False(ViewerSession.Find<Button>(Canvas + "/m_figureSaveButton").gameObject.activeSelf);

            // The level command's panel must be open before its canvas button is clicked.
            session.Click(ViewerSession.Find<Button>("Canvas/ModelingTools/m_levelCommand/m_button"));
            session.Click(ViewerSession.Find<Button>("Canvas/ModelingTools/m_levelPanel/m_canvasButton"));
            session.Frames(2);
            // Without AI data, the levels canvas still switches to the front orthographic view and
            // starts drawing.
            Assert.Equal((ECameraType.FrontCameraOrth, true), (CameraManager.CurrentMainViewType, UIModelingTools.isDrawingAnyTarget));
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }
    }
}
