/*
 * Wraps a WPF Page as a Revit dockable pane. CreateNew builds the page and registers it with Revit
 * under a GUID-based id when that id is not yet registered. It also stores the wrapper in two
 * static lookups, one by pane id and one by page type, which Get and TryGet read. Revit calls
 * SetupDockablePane, which turns the stored start position and size into the pane's initial state
 * and centres a floating pane over the Revit main window. The Revit pane handle is fetched lazily,
 * so Show, Hide and IsShown do nothing or report false until Revit can resolve the id.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;

namespace DordaTra
{
    /// <summary>
    /// usage: \n
    /// 1. Derive this class from dockpanelpage and add an xaml file. \n
    /// 2. Register this panel via CreateNew method in the plugin startup code.
    /// </summary>
    public class CustomDockablePane : IDockablePaneProvider
    {
        public DockablePaneId Id { get; private set; }
        public Page Page { get; private set; }
        public DockablePane RevitPane
        {
            get
            {
                // A null or failed lookup is not cached, so every access retries until Revit
                // returns a pane.
                if (m_revitPane == null)
                {
                    try
                    {
                        m_revitPane = MainApplication.Application?.GetDockablePane(Id);
                    }
                    catch (Exception)
                    {
                        m_revitPane = null;
                    }
                }
                return m_revitPane;
            }
        }
        private DockablePane m_revitPane;
        /// <summary>
        /// Process-wide registries shared by all panes; nothing here removes entries.
        /// </summary>
        private static Dictionary<DockablePaneId, CustomDockablePane> m_paneCachesById = new Dictionary<DockablePaneId, CustomDockablePane>();
        private static Dictionary<Type, CustomDockablePane> m_paneCachesByPageType = new Dictionary<Type, CustomDockablePane>();

        private DockPosition m_initPosition;
        private int m_initWidth;
        private int m_initHeight;

        /// <summary>
        /// Only the first pane for an id is stored. The page-type map uses Add, so caching a
        /// different id whose page type is already cached throws here.
        /// </summary>
        private static void Cache(DockablePaneId id, CustomDockablePane pane)
        {
            if (!m_paneCachesById.ContainsKey(id))
            {
                m_paneCachesById.Add(id, pane);
                var t = pane.Page.GetType();
                m_paneCachesByPageType.Add(t, pane);
            }
        }

        /// <summary>
        /// Matches the exact runtime type of the stored page, and returns null when no pane for T
        /// was created.
        /// </summary>
        public static CustomDockablePane? Get<T>()
            where T : Page
        {
            if (m_paneCachesByPageType.TryGetValue(typeof(T), out var pane))
            {
                return pane;
            }
            return null;
        }

        public static bool TryGet(DockablePaneId id, out CustomDockablePane? result)
        {
            result = null;
            if (m_paneCachesById.TryGetValue(id, out var pane))
            {
                result = pane;
                return true;
            }

            return false;
        }

        /// <summary>
        /// An unparsable guid throws in the constructor before anything is cached. A width or
        /// height of zero or less leaves that minimum unset. A registration error is only shown in
        /// a message box, and the pane is still cached and returned.
        /// </summary>
        public static CustomDockablePane CreateNew<T>(
            string tittle,
            string guid,
            DockPosition dockPosition = DockPosition.Floating,
            int width = -1,
            int height = -1)
            where T : Page, new()
        {
            var pane = new CustomDockablePane(new T(), tittle, guid, dockPosition, width, height);
            Cache(pane.Id, pane);
            return pane;
        }

        private CustomDockablePane(Page page, string tittle, string guid, DockPosition dockPosition = DockPosition.Floating, int width = -1, int height = -1)
        {
            Page = page;
            Id = new DockablePaneId(new Guid(guid));
            m_initPosition = dockPosition;
            m_initHeight = height;
            m_initWidth = width;

            // register dockable pane
            try
            {
                // When the id is already registered, this instance is not handed to Revit, so its
                // SetupDockablePane is not used for that id.
                if (!DockablePane.PaneIsRegistered(Id))
                    MainApplication.Application.RegisterDockablePane(Id, tittle, this);
            }
            catch (System.Exception e)
            {
                System.Windows.MessageBox.Show(e.Message ?? "", Resources.Strings.MessageBox_Error);
                return;
            }
        }


        /// <summary>
        /// Win32 call that fills in the main window's screen rectangle in pixels; the caller
        /// ignores its return value.
        /// </summary>
        [DllImport(@"user32.dll", CharSet = CharSet.Auto)]
        private static extern Int32 GetWindowRect(
        IntPtr hwnd,
        out WinSysRect lpRect
        );

        public struct WinSysRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        };

        public void SetupDockablePane(DockablePaneProviderData data)
        {
            try
            {
                data.FrameworkElement = Page;
                data.InitialState.DockPosition = m_initPosition;
                data.VisibleByDefault = false;


                // Docked panes use width and height only as minimum sizes, and only when they are
                // positive.
                if (m_initPosition != DockPosition.Floating)
                {
                    if (m_initWidth > 0) data.InitialState.MinimumWidth = m_initWidth;
                    if (m_initHeight > 0) data.InitialState.MinimumHeight = m_initHeight;
                }
                else
                {
                    // Floating panes take their size from the page's MinWidth and MinHeight, not
                    // from the constructor arguments. Unless both are positive, no floating
                    // rectangle is set.
                    if (Page.MinWidth > 0 && Page.MinHeight > 0)
                    {
                        int width = (int)Page.MinWidth;
                        int height = (int)Page.MinHeight;

                        Rectangle floatingRect = new Rectangle();
                        GetWindowRect(MainApplication.Application.MainWindowHandle, out WinSysRect lpRect);
                        int parentWidth = lpRect.Right - lpRect.Left;
                        int parentHeight = lpRect.Bottom - lpRect.Top;
                        // Example: a window from Left 100 to Right 1100 gives width 1000 and
                        // centre X 600; a MinWidth of 400 then yields Left 400 and Right 800.
                        int parentCenterX = lpRect.Right - parentWidth / 2;
                        int parentCenterY = lpRect.Bottom - parentHeight / 2;

                        floatingRect.Left = parentCenterX - width / 2;
                        floatingRect.Right = floatingRect.Left + width;
                        floatingRect.Top = parentCenterY - height / 2;
                        floatingRect.Bottom = floatingRect.Top + height;

                        data.InitialState.SetFloatingRectangle(floatingRect);
                        data.VisibleByDefault = false;
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are only shown to the user, and fields set before the failure stay in
                // data.
                MessageBox.Show(e.Message ?? "");
            }
        }

        public void Show()
        {
            // Nothing happens while the pane id cannot be resolved.
            if (RevitPane == null) return;
            RevitPane.Show();
        }

        public void Hide()
        {
            RevitPane?.Hide();
        }

        public bool IsShown => RevitPane != null && RevitPane.IsShown();
    }
}
