using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using DordaTra;
using DordaTra.Resources;
using Xunit;

namespace RevitPlugin.Tests
{
    // Levels from the viewer through LevelCreator and its external events.
    [Collection(AddinSession.Name)]
    public class LevelTests
    {
        private readonly AddinSession m_session;

        public LevelTests(AddinSession session)
        {
            m_session = session;
        }

        private Level Named(string name)
        {
            // Null when no level has the name; throws when more than one has it.
            return m_session.All<Level>().SingleOrDefault(l => l.Name == name);
        }

        private List<ViewPlan> PlansOf(Level level)
        {
            return m_session.All<ViewPlan>().Where(v => v.LevelId == level.Id).ToList();
        }

        private static LevelData Sent(Level level)
        {
            // Each level must appear exactly once in the sent list.
            return Assert.Single(RevitNetworking.LocalData.Levels, l => l.Id == level.Id.Value);
        }

        [Fact]
        public void LevelCommandAsksTheViewerForItsLevelTool()
        {
            m_session.Command(EUICommand.ToolbarLevelClick);

            Assert.Equal(RevitEvent.ERevitCommandType.Level, Assert.IsType<RevitEvent.RevitCommand>(AddinSession.LastSent).Command);
        }

        // On each document change every level goes to the viewer; with no stored position it is (0, 0, elevation),
        // in the viewer's coordinates (y up, metres).
        [Fact]
        public void EveryLevelGoesToTheViewerWhenTheDocumentChanges()
        {
            Level level = m_session.Change(() => Level.Create(m_session.Document, AddinSession.Feet(7.5)));

            LevelData sent = Sent(level);
            Assert.Equal(level.Name, sent.Name);
            Assert.Equal(new[] { 0, 7.5, 0 }, new double[] { sent.x, sent.y, sent.z }, (a, b) => System.Math.Abs(a - b) < 1e-5);
            // Every level is sent, including those left by other tests in the shared document.
            Assert.Equal(m_session.All<Level>().Count, RevitNetworking.LocalData.Levels.Count);
            Assert.Contains(RemoteDataUpdateReason.Revit_UpdateLevels, RevitNetworking.LocalData.GetUpdateReasons());
        }

        // Id -1: a new level at the point's height with a floor plan; the viewer's point is stored on the level and is
        // what the viewer gets back (the round trip of the stored LCC position). With its id: renamed and moved.
        [Fact]
        public void UpdateLevelCreatesALevelThenRenamesAndMovesIt()
        {
            m_session.ViewerSends(new LevelData { Id = -1, Name = "Mezzanine", x = 1.5f, y = 2.5f, z = -4f });

            Level level = Named("Mezzanine");
            // The viewer's y is up, so y 2.5 becomes an elevation of 2.5 m.
            Assert.Equal(AddinSession.Feet(2.5), level.Elevation, 9);
            Assert.Equal(m_session.FloorPlanType.Id, Assert.Single(PlansOf(level)).GetTypeId());
            Assert.True(ElementDB.LCCLevelInfo.Get(m_session.Document, level, out XYZ stored));
            // Viewer (1.5, 2.5, -4) is stored as Revit (-1.5, 4, 2.5), in feet.
            Assert.True(stored.DistanceTo(new XYZ(AddinSession.Feet(-1.5), AddinSession.Feet(4), AddinSession.Feet(2.5))) < 1e-9);
            LevelData sent = Sent(level);
            // The stored point is sent back, not (0, elevation, 0).
            Assert.Equal(new[] { 1.5, 2.5, -4 }, new double[] { sent.x, sent.y, sent.z }, (a, b) => System.Math.Abs(a - b) < 1e-5);

            m_session.ViewerSends(new LevelData { Id = level.Id.Value, Name = "Mezzanine moved", x = 1.5f, y = 3f, z = -4f });

            Assert.Equal("Mezzanine moved", level.Name);
            Assert.Equal(AddinSession.Feet(3), level.Elevation, 9);
            // Moving the level keeps its one plan and adds no second one.
            Assert.Single(PlansOf(level));
            Assert.Equal(3, Sent(level).y, 5);
        }

