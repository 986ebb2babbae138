/*
 * Serves as the Revit add-in entry point and routes Revit events to a fixed list of
 * sub-applications. OnStartup sets the UI culture from Revit's language, registers the
 * sub-applications and subscribes to Revit and networking events. It also starts networking and a
 * background loop that keeps raising an idle external event. Every Revit event, UI command and
 * viewer update is passed to each sub-application in registration order. Viewer data is stored and
 * flagged by OnRemoteDataChanged, then dispatched by CustomIdleHandler on Revit's API thread
 * together with each sub-application's OnIdling. OnShutdown removes the subscriptions and calls
 * OnExit on each sub-application.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace DordaTra
{
    using Autodesk.Revit.Attributes;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.UI;
    using DordaTra.Resources;

    [Transaction(TransactionMode.Manual)]
    public class MainApplication : IExternalApplication
    {
        /// <summary>
        /// Set in OnStartup. The command classes route their clicks through this instance.
        /// </summary>
        public static MainApplication Instance { get; private set; }
        public static UIControlledApplication Application { get; private set; }
        /// <summary>
        /// The document from the most recent DocumentCreated or DocumentOpened event. Activating a
        /// view doesn't change it.
        /// </summary>
        public static Document Document { get; private set; }
        public static AddInId AddInId { get { return Application?.ActiveAddInId; } }
        public static RevitPluginData PluginData { get; private set; }
        /// <summary>
        /// When true, the level, wall, door and window buttons stay enabled even while the viewer
        /// is hidden.
        /// </summary>
        public static bool UnityEditorMode;
        public static bool IgnoreWarning;
        /// <summary>
        /// Registration order is also the order in which every notification is dispatched.
        /// </summary>
        private List< SubApplication > m_subApplications = new List< SubApplication >();

        private PushButton m_syncCameraAddButton;
        private CustomIdleHandler m_customIdleHandler;

        private ExternalEvent m_customIdleEvent;
        /// <summary>
        /// Keeps the background raise loop running until OnShutdown sets it to false.
        /// </summary>
        private bool m_updating = false;

        /// <summary>
        /// Only the latest viewer data is kept. A second update arriving before the idle handler
        /// runs replaces the first.
        /// </summary>
        private ViewerData m_remoteData;


        public Result OnShutdown(UIControlledApplication application)
        {
            m_updating = false; 
            Networking<RevitPluginData, ViewerData>.RemoteDataChanged -= OnRemoteDataChanged;
            application.ControlledApplication.DocumentChanged -= OnDocumentChanged;
            application.ControlledApplication.DocumentOpened -= OnDocumentOpened;
            application.ViewActivated -= OnViewActivated;
            Application.DockableFrameVisibilityChanged -= OnPaneVisibilityChanged;
            application.SelectionChanged -= OnSelectionChanged;
            foreach (SubApplication subApplication in m_subApplications)
            {
                subApplication.OnExit();
            }
            return Result.Succeeded;
        }

        public Result OnStartup(UIControlledApplication application)
        {

            Instance = this;
            Application = application;
            var localLanguage = Application.ControlledApplication.Language;
            Logger.Debug($"revit start with language {localLanguage}");

            // Both Chinese variants map to zh-CN and every other language maps to en-US.
            // Strings.Culture picks the resource strings and is later sent to the viewer as the
            // language.
            if (localLanguage == Autodesk.Revit.ApplicationServices.LanguageType.Chinese_Simplified ||
                localLanguage == Autodesk.Revit.ApplicationServices.LanguageType.Chinese_Traditional)
            {
                Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("zh-CN");
                Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture("zh-CN");
                Strings.Culture = CultureInfo.CreateSpecificCulture("zh-CN");
            }
            else
            {
                Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("en-US");
                Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture("en-US");
                Strings.Culture = CultureInfo.CreateSpecificCulture("en-US");
            }
           
            PluginData = new RevitPluginData();
        
            // Turns off selection of pinned elements in the Revit UI.
            SelectionUIOptions.GetSelectionUIOptions().SelectPinned = false;

            // The dockable pane is registered once Revit has finished initializing.
            Application.ControlledApplication.ApplicationInitialized += (object s, Autodesk.Revit.DB.Events.ApplicationInitializedEventArgs a) =>
            {
                InitDockablePages();
            };


            // Warnings are deleted there before Revit shows them.
            Application.ControlledApplication.FailuresProcessing += ResolveOpeningWarnings;


            m_subApplications.Add(new ProjectManager(EUICommand.ToolbarWizardClick));

            Toolbar toolbar = new Toolbar(application);
           
            m_subApplications.Add(toolbar);

            m_subApplications.Add(new PointCloudManager());
            
            m_subApplications.Add(new LCCViewer(Toolbar.ViewerButton));

            m_subApplications.Add(new LevelCreator());
            m_subApplications.Add(new WallCreation());
            m_subApplications.Add(new DoorCreation());
            m_subApplications.Add(new WindowCreation());

            m_subApplications.Add(new ViewExporter());
            m_subApplications.Add(new DebugStatus(EUICommand.DebugStatusButtonClick));

            Toolbar.CustomButton levelButton = Toolbar.LevelButton;
            Toolbar.CustomButton wallButton = Toolbar.WallButton;
            // The chained assignment disables all four buttons until the viewer becomes visible.
            bool enable = Toolbar.DoorButton.Enabled = Toolbar.WindowButton.Enabled = false;
            wallButton.Enabled = enable;
            levelButton.Enabled = enable;

            LCCViewer.OnLCCViewerVisibilityChanged += OnLCCViewerVisibilityChanged;
            Application.ControlledApplication.DocumentCreated += OnDocumentCreated;
            Application.ControlledApplication.DocumentChanged += OnDocumentChanged;
            Application.ControlledApplication.DocumentOpened += OnDocumentOpened;
            Application.DockableFrameVisibilityChanged += OnPaneVisibilityChanged;
            Application.SelectionChanged += OnSelectionChanged;
            Application.ViewActivated += OnViewActivated;

            Networking<RevitPluginData, ViewerData>.RemoteDataChanged += OnRemoteDataChanged;
            m_updating = true;
            m_customIdleHandler = new CustomIdleHandler();
            m_customIdleEvent = ExternalEvent.Create(m_customIdleHandler);

            // Raise only queues the handler, which Revit runs when it is idle. The loop asks about
            // every millisecond, so idle work happens whenever Revit allows.
            Task.Run(() =>
            {
                while (m_updating)
                {
                    System.Threading.Thread.Sleep(1);
                    m_customIdleEvent.Raise();
                }
                
            });
            // LocalData.Language is set after networking has started.
            RevitNetworking.Start(ENetworkRole.Revit);
            RevitNetworking.LocalData.Language = Strings.Culture.Name;
            Logger.Debug("Language: " + RevitNetworking.LocalData.Language);
            foreach (SubApplication subApp in m_subApplications)
            {
                subApp.OnStartup();
            }

            return Result.Succeeded;
        }

        /// <summary>
        /// enable is visible || UnityEditorMode. When the viewer appears, each sub-application is
        /// notified, and an exception from one is logged so the rest still run.
        /// </summary>
        void OnLCCViewerVisibilityChanged(bool visible)
        {
            Toolbar.CustomButton levelButton = Toolbar.LevelButton;
            Toolbar.CustomButton wallButton = Toolbar.WallButton;
            bool enable = Toolbar.DoorButton.Enabled = Toolbar.WindowButton.Enabled = visible || UnityEditorMode;
            wallButton.Enabled = enable;
            levelButton.Enabled = enable;
            if (visible)
            {
                foreach (SubApplication subApp in m_subApplications)
                {
                    try
                    {
                        subApp.OnLCCViewerLaunched();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("OnLCCViewerVisibilityChanged Error(" + subApp.GetType().ToString() + "): " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Stores the data and flags it, then raises the event at once so dispatch doesn't wait for
        /// the loop.
        /// </summary>
        void OnRemoteDataChanged(ViewerData data)
        {
            m_remoteData = data;
            m_customIdleHandler.SetDataDirty();
            m_customIdleEvent?.Raise();
        }

        /// <summary>
        /// Every warning-severity failure is deleted and logged at error level. Errors are left for
        /// Revit to handle.
        /// </summary>
        private void ResolveOpeningWarnings(object sender, Autodesk.Revit.DB.Events.FailuresProcessingEventArgs e)
        {
            FailuresAccessor failuresAccessor = e.GetFailuresAccessor();
            IList<FailureMessageAccessor> failureMessages = failuresAccessor.GetFailureMessages();
            foreach (FailureMessageAccessor item in failureMessages)
            {
                FailureSeverity Severity = item.GetSeverity();
                FailureDefinitionId id = item.GetFailureDefinitionId();

                if (Severity == FailureSeverity.Warning)
                {
                    failuresAccessor.DeleteWarning(item);
                    Logger.Error("warning:"+ item.GetDescriptionText());
                }
            }
        }

        /// <summary>
        /// One try block wraps the whole loop, so an exception from one sub-application skips the
        /// later ones for that selection change.
        /// </summary>
        void OnSelectionChanged(object sender, Autodesk.Revit.UI.Events.SelectionChangedEventArgs e)
        {
            try
            {
                foreach (SubApplication subApp in m_subApplications)
                {
                    subApp.OnSelectionChanged(e);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("SELECTION CHANGED EXCEPTION: " + ex.Message);
            }

        }

        private void InitDockablePages()
        {
            // Creates the project wizard pane, docked to the right.
            CustomDockablePane.CreateNew<ProjectWizardpage>(Strings.LCC_Model_Wizard_LCCProjectWizard, Constants.DockablePageId.ProjectWizard, DockPosition.Right, 309);
        }

        /// <summary>
        /// Forwards the visibility change to the pane's page if that page implements
        /// ICustomDockablePage.
        /// </summary>
        private void OnPaneVisibilityChanged(object sender, Autodesk.Revit.UI.Events.DockableFrameVisibilityChangedEventArgs e)
        {
            CustomDockablePane pane;
            if (CustomDockablePane.TryGet(e.PaneId, out pane))
            {
                if (pane?.Page as ICustomDockablePage is ICustomDockablePage dockablePage)
                {
                    (pane?.Page as ICustomDockablePage)?.OnPaneVisibilityChanged(sender, e);
                }
            }
        }

        /// <summary>
        /// Every sub-application receives every command and decides for itself whether to act. They
        /// all share the same ref message.
        /// </summary>
        public void OnUICommand(EUICommand command, ExternalCommandData revit, ref string message, ElementSet elements)
        {
            foreach (SubApplication subApp in m_subApplications)
            {
                subApp.OnUICommand(command, revit, ref message, elements);
            }
        }

        public void SendEvent(ELCCEvent evtName, params object[] args)
        {
            foreach (SubApplication subApp in m_subApplications)
            {
                subApp.OnLCCEvent(evtName, args);
            }
        }

        public void OnViewActivated(object sender, Autodesk.Revit.UI.Events.ViewActivatedEventArgs args)
        {
            foreach (SubApplication subApp in m_subApplications)
            {
                subApp.OnViewActivated(sender, args);
            }
        }
        public void OnDocumentCreated(object sender , Autodesk.Revit.DB.Events.DocumentCreatedEventArgs args)
        {

            // Document is updated before the sub-applications are notified, so they can read the
            // new document.
            Document = args.Document;
            foreach (SubApplication subApp in m_subApplications)
            {
                subApp.OnDocumentOpenOrCreate(sender, args);
            }
        }
        
        public void OnDocumentOpened(object sender, Autodesk.Revit.DB.Events.DocumentOpenedEventArgs args)
        {
            Document = args.Document;
            foreach (SubApplication subApp in m_subApplications)
            {
                subApp.OnDocumentOpenOrCreate(sender, args);
            }
        }

        public void OnDocumentChanged(object sender, Autodesk.Revit.DB.Events.DocumentChangedEventArgs args)
        {
            if (m_subApplications == null)
            {
                return;
            }
            foreach (SubApplication subApp in m_subApplications)
            {
                subApp.OnDocumentChanged(sender, args);
            }
        }

        /// <summary>
        /// Runs on Revit's API thread whenever the idle event fires. It first dispatches pending
        /// viewer data and then gives networking and each sub-application an idle tick.
        /// </summary>
        class CustomIdleHandler : IExternalEventHandler
        {
            public void SetDataDirty()
            {
                m_remoteDataDirty = true;
            }

            bool m_remoteDataDirty = false;

            public void Execute(UIApplication app)
            {
                if (MainApplication.Instance == null)
                {
                    return;
                }
                if (m_remoteDataDirty)
                {
                    ViewerData remoteData = MainApplication.Instance.m_remoteData;
                    if (RevitNetworking.Instance != null)
                    {
                        // Adopts the viewer's UDP port whenever it differs from the current one.
                        if (RevitNetworking.Instance.RemoteUDPPort != remoteData.UDPPort)
                        {
                            RevitNetworking.Instance.RemoteUDPPort = remoteData.UDPPort;
                        }
                    }
                    if (MainApplication.Instance.m_subApplications != null)
                    {
                        var events = remoteData.GetEvents();
                        bool isInit = false;
                        var reasons = remoteData.GetUpdateReasons();
                        if (reasons != null)
                        {
                            // An Init reason marks local data for a viewer-init update and
                            // triggers OnViewerInit below.
                            if (reasons.Contains(RemoteDataUpdateReason.Init))
                            {
                                isInit = true;
                                RevitNetworking.LocalData.MarkDirty(RemoteDataUpdateReason.Revit_InitViewer);
                            }
                        }
                        // For each sub-application in turn, the order is OnRemoteDataChange, then
                        // every event, then OnViewerInit. Exceptions here aren't caught, so the
                        // dirty flag stays set and the same data is dispatched again on the next
                        // run.
                        foreach (SubApplication subApp in MainApplication.Instance.m_subApplications)
                        {
                            subApp.OnRemoteDataChange(remoteData);
                            if (events != null && events.Count > 0)
                            {
                                foreach (object evt in events)
                                {
                                    subApp.OnViewerEvent(evt);
                                }
                            }
                            if (isInit)
                            {
                                subApp.OnViewerInit();
                            }
                        }
                    }
                    m_remoteDataDirty = false;
                }

                // Networking is updated on every run, whether or not new data arrived.
                if(RevitNetworking.Instance != null)
                {
                    RevitNetworking.Instance.Updating();
                }
                if (MainApplication.Instance?.m_subApplications != null)
                {
                    // Each OnIdling call is guarded on its own, so one failing sub-application
                    // doesn't stop the others.
                    for (int i = 0; i < MainApplication.Instance.m_subApplications.Count; i++)
                    {
                        SubApplication subApp = MainApplication.Instance.m_subApplications[i];
                        try
                        {
                            subApp.OnIdling();
                        }
                        catch (Exception ex)
                        {
                            Logger.Error($"{subApp.GetType().Name} Error when Idling:" + ex.Message);
                        }
                    }
                }
            }



            public string GetName()
            {
                return "Custom Idle Event";
            }
        }
    }

}
