// Stand-in for the Unity engine (UnityEngine.UI): graphics and controls keeping their values; value setters fire onValueChanged as the engine does.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        private Color m_Color = Color.white;

        public Color color
        {
            get => m_Color;
            set => m_Color = value;
        }

        public RectTransform rectTransform => transform as RectTransform;

        /// <summary>The tint last faded to (stand-in state; the fade is immediate).</summary>
        public Color CrossFadeTarget { get; private set; } = Color.white;

        /// <summary>
        /// The duration and ignoreTimeScale arguments are ignored in this stub and nothing is
        /// tweened or drawn, unlike Unity, which fades the graphic's CanvasRenderer colour over the
        /// given time.
        /// </summary>
        public void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha)
        {
            CrossFadeTarget = useAlpha ? targetColor : new Color(targetColor.r, targetColor.g, targetColor.b, CrossFadeTarget.a);
        }
    }

    public class Text : Graphic
    {
        private string m_Text = "";

        public string text
        {
            get => m_Text;
            set => m_Text = value ?? "";
        }
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public class RawImage : Graphic
    {
    }

    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor;
        public Color highlightedColor;
        public Color pressedColor;
        public Color selectedColor;
        public Color disabledColor;
        public float fadeDuration;

        internal static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color32(255, 255, 255, 255),
            highlightedColor = new Color32(245, 245, 245, 255),
            pressedColor = new Color32(200, 200, 200, 255),
            selectedColor = new Color32(245, 245, 245, 255),
            disabledColor = new Color32(200, 200, 200, 128),
            fadeDuration = 0.1f,
        };
    }

    /// <summary>
    /// A control with interaction states; the state changes (interactable, pointer over, pressed)
    /// go through DoStateTransition.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class Selectable : UIBehaviour
    {
        protected enum SelectionState
        {
            Normal,
            Highlighted,
            Pressed,
            Selected,
            Disabled,
        }

        private bool m_Interactable = true;
        private bool m_PointerInside;
        private bool m_PointerDown;

        /// <summary>
        /// The colors property has no setter in this stub, unlike Unity, where a new ColorBlock can
        /// be assigned.
        /// </summary>
        public ColorBlock colors { get; } = ColorBlock.defaultColorBlock;

        public bool interactable
        {
            get => m_Interactable;
            set
            {
                if (m_Interactable == value)
                {
                    return;
                }
                m_Interactable = value;
                DoStateTransition(CurrentState, false);
            }
        }

        /// <summary>
        /// The state is never Selected in this stub, unlike Unity, which reports Selected for a
        /// control holding the selection that is neither disabled nor pressed.
        /// </summary>
        private SelectionState CurrentState
        {
            get
            {
                if (!m_Interactable)
                {
                    return SelectionState.Disabled;
                }
                if (m_PointerDown)
                {
                    return SelectionState.Pressed;
                }
                return m_PointerInside ? SelectionState.Highlighted : SelectionState.Normal;
            }
        }

        /// <summary>Shows the state; the stand-in draws nothing, subclasses may tint their graphics.</summary>
        protected virtual void DoStateTransition(SelectionState state, bool instant)
        {
        }

        internal void PointerEnter()
        {
            m_PointerInside = true;
            DoStateTransition(CurrentState, false);
        }

        internal void PointerExit()
        {
            m_PointerInside = false;
            DoStateTransition(CurrentState, false);
        }

        internal void PointerDown()
        {
            m_PointerDown = true;
            DoStateTransition(CurrentState, false);
        }

        /// <summary>Pointer released; a click when it is still over the control.</summary>
        internal void PointerUp(bool inside)
        {
            bool wasDown = m_PointerDown;
            m_PointerDown = false;
            DoStateTransition(CurrentState, false);
            if (wasDown && inside && m_Interactable && isActiveAndEnabled)
            {
                OnClicked();
            }
        }

        internal virtual void OnClicked()
        {
        }

        /// <summary>Makes it the EventSystem's selected object.</summary>
        public void Select()
        {
            // The stub writes the selection field directly, so no deselect or select events are
            // sent, unlike Unity's SetSelectedGameObject.
            if (EventSystem.current != null)
            {
                EventSystem.current.m_Selected = gameObject;
            }
        }
    }

    public class Button : Selectable
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();

        internal override void OnClicked()
        {
            onClick.Invoke();
        }
    }

    public class Toggle : Selectable
    {
        [Serializable]
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        private bool m_IsOn = true;

        public ToggleEvent onValueChanged { get; } = new ToggleEvent();

        /// <summary>Setting a different value fires onValueChanged.</summary>
        public bool isOn
        {
            get => m_IsOn;
            set
            {
                if (m_IsOn == value)
                {
                    return;
                }
                m_IsOn = value;
                onValueChanged.Invoke(value);
            }
        }

        internal override void OnClicked()
        {
            isOn = !isOn;
        }
    }

    public class Slider : Selectable
    {
        [Serializable]
        public class SliderEvent : UnityEvent<float>
        {
        }

        private float m_Value;

        public SliderEvent onValueChanged { get; } = new SliderEvent();

        /// <summary>Clamped to [0, 1]; a change fires onValueChanged.</summary>
        public float value
        {
            get => m_Value;
            set
            {
                // The stub always clamps to 0..1, unlike Unity, which clamps to minValue..maxValue
                // (0 and 1 by default) and can round to whole numbers.
                float v = Mathf.Clamp01(value);
                if (m_Value == v)
                {
                    return;
                }
                m_Value = v;
                onValueChanged.Invoke(v);
            }
        }
    }

    public class Scrollbar : Selectable
    {
    }

    /// <summary>
    /// Places its active children in cells of cellSize, spacing apart, rows filled left to right from its top left
    /// corner, as many columns as fit its width (at least one); like VerticalLayoutGroup, in its LateUpdate.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class GridLayoutGroup : UIBehaviour
    {
        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; }

        private void LateUpdate()
        {
            Rect area = ((RectTransform)transform).rect;
            int columns = Math.Max(1, (int)((area.width + spacing.x) / (cellSize.x + spacing.x)));
            int index = 0;
            foreach (Transform child in transform.ChildrenSnapshot())
            {
                // Only activeSelf is checked in this stub, unlike Unity, which also leaves out
                // children whose layout element sets ignoreLayout.
                if (child is RectTransform rt && child.gameObject.activeSelf)
                {
                    rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                    rt.sizeDelta = cellSize;
                    rt.anchoredPosition = new Vector2((index % columns) * (cellSize.x + spacing.x) + rt.pivot.x * cellSize.x,
                        -(index / columns) * (cellSize.y + spacing.y) - (1f - rt.pivot.y) * cellSize.y);
                    index++;
                }
            }
        }
    }

    /// <summary>
    /// Places its active children one under another from its top, each at its own height, spacing apart (the
    /// engine's layout pass runs after LateUpdate; the stand-in lays out in its LateUpdate).
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class VerticalLayoutGroup : UIBehaviour
    {
        public float spacing { get; set; }

        private void LateUpdate()
        {
            float y = rectTransform.rect.yMax;
            foreach (Transform child in transform.ChildrenSnapshot())
            {
                if (child is RectTransform rt && child.gameObject.activeSelf)
                {
                    float height = rt.rect.height;
                    Vector3 p = rt.localPosition;
                    // The stub keeps each child's x position and size, unlike Unity's group, which
                    // also places children horizontally and applies padding and child alignment.
                    rt.localPosition = new Vector3(p.x, y - (1f - rt.pivot.y) * height, p.z);
                    y -= height + spacing;
                }
            }
        }

        private RectTransform rectTransform => (RectTransform)transform;
    }

    public class Dropdown : Selectable
    {
        public class OptionData
        {
            public OptionData()
            {
            }

            public OptionData(string text)
            {
                this.text = text;
            }

            /// <summary>
            /// The text is read-only and no image is carried in this stub, unlike Unity's
            /// OptionData, which has a settable text and an image.
            /// </summary>
            public string text { get; }
        }

        [Serializable]
        public class DropdownEvent : UnityEvent<int>
        {
        }

        private List<OptionData> m_Options = new List<OptionData>();
        private int m_Value;
        private Text m_CaptionText;

        public DropdownEvent onValueChanged { get; } = new DropdownEvent();

        public List<OptionData> options
        {
            get => m_Options;
            set
            {
                m_Options = value ?? new List<OptionData>();
                RefreshShownValue();
            }
        }

        /// <summary>The caption showing the chosen option (a "Label" child, made when first asked for).</summary>
        public Text captionText
        {
            get
            {
                // The stub makes a Label child when no caption exists and offers no setter, unlike
                // Unity, whose getter only returns the assigned Text, which may be null.
                if (m_CaptionText == null && gameObject != null)
                {
                    GameObject label = new GameObject("Label");
                    label.transform.SetParent(transform, false);
                    m_CaptionText = label.AddComponent<Text>();
                    RefreshShownValue();
                }
                return m_CaptionText;
            }
        }

        /// <summary>Clamped to the options; a change fires onValueChanged and updates the caption.</summary>
        public int value
        {
            get => m_Value;
            set
            {
                int v = m_Options.Count == 0 ? 0 : Mathf.Clamp(value, 0, m_Options.Count - 1);
                if (m_Value == v)
                {
                    return;
                }
                m_Value = v;
                RefreshShownValue();
                onValueChanged.Invoke(v);
            }
        }

        public void ClearOptions()
        {
            m_Options.Clear();
            m_Value = 0;
            RefreshShownValue();
        }

        private void RefreshShownValue()
        {
            if (m_CaptionText != null)
            {
                m_CaptionText.text = m_Value >= 0 && m_Value < m_Options.Count ? m_Options[m_Value].text ?? "" : "";
            }
        }
    }

    public class InputField : Selectable
    {
        private string m_Text = "";

        public string text
        {
            get => m_Text;
            // The stub only stores the text, unlike Unity, whose setter also applies the character
            // limit and validation and fires onValueChanged; this stub has no such event.
            set => m_Text = value ?? "";
        }
    }
}
