using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using DordaTra;
using DordaTra.Resources;
using Xunit;

namespace RevitPlugin.Tests
{
    // Walls from the viewer through WallCreation and WallCreationExternalEvent.
    [Collection(AddinSession.Name)]
    public class WallTests
    {
        private readonly AddinSession m_session;

        public WallTests(AddinSession session)
        {
            m_session = session;
        }

        // a Revit point given in metres as the viewer has it: Revit (x, y, z) is the viewer's (-x, z, -y)
        public static List<float> Viewer(params double[] xyz)
        {
            // xyz must hold whole triples, or xyz[i + 2] runs past the end. Example: Revit (1,
            // -50, 0) becomes viewer (-1, 0, 50).
            var points = new List<float>();
            for (int i = 0; i < xyz.Length; i += 3)
            {
                points.AddRange(new[] { (float)-xyz[i], (float)xyz[i + 2], (float)-xyz[i + 1] });
            }
            return points;
        }

        /// <summary>
        /// Metres in, Revit's internal feet out.
        /// </summary>
        public static XYZ Revit(double x, double y, double z)
        {
            return new XYZ(AddinSession.Feet(x), AddinSession.Feet(y), AddinSession.Feet(z));
        }

        private static void AssertEnds(Wall wall, XYZ start, XYZ end)
        {
            Curve curve = ((LocationCurve)wall.Location).Curve;
            // Both ends are compared in order within 1e-6 ft, so a wall drawn reversed fails.
            Assert.True(curve.GetEndPoint(0).DistanceTo(start) < 1e-6 && curve.GetEndPoint(1).DistanceTo(end) < 1e-6);
        }

        /// <summary>
        /// The offsets, CloseWall and AIDrawing keep their defaults unless a test sets them
        /// afterwards.
        /// </summary>
        private ViewerEvent.DrawingWallsData Drawing(Level top, params double[] points)
        {
            return new ViewerEvent.DrawingWallsData
            {
                Positions = Viewer(points), WallTypeId = m_session.InteriorWall.Id.Value,
                BottomLevelId = m_session.Level.Id.Value, TopLevelId = top.Id.Value,
            };
        }

        [Fact]
        public void WallCommandAsksTheViewerForItsWallTool()
        {
            m_session.Command(EUICommand.ToolbarWallsClick);

            Assert.Equal(RevitEvent.ERevitCommandType.Wall, Assert.IsType<RevitEvent.RevitCommand>(AddinSession.LastSent).Command);
        }

        // On each change: interior types by width, then the others (basic before curtain), thickness in mm.
        [Fact]
        public void WallTypesGoToTheViewerInteriorByWidthFirst()
        {
            // A level is created only to cause a document change; the wall types are resent on
            // every change.
            m_session.Change(() => Level.Create(m_session.Document, AddinSession.Feet(40)));

            List<WallTypeData> types = RevitNetworking.LocalData.WallTypes;
            Assert.Equal(new[] { "Interior 100", "Interior 200", "Exterior 300", "Curtain Wall" }, types.Select(t => t.Name));
            // Thiness is in mm; the curtain wall has none, so it is 0.
            Assert.Equal(new[] { 100, 200, 300, 0 }, types.Select(t => t.Thiness));
            Assert.Contains(RemoteDataUpdateReason.Revit_UpdateWallTypes, RevitNetworking.LocalData.GetUpdateReasons());
        }

        // After a change, the next idle sends both ends of every wall in the viewer's coordinates.
        [Fact]
        public void BothEndsOfEveryWallGoToTheViewer()
        {
            // Each test draws at its own y (-50, -60, -70, -80 m), so walls left in the shared
            // document do not meet.
            Wall wall = m_session.Change(() => Wall.Create(m_session.Document, Line.CreateBound(Revit(1, -50, 0), Revit(4, -50, 0)),
                m_session.InteriorWall.Id, m_session.Level.Id, AddinSession.Feet(3), 0, false, false));

            m_session.Idle();

            List<Wall> walls = m_session.All<Wall>();
            List<float> corners = RevitNetworking.LocalData.WallPoints;
            // Each wall takes 6 floats, two ends of x, y, z each.
            Assert.Equal(6 * walls.Count, corners.Count);
            // The wall's slot is its index in All<Wall>(), so the send order has to follow that
            // list.
            Assert.Equal(Viewer(1, -50, 0, 4, -50, 0), corners.Skip(6 * walls.IndexOf(wall)).Take(6), (a, b) => System.Math.Abs(a - b) < 1e-5);
            Assert.Contains(RemoteDataUpdateReason.Revit_UpdateWallCorners, RevitNetworking.LocalData.GetUpdateReasons());
        }

