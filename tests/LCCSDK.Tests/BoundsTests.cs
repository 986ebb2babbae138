/*
 * Checks that a renderer reports its scan's bounding box in world space, and that the environment
 * node is ordered by camera distance at load and costs one draw per frame while it is enabled.
 * Each test places the camera through SdkScene, writes a scan with TestScan, loads it on PC and
 * inspects the renderer. DrawCallsOfOneFrame and AssertNear are the shared measuring helpers.
 */
using RensaVia;
using UnityEngine;
using Xunit;

namespace LCCSDK.Tests
{
    /// <summary>The scan's box in world space, and the environment (sky) node.</summary>
    public class BoundsTests
    {
        [Fact]
        public void GetBounds_IsTheScansBoxInWorldSpace_ThroughTheViewersContainer()
        {
            string meta = new TestScan().Splats(0, 1, 0, TestScan.Row(1, 0, 12, 1f)).Write();
            using (SdkScene scene = new SdkScene(new Vector3(5f, 5f, 2f), Vector3.right))
            {
                // as the viewer builds it: the container mirrored in x under a root turned -90 degrees about x
                Transform root = new GameObject("Revit Root").transform;
                Transform container = new GameObject("LCCContainer").transform;
                container.localScale = new Vector3(-1f, 1f, 1f);
                // Parenting with worldPositionStays false keeps the container's local mirror as it
                // is; the root is rotated only afterwards, so the container inherits the turn.
                container.SetParent(root, false);
                root.Rotate(Vector3.right, -90f);
                RensaVia.Renderer renderer = scene.Manager.GetRender(container);
                renderer.Load(meta, PlatformType.PC, () => { });

                // No frames run between Load and this call, so the bounds must already be set when
                // Load returns.
                renderer.GetBounds(out Vector3 max, out Vector3 min);

                // local box (0, 0, 0)..(20, 10, 2): world (x, y, z) = (-x, z, -y)
                AssertNear(new Vector3(-20f, 0f, -10f), min);
                // Corner (20, 10, 2) maps to (-20, 2, -10) and (0, 0, 0) stays put; the per-axis
                // minimum and maximum of the mapped corners give these two vectors.
                AssertNear(new Vector3(0f, 2f, 0f), max);
            }
        }

        [Fact]
        public void Environment_IsSortedOnTheCpuAtLoad_AndDrawnWhileSetEnvironmentIsOn()
        {
            string meta = new TestScan()
                .Splats(0, 0, 0, TestScan.Row(0, 0, 12, 1f))
                .Environment(new Vector3(0f, 0f, 50f), new Vector3(0f, 0f, 10f), new Vector3(0f, 0f, 30f))
                .Write();
            using (SdkScene scene = new SdkScene(Vector3.zero, Vector3.right))
            {
                RensaVia.Renderer renderer = scene.NewRenderer();
                int calls = 0;
                renderer.Load(meta, PlatformType.PC, () => calls++);
                // With the camera at the origin, the environment points lie 50, 10 and 30 away, so
                // their indices sorted by distance are 1, 2, 0.
                LoadTests.RunFramesUntil(() => calls > 0);

                // nearest to the camera first
                Assert.Equal(new uint[] { 1, 2, 0 }, SdkScene.Field<GraphicsBuffer>(renderer, "SplatRotationBuffer").Data);
                renderer.SetEnvironment(true);
                int withEnvironment = DrawCallsOfOneFrame();
                renderer.SetEnvironment(false);
                // Switching the environment off removes exactly one draw call from the frame.
                Assert.Equal(withEnvironment - 1, DrawCallsOfOneFrame());
            }
        }

        private static int DrawCallsOfOneFrame()
        {
            // The draw counter is global, so the draws of one step are its difference across that
            // step.
            int before = Graphics.RenderPrimitivesCount;
            FrameDriver.Step();
            return Graphics.RenderPrimitivesCount - before;
        }

        private static void AssertNear(Vector3 expected, Vector3 actual)
        {
            Assert.True(Vector3.Distance(expected, actual) < 1e-4f, $"expected {expected}, got {actual}");
        }
    }
}
