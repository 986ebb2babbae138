/*
 * Lets the user pick bottom and top levels, a wall type and two offsets, then turns either points
 * clicked in the perspective view or lines on the editing canvas into a wall-drawing event on the
 * local viewer data. A plugin-data change rebuilds the dropdowns, and any settings change sets
 * m_settingDirty so that Update recomputes the status text and button states on the next visible
 * frame. Manual drawing keeps its points in a WallManualDrawHistory. Clicks edit the current
 * record through Stash and set m_drawingDirty, after which UpdateManualDrawWalls rebuilds the
 * point markers and the polyline. UIModelingTools calls back into OnFinishDrawing or
 * OnCancelDrawing, and both return the camera to the perspective view.
 */
using System.Collections.Generic;
using System.Linq;
using I2.Loc;
using UnityEngine;
using UnityEngine.UI;
using DordaTra.SimpleDrawer;

namespace DordaTra
{
    public class UIWallPanel : UIPanel, UIModelingTools.IDrawing
    {
        [SerializeField] LocalizedString m_dropdownNoneOption;
        [SerializeField] LocalizedString m_defText0;
        [SerializeField] LocalizedString m_defText1;
        [SerializeField] LocalizedString m_defText2;
        [SerializeField] LocalizedString m_topLevelLowerThenBottomLevelWarning;
        [SerializeField] LocalizedString m_wallTypeTranslation;
        [SerializeField] LocalizedString m_wallFamilyTranslation;
        [SerializeField] LocalizedString m_wallThinessTranslation;
        [SerializeField] LocalizedString m_wallPointTipText;//0:1, 1:2, 2:3,...
        public Button CloseButton;
        [SerializeField] Text m_information;
        [SerializeField] Dropdown m_bottomLevels;
        [SerializeField] Dropdown m_upLevels;
        [SerializeField] Dropdown m_wallTypes;
        [SerializeField] Toggle m_loopWall;
        [SerializeField] MinusPlusInputField m_bottomOffset;
        [SerializeField] MinusPlusInputField m_topOffset;
        [SerializeField] Button m_drawButton;
        [SerializeField] Button m_aiButton;
        [SerializeField] Button m_canvasButton;
        [SerializeField] LocalizedString m_drawWallCornerText;
        [SerializeField] LocalizedString m_canvasContextTipText;

        /// <summary>
        /// Set by dropdown changes, plugin-data changes and visibility changes, and cleared by
        /// Update once it has recomputed the status and the button states.
        /// </summary>
        bool m_settingDirty = false;
        int m_lastSymbleId;
        LevelData m_selectedBottomlevel;
        LevelData m_selectedUplevel;
        WallTypeData m_selectedWallTypeData;
        int m_currentBottomOffset;
        int m_currentTopOffset;

        /// <summary>
        /// Created afresh by OnDrawButtonClick, so it is null until the first manual drawing
        /// session, and UpdateManualDrawWalls does nothing with points while it is null.
        /// </summary>
        WallManualDrawHistory m_drawHistory;
        /// <summary>
        /// 该脏标号, 令更新绘制
        /// </summary>
        bool m_drawingDirty = false;

        RevitPluginData m_revitData => Main.RevitPlugnData;
        ViewerData m_localData => ViewerNetworking.LocalData;
        /// <summary>
        /// True while UIModelingTools reports this panel as the active drawing target. Once it
        /// turns false, the next Update clears the point markers and polyline.
        /// </summary>
        bool m_drawing => UIModelingTools.isDrawing(this);
        /// <summary>
        /// Cached from the plugin data in OnPluginDataChange. It feeds both the wall-type dropdown
        /// and the thickness-based choice in OnAIClick.
        /// </summary>
        List<WallTypeData> m_currentWallTypes;

        /// <summary>
        /// Keeps the wall type id next to the dropdown text, so a selection can be restored by id
        /// after a rebuild. The id -1 marks the "none" entry.
        /// </summary>
        class WallTypeOptionData : Dropdown.OptionData
        {
            public long WallTypeID { get; private set; }
            public string WallTypeName { get; private set; }
            public WallTypeOptionData(long id, string name) : base(name)
            {
                WallTypeID = id;
                WallTypeName = name;
            }
        }
        /// <summary>
        /// Keeps the level id next to the dropdown text. The id -1 marks the placeholder entry used
        /// when there are no levels.
        /// </summary>
        class LevelOptionData : Dropdown.OptionData
        {
            public long LevelID { get; private set; }
            public string LevelName { get; private set; }

