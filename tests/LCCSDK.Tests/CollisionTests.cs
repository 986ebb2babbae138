/*
 * Exercises the renderer's collision queries against a flat triangle wall: sphere push-out, sphere
 * and capsule overlap, behaviour without collision data, stopping and restarting the collision
 * mesh, and streaming of collision cells around a distant camera. Collision data arrives after
 * load, so each test first runs frames until a query succeeds and then takes its results. Each
 * test calls FrameDriver.Reset before asserting, so the reset happens even when an assertion
 * fails.
 */
using RensaVia;
using UnityEngine;
using Xunit;

namespace LCCSDK.Tests
{
    public class CollisionTests
    {
        // the wall of RaycastTests.Wall(0) at x = 8, seen from the camera at (2, 5, 0)
        private static readonly Ray RayAtWall = new Ray(new Vector3(2f, 5f, 0f), Vector3.right);

        [Fact]
        public void SphereIsPushedOutOfTheWall_CapsuleOverlapsOnlyWhenNearIt()
        {
            LCCManager manager = LoadTests.MakeScene();
            RensaVia.Renderer renderer = RaycastTests.LoadWallScene(manager, 0u);
            // The sphere query doubles as the readiness signal: once it overlaps, the wall's
            // collision mesh is loaded.
            LoadTests.RunFramesUntil(() => renderer.IntersectsSphere(new Sphere(new Vector3(7.5f, 3f, 1f), 1f)));

            // centre 0.5 in front of the wall, radius 1: out by 0.5 along the wall's normal
            bool collided = renderer.CollideSphere(new Sphere(new Vector3(7.5f, 3f, 1f), 1f), out Vector3 push);
            // Both capsules run from z 0 to 2 at y 3, inside the wall's y 1..9 and z -4..4. At x
            // 7.5 the axis is 0.5 from the wall at x 8, under the radius of 1; at x 5 it is 3
            // away.
            bool overlaps = renderer.IntersectsCapsule(new Capsule(new Vector3(7.5f, 3f, 0f), new Vector3(7.5f, 3f, 2f), 1f));
            bool apart = renderer.IntersectsCapsule(new Capsule(new Vector3(5f, 3f, 0f), new Vector3(5f, 3f, 2f), 1f));
            bool culled = renderer.CullSphere(new Sphere(new Vector3(7.5f, 3f, 1f), 1f));
            FrameDriver.Reset();

            Assert.True(collided);
            // Penetration is radius minus distance, 1 - 0.5 = 0.5, pointing back along -x, the
            // side the sphere's centre is on.
            Assert.True(Vector3.Distance(new Vector3(-0.5f, 0f, 0f), push) < 1e-4f, push.ToString());
            Assert.True(overlaps);
            Assert.False(apart);
            Assert.True(culled);
        }

        [Fact]
        public void WithoutCollisionFile_ColliderCannotBeEnabledAndSphereDoesNotCollide()
        {
            // There is no Triangles call, so this scan carries no collision data.
            string meta = new TestScan().Splats(0, 0, 0, TestScan.Row(0, 0, 12, 1f)).Write();
            RensaVia.Renderer renderer = RaycastTests.Load(LoadTests.MakeScene(), meta, new GameObject("Container").transform);

            bool enabled = renderer.SetColliderEnable(true);
            bool collided = renderer.CollideSphere(new Sphere(new Vector3(7.5f, 3f, 1f), 1f), out _);
            FrameDriver.Reset();

            Assert.False(enabled);
            Assert.False(collided);
        }

        [Fact]
        public void CollisionModeStopReleasesTheMesh_RestartReloadsIt()
        {
            LCCManager manager = LoadTests.MakeScene();
            RensaVia.Renderer renderer = RaycastTests.LoadWallScene(manager, 2u);
            LoadTests.RunFramesUntil(() => renderer.RaycastMesh(RayAtWall, out _, out _));

            bool stopped = renderer.SetCollisionMode(CollisionMode.Stop);
            // Stop takes effect at once: no frames run before this miss.
            bool hitWhenStopped = renderer.RaycastMesh(RayAtWall, out _, out _);
            bool restarted = renderer.SetCollisionMode(CollisionMode.Restart);
            // Restart reloads asynchronously, so frames are polled again until the wall is hit.
            LoadTests.RunFramesUntil(() => renderer.RaycastMesh(RayAtWall, out _, out _));
            bool hitAfterRestart = renderer.RaycastMesh(RayAtWall, out _, out _);
            FrameDriver.Reset();

            Assert.True(stopped);
            Assert.False(hitWhenStopped);
            Assert.True(restarted);
            Assert.True(hitAfterRestart);
        }

        [Fact]
        public void CameraFarFromTheOrigin_StreamsTheCellsAroundTheCamera()
        {
            string meta = new TestScan()
                .Splats(0, 0, 0, TestScan.Row(0, 0, 12, 1f)).Triangles(0, 0, RaycastTests.Wall(0))
                .Splats(0, 40, 0, TestScan.Row(40, 0, 12, 1f)).Triangles(40, 0, RaycastTests.Wall(40))
                .Write();
            LCCManager manager = LoadTests.MakeScene();
            // The camera is placed before Load, in cell 40 (x 400..410) and 2 in front of that
            // cell's wall at x 408.
            Camera.main.transform.position = new Vector3(402f, 5f, 0f);
            RensaVia.Renderer renderer = RaycastTests.Load(manager, meta, new GameObject("Container").transform);
            renderer.SetColliderEnable(true);
            Ray rayAtFarWall = new Ray(new Vector3(402f, 5f, 0f), Vector3.right);
            LoadTests.RunFramesUntil(() => renderer.RaycastMesh(rayAtFarWall, out _, out _));

            bool hitNearCamera = renderer.RaycastMesh(rayAtFarWall, out _, out _);
            // The origin wall is 400 away from the camera and is expected to be absent from the
            // streamed collision cells.
            bool hitNearOrigin = renderer.RaycastMesh(RayAtWall, out _, out _);
            FrameDriver.Reset();

            Assert.True(hitNearCamera);
            Assert.False(hitNearOrigin);
        }
    }
}
