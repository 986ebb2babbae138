/*
 * Tests that drive the viewer's levels panel through a ViewerSession, checking both the UI state
 * and the ViewerData events the session receives. Each test loads the scan, has the add-in send
 * levels with SendLevels, and opens the panel with OpenLevels, in that order. It then clicks,
 * hovers or types and reads the panel back. The tests share the ViewerSession collection, so xUnit
 * runs them one at a time against the same scene statics (CameraManager, FrameDriver, Main). Most
 * tests end by checking that FrameDriver.ExceptionCount is zero, so an exception thrown inside a
 * frame fails the test even when every other assert passes.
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
    /// The levels panel through ViewerHost's scene: Revit's levels listed, selected, marked, renamed, deleted, drawn,
    /// made from the AI data and set on the front view; each change reaches the add-in as a ViewerData event.
    /// </summary>
    [Collection(ViewerSession.Collection)]
    public class LevelPanelTests
    {
        /// <summary>
        /// Every lookup in these tests goes by scene path, so renaming or moving an object in the
        /// scene breaks the Find calls built on this prefix.
        /// </summary>
        const string Panel = "Canvas/ModelingTools/m_levelPanel";
        /// <summary>
        /// Level1 and Level2 share x and z and differ only in y (1 and 4), the height that the
        /// markers show and that the canvas test drags.
        /// </summary>
        static readonly LevelData Level1 = new LevelData { Id = 1, Name = "Level 1", x = -4f, y = 1f, z = -2f };
        static readonly LevelData Level2 = new LevelData { Id = 2, Name = "Level 2", x = -4f, y = 4f, z = -2f };

        /// <summary>
        /// Called anew after each action rather than held in a variable, so each assert sees the
        /// items as the panel shows them at that moment.
        /// </summary>
        static UILevelItem[] Items() => ViewerSession.Find<Transform>(Panel + "/m_levelItemContainer").GetComponentsInChildren<UILevelItem>();
        static Button PanelButton(string name) => ViewerSession.Find<Button>(Panel + "/" + name);
        static string Message() => ViewerSession.Find<Text>("Canvas/m_messageBox/m_tipContent").text;

        [Fact]
        public void ListShowsRevitsLevels_SelectingOneMovesTheCameraToIt_MarkersShowNameAndHeightAtEachLevel()
        {
            using var session = new ViewerSession();
            session.LoadScan();
            // The order sent here is the order the panel lists the levels, which the index-based
            // Items() calls below rely on.
            SendLevels(session, Level1, Level2);
            OpenLevels(session);

            Assert.Equal(new[] { "Level 1", "Level 2" }, Items().Select(i => i.NameLabel.text));
            // FindObjectsOfTypeAll also returns inactive objects, so only markers active in the
            // hierarchy are kept. They are sorted by label because the order they come back in is
            // not fixed.
            var markers = Resources.FindObjectsOfTypeAll<UIConstantLevel>().Where(m => m.gameObject.activeInHierarchy).OrderBy(m => m.Label.text).ToArray();
            // Each marker's label is the level's name, a colon and its y: Level2 with y = 4 gives
            // "Level 2: 4".
            Assert.Equal(new[] { "Level 1: 1", "Level 2: 4" }, markers.Select(m => m.Label.text));
            Assert.Equal(new[] { new Vector3(-4f, 1f, -2f), new Vector3(-4f, 4f, -2f) }, markers.Select(m => m.transform.position));

            // Clicking the second item's name selects Level 2, whose point is (-4, 4, -2).
            session.Click(Items()[1].NameLabel);
            var camera = CameraManager.MainCameraTransform;
            var level = new Vector3(-4f, 4f, -2f);
            // The camera ends 2 m from the level's point (to 3 decimals), and the next check
            // requires it to look at the point within 0.1 degree.
            Assert.Equal(2f, Vector3.Distance(camera.position, level), 3);
            Assert.True(Vector3.Angle(camera.forward, level - camera.position) < 0.1f);
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }

        [Fact]
        public void RenameByEditAndEnter_SendsUpdateLevel_DeleteSendsDeleteLevel()
        {
            using var session = new ViewerSession();
            session.LoadScan();
            SendLevels(session, Level1, Level2);
            OpenLevels(session);

            // Rename must yield exactly one event: the LevelData of Id 2 with the new name and its
            // position unchanged.
            var renamed = Assert.IsType<LevelData>(Assert.Single(Rename(session, Items()[1], "Roof")));
            Assert.Equal((2L, "Roof", -4f, 4f, -2f), (renamed.Id, renamed.Name, renamed.x, renamed.y, renamed.z));
            Assert.Equal("Roof", Items()[1].NameLabel.text);

            // The name is hovered before the delete button is clicked, the same hover-then-click
            // order Rename uses for the edit button.
            session.Hover(Items()[0].NameLabel);
            session.Click(Items()[0].DeleteButton);
            // The delete event carries only the deleted level's Id, 1 for Level1. After it, the
            // list holds just the renamed level.
            Assert.Equal(1L, Assert.IsType<ViewerEvent.DeleteLevel>(Assert.Single(session.ReceiveViewerEvents())).Id);
            Assert.Equal(new[] { "Roof" }, Items().Select(i => i.NameLabel.text));
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }

        [Fact]
        public void RenameToATakenName_SendsTheFirstFreeNumberedName()
        {
            using var session = new ViewerSession();
            session.LoadScan();
            // The levels taken are "Level 1" and "Level 1 1". Renaming the third item (Level2, Id
            // 2) to " Level 1 " trims to "Level 1", which is taken, and "Level 1 1" is taken too,
            // so "Level 1 2" is sent.
            SendLevels(session, Level1, new LevelData { Id = 3, Name = "Level 1 1", y = 2f }, Level2);
            OpenLevels(session);

            var renamed = Assert.IsType<LevelData>(Assert.Single(Rename(session, Items()[2], " Level 1 ")));
            Assert.Equal((2L, "Level 1 2"), (renamed.Id, renamed.Name));
        }

        [Fact]
        public void DeletingTheLastLevel_IsRefusedWithAWarning()
        {
            using var session = new ViewerSession();
            session.LoadScan();
            SendLevels(session, Level1);
            OpenLevels(session);

            session.Hover(Items()[0].NameLabel);
            session.Click(Items()[0].DeleteButton);
            // The refusal shows the message box, and the list keeps its one item.
            Assert.True(ViewerSession.Find<UIMessageBox>("Canvas/m_messageBox").Visible);
            Assert.Equal("The last level can not be deleted", Message());
            Assert.Equal(new[] { "Level 1" }, Items().Select(i => i.NameLabel.text));
            // Five frames give the viewer time to send anything late. Only ViewerData whose Json
            // holds "EventType" counts, so other ViewerData messages do not fail the check.
            session.Frames(5);
            Assert.DoesNotContain(session.AddIn.Received, r => r.Type == ENetworkDataType.ViewerData && r.Json.Contains("\"EventType\""));
        }

        [Fact]
        public void NewLevelDrawnOnTheScan_FinishSendsUpdateLevelWithIdMinusOne_AndLeavesTheDrawing()
        {
            using var session = new ViewerSession();
            session.LoadScan();
            SendLevels(session, Level1);
            OpenLevels(session);
            // The camera must look down on the splats so that the click below lands on the scan.
            LookDownOnTheScan();

            // New Level appends an item named "New Level" after the levels from the add-in.
            session.Click(PanelButton("m_newLevelButton"));
            Assert.Equal(new[] { "Level 1", "New Level" }, Items().Select(i => i.NameLabel.text));
            session.Click(PanelButton("m_drawButton"));
            session.ClickAt(CameraManager.WorldToScreenPoint(new Vector3(-6f, 1f, -1f)));
            // Finish must come after the click that placed the point; that point is what the level
            // is made from.
            session.Click(ViewerSession.Find<Button>("Canvas/ModelingTools/m_drawingStateCommands/FinishCommand"));

            // Exactly one event: the new level, with Id -1 and its panel name.
            var created = Assert.IsType<LevelData>(Assert.Single(session.ReceiveViewerEvents()));
            Assert.Equal((-1L, "New Level"), (created.Id, created.Name));
            // The point is picked on the scan's splats, not exactly at the clicked world point, so
            // 0.3 m of slack is allowed.
            Assert.True(Vector3.Distance(new Vector3(-6f, 1f, -1f), new Vector3(created.x, created.y, created.z)) < 0.3f);
            // After Finish, drawing has ended and the editing canvas is hidden.
            Assert.False(UIModelingTools.isDrawingAnyTarget);
            Assert.False(UIPanel.GetPanel<UIEditingCanvas>().Visible);
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }

        [Fact]
        public void UndoAfterRedo_TakesThePointAwayAgain_SoFinishSendsNoLevel()
        {
            using var session = new ViewerSession();
            session.LoadScan();
            SendLevels(session, Level1);
            OpenLevels(session);
            LookDownOnTheScan();
            session.Click(PanelButton("m_newLevelButton"));
            session.Click(PanelButton("m_drawButton"));
            session.ClickAt(CameraManager.WorldToScreenPoint(new Vector3(-6f, 1f, -1f)));
            // The drawing's single point, held so its active state can be read after each undo and
            // redo.
            var point = ViewerSession.Find<PointSymble>("Canvas/Drawer/m_pointsContainer/m_pointPrefab(Clone)");

            var undo = ViewerSession.Find<Button>("Canvas/ModelingTools/m_undoCommand/m_button");
            // Undo hides the point (it stays in the scene, inactive), redo shows it again, and a
            // second undo hides it once more.
            session.Click(undo);
            Assert.False(point.gameObject.activeSelf);
            session.Click(ViewerSession.Find<Button>("Canvas/ModelingTools/m_redoCommand/m_button"));
            Assert.True(point.gameObject.activeSelf);
            session.Click(undo);
            Assert.False(point.gameObject.activeSelf);
            // With the only step undone, the undo button is no longer interactable.
            Assert.False(undo.interactable);

            // Finishing with no point placed must send no level, checked after five frames.
            session.Click(ViewerSession.Find<Button>("Canvas/ModelingTools/m_drawingStateCommands/FinishCommand"));
            session.Frames(5);
            Assert.DoesNotContain(session.AddIn.Received, r => r.Type == ENetworkDataType.ViewerData && r.Json.Contains("\"EventType\""));
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }

        [Fact]
        public void AI_SendsCreateAILevelsAtTheAIGroundAndCeilingHeights_InFrontOfTheCamera()
        {
            using var session = new ViewerSession();
            // Written before LoadScan, so the AI file is in place when the scan loads. It gives
            // the ground height 0.5 and the ceiling height 3.2.
            session.WriteAIFile("limit_z.json", "{\"z_ground\":0.5,\"z_ceiling\":3.2}");
            session.LoadScan();
            SendLevels(session, Level1);
            OpenLevels(session);
            // looking along -z from (0, 1.5, 0): the levels go 5 m ahead, at (0, h, -5)
            CameraManager.MainCameraControl.SetPositionRotation(new Vector3(0f, 1.5f, 0f), Quaternion.AngleAxis(180f, Vector3.up));

            // Both AI levels come in one AILevelsCreationData event, each with Id -1.
            session.Click(PanelButton("m_aiButton"));
            var levels = Assert.IsType<ViewerEvent.AILevelsCreationData>(Assert.Single(session.ReceiveViewerEvents())).Levels;
            // x and z are rounded to 3 decimals to absorb float error from placing the levels 5 m
            // ahead. y is compared as sent, since it comes straight from the file's heights.
            Assert.Equal(new[] { (-1L, "Ground", 0f, 0.5f, -5f), (-1L, "Ceiling", 0f, 3.2f, -5f) },
                levels.Select(l => (l.Id, l.Name, (float)System.Math.Round(l.x * 1000f) / 1000f, l.y, (float)System.Math.Round(l.z * 1000f) / 1000f)));
            // The levels panel closes once the AI levels are sent.
            Assert.False(ViewerSession.Find<UIPanel>(Panel).Visible);
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }

        [Fact]
        public void AIWithoutAIData_ShowsTheWarningAndSendsNothing()
        {
            using var session = new ViewerSession();
            session.LoadScan();
            SendLevels(session, Level1);
            OpenLevels(session);

            // Without limit_z.json written, the AI button only warns and sends nothing.
            session.Click(PanelButton("m_aiButton"));
            Assert.True(ViewerSession.Find<UIMessageBox>("Canvas/m_messageBox").Visible);
            Assert.Equal("AI data missing", Message());
            session.Frames(5);
            Assert.DoesNotContain(session.AddIn.Received, r => r.Type == ENetworkDataType.ViewerData && r.Json.Contains("\"EventType\""));
        }

        [Fact]
        public void Canvas_ShowsTheLevelsOnTheFrontView_ADraggedLevelIsSentWithItsNewHeight()
        {
            using var session = new ViewerSession();
            // the editing canvas makes its figure once there is AI data (Canvas stops the figure's editing)
            session.WriteAIFile("limit_z.json", "{\"z_ground\":0.5,\"z_ceiling\":3.2}");
            session.LoadScan();
            SendLevels(session, Level1, Level2);
            OpenLevels(session);

            // Canvas switches the main view to the front orthographic camera and starts drawing,
            // with one point per level at its height.
            session.Click(PanelButton("m_canvasButton"));
            Assert.Equal(ECameraType.FrontCameraOrth, CameraManager.CurrentMainViewType);
            Assert.True(UIModelingTools.isDrawingAnyTarget);
            var points = ViewerSession.Find<Transform>("Canvas/Drawer/m_pointsContainer").GetComponentsInChildren<PointSymble>();
            // Sorted by y, the points sit at 1 and 4, the heights of Level1 and Level2.
            Assert.Equal(new[] { 1f, 4f }, points.Select(p => p.WorldPosition.y).OrderBy(y => y));

            // drag Level 2's point down to 3 m
            var point = points.Single(p => p.WorldPosition.y == 4f);
            // Move, press, move and release each get their own frames, so the viewer sees a press
            // on the point, a drag and then a release.
            FrameDriver.SetMousePosition(point.transform.position);
            session.Frames(1);
            FrameDriver.PressMouseButton(0);
            session.Frames(1);
            // The drag target is Level2's x and z at y = 3, turned into a screen point by the
            // front camera.
            FrameDriver.SetMousePosition(CameraManager.WorldToScreenPoint(new Vector3(-4f, 3f, -2f)));
            session.Frames(1);
            FrameDriver.ReleaseMouseButton(0);
            session.Frames(2);
            session.Click(ViewerSession.Find<Button>("Canvas/ModelingTools/m_drawingStateCommands/FinishCommand"));

            // Finish sends every level on the canvas. Sorted by Id, Level1 stays at 1 and Level2
            // is at 3, rounded to 2 decimals since the drag is done in screen pixels.
            var sent = session.ReceiveViewerEvents().Cast<LevelData>().OrderBy(l => l.Id).ToArray();
            Assert.Equal(new[] { (1L, "Level 1", 1f), (2L, "Level 2", 3f) }, sent.Select(l => (l.Id, l.Name, (float)System.Math.Round(l.y * 100f) / 100f)));
            // Finishing returns the main view to perspective and hides the editing canvas.
            Assert.Equal(ECameraType.MainCameraPerspective, CameraManager.CurrentMainViewType);
            Assert.False(UIPanel.GetPanel<UIEditingCanvas>().Visible);
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }

        // the scan's nearer splats lie at y = 1, x -1..-8, z -1..-2: looked at from 4 m above
        internal static void LookDownOnTheScan()
        {
            // Rotating 90 degrees about x turns the camera's forward from +z to -y, so from y = 5
            // it looks straight down onto the splats at y = 1.
            CameraManager.MainCameraControl.SetPositionRotation(new Vector3(-4f, 5f, -2.5f), Quaternion.AngleAxis(90f, Vector3.right));
        }

        /// <summary>The add-in sends the project's levels; frames run until the viewer has them.</summary>
        internal static void SendLevels(ViewerSession session, params LevelData[] levels)
        {
            // The session's plugin data with its Levels replaced by those given, then sent by the
            // add-in.
            var data = session.PluginData();
            data.Levels = levels.ToList();
            session.AddIn.Send(data);
            // RunUntil waits until the viewer's copy has as many levels as were sent. The
            // null-conditional operators keep the check false while that data or its list is still
            // missing.
            Assert.True(session.RunUntil(() => Main.RevitPlugnData?.Levels?.Count == levels.Length));
            // One more frame after the data arrives, before the panel is opened.
            session.Frames(1);
        }

        static void OpenLevels(ViewerSession session)
        {
            // The toolbar toggle must show the modeling tools first, because the level command's
            // button lives inside that panel.
            session.Click(ViewerSession.Find<Button>("Canvas/m_toolBar/ModelingToolsToggleCommand/m_button"));
            session.Click(ViewerSession.Find<Button>("Canvas/ModelingTools/m_levelCommand/m_button"));
        }

        /// <summary>Edit button of the item, the name typed, Enter with the mouse off the item; the events sent.</summary>
        static List<object> Rename(ViewerSession session, UILevelItem item, string name)
        {
            // Hovering the name comes first, then the edit button is clicked, and the input must
            // become active before text is typed.
            session.Hover(item.NameLabel);
            session.Click(item.EditButton);
            Assert.True(item.Input.gameObject.activeSelf);
            item.Input.text = name;
            // The mouse is moved off the item before Enter is pressed. Enter is held for one
            // frame, then released.
            FrameDriver.SetMousePosition(new Vector3(960f, 540f, 0f));
            FrameDriver.PressKey(KeyCode.Return);
            session.Frames(1);
            FrameDriver.ReleaseKey(KeyCode.Return);
            // The events received while renaming, usually one LevelData.
            return session.ReceiveViewerEvents();
        }
    }
}
