/*
 * Drives the viewer scene. It builds a mirrored, rotated container for the LCC model, starts
 * ViewerNetworking with the Revit port, and applies Revit-side data on the main thread. The
 * networking callback only stores the newest RevitPluginData and sets a flag. Update then reloads
 * the model when its path changes, raises OnRevitPluginDataChanged and one OnRevitEvent per
 * pending event, pushes the collected clip boxes to the renderer and pumps networking. Unity calls
 * Awake, then OnEnable, then Start, so networking is already running when Start creates the
 * renderer.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using DordaTra.AIInteract;
using RensaVia;
using Debug = UnityEngine.Debug;
using Renderer = RensaVia.Renderer;
using RenderMode = RensaVia.RenderMode;

namespace DordaTra
{
    public class Main : MonoBehaviour
    {
        /// <summary>
        /// Clip boxes for each calling module, keyed by the module's hash code. Update flattens all
        /// the lists into one array for the renderer.
        /// </summary>
        private static Dictionary<int, List<Matrix4x4>> m_clipBoxes = new Dictionary<int, List<Matrix4x4>>();
        /// <summary>
        /// Set by SetClipBoxs and cleared only after Update has applied the boxes. That step needs
        /// a loaded model, so boxes set earlier wait until one is loaded.
        /// </summary>
        private static bool m_clipDirty = false;
        /// <summary>
        /// Path of the model last requested from the renderer; empty means none. HasLoadedLCC turns
        /// true as soon as this is set, whether or not the load callback has run.
        /// </summary>
        string m_currentLoadingLCCPath = "";
        public static Renderer LCCRender => m_lccRenderer;
        public static LCCManager LCCManager => m_lccManager;
        public static RevitPluginData RevitPlugnData => m_revitPluginData;

        public static bool HasLoadedLCC => m_instance != null && !string.IsNullOrEmpty(m_instance.m_currentLoadingLCCPath);
        public static string LCCPath => m_instance?.m_currentLoadingLCCPath;

        /// <summary>
        /// Unlike LCCContainer, these read m_instance without a null check, so they need Awake to
        /// have run.
        /// </summary>
        public static Matrix4x4 Local2WorldMatrix => m_instance.m_lccContainer.localToWorldMatrix;
        public static Matrix4x4 World2LocalMatrix => m_instance.m_lccContainer.worldToLocalMatrix;

        public static Transform LCCContainer => m_instance?.m_lccContainer;

        /// <summary>
        /// Starts as Line. The toggle handlers update it, and Update uses it to decide which
        /// toolbar button to show.
        /// </summary>
        RenderMode m_currentRenderMode = RenderMode.Line;

        private Transform m_lccContainer;

        /// <summary>
        /// 单例
        /// </summary>
        private static LCCManager m_lccManager;        

        /// <summary>
        /// 当前主渲染器
        /// </summary>
        private static Renderer m_lccRenderer;

        private GameObject m_sceneRoot;

        /// <summary>
        /// Revit数据标记为脏时，表示需要重建场景
        /// </summary>
        private bool m_revitPluginDataDirty = false;

        // revit plugin networking data
        private static Main m_instance;
        private static RevitPluginData m_revitPluginData;

        [SerializeField]
        private Texture2D m_pointCloudTexture;
        

        public static UnityAction OnRevitPluginDataChanged;
        public static UnityAction<object> OnRevitEvent;
        public static UnityAction OnLCCModelLoad;

        /// <summary>
        /// The container's -1 X scale mirrors the model, and the root is rotated -90 degrees about
        /// X. Model coordinates pass through both transforms, and Local2WorldMatrix and
        /// World2LocalMatrix include them.
        /// </summary>
        private void Awake()
        {
            m_instance = this;
            
            //移动大小必须在一开始就设置
            Screen.fullScreenMode = FullScreenMode.Windowed;
            Screen.fullScreen = false;

            // create root
            m_sceneRoot = new GameObject("Revit Root");

            if (m_lccContainer == null)
            {
                m_lccContainer = new GameObject("LCCContainer").transform;
                m_lccContainer.localScale = new Vector3(-1.0f, 1.0f, 1.0f);
            }

            // Passing false keeps the container's local scale, so the mirror survives reparenting.
            m_lccContainer.SetParent(m_sceneRoot.transform, false);
            m_sceneRoot.transform.Rotate(Vector3.right, -90f);

            m_lccManager = GetComponent<LCCManager>();
        }
        /// <summary>
        /// Ignored until a model path is set. It switches the renderer first and then records the
        /// mode, so the toolbar swaps buttons on the next Update.
        /// </summary>
        private void OnLCCEnableCommandClick()
        {
            if (!HasLoadedLCC) return;
            SetRenderMode(RenderMode.Line);
            m_currentRenderMode = RenderMode.Line;
        }
        private void OnPointCloudEnableCommandClick()
        {
            if (!HasLoadedLCC) return;
            SetRenderMode(RenderMode.Point);
            m_currentRenderMode = RenderMode.Point;
        }

        private void OnEnable()
        {
            // Order matters here. RemoteUDPPort and LocalData go through Instance, which Start
            // creates. Start throws if an instance already exists, which is why OnDisable must
            // call Stop.
            ViewerNetworking.Start(ENetworkRole.Viewer);
            ViewerNetworking.Instance.RemoteUDPPort = GetRemotePort();
            ViewerNetworking.RemoteDataChanged += OnPluginDataChange_NotMainThread;
            ViewerNetworking.LocalData.MarkDirty(RemoteDataUpdateReason.Init);
        }

        private void OnDisable()
        {
            Debug.Log("--LCC ONDISABLE--");

            // Unsubscribes before Stop so that no callback reaches this component after the
            // instance is disposed.
            ViewerNetworking.RemoteDataChanged -= OnPluginDataChange_NotMainThread;
            ViewerNetworking.Stop();
        }

        /// <summary>
        /// The -revitUDPPort argument takes priority. If it is the last argument or its value is
        /// not an integer, the search stops and falls through to the netstat lookup. A result of -1
        /// means no port, which keeps ViewerNetworking from pinging. Example: arguments ending in
        /// -revitUDPPort 5123 give 5123.
        /// </summary>
        int GetRemotePort()
        {
            string[] args = System.Environment.GetCommandLineArgs();
            if (null != args && args.Length > 0)
            {
                for (int i = 0; i < args.Length; ++i)
                {
                    if (args[i] == "-revitUDPPort")
                    {
                        if (i + 1 >= args.Length || !int.TryParse(args[i + 1], out int portInParam))
                        {
                            break;
                        }

                        return portInParam;
                    }
                }
            }

            if (TryGetRevitPortFromNetStat(out int port))
            {
                return port;
            }

            return -1;
        }

        /// <summary>
        /// Takes the first process named Revit and runs netstat to list UDP endpoints with their
        /// owning process IDs. It keeps rows of exactly four fields whose last field equals Revit's
        /// process ID. The greedy pattern takes the digits after the last colon of the second
        /// field, so a field ending in ]:50123 yields 50123. If several rows match, the last one
        /// wins. Any exception is logged and leaves port at -1. A found port of 0 still counts as
        /// success.
        /// </summary>
        static bool TryGetRevitPortFromNetStat(out int port)
        {
            port = -1;
            try
            {
                var localProcesses = Process.GetProcessesByName("Revit");
                if (localProcesses == null || localProcesses.Length <= 0) return false;

                int revitPid = localProcesses[0].Id;
                using (Process p = new Process())
                {
                    ProcessStartInfo ps = new ProcessStartInfo();
                    ps.Arguments = "-a -o -p UDP";
                    ps.FileName = "netstat.exe";
                    ps.UseShellExecute = false;
                    ps.WindowStyle = ProcessWindowStyle.Hidden;
                    ps.RedirectStandardInput = true;
                    ps.RedirectStandardOutput = true;
                    ps.RedirectStandardError = true;
                    p.StartInfo = ps;
                    p.Start();

                    // Standard error is appended and goes through the same parsing. Rows that
                    // don't have the four-field shape are skipped.
                    string stdOutput = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                    string[] netstatLines = stdOutput?.Split("\r\n", System.StringSplitOptions.RemoveEmptyEntries);
                    char[] splitChars = new char[] { '\r', '\n', '\t', ' ' };

                    if (null != netstatLines && netstatLines.Length > 0)
                    {
                        foreach (string netstatLine in netstatLines)
                        {
                            string[] parts = netstatLine.Split(splitChars, System.StringSplitOptions.RemoveEmptyEntries);
                            if (parts != null && parts.Length == 4 && int.TryParse(parts[parts.Length - 1], out int pid))
                            {
                                if (pid == revitPid)
                                {
                                    Match m = Regex.Match(parts[1], @"\S+:(?<port>\d+)");
                                    if (m.Success && int.TryParse(m.Groups["port"].Value, out int localPort))
                                    {
                                        port = localPort;
                                        UnityEngine.Debug.Log(string.Format("revit port found:{0}", port));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                UnityEngine.Debug.LogError(ex.Message);
            }

            return port >= 0;
        }

        /// <summary>
        /// 向场景射线检测，判断是否打到模型上，返回hitPos
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        public static bool RayCast(out Vector3 hitPos)
        {
            // Fails when there is no renderer or several camera views are shown. Otherwise it
            // casts a ray from the mouse position and reports the renderer's hit point.
            hitPos = Vector3.zero;

            if (m_lccRenderer == null || CameraManager.isMultiViews) return false;

            Ray ray = CameraManager.ScreenPointToRay(Input.mousePosition);
            HitResult wallHit;
            if (m_lccRenderer.Raycast(ray, out wallHit, 70))
            {
                hitPos = wallHit.hitPos;

                return true;
            }

            return false;
        }
        #region Network Data
        /// <summary>
        /// Only stores the data and raises the flag, leaving all Unity calls to Update. If several
        /// updates arrive within one frame, only the latest is applied.
        /// </summary>
        private void OnPluginDataChange_NotMainThread(RevitPluginData remoteData)
        {
            m_revitPluginData = remoteData;
            m_revitPluginDataDirty = true;
        }
        #endregion
        private void Update()
        {
            // The flag is cleared before handling, so data arriving during this block sets it
            // again and is handled next frame.
            if (m_revitPluginDataDirty)
            {
                m_revitPluginDataDirty = false;

                TryUpdateLCCScene();

                OnRevitPluginDataChanged?.Invoke();

                // Events are read after OnRevitPluginDataChanged has fired, so its handlers see
                // the new data before the individual events are raised.
                List<object> events = m_revitPluginData.GetEvents();
                if (events != null && events.Count > 0)
                {
                    foreach (var evt in events)
                    {
                        OnRevitEvent?.Invoke(evt);
                    }
                }
            }

            if (HasLoadedLCC && m_clipDirty)
            {
                // Flattens every module's boxes. An empty result quits clip mode. The renderer
                // takes at most 128 boxes, so extras are logged and dropped in the dictionary's
                // enumeration order. Example: modules holding 60, 50 and 30 boxes give 140, of
                // which the first 128 are applied.
                IEnumerable<Matrix4x4> clipMatrixes = m_clipBoxes.SelectMany(l => l.Value);
                if (clipMatrixes == null || clipMatrixes.Count() == 0)
                {
                    m_lccRenderer?.QuitClipMode();
                }
                else
                {
                    if (clipMatrixes.Count() > 128)
                    {
                        Debug.LogError("too many clip matrixes!!");
                        clipMatrixes = clipMatrixes.Take(128);
                    }

                    m_lccRenderer?.SetClip(clipMatrixes.ToArray());
                }

                m_clipDirty = false;
            }

            // Each button is shown only in the opposite mode, so the visible one switches to the
            // other mode. Both stay hidden until a model path is set.
            UIManager.ToolBar.LCCEnableCommand.visible = UIManager.ToolBar.LCCEnableCommand.interactable = HasLoadedLCC && m_currentRenderMode == RenderMode.Point;
            UIManager.ToolBar.PointCloudEnableCommand.visible = UIManager.ToolBar.PointCloudEnableCommand.interactable = HasLoadedLCC && m_currentRenderMode == RenderMode.Line;

            // Pumps networking once per frame on the main thread.
            ViewerNetworking.Instance?.Updating();
        }

        public static void SetRenderMode(RenderMode mode)
        {
            m_lccRenderer?.SwitchRenderMode(mode, m_instance?.m_pointCloudTexture);
        }

        public static void SetClipBoxs(MonoBehaviour module, Matrix4x4 matrixe)
        {
            SetClipBoxs(module, new List<Matrix4x4> { matrixe });
        }

        /// <summary>
        /// Replaces the module's boxes with a copy of the list, or removes its entry when the list
        /// is null or empty. It then marks the clip dirty so Update reapplies the full set.
        /// </summary>
        public static void SetClipBoxs(MonoBehaviour module, List<Matrix4x4> matrixes)
        {
            int moduleId = module.GetHashCode();
            if (matrixes == null || matrixes.Count == 0)
            {
                m_clipBoxes.Remove(moduleId);
            }
            else
            {
                if (!m_clipBoxes.ContainsKey(moduleId))
                {
                    m_clipBoxes.Add(moduleId, null);
                }

                m_clipBoxes[moduleId] = new List<Matrix4x4>();
                m_clipBoxes[moduleId].AddRange(matrixes);
            }

            m_clipDirty = true;
        }

        /// <summary>
        /// Has no null check, so it needs Start to have created the renderer.
        /// </summary>
        public static void SetHightlighten(Matrix4x4 matrix)
        {
            m_lccRenderer.SetHighlight(matrix);
        }

        public static void StopHightlighten()
        {
            m_lccRenderer?.QuitHighlightMode();
        }

        /// <summary>
        /// Only quits clip mode on the renderer. The stored boxes remain, so the next clip change
        /// applies all of them again.
        /// </summary>
        public static void ClearClip()
        {
            m_lccRenderer?.QuitClipMode();
        }

        /// <summary>
        /// Returns false with zero vectors until a renderer exists and a model path is set.
        /// </summary>
        public static bool TryGetCurrentBounds(out Vector3 min, out Vector3 max)
        {
            min = Vector3.zero;
            max = Vector3.zero;
            if (m_lccRenderer == null || !HasLoadedLCC) { return false; }

            m_lccRenderer.GetBounds(out max, out min);

            return true;
        }

        /// <summary>
        /// 构建模型（需要与插件通讯）
        /// </summary>
        private void TryUpdateLCCScene()
        {
            // Acts only when no path is loaded or the Revit path differs, so repeated data with
            // the same path doesn't reload. A new non-empty path loads the model, enables
            // colliders, loads AI data from the file's parent directory and turns on the
            // environment. An empty path from Revit quits the application.
            if (string.IsNullOrEmpty(m_currentLoadingLCCPath) || m_currentLoadingLCCPath != m_revitPluginData.LCCPath)
            {
                m_currentLoadingLCCPath = m_revitPluginData.LCCPath;

                Debug.Log(m_revitPluginData.LCCPath ?? "");

                if (!string.IsNullOrEmpty(m_revitPluginData.LCCPath))
                {
                    m_lccRenderer.Load(m_currentLoadingLCCPath, PlatformType.MOBILE, () => {
                        Debug.Log(m_currentLoadingLCCPath + " loaded!");
                    });
                    m_lccRenderer.SetColliderEnable(true);

                    AIInteractManager.LoadAIData(Directory.GetParent(m_currentLoadingLCCPath).ToString());

                    m_lccRenderer.SetEnvironment(true);

                    // Raised right after Load is called, not from the load callback.
                    OnLCCModelLoad?.Invoke();
                }
                else
                {
                    Application.Quit();
                }
            }
        }

        private void Start()
        {
            // Creates the renderer under the container built in Awake, so the container's mirror
            // and rotation apply to the model.
            m_lccRenderer = m_lccManager.GetRender(m_lccContainer);
            m_lccManager.SetEditorMode(true);
            UIManager.ToolBar.LCCEnableCommand.SetClickHandler(OnLCCEnableCommandClick);
            UIManager.ToolBar.PointCloudEnableCommand.SetClickHandler(OnPointCloudEnableCommandClick);
        }
    }
}
