/*
 * Tests of the viewer's wall panel, each with its own ViewerSession: load a scan, open the panel
 * from the toolbar, have the add-in send levels and wall types, pick dropdown options, then check
 * the panel's status text, its three button states and the single DrawingWalls event sent back.
 * The helpers build scene paths from the panel's root and find UI objects through ViewerSession.
 * The tests follow a fixed order: AI files are written before the scan loads, and wall data is
 * sent before any level or type is chosen.
 */
using System.Collections.Generic;
using System.Linq;
using DordaTra;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Viewer.Tests
{
    /// <summary>
    /// The walls panel through ViewerHost's scene: Revit's levels and wall types in its dropdowns, its status, the walls
    /// drawn by hand on the scan, by the AI and on the floor plan, each sent to the add-in as DrawingWalls.
    /// </summary>
    [Collection(ViewerSession.Collection)]
    public class WallPanelTests
    {
        /// <summary>
        /// Root path of the panel in the scene; the button, text and dropdown lookups are built on
        /// it.
        /// </summary>
        const string Panel = "Canvas/ModelingTools/m_wallPanel";

        /// <summary>
        /// Buttons are looked up by a path relative to the panel, which can go deeper, as in
        /// "m_bottomOffset/Plus".
        /// </summary>
        static Button PanelButton(string name) => ViewerSession.Find<Button>(Panel + "/" + name);
        static string Information() => ViewerSession.Find<Text>(Panel + "/m_information").text;
        /// <summary>
        /// Returns the enabled states in the order draw, AI, canvas, so one assert can check all
        /// three, for example (false, true, true) when the AI and canvas buttons work but hand
        /// drawing does not.
        /// </summary>
        static (bool, bool, bool) DrawAICanvas() => (PanelButton("m_drawButton").interactable, PanelButton("m_aiButton").interactable, PanelButton("m_canvasButton").interactable);
        /// <summary>
        /// The corners now placed in the drawer; their count is what the right-click, undo and redo
        /// steps are checked against.
        /// </summary>
        static PointSymble[] Corners() => ViewerSession.Find<Transform>("Canvas/Drawer/m_pointsContainer").GetComponentsInChildren<PointSymble>();

        [Fact]
        public void StatusFollowsTheChoices_LevelMissing_TopNotAboveBottom_TypeMissing_OK()
        {
            using var session = new ViewerSession();
            session.LoadScan();
            OpenPanel(session, "m_wallCommand");
            // Before any wall data arrives, the status asks for two levels and all three buttons
            // are off.
            Assert.Equal("<color=red>Select two levels to create wall.</color>", Information());
            Assert.Equal((false, false, false), DrawAICanvas());

            SendWallData(session);
            Assert.Equal(new[] { "Level 1", "Level 2" }, ViewerSession.Find<Dropdown>(Panel + "/m_upLevels").options.Select(o => o.text));
            Assert.Equal(new[] { "None", "Partition 30", "Generic 200", "Generic 100" }, ViewerSession.Find<Dropdown>(Panel + "/m_wallTypes").options.Select(o => o.text));
            // both dropdowns start on Level 1
            Choose(session, Panel + "/m_wallTypes", 2);
            // Both dropdowns are still on Level 1, so choosing a type reports the top-not-above
            // error; the AI and canvas buttons are already on while drawing stays off.
            Assert.Equal("<color=red>The top level must be above the bottom level</color>", Information());
            Assert.Equal((false, true, true), DrawAICanvas());
            Choose(session, Panel + "/m_upLevels", 1);
            // Option 0 is "None", so the status falls back to the three-step instructions.
            Choose(session, Panel + "/m_wallTypes", 0);
            Assert.Equal("1. Choose the bottom and top levels\r\n2. Choose a wall type\r\n3. Draw the walls, or let the AI draw them", Information());
            Assert.Equal((false, true, true), DrawAICanvas());
            // Index 2 is Generic 200; with Level 1 below Level 2 everything is valid and drawing
            // is enabled.
            Choose(session, Panel + "/m_wallTypes", 2);
            Assert.Equal("Type: Generic 200\nFamily: Basic Wall\nThickness: 200mm", Information());
            Assert.Equal((true, true, true), DrawAICanvas());
            // FrameDriver counts exceptions raised while frames run; zero means none occurred.
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }

        [Fact]
        public void DrawnByHand_LeftClickAddsACorner_RightClickRemovesOne_UndoRedo_FinishSendsCornersLevelsTypeLoopOffsets()
        {
            using var session = new ViewerSession();
            session.LoadScan();
            OpenPanel(session, "m_wallCommand");
            SendWallData(session);
            Choose(session, Panel + "/m_upLevels", 1);
            Choose(session, Panel + "/m_wallTypes", 2);
            // Two Plus clicks and one Minus lead to the BottomOffset 200 and TopOffset -100
            // asserted below.
            session.Click(PanelButton("m_bottomOffset/Plus"));
            session.Click(PanelButton("m_bottomOffset/Plus"));
            session.Click(PanelButton("m_topOffset/Minus"));
            // Looking straight down lets the world points below be projected to screen points on
            // the scan.
            LevelPanelTests.LookDownOnTheScan();

            session.Click(PanelButton("m_drawButton"));
            var corners = new[] { new Vector3(-2f, 1f, -1f), new Vector3(-7f, 1f, -1f), new Vector3(-7f, 1f, -2f) };
            foreach (var corner in corners)
            {
                // Each corner is clicked at its screen projection; y is 1, the height of Level 1.
                session.ClickAt(CameraManager.WorldToScreenPoint(corner));
            }
            Assert.Equal(new[] { "Corner 1", "Corner 2", "Corner 3" }, Corners().Select(c => c.GetComponentsInChildren<Text>().Single().text));
            // The right click on the second corner is split into move, press and release, each
            // followed by a frame of its own.
            FrameDriver.SetMousePosition(CameraManager.WorldToScreenPoint(Corners()[1].WorldPosition));
            session.Frames(1);
            FrameDriver.PressMouseButton(1);
            session.Frames(1);
            FrameDriver.ReleaseMouseButton(1);
            session.Frames(1);
            Assert.Equal(2, Corners().Length);
            // Undo brings the removed corner back and redo removes it again; the last undo
            // restores all three corners before Finish.
            var undo = ViewerSession.Find<Button>("Canvas/ModelingTools/m_undoCommand/m_button");
            session.Click(undo);
            Assert.Equal(3, Corners().Length);
            session.Click(ViewerSession.Find<Button>("Canvas/ModelingTools/m_redoCommand/m_button"));
            Assert.Equal(2, Corners().Length);
            session.Click(undo);
            session.Click(ViewerSession.Find<Button>("Canvas/ModelingTools/m_drawingStateCommands/FinishCommand"));

            var walls = Assert.IsType<ViewerEvent.DrawingWallsData>(Assert.Single(session.ReceiveViewerEvents()));
            // The ids follow the dropdown choices: levels 1 and 2, type 12 for Generic 200.
            Assert.Equal((1L, 2L, 12L, true, 200, -100, false), (walls.BottomLevelId, walls.TopLevelId, walls.WallTypeId, walls.CloseWall, walls.BottomOffset, walls.TopOffset, walls.AIDrawing));
            // Positions is a flat list of x, y, z triples, so three corners give 9 floats.
            Assert.Equal(9, walls.Positions.Count);
            for (int i = 0; i < 3; i++)
            {
                // Each sent triple must lie within 0.3 of the world point that was clicked.
                Assert.True(Vector3.Distance(corners[i], new Vector3(walls.Positions[3 * i], walls.Positions[3 * i + 1], walls.Positions[3 * i + 2])) < 0.3f);
            }
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }

        [Fact]
        public void AI_SendsTheFiguresWallLinesAsSegmentPairs_WithTheThinnestTypeOfAtLeast50mm()
        {
            using var session = new ViewerSession();
            WriteAIFigure(session);
            session.LoadScan();
            OpenPanel(session, "m_wallCommand");
            SendWallData(session);
            Choose(session, Panel + "/m_upLevels", 1);
            Choose(session, Panel + "/m_wallTypes", 2);
            // Frames run until the editing canvas has built a non-empty figure from the AI files.
            Assert.True(session.RunUntil(() => UIEditingCanvas.Figure?.IsEmpty() == false));

            session.Click(PanelButton("m_aiButton"));
            var walls = Assert.IsType<ViewerEvent.DrawingWallsData>(Assert.Single(session.ReceiveViewerEvents()));
            // Type 13 (Generic 100) is sent although Generic 200 was chosen: it is the thinnest
            // type of at least 50 mm, so Partition 30 is skipped.
            Assert.Equal((1L, 2L, 13L, false, true), (walls.BottomLevelId, walls.TopLevelId, walls.WallTypeId, walls.CloseWall, walls.AIDrawing));
            // the AI lines from LCC (1, 1) to (5, 1) and on to (5, 4), on the ground
            Assert.Equal(new[] { "-1 0 -1 / -5 0 -1", "-5 0 -1 / -5 0 -4" }, Segments(walls.Positions));
            // After sending, the panel is hidden.
            Assert.False(ViewerSession.Find<UIPanel>(Panel).Visible);
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }

        [Fact]
        public void Canvas_OpensTheTopViewOnTheFiguresWalls_FinishSendsThem()
        {
            using var session = new ViewerSession();
            WriteAIFigure(session);
            session.LoadScan();
            OpenPanel(session, "m_wallCommand");
            SendWallData(session);
            Choose(session, Panel + "/m_upLevels", 1);
            Assert.True(session.RunUntil(() => UIEditingCanvas.Figure?.IsEmpty() == false));

            // The canvas button switches to a full-screen orthographic top view with editable
            // points.
            session.Click(PanelButton("m_canvasButton"));
            Assert.Equal(ECameraType.TopCameraOrth, CameraManager.CurrentMainViewType);
            Assert.True(CameraManager.TopView.isFullScreen);
            Assert.True(DordaTra.SimpleDrawer.Point.Editable);
            Assert.Equal("Edit the walls on the floor plan", ViewerSession.Find<Text>("Canvas/ModelingTools/m_modelingTip").text);

            session.Click(ViewerSession.Find<Button>("Canvas/ModelingTools/m_drawingStateCommands/FinishCommand"));
            var walls = Assert.IsType<ViewerEvent.DrawingWallsData>(Assert.Single(session.ReceiveViewerEvents()));
            // The figure's two AI lines come back as two segments.
            Assert.Equal(2, Segments(walls.Positions).Length);
            Assert.True(walls.AIDrawing);
            // Finish returns the main view to the perspective camera.
            Assert.Equal(ECameraType.MainCameraPerspective, CameraManager.CurrentMainViewType);
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }

        /// <summary>
        /// AI data beside the scan (LCC-local, z up): heights 0 and 3, wall lines from (1, 1) to (5, 1) and on to (5, 4),
        /// a 1 m x 2 m door at (2, 1, 1) and a 1.2 m x 1 m window at (5, 3, 1.5), both along x.
        /// </summary>
        internal static void WriteAIFigure(ViewerSession session)
        {
            // Ground and ceiling heights, 0 and 3.
            session.WriteAIFile("limit_z.json", "{\"z_ground\":0,\"z_ceiling\":3}");
            // Two lines that share the end (5, 1, 0).
            session.WriteAIFile("line_result_list.json", "[{\"color\":[255,0,0],\"line_from\":[1,1,0],\"line_to\":[5,1,0]},{\"color\":[255,0,0],\"line_from\":[5,1,0],\"line_to\":[5,4,0]}]");
            // Identity rotations keep both objects along x; Extend holds each object's sizes.
            session.WriteAIFile("window_door_candidate_list.json", "{\"objects\":[{\"ClassName\":\"door\",\"Position\":[2,1,1],\"Rotation\":[0,0,0,1],\"Extend\":[1,0.2,2]}," +
                "{\"ClassName\":\"window\",\"Position\":[5,3,1.5],\"Rotation\":[0,0,0,1],\"Extend\":[1.2,0.2,1]}]}");
        }

        /// <summary>The toolbar's modeling tools, then one of their commands.</summary>
        internal static void OpenPanel(ViewerSession session, string command)
        {
            // The modeling tools are opened first, then the command inside them.
            session.Click(ViewerSession.Find<Button>("Canvas/m_toolBar/ModelingToolsToggleCommand/m_button"));
            session.Click(ViewerSession.Find<Button>("Canvas/ModelingTools/" + command + "/m_button"));
        }

        /// <summary>A dropdown's option chosen from its list.</summary>
        internal static void Choose(ViewerSession session, string dropdown, int option)
        {
            // The value is set directly, and one frame lets the viewer react to the change.
            ViewerSession.Find<Dropdown>(dropdown).value = option;
            session.Frames(1);
        }

        /// <summary>The add-in sends the project's levels (1 m and 4 m) and wall types; frames run until the viewer has them.</summary>
        static void SendWallData(ViewerSession session)
        {
            var data = session.PluginData();
            // Heights of 1 and 4 put Level 2 above Level 1, which makes the top-and-bottom check
            // pass once Level 2 is the top.
            data.Levels = new List<LevelData> { new LevelData { Id = 1, Name = "Level 1", y = 1f }, new LevelData { Id = 2, Name = "Level 2", y = 4f } };
            data.WallTypes = new List<WallTypeData>
            {
                new WallTypeData { Id = 11, Name = "Partition 30", Family = "Basic Wall", Thiness = 30 },
                new WallTypeData { Id = 12, Name = "Generic 200", Family = "Basic Wall", Thiness = 200 },
                new WallTypeData { Id = 13, Name = "Generic 100", Family = "Basic Wall", Thiness = 100 },
            };
            session.AddIn.Send(data);
            // Waits until all three wall types have reached Main, then runs one more frame before
            // returning.
            Assert.True(session.RunUntil(() => Main.RevitPlugnData?.WallTypes?.Count == 3));
            session.Frames(1);
        }

        /// <summary>Each segment (six numbers) as its two ends rounded to 0.1, in order.</summary>
        static string[] Segments(List<float> positions)
        {
            // Rounds each of the three floats starting at i to 0.1; adding 0f turns a negative
            // zero into positive zero, so -0.04 prints as "0" and not "-0".
            string End(int i) => string.Join(" ", positions.Skip(i).Take(3).Select(v => (System.MathF.Round(v * 10f) / 10f + 0f).ToString(System.Globalization.CultureInfo.InvariantCulture)));
            // One string per six floats; the two ends are sorted within each segment, and the
            // segments are sorted too, so neither direction nor order matters, giving for example
            // "-5 0 -1 / -5 0 -4".
            return Enumerable.Range(0, positions.Count / 6)
                .Select(s => new[] { End(6 * s), End(6 * s + 3) }.OrderBy(e => e, System.StringComparer.Ordinal))
                .Select(ends => string.Join(" / ", ends))
                .OrderBy(s => s, System.StringComparer.Ordinal).ToArray();
        }
    }
}
