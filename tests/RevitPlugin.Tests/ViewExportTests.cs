using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using DordaTra;
using Xunit;

namespace RevitPlugin.Tests
{
    // ViewExporter's export writes into ProjectManager.TempararyPath (WPF here) before it looks for a view, so its rule
    // for which document changes call for a new export runs, and its export call is made with the options it builds.
    [Collection(AddinSession.Name)]
    public class ViewExportTests
    {
        private readonly AddinSession m_session;

        public ViewExportTests(AddinSession session)
        {
            m_session = session;
        }

        // Changes to levels alone are no reason to export again; a change to any other element is, and so is a deleted
        // level, which the document no longer knows as a level.
        [Fact]
        public void OnlyChangesBeyondLevelsCallForANewExport()
        {
            Document document = m_session.Document;
            var exporter = new ViewExporter();
            var level = new List<ElementId> { m_session.Level.Id };
            // A level that is both added and modified, with nothing else changed, is no reason to
            // export again.
            Assert.False(exporter.CanDocumentChangeCanExport(new DocumentChangedEventArgs(document, level, null, level)));
            // Any other modified element, here the LCC instance, calls for an export even when a
            // level changed beside it.
            Assert.True(exporter.CanDocumentChangeCanExport(new DocumentChangedEventArgs(document, level, null, new List<ElementId> { m_session.LccInstance.Id })));
            // Once deleted, its id no longer resolves to a Level, so the deletion counts as a
            // change beyond levels.
            Level deleted = Level.Create(document, 20);
            document.Delete(deleted.Id);
            Assert.True(exporter.CanDocumentChangeCanExport(new DocumentChangedEventArgs(document, null, new List<ElementId> { deleted.Id }, null)));
        }

        // The viewer puts the exported OBJ under its LCC container as it is, so the model comes in Revit's axes (metres,
        // Z up): a wall from (2,2) to (8,2) m, 3 m high, lies at y 2 plus or minus half its width, from z 0 to 3.
        [Fact]
        public void TheExportedViewHoldsTheWallsInRevitAxesInMetres()
        {
            Document document = m_session.Document;
            Wall wall = m_session.Change(() => Wall.Create(document, Line.CreateBound(WallTests.Revit(2, 2, 0), WallTests.Revit(8, 2, 0)),
                m_session.InteriorWall.Id, m_session.Level.Id, AddinSession.Feet(3), 0, false, false));
            // Each run gets a fresh folder, and the finally block removes it with its contents.
            string folder = Directory.CreateTempSubdirectory().FullName;
            try
            {
                Assert.True(document.Export(folder, "view.temp.1", new OBJExportOptions { ViewId = m_session.View.Id, TargetUnit = ExportUnit.Meter }));
                // Only the wall's own object is read: the lines after "o Wall_<id>" up to the next
                // "o " line. OBJ writes '.' decimals, so they are parsed with the invariant
                // culture.
                var vertices = File.ReadAllLines(Path.Combine(folder, "view.temp.1.obj")).SkipWhile(line => line != "o Wall_" + wall.Id).Skip(1)
                    .TakeWhile(line => !line.StartsWith("o ")).Where(line => line.StartsWith("v "))
                    .Select(line => line.Split(' ').Skip(1).Select(n => double.Parse(n, CultureInfo.InvariantCulture)).ToArray()).ToList();
                // A straight wall is a box, so it has 8 corners.
                Assert.Equal(8, vertices.Count);
                Assert.Equal(new[] { 0.0, 3.0 }, vertices.Select(v => System.Math.Round(v[2], 3)).Distinct().OrderBy(z => z));
                // The interior type is 0.2 m thick, so the faces lie at 2 - 0.1 and 2 + 0.1.
                Assert.Equal(new[] { 1.9, 2.1 }, vertices.Select(v => System.Math.Round(v[1], 3)).Distinct().OrderBy(y => y));
                Assert.Equal(new[] { 2.0, 8.0 }, vertices.Select(v => System.Math.Round(v[0], 3)).Distinct().OrderBy(x => x));
            }
            finally
            {
                // The collection shares one document, so the wall is deleted even when an assert
                // fails; otherwise wall counts in other tests would drift.
                m_session.Change(() => document.Delete(wall.Id));
                Directory.Delete(folder, true);
            }
        }
    }
}