            public LevelOptionData(long levelId, string levelName) : base(levelName)
            {
                LevelID = levelId;
                LevelName = levelName;
            }
        }
        /// <summary>
        /// Listeners are removed before they are added, so enabling the panel again does not stack
        /// duplicate click handlers.
        /// </summary>
        void OnEnable()
        {
            Main.OnRevitPluginDataChanged += OnPluginDataChange;
            m_drawButton.onClick.RemoveAllListeners();
            m_drawButton.onClick.AddListener(OnDrawButtonClick);

            m_aiButton.onClick.RemoveAllListeners();
            m_aiButton.onClick.AddListener(OnAIClick);

            m_canvasButton.onClick.RemoveAllListeners();
            m_canvasButton.onClick.AddListener(OnCanvasClick);
        }

        void OnDisable()
        {
            Main.OnRevitPluginDataChanged -= OnPluginDataChange;
            m_drawButton.onClick.RemoveAllListeners();
            m_aiButton.onClick.RemoveAllListeners();
            m_canvasButton.onClick.RemoveAllListeners();
        }

        /// <summary>
        /// In the perspective view this gives the corner-drawing hint. On the canvas it shows the
        /// context tip only once the figure has content.
        /// </summary>
        public string GetModelingTip()
        {
            if (CameraManager.isMainCameraPerspectiveView)
            {
                return m_drawWallCornerText;
            }

            return UIEditingCanvas.Figure.IsEmpty() ? string.Empty : (string)m_canvasContextTipText;
        }
        /// <summary>
        /// Undo and redo follow the active view: in perspective they use the manual point history,
        /// otherwise they use the editing canvas figure.
        /// </summary>
        public bool CanUndo()
        {
            return CameraManager.isMainCameraPerspectiveView ? m_drawHistory.CanUndo() : UIEditingCanvas.Figure.CanUndo();
        }
        public bool CanRedo()
        {
            return CameraManager.isMainCameraPerspectiveView ? m_drawHistory.CanRedo() : UIEditingCanvas.Figure.CanRedo();
        }
        public void Undo()
        {
            if (CameraManager.isMainCameraPerspectiveView)
            {
                m_drawHistory.Undo();
                // Forces UpdateManualDrawWalls to rebuild the markers from the record that is now
                // current.
                m_drawingDirty = true;
            }
            else
            {
                UIEditingCanvas.Figure.Undo();
            }
        }
        public void Redo()
        {
            if (CameraManager.isMainCameraPerspectiveView)
            {
                m_drawHistory.Redo();
                m_drawingDirty = true;
            }
            else
            {
                UIEditingCanvas.Figure.Redo();
            }
        }
        public EIcon UpdateEditingCursorType()
        {
            if (CameraManager.isMainCameraPerspectiveView)
            {
                return EIcon.Draw;
            }

            // The pointer cursor appears only while a canvas element is hovered or selected.
            return UIEditingCanvas.Figure.CurrentHover != null || UIEditingCanvas.Figure.CurrentSelected != null ? EIcon.Pointer : EIcon.Normal;
        }

        void OnPluginDataChange()
        {
            // The wall types are cached before the dropdowns are rebuilt, because
            // UpdateWalltypeSelection reads this list.
            m_currentWallTypes = m_revitData.WallTypes;

            UpdateLevelSelection(m_bottomLevels);
            UpdateLevelSelection(m_upLevels);
            UpdateWalltypeSelection();
            // Makes the next visible Update revalidate the selections against the new data.
            m_settingDirty = true;
        }
        void OnCanvasClick()
        {
            if (UIEditingCanvas.Figure == null)
                return;
            Visible = false;
            // The panel hides itself and registers the finish and cancel callbacks before it
            // switches to the orthographic top camera and starts wall editing on the figure.
            UIModelingTools.SetDrawing(this, OnCancelDrawing, OnFinishDrawing);
            UIPanel.GetPanel<UIEditingCanvas>().SetViewMode(ECameraType.TopCameraOrth);
            UIEditingCanvas.Figure.StartEditWall();
        }

