/*
 * Lets the user pick one family symbol from a dropdown and place instances of it in one of two
 * ways: clicking a single position on BIM geometry in the perspective view, or sending shapes from
 * the editing canvas as one batch creation event. Subclasses supply the symbol list, the instance
 * type and the canvas data. The base class rebuilds the dropdown whenever Main raises its
 * plugin-data event and refreshes the info text through a dirty flag read in Update. While
 * UIModelingTools has this panel as the drawing tool, it runs the click-and-drag placement loop
 * each frame. Undo, redo, tip and cursor calls go to the local position history in perspective
 * view and to UIEditingCanvas.Figure otherwise.
 */
namespace DordaTra
{
    using System.Collections.Generic;
    using I2.Loc;
    using UnityEngine;
    using UnityEngine.Events;
    using UnityEngine.UI;

    public abstract class UIAbstractFamilySymbolPanel : UIPanel, UIModelingTools.IDrawing
    {
        /// <summary>
        /// Dropdown option that carries the symbol id, so the selection can be matched back to
        /// FamilySymbolData and found again after the option list is rebuilt; id -1 marks the
        /// "none" entry.
        /// </summary>
        public class FamilySymbolOptionData : Dropdown.OptionData
        {
            public long SymbolId { get;  private set; }
            public string SymbolName { get;  private set; }

            public FamilySymbolOptionData(long id, string name):base(name)
            {
                SymbolId = id;
                SymbolName = name;
            }
        }


        /// <summary>
        /// Undo history of placement positions; each placing click and each drag start stashes a
        /// new entry, and Current is the position the marker is drawn at. The constructor stashes
        /// once so an entry exists before any click, since UpdateDrawing reads Current without a
        /// null check.
        /// </summary>
        internal class SinglePositionDrawHistory : HistoryOperations<SinglePositionDrawRecord>
        {
            public SinglePositionDrawHistory()
            {
                Stash();
            }

            public override SinglePositionDrawRecord CreateNewRecord()
            {
                return new SinglePositionDrawRecord();
            }

            public SinglePositionDrawRecord Current{ get => m_current;}
        }





        /// <summary>
        /// One placement state: a world position plus a flag that stays true until Set is called,
        /// which UpdateDrawing uses to hide the marker. Clone copies both fields; Dispose has
        /// nothing to release.
        /// </summary>
        internal class SinglePositionDrawRecord : IRecord
        {
            private Vector3 m_position;
            private bool m_invalid;

            public SinglePositionDrawRecord()
            {
                m_invalid = true;
            }

            public IRecord Clone()
            {
                return new SinglePositionDrawRecord { 
                    m_position = this.m_position, 
                    m_invalid = this.m_invalid, 
                };
            }

            public void Dispose()
            {
                
            }

            public bool Invalid { get => m_invalid ; }

            public Vector3 Get()
            {
                return m_position;
            }

            public void Set(Vector3 worldPos)
            {
                m_position = worldPos;
                m_invalid = false;
            }
        }



        #region SerializeFields
        public Button CloseButton;
        [SerializeField]
        private Button m_drawButton;
        [SerializeField]
        private Button m_aiButton;
        [SerializeField]
        private Button m_canvasButton;

        [SerializeField]
        private Dropdown m_familySymbols;
        [SerializeField]
        private Text m_information;
        [SerializeField]
        private LocalizedString m_dropdownNoneOption;
        [SerializeField]
        private LocalizedString m_defText0;
        [SerializeField]
        private LocalizedString m_defText1;
        [SerializeField]
        private LocalizedString m_defText2;
        [SerializeField]
        private LocalizedString m_familySymbolNameText;
        [SerializeField]
        private LocalizedString m_familySymbolTypeText;
        [SerializeField]
        private LocalizedString m_familySymbolFamilyText;
        [SerializeField]
        private LocalizedString m_familySymbolSizeText;
        [SerializeField]
        private LocalizedString m_familySymbolMissingWarning;
        [SerializeField]
        private LocalizedString m_hostWallNotFoundWarning;
        [SerializeField]
        private LocalizedString m_drawPositionText;
        [SerializeField]
        private LocalizedString m_canvasContextTipText;
        #endregion

