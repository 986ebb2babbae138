/*
 * Tests that drive the modeling tools panel: opening it from the toolbar, switching between its
 * four panels, commands and answers from the add-in sent as RevitEvents, and the drawing state.
 * Shown joins the names of the visible panels in a fixed order, so "" means none is shown and a
 * single name means only that panel is. The drawing test reuses LevelPanelTests' helpers to send a
 * level and aim the camera before drawing a new level.
 */
using System.Linq;
using DordaTra;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Viewer.Tests
{
    /// <summary>
    /// The modeling tools through ViewerHost's scene: the toolbar toggle, the panel commands, Revit's commands and
    /// answers, and the drawing state (state commands, tip, cursor, undo and redo).
    /// </summary>
    [Collection(ViewerSession.Collection)]
    public class ModelingToolsTests
    {
        const string Tools = "Canvas/ModelingTools";
        static UIModelingTools ToolsPanel => ViewerSession.Find<UIModelingTools>(Tools);

        static UIPanel Panel(string name) => ViewerSession.Find<UIPanel>(Tools + "/" + name);
        static Button Command(string name) => ViewerSession.Find<Button>(Tools + "/" + name + "/m_button");
        static string Shown() => string.Join(",", new[] { "m_levelPanel", "m_wallPanel", "m_doorPanel", "m_windowPanel" }.Where(p => Panel(p).Visible));

        [Fact]
        public void ToolbarToggleShowsTheTools_EachCommandShowsItsPanelOnly_RevitCommandsOpenThem_AndItsAnswersShowInTheMessageBox()
        {
            using var session = new ViewerSession();
            session.LoadScan();
            var toggle = ViewerSession.Find<Button>("Canvas/m_toolBar/ModelingToolsToggleCommand/m_button");

            session.Click(toggle);
            // The toggle both shows the panel and marks its toolbar command as activated.
            Assert.True(ToolsPanel.Visible && UIManager.ToolBar.ModelingToolsToggleCommand.Activated);
            session.Click(Command("m_levelCommand"));
            Assert.Equal("m_levelPanel", Shown());
            session.Click(Command("m_wallCommand"));
            Assert.Equal("m_wallPanel", Shown());
            session.Click(Command("m_doorCommand"));
            Assert.Equal("m_doorPanel", Shown());
            session.Click(Command("m_windowCommand"));
            Assert.Equal("m_windowPanel", Shown());
            session.Click(toggle);
            Assert.False(ToolsPanel.Visible);
            // Toggling the tools off hides every one of the four panels as well.
            Assert.Equal("", Shown());

            // Revit's door command opens the tools on the doors panel; its answers: status 0 is a tip, any other an error
            var data = session.PluginData();
            // The door command arrives as an event in the plugin data, and the viewer opens the
            // tools on the doors panel.
            data.AddEvent(new RevitEvent.RevitCommand { Command = RevitEvent.ERevitCommandType.Door });
            session.AddIn.Send(data);
            Assert.True(session.RunUntil(() => ToolsPanel.Visible));
            Assert.Equal("m_doorPanel", Shown());
            var messageBox = ViewerSession.Find<UIMessageBox>("Canvas/m_messageBox");
            // The message box reads as its title, ": ", then its content.
            string Message() => ViewerSession.Find<Text>("Canvas/m_messageBox/m_tittleLabel").text + ": " + ViewerSession.Find<Text>("Canvas/m_messageBox/m_tipContent").text;
            // Status 0 is shown with the title "Info", and status 3 with "Error", over the same
            // message.
            foreach (var (status, shown) in new[] { (0, "Info: 2 doors created"), (3, "Error: 2 doors created") })
            {
                data = session.PluginData();
                data.AddEvent(new RevitEvent.OneClickRespond { Module = RevitEvent.ERevitCommandType.Door, Status = status, Message = "2 doors created" });
                session.AddIn.Send(data);
                // The text actually shown is passed as the failure message, so a mismatch reports
                // it.
                Assert.True(session.RunUntil(() => messageBox.Visible && Message() == shown), Message());
                // Two hundred frames later, the box has hidden by itself.
                session.Frames(200);
                Assert.False(messageBox.Visible);
            }
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }

        [Fact]
        public void SetDrawing_ShowsTheStateCommandsTipAndCursor_UndoAndRedoByButtonsAndCtrlKeys_CancelLeavesIt()
        {
            using var session = new ViewerSession();
            session.LoadScan();
            // A level and a camera looking down on the scan are needed so that the clicks below
            // land on the splats.
            LevelPanelTests.SendLevels(session, new LevelData { Id = 1, Name = "Level 1", x = -4f, y = 1f, z = -2f });
            LevelPanelTests.LookDownOnTheScan();
            session.Click(ViewerSession.Find<Button>("Canvas/m_toolBar/ModelingToolsToggleCommand/m_button"));
            session.Click(Command("m_levelCommand"));
            session.Click(ViewerSession.Find<Button>(Tools + "/m_levelPanel/m_newLevelButton"));
            session.Click(ViewerSession.Find<Button>(Tools + "/m_levelPanel/m_drawButton"));

            var tip = ViewerSession.Find<Text>(Tools + "/m_modelingTip");
            Assert.True(Panel("m_drawingStateCommands").Visible);
            // While drawing, the level command cannot be used.
            Assert.False(Command("m_levelCommand").interactable);
            Assert.True(tip.gameObject.activeSelf);
            Assert.Equal("Click on the scan to place the level", tip.text);
            Assert.Equal(new Vector2(0f, 31f), Cursor.CurrentHotspot);
            // Hovering Finish swaps it to its hover icon, while Cancel keeps its normal icon.
            session.Hover(ViewerSession.Find<Button>(Tools + "/m_drawingStateCommands/FinishCommand"));
            Assert.True(ViewerSession.Find<Image>(Tools + "/m_drawingStateCommands/FinishCommand/HoverIcon").gameObject.activeSelf);
            Assert.True(ViewerSession.Find<Image>(Tools + "/m_drawingStateCommands/CancelCommand/NormalIcon").gameObject.activeSelf);

            // the level's point goes where the scan is clicked; each click is a step to undo
            var a = new Vector3(-4f, 1f, -2f);
            var b = new Vector3(-6f, 1f, -1f);
            // Two clicks move the one point from a to b, and the point is expected within 0.3 m of
            // the last click.
            session.ClickAt(CameraManager.WorldToScreenPoint(a));
            session.ClickAt(CameraManager.WorldToScreenPoint(b));
            var point = ViewerSession.Find<PointSymble>("Canvas/Drawer/m_pointsContainer/m_pointPrefab(Clone)");
            Assert.True(Vector3.Distance(b, point.WorldPosition) < 0.3f, point.WorldPosition.ToString());
            session.Click(Command("m_undoCommand"));
            Assert.True(Vector3.Distance(a, point.WorldPosition) < 0.3f, point.WorldPosition.ToString());
            session.Click(Command("m_redoCommand"));
            Assert.True(Vector3.Distance(b, point.WorldPosition) < 0.3f, point.WorldPosition.ToString());
            // Ctrl+Z undoes like the undo button, and Ctrl+Y redoes like the redo button.
            Ctrl(session, KeyCode.Z);
            Assert.True(Vector3.Distance(a, point.WorldPosition) < 0.3f, point.WorldPosition.ToString());
            Ctrl(session, KeyCode.Y);
            Assert.True(Vector3.Distance(b, point.WorldPosition) < 0.3f, point.WorldPosition.ToString());

            session.Click(ViewerSession.Find<Button>(Tools + "/m_drawingStateCommands/CancelCommand"));
            Assert.False(Panel("m_drawingStateCommands").Visible);
            Assert.False(tip.gameObject.activeSelf);
            Assert.True(Command("m_levelCommand").interactable);
            // Cancel destroys the point; Unity's == against null is true for a destroyed object,
            // hence == rather than Assert.Null.
            Assert.True(point == null);
            // Cancelling sends no level to the add-in.
            Assert.DoesNotContain(session.AddIn.Received, r => r.Type == ENetworkDataType.ViewerData && r.Json.Contains("\"EventType\""));
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }

        static void Ctrl(ViewerSession session, KeyCode key)
        {
            // Control is pressed before the key and released after it, with a frame while both are
            // held and another after release.
            FrameDriver.PressKey(KeyCode.LeftControl);
            FrameDriver.PressKey(key);
            session.Frames(1);
            FrameDriver.ReleaseKey(key);
            FrameDriver.ReleaseKey(KeyCode.LeftControl);
            session.Frames(1);
        }
    }
}