        [Fact]
        public void DeleteLevelDeletesTheLevel()
        {
            Level level = m_session.Change(() => Level.Create(m_session.Document, AddinSession.Feet(20)));

            m_session.ViewerSends(new ViewerEvent.DeleteLevel { Id = level.Id.Value });

            Assert.Null(m_session.Document.GetElement(level.Id));
            Assert.DoesNotContain(RevitNetworking.LocalData.Levels, l => l.Id == level.Id.Value);
        }

        // CreateAILevels: levels made in order of height with unique names; exactly two get a floor plan (lower) and a
        // ceiling plan (upper); the viewer is answered, and told when there was nothing to make.
        [Fact]
        public void AILevelsAreMadeByHeightWithUniqueNamesAndAnswered()
        {
            m_session.ViewerSends(new ViewerEvent.AILevelsCreationData
            {
                Levels = new List<LevelData> { new LevelData { Name = "AI", y = 9 }, new LevelData { Name = "AI", y = 6 } },
            });

            Level lower = Named("AI");
            Level upper = Named("AI 1");
            Assert.Equal(AddinSession.Feet(6), lower.Elevation, 9);
            Assert.Equal(AddinSession.Feet(9), upper.Elevation, 9);
            Assert.Equal(m_session.FloorPlanType.Id, Assert.Single(PlansOf(lower)).GetTypeId());
            Assert.Equal(m_session.CeilingPlanType.Id, Assert.Single(PlansOf(upper)).GetTypeId());
            var reply = Assert.IsType<RevitEvent.OneClickRespond>(AddinSession.LastSent);
            Assert.Equal((RevitEvent.ERevitCommandType.Level, 0, Strings.tip_oneclick_respond_level_success), (reply.Module, reply.Status, reply.Message));

            // An empty list makes nothing and is answered with status -1.
            m_session.ViewerSends(new ViewerEvent.AILevelsCreationData { Levels = new List<LevelData>() });

            reply = Assert.IsType<RevitEvent.OneClickRespond>(AddinSession.LastSent);
            Assert.Equal((RevitEvent.ERevitCommandType.Level, -1, Strings.tip_oneclick_respond_level_failed), (reply.Module, reply.Status, reply.Message));
        }

        // Two new levels given the same name: Revit refuses the second name inside the handler, so the second level is
        // taken out again while the first stays with its plan, and the packet is dropped, so the viewer's next level is made.
        [Fact]
        public void OfTwoLevelsGivenTheSameNameTheSecondIsRefusedAndNotRetried()
        {
            int levels = m_session.All<Level>().Count;
            int plans = m_session.All<ViewPlan>().Count;

            m_session.ViewerSends(new LevelData { Id = -1, Name = "Twin", y = 4 }, new LevelData { Id = -1, Name = "Twin", y = 5 });

            Assert.Equal(levels + 1, m_session.All<Level>().Count);
            // Only one plan is added, so the refused level leaves no plan behind.
            Assert.Equal(plans + 1, m_session.All<ViewPlan>().Count);
            Assert.Equal(AddinSession.Feet(4), Named("Twin").Elevation, 9);

            // A later packet is handled normally.
            m_session.ViewerSends(new LevelData { Id = -1, Name = "After the twins", y = 5 });

            Assert.Equal(levels + 2, m_session.All<Level>().Count);
            Assert.NotNull(Named("After the twins"));
        }

        [Fact]
        public void DeleteAndRenameInOnePacketAreBothDone()
        {
            Level renamed = m_session.Change(() => Level.Create(m_session.Document, AddinSession.Feet(30)));
            Level deleted = m_session.Change(() => Level.Create(m_session.Document, AddinSession.Feet(33)));

            m_session.ViewerSends(new LevelData { Id = renamed.Id.Value, Name = "Renamed", y = 31 }, new ViewerEvent.DeleteLevel { Id = deleted.Id.Value });

            Assert.Equal("Renamed", renamed.Name);
            Assert.Null(m_session.Document.GetElement(deleted.Id));
        }
    }
}