        /// <summary>
        /// Set on visibility change, plugin data change and dropdown change. Update consumes it
        /// only while the panel is visible, so the info text is rebuilt at most once per frame and
        /// not while hidden.
        /// </summary>
        private bool m_settingDirty;

        private List<FamilySymbolData> m_revitFamilySymbols;
        /// <summary>
        /// Marker for the placed position. It is created and moved in UpdateDrawing, destroyed when
        /// the record is invalid or drawing ends, and read by OnFinishDrawing.
        /// </summary>
        protected PointSymble m_pendingPoint;

        private UIFreeSideView m_sideViewEditor;
        private UIEditingCanvas m_canvasEditor;

        private SinglePositionDrawHistory m_drawHistory;
        /// <summary>
        /// True from the frame a drag on the marker starts until the left button is released; while
        /// it is set, the current record follows the raycast hit.
        /// </summary>
        private bool m_isHoldingPoint = false;

        protected abstract List<FamilySymbolData> GetFamilySymbols();

        protected RevitPluginData m_revitData => Main.RevitPlugnData;

        protected ViewerData m_localData => ViewerNetworking.LocalData;
        protected abstract EFamilyInstanceType FamiliySymbolType{ get;  }

        /// <summary>
        /// True while UIModelingTools reports this panel as the active drawing tool.
        /// </summary>
        private bool m_drawing => UIModelingTools.isDrawing(this);


        protected override void Start()
        {
            base.Start();
            m_canvasEditor = UIPanel.GetPanel<UIEditingCanvas>();
        }

        /// <summary>
        /// Listeners are removed before being added so repeated enables do not stack duplicate
        /// handlers; OnDisable removes both the event subscription and the listeners.
        /// </summary>
        protected virtual void OnEnable()
        {
            Main.OnRevitPluginDataChanged += OnPluginDataChange;
            m_drawButton.onClick.RemoveAllListeners();
            m_drawButton.onClick.AddListener(OnDrawButtonClick);
            
            m_aiButton.onClick.RemoveAllListeners();
            m_aiButton.onClick.AddListener(OnAIClick);


            m_canvasButton.onClick.RemoveAllListeners();
            m_canvasButton.onClick.AddListener(OnCanvasClick);
        }

        protected virtual void OnDisable()
        {
            Main.OnRevitPluginDataChanged -= OnPluginDataChange;
            m_drawButton.onClick.RemoveAllListeners();
            m_aiButton.onClick.RemoveAllListeners();
            m_canvasButton.onClick.RemoveAllListeners();
            
        }


        #region tip/operation wrapper
        /// <summary>
        /// Perspective view asks for a click position. In canvas view a tip appears only once the
        /// figure has content; otherwise the tip is empty.
        /// </summary>
        public string GetModelingTip()
        {
            if (CameraManager.isMainCameraPerspectiveView)
                return m_drawPositionText;
            else
            {
                if (!UIEditingCanvas.Figure.IsEmpty())
                    return m_canvasContextTipText;
            }

            return string.Empty;
        }

        /// <summary>
        /// Undo and redo follow the camera mode: the local position history in perspective view,
        /// the canvas figure's own history otherwise.
        /// </summary>
        public bool CanUndo()
        {
            if (CameraManager.isMainCameraPerspectiveView)
            {
                return m_drawHistory.CanUndo();
            }
            else
            {
                return UIEditingCanvas.Figure.CanUndo();
            }

        }

        public bool CanRedo()
        {
            if (CameraManager.isMainCameraPerspectiveView)
            {
                return m_drawHistory.CanRedo();
            }
            else
            {
                return UIEditingCanvas.Figure.CanRedo();
            }

        }

