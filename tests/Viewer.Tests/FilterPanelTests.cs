/*
 * Tests the filter panel. LCC layer toggles turn AI data (ground, ceiling, walls, doors and
 * furniture) into clip boxes, read back as matrices from Views.ClipBoxes and probed with
 * Views.Inside. The BIM rows drive RevitBIMManager's visibility, colour and alpha. The colour
 * picker turns hue, saturation, value and alpha into colours and display text. Each test loads the
 * scan and opens the panel through the toolbar's Filter button; the AI files are written as raw
 * json with LCC-local positions from the local Box helper.
 */
using System.Collections.Generic;
using System.Linq;
using DordaTra;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Viewer.Tests
{
    /// <summary>
    /// The filter panel (toolbar Filter): LCC layers hidden by clip boxes from the AI data, the BIM layers' visibility,
    /// colour and alpha, and its colour picker, through ViewerHost's scene.
    /// </summary>
    [Collection(ViewerSession.Collection)]
    public class FilterPanelTests
    {
        /// <summary>
        /// The toggle for every LCC layer at once; its first click turns them all off, the next
        /// turns them on again.
        /// </summary>
        static Toggle AllLCCLayers => ViewerSession.Find<Toggle>("Canvas/FilterPanel/m_lccToggleAll");

        [Fact]
        public void LCCLayersOff_ClipTheAIsSlabsWallsAndObjects_TheTopViewAlwaysClipsTheCeiling()
        {
            using var session = new ViewerSession();
            // heights 0 and 3; a wall along LCC x at y 1, a door and a chair (LCC-local, z up)
            session.WriteAIFile("limit_z.json", "{\"z_ground\":0,\"z_ceiling\":3}");
            session.WriteAIFile("line_result_list.json", "[{\"color\":[255,0,0],\"line_from\":[1,1,0],\"line_to\":[8,1,0]}]");
            session.WriteAIFile("window_door_candidate_list.json", "{\"objects\":[" + Box("door", 2, 3, 1) + "," + Box("chair", 6, 3, 1) + "]}");
            session.LoadScan();
            // in the world: the wall from (-1, 0, -1) to (-8, 0, -1), 3 m high; the door at (-2, 1, -3), the chair at (-6, 1, -3)
            var ceiling = new Vector3(-100f, 3f, 50f);
            // The hidden points are the far ceiling point and a far floor point, the wall's middle
            // (halfway from x -1 to -8, half of 3 m up), and the door and chair centres.
            var hidden = new[] { ceiling, new Vector3(-100f, 0f, 50f), new Vector3(-4.5f, 1.5f, -1f), new Vector3(-2f, 1f, -3f), new Vector3(-6f, 1f, -3f) };
            session.Click(ViewerSession.Find<Button>("Canvas/m_toolBar/FilterCommand/m_button"));

            session.Click(AllLCCLayers);
            Matrix4x4[] boxes = Views.ClipBoxes();
            // Five boxes, and each hidden point lies in one of them.
            Assert.Equal(5, boxes.Length);
            Assert.All(hidden, point => Assert.Contains(boxes, box => Views.Inside(box, point)));
            // A point 1 m beside the wall line (z -2 rather than -1) lies in no box.
            Assert.DoesNotContain(boxes, box => Views.Inside(box, new Vector3(-4.5f, 1.5f, -2f)));

            // the chair's row on again (as a click on its toggle)
            var layers = ViewerSession.Find<RectTransform>("Canvas/FilterPanel/m_lccLayerContainer").GetComponentsInChildren<UILCCLayer>();
            layers.Single(layer => layer.Label.text == "Chair").Toggle.isOn = true;
            // Two frames let the toggle change reach the clip boxes.
            session.Frames(2);
            boxes = Views.ClipBoxes();
            // The chair's box is gone and four remain.
            Assert.Equal(4, boxes.Length);
            Assert.DoesNotContain(boxes, box => Views.Inside(box, new Vector3(-6f, 1f, -3f)));

            session.Click(AllLCCLayers);
            // With all layers on again, no box clips.
            Assert.Empty(Views.ClipBoxes());
            UIPanel.GetPanel<UIEditingCanvas>().SetViewMode(ECameraType.TopCameraOrth);
            session.Frames(2);
            // The top view clips the ceiling even with every layer on: its single box holds the
            // ceiling point.
            Assert.True(Views.Inside(Assert.Single(Views.ClipBoxes()), ceiling));
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }

        [Fact]
        public void TheWallsLayersToggle_ClickedHidesTheAIWalls_ClickedAgainShowsThem()
        {
            using var session = new ViewerSession();
            session.WriteAIFile("limit_z.json", "{\"z_ground\":0,\"z_ceiling\":3}");
            session.WriteAIFile("line_result_list.json", "[{\"color\":[255,0,0],\"line_from\":[1,1,0],\"line_to\":[8,1,0]}]");
            session.LoadScan();
            session.Click(ViewerSession.Find<Button>("Canvas/m_toolBar/FilterCommand/m_button"));
            // The walls row is found by its label among the layer rows.
            Toggle walls = ViewerSession.Find<RectTransform>("Canvas/FilterPanel/m_lccLayerContainer").GetComponentsInChildren<UILCCLayer>()
                .Single(layer => layer.Label.text == "Walls").Toggle;

            session.Click(walls);
            Assert.False(walls.isOn);
            // The wall's box alone exists and holds its middle at (-4.5, 1.5, -1).
            Assert.True(Views.Inside(Assert.Single(Views.ClipBoxes()), new Vector3(-4.5f, 1.5f, -1f)));
            session.Click(walls);
            Assert.True(walls.isOn);
            Assert.Empty(Views.ClipBoxes());
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }

        [Fact]
        public void MoreThan128FilterBoxes_OnlyTheFirst128Clip()
        {
            using var session = new ViewerSession();
            session.WriteAIFile("limit_z.json", "{\"z_ground\":0,\"z_ceiling\":3}");
            // 130 chairs at LCC x 0 to 129 along with the ground and ceiling layers make more
            // boxes than the limit of 128.
            session.WriteAIFile("window_door_candidate_list.json", "{\"objects\":[" + string.Join(",", Enumerable.Range(0, 130).Select(i => Box("chair", i, 3, 1))) + "]}");
            session.LoadScan();
            session.Click(ViewerSession.Find<Button>("Canvas/m_toolBar/FilterCommand/m_button"));

            session.Click(AllLCCLayers);
            Matrix4x4[] boxes = Views.ClipBoxes();
            // Only 128 boxes are kept, and the overflow is written to the log.
            Assert.Equal(128, boxes.Length);
            // The first box holds (0, 3, 0) at ceiling height, which no chair box (1 m high around
            // y 1) reaches.
            Assert.True(Views.Inside(boxes[0], new Vector3(0f, 3f, 0f)));
            Assert.Contains("too many clip matrixes!!", session.Log);
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }

        [Fact]
        public void BIMLayers_ToggleColourAndAlpha_ReachTheRevitModel()
        {
            using var session = new ViewerSession();
            session.LoadScan();
            session.Click(ViewerSession.Find<Button>("Canvas/m_toolBar/FilterCommand/m_button"));

            session.Click(ViewerSession.Find<Toggle>("Canvas/FilterPanel/DoorLayer/Toggle"));
            // Clicking the door row's toggle hides the door layer only.
            Assert.Equal((true, false, true), (RevitBIMManager.GetBIMVisible(EBIMLayerType.Wall), RevitBIMManager.GetBIMVisible(EBIMLayerType.Door), RevitBIMManager.GetBIMVisible(EBIMLayerType.Window)));
            // With one BIM layer off, the all-BIM toggle shows off.
            Assert.False(ViewerSession.Find<Toggle>("Canvas/FilterPanel/m_bimToggleAll").isOn);

            // the door's colour button opens the colour picker; a preset (green) gives the door its colour
            session.Click(ViewerSession.Find<Button>("Canvas/FilterPanel/DoorLayer/Color"));
            Assert.True(ViewerSession.Find<UIColorPicker>("Canvas/FilterPanel/m_colorPicker").Visible);
            session.Click(ViewerSession.Find<Button>("Canvas/FilterPanel/m_colorPicker/Preset1"));
            // Only the door layer takes the preset colour, and its colour button's image follows
            // it; the wall keeps white.
            Assert.Equal(Color.green, RevitBIMManager.GetBIMColor(EBIMLayerType.Door));
            Assert.Equal(Color.green, ViewerSession.Find<Image>("Canvas/FilterPanel/DoorLayer/Color").color);
            Assert.Equal(Color.white, RevitBIMManager.GetBIMColor(EBIMLayerType.Wall));

            // the slider dragged to the middle
            ViewerSession.Find<Slider>("Canvas/FilterPanel/m_bimAlphaSlider").value = 0.5f;
            // The slider's value goes to RevitBIMManager.BIMAlpha, and the display shows it as a
            // percentage: 0.5 as 50%.
            Assert.Equal(0.5f, RevitBIMManager.BIMAlpha);
            Assert.Equal("50%", ViewerSession.Find<Text>("Canvas/FilterPanel/m_bimAlphaDisplay").text);
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }

        [Fact]
        public void ColorPicker_HueAlphaSVAreaAndPresets_GiveTheColourAndItsText()
        {
            using var session = new ViewerSession();
            session.LoadScan();
            var colors = new List<Color>();
            // Records every colour the picker reports, in order, for the check at the end.
            ViewerSession.Find<UIColorPicker>("Canvas/FilterPanel/m_colorPicker").OnColorChange += colors.Add;
            Text text = ViewerSession.Find<Text>("Canvas/FilterPanel/m_colorPicker/m_colorTextDisplay");
            Slider Slider(string name) => ViewerSession.Find<Slider>("Canvas/FilterPanel/m_colorPicker/" + name);
            session.Click(ViewerSession.Find<Button>("Canvas/m_toolBar/FilterCommand/m_button"));

            // the door's colour: hue 40, saturation 1, value 0.75
            session.Click(ViewerSession.Find<Button>("Canvas/FilterPanel/DoorLayer/Color"));
            // Hue 40 with S 1 and V 0.75 gives R 0.75 (191, BF) and G 0.75 x 40/60 = 0.5 (7F),
            // with B 0.
            Assert.Equal("#BF7F00    100%", text.text);
            Slider("m_colorHueSlider").value = 0.5f;
            session.Frames(1);
            // Hue slider 0.5 is 180 degrees: cyan at value 0.75, so G and B are BF and R is 0.
            Assert.Equal("#00BFBF    100%", text.text);
            // the middle of the S/V area: saturation and value 0.5
            session.Click(ViewerSession.Find<Button>("Canvas/FilterPanel/m_colorPicker/m_pickArea"));
            // At hue 180 with S and V 0.5, R = 0.5 x (1 - 0.5) = 0.25 (64, 40 in hex), and G = B =
            // 0.5 (128, 80 in hex).
            Assert.Equal("#408080    100%", text.text);
            Slider("m_colorAlphaSlider").value = 0.5f;
            session.Frames(1);
            Assert.Equal("#408080    50%", text.text);
            ViewerSession.Find<Dropdown>("Canvas/FilterPanel/m_colorPicker/m_colorDisplayType").value = 1;
            // Display type 1 prints decimal RGB; the alpha percentage stays.
            Assert.Equal("RGB(64, 128, 128)   50%", text.text);
            session.Click(ViewerSession.Find<Button>("Canvas/FilterPanel/m_colorPicker/Preset0"));
            // Preset0 sets red and brings alpha back to 100%.
            Assert.Equal("RGB(255, 0, 0)   100%", text.text);

            Color halfAlpha = new Color32(64, 128, 128, 255);
            halfAlpha.a = 0.5f;
            // The display type change reports no colour, so five changes give five entries; the
            // half-alpha one keeps the previous RGB.
            Assert.Equal(new Color[] { new Color(0.75f, 0.5f, 0f, 1f), new Color32(0, 191, 191, 255), new Color32(64, 128, 128, 255), halfAlpha, Color.red }, colors);
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }

        // an AI box 1 m x 0.2 m x 2 m (chairs 0.5 m x 0.5 m x 1 m) at an LCC-local position
        static string Box(string className, float x, float y, float z)
        {
            string extend = className == "door" ? "[1,0.2,2]" : "[0.5,0.5,1]";
            // The position is used as given in LCC-local coordinates, with no conversion from
            // viewer coordinates, and the rotation is the identity quaternion.
            return $"{{\"ClassName\":\"{className}\",\"Position\":[{x},{y},{z}],\"Rotation\":[0,0,0,1],\"Extend\":{extend}}}";
        }
    }
}
