using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using DordaTra;
using UnityEngine;
using UnityEngine.UI;

namespace ViewerHost
{
    public static partial class Program
    {
        /// <summary>
        /// What the scene holds for the views and the filter: the camera manager's editing canvas under the toolbar with
        /// its top, front and left views as mini windows in a column on the right (each may clip), the filter panel on the left (LCC layers, the BIM wall, door and window layers with their
        /// colour buttons, the BIM alpha slider) and its colour picker beside it (S/V area, sliders, text, presets).
        /// </summary>
        static void BuildViewsAndFilter(GameObject canvas)
        {
            var editingCanvas = UIPanel.GetPanel<UIEditingCanvas>();
            Stretch(editingCanvas.transform.parent, 0f);
            Stretch(editingCanvas.transform, 80f);
            var miniWindows = (RectTransform)Child(editingCanvas.transform, "m_miniWindowLayerouts");
            miniWindows.anchorMin = new Vector2(1f, 0f);
            miniWindows.anchorMax = Vector2.one;
            miniWindows.sizeDelta = new Vector2(320f, 0f);
            miniWindows.anchoredPosition = new Vector2(-160f, 0f);
            // the grid lays the views out one under the other; each shows its camera over the whole window
            var grid = miniWindows.GetComponent<GridLayoutGroup>();
            grid.cellSize = new Vector2(320f, 180f);
            grid.spacing = new Vector2(0f, 4f);
            var views = new ClipableView[] { editingCanvas.FrontView, editingCanvas.LeftView, editingCanvas.TopView };
            for (int i = 0; i < views.Length; i++)
            {
                views[i].transform.SetParent(miniWindows, false);
                Stretch(Child(views[i].transform, "m_drawArea"), 0f);
                Stretch(Child(views[i].transform, "m_renderArea"), 0f);
                // the render area's size that Awake read from the scene, which it restores when the view leaves full screen
                Serialized(views[i], "m_renderAreaDefaultSize", Vector2.zero);
                Serialized(views[i], "m_clipEnabled", true);
            }


            var filter = Child(canvas.transform, "FilterPanel");
            PlaceInParent(filter, 10f, 90f, 300f, 400f);
            PlaceInParent(Child(filter, "m_lccToggleAll"), 10f, 10f, 24f, 24f).gameObject.AddComponent<Image>();
            // the LCC layers' rows one under the other, each its toggle at the left and its name beside it
            var lccLayers = PlaceInParent(Child(filter, "m_lccLayerContainer"), 10f, 40f, 280f, 200f);
            lccLayers.gameObject.AddComponent<VerticalLayoutGroup>().spacing = 2f;
            var lccLayer = SerializedValue<LCCLayersResource>(filter.GetComponent<UIFilterPanel>(), "m_lccLayerResource").UILCCLayerPrefab;
            lccLayer.gameObject.AddComponent<RectTransform>().sizeDelta = new Vector2(280f, 22f);
            Place(lccLayer.Toggle.transform, -128f, 0f, 22f, 22f);
            lccLayer.Toggle.gameObject.AddComponent<Image>();
            Place(lccLayer.Icon.transform, -100f, 0f, 22f, 22f);
            Place(lccLayer.Label.transform, 30f, 0f, 200f, 22f);
            PlaceInParent(Child(filter, "m_bimToggleAll"), 10f, 250f, 24f, 24f).gameObject.AddComponent<Image>();
            // one row per BIM layer: its toggle and its colour button (the button's image shows the colour)
            var bimLayerType = typeof(UIFilterPanel).GetNestedType("BIMLayer", BindingFlags.NonPublic);
            var bimLayers = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(bimLayerType));
            var bimTypes = new[] { EBIMLayerType.Wall, EBIMLayerType.Door, EBIMLayerType.Window };
            for (int i = 0; i < bimTypes.Length; i++)
            {
                var row = UIObject(bimTypes[i] + "Layer", filter.gameObject);
                PlaceInParent(row.transform, 10f, 280f + 30f * i, 280f, 24f);
                var toggle = UIObject("Toggle", row);
                PlaceInParent(toggle.transform, 0f, 0f, 24f, 24f);
                toggle.AddComponent<Image>();
                var colorButton = UIObject("Color", row);
                PlaceInParent(colorButton.transform, 30f, 0f, 24f, 24f);
                var layer = Activator.CreateInstance(bimLayerType, true);
                Serialized(layer, "Type", bimTypes[i]);
                Serialized(layer, "Toggle", toggle.AddComponent<Toggle>());
                Serialized(layer, "ColorIcon", colorButton.AddComponent<Image>());
                Serialized(layer, "Button", colorButton.AddComponent<Button>());
                bimLayers.Add(layer);
            }
            Serialized(filter.GetComponent<UIFilterPanel>(), "m_bimLayers", bimLayers);
            PlaceInParent(Child(filter, "m_bimAlphaSlider"), 10f, 374f, 200f, 16f);
            PlaceInParent(Child(filter, "m_bimAlphaDisplay"), 220f, 372f, 70f, 20f);

            var colorPicker = Child(filter, "m_colorPicker").GetComponent<UIColorPicker>();
            PlaceInParent(colorPicker.transform, 310f, 0f, 260f, 330f);
            // a click in the S/V area picks saturation and value there
            var pickArea = PlaceInParent(Child(colorPicker.transform, "m_pickArea"), 10f, 10f, 200f, 200f);
            pickArea.gameObject.AddComponent<Image>();
            pickArea.gameObject.AddComponent<Button>().onClick.AddListener(colorPicker.SetChooser);
            Child(colorPicker.transform, "m_pickerHandler").SetParent(pickArea, false);
            PlaceInParent(Child(colorPicker.transform, "m_colorDisplayImage"), 220f, 10f, 30f, 200f);
            PlaceInParent(Child(colorPicker.transform, "m_colorHueSlider"), 10f, 220f, 240f, 16f);
            PlaceInParent(Child(colorPicker.transform, "m_colorAlphaSlider"), 10f, 242f, 240f, 16f);
            PlaceInParent(Child(colorPicker.transform, "m_colorTextDisplay"), 10f, 264f, 180f, 20f);
            var displayType = PlaceInParent(Child(colorPicker.transform, "m_colorDisplayType"), 190f, 264f, 60f, 20f).GetComponent<Dropdown>();
            displayType.options = new List<Dropdown.OptionData> { new Dropdown.OptionData("HEX"), new Dropdown.OptionData("RGB") };
            var presets = new[] { Color.red, Color.green, Color.white };
            for (int i = 0; i < presets.Length; i++)
            {
                var preset = UIObject("Preset" + i, colorPicker.gameObject);
                PlaceInParent(preset.transform, 10f + 30f * i, 294f, 24f, 24f);
                var image = preset.AddComponent<Image>();
                image.color = presets[i];
                preset.AddComponent<Button>().onClick.AddListener(() => colorPicker.OnColorPresetClick(image));
            }
        }

        /// <summary>A UI element at x, y from its parent's top left corner, w x h pixels.</summary>
        static RectTransform PlaceInParent(Transform element, float x, float y, float w, float h)
        {
            var rect = (RectTransform)element;
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.sizeDelta = new Vector2(w, h);
            rect.anchoredPosition = new Vector2(x + w / 2f, -y - h / 2f);
            return rect;
        }

        /// <summary>A UI element over its whole parent but a strip of the given height at the top.</summary>
        static void Stretch(Transform element, float top)
        {
            var rect = (RectTransform)element;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.sizeDelta = new Vector2(0f, -top);
            rect.anchoredPosition = new Vector2(0f, -top / 2f);
        }
    }
}
