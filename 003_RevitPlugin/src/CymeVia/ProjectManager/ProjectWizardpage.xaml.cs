/*
 * Code-behind for the wizard page that lists loaded .lcc point-cloud models and shows the
 * document's unit settings. The file button opens a Revit file dialog and rejects a path that is
 * already listed or whose folder lacks data.bin or index.bin. A valid path goes to
 * PointCloudManager.TryLoadLCC. The page never adds or removes rows itself; the list is rebuilt
 * when UpdateList is called. The first row drives the name and splat-count labels, and an empty
 * list clears the shared LCC path.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using static DordaTra.ElementDB;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices.JavaScript;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Media3D;

namespace DordaTra
{
    public partial class ProjectWizardpage : Page
    {
        public ObservableCollection<LCCLoadItem> LCCLoadItems
        {
            get => m_LCCLoadItems; set => m_LCCLoadItems = value;
        }
        /// <summary>
        /// The list box is bound to this instance once in the constructor, so change its contents
        /// in place rather than assigning a new collection.
        /// </summary>
        ObservableCollection<LCCLoadItem> m_LCCLoadItems = new ObservableCollection<LCCLoadItem>();

        public ProjectWizardpage()
        {
            InitializeComponent();
            buttonFile.Click += OnFileSelectClick;
            listBoxLoadedLCC.ItemsSource = LCCLoadItems;
        }

        /// <summary>
        /// Returns the user-visible path of the chosen file, or "" when the dialog is cancelled or
        /// the selected path is empty; the dialog is disposed in both cases.
        /// </summary>
        private string SelectLCCFile()
        {
            string result = "";
            // The filter string has the form "label|*.lcc", so only .lcc files are offered.
            FileOpenDialog fileOpenDialog = new FileOpenDialog(DordaTra.Resources.Strings.LCC_Model + "|*.lcc");
            fileOpenDialog.Title = DordaTra.Resources.Strings.LCC_Model_Wizard_File;
            if (fileOpenDialog.Show() == ItemSelectionDialogResult.Confirmed)
            {
                ModelPath path = fileOpenDialog.GetSelectedModelPath();
                if (!path.Empty)
                {
                    result = ModelPathUtils.ConvertModelPathToUserVisiblePath(path);
                }
                path.Dispose();
            }
            fileOpenDialog.Dispose();
            return result;
        }

        bool ValidLCCSelection(string path)
        {
            // EndsWith here is case-sensitive, so a file named model.LCC is rejected.
            if(!path.EndsWith(".lcc"))
            {
                MessageBox.Show(DordaTra.Resources.Strings.MessageBox_LCCModelInvalid, DordaTra.Resources.Strings.MessageBox_Error, MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            // A model folder must also hold data.bin and index.bin beside the .lcc file. Each
            // missing file gets its own log line but the same message box.
            var parentFolder = Path.GetDirectoryName(path);
            var dataPath = parentFolder + "//data.bin";
            var indexPath = parentFolder + "//index.bin";

            if(!File.Exists(dataPath))
            {
                Logger.Debug("data.bin missing!");
                MessageBox.Show(DordaTra.Resources.Strings.MessageBox_LCCModelInvalid, DordaTra.Resources.Strings.MessageBox_Error, MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            if(!File.Exists(indexPath))
            {
                Logger.Debug("index.bin missing!");
                MessageBox.Show(DordaTra.Resources.Strings.MessageBox_LCCModelInvalid, DordaTra.Resources.Strings.MessageBox_Error, MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            return true;
        }

        private void OnFileSelectClick(object sender, RoutedEventArgs e)
        {
            var selPath = SelectLCCFile();
            if (!string.IsNullOrEmpty(selPath))
            {
                // Exact string match against the paths already listed.
                bool isAlreadyLoaded = false;
                foreach(var item in LCCLoadItems)
                {
                    if(selPath == item.LCCPath)
                    {
                        isAlreadyLoaded = true;
                        break;
                    }
                }

                if(isAlreadyLoaded)
                {
                    TaskDialog.Show(DordaTra.Resources.Strings.MessageBox_Tips, DordaTra.Resources.Strings.MessageBox_TargetLCCModelAlreadyLoaded);
                    return;
                }

                if (ValidLCCSelection(selPath))
                {
                    // Nothing is added to LCCLoadItems here; the new row appears once the list is
                    // rebuilt through UpdateList.
                    PointCloudManager.TryLoadLCC(selPath);
                }
            }
        }

        /// <summary>
        /// Rebuilds the collection from scratch and skips null items and items with an empty name
        /// or path. The first remaining row, or null when none remain, then feeds the info labels.
        /// </summary>
        public void UpdateList(List<LCCPointCloud.InstanceData> items)
        {
            LCCLoadItems.Clear();
            foreach (var item in items)
            {
                if (!string.IsNullOrEmpty(item?.Name) && !string.IsNullOrEmpty(item?.LCCPath))
                {
                    var lccItem = new LCCLoadItem();
                    lccItem.ElementID = item.InstanceId;
                    lccItem.LCCName = item.Name;
                    lccItem.LCCPath = item.LCCPath;
                    lccItem.Splats = item.Splats;
                    LCCLoadItems.Add(lccItem);
                }
            }

            UpdateCurrentLCCInfo(LCCLoadItems.FirstOrDefault());
        }

        /// <summary>
        /// With no row, the labels show "-". A non-empty shared LCC path is also cleared and marked
        /// dirty with Revit_UpdateLCCPath, so the change is published.
        /// </summary>
        void UpdateCurrentLCCInfo(LCCLoadItem item)
        {
            if(item != null)
            {
                labelFileName.Content = item.LCCName;
                labelPointCountDisplay.Content = item.Splats;
            }
            else
            {
                labelFileName.Content = "-";
                labelPointCountDisplay.Content = "-";
                if(!string.IsNullOrEmpty(RevitNetworking.LocalData.LCCPath))
                {
                    RevitNetworking.LocalData.LCCPath = "";
                    RevitNetworking.LocalData.MarkDirty(RemoteDataUpdateReason.Revit_UpdateLCCPath);
                }
            }
        }

        public void UpdateUnitInfo()
        {
            // MainApplication.Document must be set, because it is used without a null check. The
            // labels show the display unit system and the units chosen for length, area and
            // volume.
            var units = MainApplication.Document.GetUnits();
            labelUnitSystemDisplay.Content = MainApplication.Document.DisplayUnitSystem.ToString();
            labelLengthUnitDisplay.Content = LabelUtils.GetLabelForUnit(units.GetFormatOptions(SpecTypeId.Length).GetUnitTypeId());
            labelAreaUnitDisplay.Content = LabelUtils.GetLabelForUnit(units.GetFormatOptions(SpecTypeId.Area).GetUnitTypeId());
            labelVolumnUnitDisplay.Content = LabelUtils.GetLabelForUnit(units.GetFormatOptions(SpecTypeId.Volume).GetUnitTypeId());
        }

        /// <summary>
        /// The row to delete is the first one whose gridLCCItem element has the mouse over it. If
        /// no row qualifies, nothing happens.
        /// </summary>
        public void OnLCCItemDeleteClick(object sender, RoutedEventArgs e)
        {
            if(listBoxLoadedLCC?.Items == null || listBoxLoadedLCC.Items.Count == 0)
            {
                return;
            }

            int deleteIdx = -1;
            for(int i = 0; i < listBoxLoadedLCC.Items.Count; ++i)
            {
                var row = Util.GetRowControl(listBoxLoadedLCC, i, "gridLCCItem");
                if(row != null && row.IsMouseOver)
                {
                    deleteIdx = i;
                    break;
                }
            }

            if(deleteIdx >= 0)
            {
                DeleteItem(deleteIdx);
            }
        }

        void DeleteItem(int idx)
        {
            // The index is checked against the list box's count and then used on LCCLoadItems;
            // this works because that collection is the list box's ItemsSource, so the two counts
            // match.
            if (listBoxLoadedLCC?.Items == null || listBoxLoadedLCC.Items.Count == 0 || idx < 0 || idx > listBoxLoadedLCC.Items.Count - 1)
            {
                return;
            }

            var item = LCCLoadItems[idx];
            if(item != null)
            {
                Logger.Debug($"try delete point cloud instance:{item.ElementID}");
                // Only the element id and path are handed to PointCloudManager; the row leaves the
                // list when the list is next rebuilt.
                PointCloudManager.TryDeleteLCCPointCloud(item.ElementID, item.LCCPath);
            }
        }
    }
}
