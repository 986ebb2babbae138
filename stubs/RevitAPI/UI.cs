// Stand-in for Autodesk Revit API (Autodesk.Revit.UI, .UI.Events, .UI.Selection): the add-in's host UI: ribbon, dockable panes, external commands and events, documents and views on screen, selection.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;

namespace Autodesk.Revit.UI
{
    public enum Result
    {
        Succeeded,
        Failed,
        Cancelled,
    }

    /// <summary>
    /// Only two positions exist in this stub. Revit's DockPosition also has top, bottom, left and
    /// tabbed.
    /// </summary>
    public enum DockPosition
    {
        Floating,
        Right,
    }

    public enum ItemSelectionDialogResult
    {
        Canceled,
        Confirmed,
    }

    public enum ExternalEventRequest
    {
        Accepted,
        Pending,
        Denied,
    }

    public enum TaskDialogResult
    {
        None,
        Close,
    }

    public enum UITheme
    {
        Light,
        Dark,
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public interface IDockablePaneProvider
    {
        void SetupDockablePane(DockablePaneProviderData data);
    }

    // Raise queues the handler; Revit runs the queued handlers when it is idle (here: RunPendingEvents)
    public class ExternalEvent : IDisposable
    {
        private static readonly List<ExternalEvent> s_pending = new List<ExternalEvent>();
        private readonly IExternalEventHandler m_handler;
        private bool m_disposed;

        private ExternalEvent(IExternalEventHandler handler)
        {
            m_handler = handler;
        }

        public static ExternalEvent Create(IExternalEventHandler handler)
        {
            return new ExternalEvent(handler ?? throw new ArgumentNullException(nameof(handler)));
        }

        public ExternalEventRequest Raise()
        {
            lock (s_pending)
            {
                if (m_disposed)
                {
                    return ExternalEventRequest.Denied;
                }
                if (s_pending.Contains(this))
                {
                    return ExternalEventRequest.Pending;
                }
                s_pending.Add(this);
                return ExternalEventRequest.Accepted;
            }
        }

        public void Dispose()
        {
            lock (s_pending)
            {
                m_disposed = true;
                s_pending.Remove(this);
            }
        }

        // Stand-in only: runs, in the order raised, the handlers raised so far, as Revit does at idle time; returns how many ran.
        public static int RunPendingEvents(UIApplication app)
        {
            ExternalEvent[] pending;
            lock (s_pending)
            {
                pending = s_pending.ToArray();
                s_pending.Clear();
            }
            foreach (ExternalEvent externalEvent in pending)
            {
                // Revit catches what a handler throws (and reports it to the user)
                try
                {
                    externalEvent.m_handler.Execute(app);
                }
                catch (Exception)
                {
                }
            }
            return pending.Length;
        }
    }

    public class UIApplication
    {
        public UIApplication(UIDocument activeUIDocument)
        {
            ActiveUIDocument = activeUIDocument;
        }

        public UIDocument ActiveUIDocument { get; set; }
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application)
        {
            Application = application;
        }

        public UIApplication Application { get; }
    }

    public class UIView
    {
        /// <summary>
        /// A fixed square stands in for the visible area until ZoomAndCenterRectangle sets one.
        /// Revit reports the corners of what the view actually shows, in model coordinates.
        /// </summary>
        private IList<XYZ> m_zoomCorners = new List<XYZ> { new XYZ(-1, -1, 0), new XYZ(1, 1, 0) };

        internal UIView(ElementId viewId)
        {
            ViewId = viewId;
        }

        public ElementId ViewId { get; }

        public IList<XYZ> GetZoomCorners()
        {
            return new List<XYZ>(m_zoomCorners);
        }

        /// <summary>
        /// The corners are kept exactly as passed. Revit fits the view to the rectangle, so the
        /// corners it reports afterwards need not equal these.
        /// </summary>
        public void ZoomAndCenterRectangle(XYZ viewCorner1, XYZ viewCorner2)
        {
            m_zoomCorners = new List<XYZ> { viewCorner1, viewCorner2 };
        }
    }

    public class UIDocument
    {
        private readonly List<UIView> m_openViews = new List<UIView>();

        public UIDocument(Document document)
        {
            Document = document ?? throw new ArgumentNullException(nameof(document));
            Selection = new global::Autodesk.Revit.UI.Selection.Selection(document);
        }

        public Document Document { get; }
        public global::Autodesk.Revit.UI.Selection.Selection Selection { get; }

        public View ActiveView
        {
            get => Document.ActiveView;
            set => Document.ActiveView = value;
        }

        // the active view is open on screen
        public IList<UIView> GetOpenUIViews()
        {
            if (ActiveView != null && !m_openViews.Any(v => v.ViewId == ActiveView.Id))
            {
                m_openViews.Add(new UIView(ActiveView.Id));
            }
            return new List<UIView>(m_openViews);
        }

        // nothing is drawn on this machine
        public void RefreshActiveView()
        {
        }

        public void UpdateAllOpenViews()
        {
        }
    }

