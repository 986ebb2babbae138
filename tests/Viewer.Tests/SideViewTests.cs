using DordaTra;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Viewer.Tests.FloorPlan;

namespace Viewer.Tests
{
    /// <summary>
    /// The free side view of a door or window, opened from the figure's context menu in ViewerHost's scene: its camera
    /// faces the window, and dragging the edges of the window's outline in its image resizes the window.
    /// </summary>
    [Collection(ViewerSession.Collection)]
    public class SideViewTests
    {
        [Fact]
        public void SideViewOfAWindow_FacesIt_DraggedEdgesChangeItsHeightSillAndWidth_EachOneUndoStep()
        {
            using var session = new ViewerSession();
            // a window 1.2 m wide, 1 m high, its sill at 1 m, in the north wall
            WriteAI(session, new[] { Wall(-4f, 3f, 2f, 3f) }, Box("window", 0.5f, 1.5f, 3f, 1.2f, 0.2f, 1f));
            session.LoadScan();
            OpenCanvas(session, "m_windowPanel");
            var menu = RightClick(session, Pixel(0.5f, 3f));
            Assert.False(menu.InsertPointButton.gameObject.activeSelf);
            session.Click(menu.SideViewButton);

            var sideView = UIPanel.GetPanel<UIEditingCanvas>().FreeSideView;
            Assert.Equal((ECameraType.FreeSideCameraOrth, true, "Window"), (CameraManager.CurrentMainViewType, sideView.Visible, ViewerSession.Find<Text>("Canvas/CameraManager/m_aiDataEditor/m_freeSideView/m_tittle").text));
            // 2 m in front of the window's middle, looking at it
            Views.Near(new Vector3(0.5f, 1.5f, 1f), sideView.Camera.transform.position);
            Views.Near(Vector3.forward, sideView.Camera.transform.forward);

            // the top edge up to 2.3 m, the bottom edge (the sill) down to 0.8 m, the right edge out to x 1.4
            Drag(session, Image(sideView, 0.5f, 2f), Image(sideView, 0.5f, 2.3f));
            // The top edge moves from 2 to 2.3 and the sill stays at 1. Height becomes 1.3 and
            // mid-height becomes 1.65.
            Assert.Equal("0.5,3 1.65 1.2 1.3", Describe(UIEditingCanvas.Figure.GetAllWindows()[0]));
            Drag(session, Image(sideView, 0.5f, 1f), Image(sideView, 0.5f, 0.8f));
            // The sill moves from 1 to 0.8 and the top stays at 2.3. Height becomes 1.5 and
            // mid-height becomes (0.8 + 2.3) / 2 = 1.55.
            Assert.Equal("0.5,3 1.55 1.2 1.5", Describe(UIEditingCanvas.Figure.GetAllWindows()[0]));
            // The right edge sits at 0.5 + 0.6 = 1.1 and is grabbed at the new mid-height. Moving
            // it to 1.4 with the left edge held at -0.1 gives width 1.5 and middle 0.65.
            Drag(session, Image(sideView, 1.1f, 1.55f), Image(sideView, 1.4f, 1.55f));
            Assert.Equal("0.65,3 1.55 1.5 1.5", Describe(UIEditingCanvas.Figure.GetAllWindows()[0]));

            var undo = ViewerSession.Find<Button>("Canvas/ModelingTools/m_undoCommand/m_button");
            // Each drag is its own undo step. One undo brings back the width only, and two more
            // bring back the sill and then the top.
            session.Click(undo);
            Assert.Equal("0.5,3 1.55 1.2 1.5", Describe(UIEditingCanvas.Figure.GetAllWindows()[0]));
            session.Click(undo);
            session.Click(undo);
            Assert.Equal("0.5,3 1.5 1.2 1", Describe(UIEditingCanvas.Figure.GetAllWindows()[0]));

            session.Click(ViewerSession.Find<Button>("Canvas/CameraManager/m_aiDataEditor/m_freeSideView/m_closeButton"));
            // Closing the side view returns the main view to the orthographic top view.
            Assert.Equal((ECameraType.TopCameraOrth, false), (CameraManager.CurrentMainViewType, sideView.Visible));
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }

        // the pixel of the side view's image showing the point (x, y) of the north wall's plane
        static Vector3 Image(UIFreeSideView sideView, float x, float y)
        {
            // The side view's plane is the wall at world z 3, with x along the wall and y as
            // height.
            Vector3 viewport = sideView.Camera.WorldToViewportPoint(new Vector3(x, y, 3f));
            var image = (RectTransform)ViewerSession.Find<RawImage>("Canvas/CameraManager/m_aiDataEditor/m_freeSideView/m_renderImage").transform;
            Rect area = image.rect;
            // The viewport fractions 0..1 are laid over the image's rect from its lower-left
            // corner, then taken to world space for the pointer.
            return image.localToWorldMatrix.MultiplyPoint(new Vector3(area.x + area.width * viewport.x, area.y + area.height * viewport.y, 0f));
        }
    }
}
