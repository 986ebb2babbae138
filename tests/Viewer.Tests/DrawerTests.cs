/*
 * Exercises the Drawer's two kinds of marks in one scene: a point placed in the world must land on
 * that point's screen projection and register as hovered UI, and polylines are created, redrawn
 * and destroyed through integer ids. The ref overloads write the new id back to the caller, so a
 * later call with the same variable updates that line in place.
 */
using System.Collections.Generic;
using System.Linq;
using DordaTra;
using UnityEngine;
using Xunit;

namespace Viewer.Tests
{
    /// <summary>The Drawer of ViewerHost's scene: points that follow the world and report hovering, polylines by id.</summary>
    [Collection(ViewerSession.Collection)]
    public class DrawerTests
    {
        [Fact]
        public void PointsFollowTheirWorldPositionInTheirColour_PolylinesAreDrawnUpdatedAndRemovedById()
        {
            using var session = new ViewerSession();
            var point = Drawer.DrawPoint();
            point.SetColor(Color.red);
            point.SetPosition(new Vector3(-4f, 1f, -2f));
            point.SetTip("Level 1");
            // Above the point, looking straight down, so the point is in view.
            CameraManager.MainCameraControl.SetPositionRotation(new Vector3(-4f, 5f, -2.5f), Quaternion.AngleAxis(90f, Vector3.right));
            session.Frames(1);
            // The point sits at the screen projection of its world position once a frame has run.
            Assert.Equal((Vector3)CameraManager.WorldToScreenPoint(new Vector3(-4f, 1f, -2f)), point.transform.position);
            Assert.Equal(Color.red, ViewerSession.Find<UnityEngine.UI.Image>("Canvas/Drawer/m_pointsContainer/m_pointPrefab(Clone)/m_icon").color);
            session.Hover(point);
            Assert.True(UIManager.TryGetCurrentHoverUI(out var hovered) && hovered == point.rectTransform);

            var square = new List<Vector3> { Vector3.zero, Vector3.right, new Vector3(1f, 0f, 1f), Vector3.forward };
            int dashed = Drawer.DrawPolyline(square, true, Color.green);
            int solid = -1;
            // Starting from -1, this call stores a fresh id in solid.
            Drawer.DrawPolyline(ref solid, square.Take(2).ToList(), false, Color.black);
            // The same id redraws that line with three points; with no colour given it stays
            // black.
            Drawer.DrawPolyline(ref solid, square.Take(3).ToList(), false);
            var dashedLine = ViewerSession.Find<LineRenderer>("Canvas/Drawer/m_dashLineRenderPrefab(Clone)");
            var solidLine = ViewerSession.Find<LineRenderer>("Canvas/Drawer/m_solidLineRenderPrefab(Clone)");
            // Ids are handed out in the order of the calls: dashed first, then solid.
            Assert.Equal((9999, 10000), (dashed, solid));
            Assert.Equal((4, true, Color.green), (dashedLine.positionCount, dashedLine.loop, dashedLine.startColor));
            Assert.Equal((3, false, Color.black), (solidLine.positionCount, solidLine.loop, solidLine.endColor));
            Assert.Equal(new Vector3(1f, 0f, 1f), solidLine.GetPosition(2));

            // The ref overload also resets the caller's id to -1.
            Drawer.Destroy(ref solid);
            session.Frames(1);
            Assert.Equal(-1, solid);
            // The renderer is gone after a frame, so Unity's overloaded == reports it as null.
            Assert.True(solidLine == null);
            Assert.True(Drawer.Exist(dashed) && dashedLine != null);
            Drawer.Destroy(dashed);
            session.Frames(1);
            Assert.False(Drawer.Exist(dashed));
            Assert.True(dashedLine == null);
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }
    }
}
