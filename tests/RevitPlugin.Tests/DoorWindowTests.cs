/*
 * Door and window placement is driven through the shared AddinSession. Each test builds its walls
 * in one committed transaction, then hands the add-in viewer events through ViewerSends, which
 * runs the idle pump. It then checks the document's elements and the last event the add-in queued
 * for the viewer. Each test puts its walls at its own Y (-100, -110, -120 and so on) because the
 * document and its elements persist across the whole collection. Where totals matter, counts are
 * taken before the event and compared after, rather than assumed to start at zero.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI.Events;
using DordaTra;
using DordaTra.Resources;
using Xunit;
using static RevitPlugin.Tests.WallTests;

namespace RevitPlugin.Tests
{
    // Doors and windows from the viewer through DoorCreation, WindowCreation and FlexibleOpeningCreation.
    [Collection(AddinSession.Name)]
    public class DoorWindowTests
    {
        private readonly AddinSession m_session;

        public DoorWindowTests(AddinSession session)
        {
            m_session = session;
        }

        // a 3 m high wall of the interior 200 type along X on the base level (metres)
        private Wall WallAlongX(double y, double x0, double x1)
        {
            // Wall.Create takes height Feet(3), base offset 0, not flipped and not structural;
            // Change commits it so the wall exists before any viewer event arrives.
            return m_session.Change(() => Wall.Create(m_session.Document, Line.CreateBound(Revit(x0, y, 0), Revit(x1, y, 0)),
                m_session.InteriorWall.Id, m_session.Level.Id, AddinSession.Feet(3), 0, false, false));
        }

        // one AI item: from and to (Revit metres) and its height (metres)
        private void ViewerSendsAI(EFamilyInstanceType type, double[] from, double[] to, float height)
        {
            // CreationData is the Viewer form of from, then of to, then the height: seven floats
            // for one item.
            m_session.ViewerSends(new ViewerEvent.DrawAIFamilyInstancesData
            {
                Type = type, CreationData = Viewer(from).Concat(Viewer(to)).Append(height).ToList(),
            });
        }

        private Opening OpeningIn(Wall wall)
        {
            // Fails on no Opening or on more than one hosted by the wall, so every test needs a
            // fresh wall of its own.
            return Assert.Single(m_session.All<Opening>(), o => o.Host == wall);
        }

        private static void AssertBox(Element element, XYZ min, XYZ max)
        {
            // A null view gives the model bounding box; both corners must match within 1e-6 feet,
            // and the message shows the actual corners.
            BoundingBoxXYZ box = element.get_BoundingBox(null);
            Assert.True(box.Min.DistanceTo(min) < 1e-6 && box.Max.DistanceTo(max) < 1e-6, $"{box.Min} {box.Max}");
        }

        private static void AssertAnswer(RevitEvent.ERevitCommandType module, int status, string message)
        {
            // The reply must be the last event the add-in queued; an answer followed by any other
            // event fails here.
            var reply = Assert.IsType<RevitEvent.OneClickRespond>(AddinSession.LastSent);
            Assert.Equal((module, status, message), (reply.Module, reply.Status, reply.Message));
        }

        // the Opening's links (ElementDB.FlexibleOpening) and its frame's material
        private DirectShape AssertLinkedFrame(Opening opening, Wall host, ECustomOpeningType type, BuiltInCategory category, string material)
        {
            // Reads the links stored on the Opening: host wall, frame and opening type.
            ElementDB.FlexibleOpening.Get(m_session.Document, opening, out Wall linkedWall, out DirectShape frame, out ECustomOpeningType linkedType);
            Assert.Same(host, linkedWall);
            Assert.Equal(type, linkedType);
            Assert.Equal(new ElementId(category), frame.CategoryId);
            // The add-in id here is the one the session set on MainApplication.Application by
            // reflection.
            Assert.Equal(m_session.Revit.ActiveAddInId.ToString(), frame.ApplicationId);
            Assert.StartsWith("lcc_flexible_component_", frame.ApplicationDataId);
            var frameMaterial = (Material)m_session.Document.GetElement(Assert.Single(frame.GetMaterialIds(false)));
            Assert.Equal(material, frameMaterial.Name);
            Assert.Equal((199, 123, 30), (frameMaterial.Color.Red, frameMaterial.Color.Green, frameMaterial.Color.Blue));
            // Exactly one material of that name, so frames made by earlier tests reuse it instead
            // of adding copies.
            Assert.Single(m_session.All<Material>(), m => m.Name == material);
            return frame;
        }

        [Fact]
        public void DoorAndWindowCommandsAskTheViewerForTheirTools()
        {
            // Command fans the click out to every sub-app; the matching one only queues a
            // RevitCommand for the viewer.
            m_session.Command(EUICommand.ToolbarDoorsClick);
            Assert.Equal(RevitEvent.ERevitCommandType.Door, Assert.IsType<RevitEvent.RevitCommand>(AddinSession.LastSent).Command);

            m_session.Command(EUICommand.ToolbarWindowsClick);
            Assert.Equal(RevitEvent.ERevitCommandType.Window, Assert.IsType<RevitEvent.RevitCommand>(AddinSession.LastSent).Command);
        }

        // The door and window types go with width and height in mm; after a change the next idle sends the centres of
        // all door and window instances.
        [Fact]
        public void TypesAndInstanceCentresGoToTheViewer()
        {
            Wall wall = WallAlongX(-100, 0, 5);
            m_session.Change(() =>
            {
                m_session.WindowSymbol.Activate();
                return m_session.Document.Create.NewFamilyInstance(Revit(1, -100, 1), m_session.WindowSymbol, wall, StructuralType.NonStructural);
            });

            // The types and centres go into LocalData on idle, not during the change.
            m_session.Idle();

            FamilySymbolData door = Assert.Single(RevitNetworking.LocalData.DoorTypes);
            FamilySymbolData window = Assert.Single(RevitNetworking.LocalData.WindowTypes);
            // Widths and heights are in mm: the door symbol's 0.9 m and 2.1 m width and height
            // give 900 and 2100.
            Assert.Equal((m_session.DoorSymbol.Id.Value, "Single 900x2100", "Single Door", 900, 2100), (door.Id, door.Name, door.Family, door.Width, door.Height));
            Assert.Equal((m_session.WindowSymbol.Id.Value, 1200, 1500), (window.Id, window.Width, window.Height));
            List<float> windows = RevitNetworking.LocalData.WindowPoints;
            // Three floats per window FamilyInstance, counted over the whole document because
            // earlier tests may have placed some.
            Assert.Equal(3 * new FilteredElementCollector(m_session.Document).OfClass(typeof(FamilyInstance)).OfCategory(BuiltInCategory.OST_Windows).Count(), windows.Count);
            // The newest window's centre is taken as the last three floats.
            Assert.Equal(Viewer(1, -100, 1), windows.Skip(windows.Count - 3), (a, b) => System.Math.Abs(a - b) < 1e-5);
            Assert.Contains(RemoteDataUpdateReason.Revit_UpdateWindowPositions, RevitNetworking.LocalData.GetUpdateReasons());
        }

        // DrawSingleFamilyInstance: the symbol is activated and the wall whose box holds the viewer's point hosts a new
        // instance at that point, on the wall's level (elevation 0 here).
        [Fact]
        public void SingleDoorIsPlacedInTheWallAtTheViewersPoint()
        {
            Wall wall = WallAlongX(-110, 0, 5);
            // The point goes to the add-in in viewer coordinates and must come back as Revit(2,
            // -110, 1).
            List<float> point = Viewer(2, -110, 1);

            m_session.ViewerSends(new ViewerEvent.DrawSingleFamilyInstanceData
            {
                SymbolId = m_session.DoorSymbol.Id.Value, Type = EFamilyInstanceType.Door, x = point[0], y = point[1], z = point[2],
            });

            FamilyInstance door = Assert.Single(m_session.All<FamilyInstance>(), i => i.Host == wall);
            Assert.True(m_session.DoorSymbol.IsActive);
            Assert.Equal(m_session.DoorSymbol.Id, door.GetTypeId());
            Assert.Equal(m_session.Level.Id, door.LevelId);
            Assert.True(((LocationPoint)door.Location).Point.DistanceTo(Revit(2, -110, 1)) < 1e-5);
        }

        [Fact]
        public void SymbolIdThatDoesNotExistPlacesNothing()
        {
            // A wall is present so that only the unknown symbol id can stop the placement.
            WallAlongX(-115, 0, 5);
            int instances = m_session.All<FamilyInstance>().Count;
            List<float> point = Viewer(2, -115, 1);

            m_session.ViewerSends(new ViewerEvent.DrawSingleFamilyInstanceData
            {
                SymbolId = 1, Type = EFamilyInstanceType.Door, x = point[0], y = point[1], z = point[2],
            });

            // The instance count taken before the event must not change.
            Assert.Equal(instances, m_session.All<FamilyInstance>().Count);
        }

        // An AI door: a rectangular Opening in the host wall and a slab frame (half the wall thick, centred in it) in
        // the default door material, linked on the Opening; the viewer is answered.
        [Fact]
        public void AIDoorCutsAnOpeningWithASlabFrameLinkedOnIt()
        {
            Wall wall = WallAlongX(-120, 0, 5);

            // The z of from and to is not used for the rect: the opening runs from the wall's base
            // (0) up to the given height (2).
            ViewerSendsAI(EFamilyInstanceType.Door, new double[] { 2, -120, 1 }, new double[] { 3, -120, 1 }, 2);

            Opening opening = OpeningIn(wall);
            Assert.True(opening.IsRectBoundary);
            // BoundaryRect[0] is the top at the far end (x 3, z 2) and [1] the bottom at the near
            // end (x 2, z 0).
            Assert.True(opening.BoundaryRect[0].DistanceTo(Revit(3, -120, 2)) < 1e-5 && opening.BoundaryRect[1].DistanceTo(Revit(2, -120, 0)) < 1e-5);
            DirectShape frame = AssertLinkedFrame(opening, wall, ECustomOpeningType.Door, BuiltInCategory.OST_Doors, Constants.DefaultFlexibleDoorMaterialName);
            // The interior wall is 200 mm thick, so the frame is 100 mm thick about the wall's
            // line: y from -120.05 to -119.95.
            AssertBox(frame, Revit(2, -120.05, 0), Revit(3, -119.95, 2));
            AssertAnswer(RevitEvent.ERevitCommandType.Door, 0, Strings.tip_oneclick_respond_door_success);
        }

        // An AI window: the Opening and a frame of a 70 mm square profile swept around it, in the window material.
        [Fact]
        public void AIWindowGetsAFrameSweptAroundItsOpening()
        {
            Wall wall = WallAlongX(-130, 0, 5);

            // Centre z 1.5 and height 1.2 give an opening from 0.9 to 2.1.
            ViewerSendsAI(EFamilyInstanceType.Window, new double[] { 2, -130, 1.5 }, new double[] { 3, -130, 1.5 }, 1.2f);

            Opening opening = OpeningIn(wall);
            DirectShape frame = AssertLinkedFrame(opening, wall, ECustomOpeningType.Window, BuiltInCategory.OST_Windows, Constants.DefaultFlexibleWindowMaterialName);
            // The 70 mm profile adds 0.035 on every side of the opening: x from 1.965 to 3.035, y
            // ±0.035 and z from 0.865 to 2.135.
            AssertBox(frame, Revit(1.965, -130.035, 0.865), Revit(3.035, -129.965, 2.135));
            AssertAnswer(RevitEvent.ERevitCommandType.Window, 0, Strings.tip_oneclick_respond_window_success);
        }

        // An AI door between two walls in line: the gap is filled with a wall like the first one, which takes the Opening.
        [Fact]
        public void AIDoorInAGapBetweenTwoWallsFillsTheGap()
        {
            Wall left = WallAlongX(-140, 0, 2);
            WallAlongX(-140, 3.2, 5);
            // New walls are found by index from this count.
            int walls = m_session.All<Wall>().Count;

            ViewerSendsAI(EFamilyInstanceType.Door, new double[] { 2.1, -140, 1 }, new double[] { 3.1, -140, 1 }, 2);

            // The first wall after the old count in the collector's order is taken as the filler.
            Wall filler = m_session.All<Wall>()[walls];
            Curve curve = ((LocationCurve)filler.Location).Curve;
            // The filler spans exactly the gap, from the end of the first wall (x 2) to the start
            // of the second (x 3.2), even though the door only runs from 2.1 to 3.1.
            Assert.True(curve.GetEndPoint(0).DistanceTo(Revit(2, -140, 0)) < 1e-6 && curve.GetEndPoint(1).DistanceTo(Revit(3.2, -140, 0)) < 1e-6);
            Assert.Equal((left.GetTypeId(), left.LevelId), (filler.GetTypeId(), filler.LevelId));
            // The filler's height is compared with the first wall's 3 m to nine decimal places.
            Assert.Equal(AddinSession.Feet(3), filler.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).AsDouble(), 9);
            Opening opening = OpeningIn(filler);
            Assert.True(opening.BoundaryRect[0].DistanceTo(Revit(3.1, -140, 2)) < 1e-5 && opening.BoundaryRect[1].DistanceTo(Revit(2.1, -140, 0)) < 1e-5);
            AssertAnswer(RevitEvent.ERevitCommandType.Door, 0, Strings.tip_oneclick_respond_door_success);
        }

        [Fact]
        public void AIDoorWithNoHostWallAndNoGapIsAnsweredWithFailure()
        {
            int openings = m_session.All<Opening>().Count;
            int walls = m_session.All<Wall>().Count;

            // No test puts a wall at y -150, so there is neither a host nor a gap.
            ViewerSendsAI(EFamilyInstanceType.Door, new double[] { 2, -150, 1 }, new double[] { 3, -150, 1 }, 2);

            Assert.Equal((openings, walls), (m_session.All<Opening>().Count, m_session.All<Wall>().Count));
            // Failure is status -1 with the failure tip, and neither openings nor walls are added.
            AssertAnswer(RevitEvent.ERevitCommandType.Door, -1, Strings.tip_oneclick_respond_door_failed);
        }

        // The door updater (registered at startup) makes the frame again when its Opening changes and deletes it when
        // the Opening is deleted; a selected frame gives way to its Opening on the next idle.
        [Fact]
        public void DoorFramesFollowTheirOpeningsAndTheirSelection()
        {
            Wall wall = WallAlongX(-160, 0, 5);
            ViewerSendsAI(EFamilyInstanceType.Door, new double[] { 2, -160, 1 }, new double[] { 3, -160, 1 }, 2);
            Opening opening = OpeningIn(wall);
            // The frame is read from the Opening's links, as the updater keeps them.
            ElementDB.FlexibleOpening.Get(m_session.Document, opening, out _, out DirectShape frame, out _);

            // Selecting the frame swaps nothing at once: the replacement by the Opening is seen
            // only after the next idle.
            m_session.Revit.RaiseSelectionChanged(new SelectionChangedEventArgs(new[] { frame.Id }));
            m_session.Idle();
            Assert.Equal(new[] { opening.Id }, m_session.Document.SelectedIds);

            // Any committed change to the Opening, here pinning, makes the updater delete the
            // frame and build a new one.
            m_session.Change(() => opening.Pinned = true);
            ElementDB.FlexibleOpening.Get(m_session.Document, opening, out _, out DirectShape rebuilt, out _);
            Assert.False(frame.IsValidObject);
            // The rebuilt frame has the same box as the first one made for this door.
            AssertBox(rebuilt, Revit(2, -160.05, 0), Revit(3, -159.95, 2));

            // Deleting the Opening invalidates the rebuilt frame within the same commit.
            m_session.Change(() => m_session.Document.Delete(opening.Id));
            Assert.False(rebuilt.IsValidObject);
        }
    }
}
