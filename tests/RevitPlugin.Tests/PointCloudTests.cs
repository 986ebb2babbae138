using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using DordaTra;
using Xunit;
using InstanceData = DordaTra.ElementDB.LCCPointCloud.InstanceData;

namespace RevitPlugin.Tests
{
    // The LCC point clouds of the document: PointCloudManager below the Wizard pane (whose file dialog and
    // ValidLCCSelection are WPF) and the per-document list in ElementDB.LCCPointCloud.
    [Collection(AddinSession.Name)]
    public class PointCloudTests : IDisposable
    {
        private readonly AddinSession m_session;
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder, removed in
        /// Dispose.
        /// </summary>
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), "lcc-" + Guid.NewGuid().ToString("N"));

        public PointCloudTests(AddinSession session)
        {
            m_session = session;
        }

        public void Dispose()
        {
            if (Directory.Exists(m_folder))
            {
                // Recursive: the folder holds the scan's subfolders and files.
                Directory.Delete(m_folder, true);
            }
        }

        // a scan: <folder>/meta.lcc with its splat counts, index.bin (and data.bin) beside it, <semantic>/map.rcp
        private string WriteScan(string folder, string semantic, bool withDataBin)
        {
            Directory.CreateDirectory(folder);
            Directory.CreateDirectory(semantic);
            File.WriteAllText(Path.Combine(semantic, "map.rcp"), "");
            File.WriteAllText(Path.Combine(folder, "index.bin"), "");
            if (withDataBin)
            {
                File.WriteAllText(Path.Combine(folder, "data.bin"), "");
            }
            // The first splat count, 1234, is the one reported as Splats.
            File.WriteAllText(Path.Combine(folder, "meta.lcc"), "{\"version\":\"1.0\",\"splats\":[1234,56]}");
            return Path.Combine(folder, "meta.lcc");
        }

        // the Wizard's file choice: queued, then loaded on the next idle, which also starts the viewer
        private InstanceData Load(string lccPath)
        {
            File.Delete(Path.Combine(m_session.ViewerFolder, "quit"));
            PointCloudManager.TryLoadLCC(lccPath);
            m_session.Idle();
            // Loading started the viewer; closing it here means the next test does not find it
            // running.
            Assert.True(m_session.CloseViewer());
            return PointCloudManager.GetLoadedLCCs().Single(lcc => lcc.LCCPath == lccPath);
        }

        // The loaded LCC is a pinned point cloud of its map.rcp, hidden in the view, saved in the document's list and
        // named after its folder; the delete button's request removes the instance on the next idle and marks it removed.
        [Fact]
        public void AnLCCIsLoadedOnTheNextIdleAndDeletedOnTheOneAfter()
        {
            Document document = m_session.Document;
            // The space in the folder name becomes an underscore in the name, "office_scan".
            string scan = Path.Combine(m_folder, "office scan");
            InstanceData loaded = Load(WriteScan(scan, Path.Combine(scan, "semantic-result"), true));

            Assert.Equal("office_scan", loaded.Name);
            Assert.Equal(1234, loaded.Splats);
            var instance = Assert.IsType<PointCloudInstance>(document.GetElement(new ElementId(loaded.InstanceId)));
            var type = (PointCloudType)document.GetElement(instance.GetTypeId());
            // Both sides are full paths, so the comparison does not depend on how the path was
            // written.
            Assert.Equal(Path.Combine(scan, "semantic-result", "map.rcp"), Path.GetFullPath(ModelPathUtils.ConvertModelPathToUserVisiblePath(type.GetPath())));
            Assert.True(instance.Pinned);
            Assert.True(instance.IsHidden(document.ActiveView));
            Assert.Contains(ElementDB.LCCPointCloud.Get(document), saved => saved.LCCPath == loaded.LCCPath && saved.InstanceId == loaded.InstanceId);

            PointCloudManager.TryDeleteLCCPointCloud(loaded.InstanceId, loaded.LCCPath);
            m_session.Idle();
            Assert.False(instance.IsValidObject);
            Assert.DoesNotContain(PointCloudManager.GetLoadedLCCs(), lcc => lcc.LCCPath == loaded.LCCPath);
            // With true, Get also returns entries marked Removed; the entry stays in the list,
            // flagged.
            Assert.True(ElementDB.LCCPointCloud.Get(document, true).Single(saved => saved.LCCPath == loaded.LCCPath).Removed);
        }

        // Only the Wizard page's ValidLCCSelection looks for data.bin: PointCloudManager loads the scan without it. An
        // .lcc in a "render" folder is named after the scan folder above, whose semantic-result holds the map.rcp.
        [Fact]
        public void AScanWithoutDataBinIsLoadedByPointCloudManager()
        {
            string scan = Path.Combine(m_folder, "site");
            InstanceData loaded = Load(WriteScan(Path.Combine(scan, "render"), Path.Combine(scan, "semantic-result"), false));

            Assert.Equal("site", loaded.Name);
            Assert.Equal(Path.Combine(scan, "semantic-result", "map.rcp"), Path.GetFullPath(loaded.RCPPath));
            Assert.IsType<PointCloudInstance>(m_session.Document.GetElement(new ElementId(loaded.InstanceId)));

            PointCloudManager.TryDeleteLCCPointCloud(loaded.InstanceId, loaded.LCCPath);
            // Deleted again so the scan does not stay in the shared document for later tests.
            m_session.Idle();
        }

        // On opening, the saved list is matched to the document's point clouds by instance id or RCP path: the session's
        // entry, saved without an instance id, gets its instance's, is saved so, and that point cloud is pinned and hidden.
        [Fact]
        public void OpeningTheDocumentMatchesTheSavedListToItsPointCloudsAndHidesThem()
        {
            // "/scan/meta.lcc" is the session's own entry.
            InstanceData scan = PointCloudManager.GetLoadedLCCs().Single(lcc => lcc.LCCPath == "/scan/meta.lcc");
            Assert.Equal(m_session.LccInstance.Id.Value, scan.InstanceId);
            Assert.Contains(ElementDB.LCCPointCloud.Get(m_session.Document), saved => saved.LCCPath == scan.LCCPath && saved.InstanceId == scan.InstanceId);
            Assert.True(m_session.LccInstance.Pinned);
            Assert.True(m_session.LccInstance.IsHidden(m_session.View));
        }

        // A point cloud whose type has an empty path: matching it throws (Path.GetFullPath("")) out of the open handler,
        // after the loaded list was cleared and before the LCCs are hidden.
        [Fact]
        public void APointCloudWithAnEmptyPathBreaksTheDocumentOpen()
        {
            Document document = m_session.Document;
            var cloud = PointCloudInstance.Create(document, PointCloudType.Create(document, "rcp", "").Id, Transform.Identity);
            // Shown first, so the check after the throw proves the hiding step was never reached.
            m_session.View.UnhideElements(new[] { m_session.LccInstance.Id });

            Assert.Throws<ArgumentException>(() => m_session.Revit.ControlledApplication.RaiseDocumentOpened(document));
            // The loaded list was already emptied when the throw left the handler.
            Assert.Equal(0, PointCloudManager.LCCPointClouds);
            Assert.False(m_session.LccInstance.IsHidden(m_session.View));

            document.Delete(cloud.Id);
            // With the empty-path cloud gone, the open runs through and hides the LCC again,
            // restoring the state for other tests.
            m_session.Revit.ControlledApplication.RaiseDocumentOpened(document);
            Assert.True(m_session.LccInstance.IsHidden(m_session.View));
        }

        // Refresh (the overlay's Clear button) pins and hides the LCC point clouds that a filter showed.
        [Fact]
        public void RefreshHidesTheLCCPointCloudsAgain()
        {
            PointCloudInstance instance = m_session.LccInstance;
            m_session.View.UnhideElements(new[] { instance.Id });
            // Shown and unpinned, which is what a filter leaves behind.
            instance.Pinned = false;

            m_session.Command(EUICommand.ToolbarPointsOverlayRefresh);
            Assert.True(instance.IsHidden(m_session.View));
            Assert.True(instance.Pinned);
        }
    }
}
