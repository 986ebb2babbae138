/*
 * Drives LCCManager and renderer settings through SdkScene on the six-cell, three-level row scan.
 * Selections are read from the render queue and checked frame by frame. The manager test covers
 * editor and AEC mode, the render budget, the field of view and the renderer list. The renderer
 * test covers LOD band limits, distance, render-all and the raycast delta.
 */
using System.Collections.Generic;
using System.Linq;
using RensaVia;
using UnityEngine;
using Xunit;

namespace LCCSDK.Tests
{
    /// <summary>The manager's and the renderer's settings, as their callers use them.</summary>
    public class SettingsTests
    {
        [Fact]
        public void ManagerSettings_EditorAndAecMode_BudgetRange_Fov_Renderers()
        {
            using (SdkScene scene = new SdkScene(new Vector3(25f, 5f, 2f), Vector3.right))
            {
                RensaVia.Renderer renderer = scene.NewRenderer();
                scene.Manager.SetEditorMode(true);
                scene.Manager.SetAECMode(true);
                scene.Manager.SetMaxRenderSplat(200);
                // Both out-of-range values, -1 and 50000001, are ignored, so the budget stays 200.
                scene.Manager.SetMaxRenderSplat(-1);
                scene.Manager.SetMaxRenderSplat(50000001);
                int calls = 0;
                renderer.Load(SdkScene.RowScan(), PlatformType.PC, () => calls++);
                LoadTests.RunFramesUntil(() => calls > 0);

                // AEC mode: level 0 (240) is over the budget kept at 200, level 1 (120) is under it: all of level 1
                Assert.True(renderer.IsRenderAll);
                // Level 0's 240 splats exceed 200, but level 1's 6×20 = 120 fit, so every level-1
                // splat is buffered.
                Assert.Equal(120, SdkScene.Field<int>(renderer, "BufferCount"));
                // editor mode lets the viewer clip; in AEC mode with the AEC keyword
                Assert.Equal(0, renderer.SetClip(new[] { Matrix4x4.identity }));
                Assert.True(Shader.IsKeywordEnabled("_CLIPAEC"));

                scene.Manager.SetFOV(800, 600, 60f, 800f / 600f);
                // The point size is half the viewport height over tan(half the FOV): 300 / tan 30°
                // ≈ 519.615, checked to 3 decimals.
                Assert.Equal(300f / Mathf.Tan(30f * Mathf.Deg2Rad), SdkScene.Field<float>(renderer, "PointSize"), 3);
                Assert.Equal(new List<RensaVia.Renderer> { renderer }, scene.Manager.GetAllRenderers());
            }
        }

        [Fact]
        public void RendererSettings_LodBandLimits_Distance_RenderAll_RaycastDelta()
        {
            // low camera (at 20 % of the scan's height): its range is SetDistance's value
            using (SdkScene scene = new SdkScene(new Vector3(25f, 5f, 0.4f), Vector3.right))
            {
                scene.Manager.SetMaxRenderSplat(100);
                RensaVia.Renderer renderer = scene.NewRenderer();
                string meta = SdkScene.RowScan();
                renderer.Load(meta, PlatformType.PC, () => { });
                // With the default bands and a budget of 100, the near cells 2 and 3 take level 1
                // and the far cells 4 and 5 take level 2.
                AssertSelection(renderer, (2, 1), (3, 1), (4, 2), (5, 2));

                // SetEndLod(1) caps the coarsest level at 1, and SetStartLod(0) then lets the near
                // cells use level 0.
                renderer.SetEndLod(1);
                AssertSelection(renderer, (2, 1), (3, 1), (4, 1), (5, 1));
                renderer.SetStartLod(0);
                AssertSelection(renderer, (2, 0), (3, 0), (4, 1), (5, 1));
                // cells farther than twice the distance are left out
                renderer.SetDistance(10f);
                // The limit is 2 × 10 = 20. Cell 5 starts at x = 50, 25 from the camera at x = 25,
                // so it is dropped, while cell 4 at 15 stays.
                AssertSelection(renderer, (2, 0), (3, 0), (4, 1));

                renderer.SetRenderAll(true);
                // The reload follows SetRenderAll, so the scan is rendered whole even though the
                // budget of 100 is below 240.
                renderer.Load(meta, PlatformType.PC, () => { });
                Assert.True(renderer.IsRenderAll);

                // The delta is clamped into Config.MinWeight between 0.1 and 10: 0.001 becomes 0.1
                // and 50 becomes 10.
                renderer.SetRaycastDelta(0.001f);
                Assert.Equal(0.1f, Config.MinWeight);
                renderer.SetRaycastDelta(50f);
                Assert.Equal(10f, Config.MinWeight);
            }
        }

        private static void AssertSelection(RensaVia.Renderer renderer, params (int cellX, int level)[] cells)
        {
            Dictionary<uint, int> expected = cells.ToDictionary(c => TestScan.Key(c.cellX, 0), c => c.level);
            // Frames run until the selection has the expected count and holds every expected pair.
            // The equality check then also checks that no other cell is present.
            LoadTests.RunFramesUntil(() => SdkScene.Selection(renderer).Count == expected.Count
                                           && !expected.Except(SdkScene.Selection(renderer)).Any());
            Assert.Equal(expected, SdkScene.Selection(renderer));
        }
    }
}
