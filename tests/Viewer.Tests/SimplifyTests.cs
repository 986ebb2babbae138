using DordaTra;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Viewer.Tests.FloorPlan;

namespace Viewer.Tests
{
    /// <summary>The modeling tools' Simplify command on the walls of the AI floor plan, through ViewerHost's scene.</summary>
    [Collection(ViewerSession.Collection)]
    public class SimplifyTests
    {
        [Fact]
        public void Simplify_ClosesTheGapAndDropsTheDoubledWall_ASecondTimeChangesNothingAndLeavesNoUndoStep()
        {
            using var session = new ViewerSession();
            // a room with a 0.28 m gap at its south-west corner; its east wall found a second time 10 cm further east
            var room = new[] { "-5.8,-3 2,-3", "-6,-2.8 -6,3", "-6,3 2,3", "2,-3 2,3", "2,-3 2.1,-3", "2.1,-3 2.1,3" };
            WriteAI(session, new[] { Wall(-5.8f, -3f, 2f, -3f), Wall(2f, -3f, 2f, 3f), Wall(2f, 3f, -6f, 3f), Wall(-6f, 3f, -6f, -2.8f), Wall(2f, -3f, 2.1f, -3f), Wall(2.1f, -3f, 2.1f, 3f) });
            session.LoadScan();
            OpenCanvas(session, "m_wallPanel");
            Assert.Equal(room, Lines());
            var simplify = ViewerSession.Find<Button>("Canvas/ModelingTools/m_simplifyCommand/m_button");
            string Message() => ViewerSession.Find<Text>("Canvas/m_messageBox/m_tipContent").text;

            session.Click(simplify);
            // A new wall of about 0.28 m (√(0.2² + 0.2²)) closes the corner. The doubled east wall
            // and the 0.1 m stub leading to it are dropped.
            var simplified = new[] { "-5.8,-3 -6,-2.8", "-5.8,-3 2,-3", "-6,-2.8 -6,3", "-6,3 2,3", "2,-3 2,3" };
            Assert.Equal(simplified, Lines());
            Assert.Equal("Walls simplified", Message());

            session.Click(simplify);
            Assert.Equal(simplified, Lines());
            Assert.Equal("Nothing to simplify", Message());
            // A single undo restores the original room, so the second Simplify left no undo step.
            session.Click(ViewerSession.Find<Button>("Canvas/ModelingTools/m_undoCommand/m_button"));
            Assert.Equal(room, Lines());
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }
    }
}
