/*
 * Tests the add-in's UDP link to the viewer, with a loopback socket from AddinSession playing the
 * viewer. AddinSession.Send sends a type number and then JSON. The add-in decodes each datagram on
 * its receiving side and queues ViewerData for NextViewerData, and its replies arrive only while
 * Idle pumps it. The tests cover decoding and answering, dropping datagrams from a non-loopback
 * sender, and passing unknown types undecoded to OnRawEventRecieved.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using DordaTra;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RevitPlugin.Tests
{
    [Collection(AddinSession.Name)]
    public class ViewerLinkTests
    {
        private readonly AddinSession m_session;

        public ViewerLinkTests(AddinSession session)
        {
            m_session = session;
        }

        // The add-in's link to the viewer, as MainApplication.OnStartup starts it and its CustomIdleHandler pumps it:
        // a socket on 127.0.0.1 plays the viewer.
        [Fact]
        public void ViewerDataIsDecodedHandedOverAndAnsweredOnTheViewersPort()
        {
            using var viewer = AddinSession.NewViewerSocket();
            // This port goes into the JSON's UDPPort. After the idle, RemoteUDPPort must equal it,
            // so the add-in's replies come back to this socket.
            int viewerPort = AddinSession.PortOf(viewer);

            // viewer -> Revit: int 2 (ViewerData), then the JSON; UpdateReason 66 = Init | DrawingWalls
            string walls = "{\"Positions\":[0.0,0.0,0.0,1.0,0.0,0.0],\"WallTypeId\":5,\"BottomLevelId\":1,\"TopLevelId\":2,"
                + "\"BottomOffset\":0,\"TopOffset\":0,\"CloseWall\":false,\"AIDrawing\":false}";
            // Detail carries the wall JSON as an escaped string, not as a nested object; event
            // type 1004 must decode to DrawingWallsData.
            string json = "{\"Drawings\":null,\"Events\":[{\"EventType\":1004,\"Detail\":" + JsonConvert.ToString(walls) + "}],"
                + "\"AIEnabled\":false,\"UDPPort\":" + viewerPort + ",\"UpdateReason\":66}";
            AddinSession.Send(viewer, ENetworkDataType.ViewerData, json);
            ViewerData received = m_session.NextViewerData();
            var events = received.GetEvents();

            // the idle pump: the viewer's port, Init marks Revit_InitViewer, the sub-apps get the data (LevelCreator's
            // OnViewerInit resends the levels, DoorCreation's and WindowCreation's their types), then Updating sends
            m_session.Idle(received);

            var drawing = Assert.IsType<ViewerEvent.DrawingWallsData>(Assert.Single(events));
            Assert.Equal(new float[] { 0, 0, 0, 1, 0, 0 }, drawing.Positions.ToArray());
            Assert.Equal(5, drawing.WallTypeId);
            Assert.Equal(viewerPort, RevitNetworking.Instance.RemoteUDPPort);
            var pluginData = JObject.Parse(m_session.ReceiveWhileIdling(viewer, ENetworkDataType.RevitPluginData));
            Assert.Equal(RevitNetworking.Instance.UDPPort, (int)pluginData["UDPPort"]);
            // Each RemoteDataUpdateReason value is a bit index. ANDing with init lets other bits
            // set by Updating pass, while still requiring all four of these bits.
            uint init = (1u << (int)RemoteDataUpdateReason.Revit_InitViewer) | (1u << (int)RemoteDataUpdateReason.Revit_UpdateLevels)
                | (1u << (int)RemoteDataUpdateReason.Revit_UpdateDoorTypes) | (1u << (int)RemoteDataUpdateReason.Revit_UpdateWindowTypes);
            Assert.Equal(init, (uint)pluginData["UpdateReason"] & init);
            Assert.Contains(m_session.Level.Id.Value, pluginData["Levels"].Select(l => (long)l["Id"]));
            Assert.Equal("en-US", (string)pluginData["Language"]);

            // a Ping raises the add-in's external event; the next idle answers with a Pong
            AddinSession.Send(viewer, ENetworkDataType.Ping, "{\"Ticks\":1}");
            // Ticks must exceed the 1 that was sent, so the Pong carries a value of its own rather
            // than an echo.
            Assert.True((long)JObject.Parse(m_session.ReceiveWhileIdling(viewer, ENetworkDataType.Pong))["Ticks"] > 1);
        }

        [Fact]
        public void DatagramFromANonLoopbackSenderIsDropped()
        {
            // This takes the machine's first IPv4 address that is not loopback. First throws if
            // there is none, so the test needs such an interface.
            IPAddress outsideAddress = NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address)
                .First(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
            using var outside = new UdpClient(new IPEndPoint(outsideAddress, 0));
            using var viewer = AddinSession.NewViewerSocket();

            // sent first, it would be decoded first
            AddinSession.Send(outside, ENetworkDataType.ViewerData, "{\"UDPPort\":" + AddinSession.PortOf(outside) + "}");
            AddinSession.Send(viewer, ENetworkDataType.ViewerData, "{\"UDPPort\":" + AddinSession.PortOf(viewer) + "}");

            // Getting the viewer's port rather than the outside socket's port shows that the
            // earlier outside datagram never reached the ViewerData queue.
            Assert.Equal(AddinSession.PortOf(viewer), m_session.NextViewerData().UDPPort);
        }

        [Fact]
        public void DatagramOfAnUnknownTypeIsPassedOnUndecoded()
        {
            using var viewer = AddinSession.NewViewerSocket();
            // The blocking collection lets the test wait up to 5 seconds for the raw callback to
            // fire.
            var passed = new BlockingCollection<(int, string)>();
            UDPJsonEvents.OnRawEventRecievedDelegate onRaw = (type, content) => passed.Add((type, content));
            UDPJsonEvents.OnRawEventRecieved += onRaw;
            try
            {
                AddinSession.Send(viewer, (ENetworkDataType)99, "{\"Ticks\":1}");

                Assert.True(passed.TryTake(out (int, string) raw, 5000));
                Assert.Equal((99, "{\"Ticks\":1}"), raw);
                // Type 99 produces no ViewerData; the payload only reaches the raw event.
                Assert.Empty(m_session.Received);
            }
            finally
            {
                // Unsubscribing in finally stops this handler from collecting later tests'
                // datagrams even when an assert fails.
                UDPJsonEvents.OnRawEventRecieved -= onRaw;
            }
        }
    }
}