        // A manual polyline: a wall per segment and the closing one, of the chosen type on the bottom level with the
        // bottom offset, as high as the levels are apart plus the top offset less the bottom offset (mm).
        [Fact]
        public void ManualPolylineMakesAWallPerSegmentAndTheClosingOne()
        {
            Level top = m_session.Change(() => Level.Create(m_session.Document, AddinSession.Feet(3)));
            int before = m_session.All<Wall>().Count;
            // Three points with CloseWall give two segments plus the closing wall back to the
            // first point.
            var drawing = Drawing(top, 0, -60, 0, 4, -60, 0, 4, -63, 0);
            drawing.BottomOffset = 100;
            drawing.TopOffset = -200;
            drawing.CloseWall = true;

            m_session.ViewerSends(drawing);

            List<Wall> walls = m_session.All<Wall>().Skip(before).ToList();
            Assert.Equal(3, walls.Count);
            AssertEnds(walls[0], Revit(0, -60, 0), Revit(4, -60, 0));
            AssertEnds(walls[1], Revit(4, -60, 0), Revit(4, -63, 0));
            AssertEnds(walls[2], Revit(4, -63, 0), Revit(0, -60, 0));
            Assert.All(walls, wall =>
            {
                Assert.Equal(m_session.InteriorWall.Id, wall.GetTypeId());
                Assert.Equal(m_session.Level.Id, wall.LevelId);
                // Height: levels 3 m apart, plus the -200 mm top offset, less the 100 mm bottom
                // offset, is 3 - 0.2 - 0.1 = 2.7 m.
                Assert.Equal(AddinSession.Feet(2.7), wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).AsDouble(), 9);
                Assert.Equal(AddinSession.Feet(0.1), wall.BaseOffset, 9);
            });
            // A manual drawing is not answered, so no event is queued for the viewer.
            Assert.Null(RevitNetworking.LocalData.GetEvents());
        }

        // AI walls come as segment pairs (no closing wall) and the viewer is answered.
        [Fact]
        public void AIWallsComeAsSegmentPairsAndAreAnswered()
        {
            Level top = m_session.Change(() => Level.Create(m_session.Document, AddinSession.Feet(3)));
            int before = m_session.All<Wall>().Count;
            // Four points are two pairs, (p0, p1) and (p2, p3). The gap from p1 to p2 and the
            // closing wall are not drawn, even with CloseWall.
            var drawing = Drawing(top, 0, -70, 0, 4, -70, 0, 0, -72, 0, 4, -72, 0);
            drawing.AIDrawing = true;
            drawing.CloseWall = true;

            m_session.ViewerSends(drawing);

            List<Wall> walls = m_session.All<Wall>().Skip(before).ToList();
            Assert.Equal(2, walls.Count);
            AssertEnds(walls[0], Revit(0, -70, 0), Revit(4, -70, 0));
            AssertEnds(walls[1], Revit(0, -72, 0), Revit(4, -72, 0));
            var reply = Assert.IsType<RevitEvent.OneClickRespond>(AddinSession.LastSent);
            // Status 0 is success; the failure case below uses -1.
            Assert.Equal((RevitEvent.ERevitCommandType.Wall, 0, Strings.tip_oneclick_respond_wall_success), (reply.Module, reply.Status, reply.Message));
        }

        // A wall type that does not exist and fewer than two points are dropped before the external event: no wall, no
        // answer even for an AI drawing. A top level below the bottom one fails in the handler: no wall, and an AI
        // drawing is told so.
        [Fact]
        public void MissingTypeTooFewPointsAndATopLevelBelowTheBottomMakeNoWall()
        {
            Level top = m_session.Change(() => Level.Create(m_session.Document, AddinSession.Feet(3)));
            // This level lies 3 m under the bottom level and serves as the top.
            Level below = m_session.Change(() => Level.Create(m_session.Document, AddinSession.Feet(-3)));
            int walls = m_session.All<Wall>().Count;
            var noType = Drawing(top, 0, -80, 0, 4, -80, 0);
            noType.WallTypeId = 1;
            noType.AIDrawing = true;
            var onePoint = Drawing(top, 0, -80, 0);
            onePoint.AIDrawing = true;
            var upsideDown = Drawing(below, 0, -80, 0, 4, -80, 0);
            upsideDown.AIDrawing = true;

            m_session.ViewerSends(noType);
            // Even with AIDrawing set, a drop before the external event queues no answer.
            Assert.Null(RevitNetworking.LocalData.GetEvents());
            m_session.ViewerSends(onePoint);
            Assert.Null(RevitNetworking.LocalData.GetEvents());
            m_session.ViewerSends(upsideDown);

            var reply = Assert.IsType<RevitEvent.OneClickRespond>(AddinSession.LastSent);
            Assert.Equal((RevitEvent.ERevitCommandType.Wall, -1, Strings.tip_oneclick_respond_wall_failed), (reply.Module, reply.Status, reply.Message));
            Assert.Equal(walls, m_session.All<Wall>().Count);
        }
    }
}
