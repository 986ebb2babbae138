using RensaVia;
using UnityEngine;
using Xunit;

namespace LCCSDK.Tests
{
    public class RaycastTests
    {
        // A wall across cell (cellX, 0) at x = cellX * 10 + 8: y 1..9, z -4..4, two triangles (A B C, A C D).
        internal static Vector3[] Wall(int cellX)
        {
            float x = cellX * TestScan.CellSize + 8f;
            Vector3 a = new Vector3(x, 1f, -4f), b = new Vector3(x, 9f, -4f), c = new Vector3(x, 9f, 4f), d = new Vector3(x, 1f, 4f);
            return new[] { a, b, c, a, c, d };
        }

        // Loads the scan on PC into the container and runs frames until the load callback has fired.
        internal static RensaVia.Renderer Load(LCCManager manager, string meta, Transform container)
        {
            RensaVia.Renderer renderer = manager.GetRender(container);
            bool loaded = false;
            renderer.Load(meta, PlatformType.PC, () => loaded = true);
            LoadTests.RunFramesUntil(() => loaded);
            return renderer;
        }

        // The viewer's scene: the scan in cell (0, 0) with a wall, the camera at (2, 5, 0) facing it, colliders on.
        internal static RensaVia.Renderer LoadWallScene(LCCManager manager, uint collisionVersion)
        {
            string meta = new TestScan().Splats(0, 0, 0, TestScan.Row(0, 0, 12, 1f))
                .Triangles(0, 0, Wall(0)).CollisionVersion(collisionVersion).Write();
            Camera.main.transform.position = new Vector3(2f, 5f, 0f);
            Camera.main.transform.LookAt(new Vector3(8f, 5f, 0f));
            RensaVia.Renderer renderer = Load(manager, meta, new GameObject("Container").transform);
            Assert.True(renderer.SetColliderEnable(true));
            return renderer;
        }

        [Fact]
        public void RaycastSplats_HitGivesTheSplatInWorldThroughTheContainer_MissGivesFalse()
        {
            Vector3[] row = TestScan.Row(0, 0, 12, 1f);
            string meta = new TestScan().Splats(0, 0, 0, row).Write();
            LCCManager manager = LoadTests.MakeScene();
            // the viewer's container: mirrored x, scan z up to Unity y up, moved
            Transform container = new GameObject("Container").transform;
            container.position = new Vector3(100f, 0f, 0f);
            container.rotation = Quaternion.AngleAxis(-90f, Vector3.right);
            container.localScale = new Vector3(-1f, 1f, 1f);
            Load(manager, meta, container);
            Vector3 splat = container.localToWorldMatrix.MultiplyPoint(row[3]);

            bool hit = manager.Raycast(new Ray(splat + Vector3.up * 5f, Vector3.down), out HitResult result, 70f);
            bool miss = manager.Raycast(new Ray(splat + Vector3.up * 5f + Vector3.forward * 2f, Vector3.down), out _, 70f);
            FrameDriver.Reset();

            Assert.True(hit);
            Assert.True(Vector3.Distance(splat, result.hitPos) < 1e-3f, result.hitPos.ToString());
            Assert.False(miss);
        }

        [Theory]
        [InlineData(0u)] // the SDK builds the cell's BVH
        [InlineData(2u)] // the file carries the cell's BVH
        public void RaycastMesh_HitsTheWallAtItsDistance_MissesAwayFromIt(uint collisionVersion)
        {
            LCCManager manager = LoadTests.MakeScene();
            RensaVia.Renderer renderer = LoadWallScene(manager, collisionVersion);
            Vector3 screenCentre = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
            Vector3 rayStart = Camera.main.ScreenPointToRay(screenCentre).origin; // on the near plane, just in front of (2, 5, 0)
            HitResult result = default;
            LoadTests.RunFramesUntil(() => manager.RaycastMesh(screenCentre, out result));
            bool miss = renderer.RaycastMesh(new Ray(new Vector3(2f, 5f, 0f), Vector3.left), out _, out _);
            int exceptions = FrameDriver.ExceptionCount;
            FrameDriver.Reset();

            Assert.True(result.isHit);
            Assert.Equal(8f - rayStart.x, result.dist2Origin, 3);
            Assert.True(Vector3.Distance(new Vector3(8f, 5f, 0f), result.hitPos) < 1e-3f, result.hitPos.ToString());
            Assert.False(miss);
            Assert.Equal(0, exceptions);
        }
    }
}
