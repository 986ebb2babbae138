/*
 * Each test opens its own ViewerSession, usually loads the test scan, and runs frames until the
 * viewer reaches a state. It then checks that state through scene objects found by path, shader
 * keywords, Main's static members and the add-in's socket. Most tests end by checking that
 * FrameDriver counted no exceptions during the frames. The two properties below look their objects
 * up on every read, so each read finds the object in the scene of the session that is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DordaTra;
using DordaTra.AIInteract;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Viewer.Tests
{
    /// <summary>
    /// The viewer's link with the add-in, the scan Revit names, its views, clip boxes, picking, status and hover tips,
    /// through ViewerHost's scene in the test process.
    /// </summary>
    [Collection(ViewerSession.Collection)]
    public class ViewerLinkTests
    {
        static Image NetworkIcon => ViewerSession.Find<Image>("Canvas/NetworkMonitor/m_icon");
        static Text HoverTip => ViewerSession.Find<Text>("Canvas/m_hoverTip");

        [Fact]
        public void AddInThatStopsAnsweringPings_ViewerCountsItselfDisconnectedFiveSecondsLater_AndConnectedAgainOnAPong()
        {
            using var session = new ViewerSession();
            session.LoadScan();
            // The first Ping shows the viewer's link monitor is running; TryTake removes it from
            // Received so later checks start clean.
            Assert.True(session.RunUntil(() => session.AddIn.TryTake(ENetworkDataType.Ping, out _)));
            // Poll still records each Ping from now on but sends no Pong back.
            session.AddIn.AnswerPings = false;
            // The last Pong went out at about this moment; the range below allows for the ping
            // interval and frame timing around the five seconds.
            var lastPong = DateTime.Now;

            Assert.True(session.RunUntil(() => NetworkIcon.color == Color.red, TimeSpan.FromSeconds(10)));
            Assert.InRange((DateTime.Now - lastPong).TotalSeconds, 4.5, 7);
            session.Hover(NetworkIcon);
            // The tip ends in -DN here, where the connected tip in HoverTips ends in -CN.
            Assert.Equal("LCC Model-Viewer-DN", HoverTip.text);

            session.AddIn.AnswerPings = true;
            // With pings answered again, the next Pong turns the icon green within 3 s.
            Assert.True(session.RunUntil(() => NetworkIcon.color == Color.green, TimeSpan.FromSeconds(3)));
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }

        [Fact]
        public void MainEnabledAgain_StartsItsNetworkingAnew()
        {
            using var session = new ViewerSession();
            var main = ViewerSession.Find<Main>("Main");
            // The constructor left the viewer's Init ViewerData in Received, so this takes that
            // first datagram and its port.
            int firstPort = session.ReceiveViewerData().UDPPort;

            // Disabling and enabling Main stops its networking and starts it again on a new
            // socket.
            main.enabled = false;
            main.enabled = true;
            // Set again, as the session's constructor does after building the scene, so the
            // restarted networking sends to the add-in.
            ViewerNetworking.Instance.RemoteUDPPort = session.AddIn.Port;
            var init = session.ReceiveViewerData();

            Assert.Contains(RemoteDataUpdateReason.Init, init.GetUpdateReasons());
            // A different port shows the restart opened a new socket instead of reusing the old
            // one.
            Assert.NotEqual(firstPort, init.UDPPort);
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }

        [Fact]
        public void EachPluginData_RefreshesThePanels_AndItsEventsReachOnRevitEventOnTheMainThread()
        {
            using var session = new ViewerSession();
            session.LoadScan();
            int refreshes = 0;
            var events = new List<(object Event, int Thread)>();
            // These handlers go on static events; ReloadStatics restores every static field at the
            // next session's start, so they do not reach later tests.
            Main.OnRevitPluginDataChanged += () => refreshes++;
            Main.OnRevitEvent += e => events.Add((e, Environment.CurrentManagedThreadId));

            // PluginData keeps the loaded scan's path; sending an empty path would make the viewer
            // quit.
            var data = session.PluginData();
            data.Levels = new List<LevelData> { new LevelData { Id = 7, Name = "Level 1", z = 3f } };
            data.AddEvent(new RevitEvent.RevitCommand { Command = RevitEvent.ERevitCommandType.Wall });
            data.AddEvent(new RevitEvent.OneClickRespond { Module = RevitEvent.ERevitCommandType.Wall, Status = -1, Message = "no wall type" });
            session.AddIn.Send(data);

            // Both events travel in one datagram, so the run waits until both have been delivered.
            Assert.True(session.RunUntil(() => events.Count == 2));
            // One datagram gives one refresh, whatever the number of events it carries.
            Assert.Equal(1, refreshes);
            Assert.Equal(RevitEvent.ERevitCommandType.Wall, Assert.IsType<RevitEvent.RevitCommand>(events[0].Event).Command);
            Assert.Equal("no wall type", Assert.IsType<RevitEvent.OneClickRespond>(events[1].Event).Message);
            // Every event came on the test's thread, which runs FrameDriver.Step, so they are
            // delivered during frames and not on the networking task.
            Assert.All(events, e => Assert.Equal(Environment.CurrentManagedThreadId, e.Thread));
            // the walls panel lists Revit's levels
            var bottomLevels = ViewerSession.Find<Dropdown>("Canvas/ModelingTools/m_wallPanel/m_bottomLevels");
            Assert.Equal(new[] { "Level 1" }, bottomLevels.options.Select(o => o.text));
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }

        [Fact]
        public void NewLCCPath_LoadsTheScanAndTheAIDataBesideIt_AnEmptyPathQuitsTheViewer()
        {
            using var session = new ViewerSession();
            // Written into the session folder before LoadScan, so the AI data is found beside the
            // scan when it loads.
            session.WriteAIFile("limit_z.json", "{\"z_ground\":0.5,\"z_ceiling\":3.2}");

            string scan = session.LoadScan();
            Assert.Equal(scan, Main.LCCPath);
            Assert.True(AIInteractManager.AIDataValid);
            Assert.Equal((0.5f, 3.2f), (AIInteractManager.HeightInfo.Ground, AIInteractManager.HeightInfo.Ceiling));

            var data = session.PluginData();
            // An empty LCCPath asks the viewer to quit, seen as FrameDriver.QuitRequested.
            data.LCCPath = "";
            session.AddIn.Send(data);
            Assert.True(session.RunUntil(() => FrameDriver.QuitRequested));
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }

        [Fact]
        public void ToolbarCommands_SwitchTheScanBetweenSplatsAndPointCloud_ShowingOnlyTheOtherMode()
        {
            using var session = new ViewerSession();
            session.LoadScan();
            session.Frames(1);
            var toSplats = UIManager.ToolBar.LCCEnableCommand;
            var toPoints = UIManager.ToolBar.PointCloudEnableCommand;
            // After loading, splats are shown: the button back to splats is hidden and the point
            // cloud button is visible.
            Assert.Equal((false, true), (toSplats.visible, toPoints.visible));

            session.Click(ViewerSession.Find<Button>("Canvas/m_toolBar/PointCloudEnableCommand/m_button"));
            Assert.True(Shader.IsKeywordEnabled("_LCCPOINTS"));
            Assert.Equal((true, false), (toSplats.visible, toPoints.visible));

            session.Click(ViewerSession.Find<Button>("Canvas/m_toolBar/LCCEnableCommand/m_button"));
            Assert.True(Shader.IsKeywordEnabled("_LCC3DGS"));
            Assert.False(Shader.IsKeywordEnabled("_LCCPOINTS"));
            Assert.Equal((false, true), (toSplats.visible, toPoints.visible));
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }

        [Fact]
        public void ClipBoxesOfEveryModule_ReachTheRendererAtMost128_NoneLeftEndsClipping()
        {
            using var session = new ViewerSession();
            session.LoadScan();
            var slicing = ViewerSession.Find<UIModelingTools>("Canvas/ModelingTools");
            var filter = ViewerSession.Find<UIFilterPanel>("Canvas/FilterPanel");
            // The inverse of a unit box's transform at (-5, 1, -5) with no rotation is passed, the
            // form SetClipBoxs takes here.
            Matrix4x4 box = Matrix4x4.TRS(new Vector3(-5f, 1f, -5f), Quaternion.identity, Vector3.one).inverse;

            // Each module keeps its own list: one box from the modeling tools plus two from the
            // filter make 3 in the renderer.
            Main.SetClipBoxs(slicing, box);
            Main.SetClipBoxs(filter, new List<Matrix4x4> { box, box });
            session.Frames(1);
            Assert.True(Shader.IsKeywordEnabled("_CLIP3D"));
            Assert.Equal(3, ClipBoxes());

            // 130 filter boxes plus 1 slicing box make 131, cut to 128 with the logged message.
            Main.SetClipBoxs(filter, Enumerable.Repeat(box, 130).ToList());
            session.Frames(1);
            Assert.Equal(128, ClipBoxes());
            Assert.Contains("too many clip matrixes!!", session.Log);

            // A null list clears a module's boxes; with none left the renderer switches from
            // _CLIP3D to _CNULL.
            Main.SetClipBoxs(slicing, null);
            Main.SetClipBoxs(filter, null);
            session.Frames(1);
            Assert.True(Shader.IsKeywordEnabled("_CNULL"));
            Assert.False(Shader.IsKeywordEnabled("_CLIP3D"));
        }

        // the boxes in the renderer's clip buffer (GPU state the engine stand-in keeps)
        static int ClipBoxes()
        {
            // Reads the renderer's private mainRenderParams by reflection and counts the
            // GraphicsBuffer bound as _cgeos.
            var renderParams = (RenderParams)typeof(RensaVia.Renderer).GetField("mainRenderParams", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Main.LCCRender);
            return ((GraphicsBuffer)renderParams.matProps.GetValue("_cgeos")).count;
        }

        [Fact]
        public void RayCastPicksTheScanUnderTheMouse_BoundsAreTheScansBox()
        {
            using var session = new ViewerSession();
            // Before any scan is loaded there are no bounds to report.
            Assert.False(Main.TryGetCurrentBounds(out _, out _));
            session.LoadScan();
            // the scan's splats lie at LCC (1..8, 1..4, 1): in the world (-1..-8, 1, -1..-4); look down on (-4, 1, -2)
            CameraManager.MainCameraControl.SetPositionRotation(new Vector3(-4f, 2.5f, -2f), Quaternion.AngleAxis(90f, Vector3.right));
            // The screen's middle casts the ray straight down onto (-4, 1, -2); the hit may be up
            // to 0.3 m off.
            FrameDriver.SetMousePosition(new Vector3(Screen.width / 2f, Screen.height / 2f, 0f));
            session.Frames(1);

            Assert.True(Main.RayCast(out Vector3 hit));
            Assert.True(Vector3.Distance(new Vector3(-4f, 1f, -2f), hit) < 0.3f, hit.ToString());
            Assert.True(Main.TryGetCurrentBounds(out Vector3 min, out Vector3 max));
            // The default LCC box (0,0,-1)..(10,10,3) maps as world (-x, z, -y): x -10..0, y
            // -1..3, z -10..0.
            Assert.True(min == new Vector3(-10f, -1f, -10f) && max == new Vector3(0f, 3f, 0f), $"{min} {max}");
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }

        [Fact]
        public void NetworkMonitor_IsGreenWhenConnectedWithAScanLoaded()
        {
            using var session = new ViewerSession();
            session.Frames(1);
            // Red even after the constructor received the viewer's Init, since no scan is loaded
            // yet.
            Assert.Equal(Color.red, NetworkIcon.color);
            session.LoadScan();
            Assert.True(session.RunUntil(() => NetworkIcon.color == Color.green));
        }

        [Fact]
        public void MessageBox_ShowsItsTitleOrTheDefaultOne_AndClosesAfterItsDuration()
        {
            using var session = new ViewerSession();
            var messageBox = ViewerSession.Find<UIMessageBox>("Canvas/m_messageBox");
            Text Label(string name) => ViewerSession.Find<Text>("Canvas/m_messageBox/" + name);

            // The 2 s duration appears on the close button as Close(2s).
            UIManager.ShowMessageBoxTip("Error", "no wall type", 2f);
            session.Frames(1);
            Assert.True(messageBox.Visible);
            Assert.Equal(("Error", "no wall type", "Close(2s)"), (Label("m_tittleLabel").text, Label("m_tipContent").text, Label("m_buttonLabel").text));
            // After 120 frames the box has closed by itself.
            session.Frames(120);
            Assert.False(messageBox.Visible);

            // This overload gives the default title Tip; with a negative duration the button reads
            // Close and the box is still open after 300 frames.
            UIManager.ShowMessageBoxTip("walls simplified", -1f);
            session.Frames(300);
            Assert.True(messageBox.Visible);
            Assert.Equal(("Tip", "walls simplified", "Close"), (Label("m_tittleLabel").text, Label("m_tipContent").text, Label("m_buttonLabel").text));
        }

        [Fact]
        public void HoverTips_ShowTheTipOfTheButtonUnderTheMouse_AndHideOnExit()
        {
            using var session = new ViewerSession();
            // Returns null when the tip is hidden, so a missing tip fails differently from a wrong
            // text.
            string Tip(string path)
            {
                session.Hover(ViewerSession.Find<RectTransform>(path));
                return HoverTip.gameObject.activeSelf ? HoverTip.text : null;
            }

            Assert.Equal("Reset camera", Tip("Canvas/m_toolBar/CameraResetCommand/m_button"));
            Assert.Equal("LCC Model-Viewer-CN", Tip("Canvas/NetworkMonitor/m_icon"));
            // Without AI data and without a scan, these two tips report what is missing.
            Assert.Equal("AI data missing", Tip("Canvas/m_toolBar/ModelingToolsToggleCommand/m_button"));
            Assert.Equal("LCC missing", Tip("Canvas/m_tittleBar"));

            session.WriteAIFile("limit_z.json", "{\"z_ground\":0,\"z_ceiling\":3}");
            string scan = session.LoadScan();
            // The limit_z.json written before loading makes the AI data valid, so the button's tip
            // changes.
            Assert.Equal("Modeling tools", Tip("Canvas/m_toolBar/ModelingToolsToggleCommand/m_button"));
            // Once loaded, the title bar's tip is the scan's meta.lcc path.
            Assert.Equal(scan, Tip("Canvas/m_tittleBar"));

            // Moving the mouse to a third of the screen's height leaves the title bar, and the tip
            // is expected to hide after one frame.
            FrameDriver.SetMousePosition(new Vector3(Screen.width / 2f, Screen.height / 3f, 0f));
            session.Frames(1);
            Assert.False(HoverTip.gameObject.activeSelf);
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }
    }
}
