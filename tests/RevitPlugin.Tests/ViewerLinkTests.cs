using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DordaTra;
using DordaTra.Resources;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RevitPlugin.Tests
{
    public class ViewerLinkTests
    {
        // The add-in's link to the viewer, as MainApplication.OnStartup starts it and its CustomIdleHandler pumps it:
        // a socket on 127.0.0.1 plays the viewer.
        [Fact]
        public void ViewerDataIsDecodedAndAnsweredOnTheViewersPort()
        {
            using var viewer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            viewer.Client.ReceiveTimeout = 5000;
            int viewerPort = ((IPEndPoint)viewer.Client.LocalEndPoint).Port;
            ViewerData received = null;
            using var arrived = new ManualResetEventSlim();
            Networking<RevitPluginData, ViewerData>.RemoteDataChanged += data =>
            {
                received = data;
                arrived.Set();
            };
            Strings.Culture = CultureInfo.CreateSpecificCulture("en-US");
            RevitNetworking.Start(ENetworkRole.Revit);
            RevitNetworking.LocalData.Language = Strings.Culture.Name;

            // viewer -> Revit: int 2 (ViewerData), then the JSON; UpdateReason 66 = Init | DrawingWalls
            string walls = "{\"Positions\":[0.0,0.0,0.0,1.0,0.0,0.0],\"WallTypeId\":5,\"BottomLevelId\":1,\"TopLevelId\":2,"
                + "\"BottomOffset\":0,\"TopOffset\":0,\"CloseWall\":false,\"AIDrawing\":false}";
            string json = "{\"Drawings\":null,\"Events\":[{\"EventType\":1004,\"Detail\":" + JsonConvert.ToString(walls) + "}],"
                + "\"AIEnabled\":false,\"UDPPort\":" + viewerPort + ",\"UpdateReason\":66}";
            byte[] datagram = BitConverter.GetBytes(2).Concat(Encoding.UTF8.GetBytes(json)).ToArray();
            viewer.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, RevitNetworking.Instance.UDPPort));
            Assert.True(arrived.Wait(5000), "the add-in got no ViewerData");

            // the idle pump: the viewer's port from its data, Init marks Revit_InitViewer, then Updating sends
            RevitNetworking.Instance.RemoteUDPPort = received.UDPPort;
            var events = received.GetEvents();
            if (received.GetUpdateReasons().Contains(RemoteDataUpdateReason.Init))
            {
                RevitNetworking.LocalData.MarkDirty(RemoteDataUpdateReason.Revit_InitViewer);
            }
            RevitNetworking.Instance.Updating();

            var drawing = Assert.IsType<ViewerEvent.DrawingWallsData>(Assert.Single(events));
            Assert.Equal(new float[] { 0, 0, 0, 1, 0, 0 }, drawing.Positions.ToArray());
            Assert.Equal(5, drawing.WallTypeId);
            IPEndPoint from = null;
            byte[] answer = viewer.Receive(ref from);
            Assert.Equal((int)ENetworkDataType.RevitPluginData, BitConverter.ToInt32(answer, 0));
            var pluginData = JObject.Parse(Encoding.UTF8.GetString(answer, 4, answer.Length - 4));
            Assert.Equal(RevitNetworking.Instance.UDPPort, (int)pluginData["UDPPort"]);
            Assert.Equal(1u << (int)RemoteDataUpdateReason.Revit_InitViewer, (uint)pluginData["UpdateReason"]);
            Assert.Equal("en-US", (string)pluginData["Language"]);
        }
    }
}