        public void Undo()
        {
            if (CameraManager.isMainCameraPerspectiveView)
            {
                m_drawHistory.Undo();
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
            }
            else
            {
                UIEditingCanvas.Figure.Redo();

            }
        }
        /// <summary>
        /// Cursor priority: the drawing icon in perspective view, then the pointer when a canvas
        /// item is hovered or selected, then the side view's cursor if the mouse is over it,
        /// otherwise normal.
        /// </summary>
        public EIcon UpdateEditingCursorType()
        {
            if (CameraManager.isMainCameraPerspectiveView)
                return EIcon.Draw;

            if (UIEditingCanvas.Figure.CurrentHover != null
                || UIEditingCanvas.Figure.CurrentSelected != null)
                return EIcon.Pointer;
            
            if (m_sideViewEditor != null && m_sideViewEditor.Visible && m_sideViewEditor.IsMouseOver())
            {
                return m_sideViewEditor.UpdateEditingCursorType();
            }

            return EIcon.Normal;
        }

        #endregion


        #region call backs
        /// <summary>
        /// Switches the canvas to a top orthographic view and registers this panel as the drawing
        /// tool, so finishing takes the canvas branch of OnFinishDrawing.
        /// </summary>
        protected virtual void OnCanvasClick()
        {

            UIPanel.GetPanel<UIEditingCanvas>().SetViewMode(ECameraType.TopCameraOrth);
            Visible = false;
            UIModelingTools.SetDrawing(this, OnCancelDrawing, OnFinishDrawing);
        }


        /// <summary>
        /// Starts perspective placement with a fresh history, so positions from an earlier session
        /// cannot be undone into.
        /// </summary>
        private void OnDrawButtonClick()
        {
            Visible = false;
            UIModelingTools.SetDrawing(this, OnCancelDrawing, OnFinishDrawing);
            m_drawHistory = new SinglePositionDrawHistory();
        }

        protected virtual void Update()
        {
            // Looked up each frame until the side view panel exists.
            if (m_sideViewEditor == null)
                m_sideViewEditor = UIPanel.GetPanel<UIFreeSideView>();

            if (this.Visible && m_settingDirty)
            {
                UpdateInfomation();
                m_settingDirty = false;
            }

            UpdateDrawing();

            // Index 0 is the "none" option, so all three buttons need a real symbol selected and a
            // visible panel.
            bool available = Visible
            && m_familySymbols.value > 0
            ;

            m_drawButton.interactable = m_aiButton.interactable = m_canvasButton.interactable = available;
        }


        /// <summary>
        /// Shows the three default lines when no symbol resolves; otherwise shows the selected
        /// symbol's type name, family and width x height.
        /// </summary>
        private void UpdateInfomation()
        {
            var sel = GetSelectedFamilySymbols();
            if (sel == null)
            {
                m_information.text = string.Format("{0}\r\n{1}\r\n{2}", m_defText0, m_defText1, m_defText2);
                return;
            }

            m_information.text =
                string.Format("{0}: {1}\n{2}:{3}\n{4}: {5}x{6}", m_familySymbolTypeText, sel.Name, m_familySymbolFamilyText, sel.Family, m_familySymbolSizeText, sel.Width, sel.Height);
        }


        /// <summary>
        /// Reloads the subclass's symbol list, rebuilds the dropdown keeping the previous choice
        /// where it still exists, and flags the text for refresh.
        /// </summary>
        protected virtual void OnPluginDataChange()
        {
            m_revitFamilySymbols = GetFamilySymbols();
            UpdateFamilySymbolSelection();
            m_settingDirty = true;
        }

        /// <summary>
        /// Flattens each (start, end, height) tuple into seven floats in that order, so two shapes
        /// give a 14-element list, and sends them as one event with this panel's instance type.
        /// When the data is null or empty, nothing is sent and the panel stays visible.
        /// </summary>
        private void OnAIClick()
        {
            var dataList = GetAICreationData();

            var localData = ViewerNetworking.LocalData;
            if (dataList == null || dataList.Count == 0)
                return;

            List<float> creationList = new List<float>();
            foreach (var item in dataList)
            {
                (Vector3 start, Vector3 end, float height) = item;
                creationList.Add(start.x);
                creationList.Add(start.y);
                creationList.Add(start.z);
                creationList.Add(end.x);
                creationList.Add(end.y);
                creationList.Add(end.z);
                creationList.Add(height);
            }

            localData.AddEvent(new ViewerEvent.DrawAIFamilyInstancesData
            {
                Type = FamiliySymbolType,
                CreationData = creationList
            });

            this.Visible = false;
        }

