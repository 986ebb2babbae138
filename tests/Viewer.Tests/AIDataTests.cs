using System.Linq;
using DordaTra;
using DordaTra.AIInteract;
using UnityEngine;
using Xunit;
using static Viewer.Tests.FloorPlan;

namespace Viewer.Tests
{
    /// <summary>The AI data read beside the scan the add-in names, through ViewerHost's scene.</summary>
    [Collection(ViewerSession.Collection)]
    public class AIDataTests
    {
        [Fact]
        public void LoadingAScan_ReadsItsAIFolder_HeightsLevelsWallsAndBoxesByCategory()
        {
            using var session = new ViewerSession();
            // Box labels map to categories regardless of case ("door", "Window"); "desk" becomes
            // Table and an unknown label becomes Others. HoverableInstance.All lists the levels,
            // then the walls, then the boxes in the order written.
            WriteAI(session, new[] { Wall(-4f, -3f, 2f, -3f), Wall(2f, -3f, 2f, 3f) },
                Box("door", -1f, 1.05f, -3f, 0.9f, 0.2f, 2.1f), Box("Window", 0.5f, 1.5f, 3f, 1.2f, 0.2f, 1f),
                Box("chair", 0f, 0.5f, 0f, 0.5f, 0.5f, 1f), Box("desk", 1f, 0.4f, 0f, 1f, 0.6f, 0.8f), Box("plant", -2f, 0.5f, 1f, 0.4f, 0.4f, 1f));
            // the ground at 0.5 m, the ceiling at 3.2 m
            session.WriteAIFile("limit_z.json", "{\"z_ground\":0.5,\"z_ceiling\":3.2}");
            session.LoadScan();

            Assert.True(AIInteractManager.AIDataValid);
            Assert.Equal((0.5f, 3.2f), (AIInteractManager.HeightInfo.Ground, AIInteractManager.HeightInfo.Ceiling));
            var all = HoverableInstance.All;
            Assert.Equal(new[] { "Level", "Level", "Wall", "Wall", "Door", "Window", "Chair", "Table", "Others" }, all.Select(i => i.Category.ToString()));
            Assert.Equal(new[] { ("Label_Ground", 0.5f), ("Label_Ceiling", 3.2f) }, all.OfType<LevelInstance>().Select(l => (l.GetName(), l.Height)));
            // the walls stand from the ground to the ceiling on the viewer's floor
            var wall = (WallInstance)all[2];
            // A plan point (x, y) becomes the viewer's (x, ground, y).
            Views.Near(new Vector3(-4f, 0.5f, -3f), wall.Start);
            Views.Near(new Vector3(2f, 0.5f, -3f), wall.End);
            // The centre height is halfway between ground and ceiling: (0.5 + 3.2) / 2 = 1.85.
            Views.Near(new Vector3(-1f, 1.85f, -3f), wall.Center);
            // the door's box in the world: 0.9 m wide along x, 0.2 m deep, from the floor up to 2.1 m
            Views.Near(new Vector3(-1f, 1.05f, -3f), all[4].Bounds.center);
            // Box sizes (0.9, 0.2, 2.1) come out as (0.9, 2.1, 0.2): the third size is the height
            // on y, the second the depth on z.
            Views.Near(new Vector3(0.9f, 2.1f, 0.2f), all[4].Bounds.size);
            // Exceptions inside frames are counted, not thrown, so each test checks the count.
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }
    }
}
