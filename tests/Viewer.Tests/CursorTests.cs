using DordaTra;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Viewer.Tests
{
    /// <summary>
    /// The mouse cursor (CursorManager with the CursorResources asset: one texture and hotspot per EIcon), through
    /// ViewerHost's scene.
    /// </summary>
    [Collection(ViewerSession.Collection)]
    public class CursorTests
    {
        [Fact]
        public void AHoveredButtonShowsThePointer_ElseTheCursorOfTheModuleThatRegisteredOne_ElseTheNormalOne()
        {
            using var session = new ViewerSession();
            session.LoadScan();
            var scene = new Vector3(960f, 400f, 0f);
            FrameDriver.SetMousePosition(scene);
            session.Frames(1);
            Assert.Equal(("Normal", Vector2.zero), (Cursor.CurrentTexture.name, Cursor.CurrentHotspot));

            // Measure on; the mouse stays on its button
            var measure = ViewerSession.Find<Button>("Canvas/m_toolBar/MeasureCommand/m_button");
            session.Click(measure);
            // The click leaves the mouse over the button, and a hovered button's pointer wins over
            // any module's cursor.
            Assert.Equal(("Pointer", new Vector2(6f, 0f)), (Cursor.CurrentTexture.name, Cursor.CurrentHotspot));
            // measuring registers its cross over the scene
            FrameDriver.SetMousePosition(scene);
            session.Frames(1);
            // The move back onto the scene needs a frame before the cursor changes to measuring's
            // cross, whose hotspot is at its centre (16, 16).
            Assert.Equal(("Cross", new Vector2(16f, 16f)), (Cursor.CurrentTexture.name, Cursor.CurrentHotspot));

            // A second click turns Measure off, so nothing is registered and the normal cursor
            // comes back.
            session.Click(measure);
            FrameDriver.SetMousePosition(scene);
            session.Frames(1);
            Assert.Equal("Normal", Cursor.CurrentTexture.name);
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }
    }
}
