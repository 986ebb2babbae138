/*
 * Drives the 2D floor-plan editing panel, which switches between top, left, front and free-side
 * orthographic views and builds a Figure of points, wall lines, doors and windows from files found
 * near the loaded LCC path. Update starts the LoadDrawer coroutine once AI data is valid and no
 * Figure exists. That coroutine uses a previously saved canvas_result.json if one is present, and
 * otherwise uses the raw line results plus the window and door boxes, merging doors that overlap
 * on parallel walls. Afterwards OnFigureLoaded hooks the accessory side-view event, and saving
 * writes the Figure's save data as JSON beside the line result file.
 */
namespace DordaTra
{
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using UnityEngine;
    using UnityEngine.Events;
    using UnityEngine.UI;
    using Newtonsoft.Json;
    using DordaTra.AIInteract;
    using DordaTra.SimpleDrawer;
    using DordaTra.Utils;

    public class UIEditingCanvas : UIPanel
    {
        [SerializeField]
        private Button m_figureSaveButton;

        [SerializeField, Space(10)]
        private FrontView m_frontView;
        [SerializeField]
        private LeftView m_leftView;
        [SerializeField]
        private TopView m_topView;
        [SerializeField, Space(10)]
        private GridLayoutGroup m_miniWindowLayerouts;
        [SerializeField]
        private UIFreeSideView m_freeSideView;

        public FrontView FrontView => m_frontView;
        public LeftView LeftView => m_leftView;
        public TopView TopView => m_topView;
        public UIFreeSideView FreeSideView => m_freeSideView;

        /// <summary>
        /// Static, so every instance shares it. It is set only in LoadDrawer and is not cleared
        /// here, so once it is non-null Update never starts another load.
        /// </summary>
        public static Figure Figure { get; private set; }

        protected override void Awake()
        {
            base.Awake();
        }
        protected override void Start()
        {
            base.Start();
            // Clearing first leaves OnFigureSaveClick as the only click handler, whatever
            // listeners the button already had.
            m_figureSaveButton.onClick.RemoveAllListeners();
            m_figureSaveButton.onClick.AddListener(OnFigureSaveClick);
            // The modeling tools' finish event also triggers a save. OnFigureSaveClick returns
            // without writing while there is no Figure or no line file path.
            UIModelingTools.OnEditFinish += OnFigureSaveClick;
            m_drawerLoading = false;
        }
        void OnFigureLoaded()
        {
            // Runs only at the end of a completed LoadDrawer, when Figure is known to be non-null.
            Figure.OnSideViewButtonClickEvent += OnSideViewButtonClick;
        }

