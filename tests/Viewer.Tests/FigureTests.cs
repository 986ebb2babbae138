/*
 * Edits the AI floor plan with the mouse in the top view. Each test writes walls and boxes through
 * FloorPlan, opens a panel's canvas, and moves the mouse to pixels from FloorPlan.Pixel. It then
 * reads the figure back with Lines and Describe. Points snap and merge, lines and doors and
 * windows move and resize, the context menu inserts and deletes points, and the Delete key removes
 * the selection. Each edit is checked as a single undo step by undoing back to the starting
 * figure.
 */
using System.Linq;
using DordaTra;
using DordaTra.SimpleDrawer;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Viewer.Tests.FloorPlan;

namespace Viewer.Tests
{
    /// <summary>
    /// Drawing the AI floor plan in the top view of the editing canvas with the mouse, through ViewerHost's scene: the
    /// walls (points and lines) after the walls panel's Canvas button, the doors and windows after theirs.
    /// </summary>
    [Collection(ViewerSession.Collection)]
    public class FigureTests
    {
        /// <summary>
        /// Resolves the button of a modeling tools command, used here for undo and redo.
        /// </summary>
        static Button Tool(string name) => ViewerSession.Find<Button>("Canvas/ModelingTools/" + name + "/m_button");

        /// <summary>
        /// Delete is held for one frame and released in the next, so the press and the release fall
        /// in separate frames.
        /// </summary>
        static void PressDelete(ViewerSession session)
        {
            FrameDriver.PressKey(KeyCode.Delete);
            session.Frames(1);
            FrameDriver.ReleaseKey(KeyCode.Delete);
            session.Frames(1);
        }

        [Fact]
        public void Points_HoverSelectAndDrag_SnapToTheAxis_ADropOnAnotherMerges_DeleteDissolves_EachChangeOneUndoStep()
        {
            using var session = new ViewerSession();
            // walls A(-4,-2) B(0,-2) C(0,2) D(-4,2) E(-4,-1.6): a room open between E and A
            WriteAI(session, new[] { Wall(-4f, -2f, 0f, -2f), Wall(0f, -2f, 0f, 2f), Wall(0f, 2f, -4f, 2f), Wall(-4f, 2f, -4f, -1.6f) });
            session.LoadScan();
            OpenCanvas(session, "m_wallPanel");
            // The figure before any edit, which the final undos must restore.
            var start = Lines();

            FrameDriver.SetMousePosition(Pixel(0f, -2f));
            session.Frames(1);
            // Hovering over B makes the point at (0, -2) the current hover and switches the cursor
            // to the pointer texture.
            Views.Near(new Vector3(0f, 0f, -2f), Assert.IsType<Point>(UIEditingCanvas.Figure.CurrentHover).Position);
            Assert.Equal("Pointer", Cursor.CurrentTexture.name);

            // C dragged 1.3 degrees off the line BC: it stays on BC's axis
            Drag(session, Pixel(0f, 2f), Pixel(0.1f, 2.5f));
            // C ends at (0, 2.5), not at (0.1, 2.5): 0.1 m off the axis over the 4.5 m run from B
            // is pulled back onto x 0.
            Assert.Equal(new[] { "-4,-1.6 -4,2", "-4,-2 0,-2", "-4,2 0,2.5", "0,-2 0,2.5" }, Lines());
            // E dropped beside A becomes A: the room is closed
            Drag(session, Pixel(-4f, -1.6f), Pixel(-4.05f, -1.95f));
            var closed = new[] { "-4,-2 -4,2", "-4,-2 0,-2", "-4,2 0,2.5", "0,-2 0,2.5" };
            // Dropped 5 cm from A, E merged into it, so the west wall now starts at -4,-2.
            Assert.Equal(closed, Lines());
            // Undo brings E back to -1.6 and redo merges it again, so the merge is one step.
            session.Click(Tool("m_undoCommand"));
            Assert.Equal(new[] { "-4,-1.6 -4,2", "-4,-2 0,-2", "-4,2 0,2.5", "0,-2 0,2.5" }, Lines());
            session.Click(Tool("m_redoCommand"));
            Assert.Equal(closed, Lines());

            // B selected and deleted: its two walls become one
            session.ClickAt(Pixel(0f, -2f));
            Assert.IsType<Point>(UIEditingCanvas.Figure.CurrentSelected);
            PressDelete(session);
            // With B gone, A and C are joined by the diagonal from -4,-2 to 0,2.5.
            Assert.Equal(new[] { "-4,-2 -4,2", "-4,-2 0,2.5", "-4,2 0,2.5" }, Lines());

            // Three edits were made (C's drag, E's merge, B's deletion), so three undos reach the
            // start and leave undo disabled.
            for (int i = 0; i < 3; i++)
            {
                session.Click(Tool("m_undoCommand"));
            }
            Assert.Equal(start, Lines());
            Assert.False(Tool("m_undoCommand").interactable);
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }

