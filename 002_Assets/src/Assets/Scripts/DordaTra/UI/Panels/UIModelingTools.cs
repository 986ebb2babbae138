/*
 * Coordinates a modeling toolbar with four component panels (level, wall, door, window) that are
 * shown one at a time, one drawing session owned by a single IDrawing module, undo/redo buttons
 * and slicing controls. SetDrawing stores the module in static state, disables the other toolbar
 * commands and shows the cancel/finish commands. Either of those commands, or hiding the toolbar,
 * calls StopDrawing before the caller's handler runs. Update polls the active module every frame
 * for undo/redo availability, the Ctrl+Z/Ctrl+Y shortcuts, the tip text and the cursor icon.
 * Static members reach the instance set in Awake, so Awake must run before they are used.
 */
using I2.Loc;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace DordaTra
{
    /// <summary>
    /// 建模工具
    /// </summary>
    public class UIModelingTools : UIPanel
    {
        /// <summary>
        /// Contract for a module that owns a drawing session. While it is the current module,
        /// Update calls CanUndo, CanRedo, GetModelingTip and UpdateEditingCursorType on it every
        /// frame, and the undo/redo buttons and shortcuts call Undo and Redo.
        /// </summary>
        public interface IDrawing
        {
            EIcon     UpdateEditingCursorType();
            bool                 CanUndo();
            bool                 CanRedo();
            void                 Undo();
            void                 Redo();
            string               GetModelingTip();
        }
       
        /// <summary>
        /// Set by the most recent Awake; static members other than anyPanelVisible assume it is
        /// already set.
        /// </summary>
        private static UIModelingTools m_instance;
        [SerializeField]
        private Text                   m_modelingTip;
        [SerializeField]
        private Text                   m_buttonTip;
        [SerializeField]
        private LocalizedString        m_errorText;
        [SerializeField]
        private LocalizedString        m_infoTittleText;
        [SerializeField]
        private LocalizedString        m_simplifySuccessText;
        [SerializeField]
        private LocalizedString        m_simplifyFailedText;
        [SerializeField]
        private UIToolBarCommand    m_undoCommand;
        [SerializeField]
        private UIToolBarCommand    m_redoCommand;
        [SerializeField]
        private UIToolBarCommand    m_levelCommand;
        [SerializeField]
        private UIToolBarCommand    m_wallCommand;
        [SerializeField]
        private UIToolBarCommand    m_doorCommand;
        [SerializeField]
        private UIToolBarCommand    m_windowCommand;
        [SerializeField]
        private UIToolBarCommand    m_simplifyCommand;
        [SerializeField]
        private UIToolBarCommand    m_sliceCommand;
        [SerializeField]
        private UIToolBarCommand    m_sliceResetCommand;
        [SerializeField]
        private UILevelPanel     m_levelPanel;
        [SerializeField]
        private UIWallPanel      m_wallPanel;
        [SerializeField]
        private UIDoorPanel      m_doorPanel;
        [SerializeField]
        private UIWindowPanel    m_windowPanel;
        [SerializeField]
        private UIDrawingStateCommands m_drawingStateCommands;

        /// <summary>
        /// The toggle button lives on the shared tool bar and is looked up on each access.
        /// </summary>
        private UIToolBarCommand m_toggleCommand { get { return UIManager.ToolBar.ModelingToolsToggleCommand; } }
        /// <summary>
        /// Non-null exactly while a drawing session is active. SetDrawing refuses to replace it,
        /// and StopDrawing clears it.
        /// </summary>
        private static IDrawing m_currentDrawingModule;
        /// <summary>
        /// Kept so that hiding the toolbar during a session can still run the caller's cancel
        /// handler.
        /// </summary>
        private static UnityAction m_userCancleDrawingHandler;
        private static UnityAction m_userFinishDrawingHandler;
        /// <summary>
        /// Raised only when a session ends through the finish command, after the caller's finish
        /// handler; cancelling or hiding the toolbar does not raise it.
        /// </summary>
        public static UnityAction OnEditFinish;

        public Text ButtonTip { get { return m_buttonTip; } }

        public static bool anyPanelVisible
        {
            // False before any instance exists; otherwise true if at least one of the four
            // component panels is shown.
            get { return m_instance != null && (m_instance.m_levelPanel.Visible || m_instance.m_wallPanel.Visible || m_instance.m_doorPanel.Visible || m_instance.m_windowPanel.Visible); }
        }

        private static bool m_drawing { get { return m_currentDrawingModule != null; } }
        public static bool isDrawing(IDrawing target)
        {
            return target != null && target == m_currentDrawingModule;
        }
        public static bool isDrawingAnyTarget { get { return m_currentDrawingModule != null; } }
        public static IDrawing DrawingTarget { get { return m_currentDrawingModule; } }
        /// <summary>
        /// Toggled by the slice command, and reset to false by the slice reset command and by any
        /// camera view type change.
        /// </summary>
        public static bool Slicing { get; private set; }

        public static bool isMouseHover
        {
            // True when the toolbar is shown and its rectangle contains the mouse, or when the
            // drawing-state commands report hover, whether or not the toolbar is shown.
            get { return m_instance.Visible && RectTransformUtility.RectangleContainsScreenPoint(m_instance.transform as RectTransform ,  Input.mousePosition) || m_instance.m_drawingStateCommands.isMouseHover; }
        }

        protected override void Awake()
        {
            base.Awake();
            m_instance = this;            
            Main.OnRevitEvent += OnRevitEvent;
            // Undo and redo start disabled; Update keeps them in sync from then on.
            m_instance.m_undoCommand.interactable = false;
            m_instance.m_redoCommand.interactable = false;
        }
 
        public static bool CanHover() 
        {
            // Hover is refused while any component panel is open or while the mouse is over the
            // toolbar or the drawing-state commands.
            if (m_instance.m_levelPanel.Visible || m_instance.m_wallPanel.Visible || m_instance.m_windowPanel.Visible || m_instance.m_doorPanel.Visible)
                return false;
          
            if (UIModelingTools.isMouseHover)
                return false;
          
            return true;
        }
      
        /// <summary>
        /// 设置产生编辑对象的模块
        /// </summary>
        public static void SetDrawing(IDrawing from, UnityAction onCancleDrawing, UnityAction onFinishDrawing)
        {
            // Only one session can run at a time: a second call is logged and ignored, so the
            // first module and its handlers stay in place.
            if (m_drawing)
            {
                Debug.LogError("Set Drawing Failed!!Already in drawing state!!!");
                return;
            }
          
            m_currentDrawingModule                        = from;
            // Both wrappers end the session before calling the caller's handler, so inside the
            // handler isDrawingAnyTarget is already false and a new session can be started.
            m_instance.m_drawingStateCommands.SetCommands(()=>{
                StopDrawing();
                onCancleDrawing();
            }, ()=>{
                StopDrawing();
                onFinishDrawing();
                OnEditFinish?.Invoke();
            });
            m_instance.m_drawingStateCommands.Visible = true;

            m_userCancleDrawingHandler   = onCancleDrawing;
            m_userFinishDrawingHandler   = onFinishDrawing;
            // This also disables undo/redo, but Update re-enables them from CanUndo/CanRedo on the
            // next frame.
            m_instance.SetAllCommandsInteractable(false);
            // The buttons call the new module's Undo/Redo; Update routes the keyboard shortcuts to
            // the same module.
            m_instance.m_undoCommand.SetClickHandler(from.Undo);
            m_instance.m_redoCommand.SetClickHandler(from.Redo);
        }
        private static void StopDrawing()
        {
            // Ends the session without calling any user handler; each caller invokes the cancel or
            // finish handler itself afterwards. Re-enabling all commands turns undo/redo on too,
            // and Update switches them off on the next frame because no module is drawing.
            m_currentDrawingModule = null;
            m_instance.m_drawingStateCommands.Visible = false;
            m_instance.SetAllCommandsInteractable(true);
        }

        void Update()
        {
            if (isDrawingAnyTarget)
            {
                m_instance.m_undoCommand.interactable = m_currentDrawingModule.CanUndo();
                m_instance.m_redoCommand.interactable = m_currentDrawingModule.CanRedo();
                // A shortcut fires only when its button was just enabled from CanUndo/CanRedo:
                // either Ctrl key must be held and Z (or Y for redo) pressed on this frame.
                if (m_instance.m_undoCommand.interactable)
                {
                    if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
                    {
                        if (Input.GetKeyDown(KeyCode.Z))
                        {
                            m_currentDrawingModule.Undo();
                        }
                    }
                }
                if (m_instance.m_redoCommand.interactable)
                {
                    if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
                    {
                        if (Input.GetKeyDown(KeyCode.Y))
                        {
                            m_currentDrawingModule.Redo();
                        }
                    }
                }
                m_modelingTip.text = m_currentDrawingModule.GetModelingTip();
                // The tip object is hidden whenever the module returns null or empty text.
                m_modelingTip.gameObject.SetActive(!string.IsNullOrEmpty(m_modelingTip.text));
            }
            else
            {
                m_instance.m_undoCommand.interactable = false;
                m_instance.m_redoCommand.interactable = false;
                m_modelingTip.gameObject.SetActive(false);
            }
            // Simplify is left out of SetAllCommandsInteractable, so this line alone controls it:
            // enabled only while the current module is the wall panel.
            m_instance.m_simplifyCommand.interactable = m_currentDrawingModule != null && m_currentDrawingModule is UIWallPanel;

            // Runs every frame, whether or not a session is active.
            UpdateSliceButtons();
            UpdateCursor();
        }
      
        private void OnRevitEvent(object obj)
        {
            // Command events open the matching component panel. One-click responses show a
            // three-second tip titled with the info text when status is 0 and with the error text
            // otherwise. Any other event type is ignored.
            if (obj is RevitEvent.RevitCommand)
            {
                var m = obj as RevitEvent.RevitCommand;
                if (m.Command == RevitEvent.ERevitCommandType.Level)
                {
                    OnRevitLevelCommand();
                    return;
                }
                if (m.Command == RevitEvent.ERevitCommandType.Wall)
                {
                    OnRevitWallCommand();
                    return;
                }
                if (m.Command == RevitEvent.ERevitCommandType.Door)
                {
                    OnRevitDoorCommand();
                    return;
                }
                if (m.Command == RevitEvent.ERevitCommandType.Window)
                {
                    OnRevitWindowCommand();
                    return;
                }
            }
            else if (obj is RevitEvent.OneClickRespond)
            {
                var m = (RevitEvent.OneClickRespond)obj;
                UIManager.ShowMessageBoxTip(m.Status == 0 ? m_infoTittleText : m_errorText, m.Message, 3.0f);
            }
        }
      
        private void OnRevitLevelCommand()
        {
            // Shows the toolbar if it is hidden, then opens the level panel only if it is closed,
            // because OnLevelCommandClick toggles and would close an open panel. The wall, door
            // and window handlers follow the same pattern.
            if (!Visible)
                OnToolesToggle();
          
            if(!m_levelPanel.Visible)
                OnLevelCommandClick();
        }
        private void OnRevitWallCommand()
        {
            if (!Visible)
                OnToolesToggle();

            if (!m_wallPanel.Visible)
                OnWallCommandClick();
        }
        private void OnRevitDoorCommand()
        {
            if (!Visible)
                OnToolesToggle();
          
            if(!m_doorPanel.Visible)
                OnDoorCommandClick();
        }
        private void OnRevitWindowCommand()
        {
            if (!Visible)
                OnToolesToggle();
          
            if(!m_windowPanel.Visible)
                OnWindowCommandClick();
        }

        protected override void Start()
        {
            base.Start();
            m_toggleCommand.SetClickHandler(OnToolesToggle);
            // Each command button toggles its panel, and the panel's own close button is rewired
            // to the same toggle. A visibility listener keeps the button's Activated state
            // matching the panel, whichever path changed it.
            m_levelCommand.SetClickHandler(OnLevelCommandClick);
            m_levelPanel.OnVisibleChangeEvent += () => { m_levelCommand.Activated = m_levelPanel.Visible; };
            // Existing close-button listeners are dropped so that closing goes through the same
            // toggle as the toolbar button.
            m_levelPanel.CloseButton.onClick.RemoveAllListeners();
            m_levelPanel.CloseButton.onClick.AddListener(OnLevelCommandClick);
            
            m_wallCommand.SetClickHandler(OnWallCommandClick);
            m_wallPanel.OnVisibleChangeEvent += () => { m_wallCommand.Activated = m_wallPanel.Visible; };
            m_wallPanel.CloseButton.onClick.RemoveAllListeners();
            m_wallPanel.CloseButton.onClick.AddListener(OnWallCommandClick);
           
            m_doorCommand.SetClickHandler(OnDoorCommandClick);
            m_doorPanel.OnVisibleChangeEvent += () => { m_doorCommand.Activated = m_doorPanel.Visible; };
            m_doorPanel.CloseButton.onClick.RemoveAllListeners();
            m_doorPanel.CloseButton.onClick.AddListener(OnDoorCommandClick);
           
            m_windowCommand.SetClickHandler(OnWindowCommandClick);
            m_windowPanel.OnVisibleChangeEvent += () => { m_windowCommand.Activated = m_windowPanel.Visible; };
            m_windowPanel.CloseButton.onClick.RemoveAllListeners();
            m_windowPanel.CloseButton.onClick.AddListener(OnWindowCommandClick);
            
            m_simplifyCommand.SetClickHandler(OnSimplifyCommandClick);

            Slicing = false;
            // Turning slicing off also clears the clip boxes; turning it on leaves clipping to
            // later Clip calls.
            m_sliceCommand.SetClickHandler(() => {
                Slicing = !Slicing;
                if (!Slicing)
                {
                    ResetClip();
                }
            });
            m_sliceResetCommand.SetClickHandler(() => { ResetClip(); Slicing = false; });
            // Any view type change clears clipping and leaves slice mode.
            CameraManager.OnViewTypeUpdate += () => { ResetClip(); Slicing = false; };
        }

        public static void ResetClip()
        {
            // Passes the instance and a null matrix to Main.SetClipBoxs; Clip passes the same
            // instance with a matrix.
            Main.SetClipBoxs(m_instance, null);
           
        }

        public static void Clip(Matrix4x4 matrix)
        {
            Main.SetClipBoxs(m_instance, matrix);
        }
      
        private void SetAllCommandsInteractable(bool interactable)
        {
            // Covers every toolbar command except simplify and the toolbar toggle. Update
            // overrides undo, redo and both slice commands each frame, so during a session the
            // slice buttons follow CameraManager.isMultiViews rather than this flag.
            m_instance.m_undoCommand.interactable    = interactable;
            m_instance.m_redoCommand.interactable    = interactable;
            m_instance.m_levelCommand.interactable   = interactable;
            m_instance.m_wallCommand.interactable    = interactable;
            m_instance.m_doorCommand.interactable    = interactable;
            m_instance.m_windowCommand.interactable  = interactable;
            m_instance.m_sliceCommand.interactable   = interactable;
            m_instance.m_sliceResetCommand.interactable = interactable;
        }
        private void HideAllComponentPanel()
        {
            m_levelPanel.Visible  = false;
            m_wallPanel.Visible   = false;
            m_doorPanel.Visible   = false;
            m_windowPanel.Visible = false;
        }

        private void OnLevelCommandClick()
        {
            // Mutually exclusive toggle: the new state is read before everything is hidden.
            // Example: level open gives b false, so all panels end closed; wall open with level
            // clicked gives b true, so wall closes and level opens.
            var b = !m_levelPanel.Visible;
            HideAllComponentPanel();
            m_levelPanel.Visible  = b;
        }
        private void OnWallCommandClick()
        {
            var b = !m_wallPanel.Visible;
            HideAllComponentPanel();
            m_wallPanel.Visible  = b;
        }
        private void OnDoorCommandClick()
        {
            var b = !m_doorPanel.Visible;
            HideAllComponentPanel();
            m_doorPanel.Visible  = b;
        }
        private void OnWindowCommandClick()
        {
            var b = !m_windowPanel.Visible;
            HideAllComponentPanel();
            m_windowPanel.Visible  = b;
        }
  
        private void OnSimplifyCommandClick()
        {
            // Shows the success tip when Simplify reports a change, and the failed tip when it
            // reports none.
            var modified = UIEditingCanvas.Figure.Simplify();
            if (modified)
            {
                UIManager.ShowMessageBoxTip(m_simplifySuccessText, 3.0f);
            }
            else
            {
                UIManager.ShowMessageBoxTip(m_simplifyFailedText, 3.0f);
            }
            Debug.Log(string.Format("modified:{0}", modified));
        }

        private void OnToolesToggle()
        {
            // When hiding, each open panel is closed through its own toggle so the visibility
            // listeners fire. Any active session is stopped and the stored cancel handler is
            // called; OnEditFinish is not raised.
            Visible             = !Visible;
            m_toggleCommand.Activated = Visible;
            if (!Visible) 
            {
                if (m_levelPanel.Visible)
                    OnLevelCommandClick();
                if (m_wallPanel.Visible)
                    OnWallCommandClick();
                if (m_doorPanel.Visible)
                    OnDoorCommandClick();
                if (m_windowPanel.Visible)
                    OnWindowCommandClick();
                if (m_drawing)
                {
                    StopDrawing();
                    m_userCancleDrawingHandler?.Invoke();
                }
            }
        }
      
        internal void UpdateSliceButtons()
        {
            // Slicing is available only in multi-view layouts. Reset also requires slice mode to
            // be on, and the slice button shows as active only when both hold.
            m_sliceCommand.interactable = CameraManager.isMultiViews;
            m_sliceResetCommand.interactable = CameraManager.isMultiViews && Slicing;
            m_sliceCommand.Activated = Slicing && CameraManager.isMultiViews;
        }

        internal void UpdateCursor()
        {
            // The slice cursor takes priority over the drawing module's cursor; when neither
            // applies, this panel's cursor registration is removed.
            if (CanSlicing())
                CursorManager.RegisterCursor(this, EIcon.Slice);
            else if (isDrawingAnyTarget)
                CursorManager.RegisterCursor(this, m_currentDrawingModule.UpdateEditingCursorType());
            else
                CursorManager.Unregister(this);
        }

        internal bool CanSlicing()
        {
            // Slicing applies only while slice mode is on, the main camera is not in perspective,
            // and the mouse is over a clipable view of the editing canvas.
            if (!Slicing ||  CameraManager.isMainCameraPerspectiveView)
                return false;
            return UIPanel.GetPanel<UIEditingCanvas>().IsMouseOverAnyClipableView();
        }
    }
}