        void OnDrawButtonClick()
        {
            Visible = false;

            UIModelingTools.SetDrawing(this, OnCancelDrawing, OnFinishDrawing);
            // Each session starts with an empty history, so points from an earlier session are not
            // reused.
            m_drawHistory = new WallManualDrawHistory();
        }
        void OnAIClick()
        {
            UpdateStatus(); // the offsets as the panel shows them now
            //AI绘制墙
            var wallType = m_selectedWallTypeData;
            if (m_currentWallTypes != null && m_currentWallTypes.Count > 0)
            {
                // Chooses the thinnest wall type that is at least 50 thick. For example, with
                // types of 30, 120 and 200 it picks 120. If none qualify, the type selected in the
                // dropdown is kept.
                var wallTypeItems = m_currentWallTypes.Where(w => w.Thiness >= 50)
                    .OrderBy(w => w.Thiness);
                //不小于50mm且最接近的那个墙类型
                if (wallTypeItems != null && wallTypeItems.Count() > 0)
                {
                    wallType = wallTypeItems.First();
                }
            }
            if (m_selectedBottomlevel != null && m_selectedUplevel != null && wallType != null && m_localData != null && UIEditingCanvas.Figure != null)
            {
                // Each canvas line adds six floats, its two endpoints as x, y, z, so at least one
                // line is needed before anything is sent.
                var drawings = new List<float>();
                UIEditingCanvas.Figure.ForEachLine((line) =>
                {
                    Point ep0, ep1;
                    line.GetEndpoint(out ep0, out ep1);
                    var pos0 = ep0.Position;
                    var pos1 = ep1.Position;
                    drawings.Add(pos0.x);
                    drawings.Add(pos0.y);
                    drawings.Add(pos0.z);
                    drawings.Add(pos1.x);
                    drawings.Add(pos1.y);
                    drawings.Add(pos1.z);
                });
                if (drawings.Count >= 6)
                {
                    // Canvas lines are sent as separate segments, so CloseWall stays false.
                    // AIDrawing marks the event as coming from the canvas path.
                    m_localData.AddEvent(new ViewerEvent.DrawingWallsData()
                    {
                        Positions = drawings,
                        BottomLevelId = m_selectedBottomlevel.Id,
                        TopLevelId = m_selectedUplevel.Id,
                        WallTypeId = wallType.Id,
                        CloseWall = false,
                        BottomOffset = m_currentBottomOffset,
                        TopOffset = m_currentTopOffset,
                        AIDrawing = true
                    });
                 }
            }
            // The panel hides whether or not an event was sent.
            Visible = false;
        }

