using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI.Events;
using DordaTra;
using Xunit;

namespace RevitPlugin.Tests
{
    /// <summary>
    /// The collection shares one AddinSession, so these tests run one at a time against the same
    /// document and the same static state.
    /// </summary>
    [Collection(AddinSession.Name)]
    public class DocumentEventTests
    {
        private readonly AddinSession m_session;

        public DocumentEventTests(AddinSession session)
        {
            m_session = session;
        }

        // DocumentOpened (raised when the session starts) gave MainApplication and the sub-apps the document;
        // DocumentChanged and ViewActivated reach the sub-apps as MainApplication's handlers pass them on.
        [Fact]
        public void DocumentEventsReachMainApplicationAndTheSubApplications()
        {
            Document document = m_session.Document;
            Assert.Same(document, MainApplication.Document);
            Assert.Equal(m_session.FloorPlanType.Id, LevelCreator.FloorPlanId);

            // LevelCreator resends the levels on every change
            Level added;
            using (var transaction = new Transaction(document, "add a level"))
            {
                transaction.Start();
                added = Level.Create(document, 10);
                transaction.Commit();
            }
            // Raised by hand after the commit, so the new level already exists when the handler
            // collects the levels.
            m_session.Revit.ControlledApplication.RaiseDocumentChanged(new DocumentChangedEventArgs(document, new List<ElementId> { added.Id }, null, null));
            Assert.Contains(RevitNetworking.LocalData.Levels, level => level.Id == added.Id.Value && level.Name == added.Name);
            Assert.Contains(RemoteDataUpdateReason.Revit_UpdateLevels, RevitNetworking.LocalData.GetUpdateReasons());

            // PointCloudManager hides the loaded LCC in the view the user turns to
            View previous = document.ActiveView;
            View other = document.ActiveView = document.Add(new View3D());
            m_session.Revit.RaiseViewActivated(new ViewActivatedEventArgs(previous, other));
            // The original view is made active again before the check, so later tests in the
            // collection find it active; the hidden state checked is the one the handler set on
            // the other view.
            document.ActiveView = previous;
            Assert.True(m_session.LccInstance.IsHidden(other));
        }
    }
}
