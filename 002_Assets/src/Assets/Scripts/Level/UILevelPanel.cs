/*
 * Lists the building levels from the plugin data as rows that the user can select, rename, delete
 * or extend with a pending new level, and places level points by drawing in the perspective or
 * front orthographic view. Update runs each frame in a fixed order: name editing, hover, list
 * rebuild, selection, drawing and then marker refresh. Dirty flags set by plugin-data changes,
 * view-type changes, visibility changes and button clicks decide which parts of that pass rebuild.
 * Changes leave the panel as events added to the local viewer data: LevelData for new, moved or
 * renamed levels, DeleteLevel, and AILevelsCreationData. Drawn positions are kept as undoable
 * LevelDrawingRecord snapshots, shown as PointSymble markers keyed by level id, and sent when
 * drawing finishes. Id -1 marks the pending new level and also means that no level is selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using I2.Loc;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using static DordaTra.UIModelingTools;
using DordaTra.AIInteract;
using static DordaTra.ViewerEvent;


namespace DordaTra
{
    public class UILevelPanel : UIPanel, IDrawing
    {     
        /// <summary>
        /// Message shown when a delete would leave no visible row except the pending one.
        /// </summary>
        [SerializeField] LocalizedString m_tryDeleteLastLevelWarning;
        /// <summary>
        /// Name given to the pending new-level row when it is appended to the list.
        /// </summary>
        [SerializeField] LocalizedString m_defaultNewLevelName;
        [SerializeField] LocalizedString m_levelNameConflictWarning;
        [SerializeField] LocalizedString m_aiInvalidWarning;

        [SerializeField] UILevelItem m_levelItemPrefab;
        [SerializeField] UIConstantLevel m_fixedLevelPrefab;
        [SerializeField] RectTransform m_levelItemContainer;
        [SerializeField] Scrollbar m_levelsScroll;
        [SerializeField] Color m_defaultColor;
        [SerializeField] Color m_hoverColor;
        [SerializeField] Color m_selectedColor;
        [SerializeField] Button m_newLevelButton;
        [SerializeField] Button m_drawButton;
        [SerializeField] Button m_aiButton;
        [SerializeField] Button m_canvasButton;
        /// <summary>
        /// Names given to the two levels created from the AI height information.
        /// </summary>
        [SerializeField] LocalizedString m_groundText;
        [SerializeField] LocalizedString m_ceilingText;
        /// <summary>
        /// Tips returned by GetModelingTip: the first in perspective view, the second in every
        /// other view.
        /// </summary>
        [SerializeField] LocalizedString m_drawNewLevelText;
        [SerializeField] LocalizedString m_dragingLevelText;

        /// <summary>
        /// List rows keyed by level id. Rows are reused across rebuilds and only hidden, never
        /// destroyed here, so rows for levels that have since vanished stay hidden in the
        /// dictionary. Key -1 holds the pending new-level row.
        /// </summary>
        Dictionary<long, UILevelItem> m_currentUILevelItems = new Dictionary<long, UILevelItem>();
        /// <summary>
        /// -1 means no selection. It is also the pending row's id, so selecting the pending row
        /// looks the same as selecting nothing when the id is looked up in m_levelInfoQuery.
        /// </summary>
        long m_currentSelectedLevelId = -1;
        /// <summary>
        /// Wire markers for plugin levels, keyed by level id. They are created on demand in
        /// UpdateLevelMarkers and hidden rather than destroyed.
        /// </summary>
        Dictionary<long, UIConstantLevel> m_fixedLevels = new Dictionary<long, UIConstantLevel>();
        /// <summary>
        /// Draggable point markers shown while drawing, keyed by level id. ClearPendingPoints
        /// destroys them.
        /// </summary>
        Dictionary<long, PointSymble> m_pendingLevelPoints = new Dictionary<long, PointSymble>();

        public Button CloseButton;
        private bool m_pluginDataDirty = false;
        /// <summary>
        /// Requests a list rebuild on the next visible frame. While it is set, UpdateEditingItem
        /// also cancels any open name edit.
        /// </summary>
        bool m_uiLevelListyDirty = false;
        UILevelItem m_currentHoverItem;
        UILevelItem m_currentEditItem;
        bool m_addingNewLevel = false;
  
        /// <summary>
        /// Drag state: the point being dragged, its level id and its world position when the press
        /// began. On release this position decides whether the drag is recorded.
        /// </summary>
        PointSymble m_holdingPoint;
        long m_holdingLevelId;
        /// <summary>
        /// Id-to-level lookup, rebuilt from the plugin levels on every plugin-data change.
        /// </summary>
        Dictionary<long, LevelData> m_levelInfoQuery = new Dictionary<long, LevelData>();
        Vector3 m_startHoldingLevelPosition;
        bool m_levelMarkersDirty = false;
        /// <summary>
        /// A new history is made each time drawing starts. Before the first draw it is null;
        /// CanUndo and CanRedo return false then, but Undo and Redo dereference it directly.
        /// </summary>
        private LevelDrawingHistory m_drawingHistory;
        /// <summary>
        /// Set when the current drawing record changed and the pending points must be redrawn from
        /// it.
        /// </summary>
        private bool m_drawingDirty;

        RevitPluginData m_revitData { get { return Main.RevitPlugnData; } }
        ViewerData m_localData { get { return ViewerNetworking.LocalData; } }
        bool m_isDrawing { get { return UIModelingTools.isDrawing(this); } }

        /// <summary>
        /// Each button's runtime listeners are removed before one is added, so calling OnEnable
        /// repeatedly does not stack handlers.
        /// </summary>
        protected virtual void OnEnable()
        {
            Main.OnRevitPluginDataChanged += OnPluginDataChange;

            m_newLevelButton.onClick.RemoveAllListeners();
            m_newLevelButton.onClick.AddListener(OnNewLevelButtonClick);

            m_drawButton.onClick.RemoveAllListeners();
            m_drawButton.onClick.AddListener(OnDrawButtonClick);

            m_aiButton.onClick.RemoveAllListeners();
            m_aiButton.onClick.AddListener(OnAIClick);

            m_canvasButton.onClick.RemoveAllListeners();
            m_canvasButton.onClick.AddListener(OnCanvasClick);

            CameraManager.OnViewTypeUpdate += OnViewTypeUpdate;
        }

        protected virtual void OnDisable()
        {
            Main.OnRevitPluginDataChanged -= OnPluginDataChange;

            m_newLevelButton.onClick.RemoveAllListeners();
            m_drawButton.onClick.RemoveAllListeners();
            m_aiButton.onClick.RemoveAllListeners();

            CameraManager.OnViewTypeUpdate -= OnViewTypeUpdate;
        }

        /// <summary>
        /// If the panel is shown or hidden while the pending new level's name is being typed, the
        /// name is applied to the row without sending an event. The list is then marked for a
        /// rebuild.
        /// </summary>
        protected override void OnVisibleChange()
        {
            base.OnVisibleChange();
            if (m_addingNewLevel && m_currentEditItem != null)
            {
                ApplyEditItem(false);
            }
            m_uiLevelListyDirty = true;
        }

        private void OnViewTypeUpdate()
        {
            m_levelMarkersDirty = true;
        }

        public string GetModelingTip()
        {
            if (CameraManager.isMainCameraPerspectiveView) return m_drawNewLevelText;
            return m_dragingLevelText;
        }

        /// <summary>
        /// Shows a pointer while hovering a point marker, a draw cursor in perspective view and the
        /// normal cursor otherwise.
        /// </summary>
        public EIcon UpdateEditingCursorType()
        {
           
            if (UIManager.TryGetCurrentHoverUI(out var currentHoverUI))
            {
                if (currentHoverUI.gameObject.GetComponent<PointSymble>() != null)
                {
                    return EIcon.Pointer;
                }
            }

            if (CameraManager.isMainCameraPerspectiveView)
            {
                return EIcon.Draw;
            }

            return EIcon.Normal;
        }

        /// <summary>
        /// Switches to the front orthographic view and then starts drawing. Any figure editing is
        /// stopped and the held point is released, so a drag from before does not continue into the
        /// new session.
        /// </summary>
        void OnCanvasClick()
        {
            UIPanel.GetPanel<UIEditingCanvas>().SetViewMode(ECameraType.FrontCameraOrth);

            OnDrawButtonClick();
            UIEditingCanvas.Figure?.StopAllEditing();
            m_holdingPoint = null;
        }

        /// <summary>
        /// Needs valid AI data with height information, otherwise shows a warning for 3 seconds.
        /// Both new levels share one horizontal position and differ only in height, and both carry
        /// id -1 so they are treated as new.
        /// </summary>
        void OnAIClick()
        {
            if (!AIInteractManager.AIDataValid||AIInteractManager.HeightInfo==null)
            {
                UIManager.ShowMessageBoxTip(m_aiInvalidWarning, 3.0f);
                return;
            }

            // Outside perspective view the levels are placed above and below the world origin.
            Vector3 camPos = Vector3.zero;
            if (CameraManager.isMainCameraPerspectiveView)
            {
                var cam = CameraManager.MainCameraControl.Camera;
                camPos = cam.transform.position;

                if (!CameraManager.isMultiViews)
                {
                    // ProjectOnPlane drops the vertical part of the view direction, so looking
                    // down still moves the spot forward horizontally, and normalizing makes the
                    // step exactly 5 units. Example: camera at (0, 1.6, 0) facing +x with ground 0
                    // and ceiling 3 gives levels at (5, 0, 0) and (5, 3, 0).
                    camPos += Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up).normalized * 5.0f;
                }
            }

            var groundPos = camPos;
            groundPos.y = AIInteractManager.HeightInfo.Ground;
            var topPos = camPos;
            topPos.y = AIInteractManager.HeightInfo.Ceiling;

            m_localData.AddEvent(new AILevelsCreationData()
            {
                Levels = new List<LevelData>()
                {
                    new LevelData(){Id = -1, Name = m_groundText, x=groundPos.x, y=groundPos.y, z = groundPos.z },
                    new LevelData(){Id = -1, Name = m_ceilingText, x=topPos.x, y=topPos.y, z = topPos.z }
                }
            });

            Debug.Log("send ai level datas");

            this.Visible = false;
        }

        /// <summary>
        /// Hides the panel and registers the cancel and finish callbacks. A new history means undo
        /// cannot reach a previous session. The marker refresh hides the selected level's wire
        /// marker while drawing.
        /// </summary>
        void OnDrawButtonClick()
        {
            this.Visible = false;
            UIModelingTools.SetDrawing(this, OnCancelDrawing, OnFinishDrawing);
            m_levelMarkersDirty = true;
            m_drawingHistory = new LevelDrawingHistory();
        }

        public bool CanUndo()
        {
            return m_drawingHistory != null && m_drawingHistory.CanUndo();
        }
        public bool CanRedo()
        {
            return m_drawingHistory != null && m_drawingHistory.CanRedo();
        }
        /// <summary>
        /// Undo and Redo only move the history. Setting m_drawingDirty makes UpdateDrawing redraw
        /// the points from the record that is now current.
        /// </summary>
        public void Undo()
        {
            m_drawingHistory.Undo();
            m_drawingDirty = true;
        }
        public void Redo()
        {
            m_drawingHistory.Redo();
            m_drawingDirty = true;
        }

        /// <summary>
        /// For each pending point that is still active and whose level id still has a row, sends a
        /// LevelData with that row's trimmed label text and the point's position. The id -1 entry
        /// carries the new level's typed name this way. Points hidden because the current record no
        /// longer holds them are skipped.
        /// </summary>
        void OnFinishDrawing()
        {
            if (m_pendingLevelPoints != null && m_pendingLevelPoints.Count > 0) {
                foreach (var tmp in m_pendingLevelPoints)
                {
                    var levelId = tmp.Key;
                    if (tmp.Value.gameObject.activeSelf && m_currentUILevelItems.TryGetValue(levelId, out var uiItem))
                    {
                        long id = uiItem.LevelId;
                        string name = uiItem.NameLabel.text.Trim();
                        Vector3 worldPos = tmp.Value.WorldPosition;

                        m_localData.AddEvent(new LevelData() { Id = id, Name = name, x = worldPos.x, y = worldPos.y, z=worldPos.z });
                    }
                }
            }

            UIPanel.GetPanel<UIEditingCanvas>().SetViewMode(ECameraType.MainCameraPerspective);
            ClearPendingPoints();
            m_addingNewLevel = false;
        }
        /// <summary>
        /// Cancelling sends nothing. It returns to perspective view and drops the points.
        /// </summary>
        void OnCancelDrawing()
        {
            UIPanel.GetPanel<UIEditingCanvas>().SetViewMode(ECameraType.MainCameraPerspective); 
            ClearPendingPoints();
            m_levelMarkersDirty = true;
            m_addingNewLevel = false;
        }

        /// <summary>
        /// A click while a name is being edited only closes the editor. Otherwise adding starts,
        /// and the rebuild appends the pending row and opens its editor.
        /// </summary>
        void OnNewLevelButtonClick()
        {
            if(m_currentEditItem!=null)
            {
                CancleEditItem();
                return;
            }

            m_addingNewLevel = true;
            m_uiLevelListyDirty = true;
        }

        #region --- UpdateLevelMarkers ---
        /// <summary>
        /// All wire markers are hidden first, so every early return leaves none visible.
        /// </summary>
        void UpdateLevelMarkers()
        {
            foreach (var tmp in m_fixedLevels.Values)
            {
                tmp.gameObject.SetActive(false);
            }

            // 线框标识只在 perspective view 下显示
            if (!CameraManager.isMainCameraPerspectiveView) return;

            // 显示 constant level
            if (m_revitData == null) return;
            var constantLevels = m_revitData.Levels;
            var selectedLevelId = m_currentSelectedLevelId;
            if (constantLevels != null)
            {
                foreach (var level in constantLevels)
                {
                    // While drawing, the selected level is shown by its draggable point instead of
                    // a wire marker.
                    if (level.Id == selectedLevelId && m_isDrawing) continue;

                    var pos = new Vector3(level.x, level.y, level.z);
                    var rot = Quaternion.LookRotation( Vector3.down);
                    var offset = Vector3.one;
                    // Markers in the upper half of the AI height range get a y scale of -1 and are
                    // flipped. Example: ceiling 3 and height 3 give a threshold of 1.5, so a level
                    // at 2.8 is flipped and one at 0 is not.
                    if (CameraManager.isMainCameraPerspectiveView && AIInteractManager.AIDataValid && AIInteractManager.HeightInfo != null && pos.y >= AIInteractManager.HeightInfo.Ceiling- AIInteractManager.HeightInfo.Height/2.0f)
                    {
                        offset.y = -1.0f;
                    }

                    UIConstantLevel marker;
                    if (!m_fixedLevels.TryGetValue(level.Id, out marker))
                    {
                        marker = UnityEngine.Object.Instantiate(m_fixedLevelPrefab.gameObject, pos, rot).GetComponent<UIConstantLevel>();
                        m_fixedLevels.Add(level.Id, marker);
                    }
                    else
                    {
                        marker.transform.position = pos;
                        marker.transform.rotation = rot;
                    }
                    marker.transform.localScale = offset;
                    marker.gameObject.SetActive(true);
                    // Label shows the level name and its height with up to two decimals, for
                    // example "L2: 3.5".
                    marker.Label.text = level.Name + ": " + pos.y.ToString("0.##");
                }
            }
        }
        #endregion

        /// <summary>
        /// Dictionary.Add throws if two plugin levels share an Id. After the flags are set,
        /// UpdateEditingItem runs at once and cancels any open edit, because the list is now dirty.
        /// </summary>
        void OnPluginDataChange()
        {
            // update reference dictionary
            m_levelInfoQuery.Clear();
            if(m_revitData?.Levels != null)
            {
                foreach (var tmp in m_revitData.Levels)
                {
                    m_levelInfoQuery.Add(tmp.Id, tmp);
                }
            }

            m_pluginDataDirty = true;
            m_uiLevelListyDirty = true;
            UpdateEditingItem();
            m_levelMarkersDirty = true;
        }

        protected override  void Start()
        {
            base.Start();
        }

        /// <summary>
        /// Hover is resolved before selection, so a click selects the row hovered this frame.
        /// Markers refresh last so camera and selection changes made this frame show at once.
        /// </summary>
        void Update()
        {
            UpdateEditingItem();
            UpdateHover();
            UpdateUILevelListDisplay();
            UpdateSelectedItem();
            UpdateDrawing();

            if(m_levelMarkersDirty)
            {
                UpdateLevelMarkers();
                m_levelMarkersDirty = false;
            }

            m_newLevelButton.interactable = Visible && !m_addingNewLevel;
            // Drawing needs a selected id with a row. The pending row's -1 counts while it exists.
            m_drawButton.interactable = Visible && m_currentUILevelItems.ContainsKey(m_currentSelectedLevelId);
            m_canvasButton.interactable = Visible && !m_addingNewLevel;
            m_aiButton.interactable = Visible && (m_currentEditItem == null || !m_addingNewLevel);
        }

        #region --- edit item of UI level item ---
        /// <summary>
        /// An edit is cancelled when the panel is hidden or the list is dirty. With non-empty text,
        /// a left click, Enter or a held right button outside the row applies the name. Existing
        /// levels are committed; the pending row is only relabelled, and its name is sent later by
        /// OnFinishDrawing.
        /// </summary>
        void UpdateEditingItem()
        {
            if(m_currentEditItem != null)
            {
                if(!Visible || m_uiLevelListyDirty)
                {
                    CancleEditItem();
                    return;
                }
            }

            if (Visible && m_currentEditItem != null && !string.IsNullOrEmpty(m_currentEditItem.Input.text.Trim()))
            {
                var mousePos = Input.mousePosition;
                if (Input.GetMouseButtonDown(0) || Input.GetKeyDown(KeyCode.Return) || Input.GetMouseButton(1))
                {
                    if (!RectTransformUtility.RectangleContainsScreenPoint(m_currentEditItem.transform as RectTransform, mousePos))
                    {
                        ApplyEditItem(!m_currentEditItem.IsPendingNewItem);
                    }
                }
            }
        }

        void ChangeSelectedItem()
        {

        }
        #endregion

        #region --- select item of UI level item ---
        /// <summary>
        /// The selected row is recolored every frame, which overrides hover color. While adding,
        /// the selection is cleared unless the pending row is selected. A left click on a hovered
        /// row, but not on its delete button, selects that row.
        /// </summary>
        void UpdateSelectedItem()
        {
            if (!Visible) return;

            m_currentUILevelItems.TryGetValue(m_currentSelectedLevelId, out var selectedUIItem);
            if (selectedUIItem != null)
            {
               selectedUIItem.Background.color = m_selectedColor;
            }

            bool isChanged = false;

            // 判断 是否现在为 adding item，取消当前选中项目，并进行色彩表现
            if (m_addingNewLevel)
            {
                if (selectedUIItem == null || !selectedUIItem.IsPendingNewItem)
                {
                    m_currentSelectedLevelId = -1;
                    isChanged = true;
                }
            }

            if (!isChanged && Input.GetMouseButtonDown(0) && m_currentHoverItem != null)
            {
                if (!RectTransformUtility.RectangleContainsScreenPoint(m_currentHoverItem.DeleteButton.transform as RectTransform, Input.mousePosition))
                {
                    // 计算 改变当前选中项目，并进行色彩表现
                    if (selectedUIItem == null || m_currentHoverItem != selectedUIItem)
                    {
                        m_currentSelectedLevelId = m_currentHoverItem.LevelId;
                        isChanged = true;
                    }
                }
            }

            if (isChanged)
            {
                // The hovered row is not reset to default, so its hover color stays.
                if(selectedUIItem != null && selectedUIItem!=m_currentHoverItem)
                {
                    selectedUIItem.Background.color = m_defaultColor;
                }

                // Unless multiple views are shown, the camera jumps to look at the newly selected
                // level from 2 units away.
                if (m_currentSelectedLevelId!=-1 && !CameraManager.isMultiViews && m_levelInfoQuery.TryGetValue(m_currentSelectedLevelId, out var info))
                {
                    var offset = 2.0f;
                    var targetPos = new Vector3(info.x, info.y, info.z);
                    var dir = (targetPos - CameraManager.MainCameraPosition).normalized;
                    Vector3 pos;
                    if (AIInteractManager.AIDataValid)
                    {
                        if(targetPos.y+offset> AIInteractManager.HeightInfo.Ceiling)
                        {
                            // Above the ceiling limit, the camera goes to a 45-degree diagonal
                            // that is horizontally back toward the current camera and downward.
                            // Example: a level at y 2.5 with ceiling 3 gives 4.5 > 3, so the
                            // camera sits about 1.41 back and 1.41 below, at y ≈ 1.09.
                            pos = targetPos + (Vector3.ProjectOnPlane(dir * -1, Vector3.up).normalized-Vector3.up).normalized * offset;
                            var lookDir = (targetPos - pos).normalized;
                            CameraManager.MainCameraControl.SetPositionRotation(pos, Quaternion.LookRotation(lookDir));
                        }
                        else
                        {
                            // Same diagonal but upward, so the camera looks down on levels that
                            // have room above them.
                            pos = targetPos + (Vector3.ProjectOnPlane(dir * -1, Vector3.up).normalized + Vector3.up).normalized * offset;
                            var lookDir = (targetPos - pos).normalized;
                            CameraManager.MainCameraControl.SetPositionRotation(pos, Quaternion.LookRotation(lookDir));
                        }
                    }
                    else
                    {
                        // Without AI data the camera moves along its line to the level until it is
                        // 2 units away, looking along that line.
                        pos = targetPos - dir * offset;
                        CameraManager.MainCameraControl.SetPositionRotation(pos, Quaternion.LookRotation(dir));
                    }
                }

                m_levelMarkersDirty = true;
            }
        }
        #endregion

        #region --- drawing ---
        /// <summary>
        /// History of LevelDrawingRecord snapshots. CreateNewRecord supplies empty records, and
        /// GetCurrent exposes the current one.
        /// </summary>
        internal class LevelDrawingHistory : HistoryOperations<LevelDrawingRecord>
        {
            public override LevelDrawingRecord CreateNewRecord()
            {
                return new LevelDrawingRecord();
            }

            public LevelDrawingRecord GetCurrent()
            {
                return m_current;
            }
        }

        /// <summary>
        /// One drawing state: a world position per level id, with -1 for the new level.
        /// </summary>
        internal class LevelDrawingRecord : IRecord
        {
            private Dictionary<long, Vector3> m_positions = new Dictionary<long, Vector3>();
            public int PointCount => m_positions.Count;

            /// <summary>
            /// Copies every entry into a new dictionary. Vector3 is a value type, so later edits to
            /// the copy do not change this record.
            /// </summary>
            public IRecord Clone()
            {
                var copy = new LevelDrawingRecord();
                copy.m_positions = new Dictionary<long, Vector3>();
                foreach (var pair in m_positions)
                {
                    copy.m_positions.Add(pair.Key, pair.Value);
                }
                return copy;
            }

            public void Dispose()
            {

            }
            /// <summary>
            /// Inserts the position or overwrites the existing one for that id.
            /// </summary>
            public void Set(long levelId, Vector3 worldPos)
            {
                if(!m_positions.ContainsKey(levelId))
                {
                    m_positions.Add(levelId, worldPos);
                    return;
                }

                m_positions[levelId] = worldPos;
            }

            /// <summary>
            /// On an empty record FirstOrDefault returns key 0 and a zero vector. UpdateDrawing
            /// calls this only after checking PointCount &gt; 0.
            /// </summary>
            public KeyValuePair<long, Vector3> First()
            {
                return m_positions.FirstOrDefault();
            }

            public void Foreach(UnityAction<long, Vector3> handler)
            {
                if(m_positions.Count == 0)
                {
                    return;
                }

                foreach (var tmp in m_positions)
                {
                    handler(tmp.Key, tmp.Value);
                }
            }
        }

        /// <summary>
        /// Destroys the marker objects rather than hiding them, so the next drawing session creates
        /// new ones.
        /// </summary>
        void ClearPendingPoints()
        {
            if (m_pendingLevelPoints == null || m_pendingLevelPoints.Count==0) return;
            foreach (var tmp in m_pendingLevelPoints.Values)
            {
                UnityEngine.Object.Destroy(tmp.gameObject);
            }
            m_pendingLevelPoints.Clear();
        }

        /// <summary>
        /// While not drawing, points are cleared every frame. On the first drawing frame the empty
        /// history gets a seed record: in perspective view only the selected level's stored
        /// position, in front orthographic view every level. A new level in perspective therefore
        /// starts with an empty record.
        /// </summary>
        void UpdateDrawing()
        {
            if (!m_isDrawing)
            {
                ClearPendingPoints();
                return;
            }

            LevelDrawingRecord drawingRecord = null;
            if (m_drawingHistory.RecordCounts == 0)
            {
                drawingRecord = m_drawingHistory.AddDefaultRecord();
                if (CameraManager.isMainCameraPerspectiveView && m_levelInfoQuery.TryGetValue(m_currentSelectedLevelId, out var info))
                {
                   drawingRecord.Set(m_currentSelectedLevelId, new Vector3(info.x, info.y, info.z));
                }
                else if(CameraManager.CurrentMainViewType == ECameraType.FrontCameraOrth)
                {
                    foreach (var info1 in m_levelInfoQuery.Values)
                    {
                        drawingRecord.Set(info1.Id, new Vector3(info1.x, info1.y, info1.z));
                    }
                }

                m_drawingDirty = true;
            }


            // A left press first looks for a point marker under the cursor. Without one, and with
            // the cursor off all UI, a scene raycast hit places or moves a point.
            if (Input.GetMouseButtonDown(0))
            {
                drawingRecord = m_drawingHistory.GetCurrent();

                // 拾取 target
                PointSymble target = null;
                if (UIManager.TryGetCurrentHoverUI(out var currentHoverUI))
                {
                    target = currentHoverUI.gameObject.GetComponent<PointSymble>();
                }

                // add
                if (target == null
                && !UIManager.IsPointOverAnyUI()
                && Main.RayCast(out var hit)
                )
                {
                    // The first click of a new level stores a new state holding id -1 at the hit.
                    // In perspective view, a later click moves the record's first entry, which is
                    // the single seeded or placed point, to the hit.
                    if (m_addingNewLevel && drawingRecord.PointCount == 0)
                    {
                        drawingRecord = m_drawingHistory.Stash();
                        drawingRecord.Set(-1, hit);
                        m_drawingDirty = true;
                    }
                   else if(CameraManager.isMainCameraPerspectiveView)
                    {
                        drawingRecord = m_drawingHistory.GetCurrent();
                        if (drawingRecord.PointCount > 0)
                        {
                            drawingRecord = m_drawingHistory.Stash();
                            var first = drawingRecord.First();
                            drawingRecord.Set(first.Key, hit);
                            m_drawingDirty = true;
                        }
                        
                    }
                }


                // Pressing on a point, when the modeling tool UI is not hovered, starts a drag.
                // Its level id and start position are remembered for the release.
                if (CameraManager.isMainCameraPerspectiveView || CameraManager.CurrentMainViewType == ECameraType.FrontCameraOrth)
                {
                    if (!UIModelingTools.isMouseHover && target != null)
                    {
                        var levelPoint = m_pendingLevelPoints.First(kv => kv.Value == target);
                        if (m_holdingPoint == null && levelPoint.Value != null)
                        {
                            m_holdingPoint = target;
                            m_holdingLevelId = levelPoint.Key;
                            m_startHoldingLevelPosition = levelPoint.Value.WorldPosition;
                        }
                    }
                }
            }

            // drag
            if (Input.GetMouseButton(0) && m_holdingPoint != null)
            {
                // The drag is applied only while the cursor stays at least half the point's width
                // from every screen edge. Example: a width of 20 on a 1920-wide screen accepts x
                // between 10 and 1910.
                var pos = Input.mousePosition;
                float radius = m_holdingPoint.rectTransform.rect.width / 2.0f;
                if (pos.x > radius && pos.x < Screen.width - radius && pos.y > radius && pos.y < Screen.height - radius)
                {
                    if(CameraManager.CurrentMainViewType == ECameraType.FrontCameraOrth)
                    {
                        // 只允许平面移动
                        var holdingPointPos = m_holdingPoint.WorldPosition;
                        // In front orthographic view only x and y follow the cursor, and the point
                        // keeps its z.
                        var target = CameraManager.ScreenToWorldPoint(pos);
                        holdingPointPos.y = target.y;
                        holdingPointPos.x = target.x;
                        m_holdingPoint.SetPosition(holdingPointPos);
                    }
                    else
                    {
                        var cam = CameraManager.MainCameraControl.Camera;
                        // The depth along the camera's forward axis is kept, so the point moves on
                        // a plane parallel to the screen.
                        float distance = Vector3.Project(m_holdingPoint.WorldPosition - cam.transform.position, cam.transform.forward).magnitude;

                        pos = Input.mousePosition;
                        pos.z = distance;
                        var target = CameraManager.ScreenToWorldPoint(pos);
                        m_holdingPoint.SetPosition(target);
                    }
                }
            }
            else
            {
                // On release, a move of more than 0.001 units stores a new state with the final
                // position, so each drag is one undo step. Smaller moves leave the history
                // unchanged.
                if(m_holdingPoint != null)
                {
                    var currentPos = m_holdingPoint.WorldPosition;
                    var originPos = m_startHoldingLevelPosition;
                    if(Vector3.Distance(currentPos, originPos) > 0.001f)
                    {
                        long id = m_holdingLevelId;
                        drawingRecord = m_drawingHistory.Stash();
                        drawingRecord.Set(id, currentPos);
                        m_drawingDirty = true;
                    }
                }
                
                m_holdingPoint = null;
            }
      
            // Redraw: all points are hidden, then each record entry that has a row is shown,
            // creating a red point when needed. The tip shows the row's name and the height, for
            // example "Level 1(3.5)".
            if (m_drawingDirty)
            {
                drawingRecord = m_drawingHistory.GetCurrent();
                foreach (var tmp in m_pendingLevelPoints.Values)
                {
                    tmp.gameObject.SetActive(false);
                }
                drawingRecord.Foreach((levelId, worldPos)=>
                {
                    if (m_pendingLevelPoints == null)
                    {
                        m_pendingLevelPoints = new Dictionary<long, PointSymble>();
                    }

                    if (!m_currentUILevelItems.TryGetValue(levelId, out var uiLevelItem))
                    {
                        return;
                    }

                    if (!m_pendingLevelPoints.TryGetValue(levelId, out var point))
                    {
                        point = Drawer.DrawPoint();
                        point.SetColor(Color.red);
                        m_pendingLevelPoints.Add(levelId, point);
                    }
                    else { point.gameObject.SetActive(true); }

                    point.SetPosition(worldPos);
                    point.SetTip(uiLevelItem.NameLabel.text + "(" + worldPos.y.ToString("0.##") + ")");
                });

                m_drawingDirty = false;
            }
        }
        #endregion

        #region --- update hover item ---
        /// <summary>
        /// A row is hovered only when no name is being edited and the mouse is inside the list.
        /// While adding, only the pending row can be hovered. The first active row under the cursor
        /// wins.
        /// </summary>
        void UpdateHover()
        {
            if (!Visible)
                return;

            Vector3 mousePos = Input.mousePosition;
            UILevelItem hoverItem = null;

            // 决定好当前悬停 UI 项目
            if (m_currentEditItem == null && RectTransformUtility.RectangleContainsScreenPoint(m_levelItemContainer, mousePos))
            {
                foreach (var tmp in m_currentUILevelItems.Values)
                {
                    if (tmp.gameObject.activeSelf)
                    {
                        if(m_addingNewLevel && !tmp.IsPendingNewItem)
                        {
                            continue;
                        }

                        if (RectTransformUtility.RectangleContainsScreenPoint(tmp.transform as RectTransform, mousePos))
                        {
                            hoverItem = tmp;
                            break;
                        }
                    }
                }
            }

            // 刷新 hover 状态
            if (m_currentHoverItem != null)
            {
                // When the hover moves to another row, the old row is reset this frame and the new
                // one is styled in the same pass.
                if (hoverItem == null || m_currentHoverItem != hoverItem)
                {
                    OnLevelItemStopHover();
                    m_currentHoverItem = null;
                }
            }

            if (hoverItem != null && m_currentHoverItem == null)
            {
                m_currentHoverItem = hoverItem;
                OnLevelItemStartHover();
            }
        }

        void OnLevelItemStartHover()
        {
            var item = m_currentHoverItem;
            if (item == null)
                return;
            item.Background.color = m_hoverColor;
            item.DeleteButton.gameObject.SetActive(true);
            item.EditButton.gameObject.SetActive(true);
        }

        void OnLevelItemStopHover()
        {
            var item = m_currentHoverItem;
            if (item == null)
                return;
            item.Background.color = m_defaultColor;
            item.DeleteButton.gameObject.SetActive(false);
            item.EditButton.gameObject.SetActive(false);
            m_currentHoverItem = null;
        }
        #endregion

        #region --- update UI level list display ---        
        /// <summary>
        /// Runs only when visible and dirty. All rows are hidden, then rows are reused or created
        /// by id for each plugin level, plus a -1 row when adding.
        /// </summary>
        void UpdateUILevelListDisplay()
        {
            if (!Visible)
                return;

            if (!m_uiLevelListyDirty)
            {
                return;
            }

            foreach (var tmp in m_currentUILevelItems.Values)
            {
                tmp.gameObject.SetActive(false);
            }


            var levels = new List<LevelData>();
            if (m_revitData.Levels != null)
            {
                levels.AddRange(m_revitData.Levels);
            }
            if (m_addingNewLevel)
            {
                levels.Add(new LevelData()
                {
                    Id = -1,
                    Name = $"{m_defaultNewLevelName}",
                });
            }

            UILevelItem pendingItem = null;
            for (int i=0;i< levels.Count; i++)
            {
                var level = levels[i];

                if (!m_currentUILevelItems.TryGetValue(level.Id, out var item))
                {
                    item = UnityEngine.Object.Instantiate(m_levelItemPrefab.gameObject, m_levelItemContainer).GetComponent<UILevelItem>();
                    m_currentUILevelItems.Add(level.Id, item);
                }

                item.LevelInfo = level;
                item.gameObject.SetActive(true);
                item.LevelId = level.Id;
                item.NameLabel.text = level.Name;
                item.Input.text = level.Name;
                item.Background.color = m_defaultColor;

                item.Input.gameObject.SetActive(false);
                item.DeleteButton.gameObject.SetActive(false);
                item.EditButton.gameObject.SetActive(false);
                
                // Old listeners are dropped so each button has exactly one handler bound to this
                // row.
                item.DeleteButton.onClick.RemoveAllListeners();
                item.EditButton.onClick.RemoveAllListeners();

                item.DeleteButton.onClick.AddListener(() => OnLevelItemDeleteButtonClick(item));
                item.EditButton.onClick.AddListener(() => OnLevelItemEditButtonClick(item));

                if (level.Id == -1)
                {
                    pendingItem = item;
                }
            }

            // The pending row is moved to the end of the list and opened for editing at once.
            if(m_addingNewLevel)
            {
                pendingItem.transform.SetAsLastSibling();
                OnLevelItemEditButtonClick(pendingItem);
            }

            m_uiLevelListyDirty = false;
        }
        #endregion

        #region --- UI level list item action ---
        /// <summary>
        /// Shows the input field seeded with the current label, focuses it and makes this the
        /// edited row.
        /// </summary>
        void OnLevelItemEditButtonClick(UILevelItem item)
        {
            Debug.Log("edit " + item.NameLabel.text);
            item.Input.gameObject.SetActive(true);
            item.Input.text = item.NameLabel.text;
            item.Input.Select();
            m_currentEditItem = item;
        }

        /// <summary>
        /// Refuses when exactly one visible row is not pending. Only real levels send DeleteLevel.
        /// Adding stays on only while a pending row is still visible, so deleting the pending row
        /// ends adding.
        /// </summary>
        void OnLevelItemDeleteButtonClick(UILevelItem item)
        {
            if(m_currentUILevelItems.Values.Count(i=>i.gameObject.activeSelf && !i.IsPendingNewItem)==1)
            {
                UIManager.ShowMessageBoxTip(m_tryDeleteLastLevelWarning, 3.0f);
                return;
            }

            Debug.Log("delete " + item.NameLabel.text);
            if(!item.IsPendingNewItem)
            {
                m_localData.AddEvent(new DeleteLevel() { Id = item.LevelId });
            }
            item.gameObject.SetActive(false);
            m_addingNewLevel = (m_currentUILevelItems.Values.Count(i => i.gameObject.activeSelf && i.IsPendingNewItem)>=1);
        }

        /// <summary>
        /// Hides the input without touching the label, so the typed text is discarded.
        /// </summary>
        void CancleEditItem()
        {
            m_currentEditItem.Input.gameObject.SetActive(false);
            m_currentEditItem = null;
        }

        /// <summary>
        /// An empty or blank name just closes the editor. The name is applied to both the input and
        /// the label before any commit.
        /// </summary>
        void ApplyEditItem(bool commit)
        {
            if (m_currentEditItem == null)
                return;

            string rectifiedName = m_currentEditItem.Input.text.Trim();

            if (string.IsNullOrEmpty(rectifiedName))
            {
                Debug.LogError("level name input empty!");       
                CancleEditItem();
                return;
            }

            // 修正重名
            rectifiedName = new Func<UILevelItem, string>((item) =>
            { 
                var inputName = m_currentEditItem.Input.text.Trim();
                var newName = inputName;
                int index = 1;

                if (!m_revitData.Levels.Exists(l => (l.Name == newName && l.Id != item.LevelId)))
                {
                    return newName;
                }

                do
                {
                    newName = $"{inputName} {index}";
                    index += 1;
                }
                while (m_revitData.Levels.Exists(l => (l.Name == newName && l.Id != item.LevelId)));
                return newName;
            })(m_currentEditItem);

            // 应用修改
            m_currentEditItem.Input.text = rectifiedName;
            m_currentEditItem.NameLabel.text = rectifiedName;

            // 提交
            if(commit)
            {
                // Sends the row's level data carrying the corrected name as an event.
                var modifiedLevel = m_currentEditItem.LevelInfo;
                modifiedLevel.Name = rectifiedName;
                m_localData.AddEvent(modifiedLevel);
            }

            CancleEditItem();
        }
        #endregion
    }
}