        void OnFinishDrawing()
        {
            // This also refreshes the selected levels and wall type that the checks below depend
            // on.
            UpdateStatus(); // the offsets as the panel shows them now
            if (CameraManager.isMainCameraPerspectiveView)
            {
                // A wall needs at least two clicked points, as well as both levels and a wall
                // type.
                if (m_wallPointSymbles.Count >= 2 && m_selectedBottomlevel != null && m_selectedUplevel != null && m_selectedWallTypeData != null && m_localData != null)
                {
                    var positions = new List<float>();
                    // The markers are rebuilt from the current history record, in the same order,
                    // so their world positions give the points in drawing order.
                    foreach (var s in m_wallPointSymbles)
                    {
                        var pos = s.WorldPosition;
                        positions.Add(pos.x);
                        positions.Add(pos.y);
                        positions.Add(pos.z);
                    }

                    m_localData.AddEvent(new ViewerEvent.DrawingWallsData()
                    {
                        Positions = positions,
                        BottomLevelId = m_selectedBottomlevel.Id,
                        TopLevelId = m_selectedUplevel.Id,
                        WallTypeId = m_selectedWallTypeData.Id,
                        CloseWall = m_loopWall.isOn && m_wallPointSymbles.Count > 2,
                        BottomOffset = m_currentBottomOffset,
                        TopOffset = m_currentTopOffset,
                        AIDrawing = false
                    });
                }
            }
            else if (CameraManager.TopView.isVisible && CameraManager.TopView.isFullScreen)
            {
                OnAIClick();
            }

            UIPanel.GetPanel<UIEditingCanvas>().SetViewMode(ECameraType.MainCameraPerspective);
        }
        void OnCancelDrawing()
        {
            UIPanel.GetPanel<UIEditingCanvas>().SetViewMode(ECameraType.MainCameraPerspective);
        }
        void UpdateWalltypeSelection()
        {
            // Listeners are detached so that reassigning value during the rebuild does not fire
            // the dirty-marking handler. The handler is attached again at the end.
            m_wallTypes.onValueChanged.RemoveAllListeners();

            // Remembers the id that was selected before the rebuild, so the same wall type can be
            // selected again even if its position in the list changes.
            long currentSelectedId = -1;
            if (m_wallTypes.options != null && m_wallTypes.value >= 0 && m_wallTypes.value < m_wallTypes.options.Count)
            {
                var data = m_wallTypes.options[m_wallTypes.value];
                if (data is WallTypeOptionData wallTypeData)
                {
                    currentSelectedId = wallTypeData.WallTypeID;
                }
            }

            m_wallTypes.ClearOptions();
            m_wallTypes.options = new List<Dropdown.OptionData>();
            // Index 0 is always the "none" entry, which GetSelectedWallType maps to null.
            m_wallTypes.options.Add(new WallTypeOptionData(-1, m_dropdownNoneOption));
            if (m_currentWallTypes != null && m_currentWallTypes.Count > 0)
            {
                foreach (var w in m_currentWallTypes)
                {
                    m_wallTypes.options.Add(new WallTypeOptionData(w.Id, w.Name));
                }

                // When nothing real was selected before, value is not reassigned here.
                if (currentSelectedId != -1)
                {
                    var index = m_wallTypes.options.FindIndex((o) =>
                    {
                        if (o is WallTypeOptionData wallTypeData)
                        {
                            if (wallTypeData.WallTypeID == currentSelectedId)
                            {
                                return true;
                            }
                        }
                        return false;
                    });

                    if (index >= 0)
                    {
                        m_wallTypes.value = index;
                    }
                    else
                    {
                        // The previously selected type no longer exists, so the selection falls
                        // back to "none".
                        m_wallTypes.value = 0;
                    }
                }
            }
            else
            {
                m_wallTypes.value = 0;
            }

            // The caption is set directly because the options list was replaced rather than
            // refreshed through the dropdown.
            m_wallTypes.captionText.text = m_wallTypes.options[m_wallTypes.value].text;
            m_wallTypes.onValueChanged.AddListener((val) => m_settingDirty = true);
        }
        /// <summary>
        /// Works like the wall-type rebuild, except that no "none" entry is added while levels
        /// exist. The same method serves both the bottom and the top dropdown.
        /// </summary>
        void UpdateLevelSelection(Dropdown dropdown)
        {
            dropdown.onValueChanged.RemoveAllListeners();
            var levels = m_revitData?.Levels;

            long currentSelectedId = -1;
            if (dropdown.options != null && dropdown.value >= 0 && dropdown.value < dropdown.options.Count)
            {
                var data = dropdown.options[dropdown.value];
                if (data is LevelOptionData lvData)
                {
                    currentSelectedId = lvData.LevelID;
                }
            }

            dropdown.ClearOptions();
            dropdown.options = new List<Dropdown.OptionData>();
            if (levels != null && levels.Count > 0)
            {
                foreach (var lv in levels)
                {
                    dropdown.options.Add(new LevelOptionData(lv.Id, lv.Name));
                }
                if (currentSelectedId != -1)
                {
                    var index = dropdown.options.FindIndex((o) =>
                    {
                        if (o is LevelOptionData lvData)
                        {
                            if (lvData.LevelID == currentSelectedId)
                            {
                                return true;
                            }
                        }
                        return false;
                    });

                    if (index >= 0)
                    {
                        dropdown.value = index;
                    }
                    else
                    {
                        dropdown.value = 0;
                    }
                }
            }
            else
            {
                // With no levels, a single placeholder with id -1 is shown, and GetSelectedLevel
                // turns it into null.
                dropdown.options.Add(new LevelOptionData(-1, "none"));
                dropdown.value = 0;
            }

            dropdown.captionText.text = dropdown.options[dropdown.value].text;
            dropdown.onValueChanged.AddListener((val) => m_settingDirty = true);
        }

