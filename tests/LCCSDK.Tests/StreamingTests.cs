/*
 * Checks PC streaming on the six-cell row scan. A budget below the scan's 240 level-0 splats makes
 * the renderer stream, and the PC traversal selects cells and levels per camera by distance and
 * direction; the selection is read back from the render queue after frames run. Further cases
 * cover the budget edge, a cell exactly on a band edge, cell-key bounds, an empty node, and loads
 * that fail.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RensaVia;
using UnityEngine;
using Xunit;

namespace LCCSDK.Tests
{
    /// <summary>Streaming on PC: the traversal picks cells and levels for each camera as frames run.</summary>
    public class StreamingTests
    {
        // camera in cell (2,0), 2 above the splats, looking along +x
        private static readonly Vector3 s_InCellTwo = new Vector3(25f, 5f, 2f);

        private static Dictionary<uint, int> Cells(params (int cellX, int level)[] cells)
        {
            // Builds the expected cell-key-to-level map, with all cells in row y = 0.
            return cells.ToDictionary(c => TestScan.Key(c.cellX, 0), c => c.level);
        }

        [Fact]
        public void OverTheBudget_TheTraversalStreams_SelectedNodesReachTheRenderQueue_CallbackOnce()
        {
            using (SdkScene scene = new SdkScene(s_InCellTwo, Vector3.right))
            {
                scene.Manager.SetMaxRenderSplat(100);
                RensaVia.Renderer renderer = scene.NewRenderer();
                int calls = 0;
                renderer.Load(SdkScene.RowScan(), PlatformType.PC, () => calls++);
                // Frames run until four nodes are queued, then ten more frames run so their data
                // can arrive before readiness is checked.
                LoadTests.RunFramesUntil(() => SdkScene.Selection(renderer).Count == 4);
                FrameDriver.Run(10);

                Assert.False(renderer.IsRenderAll);
                Assert.IsType<PCTraversal>(SdkScene.Field<AbstractTraversal>(renderer, "Traversal"));
                Assert.IsType<PCDataLoadThread>(SdkScene.Field<AbstractDataLoad>(renderer, "ActiveLoad"));
                Assert.Equal(1, calls);
                Assert.All(SdkScene.Field<Queue<SplatRenderer>>(renderer, "PendingNodes"),
                           node => Assert.True(node.dataReady && node.rawSplatData.Length == node.splatCount * 32));
                Assert.Equal(0, FrameDriver.ExceptionCount);
            }
        }

        [Fact]
        public void EachCamera_NearCellsGetTheFinerLevel_CellsBehindAreLeftOut_AsTheCameraTurns()
        {
            using (SdkScene scene = new SdkScene(s_InCellTwo, Vector3.right))
            {
                scene.Manager.SetMaxRenderSplat(100);
                RensaVia.Renderer renderer = scene.NewRenderer();
                renderer.Load(SdkScene.RowScan(), PlatformType.PC, () => { });

                // its own cell and the next one (5 away) at level 1, the cells 15 and 25 away at level 2, 0 and 1 behind
                Dictionary<uint, int> lookingAhead = Cells((2, 1), (3, 1), (4, 2), (5, 2));
                LoadTests.RunFramesUntil(() => SdkScene.Selection(renderer).Count == 4);
                Assert.Equal(lookingAhead, SdkScene.Selection(renderer));

                scene.Camera.transform.rotation = Quaternion.LookRotation(Vector3.left);
                // Facing -x, cell 1 ends at x = 20, 5 away, so it takes level 1, and cell 0 ends
                // at x = 10, 15 away, so it takes level 2.
                Dictionary<uint, int> lookingBack = Cells((2, 1), (1, 1), (0, 2));
                LoadTests.RunFramesUntil(() => SdkScene.Selection(renderer).Count == 3);
                Assert.Equal(lookingBack, SdkScene.Selection(renderer));

                // an added camera is rendered for after the main one, until it is removed
                Camera second = new GameObject("Second").AddComponent<Camera>();
                // One frame after it is added, the second camera becomes ActiveCamera, and one
                // frame after it is removed the main camera is active again.
                scene.Manager.AddCamera(second);
                FrameDriver.Step();
                Assert.Same(second, SdkScene.Field<Camera>(renderer, "ActiveCamera"));
                scene.Manager.RemoveCamera(second);
                FrameDriver.Step();
                Assert.Same(scene.Camera, SdkScene.Field<Camera>(renderer, "ActiveCamera"));
                Assert.Equal(0, FrameDriver.ExceptionCount);
            }
        }

        [Fact]
        public void RenderAllOrStreaming_IsChosenAtTheBudgetEdge()
        {
            using (SdkScene scene = new SdkScene(s_InCellTwo, Vector3.right))
            {
                RensaVia.Renderer renderer = scene.NewRenderer();
                string meta = SdkScene.RowScan();

                // A budget equal to the 240 splats still streams, and only 241 gives render-all,
                // so render-all needs the total to be strictly below the budget.
                scene.Manager.SetMaxRenderSplat(240);
                renderer.Load(meta, PlatformType.PC, () => { });
                Assert.False(renderer.IsRenderAll);

                scene.Manager.SetMaxRenderSplat(241);
                renderer.Load(meta, PlatformType.PC, () => { });
                Assert.True(renderer.IsRenderAll);
            }
        }

        [Fact]
        public void LodBand_ACellAtTheBandsEdgeDistanceTakesTheCoarserLevel()
        {
            // cell (4,0) starts at x = 40: 14.5 from the camera, then exactly 15 (PC bands 0, 15, 30)
            using (SdkScene scene = new SdkScene(new Vector3(25.5f, 5f, 2f), Vector3.right))
            {
                scene.Manager.SetMaxRenderSplat(100);
                RensaVia.Renderer renderer = scene.NewRenderer();
                renderer.Load(SdkScene.RowScan(), PlatformType.PC, () => { });
                uint cell4 = TestScan.Key(4, 0);

                // At 14.5, cell 4 is inside the first band and takes level 1.
                LoadTests.RunFramesUntil(() => SdkScene.Selection(renderer).GetValueOrDefault(cell4) == 1);
                Assert.Equal(1, SdkScene.Selection(renderer)[cell4]);

                // Moving back to x = 25 puts cell 4 exactly 15 away, the band edge, and it
                // switches to the coarser level 2.
                scene.Camera.transform.position = s_InCellTwo;
                LoadTests.RunFramesUntil(() => SdkScene.Selection(renderer).GetValueOrDefault(cell4) == 2);
                Assert.Equal(2, SdkScene.Selection(renderer)[cell4]);
            }
        }

        [Fact]
        public void CellKey_MapsToItsGridBox_XFromTheLowBitsYFromTheHighBits()
        {
            string meta = new TestScan().Splats(0, 2, 1, TestScan.Row(2, 1, 12, 1f)).Write();
            // cells 10 along x and 5 along y
            File.WriteAllText(meta, File.ReadAllText(meta).Replace("\"cellLengthY\":10", "\"cellLengthY\":5"));
            using (SdkScene scene = new SdkScene(s_InCellTwo, Vector3.right))
            {
                RensaVia.Renderer renderer = scene.NewRenderer();
                renderer.Load(meta, PlatformType.PC, () => { });

                Bounds box = renderer.Nodes.GetLevelNodes(1)[TestScan.Key(2, 1)].bounds;
                // Cell (2,1) spans x 20 to 30 with cells 10 wide, and y 5 to 10 with cells 5 high.
                Assert.Equal(new Vector3(20f, 5f, -203f), box.min);
                Assert.Equal(new Vector3(30f, 10f, 197f), box.max);
            }
        }

        [Fact]
        public void IndexRecordWithZeroSplats_GivesAnEmptyNodeThatAddsNothingToTheBuffers()
        {
            // Level 0 has only cell (0,0), and cell (1,0) exists only at level 1, so its level-0
            // node has 0 splats.
            string meta = new TestScan()
                .Splats(0, 0, 0, TestScan.Row(0, 0, 12, 1f))
                .Splats(1, 1, 0, TestScan.Row(1, 0, 11, 1f))
                .Write();
            using (SdkScene scene = new SdkScene(s_InCellTwo, Vector3.right))
            {
                RensaVia.Renderer renderer = scene.NewRenderer();
                int calls = 0;
                renderer.Load(meta, PlatformType.PC, () => calls++);
                LoadTests.RunFramesUntil(() => calls > 0);

                SplatRenderer empty = renderer.Nodes.GetLevelNodes(0)[TestScan.Key(1, 0)];
                Assert.Equal(0, empty.splatCount);
                Assert.Equal(1, calls);
                // Only cell (0,0)'s 12 splats are buffered, and the empty node adds none.
                Assert.Equal(12, SdkScene.Field<int>(renderer, "BufferCount"));
                Assert.Equal(0, FrameDriver.ExceptionCount);
            }
        }

        [Fact]
        public void ThePathIsNotAnLcc_OrIndexBinIsMissing_TheLoadSaysSoAndNeverCallsBack()
        {
            string meta = new TestScan().Splats(0, 0, 0, TestScan.Row(0, 0, 12, 1f)).Write();
            // The .txt copy is refused for its extension. Deleting index.bin beside the meta then
            // leaves the second renderer without an index.
            string text = Path.ChangeExtension(meta, ".txt");
            File.Copy(meta, text);
            File.Delete(Path.Combine(Path.GetDirectoryName(meta), "index.bin"));
            using (SdkScene scene = new SdkScene(s_InCellTwo, Vector3.right))
            using (StringWriter console = new StringWriter())
            {
                TextWriter stdout = System.Console.Out;
                // Console output is captured so the error messages can be checked, and the finally
                // block restores the original writer even if a load throws.
                System.Console.SetOut(console);
                int calls = 0;
                RensaVia.Renderer notLcc = scene.NewRenderer();
                RensaVia.Renderer noIndex = scene.NewRenderer();
                try
                {
                    notLcc.Load(text, PlatformType.PC, () => calls++);
                    noIndex.Load(meta, PlatformType.PC, () => calls++);
                    FrameDriver.Run(20);
                }
                finally
                {
                    System.Console.SetOut(stdout);
                }

                Assert.Contains("Only support .lcc or .ply file !", console.ToString());
                // The refused renderer is disabled and removed from the manager's list.
                Assert.False(notLcc.IsEnable);
                Assert.DoesNotContain(notLcc, scene.Manager.GetAllRenderers());
                Assert.Contains("Error reading index file", console.ToString());
                Assert.Empty(noIndex.Nodes.GetLevelNodes(0));
                // Neither failing load called back within the 20 frames.
                Assert.Equal(0, calls);
            }
        }
    }
}