        /// <summary>
        /// In perspective view, one instance event is sent with the selected symbol id and the
        /// marker's world position, but only if both a marker and a symbol exist. In canvas view,
        /// the canvas shapes go through OnAIClick and the camera returns to perspective.
        /// </summary>
        protected virtual void OnFinishDrawing()
        {
            if (CameraManager.isMainCameraPerspectiveView)
            {
                var selectedFamilySybmol = GetSelectedFamilySymbols();

                if (m_pendingPoint != null && selectedFamilySybmol != null)
                {
                    Vector3 worldPositoin = m_pendingPoint.WorldPosition;
                    m_localData.AddEvent(new ViewerEvent.DrawSingleFamilyInstanceData
                    {
                        SymbolId = selectedFamilySybmol.Id,
                        Type = FamiliySymbolType,
                        x = worldPositoin.x,
                        y= worldPositoin.y,
                        z=  worldPositoin.z
                    });
                }
            }
            else
            {
                OnAIClick();
                UIPanel.GetPanel<UIEditingCanvas>().SetViewMode(ECameraType.MainCameraPerspective);

            }
        }


        /// <summary>
        /// Cancelling only restores the perspective camera; no event is sent.
        /// </summary>
        private void OnCancelDrawing()
        {
            UIPanel.GetPanel<UIEditingCanvas>().SetViewMode(ECameraType.MainCameraPerspective);

        }

        protected override void OnVisibleChange()
        {
            base.OnVisibleChange();
            m_settingDirty = true;
        }

        #endregion

        /// <summary>
        /// Rebuilds the options as "none" at index 0 followed by the current symbols, then restores
        /// the previous selection by id. Example: B with id 20 is selected at index 2; a new list
        /// [C 30, B 20] gives options [none, C, B] and index 2 again, while a list without B falls
        /// back to 0. Listeners are removed first so setting value during the rebuild does not fire
        /// the dirty handler.
        /// </summary>
        private void UpdateFamilySymbolSelection()
        {
            m_familySymbols.onValueChanged.RemoveAllListeners();
            long currentSelectedId = -1;
            if (m_familySymbols.options != null
                && (m_familySymbols.value >= 0 && m_familySymbols.value < m_familySymbols.options.Count))
            {
                var optionData = m_familySymbols.options[m_familySymbols.value];
                if (optionData is FamilySymbolOptionData)
                {
                    currentSelectedId = (optionData as FamilySymbolOptionData).SymbolId;
                }
            }

            m_familySymbols.ClearOptions();
            m_familySymbols.options = new List<Dropdown.OptionData>();
            m_familySymbols.options.Add(new FamilySymbolOptionData(-1,m_dropdownNoneOption));

            if (m_revitFamilySymbols != null && m_revitFamilySymbols.Count > 0)
            {
                foreach (var sym in m_revitFamilySymbols)
                {
                    m_familySymbols.options.Add(new FamilySymbolOptionData(sym.Id, sym.Name));
                }

                if (currentSelectedId != -1)
                {
                    int index = m_familySymbols.options.FindIndex(o => (o as FamilySymbolOptionData).SymbolId == currentSelectedId);
                    if (index >= 0)
                    {
                        m_familySymbols.value = index;
                    }
                    else
                    {
                        m_familySymbols.value = 0;
                    }
                }
            }
            else
            {
                m_familySymbols.value = 0;
            }
            // The caption is set by hand so it matches the option chosen above.
            m_familySymbols.captionText.text = m_familySymbols.options[m_familySymbols.value].text;

            m_familySymbols.onValueChanged.AddListener((int val) =>
            {
                m_settingDirty = true;
            });
        }

        /// <summary>
        /// Returns null for an out-of-range index, a non-symbol option, the "none" entry, or an id
        /// no longer in the loaded symbol list; otherwise returns the matching FamilySymbolData.
        /// </summary>
        protected FamilySymbolData GetSelectedFamilySymbols()
        {
            if (m_familySymbols?.options == null)
                return null;

            if (m_familySymbols.value < 0 || m_familySymbols.value > m_familySymbols.options.Count - 1)
                return null;

            var selectedOption = m_familySymbols.options[m_familySymbols.value];
            if (!(selectedOption is FamilySymbolOptionData))
                return null;
            long selectedId = (selectedOption as FamilySymbolOptionData).SymbolId;

            if (selectedId == -1)
                return null;

            return m_revitFamilySymbols?.Find(d => d.Id == selectedId);
        }

