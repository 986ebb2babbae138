/*
 * Singleton UI root: Awake stores the instance and canvas, and every static member reads that
 * instance, so none may be called before Awake has run. Buttons report hover start and exit, which
 * record the hovered button and show or clear a tip, either in the shared floating text or in a
 * label the caller passes. Other elements register themselves through UpateHoverableUI. The TryGet
 * methods recheck the recorded element against its active state and the current mouse position, so
 * a stale record reads as nothing hovered.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DordaTra
{
    /// <summary>
    /// UI root on the screen canvas: toolbar, title bar, message box, hover tips and the hovered UI element.
    /// </summary>
    [RequireComponent(typeof(Canvas))]
    public class UIManager : MonoBehaviour
    {
        [SerializeField] private UIToolBar m_toolBar;
        [SerializeField] private RectTransform m_tittleBar;
        [SerializeField] private UIMessageBox m_messageBox;
        [SerializeField] private Text m_hoverTip;

        private static UIManager m_instance;
        private Canvas m_canvas;
        /// <summary>
        /// Set by OnButtonHoverStart and cleared only by the matching exit call.
        /// </summary>
        private RectTransform m_currentHoverButton;
        /// <summary>
        /// Set only through UpateHoverableUI; it is never cleared here, only filtered out by
        /// TryGetCurrentHoverUI.
        /// </summary>
        private RectTransform m_currentHoverUI;

        public static UIToolBar ToolBar => m_instance.m_toolBar;
        public static Canvas Canvas => m_instance.m_canvas;

        private void Awake()
        {
            m_instance = this;
            m_canvas = GetComponent<Canvas>();
            // The floating tip starts hidden and appears only on a hover with a non-empty tip.
            m_hoverTip.gameObject.SetActive(false);
        }

        public static bool IsMouseInTittle()
        {
            return RectTransformUtility.RectangleContainsScreenPoint(m_instance.m_tittleBar, Input.mousePosition);
        }

        public static bool IsPointOverAnyUI()
        {
            // With no EventSystem in the scene this reports false, so camera input is not blocked.
            return EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();
        }

        public static void ShowMessageBoxTip(string tip, float autoCloseDuration)
        {
            m_instance.m_messageBox.Show(tip, autoCloseDuration);
        }

        public static void ShowMessageBoxTip(string tittle, string tip, float autoCloseDuration)
        {
            m_instance.m_messageBox.Show(tittle, tip, autoCloseDuration);
        }

        /// <summary>
        /// Shows the tip of a hovered button beside the mouse.
        /// </summary>
        public static void OnButtonHoverStart(RectTransform button, string tip)
        {
            m_instance.m_currentHoverButton = button;
            m_instance.m_hoverTip.text = tip;
            m_instance.m_hoverTip.transform.position = Input.mousePosition;
            // The tip is moved to the mouse once, on hover start; a null or empty tip keeps it
            // hidden.
            m_instance.m_hoverTip.gameObject.SetActive(!string.IsNullOrEmpty(tip));
        }

        /// <summary>
        /// Shows the tip of a hovered button in the label given for it.
        /// </summary>
        public static void OnButtonHoverStart(RectTransform button, string tip, Text label)
        {
            m_instance.m_currentHoverButton = button;
            label.text = tip;
        }

        public static void OnButtonHoverExit(RectTransform button)
        {
            // The record is cleared only if this button is still the recorded one, so a late exit
            // from an old button does not erase a newer hover; the floating tip is hidden either
            // way.
            if (m_instance.m_currentHoverButton == button)
            {
                m_instance.m_currentHoverButton = null;
            }
            m_instance.m_hoverTip.gameObject.SetActive(false);
        }

        public static void OnButtonHoverExit(RectTransform button, Text label)
        {
            if (m_instance.m_currentHoverButton == button)
            {
                m_instance.m_currentHoverButton = null;
            }
            // Only the caller's label is cleared; the shared floating tip is left as it is.
            label.text = "";
        }

        /// <summary>
        /// The interactable button under the mouse, if any.
        /// </summary>
        public static bool TryGetCurrentHoverButton(out Selectable button)
        {
            button = null;
            var rt = m_instance.m_currentHoverButton;
            // A button that has been disabled or that the mouse has left reads as not hovered,
            // even if no exit was reported.
            if (rt == null || !rt.gameObject.activeInHierarchy || !RectTransformUtility.RectangleContainsScreenPoint(rt, Input.mousePosition))
            {
                return false;
            }
            button = rt.GetComponent<Selectable>();
            // A hovered element counts only if it has a Selectable and that Selectable is
            // interactable.
            return button != null && button.interactable;
        }

        /// <summary>
        /// The last hoverable UI element reported, while the mouse is still on it.
        /// </summary>
        public static bool TryGetCurrentHoverUI(out RectTransform ui)
        {
            ui = m_instance.m_currentHoverUI;
            if (ui == null || !ui.gameObject.activeInHierarchy || !RectTransformUtility.RectangleContainsScreenPoint(ui, Input.mousePosition))
            {
                // The out value is reset so callers never get a stale element with a false result.
                ui = null;
                return false;
            }
            return true;
        }

        public static void UpateHoverableUI(RectTransform ui)
        {
            m_instance.m_currentHoverUI = ui;
        }
    }
}