    public class TaskDialog
    {
        // no one answers on this machine: the dialog is closed
        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            return TaskDialogResult.Close;
        }
    }

    // no one picks a file on this machine: the dialog is canceled
    public class FileOpenDialog : IDisposable
    {
        public FileOpenDialog(string filter)
        {
            Filter = filter;
        }

        public string Filter { get; }
        public string Title { get; set; }

        public ItemSelectionDialogResult Show()
        {
            return ItemSelectionDialogResult.Canceled;
        }

        public ModelPath GetSelectedModelPath()
        {
            return new ModelPath("");
        }

        public void Dispose()
        {
        }
    }

    public class SelectionUIOptions
    {
        private static readonly SelectionUIOptions s_options = new SelectionUIOptions();

        public bool SelectPinned { get; set; } = true;

        public static SelectionUIOptions GetSelectionUIOptions()
        {
            return s_options;
        }
    }

    public static class UIThemeManager
    {
        public static UITheme CurrentTheme { get; set; } = UITheme.Light;
        public static UITheme CurrentCanvasTheme { get; set; } = UITheme.Light;
    }

    public class GuidEnum : IEquatable<GuidEnum>
    {
        public GuidEnum(Guid guid)
        {
            Guid = guid;
        }

        public Guid Guid { get; }

        public bool Equals(GuidEnum other)
        {
            return other != null && other.GetType() == GetType() && other.Guid == Guid;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as GuidEnum);
        }

        public override int GetHashCode()
        {
            return Guid.GetHashCode();
        }
    }

    public class DockablePaneId : GuidEnum
    {
        public DockablePaneId(Guid guid) : base(guid)
        {
        }
    }

    public class DockablePaneState
    {
        public DockPosition DockPosition { get; set; }
        public int MinimumWidth { get; set; }
        public int MinimumHeight { get; set; }

        internal Rectangle FloatingRectangle { get; private set; }

        public void SetFloatingRectangle(Rectangle rect)
        {
            FloatingRectangle = rect;
        }
    }

    public class DockablePaneProviderData
    {
        public System.Windows.FrameworkElement FrameworkElement { get; set; }
        public DockablePaneState InitialState { get; set; } = new DockablePaneState();
        public bool VisibleByDefault { get; set; } = true;
    }

    // the panes registered in this session and whether each is shown
    public class DockablePane
    {
        private static readonly Dictionary<DockablePaneId, DockablePane> s_panes = new Dictionary<DockablePaneId, DockablePane>();
        private bool m_shown;

        private DockablePane(bool shown)
        {
            m_shown = shown;
        }

        public static bool PaneIsRegistered(DockablePaneId id)
        {
            return s_panes.ContainsKey(id);
        }

        internal static void Register(DockablePaneId id, DockablePaneProviderData data)
        {
            if (s_panes.ContainsKey(id))
            {
                throw new ArgumentException("The pane is already registered.", nameof(id));
            }
            s_panes.Add(id, new DockablePane(data.VisibleByDefault));
        }

        internal static DockablePane Get(DockablePaneId id)
        {
            return s_panes.TryGetValue(id, out DockablePane pane) ? pane : throw new ArgumentException("The pane is not registered.", nameof(id));
        }

        public bool IsShown()
        {
            return m_shown;
        }

        public void Show()
        {
            m_shown = true;
        }

        public void Hide()
        {
            m_shown = false;
        }
    }

    public class RibbonItemData
    {
        protected RibbonItemData(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class ButtonData : RibbonItemData
    {
        protected ButtonData(string name, string text) : base(name)
        {
            Text = text;
        }

        public string Text { get; set; }
    }

    public class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
    }

    public class SplitButtonData : ButtonData
    {
        public SplitButtonData(string name, string text) : base(name, text)
        {
        }
    }

    public class RibbonItem
    {
        internal RibbonItem(string name, string itemText)
        {
            Name = name;
            ItemText = itemText;
        }

        public string Name { get; }
        public string ItemText { get; set; }
        public bool Enabled { get; set; } = true;
    }

    public class RibbonButton : RibbonItem
    {
        internal RibbonButton(ButtonData data) : base(data.Name, data.Text)
        {
        }

        public System.Windows.Media.ImageSource Image { get; set; }
        public System.Windows.Media.ImageSource LargeImage { get; set; }
    }

    public class PushButton : RibbonButton
    {
        internal PushButton(PushButtonData data) : base(data)
        {
            ClassName = data.ClassName;
        }

        internal string ClassName { get; }
    }

    public class PulldownButton : RibbonButton
    {
        private readonly List<RibbonItem> m_items = new List<RibbonItem>();

        internal PulldownButton(ButtonData data) : base(data)
        {
        }

        public PushButton AddPushButton(PushButtonData buttonData)
        {
            var button = new PushButton(buttonData);
            m_items.Add(button);
            return button;
        }

        /// <summary>
        /// Does nothing in this stub. Revit adds a separator line to the button's list.
        /// </summary>
        public void AddSeparator()
        {
        }
    }

    public class SplitButton : PulldownButton
    {
        internal SplitButton(SplitButtonData data) : base(data)
        {
        }

        public bool IsSynchronizedWithCurrentItem { get; set; } = true;
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> m_items = new List<RibbonItem>();

        internal RibbonPanel(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            // Only push and split buttons are accepted here. Revit's AddItem also takes other item
            // data, such as pulldown buttons and text boxes.
            RibbonItem item = itemData switch
            {
                PushButtonData push => new PushButton(push),
                SplitButtonData split => new SplitButton(split),
                _ => throw new ArgumentException("Unsupported ribbon item.", nameof(itemData)),
            };
            m_items.Add(item);
            return item;
        }
    }

    // the add-in's view of Revit at start-up; the Raise methods are stand-in only (Revit raises its events itself)
    public class UIControlledApplication
    {
        private readonly List<RibbonPanel> m_panels = new List<RibbonPanel>();

        public UIControlledApplication(AddInId activeAddInId)
        {
            ActiveAddInId = activeAddInId;
            ControlledApplication = new ControlledApplication();
        }

        public AddInId ActiveAddInId { get; }
        public ControlledApplication ControlledApplication { get; }
        /// <summary>
        /// Always zero here. Revit gives the handle of its main window.
        /// </summary>
        public IntPtr MainWindowHandle => IntPtr.Zero;

        public event EventHandler<ThemeChangedEventArgs> ThemeChanged;
        public event EventHandler<ViewActivatedEventArgs> ViewActivated;
        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;
        public event EventHandler<DockableFrameVisibilityChangedEventArgs> DockableFrameVisibilityChanged;

        public RibbonPanel CreateRibbonPanel(string panelName)
        {
            if (m_panels.Any(p => p.Name == panelName))
            {
                throw new ArgumentException("A panel with this name already exists.", nameof(panelName));
            }
            var panel = new RibbonPanel(panelName);
            m_panels.Add(panel);
            return panel;
        }

        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider)
        {
            var data = new DockablePaneProviderData();
            provider.SetupDockablePane(data);
            DockablePane.Register(id, data);
        }

        public DockablePane GetDockablePane(DockablePaneId id)
        {
            return DockablePane.Get(id);
        }

        public void RaiseThemeChanged()
        {
            ThemeChanged?.Invoke(this, new ThemeChangedEventArgs());
        }

        public void RaiseViewActivated(ViewActivatedEventArgs args)
        {
            ViewActivated?.Invoke(this, args);
        }

        public void RaiseSelectionChanged(SelectionChangedEventArgs args)
        {
            SelectionChanged?.Invoke(this, args);
        }

        public void RaiseDockableFrameVisibilityChanged(DockableFrameVisibilityChangedEventArgs args)
        {
            DockableFrameVisibilityChanged?.Invoke(this, args);
        }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class ThemeChangedEventArgs : EventArgs
    {
    }

    public class ViewActivatedEventArgs : EventArgs
    {
        public ViewActivatedEventArgs(View previousActiveView, View currentActiveView)
        {
            PreviousActiveView = previousActiveView;
            CurrentActiveView = currentActiveView;
        }

        public View PreviousActiveView { get; }
        public View CurrentActiveView { get; }
    }

    public class SelectionChangedEventArgs : EventArgs
    {
        private readonly ISet<ElementId> m_selected;

        public SelectionChangedEventArgs(IEnumerable<ElementId> selected)
        {
            m_selected = new HashSet<ElementId>(selected);
        }

        public ISet<ElementId> GetSelectedElements()
        {
            return new HashSet<ElementId>(m_selected);
        }
    }

    public class DockableFrameVisibilityChangedEventArgs : EventArgs
    {
        public DockableFrameVisibilityChangedEventArgs(DockablePaneId paneId)
        {
            PaneId = paneId;
        }

        public DockablePaneId PaneId { get; }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType
    {
        Element,
        Face,
    }

    public enum PickBoxStyle
    {
        Crossing,
    }

    public class PickedBox
    {
        internal PickedBox(XYZ min, XYZ max)
        {
            Min = min;
            Max = max;
        }

        public XYZ Min { get; }
        public XYZ Max { get; }
    }

    // the elements selected in a document (every UIDocument of it shares them); no one picks on this machine, so a
    // pick ends as a cancel does
    public class Selection
    {
        private readonly HashSet<ElementId> m_selected;

        internal Selection(Document document)
        {
            m_selected = document.SelectedIds;
        }

        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            m_selected.Clear();
            m_selected.UnionWith(elementIds);
        }

        public Reference PickObject(ObjectType objectType, string statusPrompt)
        {
            throw new Exceptions.OperationCanceledException("The user canceled the pick: " + statusPrompt);
        }

        public PickedBox PickBox(PickBoxStyle style, string statusPrompt)
        {
            throw new Exceptions.OperationCanceledException("The user canceled the pick: " + statusPrompt);
        }
    }
}