        /// <summary>
        /// Returns null for a missing dropdown, an index out of range, a foreign option type or the
        /// -1 placeholder. Otherwise it looks the id up in the live plugin data, so a level that
        /// has been removed also gives null.
        /// </summary>
        LevelData GetSelectedLevel(Dropdown dropdown)
        {
            if (dropdown?.options == null)
            {
                return null;
            }

            if (dropdown.value < 0 || dropdown.value > dropdown.options.Count - 1)
            {
                return null;
            }

            var pickedItem = dropdown.options[dropdown.value];
            if (!(pickedItem is LevelOptionData lvData))
            {
                return null;
            }

            long levelId = lvData.LevelID;
            if (levelId == -1)
            {
                return null;
            }

            return m_revitData?.Levels?.Find((l) => l.Id == levelId);
        }

        /// <summary>
        /// Follows the same rules as GetSelectedLevel, but resolves the id against the plugin's
        /// wall types.
        /// </summary>
        WallTypeData GetSelectedWallType()
        {
            if (m_wallTypes?.options == null)
            {
                return null;
            }

            if (m_wallTypes.value < 0 || m_wallTypes.value > m_wallTypes.options.Count - 1)
            {
                return null;
            }

            var data = m_wallTypes.options[m_wallTypes.value];
            if (!(data is WallTypeOptionData wallTypeData))
            {
                return null;
            }

            long wallTypeId = wallTypeData.WallTypeID;
            if (wallTypeId == -1)
            {
                return null;
            }

            return m_revitData?.WallTypes?.Find((w) => w.Id == wallTypeId);
        }

        /// <summary>
        /// Checks run in a fixed order: missing levels first, then level heights, then the wall
        /// type. The first failure sets the message and decides the status.
        /// </summary>
        EWallCreationStatus UpdateStatus()
        {
            m_selectedBottomlevel = GetSelectedLevel(m_bottomLevels);
            m_selectedUplevel = GetSelectedLevel(m_upLevels);
            m_selectedWallTypeData = GetSelectedWallType();

            m_currentBottomOffset = m_bottomOffset.GetValue();
            m_currentTopOffset = m_topOffset.GetValue();

            if (m_selectedUplevel == null || m_selectedBottomlevel == null)
            {
                m_information.text = "<color=red>Select two levels to create wall.</color>";
                return EWallCreationStatus.Error_LevelMissing;
            }

            // Equal heights are rejected too. For example, two levels both at y = 3000 give
            // Error_TopLevelInvalid.
            if (m_selectedBottomlevel.y >= m_selectedUplevel.y)
            {
                m_information.text = $"<color=red>{m_topLevelLowerThenBottomLevelWarning}</color>";

                // When the wall type is also missing, the default three-line text replaces the
                // height warning, but the status stays Error_TopLevelInvalid.
                if (m_selectedWallTypeData == null)
                {
                    m_information.text = $"{m_defText0}\r\n{m_defText1}\r\n{m_defText2}";
                }

                return EWallCreationStatus.Error_TopLevelInvalid;
            }

            if (m_selectedWallTypeData == null)
            {
                m_information.text = $"{m_defText0}\r\n{m_defText1}\r\n{m_defText2}";
                return EWallCreationStatus.Error_WallTypeMissing;
            }

            int thiness = m_selectedWallTypeData.Thiness;
            var message = $"{m_wallTypeTranslation}: {m_selectedWallTypeData.Name}\n{m_wallFamilyTranslation}: {m_selectedWallTypeData.Family}\n{m_wallThinessTranslation}: {thiness}mm";

            m_information.text = message;

            return EWallCreationStatus.OK;
        }

        protected override void OnVisibleChange()
        {
            base.OnVisibleChange();
            // Makes the status and buttons refresh on the first Update after the panel is shown.
            m_settingDirty = true;
        }

        /// <summary>
        /// 绘制墙
        /// </summary>
        List<PointSymble> m_wallPointSymbles = new List<PointSymble>();
        /// <summary>
        /// Id of the polyline joining the points. A value of -1 means none exists, and
        /// ClearAllDrawing destroys the polyline only when the id is 0 or more.
        /// </summary>
        int m_polyId = -1;

