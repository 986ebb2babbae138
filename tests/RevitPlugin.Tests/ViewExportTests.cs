using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using DordaTra;
using Xunit;

namespace RevitPlugin.Tests
{
    // ViewExporter's export writes into ProjectManager.TempararyPath (WPF here) before it looks for a view, so only
    // its rule for which document changes call for a new export runs.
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
            Assert.False(exporter.CanDocumentChangeCanExport(new DocumentChangedEventArgs(document, level, null, level)));
            Assert.True(exporter.CanDocumentChangeCanExport(new DocumentChangedEventArgs(document, level, null, new List<ElementId> { m_session.LccInstance.Id })));
            Level deleted = Level.Create(document, 20);
            document.Delete(deleted.Id);
            Assert.True(exporter.CanDocumentChangeCanExport(new DocumentChangedEventArgs(document, null, new List<ElementId> { deleted.Id }, null)));
        }
    }
}