        void SetFullscreen(ClipableView view, bool fullscreen)
        {
            view.SetFullscreen(fullscreen, m_miniWindowLayerouts.transform as RectTransform);
        }
        void OnSideViewButtonClick(Accessory target)
        {
            // Free-side mode reuses the fullscreen top view and hides the left and front views
            // (see SetViewMode).
            SetViewMode(ECameraType.FreeSideCameraOrth);
            m_freeSideView.SetTarget(target);
            // Clearing before adding stops one close lambda from stacking up per accessory click.
            // Closing returns to the top view.
            m_freeSideView.CloseButton.onClick.RemoveAllListeners();
            m_freeSideView.CloseButton.onClick.AddListener(() =>
            {
                SetViewMode(ECameraType.TopCameraOrth);
            });
        }
        /// <summary>
        /// Places the ortho cameras from the largest extent of the current bounds. For example, a
        /// bounds size of (4, 3, 10) gives bsize 10, so the top camera starts at (0, 10, 0) before
        /// its height is replaced by twice its ortho size. The left camera is offset by 10 along
        /// the top camera's left, flattened to y 0 and aimed at the origin. The front camera sits
        /// at (0, 0, 10). Nothing moves if no bounds are available.
        /// </summary>
        void UpdateOrthCamerasInitPosition()
        {
            if (Main.TryGetCurrentBounds(out var bmin, out var bmax))
            {
                var size = bmax - bmin;
                float bsize = Mathf.Max(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z));
                Vector3 p = Vector3.up * bsize;
                m_topView.Camera.transform.position = p;
                UpdateTopOrthCameraPositionFromOrthSize();
                p = m_topView.Camera.transform.position + m_topView.Camera.transform.right * -1 * bsize;
                p.y = 0;
                m_leftView.Camera.transform.position = p;
                m_leftView.Camera.transform.LookAt(Vector3.zero);
                p = Vector3.forward * bsize;
                m_frontView.Camera.transform.position = p;
            }
        }
        public void SetViewMode(ECameraType cmrType)
        {
            // None leaves the editor entirely by returning to the single 3D view and hiding both
            // this panel and the free side view.
            if (cmrType == ECameraType.None)
            {
                CameraManager.ResetToSingle3DViewMode();
                Visible = false;
                m_freeSideView.Visible = false;
                return;
            }
            var lastType = CameraManager.CurrentMainViewType;
            CameraManager.SetMultiViewMode(cmrType);
            // The top view goes fullscreen for both top and free-side modes. The next lines show
            // the free view and hide the left and front views only in free-side mode.
            SetFullscreen(m_topView, cmrType == ECameraType.TopCameraOrth || cmrType == ECameraType.FreeSideCameraOrth);
            SetFullscreen(m_leftView, cmrType == ECameraType.LeftCameraOrth);
            SetFullscreen(m_frontView, cmrType == ECameraType.FrontCameraOrth);
            m_freeSideView.Visible = cmrType == ECameraType.FreeSideCameraOrth;
            m_leftView.gameObject.SetActive(cmrType != ECameraType.FreeSideCameraOrth);
            m_frontView.gameObject.SetActive(cmrType != ECameraType.FreeSideCameraOrth);
            // switching between top and free side view keeps the camera position
            if (!((lastType == ECameraType.FreeSideCameraOrth && cmrType == ECameraType.TopCameraOrth) || (lastType == ECameraType.TopCameraOrth && cmrType == ECameraType.FreeSideCameraOrth)))
                UpdateOrthCamerasInitPosition();
            // The panel becomes visible only after the layout and cameras are set, and Update
            // renders the Figure only while it is visible.
            Visible = true;
        }
        public bool IsMouseOverAnyClipableView()
        {
            // Only views that are still mini windows count, because a fullscreen view covers the
            // whole area.
            return ((!m_frontView.isFullScreen && m_frontView.isMouseInArea) ||
                    (!m_leftView.isFullScreen && m_leftView.isMouseInArea) ||
                    (!m_topView.isFullScreen && m_topView.isMouseInArea));
        }
        public bool IsMouseOverSideViews()
        {
            return RectTransformUtility.RectangleContainsScreenPoint(m_miniWindowLayerouts.transform as RectTransform, Input.mousePosition);
        }
        public bool IsMouseOverFreeView()
        {
            return m_freeSideView.Visible && RectTransformUtility.RectangleContainsScreenPoint(m_freeSideView.transform as RectTransform, Input.mousePosition);
        }
        public void UpdateTopOrthCameraPositionFromOrthSize()
        {
            // Skips the update when the top camera is missing, inactive, disabled or perspective.
            if (m_topView?.Camera == null || !m_topView.Camera.gameObject.activeSelf || !m_topView.Camera.enabled || !m_topView.Camera.orthographic)
                return;
            var cmr = m_topView.Camera;
            // Uses the full vertical view height, which is twice orthographicSize. For example, a
            // size of 5 puts the camera at y 10.
            float fov = cmr.orthographicSize * 2;
            var p = cmr.transform.position;
            p.y = fov;
            cmr.transform.position = p;
        }

        /// <summary>
        /// The folder and file paths are filled in by LoadDrawer. The save file name defaults to
        /// canvas_result.
        /// </summary>
        private string m_aiFolderPath, m_aiDataSaveName = "canvas_result";
        private string m_aiLinePath, m_aiWinOrDoorPath;
        /// <summary>
        /// Puts the save file in the same directory as line_result_list.json, so it depends on
        /// m_aiLinePath being set. Returns an empty string when that directory does not exist.
        /// </summary>
        private string GetAIDataSavePath()
        {
            var fpath = Path.GetDirectoryName(m_aiLinePath);
            if (Directory.Exists(fpath))
            {
                return Path.Combine(fpath, m_aiDataSaveName + ".json");
            }
            return "";
        }
        void OnFigureSaveClick()
        {
            // Saving needs both a built Figure and a line file path found by LoadDrawer.
            if (Figure == null || string.IsNullOrEmpty(m_aiLinePath)) return;
            var json = JsonConvert.SerializeObject(Figure.GetCurrentSaveData());
            var savepath = GetAIDataSavePath();
            File.WriteAllText(savepath, json);
            Debug.Log($"file saved:{savepath}");
        }