        /// <summary>
        /// Returns the index of the first marker whose rect contains the screen point, or -1 with a
        /// null symbol if none does.
        /// </summary>
        int TryGetSymbleAtScreenPosition(Vector2 screenPoint, out PointSymble symble)
        {
            symble = null;
            for (int a = 0; a < m_wallPointSymbles.Count; ++a)
            {
                if (RectTransformUtility.RectangleContainsScreenPoint(m_wallPointSymbles[a].rectTransform, screenPoint))
                {
                    symble = m_wallPointSymbles[a];
                    return a;
                }
            }

            return -1;
        }

        /// <summary>
        /// Hits are taken only from the perspective main camera. Any other view reports no hit and
        /// leaves hitPos at zero.
        /// </summary>
        bool RayCast(out Vector3 hitPos)
        {
            hitPos = Vector3.zero;
            if (!CameraManager.isMainCameraPerspectiveView)
            {
                return false;
            }

            return Main.RayCast(out hitPos);
        }
        /// <summary>
        /// True only on the frame the left button goes down, in the perspective view, while the
        /// pointer is not over any UI.
        /// </summary>
        bool IsAbleToDrawWall()
        {
            if (!Input.GetMouseButtonDown(0) || !CameraManager.isMainCameraPerspectiveView || UIManager.IsPointOverAnyUI())
            {
                return false;
            }

            return true;
        }
        void ClearAllDrawing()
        {
            if (m_wallPointSymbles.Count > 0)
            {
                foreach (var s in m_wallPointSymbles)
                {
                    Destroy(s.gameObject);
                }
                m_wallPointSymbles.Clear();
            }

            if (m_polyId >= 0)
            {
                Drawer.Destroy(m_polyId);
                m_polyId = -1;
            }
        }
        /// <summary>
        /// Runs every frame. A left click on empty space adds the raycast hit, and a right click on
        /// a marker removes that point. Both go through Stash, so each edit becomes an undoable
        /// step.
        /// </summary>
        void UpdateManualDrawWalls()
        {
            if (!m_drawing)
            {
                ClearAllDrawing();
                return;
            }

            if (m_drawHistory == null)
            {
                return;
            }

            var record = m_drawHistory.Current;

            if (IsAbleToDrawWall())
            {
                var screenPos = Input.mousePosition;
                var symbleIndex = TryGetSymbleAtScreenPosition(screenPos, out var symble);
                // A click that lands on an existing marker adds nothing, so the same point is not
                // placed twice.
                if (symbleIndex < 0 && RayCast(out var hitPos))
                {
                    m_drawHistory.Stash().Add(hitPos);
                    m_drawingDirty = true;
                }
            }

            if (Input.GetMouseButtonDown(1))
            {
                //销毁
                var screenPos = Input.mousePosition;
                var symbleIndex = TryGetSymbleAtScreenPosition(screenPos, out var symble);

                if (symbleIndex >= 0)
                {
                    // The point is removed by the marker's world position, which matches the
                    // stored point within the record's tolerance.
                    m_drawHistory.Stash().Remove(symble.WorldPosition);
                    m_drawingDirty = true;
                }
            }

            if (m_drawingDirty)
            {
                // All markers and the polyline are destroyed and rebuilt from the current record
                // rather than patched one by one.
                ClearAllDrawing();
                var points = m_drawHistory.Current.GetAll();

                if (points.Count > 0)
                {
                    for (int a = 0; a < points.Count; ++a)
                    {
                        var symb = Drawer.DrawPoint();
                        symb.SetColor(Color.red);
                        // Tips are numbered from 1. The first point shows 1 and the third shows 3.
                        symb.SetTip(string.Format(m_wallPointTipText, a+1));
                        symb.SetPosition(points[a]);
                        m_wallPointSymbles.Add(symb);
                    }

                    // A single point gets only a marker, and a line is drawn from two points on.
                    if (points.Count >= 2)
                    {
                        Drawer.DrawPolyline(ref m_polyId, points, false, default);
                    }
                }
                m_drawingDirty = false;
            }
        }

