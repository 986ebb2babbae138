using DordaTra;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Viewer.Tests
{
    /// <summary>
    /// The top, front and left views of the editing canvas: panning, zooming and slicing the scan with a rectangle,
    /// through ViewerHost's scene (the chosen view fills the window under the toolbar, the others are mini windows in
    /// the right column, 320 x 180 each: front at the top, then left).
    /// </summary>
    [Collection(ViewerSession.Collection)]
    public class ClipViewTests
    {
        [Fact]
        public void TopView_MiddleDragPans_ScrollZoomsAndLowersTheCamera_ToolbarResetRecentresIt()
        {
            using var session = new ViewerSession();
            session.LoadScan();
            UIPanel.GetPanel<UIEditingCanvas>().SetViewMode(ECameraType.TopCameraOrth);
            // 10 m above the origin, looking down, half height 5 m
            Transform top = CameraManager.OrthTopCamera.transform;
            FrameDriver.SetMousePosition(new Vector3(800f, 500f, 0f));
            // Middle button (2) pans. Two frames pass before the cursor check and before the move.
            FrameDriver.PressMouseButton(2);
            session.Frames(2);
            Assert.Equal("Pan", Cursor.CurrentTexture.name);
            FrameDriver.SetMousePosition(new Vector3(830f, 500f, 0f));
            session.Frames(1);
            FrameDriver.ReleaseMouseButton(2);
            session.Frames(1);
            // 30 pixels x 2 (pan speed) x 1/60 s: the camera goes 1 m the other way
            Views.Near(new Vector3(-1f, 10f, 0f), top.position);

            FrameDriver.SetScroll(0.06f);
            session.Frames(1);
            // 0.06 x 1000 (scroll speed) x 1/60 s: half height 4 m, and the camera 8 m up
            Assert.Equal(4f, CameraManager.OrthTopCamera.orthographicSize, 3);
            // The camera comes down with the zoom, from 10 m to 8 m, in step with the half height
            // going from 5 m to 4 m.
            Views.Near(new Vector3(-1f, 8f, 0f), top.position);

            session.Click(ViewerSession.Find<Button>("Canvas/m_toolBar/CameraResetCommand/m_button"));
            // The reset recentres x on the origin but keeps the zoomed height of 8 m.
            Views.Near(new Vector3(0f, 8f, 0f), top.position);
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }

        [Fact]
        public void Slicing_ARectangleDraggedInAMiniView_ClipsTheScanThroughIt_SliceResetRemovesIt()
        {
            using var session = new ViewerSession();
            session.LoadScan();
            session.Click(ViewerSession.Find<Button>("Canvas/m_toolBar/ModelingToolsToggleCommand/m_button"));
            UIPanel.GetPanel<UIEditingCanvas>().SetViewMode(ECameraType.TopCameraOrth);
            session.Click(ViewerSession.Find<Button>("Canvas/ModelingTools/m_sliceCommand/m_button"));
            Assert.True(UIModelingTools.Slicing);

            // the front view (1600..1920 x 820..1000) looks along -z from 10 m in front of the origin, half height 5 m:
            // from a quarter to three quarters of it is x 4.44..-4.44, y -2.5..2.5 in the world
            FrameDriver.SetMousePosition(new Vector3(1680f, 865f, 0f));
            session.Frames(1);
            Assert.Equal("Slice", Cursor.CurrentTexture.name);
            FrameDriver.PressMouseButton(0);
            session.Frames(2);
            FrameDriver.SetMousePosition(new Vector3(1840f, 955f, 0f));
            session.Frames(1);
            FrameDriver.ReleaseMouseButton(0);
            session.Frames(2);

            // The box limits x and y only: a point 900 m deep along z is still inside, while x -5
            // (past 4.44) and y 3 (past 2.5) are outside.
            Matrix4x4 box = Assert.Single(Views.ClipBoxes());
            Assert.True(Views.Inside(box, new Vector3(-4f, 1f, -2f)));
            Assert.True(Views.Inside(box, new Vector3(4f, -2f, -900f)));
            Assert.False(Views.Inside(box, new Vector3(-5f, 1f, -2f)));
            Assert.False(Views.Inside(box, new Vector3(-4f, 3f, -2f)));

            session.Click(ViewerSession.Find<Button>("Canvas/ModelingTools/m_sliceResetCommand/m_button"));
            Assert.Empty(Views.ClipBoxes());
            // Slice reset removes the box and also leaves slicing mode.
            Assert.False(UIModelingTools.Slicing);
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }

        [Fact]
        public void AViewBackFromFullScreen_TakesItsCellInTheMiniWindowGrid_WhereARectangleSlices()
        {
            using var session = new ViewerSession();
            // the windows' Canvas edits the AI figure's windows of a chosen type
            WallPanelTests.WriteAIFigure(session);
            session.LoadScan();
            session.AddIn.Send(FamilySymbolPanelTests.FamilyData(session));
            // The figure and the add-in's window types arrive over frames, so the test waits for
            // both before the windows panel can list a type.
            Assert.True(session.RunUntil(() => UIEditingCanvas.Figure != null && Main.RevitPlugnData?.WindowTypes != null));
            Button Command(string name) => ViewerSession.Find<Button>("Canvas/ModelingTools/" + name + "/m_button");
            // the levels' Canvas shows the front view full screen, Cancel goes back to 3D
            session.Click(ViewerSession.Find<Button>("Canvas/m_toolBar/ModelingToolsToggleCommand/m_button"));
            session.Click(Command("m_levelCommand"));
            session.Click(ViewerSession.Find<Button>("Canvas/ModelingTools/m_levelPanel/m_canvasButton"));
            Assert.True(CameraManager.FrontView.isFullScreen);
            session.Click(ViewerSession.Find<Button>("Canvas/ModelingTools/m_drawingStateCommands/CancelCommand"));
            // the windows' Canvas shows the top view full screen: the front view goes back to the grid's first cell
            session.Click(Command("m_windowCommand"));
            WallPanelTests.Choose(session, "Canvas/ModelingTools/m_windowPanel/m_familySymbols", 1);
            session.Click(ViewerSession.Find<Button>("Canvas/ModelingTools/m_windowPanel/m_canvasButton"));
            // Only the top view is full screen now, so the front view has left the full-screen
            // slot.
            Assert.Equal((true, false), (CameraManager.TopView.isFullScreen, CameraManager.FrontView.isFullScreen));

            // the first cell is 1600..1920 x 820..1000: a rectangle over the middle half of it
            session.Click(Command("m_sliceCommand"));
            // These are the same pixels as the front mini window's middle half, so the view back
            // from full screen must sit in the first cell again.
            FloorPlan.Drag(session, new Vector3(1680f, 865f, 0f), new Vector3(1840f, 955f, 0f));

            // the slice's box over the middle half of the front view, beside the ceiling's, which the top view always clips
            Camera front = CameraManager.OrthFrontCamera;
            // A depth of 10 reaches from the front camera, 10 m in front of the origin, to the
            // plane z = 0.
            Vector3 At(float x, float y) => front.ViewportToWorldPoint(new Vector3(x, y, 10f));
            Assert.True(Shader.IsKeywordEnabled("_CLIP3D"));
            // Contains rather than Single, since the top view adds the ceiling's box beside the
            // slice's. Viewport 0.3 and 0.7 lie within the middle half of the view, while 0.2 and
            // 0.8 lie outside it.
            Assert.Contains(Views.ClipBoxes(), box => Views.Inside(box, At(0.3f, 0.3f)) && Views.Inside(box, At(0.7f, 0.7f)) && !Views.Inside(box, At(0.2f, 0.5f)) && !Views.Inside(box, At(0.5f, 0.8f)));
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }
    }
}