        [Fact]
        public void ALineDragMovesItsEnds_TheContextMenuInsertsAPointOnALine_AndDeletesAPoint_EachChangeOneUndoStep()
        {
            using var session = new ViewerSession();
            WriteAI(session, new[] { Wall(-4f, -2f, 0f, -2f), Wall(0f, -2f, 0f, 2f) });
            session.LoadScan();
            OpenCanvas(session, "m_wallPanel");

            // Dragging the middle of AB by 0.5 m moves both its ends, and BC's end at B moves with
            // it.
            Drag(session, Pixel(-2f, -2f), Pixel(-2f, -1.5f));
            Assert.Equal(new[] { "-4,-1.5 0,-1.5", "0,-1.5 0,2" }, Lines());

            var menu = RightClick(session, Pixel(0f, 0f));
            // On a line the menu offers Insert Point and Delete but no side view.
            Assert.Equal((true, true, false, true), (menu.Visible, menu.InsertPointButton.gameObject.activeSelf, menu.SideViewButton.gameObject.activeSelf, menu.DeleteButton.gameObject.activeSelf));
            session.Click(menu.InsertPointButton);
            Assert.False(menu.Visible);
            // The point is inserted where the right click hit, at (0, 0), splitting the wall in
            // two.
            Assert.Equal(new[] { "-4,-1.5 0,-1.5", "0,-1.5 0,0", "0,0 0,2" }, Lines());

            // a corner deleted: its two walls become one
            session.Click(RightClick(session, Pixel(0f, -1.5f)).DeleteButton);
            // The corner at (0,-1.5) removed, -4,-1.5 is joined straight to 0,0.
            Assert.Equal(new[] { "-4,-1.5 0,0", "0,0 0,2" }, Lines());

            // The line drag, the insertion and the deletion are three steps; three undos give back
            // the walls as written.
            for (int i = 0; i < 3; i++)
            {
                session.Click(Tool("m_undoCommand"));
            }
            Assert.Equal(new[] { "-4,-2 0,-2", "0,-2 0,2" }, Lines());
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }

        [Fact]
        public void DoorsAndWindows_ABodyDragMovesIt_AnEndDragResizesIt_DeleteRemovesIt_UndoRestores()
        {
            using var session = new ViewerSession();
            WriteAI(session, new[] { Wall(-4f, -3f, 2f, -3f), Wall(2f, 3f, -4f, 3f) },
                Box("door", -2f, 1.05f, -3f, 0.9f, 0.2f, 2.1f), Box("window", 0.5f, 1.5f, 3f, 1.2f, 0.2f, 1f));
            session.LoadScan();
            OpenCanvas(session, "m_doorPanel");

            FrameDriver.SetMousePosition(Pixel(-2f, -3f));
            session.Frames(1);
            // The pointer over the door's centre makes the door the hover.
            Assert.IsType<Door>(UIEditingCanvas.Figure.CurrentHover);
            // Moving the body from x -2 to -1 puts the 0.9 m door at -1.45 to -0.55.
            Drag(session, Pixel(-2f, -3f), Pixel(-1f, -3f));
            // its right end (15 cm handle) taken to x -0.25
            Drag(session, Pixel(-0.6f, -3f), Pixel(-0.25f, -3f));
            // The grab at -0.6 falls within the handle at the right end, -0.55. That end goes to
            // the drop point -0.25, not 0.35 m past its old place, while the left end stays at
            // -1.45. The door is now 1.2 wide with its centre at -0.85.
            Assert.Equal("-0.85,-3 1.05 1.2 2.1", Describe(UIEditingCanvas.Figure.GetAllDoors()[0]));
            session.Click(Tool("m_undoCommand"));
            // One undo reverts only the resize; the move stays.
            Assert.Equal("-1,-3 1.05 0.9 2.1", Describe(UIEditingCanvas.Figure.GetAllDoors()[0]));

            // Cancel leaves the door canvas before the window panel's canvas opens.
            session.Click(ViewerSession.Find<Button>("Canvas/ModelingTools/m_drawingStateCommands/CancelCommand"));
            OpenCanvas(session, "m_windowPanel");
            // its left end taken to x -0.4, then it is deleted
            Drag(session, Pixel(-0.05f, 3f), Pixel(-0.4f, 3f));
            // The window spanned -0.1 to 1.1. Its left end taken to -0.4 gives -0.4 to 1.1: width
            // 1.5, centre 0.35.
            Assert.Equal("0.35,3 1.5 1.5 1", Describe(UIEditingCanvas.Figure.GetAllWindows()[0]));
            // A click on the body at x 0.5 selects the window for Delete.
            session.ClickAt(Pixel(0.5f, 3f));
            PressDelete(session);
            Assert.Empty(UIEditingCanvas.Figure.GetAllWindows());
            session.Click(Tool("m_undoCommand"));
            // Undo restores the resized window rather than the original one.
            Assert.Equal("0.35,3 1.5 1.5 1", Describe(UIEditingCanvas.Figure.GetAllWindows()[0]));
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }
    }
}