        protected override void Start()
        {
            base.Start();
            // Both offset fields start at "0", and their plus and minus buttons are bound here.
            m_bottomOffset.Init();
            m_topOffset.Init();
        }

        void Update()
        {
            // Settings are refreshed only while the panel is visible, but the manual drawing below
            // is updated every frame.
            if (Visible)
            {
                if (m_settingDirty)
                {
                    var status = UpdateStatus();
                    // Drawing by hand needs a complete, valid setup.
                    m_drawButton.interactable = Visible && (status == EWallCreationStatus.OK);
                    // The canvas and AI buttons use an ordered comparison on the enum's underlying
                    // values, so whether they are enabled depends on how EWallCreationStatus
                    // orders its members.
                    m_canvasButton.interactable = Visible && (status >= EWallCreationStatus.Error_WallTypeMissing);
                    m_aiButton.interactable = Visible && (status >= EWallCreationStatus.Error_WallTypeMissing);
                    m_settingDirty = false;
                }
            }

            UpdateManualDrawWalls();
        }

        [System.Serializable]
        class MinusPlusInputField
        {
            public InputField Input;
            public Button Minus;
            public Button Plus;

            /// <summary>
            /// Text that does not parse as an integer counts as 0.
            /// </summary>
            public int GetValue()
            {
                if (int.TryParse(Input.text, out var value))
                {
                    return value;
                }

                return 0;
            }

            public void Init()
            {
                Input.text = "0";

                Minus.onClick.RemoveAllListeners();
                Plus.onClick.RemoveAllListeners();

                Minus.onClick.AddListener(OnMinusClick);
                Plus.onClick.AddListener(OnPlusClick);
            }
            /// <summary>
            /// Steps by 100. For example, "250" becomes "350". Text that does not parse leaves
            /// value at 0 from TryParse, so the field is reset to "0".
            /// </summary>
            void OnPlusClick()
            {
                if (int.TryParse(Input.text, out var value))
                {
                    value += 100;
                }

                Input.text = $"{value}";
            }
            /// <summary>
            /// Steps down by 100 and can go negative. For example, "50" becomes "-50". Text that
            /// does not parse becomes "0".
            /// </summary>
            void OnMinusClick()
            {
                if (int.TryParse(Input.text, out var value))
                {
                    value -= 100;
                }

                Input.text = $"{value}";
            }
        }

        #region 管理墙体绘制的历史记录 
        internal class WallManualDrawHistory : HistoryOperations<WallManualDrawRecord>
        {
            public WallManualDrawHistory()
            {
                // Stash is called once at construction, before any point is added.
                Stash();
            }
            public override WallManualDrawRecord CreateNewRecord()
            {
                return new WallManualDrawRecord();
            }

            public WallManualDrawRecord Current => m_current;
        }

        /// <summary>
        /// One snapshot of the manually placed wall points, in placement order.
        /// </summary>
        internal class WallManualDrawRecord : IRecord
        {
            List<Vector3> m_positions = new List<Vector3>();

            public int PointCount => m_positions.Count;
            /// <summary>
            /// The clone gets its own list, so later edits to either record do not affect the
            /// other.
            /// </summary>
            public IRecord Clone()
            {
                var cloned = new WallManualDrawRecord()
                {
                    m_positions = new List<Vector3>()
                };

                cloned.m_positions.AddRange(m_positions);
                return cloned;
            }

            public void Dispose()
            {
            }

            /// <summary>
            /// Returns a new list, so callers can change it without touching the record.
            /// </summary>
            public List<Vector3> GetAll()
            {
                var points = new List<Vector3>();
                if (m_positions.Count > 0)
                {
                    points.AddRange(m_positions);
                }

                return points;
            }

            public void Add(Vector3 worldPos)
            {
                m_positions.Add(worldPos);
            }
            /// <summary>
            /// Removes only the first point within 0.001 of the given position, and does nothing if
            /// none is that close.
            /// </summary>
            public void Remove(Vector3 worldPos)
            {
                for (int a = 0; a < m_positions.Count; ++a)
                {
                    if (Vector3.Distance(worldPos, m_positions[a]) < 0.001f)
                    {
                        m_positions.RemoveAt(a);
                        break;
                    }
                }
            }
        }

        #endregion
    }
}
