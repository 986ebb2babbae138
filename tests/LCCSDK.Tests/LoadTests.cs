/*
 * Holds the scene setup and frame polling that the other test classes share. It also checks that a
 * PC load of a two-level scan calls back once and fills level 0 with exactly the splats written
 * for it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using RensaVia;
using UnityEngine;
using Xunit;

namespace LCCSDK.Tests
{
    public class LoadTests
    {
        // A scene as the viewer holds it: a camera tagged MainCamera and a GameObject with LCCManager.
        internal static LCCManager MakeScene()
        {
            // The reset comes before any object of the new scene is made.
            FrameDriver.Reset();
            GameObject camera = new GameObject("Main Camera");
            // Camera.main finds the camera through this tag.
            camera.tag = "MainCamera";
            camera.AddComponent<Camera>();
            // Tests that need another view move Camera.main after this call.
            camera.transform.position = new Vector3(5f, -20f, 2f);
            return new GameObject("LCC").AddComponent<LCCManager>();
        }

        // Runs frames until the condition holds (the SDK loads on worker threads), at most about 5 s.
        internal static void RunFramesUntil(System.Func<bool> condition)
        {
            // 500 rounds of one frame plus 10 ms each; on timeout it returns without failing.
            for (int i = 0; i < 500 && !condition(); i++)
            {
                FrameDriver.Step();
                Thread.Sleep(10);
            }
        }

        [Fact]
        public void LoadOnPc_FiresCallbackOnceAndLevelZeroHoldsTheWrittenSplats()
        {
            string meta = new TestScan()
                .Splats(0, 0, 0, TestScan.Row(0, 0, 12, 1f))
                .Splats(0, 1, 0, TestScan.Row(1, 0, 20, 1f))
                .Splats(1, 0, 0, TestScan.Row(0, 0, 3, 1f))
                .Splats(1, 1, 0, TestScan.Row(1, 0, 5, 1f))
                .Write();
            LCCManager manager = MakeScene();
            RensaVia.Renderer renderer = manager.GetRender(new GameObject("Container").transform);

            int calls = 0;
            renderer.Load(meta, PlatformType.PC, () => calls++);
            RunFramesUntil(() => calls > 0);
            // Ten more frames after the first callback let a repeated callback show up in the
            // count.
            FrameDriver.Run(10);

            Assert.Equal(1, calls);
            Dictionary<uint, SplatRenderer> level0 = renderer.Nodes.GetLevelNodes(0);
            Assert.Equal(new Dictionary<uint, int> { { TestScan.Key(0, 0), 12 }, { TestScan.Key(1, 0), 20 } },
                         level0.ToDictionary(p => p.Key, p => p.Value.splatCount));
            // Raw data takes 32 bytes per splat: the 12 splats of cell (0,0) hold 384 bytes.
            Assert.All(level0.Values, node => Assert.Equal(node.splatCount * 32, node.rawSplatData.Length));
        }
    }
}
