/*
 * Exports a 3D view of the current document as an OBJ file into the project's temporary folder and
 * publishes its path, a random id and the material names of walls, doors and windows through
 * LocalData. Document open and qualifying document changes set m_viewDirty. OnIdling then calls
 * ExportView on every idle until an export succeeds, because only a successful export clears the
 * flag. Before each export, older "view.temp.*" files beyond the ten newest are deleted, and on
 * exit the latest exported OBJ is removed.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using View = Autodesk.Revit.DB.View;

namespace DordaTra
{
    public class ViewExporter : SubApplication
    {
        private View m_lastActiveView = null;
        private bool m_viewDirty = false;

        /// <summary>
        /// Read from ProjectManager on every access, so a changed temporary path is picked up on
        /// the next export.
        /// </summary>
        private string m_outputPath => ProjectManager.TempararyPath;
        private string m_currentExportedPath = "";

        public ViewExporter()
        {
        }

        /// <summary>
        /// Returns true when any added, deleted or modified id refers to something other than a
        /// Level; an id that GetElement resolves to null also counts as such a change.
        /// </summary>
        internal bool CanDocumentChangeCanExport(DocumentChangedEventArgs args)
        {
            var doc = args.GetDocument();
            var added = args.GetAddedElementIds();
            var deleted = args.GetDeletedElementIds();
            var modified = args.GetModifiedElementIds();

            // Returns true for a null or empty collection, or one holding only Levels, so the AND
            // below means "nothing but level edits".
            Func<ICollection<ElementId>, bool> haveNonLevelElementChanges = (ICollection<ElementId> collection) =>
            {
                if (collection == null || collection.Count == 0)
                    return true;

                foreach (var id in collection)
                {
                    var e = doc.GetElement(id);
                    if (e is Level)
                        continue;
                    else
                        return false;
                }

                return true;
            };

            var noChanges = haveNonLevelElementChanges(added) && haveNonLevelElementChanges(deleted) && haveNonLevelElementChanges(modified);
            return !noChanges;
        }

        public override void OnIdling()
        {
            base.OnIdling();

            // A failed export or a missing 3D view leaves the flag set, so the attempt repeats on
            // later idle calls.
            if (m_viewDirty)
                ExportView();
        }

        public override void OnDocumentOpenOrCreate(object sender, RevitAPIPostDocEventArgs e)
        {
            base.OnDocumentOpenOrCreate(sender, e);
            m_viewDirty = true;
        }

        public override void OnDocumentChanged(object sender, DocumentChangedEventArgs args)
        {
            base.OnDocumentChanged(sender, args);
            if(RevitNetworking.LocalData!=null)
            {
                // The first export is forced while no path has been published yet, whatever
                // changed.
                if (string.IsNullOrEmpty(RevitNetworking.LocalData.ExportedViewPath) || CanDocumentChangeCanExport(args))
                {
                    m_viewDirty = true;
                }
            }
        }

        public void ExportView()
        {
            if (SubApplication.Document == null)
                return;

            #region cleanup garbaged export files
            var maxInvalidFiles = 10;
            Action<string> cleanup = (string pattern) =>
            {
                // Files are ordered oldest first by creation time and deleted from the front: with
                // 13 matches the 3 oldest go, leaving 10.
                var files = Directory.GetFiles(m_outputPath, pattern)?.OrderBy(p => File.GetCreationTime(p).Ticks);
                if (files != null && files.Count() > maxInvalidFiles)
                {
                    var removeCount = files.Count() - maxInvalidFiles;
                    foreach (var file in files)
                    {
                        File.Delete(file);
                        removeCount--;
                        if (removeCount <= 0)
                            break;
                    }
                }
            };

            cleanup("view.temp.*");
            #endregion

            // The random number in [0, int.MaxValue) names the file and is published as
            // ExportedViewID alongside the path.
            var random = new System.Random();
            var exportedViewId = random.Next(0, int.MaxValue);
            var exportedFileName = $"view.temp.{exportedViewId}";

            var exportView = GetExportableView();
            if (exportView == null)
                return;

            var objExportOptions = new OBJExportOptions
            {
                ViewId = exportView.Id,
                TargetUnit = ExportUnit.Meter,
            };

            // Export writes under m_outputPath with this base name; the stored path assumes the
            // ".obj" extension is appended.
            if (SubApplication.Document.Export(m_outputPath, exportedFileName, objExportOptions))
            {
                //update plugin data
                LocalData.ExportedViewID = exportedViewId;
                LocalData.ExportedViewPath = Path.Combine(m_outputPath, exportedFileName + ".obj");
                m_currentExportedPath = LocalData.ExportedViewPath;

                //sync wall materials
                try
                {
                    // One name per material id of each wall, excluding paint materials and keeping
                    // duplicates across walls.
                    LocalData.CurrentWalls = new FilteredElementCollector(SubApplication.Document)
                        .OfClass(typeof(Wall))
                        ?.SelectMany(e => e.GetMaterialIds(false))
                        ?.Select(id => SubApplication.Document.GetElement(id))
                        ?.Select(e => e.Name)
                        ?.ToList();

                    //sync door materials
                    LocalData.CurrentDoors = new FilteredElementCollector(SubApplication.Document)
                        .OfClass(typeof(FamilyInstance))
                        ?.OfCategory(BuiltInCategory.OST_Doors)
                        ?.SelectMany(e => e.GetMaterialIds(false))
                        ?.Select(id => SubApplication.Document.GetElement(id))
                        ?.Select(e => e.Name)
                        ?.ToList();

                    if (LocalData.CurrentDoors == null)
                        LocalData.CurrentDoors = new List<string>();

                    // The default flexible material name is added after the collected names, so
                    // the list is never empty once this line runs.
                    LocalData.CurrentDoors.Add(Constants.DefaultFlexibleDoorMaterialName);

                    //sync window materials
                    LocalData.CurrentWindows = new FilteredElementCollector(SubApplication.Document)
                        .OfClass(typeof(FamilyInstance))
                        ?.OfCategory(BuiltInCategory.OST_Windows)
                        ?.SelectMany(e => e.GetMaterialIds(false))
                        ?.Select(id => SubApplication.Document.GetElement(id))
                        ?.Select(e => e.Name)
                        ?.ToList();

                    if (LocalData.CurrentWindows == null)
                        LocalData.CurrentWindows = new List<string>();
                    LocalData.CurrentWindows.Add(Constants.DefaultFlexibleWindowMaterialName);
                }
                catch (System.Exception ex)
                {
                    // A failure here is only logged; the export is still announced and the dirty
                    // flag still cleared.
                    Logger.Debug(ex.Message);
                }

                LocalData.MarkDirty(RemoteDataUpdateReason.Revit_ViewExported);
                m_viewDirty = false;
            }
        }

        public override void OnExit()
        {
            base.OnExit();

            // Only the most recent export is deleted here; older temp files are left to the
            // cleanup in ExportView.
            if (!string.IsNullOrEmpty(m_currentExportedPath))
            {
                if (File.Exists(m_currentExportedPath))
                {
                    File.Delete(m_currentExportedPath);
                }
            }
        }

        #region helpers
        /// <summary>
        /// Prefers the active 3D view, then the last exported view if it is still valid and in this
        /// document, then the first printable 3D view.
        /// </summary>
        private View GetExportableView()
        {
            View v = null;

            if (SubApplication.Document.ActiveView.ViewType == ViewType.ThreeD)
            {
                v = SubApplication.Document.ActiveView;
            }
            else if (m_lastActiveView != null && m_lastActiveView.IsValidObject && m_lastActiveView.Document.Equals(SubApplication.Document))
            {
                v = m_lastActiveView;
            }
            else
            {
                v = new FilteredElementCollector(SubApplication.Document)
                            .OfClass(typeof(View3D))
                            .Cast<View3D>()
                            .Where(v => v.ViewType == ViewType.ThreeD && v.CanBePrinted)
                            .FirstOrDefault();
            }

            // Caching lets a later 2D active view still export the same 3D view.
            if (v != null)
                m_lastActiveView = v;

            return v;
        }
        #endregion
    }
}