        /// <summary>
        /// Runs every frame. When this panel is not the drawing tool, it removes any marker and
        /// stops. Otherwise it handles clicks and drags in perspective view, then syncs the marker
        /// with the current history record.
        /// </summary>
        protected virtual void UpdateDrawing()
        {
            if (!m_drawing)
            {
                if (m_pendingPoint != null)
                {
                    GameObject.Destroy(m_pendingPoint.gameObject);
                    m_pendingPoint = null;
                }
                return;
            }

            if (m_drawHistory == null)
                return;

            SinglePositionDrawRecord record = null;

            bool isOverPoint = false;

            {
                bool downed = Input.GetMouseButtonDown(0);
                bool mouseButtonHeld = Input.GetMouseButton(0);

                var mousePos = Input.mousePosition;

                bool positionChanged = false;
                // Hovering over the marker itself is what separates dragging the existing point
                // from a click that places a new one.
                if (UIManager.TryGetCurrentHoverUI(out var rt)
                    && m_pendingPoint != null
                    && rt == m_pendingPoint.rectTransform)
                {
                    isOverPoint = true;
                }

                // A click away from UI raycasts up to 100 units against the BIM layer. A hit
                // stashes a new record so the previous position can be undone; a miss shows the
                // host-wall warning for 3 seconds.
                if (!isOverPoint && downed && CameraManager.isMainCameraPerspectiveView
                    && !UIManager.IsPointOverAnyUI())
                {
                    if (Physics.Raycast(CameraManager.ScreenPointToRay(mousePos),out var hitInfo, 100f, LayerMask.GetMask("BIM"), QueryTriggerInteraction.Ignore))
                    {
                        record = m_drawHistory.Stash();
                        record.Set(hitInfo.point);
                    }
                    else
                    {
                        UIManager.ShowMessageBoxTip((string)m_hostWallNotFoundWarning, 3f);
                    }
                }
                else if (isOverPoint && mouseButtonHeld && !m_isHoldingPoint)
                {
                    // A drag starts only once the mouse actually moves while held on the marker,
                    // so a plain click on the marker adds no history entry.
                    var delta = Input.mousePositionDelta;
                    if (delta.magnitude > 0.0001f)
                    {
                        positionChanged = true;
                        m_isHoldingPoint = true;
                    }
                }

                // Releasing the button ends any drag.
                if (!mouseButtonHeld)
                {
                    m_isHoldingPoint = false;
                }

                if (m_isHoldingPoint)
                {
                    if (Physics.Raycast(CameraManager.ScreenPointToRay(mousePos), out var hitInfo, 100f, LayerMask.GetMask("BIM"), QueryTriggerInteraction.Ignore))
                    {
                        // Only the first frame of a drag stashes; later frames overwrite that same
                        // record, so one drag is one undo step.
                        if (positionChanged)
                            m_drawHistory.Stash();

                        m_drawHistory.Current?.Set(hitInfo.point);
                    }
                }
            }

            record = m_drawHistory.Current;

            // An invalid record removes the marker; a valid one creates the marker once and moves
            // it to the recorded position.
            if (record.Invalid)
            {
                if (m_pendingPoint != null)
                {
                    GameObject.Destroy(m_pendingPoint.gameObject);
                    m_pendingPoint = null;
                }
            }
            else
            {
                if (m_pendingPoint == null)
                {
                    m_pendingPoint = Drawer.DrawPoint();
                    m_pendingPoint.SetColor(Color.green);
                    m_pendingPoint.SetTip(m_familySymbolNameText);
                }

                m_pendingPoint.SetPosition(record.Get());
            }
        }


        /// <summary>
        /// OnAIClick reads each tuple as start point, end point and height.
        /// </summary>
        protected abstract List<(Vector3 pos, Vector3 rot, float height)> GetAICreationData();
    }
}
