/*
 * Defines the base for plugin features that the main application drives through virtual callbacks
 * for document, view, selection, idle, UI-command, viewer and lifecycle events. The defaults do
 * nothing except record the current document and UI document. SubApplicationWithPage adds a
 * dockable pane, looked up by its page type T on first use. It shows or hides that pane when the
 * feature's own toggle command arrives.
 */
using System.Text.Json;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Document = Autodesk.Revit.DB.Document;
using SelectionChangedEventArgs = Autodesk.Revit.UI.Events.SelectionChangedEventArgs;

namespace DordaTra
{
    public abstract class SubApplication
    {
        /// <summary>
        /// Static, so one value serves every sub-application. An open or create event with a null
        /// document leaves the previous value in place.
        /// </summary>
        protected static Document Document { get; private set; }
        protected UIDocument UIDocument { get; private set; }
        protected RevitPluginData LocalData => RevitNetworking.LocalData;
        /// <summary>
        /// Forwards to MainApplication.Instance, so a sub-application needs no reference of its own
        /// to it.
        /// </summary>
        protected void SendEvent(ELCCEvent evt, params object[] args)
        {
            MainApplication.Instance.SendEvent(evt, args);
        }

        protected void SaveDocument()
        {
            // Skips a document that was never saved to disk, since such a document has no path
            // name to save to.
            if(!string.IsNullOrEmpty(Document?.PathName))
            {
                Document.Save();
            }
        }

        public virtual void OnDocumentOpenOrCreate(object sender, RevitAPIPostDocEventArgs e)
        {
            if(e.Document != null)
            {
                Document = e.Document;
            }
        }

        public virtual void OnIdling()
        {
        }

        public virtual void OnDocumentChanged(object sender, DocumentChangedEventArgs args)
        {
        }

        public virtual void OnViewActivated(object sender, ViewActivatedEventArgs args)
        {

        }

        public virtual void OnUICommand(EUICommand command, ExternalCommandData revit, ref string message, ElementSet elements)
        {
            // Overrides should call this base first, so UIDocument reflects the UI document that
            // was active when the command was issued.
            UIDocument = revit?.Application?.ActiveUIDocument;
        }

        public virtual void OnSelectionChanged(SelectionChangedEventArgs e)
        {
        }

        public virtual void OnLCCEvent(ELCCEvent evt, params object[] args)
        {
        }

        public virtual void OnRemoteDataChange(ViewerData data)
        {
        }

        public virtual void OnViewerInit()
        {
        }

        public virtual void OnViewerEvent(object evt)
        {
        }

        public virtual void OnLCCViewerLaunched()
        {

        }

        public virtual void OnStartup()
        {

        }

        public virtual void OnExit()
        {

        }
    }
        

    public abstract class SubApplicationWithPage<T>: SubApplication where T : Page
    {
        /// <summary>
        /// Both are filled on first access through m_ui and m_page and then reused.
        /// </summary>
        CustomDockablePane _ui;
        T _page;
        protected CustomDockablePane m_ui
        { 
            get
            {
                if(_ui == null)
                {
                    // The pane is found by the page type T.
                    _ui = CustomDockablePane.Get<T>();
                }
                return _ui;
            }
        }

        protected EUICommand m_toggleCommand;

        protected T m_page 
        {
            get
            {
                if(_page == null)
                {
                    // The page is cached only when the pane's page really is a T; otherwise null
                    // is returned and the lookup runs again on the next access.
                    if(m_ui?.Page != null && m_ui.Page is T)
                    {
                        _page = m_ui?.Page as T;
                    }
                }
                return _page;
            }
        }
        public SubApplicationWithPage(EUICommand toggleCommand) 
        {
            m_toggleCommand = toggleCommand;
        }

        public override void OnUICommand(EUICommand command, ExternalCommandData revit, ref string message, ElementSet elements)
        {
            base.OnUICommand(command, revit, ref message, elements);
            // Only the command given to the constructor toggles the pane; any other command gets
            // just the base handling.
            if (command == m_toggleCommand)
            {
                if (m_ui != null)
                {
                    if (m_ui.IsShown)
                    {
                        m_ui.Hide();
                    }
                    else
                    {
                        m_ui.Show();
                    }
                }
            }
        }

        public override void OnExit()
        {
            base.OnExit();
        }
    }
}
