/*
 * A color picker panel that holds the selection both as a Color and as HSV with hue in degrees.
 * Hue and alpha sliders, clicks in the saturation/value area, presets and InitColor each update
 * that state and only set m_colorDirty. While the panel is visible, Update redraws the handle,
 * sliders, hue swatch and text, then raises OnColorChange once per batch of changes. Changes made
 * while hidden are shown and reported when the panel next becomes visible.
 */
using UnityEngine;
using UnityEngine.UI;
using DordaTra;

public class UIColorPicker : UIPanel
{
    [SerializeField]
    private RectTransform m_pickArea;
    [SerializeField]
    private RectTransform m_pickerHandler;

    [SerializeField]
    private RawImage m_colorDisplayImage;

    [SerializeField]
    private Slider m_colorHueSlider;
    [SerializeField]
    private Slider m_colorAlphaSlider;

    [SerializeField]
    private Text m_colorTextDisplay;

    [SerializeField]
    private Dropdown m_colorDisplayType;

    /// <summary>
    /// Describes the same color as m_currentHSV, whose H runs 0..360 while S, V and A run 0..1.
    /// </summary>
    private Color m_currentColor;
    private HSV m_currentHSV;

    private bool m_colorDirty;

    public UnityEngine.Events.UnityAction<Color> OnColorChange;

    protected override void Awake()
    {
        base.Awake();
        m_colorHueSlider.onValueChanged.RemoveAllListeners();
        m_colorHueSlider.onValueChanged.AddListener(OnHueChanged);

        m_colorAlphaSlider.onValueChanged.RemoveAllListeners();
        m_colorAlphaSlider.onValueChanged.AddListener(OnAlphaChanged);

        m_colorDisplayType.onValueChanged.RemoveAllListeners();
        m_colorDisplayType.onValueChanged.AddListener(OnDisplayTypeChanged);
    }

    void OnDisplayTypeChanged(int val)
    {
        DisplayColorText();
    }

    void OnAlphaChanged(float val)
    {
        m_currentColor.a = val;
        m_currentHSV.A = val;
        m_colorDirty = true;
    }
    /// <summary>
    /// The slider gives hue as 0..1, so 0.5 becomes 180 degrees; saturation and value are
    /// re-derived from the current color.
    /// </summary>
    void OnHueChanged(float val)
    {
        var hue = val * 360;
        m_currentHSV = HSV.FromColor(m_currentColor);
        m_currentHSV.H = hue;
        m_currentHSV.A = m_currentColor.a;
        m_currentColor = m_currentHSV.ToColor();
        m_colorDirty = true;
    }

    public void InitColor(Color color)
    {
        m_currentColor = color;
        m_currentHSV = HSV.FromColor(color);
        m_colorDirty = true;
    }

    public void OnColorPresetClick(Image target)
    {
        InitColor(target.color);
    }

    /// <summary>
    /// The handle's anchors are set to (S, V), placing it proportionally inside its parent.
    /// </summary>
    void DisplayColor()
    {
        var hsv = m_currentHSV;
        var scroll_pos = new Vector2(hsv.S, hsv.V);
        if (m_pickerHandler.anchorMin != scroll_pos)
        {
            m_pickerHandler.anchorMin = scroll_pos;
            m_pickerHandler.anchorMax = scroll_pos;
        }

        // Listeners are detached while the sliders are set from code, because a changed value
        // would call OnHueChanged and OnAlphaChanged and mark the color dirty again.
        m_colorAlphaSlider.onValueChanged.RemoveAllListeners();
        m_colorHueSlider.onValueChanged.RemoveAllListeners();
        m_colorHueSlider.value = hsv.H / 360f;
        m_colorAlphaSlider.value = m_currentColor.a;

        m_colorHueSlider.onValueChanged.AddListener(OnHueChanged);
        m_colorAlphaSlider.onValueChanged.AddListener(OnAlphaChanged);

        // hsv is a copy, so the swatch shows the pure hue at full saturation, value and opacity
        // while m_currentHSV stays unchanged.
        hsv.S = 1;
        hsv.V = 1;
        hsv.A = 1;
        m_colorDisplayImage.color = hsv.ToColor();
    }

    /// <summary>
    /// Converts the mouse position to 0..1 coordinates inside the pick area, x as saturation and y
    /// as value, and keeps the current hue.
    /// </summary>
    public void SetChooser()
    {
        Vector2 uipos;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(m_pickArea, Input.mousePosition, null, out uipos);
        uipos = Rect.PointToNormalized(m_pickArea.rect, uipos);
        var hsv = HSV.FromColor(m_currentColor);
        hsv.S = uipos.x;
        hsv.V = uipos.y;
        m_currentColor = hsv.ToColor();
        m_currentHSV = hsv;

        m_colorDirty = true;
    }

    /// <summary>
    /// Channels are truncated, so 0.5 gives 127 (7F), and alpha shows as a whole percent. Dropdown
    /// index 0 shows hex; any other index shows RGB.
    /// </summary>
    void DisplayColorText()
    {
        var r = (int)(m_currentColor.r * 255);
        var g = (int)(m_currentColor.g * 255);
        var b = (int)(m_currentColor.b * 255);
        if (m_colorDisplayType.value == 0)
        {
            m_colorTextDisplay.text = $"#{r.ToString("X2")}{g.ToString("X2")}{b.ToString("X2")}    {(int)(m_currentColor.a * 100)}%";
        }
        else
        {
            m_colorTextDisplay.text = $"RGB({r}, {g}, {b})   {(int)(m_currentColor.a * 100)}%";
        }
    }

    private void Update()
    {
        if (m_colorDirty && Visible)
        {
            DisplayColor();
            DisplayColorText();
            m_colorDirty = false;
            OnColorChange?.Invoke(m_currentColor);
        }
    }

    /// <summary>
    /// A mutable value type, so copies such as hsv in DisplayColor never change the stored field.
    /// </summary>
    struct HSV
    {
        public float H;
        public float S;
        public float V;
        public float A;
        public static HSV FromColor(Color color)
        {
            var hsv = new HSV();
            Color.RGBToHSV(color, out var h, out var s, out var v);
            hsv.H = h * 360;
            hsv.S = s;
            hsv.V = v;
            hsv.A = color.a;
            return hsv;
        }

        /// <summary>
        /// H/60 picks one of six sectors and f is the position within it; p, q and t are the low,
        /// falling and rising channels. For H = 120, S = 1, V = 1: sector 2 and f = 0, giving (0,
        /// 255, 0). H = 360 wraps to sector 0. Any other sector value returns default(Color32).
        /// Channels round to nearest, while alpha truncates.
        /// </summary>
        public Color ToColor()
        {
            int hi = System.Convert.ToInt32(System.Math.Floor(H / 60)) % 6;
            double f = H / 60f - System.Math.Floor(H / 60f);

            double v = V * 255;

            var value = (byte)System.Convert.ToInt32(v);
            var p = (byte)System.Convert.ToInt32(v * (1 - S));
            var q = (byte)System.Convert.ToInt32(v * (1 - (f * S)));
            var t = (byte)System.Convert.ToInt32(v * (1 - ((1 - f) * S)));
            var alpha = (byte)(A * 255);
            if (hi == 0) return new Color32(value, t, p, alpha);
            else if (hi == 1) return new Color32(q, value, p, alpha);
            else if (hi == 2) return new Color32(p, value, t, alpha);
            else if (hi == 3) return new Color32(p, q, value, alpha);
            else if (hi == 4) return new Color32(t, p, value, alpha);
            else if (hi == 5) return new Color32(value, p, q, alpha);
            else return default(Color32);
        }
    }
}
