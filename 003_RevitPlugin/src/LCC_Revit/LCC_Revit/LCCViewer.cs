/*
 * Launches the external LCC viewer process, places its window borderless over the Revit window,
 * and keeps the Revit 3D camera and the viewer camera in step. Launch state lives in static fields
 * shared by the toolbar command, the idle handler and the process exit handler.
 * TryLaunchLCCProcess starts the process and sets a pending flag; OnIdling waits until the process
 * has a main window, then styles it and announces visibility; OnViewerExit resets everything.
 * Camera data from the viewer arrives in OnViewerEvent and is applied on the next idle tick inside
 * a transaction. While syncing is on, changes to the active 3D view are sent back through
 * RevitNetworking.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xaml;
using System.Linq;
using Color = System.Windows.Media.Color;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.Exceptions;
using Newtonsoft.Json;
using Point = Autodesk.Revit.DB.Point;
using DordaTra.Resources;
using Thread = System.Threading.Thread;

namespace DordaTra;

public class LCCViewer : SubApplication
{
    /// <summary>
    /// Static, so the command, idle and exit handlers all see the same viewer process; null or
    /// exited means no viewer.
    /// </summary>
    private static Process m_process;
    /// <summary>
    /// True from a successful process start until the viewer's main window has been styled or the
    /// process exits. It blocks a second launch and keeps the toolbar button disabled in the
    /// meantime.
    /// </summary>
    private static bool m_initViewerWindow = false;
    private static nint m_revitWindow;
    
    [DllImport("user32.dll")]
    static extern bool ShowWindow(nint hwnd, int nCmdShow);
    /// <summary>
    /// Field order matches the Win32 RECT that GetWindowRect fills: left, top, right, bottom.
    /// </summary>
    public struct Rect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    const int SW_MINIMIZE = 6;
    const int SW_RESTORE = 9;
    const int SW_MAXIMIZE = 3;
    const int SW_NORMAL = 1;
    
    const int GWL_STYLE = (-16);
    const int WS_BORDER = 1;
    const int WS_CAPTION = 0xC00000;
    const int SWP_SHOW_WINDOW = 64; 
    
    [DllImport("User32.dll")]
    static extern nint GetActiveWindow();
    
    [DllImport("User32.dll")]
    static extern long GetWindowLong(nint hwnd, int nWindowType);
    
    [DllImport("User32.dll")]
    static extern int SetWindowLong(nint hWnd, int nIndex, long dwNewLong);

    [DllImport("user32.dll")]
    static extern int SetWindowPos(nint hWnd, nint hWndInsertAfter, int X,int Y, int Width, int Height, int Flags);
    
    [DllImport("user32.dll")] 
    static extern int GetWindowRect(nint hwnd,out Rect lpRect);
 
    [DllImport("user32.dll")] 
    public static extern int SetParent(nint hWndChild, nint hWndNewParent);
 
    /// <summary>
    /// In Unity editor mode the viewer counts as running even without a launched process.
    /// </summary>
    public static bool IsRunning => (m_process != null && !m_process.HasExited) || MainApplication.UnityEditorMode;

    private static Toolbar.CustomButton m_viewerButton;
    public static Action<bool> OnLCCViewerVisibilityChanged;

    private static ViewerData m_viewerData;


    public LCCViewer(Toolbar.CustomButton viewerButton)
    {
        m_viewerButton = viewerButton;
        m_lastCameraExportTime = DateTime.Now;
    }

    public override void OnDocumentOpenOrCreate(object sender, RevitAPIPostDocEventArgs e)
    {
        base.OnDocumentOpenOrCreate(sender, e);
        if (MainApplication.UnityEditorMode)
        {
            OnLCCViewerVisibilityChanged?.Invoke(true);
        }
    }

    private static void ShowBorderlessWindowCenter(nint hViewerWind)
    {
        // The Revit main window is measured on each call. For example, a Revit window at (100, 50)
        // sized 1600x900 gives a child of 800x450 placed at (500, 275), so the viewer sits
        // centered at half size.
        m_revitWindow = Process.GetCurrentProcess().MainWindowHandle;
        Rect rRevitWind = new Rect();
        GetWindowRect(m_revitWindow, out rRevitWind);
        int nWidthRevitWind = rRevitWind.Right - rRevitWind.Left;
        int nHeightRevitWind = rRevitWind.Bottom - rRevitWind.Top;
        int nWidthChildWind = (int)(nWidthRevitWind * 0.5); //viewer window width
        int nHeightChildWind = (int)(nHeightRevitWind * 0.5); //viewer window height
        int X = (rRevitWind.Left + (int)(nWidthChildWind * 0.5));
        int Y = (rRevitWind.Top + (int)(nHeightChildWind * 0.5));

        // Clears the WS_BORDER and WS_CAPTION bits from the existing style and keeps all other
        // bits, then positions and shows the window.
        SetWindowLong(hViewerWind, GWL_STYLE, GetWindowLong(hViewerWind, GWL_STYLE) & ~(WS_BORDER | WS_CAPTION));
        SetWindowPos(hViewerWind, new IntPtr(0), X, Y, nWidthChildWind, nHeightChildWind, SWP_SHOW_WINDOW);
        ShowWindow(hViewerWind, SW_NORMAL);
    }
    
    public override void OnUICommand(EUICommand command, ExternalCommandData revit, ref string message, ElementSet elements)
    {
        base.OnUICommand(command, revit, ref message, elements);
        if (command != EUICommand.ToolbarViewerClick)
            return;
        
        Logger.Debug($"ToolbarViewerClick:{IsRunning}");
        // A viewer that is already running is left alone, and in Unity editor mode no process is
        // started.
        if (IsRunning)
            return;
        
        if (!MainApplication.UnityEditorMode)
            TryLaunchLCCProcess();
    }

    private static void UpdateViewerButtonState()
    {
        // Enabled only when no viewer is running, at least one LCC point cloud is loaded, and no
        // launch is waiting for its window.
        m_viewerButton.Enabled = !IsRunning && PointCloudManager.LCCPointClouds > 0 && !m_initViewerWindow;
    }

    public override void OnRemoteDataChange(ViewerData data)
    {
        base.OnRemoteDataChange(data);
        m_viewerData = data;
    }

    public override void OnViewerInit()
    {
        base.OnViewerInit();
    }

    internal class View3DData
    {
        public XYZ Position;
        public XYZ Up;
    }
    class RevitViewInfoBeforeSync
    {
        public View3D View;
        public UIView UIView;
        public IList<XYZ> ZoomCorners;
        public bool IsPerspective;
        public ViewOrientation3D Oritation;
    }

    public static void TryLaunchLCCProcess()
    {
        if (m_process == null || m_process.HasExited)
        {
            // A started process whose window has not yet been set up counts as in progress, so
            // repeated clicks cannot spawn a second process.
            if (m_initViewerWindow)
                return;
            string exePath = Constants.LCCViewerPath;
            Logger.Debug("try launch viewer: " + exePath);
            if (!string.IsNullOrEmpty(exePath))
            {
                m_process = new Process();
                m_process.StartInfo.FileName = exePath;
                // The arguments take the form "-lang <culture name> -revitUDPPort <port>", passing
                // the UI culture and the networking UDP port to the viewer.
                m_process.StartInfo.Arguments += "-lang " + Strings.Culture.Name;
                m_process.StartInfo.Arguments += " -revitUDPPort " + RevitNetworking.Instance.UDPPort;
                // EnableRaisingEvents must be set for the Exited handler to fire.
                m_process.EnableRaisingEvents = true;
                m_process.Exited += OnViewerExit;
                m_process.Start();
                m_initViewerWindow = true;
            }
            else
            {
                Logger.Error("exe file not found:" + exePath);
            }
        }
    }

    public override void OnViewerEvent(object evt)
    {
        base.OnViewerEvent(evt);
        if (evt is CameraData)
        {
            var data = evt as CameraData;
            m_cameraDataToSync = data;
            // Start and Syncing switch Revit into pushing its own camera changes, and any other
            // state stops that. The data itself is applied on the next idle tick.
            if (m_cameraDataToSync.State == ECameraSyncState.Syncing
                || m_cameraDataToSync.State == ECameraSyncState.Start)
                m_cameraSyncing = true;
            else
                m_cameraSyncing = false;
        }
    }
    private bool m_cameraSyncing;
    private CameraData m_cameraDataToSync;
    private View3DData m_lastViewData;
    private RevitViewInfoBeforeSync m_oldViewInfo;
    private DateTime m_lastCameraExportTime;
    UIView GetCurrentUIView()
    {
        UIView uiView = null;
        if (Document?.ActiveView != null)
            uiView = UIDocument?.GetOpenUIViews()?.FirstOrDefault(v => v.ViewId == Document.ActiveView.Id);
        return uiView;
    }
    private void SyncCameraToViewer(ViewOrientation3D viewData, View3D view)
    {
        // Forward and up are turned into points one unit from the eye before conversion, so all
        // three values go through the same point conversion as the position.
        XYZ positions = viewData.EyePosition;
        positions = Util.InternalToUnityCoordinate(positions);
        XYZ eyeTarget = Util.InternalToUnityCoordinate(viewData.EyePosition + viewData.ForwardDirection);
        XYZ up = Util.InternalToUnityCoordinate(viewData.EyePosition + viewData.UpDirection);
        RevitNetworking.LocalData?.AddEvent(new CameraData()
        {
            State = ECameraSyncState.Syncing,
            Position = new List<float>() { (float)positions.X, (float)positions.Y, (float)positions.Z },
            ForwardTarget = new List<float>() { (float)eyeTarget.X, (float)eyeTarget.Y, (float)eyeTarget.Z },
            UpTarget = new List<float>() { (float)up.X, (float)up.Y, (float)up.Z }
        });
    }

    private void SyncCameraFromViewer()
    {
        Document document = Document;
        View three3DView = document?.ActiveView;
        if(three3DView is not View3D)
        {
            Logger.Error("SyncCameraFromViewer: must be a 3d view.");
            return;
            
        }
        
        if (m_cameraDataToSync == null)
            return;
        
        // The viewer sends points, not directions. The forward and up directions are recovered
        // below by subtracting the position from these targets and normalizing.
        var position = Util.UnityToInternalCoordinate(m_cameraDataToSync.Position[0], m_cameraDataToSync.Position[1],
            m_cameraDataToSync.Position[2]);
        var firstTarget = Util.UnityToInternalCoordinate(m_cameraDataToSync.ForwardTarget[0],
            m_cameraDataToSync.ForwardTarget[1], m_cameraDataToSync.ForwardTarget[2]);
        var firstUp = Util.UnityToInternalCoordinate(m_cameraDataToSync.UpTarget[0], m_cameraDataToSync.UpTarget[1], m_cameraDataToSync.UpTarget[2]);

        View3D activeView = three3DView as View3D;
        using (Autodesk.Revit.DB.Transaction transaction = new Autodesk.Revit.DB.Transaction(document, "Sync Camera From Viewer"))
        {
            if (transaction.Start() == TransactionStatus.Started)
            {
                try
                {
                    // A view that can switch is made perspective before the orientation is set. A
                    // view that cannot switch keeps its mode and takes the orthographic branch
                    // below.
                    if (!activeView.IsPerspective)
                    {
                        if (activeView.CanToggleBetweenPerspectiveAndIsometric())
                        {
                            activeView.ToggleToPerspective();
                        }
                    }
                    XYZ dir = (firstTarget - position).Normalize();
                    XYZ up = (firstUp - position).Normalize();
                    var right = dir.CrossProduct(up);

                    ViewOrientation3D viewOrientation3D = new ViewOrientation3D(position, up, dir);
                    activeView.SetOrientation(viewOrientation3D);
                    var uiView = GetCurrentUIView();
                    if (uiView != null)
                    {
                        XYZ[] zoomCorners = null;
                        double halfFov = 0;
                        Util.TryGetNearClipOffset(activeView, out double offset);
                        double halfHeight = 0;
                        double halfWidth = 0;
                        if (activeView.IsPerspective)
                        {
                    
                            // With a fixed 60 degree field of view, fov / 2 is integer division
                            // giving 30, so halfFov is about 0.5236 rad and tan(halfFov) is about
                            // 0.577. At a near clip offset of 2 the half height is about 1.155,
                            // and the half width scales that by the outline's U/V ratio.
                            var fov = 60;
                            halfFov = fov / 2 * Math.PI / 180;
                            halfHeight = Math.Tan(halfFov) *
                                         offset;
                            halfWidth = halfHeight * (activeView.Outline.Max.U / activeView.Outline.Max.V);
                        }
                        else
                        {
                            // In orthographic mode the half width comes from the eye's height: an
                            // eye at Z = -12 gives a half width of 12, and the half height follows
                            // from the outline's V/U ratio.
                            halfWidth = Math.Abs(position.Z);
                            halfHeight = halfWidth * (activeView.Outline.Max.V / activeView.Outline.Max.U);
                        }
                        // dir x up is the view's sideways axis. The two corners are the point
                        // pushed forward by the offset, plus and minus the combined up and
                        // sideways half extents, which makes them opposite corners of the zoom
                        // rectangle.
                        var zDir = dir.CrossProduct(up).Normalize();
                        XYZ direction = zDir * (halfWidth);
                        XYZ height = (up * halfHeight).Add(direction);
                        XYZ offsetDir = position +  dir * offset;
                        XYZ viewPNodeRT = offsetDir + (height);
                        XYZ viewPNodeLD = offsetDir + (height.Negate());
                        zoomCorners = new XYZ[2] { viewPNodeRT, viewPNodeLD };
                        if(zoomCorners != null)
                            uiView.ZoomAndCenterRectangle(zoomCorners[0], zoomCorners[1]);
                        UIDocument?.UpdateAllOpenViews();
                        UIDocument?.RefreshActiveView();
                    }

                    // Any exception rolls back the whole change, including the perspective toggle
                    // and the new orientation.
                    transaction.Commit();
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message);
                    transaction.RollBack();
                }
            }
        }

        // The pending data is cleared once a sync has been attempted, even if the transaction did
        // not start, so a failed sync is not retried.
        m_cameraDataToSync = null;
    }
    

    /// <summary>
    /// Reports a change when there is no baseline, when the eye moved more than 0.001 internal
    /// units, or when the dot product of the new and previous up directions drops below 0.99, an
    /// angle of roughly 8 degrees.
    /// </summary>
    private bool IsViewDataChanged(ViewOrientation3D orientation, View3D view)
    {
        if (m_lastViewData == null)
            return true;
        
        if ((m_lastViewData.Position - orientation.EyePosition).GetLength() > 0.001)
            return true;

        if ((orientation.UpDirection).DotProduct(m_lastViewData.Up) < 0.99)
            return true;
        
        
        return false;
    }

    public override void OnIdling()
    {
        base.OnIdling();
        // Waits across idle ticks until the launched process exposes a main window handle. The
        // flag is cleared before styling, so a failure is only logged and not retried.
        if (m_initViewerWindow)
        {
            if (m_process != null && m_process.MainWindowHandle != 0)
            {
                try
                {
                    m_initViewerWindow = false;
                    ShowBorderlessWindowCenter(m_process.MainWindowHandle);
                    OnLCCViewerVisibilityChanged?.Invoke(true);
                    UpdateViewerButtonState();
                    Logger.Debug($"window({m_process.MainWindowHandle}) init success!");
                    
                }
                catch (Exception e)
                {
                    Logger.Debug("window init error:" + e.Message);
                }
                
            }
        }

        UpdateViewerButtonState();
        var currentView = Document?.ActiveView;
        if (!(currentView is View3D))
        {
            return;
        }
        
        View3D activeView = currentView as View3D;
        
        ViewOrientation3D orientation = activeView.GetOrientation();
        // Incoming viewer camera data takes priority. Revit pushes its own camera only when no
        // viewer data is waiting, syncing is on and the viewer is running.
        if (m_cameraDataToSync != null)
        {
            SyncCameraFromViewer();
        }
        else if (m_cameraSyncing && IsRunning)
        {
            if(IsViewDataChanged(orientation, activeView))
                SyncCameraToViewer(orientation, activeView);
        }

        // The orientation read at the start of this tick becomes the baseline for the next change
        // check. Copies of its vectors are stored, not the vectors themselves.
        if (m_lastViewData == null)
            m_lastViewData = new View3DData();
        m_lastViewData.Position = new XYZ(orientation.EyePosition.X, orientation.EyePosition.Y, orientation.EyePosition.Z);
        m_lastViewData.Up = new XYZ(orientation.UpDirection.X, orientation.UpDirection.Y, orientation.UpDirection.Z);
    }
    
    
    /// <summary>
    /// Clears the process and the pending flag so a new launch is possible, and lets the button
    /// re-enable if point clouds are present. Errors are logged instead of escaping the exit
    /// callback.
    /// </summary>
    private static void OnViewerExit(object sender, EventArgs e)
    {
        try
        {
            m_process = null;
            m_initViewerWindow = false;

            UpdateViewerButtonState();
            OnLCCViewerVisibilityChanged?.Invoke(false);
        }
        catch (Exception ex)
        {
            Logger.Error("OnViewerExit:" + ex.Message);
        }
        Logger.Debug("OnViewerExit");
    }

    public override void OnExit()
    {
        base.OnExit();
        // On exit, a viewer that is still running is killed, and listeners are told it is gone.
        if (m_process != null && !m_process.HasExited)
        {
            m_process.Kill();
            OnLCCViewerVisibilityChanged?.Invoke(false);
        }
    }
}
