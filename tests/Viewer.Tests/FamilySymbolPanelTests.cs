/*
 * Checks the door and window panels against door and window types supplied by the add-in through
 * FamilyData. Each test loads a scan, gets the types into the viewer, opens a panel through
 * WallPanelTests' helpers, and then checks the dropdown, the information text and the viewer
 * events the add-in receives. Manual placement takes a screen click on a wall of the Revit model
 * as its point, and Finish sends one DrawSingleFamilyInstanceData. The AI and Canvas buttons turn
 * the editing figure's doors and windows, written by WallPanelTests.WriteAIFigure, into one
 * DrawAIFamilyInstancesData of world points.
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
    /// The doors and windows panels through ViewerHost's scene: Revit's door and window types in the dropdown with their
    /// information, one placed on a wall of the Revit model, the AI's doors and windows sent, the floor plan's edited.
    /// </summary>
    [Collection(ViewerSession.Collection)]
    public class FamilySymbolPanelTests
    {
        const string Doors = "Canvas/ModelingTools/m_doorPanel";
        const string Windows = "Canvas/ModelingTools/m_windowPanel";
        /// <summary>
        /// The Finish command of the drawing state, shared by both panels; the event checks below
        /// follow a click on it.
        /// </summary>
        const string Finish = "Canvas/ModelingTools/m_drawingStateCommands/FinishCommand";

        [Fact]
        public void DoorTypesWithTheirInformation_DrawOnAWallOfTheRevitModel_FinishSendsDrawSingleFamilyInstance()
        {
            using var session = new ViewerSession();
            session.LoadScan();
            // The door types reach the panel through the data passed to RevitBIMTests.ShowView.
            RevitBIMTests.ShowView(session, FamilyData(session));
            WallPanelTests.OpenPanel(session, "m_doorCommand");
            // The dropdown starts with "None" at index 0, so the single door type is at index 1,
            // which Choose selects below.
            Assert.Equal(new[] { "None", "Single 900" }, ViewerSession.Find<Dropdown>(Doors + "/m_familySymbols").options.Select(o => o.text));
            // Draw stays disabled while "None" is chosen.
            Assert.False(ViewerSession.Find<Button>(Doors + "/m_drawButton").interactable);
            WallPanelTests.Choose(session, Doors + "/m_familySymbols", 1);
            // The text joins the type's name, family and size in millimetres, from Width 900 and
            // Height 2100 of FamilyData.
            Assert.Equal("Type: Single 900\nFamily:Single-Flush\nSize: 900x2100", ViewerSession.Find<Text>(Doors + "/m_information").text);

            // looking along -z at the wall of the Revit model (its face at z = -2.9)
            CameraManager.MainCameraControl.SetPositionRotation(new Vector3(-4f, 1.5f, 2f), Quaternion.AngleAxis(180f, Vector3.up));
            session.Click(ViewerSession.Find<Button>(Doors + "/m_drawButton"));
            // The click is aimed at a world point on the wall face, turned into a pixel with the
            // current camera, so the point symbol should land within 1 cm of it.
            session.ClickAt(CameraManager.WorldToScreenPoint(new Vector3(-6f, 1.5f, -2.9f)));
            var point = ViewerSession.Find<PointSymble>("Canvas/Drawer/m_pointsContainer/m_pointPrefab(Clone)");
            Views.Near(new Vector3(-6f, 1.5f, -2.9f), point.WorldPosition, 0.01f);
            session.Click(ViewerSession.Find<Button>(Finish));

            // Exactly one event arrives, carrying symbol id 21 from FamilyData and the placed
            // point.
            var door = Assert.IsType<ViewerEvent.DrawSingleFamilyInstanceData>(Assert.Single(session.ReceiveViewerEvents()));
            Assert.Equal((21L, EFamilyInstanceType.Door), (door.SymbolId, door.Type));
            Views.Near(new Vector3(-6f, 1.5f, -2.9f), new Vector3(door.x, door.y, door.z), 0.01f);
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }

        [Fact]
        public void AClickThatHitsNoWall_ShowsTheMessage_AndFinishSendsNothing()
        {
            using var session = new ViewerSession();
            session.LoadScan();
            // ShowView is not called here; RunUntil waits until the door types have reached
            // Main.RevitPlugnData.
            session.AddIn.Send(FamilyData(session));
            Assert.True(session.RunUntil(() => Main.RevitPlugnData?.DoorTypes != null));
            WallPanelTests.OpenPanel(session, "m_doorCommand");
            WallPanelTests.Choose(session, Doors + "/m_familySymbols", 1);
            // With the camera over the scan, the click at (-4, 1, -2) below finds no wall and the
            // message box appears.
            LevelPanelTests.LookDownOnTheScan();

            session.Click(ViewerSession.Find<Button>(Doors + "/m_drawButton"));
            session.ClickAt(CameraManager.WorldToScreenPoint(new Vector3(-4f, 1f, -2f)));
            Assert.True(ViewerSession.Find<UIMessageBox>("Canvas/m_messageBox").Visible);
            Assert.Equal("No wall of the Revit model there", ViewerSession.Find<Text>("Canvas/m_messageBox/m_tipContent").text);
            session.Click(ViewerSession.Find<Button>(Finish));
            session.Frames(5);
            // Within five frames the add-in receives no ViewerData record whose json holds an
            // EventType field.
            Assert.DoesNotContain(session.AddIn.Received, r => r.Type == ENetworkDataType.ViewerData && r.Json.Contains("\"EventType\""));
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }

        [Fact]
        public void DoorsAI_SendsTheFiguresDoorsEndsAtHalfTheirHeightAboveTheAIGround()
        {
            using var session = new ViewerSession();
            // WallPanelTests.WriteAIFigure writes the AI files the door and the window below come
            // from.
            WallPanelTests.WriteAIFigure(session);
            session.LoadScan();
            session.AddIn.Send(FamilyData(session));
            WallPanelTests.OpenPanel(session, "m_doorCommand");
            // Waits until the figure is non-empty and the door types are known before a type is
            // chosen.
            Assert.True(session.RunUntil(() => UIEditingCanvas.Figure?.IsEmpty() == false && Main.RevitPlugnData?.DoorTypes != null));
            WallPanelTests.Choose(session, Doors + "/m_familySymbols", 1);

            session.Click(ViewerSession.Find<Button>(Doors + "/m_aiButton"));
            var doors = Assert.IsType<ViewerEvent.DrawAIFamilyInstancesData>(Assert.Single(session.ReceiveViewerEvents()));
            // the AI's door at LCC (2, 1, 1), 1 m wide along x and 2 m high: in the world at (-2, 1, -1)
            Assert.Equal(EFamilyInstanceType.Door, doors.Type);
            // CreationData holds the two ends, then the height. The door's world centre is x -2,
            // so being 1 m wide along x it ends at x -1.5 and -2.5. Both ends are at y 1, half its
            // 2 m height above ground 0, and the height is 2. Rounding to centimetres and adding 0
            // turns -0 into 0.
            Assert.Equal(new[] { -1.5f, 1f, -1f, -2.5f, 1f, -1f, 2f }, doors.CreationData.Select(v => System.MathF.Round(v * 100f) / 100f + 0f));
            // The door panel is hidden once the AI doors are sent.
            Assert.False(ViewerSession.Find<UIPanel>(Doors).Visible);
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }

        [Fact]
        public void WindowsCanvas_OpensTheTopViewOnTheFiguresWindows_FinishSendsThemAtTheirHeight()
        {
            using var session = new ViewerSession();
            WallPanelTests.WriteAIFigure(session);
            session.LoadScan();
            session.AddIn.Send(FamilyData(session));
            WallPanelTests.OpenPanel(session, "m_windowCommand");
            Assert.True(session.RunUntil(() => UIEditingCanvas.Figure?.IsEmpty() == false && Main.RevitPlugnData?.WindowTypes != null));
            WallPanelTests.Choose(session, Windows + "/m_familySymbols", 1);

            session.Click(ViewerSession.Find<Button>(Windows + "/m_canvasButton"));
            // The Canvas button switches the main view to the top orthographic camera.
            Assert.Equal(ECameraType.TopCameraOrth, CameraManager.CurrentMainViewType);
            Assert.Equal("Edit the windows on the floor plan", ViewerSession.Find<Text>("Canvas/ModelingTools/m_modelingTip").text);
            session.Click(ViewerSession.Find<Button>(Finish));

            var windows = Assert.IsType<ViewerEvent.DrawAIFamilyInstancesData>(Assert.Single(session.ReceiveViewerEvents()));
            // the AI's window at LCC (5, 3, 1.5), 1.2 m wide along x and 1 m high: in the world at (-5, 1.5, -3)
            Assert.Equal(EFamilyInstanceType.Window, windows.Type);
            // Ends at x -4.4 and -5.6, 0.6 either side of -5, both at y 1.5, the window's centre
            // height; the last value is its height of 1.
            Assert.Equal(new[] { -4.4f, 1.5f, -3f, -5.6f, 1.5f, -3f, 1f }, windows.CreationData.Select(v => System.MathF.Round(v * 100f) / 100f + 0f));
            // After Finish the main view is perspective again.
            Assert.Equal(ECameraType.MainCameraPerspective, CameraManager.CurrentMainViewType);
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }

        /// <summary>The add-in's data with its door and window types.</summary>
        internal static RevitPluginData FamilyData(ViewerSession session)
        {
            // Starts from the session's plugin data and adds one door type (id 21) and one window
            // type (id 31), sized in millimetres.
            var data = session.PluginData();
            data.DoorTypes = new List<FamilySymbolData> { new FamilySymbolData { Id = 21, Name = "Single 900", Family = "Single-Flush", Width = 900, Height = 2100 } };
            data.WindowTypes = new List<FamilySymbolData> { new FamilySymbolData { Id = 31, Name = "Fixed 1200", Family = "Fixed", Width = 1200, Height = 1000 } };
            return data;
        }
    }
}
