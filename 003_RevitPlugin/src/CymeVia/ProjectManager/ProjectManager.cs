/*
 * Runs the point-cloud project pane as a sub-application, and supplies a per-user working folder,
 * a per-document data folder and the plugin assembly's location. The constructor subscribes to
 * PointCloudManager.OnLCCListUpdate, and that handler only sets a dirty flag. The real work
 * happens later in OnIdling, which reads the loaded list, refreshes the page, and pushes the first
 * entry's path to RevitNetworking.LocalData when it has changed. OnIdling also disables the wizard
 * ribbon button while the pane is shown. Opening or creating a document refreshes the page's unit
 * labels.
 */
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI.Events;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media.Media3D;

namespace DordaTra
{
    public class ProjectManager : SubApplicationWithPage<ProjectWizardpage>
    {       
        /// <summary>
        /// Cached after the first successful build, so later reads skip the environment lookup and
        /// folder creation.
        /// </summary>
        private static string m_tempPath;
        private static string m_assemblePath;
        static ProjectManager m_instance;
        bool m_lccListDirty;
        public static string TempararyPath
        {
            get
            {
                var tempPath = Environment.GetEnvironmentVariable("temp"); // windows
                if (string.IsNullOrEmpty(m_tempPath) && !string.IsNullOrEmpty(tempPath))
                {
                    m_tempPath = Directory.GetParent(tempPath)?.FullName;
                    m_tempPath = Path.Combine(m_tempPath, "dordatra");
                    if (!Directory.Exists(m_tempPath))
                    {
                        Directory.CreateDirectory(m_tempPath);
                    }
                    return m_tempPath;
                }

                if (!string.IsNullOrEmpty(m_tempPath))
                {
                    return m_tempPath;
                }
                return "";
            }
        }
        public static string GetDataPath()
        {
            string dataPath = "";
            if (!string.IsNullOrEmpty(MainApplication.Document?.PathName))
            {
                // The data folder sits beside the saved document file. A document that was never
                // saved has no PathName, so "" is returned and no folder is created.
                dataPath = Path.GetDirectoryName(MainApplication.Document.PathName) + "\\tmp_data";
                if (!Directory.Exists(dataPath))
                {
                    Directory.CreateDirectory(dataPath);
                }
            }
            return dataPath;
        }


        public static string AssemblePath
        {
            get
            {
                if (string.IsNullOrEmpty(m_assemblePath))
                {
                    // Location of the plugin DLL; ribbon buttons pass it as the assembly that
                    // holds their command classes.
                    m_assemblePath = Assembly.GetExecutingAssembly().Location;
                }
                return m_assemblePath;
            }
        }

        public ProjectManager(EUICommand toggleCommand) : base(toggleCommand) 
        {
            // Only a flag is set here; the page and the shared data are brought up to date on the
            // next idle call.
            m_instance = this;
            PointCloudManager.OnLCCListUpdate += () =>
                        {
                            m_lccListDirty = true;
                        };
        }

        public override void OnDocumentOpenOrCreate(object sender, RevitAPIPostDocEventArgs e)
        {
            base.OnDocumentOpenOrCreate(sender, e);
            m_page?.UpdateUnitInfo();
        }

        public override void OnIdling() 
        {
            base.OnIdling();
            if (m_ui != null)
            {
                // Keeps the wizard button from reopening a pane that is already showing.
                Toolbar.WizardButton.Enabled = !m_ui.IsShown;
            }

            if (m_lccListDirty)
            {
                var curLCCs = PointCloudManager.GetLoadedLCCs();
                m_instance?.m_page?.UpdateList(curLCCs);
                var firstLCCInstance = curLCCs.FirstOrDefault();
                // An empty list and a null path both become "", so removing every cloud also
                // clears the shared path.
                var firstLCCPath = firstLCCInstance == null || firstLCCInstance.LCCPath == null ? "" : firstLCCInstance.LCCPath;
                if (RevitNetworking.LocalData.LCCPath != firstLCCPath)
                {
                    RevitNetworking.LocalData.LCCPath = firstLCCPath;
                    RevitNetworking.LocalData.MarkDirty(RemoteDataUpdateReason.Revit_UpdateLCCPath);
                }
                m_lccListDirty = false;
            }
        }

        public override void OnViewActivated(object sender, ViewActivatedEventArgs args)
        {
            base.OnViewActivated(sender, args);
        }
    }    
}