        void Update()
        {
            // LoadDrawer contains only yield break, so StartCoroutine runs it to completion within
            // this frame. If no semantic folder is found, Figure stays null and this check runs
            // again on later frames.
            if (Figure == null && AIInteractManager.AIDataValid && !m_drawerLoading)
            {
                StartCoroutine(LoadDrawer());
            }
            if (Figure != null && Visible && !m_drawerLoading)
                Figure.Render();
            // The save button is shown only once the Figure is fully built, an LCC is loaded and
            // AI data is valid.
            m_figureSaveButton.gameObject.SetActive(Figure != null && !m_drawerLoading && Main.HasLoadedLCC && AIInteractManager.AIDataValid);
        }
        bool m_drawerLoading, m_canSlicing;
        IEnumerator LoadDrawer()
        {
            if (Figure != null)
                yield break;

            // Checked in order, and the first existing folder wins. The candidates are the LCC
            // file's parent or its own directory, each with an underscore or hyphen spelling.
            var checkFolders = new List<string>()
            {
                Path.Combine(Path.GetDirectoryName(Main.LCCPath), "..", "semantic_result"),
                Path.Combine(Path.GetDirectoryName(Main.LCCPath), "..", "semantic-result"),
                Path.Combine(Path.GetDirectoryName(Main.LCCPath), "semantic_result"),
                Path.Combine(Path.GetDirectoryName(Main.LCCPath), "semantic-result"),
            };
            m_aiFolderPath = "";
            foreach (var f in checkFolders)
            {
                if (Directory.Exists(f))
                {
                    m_aiFolderPath = f;
                    break;
                }
            }
            if (string.IsNullOrEmpty(m_aiFolderPath))
            {
                Debug.LogError("ai data folder not found!");
                yield break;
            }
            // The Figure is created before the json checks. A missing line or window/door file
            // therefore leaves an empty Figure, and Update will not retry.
            Figure = new Figure(UIManager.Canvas, CameraManager.OrthTopCamera);

            // Set only after the folder search, so a failed search leaves the flag false.
            m_drawerLoading = true;
            var lineJsonPath = Path.Combine(m_aiFolderPath, "wall_seg", "line_result_list.json");
            if (!File.Exists(lineJsonPath))
            {
                Debug.Log("line_result_list.json not found!");
                m_drawerLoading = false;
                yield break;
            }

            var windowdoorPath = Path.Combine(m_aiFolderPath, "wall_seg", "window_door_candidate_list.json");
            if (!File.Exists(windowdoorPath))
            {
                Debug.Log("window_door_candidate_list.json not found!");
                m_drawerLoading = false;
                yield break;
            }
            m_aiLinePath = lineJsonPath;
            m_aiWinOrDoorPath = windowdoorPath;

            // read json and build drawer.
            List<Vector3> points = new();
            List<(Vector3 p0, Vector3 p1, float thiness)> lines = new();

            // Points are keyed by x and z rounded to whole centimetres, with y ignored, so nearby
            // endpoints share one Point. For example, x 1.234 and 1.2349 both round to 123.
            var pointQuery = new Dictionary<int, Dictionary<int, Point>>();
            var accesories = new List<AccesoryCreationData>();
            // Returns the Point registered for a position's rounded key, or null if there is none.
            System.Func<Vector3, Point> GetQueryPoint = (pos) =>
            {
                int posx = Mathf.RoundToInt(pos.x * 100), posz = Mathf.RoundToInt(pos.z * 100);
                if (pointQuery.TryGetValue(posx, out var v1) && v1.TryGetValue(posz, out var v2) && v2 != null)
                {
                    return v2;
                }
                return null;
            };

            // load from save json
            var saveJsonPath = GetAIDataSavePath();
            var loadFromJson = false;
            // A saved canvas file takes precedence over the raw AI output, so user edits survive a
            // reload.
            if (File.Exists(saveJsonPath))
            {
                var data = JsonConvert.DeserializeObject<FigureSaveData>(File.ReadAllText(saveJsonPath));

                accesories = data.Accesories;

                foreach (var lineData in data.Lines)
                {
                    // Saved 2D coordinates map StartY and EndY to world z, with all points on y 0.
                    Vector3 p0 = new Vector3(lineData.StartX, 0, lineData.StartY),
                        p1 = new Vector3(lineData.EndX, 0, lineData.EndY);
                    points.Add(p0);
                    points.Add(p1);
                    // Negative saved thickness is clamped to 0.
                    lines.Add((p0, p1, lineData.Thiness < 0 ? 0 : lineData.Thiness));
                }
                loadFromJson = true;
                Debug.Log("load data from drawer.");
            }
            // load from ai json
            if (!loadFromJson)
            {
                foreach (LineData lineData in LineData.ReadAll(m_aiLinePath))
                {
                    // Raw AI lines are in local space and are converted to world space, and their
                    // thickness starts at 0.
                    var s = Main.Local2WorldMatrix.MultiplyPoint(lineData.Start);
                    var e = Main.Local2WorldMatrix.MultiplyPoint(lineData.End);
                    points.Add(s);
                    points.Add(e);
                    lines.Add((s, e, 0f));
                }
                Debug.Log("load data from ai raw.");
            }

            // Registers each distinct rounded position once, so shared wall endpoints become a
            // single Figure point.
            foreach (var point in points)
            {
                int posx = Mathf.RoundToInt(point.x * 100), posz = Mathf.RoundToInt(point.z * 100);
                if (!pointQuery.TryGetValue(posx, out var v1))
                {
                    v1 = new();
                    pointQuery.Add(posx, v1);
                }
                if (!v1.TryGetValue(posz, out var v2))
                {
                    v2 = Figure.AddPoint(point);
                    v1.Add(posz, v2);
                }
            }

            for (int idx = 0; idx < lines.Count; idx++)
            {
                var line = lines[idx];
                var p0 = line.p0;
                var p1 = line.p1;
                var point0 = GetQueryPoint(p0);
                var point1 = GetQueryPoint(p1);
                // Skips lines whose endpoints were not found, or whose two ends round to the same
                // point.
                if (point0 != null && point1 != null && point0 != point1)
                {
                    var line0 = Figure.ConnectPoint(point0, point1);
                    // ConnectPoint may return null, in which case no thickness is set.
                    line0?.SetThiness(line.thiness);
                }
            }

            // A non-empty saved accessory list replaces the AI detections entirely. Types other
            // than Window and Door are ignored.
            if (accesories != null && accesories.Count > 0)
            {
                Debug.Log($"get accessories from saved data.");
                foreach (var acc in accesories)
                {
                    if (acc.Type == EFamilyInstanceType.Window)
                        Figure.AddWindow(acc);
                    else if (acc.Type == EFamilyInstanceType.Door)
                        Figure.AddDoor(acc);
                }
            }
            else
            {
                Debug.Log($"get accessories from ai data.");
                // Room height from ground to ceiling, used to filter door boxes.
                var h = AIInteractManager.HeightInfo.Ceiling - AIInteractManager.HeightInfo.Ground;
                var data = OBBFile.Read(m_aiWinOrDoorPath ?? "");

                var windows = new List<AccesoryCreationData>();
                var doors = new List<AccesoryCreationData>();

                if (data?.objects != null && data.objects.Count > 0)
                {
                    foreach (var item in data.objects)
                    {
                        // Class names are lowercased before the category lookup.
                        var wd = OBBInstance.GetCategoryByClassName(item.ClassName.ToLower());
                        if (wd == HoverableInstance.ECategory.Door)
                        {
                            // Keeps a door only when h minus Extend.z is at least 0.1. For
                            // example, with h 2.8 a box with Extend.z 2.75 gives 0.05 and is
                            // dropped.
                            if (!(h - item.Extend.z < 0.1f))
                                doors.Add(AccesoryCreationData.FromOBB(item, EFamilyInstanceType.Door));
                        }
                        else if (wd == HoverableInstance.ECategory.Window)
                            windows.Add(AccesoryCreationData.FromOBB(item, EFamilyInstanceType.Window));
                    }
                }
                // Pairwise merge: each door i absorbs later doors j that lie on a near-parallel
                // wall (|dot| of at least 0.99), with a centre offset of at most 1 along i's
                // normal, and whose combined span is no longer than the sum of their widths. Each
                // absorbed j is removed and j is decremented so the next door is not skipped.
                for (int i = 0; i < doors.Count - 1; i++)
                {
                    var item_i = doors[i];
                    var dir_i = item_i.Direction.ToVector3();
                    var c_i = item_i.Position.ToVector3();
                    var n_i = item_i.Normal.ToVector3();
                    // The door's two edge points, half its width either side of its centre along
                    // its direction.
                    var c0_i = c_i + dir_i * item_i.Width / 2;
                    var c1_i = c_i - dir_i * item_i.Width / 2;
                    for (int j = i + 1; j < doors.Count; j++)
                    {
                        var item_j = doors[j];
                        var dir_j = item_j.Direction.ToVector3();

                        // 只合并平行墙体
                        if (Mathf.Abs(Vector3.Dot(dir_i, dir_j)) < 0.99f)
                            continue;

                        var c_j = item_j.Position.ToVector3();
                        // Perpendicular offset of j's centre from i's wall line, measured along
                        // i's normal.
                        var n_dis = Vector3.Project(c_j - c_i, n_i).magnitude;

                        // 距离够近
                        if (n_dis > 1)
                            continue;
                        var c0_j = c_j + dir_j * item_j.Width / 2;
                        var c1_j = c_j - dir_j * item_j.Width / 2;

                        // 平行且共线
                        if (n_dis < 0.001f)
                        {
                            // When the doors are collinear, the farthest-apart endpoint pair spans
                            // both doors. For widths 1 and 1 with centres 0.8 apart, the span runs
                            // from -0.5 to 1.3, giving 1.8, which is at most 2, so they merge into
                            // width 1.8 centred at 0.4. With centres 1.5 apart the span is 2.5, so
                            // there is a gap and no merge.
                            var pair_list = new List<(Vector3 u, Vector3 v)>();
                            pair_list.Add((c0_i, c1_i));
                            pair_list.Add((c0_j, c1_j));
                            pair_list.Add((c0_i, c0_j));
                            pair_list.Add((c1_i, c0_j));
                            pair_list.Add((c0_i, c1_j));
                            pair_list.Add((c1_i, c1_j));
                            var p = pair_list.OrderBy(v => (v.v - v.u).magnitude).Last();
                            var length = (p.u - p.v).magnitude;
                            if (length > item_i.Width + item_j.Width)
                                continue;
                            doors[i].Position = ((p.u + p.v) / 2).ToArray();
                            doors[i].Width = length;
                            doors[i].Height = (item_i.Height + item_j.Height) / 2;
                        }
                        //平行不共线
                        else
                        {
                            // Spans are measured only along dir_i. Pairs mixing one endpoint from
                            // each door (ok true) already have their midpoint between the two
                            // walls. Pairs taken from a single door (ok false) have a midpoint on
                            // that door's line, so it is shifted half of n_dis toward the other
                            // door along n.
                            var pair_list = new List<(Vector3 u, Vector3 v, bool ok, Vector3 n)>
                            {
                                (c0_i, c1_i, false, Vector3.Project(c0_j-c0_i,n_i).normalized),
                                (c0_j, c1_j, false, Vector3.Project(c0_i-c0_j,n_i).normalized),
                                (c0_i, c0_j, true, Vector3.Project(c0_j-c0_i,n_i).normalized),
                                (c1_i, c0_j, true, Vector3.Project(c0_j-c1_i,n_i).normalized),
                                (c0_i, c1_j, true, Vector3.Project(c1_j-c0_i,n_i).normalized),
                                (c1_i, c1_j, true, Vector3.Project(c1_j-c1_i,n_i).normalized)
                            };
                            var p = pair_list.OrderBy(v => Vector3.Project((v.v - v.u), dir_i).magnitude).Last();
                            var length = Vector3.Project(p.v - p.u, dir_i).magnitude;
                            if (length > item_i.Width + item_j.Width)
                                continue;
                            var width = length;
                            var c = (p.u + p.v) / 2;
                            if (p.ok == false)
                            {
                                c = c + p.n * n_dis / 2;
                            }
                            doors[i].Position = (c).ToArray();
                            doors[i].Width = width;
                            doors[i].Height = (item_i.Height + item_j.Height) / 2;
                        }
                        // The absorbed door is removed and j is decremented so the loop continues
                        // from the following door.
                        doors.RemoveAt(j);
                        j--;
                    }
                }
                foreach (var item in doors)
                {
                    Figure.AddDoor(item);
                }
                foreach (var item in windows)
                {
                    Figure.AddWindow(item);
                }
            }
            // The flag is cleared before the events are hooked, so Update can start rendering the
            // finished Figure and show the save button.
            m_drawerLoading = false;
            OnFigureLoaded();

        }
    }
}
