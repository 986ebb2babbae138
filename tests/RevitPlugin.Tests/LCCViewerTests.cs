using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using DordaTra;
using Newtonsoft.Json;
using Xunit;

namespace RevitPlugin.Tests
{
    [Collection(AddinSession.Name)]
    public class LCCViewerTests
    {
        private readonly AddinSession m_session;

        public LCCViewerTests(AddinSession session)
        {
            m_session = session;
        }

        // The Viewer button starts the viewer program at the add-in's path with the culture and the add-in's port; the
        // button is enabled only while it is not running or starting and an LCC is loaded. On Linux the process has no
        // main window, so the user32 placement and OnLCCViewerVisibilityChanged(true) are never reached.
        [Fact]
        public void ViewerCommandStartsTheViewerWhoseExitAndShutdownEndIt()
        {
            m_session.Idle();
            // Enabled at the start: the session has an LCC loaded and no viewer running.
            Assert.True(m_session.ViewerButton.Enabled);

            // The arguments carry the culture and the add-in's UDP port.
            Assert.Equal("-lang en-US -revitUDPPort " + RevitNetworking.Instance.UDPPort, m_session.LaunchViewer());
            Assert.True(LCCViewer.IsRunning);
            m_session.Idle();
            // The button state is updated on idle, so it turns disabled only after this idle.
            Assert.False(m_session.ViewerButton.Enabled);

            // the viewer's exit (a thread-pool callback) updates the button and raises OnLCCViewerVisibilityChanged(false)
            Assert.True(m_session.CloseViewer());
            Assert.False(LCCViewer.IsRunning);
            // No idle is needed here, because the exit callback updates the button itself.
            Assert.True(m_session.ViewerButton.Enabled);

            // Revit's shutdown kills it: OnExit and then the exit callback report it hidden
            m_session.LaunchViewer();
            m_session.Viewer.OnExit();
            // Two hidden reports, one from OnExit and one from the exit callback; each gets up to
            // 5 s, since the callback runs on the thread pool.
            Assert.True(m_session.Visibility.TryTake(out bool visible, 5000) && !visible);
            Assert.True(m_session.Visibility.TryTake(out visible, 5000) && !visible);
            Assert.False(LCCViewer.IsRunning);
        }

        // The viewer's CameraData turns the active 3D view; while syncing, a change of the Revit view goes back to it.
        [Fact]
        public void ViewerCameraTurnsTheActive3DViewAndRevitViewChangesGoBack()
        {
            View3D view = m_session.View;
            m_session.Document.ActiveView = view;
            m_session.LaunchViewer();
            // This socket sends as the viewer; its port goes in UDPPort so the replies reach it.
            using var viewer = AddinSession.NewViewerSocket();
            var start = new ViewerData { UDPPort = AddinSession.PortOf(viewer) };
            start.AddEvent(new CameraData
            {
                State = ECameraSyncState.Start,
                Position = new List<float> { 1, 1.5f, 2 },
                ForwardTarget = new List<float> { 1, 1.5f, 3 },
                UpTarget = new List<float> { 1, 2.5f, 2 },
            });
            AddinSession.Send(viewer, ENetworkDataType.ViewerData, JsonConvert.SerializeObject(start));
            m_session.Idle(m_session.NextViewerData());

            // Unity (x, y, z) is Revit (-x, -z, y): the viewer looks along Revit's -Y with Z up
            XYZ eye = Util.UnityToInternalCoordinate(1, 1.5, 2);
            ViewOrientation3D orientation = view.GetOrientation();
            Assert.True(view.IsPerspective);
            Assert.True(orientation.EyePosition.DistanceTo(eye) < 1e-9);
            Assert.True(orientation.ForwardDirection.DistanceTo(-XYZ.BasisY) < 1e-9);
            Assert.True(orientation.UpDirection.DistanceTo(XYZ.BasisZ) < 1e-9);
            // zoomed to the rectangle of a 60 degree field on the near clip plane
            IList<XYZ> corners = m_session.UIDocument.GetOpenUIViews().Single(v => v.ViewId == view.Id).GetZoomCorners();
            double near = view.get_Parameter(BuiltInParameter.VIEWER_BOUND_OFFSET_NEAR).AsDouble();
            XYZ centre = (corners[0] + corners[1]) / 2;
            Assert.True(centre.DistanceTo(eye - XYZ.BasisY * near) < 1e-9);
            // Half of the 60 degree field: atan(half height / near) must be 30 degrees.
            Assert.Equal(30, Math.Atan((corners[0] - centre).DotProduct(XYZ.BasisZ) / near) * 180 / Math.PI, 9);

            // the user moves the Revit view up by a foot
            view.SetOrientation(new ViewOrientation3D(eye + XYZ.BasisZ, XYZ.BasisZ, -XYZ.BasisY));
            string back = m_session.ReceiveWhileIdling(viewer, ENetworkDataType.RevitPluginData, json => json.Contains("\"EventType\":2002"));
            var camera = Assert.IsType<CameraData>(Assert.Single(JsonConvert.DeserializeObject<RevitPluginData>(back).GetEvents()));
            Assert.Equal(ECameraSyncState.Syncing, camera.State);
            // One foot up is 0.3048 m, and Revit Z is Unity y, so y becomes 1.5 + 0.3048 = 1.8048.
            Assert.True(new XYZ(camera.Position[0], camera.Position[1], camera.Position[2]).DistanceTo(new XYZ(1, 1.8048, 2)) < 1e-4);

            // End: the viewer's last camera is applied and Revit's view changes stay in Revit
            var end = new ViewerData { UDPPort = AddinSession.PortOf(viewer) };
            end.AddEvent(new CameraData { State = ECameraSyncState.End, Position = new List<float> { 1, 1.5f, 2 },
                ForwardTarget = new List<float> { 2, 1.5f, 2 }, UpTarget = new List<float> { 1, 2.5f, 2 } });
            AddinSession.Send(viewer, ENetworkDataType.ViewerData, JsonConvert.SerializeObject(end));
            m_session.Idle(m_session.NextViewerData());
            // Forward toward (2, 1.5, 2) is Unity +x, so Revit -X.
            Assert.True(view.GetOrientation().ForwardDirection.DistanceTo(-XYZ.BasisX) < 1e-9);
            view.SetOrientation(new ViewOrientation3D(eye, XYZ.BasisZ, -XYZ.BasisY));
            m_session.Idle();
            m_session.Idle();
            System.Threading.Thread.Sleep(100);
            // After End nothing may be sent: two idles and 100 ms give any send time to arrive,
            // and the socket must still hold no bytes.
            Assert.Equal(0, viewer.Available);

            Assert.True(m_session.CloseViewer());
        }
    }
}
