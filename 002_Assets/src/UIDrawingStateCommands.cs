/*
 * A panel with Cancel and Finish buttons whose click actions come from SetCommands. While the
 * panel is visible, each frame shows each button's hover or normal icon and label color, depending
 * on whether the mouse is over that button.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using DordaTra;

public class UIDrawingStateCommands : UIPanel
{
    [SerializeField]
    private StateCommand CancelCommand;
    [SerializeField]
    private StateCommand FinishCommand;

    public bool isMouseHover
    {
        get
        {
            // Whole-panel hit test, false whenever the panel is hidden.
            return Visible && RectTransformUtility.RectangleContainsScreenPoint(transform as RectTransform, Input.mousePosition);
        }
    }

    /// <summary>
    /// Serializable so each button's parts and colors are assigned in the inspector.
    /// </summary>
    [System.Serializable]
    class StateCommand
    {
        public Button Button;
        public Image HoverIcon;
        public Image NormalIcon;
        public Text Label;
        public Color LabelHoverColor;
        public Color LabelNormalColor;

        public void UpdateHover(Vector3 mousePosition)
        {
            var hover = RectTransformUtility.RectangleContainsScreenPoint(Button.transform as RectTransform, mousePosition);
            HoverIcon.gameObject.SetActive(hover);
            NormalIcon.gameObject.SetActive(!hover);
            Label.color = hover ? LabelHoverColor : LabelNormalColor;
        }
    }

    /// <summary>
    /// Replaces earlier listeners, so each button runs only the most recently supplied action.
    /// </summary>
    public void SetCommands(UnityAction onCancel, UnityAction onFinish)
    {
        CancelCommand.Button.onClick.RemoveAllListeners();
        FinishCommand.Button.onClick.RemoveAllListeners();
        CancelCommand.Button.onClick.AddListener(onCancel);
        FinishCommand.Button.onClick.AddListener(onFinish);
    }

    void Update()
    {
        if (Visible)
        {
            var mousePosition = Input.mousePosition;
            CancelCommand.UpdateHover(mousePosition);
            FinishCommand.UpdateHover(mousePosition);
        }
    }
}
