using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using DordaTra;
using UnityEngine;
using Xunit;

namespace Viewer.Tests
{
    /// <summary>
    /// The Revit model in the viewer: the view the add-in exports as OBJ is loaded over the scan, its elements sorted
    /// into the wall, door and window layers by the material names Revit sends; each element clips the scan in its box.
    /// </summary>
    [Collection(ViewerSession.Collection)]
    public class RevitBIMTests
    {
        /// <summary>
        /// Every element of the exported view becomes a child of the scan's container, gets a
        /// collider and a clipper, and lands in a colour layer chosen by its material name.
        /// </summary>
        [Fact]
        public void ExportedView_LoadsOverTheScanOnLayerBIM_LayersTakeVisibilityColourAndAlpha_ElementsClipTheScanInPerspective()
        {
            using var session = new ViewerSession();
            session.LoadScan();
            var view = ShowView(session, session.PluginData());

            Assert.Same(Main.LCCContainer, view.transform.parent);
            var parts = view.transform.GetComponentsInChildren<MeshRenderer>().ToDictionary(r => r.name);
            // The parts are keyed by the OBJ object names and sorted, so the order of the children
            // does not matter.
            Assert.Equal(new[] { "Door", "Wall", "Window" }, parts.Keys.OrderBy(k => k));
            Assert.All(parts.Values, r => Assert.True(r.GetComponent<MeshCollider>() != null && r.GetComponent<LCCBoxColiderCliper>() != null && r.gameObject.layer == 9));
            Color Colour(string part) => parts[part].sharedMaterials[0].GetColor("_BaseColor");
            // The layer colours replace the .mtl's Kd values: the wall is white, not 0.6 grey, and
            // the glass's d 0.3 does not show as alpha.
            Assert.Equal(new[] { Color.white, new Color(0.75f, 0.5f, 0f, 1f), new Color(0.7f, 0.1f, 0f, 1f) }, new[] { Colour("Wall"), Colour("Door"), Colour("Window") });
            // the wall lies where the scan's LCC-local (1..7, 2.9..3.1, 0..3) is shown
            var wall = parts["Wall"].GetComponent<MeshCollider>().bounds;
            // The mapping is world = (-x, z, -y). The LCC centre (4, 3, 1.5) becomes (-4, 1.5,
            // -3).
            Views.Near(new Vector3(-4f, 1.5f, -3f), wall.center);
            // The LCC size (6, 0.2, 3) swaps its last two axes to (6, 3, 0.2).
            Views.Near(new Vector3(6f, 3f, 0.2f), wall.size);
            var boxes = Views.ClipBoxes();
            // There is one clip box per element.
            Assert.Equal(3, boxes.Length);
            // No order of the boxes is assumed; each element only has to match one of them.
            Assert.All(parts.Values, r => Assert.Contains(boxes, box => Fits(box, r.GetComponent<MeshCollider>().bounds)));

            RevitBIMManager.SetBIMVisible(EBIMLayerType.Door, false);
            RevitBIMManager.SetBIMColor(EBIMLayerType.Wall, Color.red);
            RevitBIMManager.BIMAlpha = 0.5f;
            session.Frames(2);
            Assert.False(parts["Door"].gameObject.activeSelf);
            Assert.Equal(new Color(1f, 0f, 0f, 0.5f), Colour("Wall"));
            // Alpha applies to every layer, not only the recoloured one; the window keeps its own
            // RGB.
            Assert.Equal(new Color(0.7f, 0.1f, 0f, 0.5f), Colour("Window"));
            // The hidden door stops clipping, so three boxes become two.
            Assert.Equal(2, Views.ClipBoxes().Length);
            // the multi views show the scan whole
            UIPanel.GetPanel<UIEditingCanvas>().SetViewMode(ECameraType.TopCameraOrth);
            session.Frames(1);
            Assert.Empty(Views.ClipBoxes());
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }

        [Fact]
        public void ExportedViewThatDoesNotExist_TakesTheShownModelAway()
        {
            using var session = new ViewerSession();
            session.LoadScan();
            var view = ShowView(session, session.PluginData());

            var data = session.PluginData();
            // Nothing is written at this path, so it names a view that does not exist.
            data.ExportedViewPath = Path.Combine(session.Folder, "view.temp.2.obj");
            session.AddIn.Send(data);
            // The destroyed root compares equal to null under Unity's object equality.
            Assert.True(session.RunUntil(() => view == null));
            session.Frames(1);
            Assert.Empty(Views.ClipBoxes());
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }

        [Fact]
        public void ExportedViewThatFailsToLoad_DoesNotBlockTheNextView()
        {
            using var session = new ViewerSession();
            session.LoadScan();
            var data = session.PluginData();
            data.ExportedViewPath = Path.Combine(session.Folder, "view.temp.0.obj");
            // A vertex with only two coordinates makes the file fail to load.
            File.WriteAllText(data.ExportedViewPath, "v 1 2\n");
            session.AddIn.Send(data);
            // The log line shows the load was tried before the next view is sent.
            Assert.True(session.RunUntil(() => session.Log.Contains("load view:" + data.ExportedViewPath)), session.Log);
            session.Frames(2);

            var view = ShowView(session, session.PluginData());
            Assert.Same(Main.LCCContainer, view.transform.parent);
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }

        /// <summary>
        /// The add-in's exported view: an OBJ (with its .mtl) of a wall with a door and a window in it, in Revit's
        /// coordinates (those of the scan, metres), and the material names of its walls, doors and windows; the data is
        /// sent and frames run until the model is shown. Returns the model's root.
        /// </summary>
        internal static GameObject ShowView(ViewerSession session, RevitPluginData data)
        {
            string obj = Path.Combine(session.Folder, "view.temp.1.obj");
            // The .mtl takes the OBJ's name so that it matches the mtllib line that follows.
            File.WriteAllText(Path.ChangeExtension(obj, ".mtl"), "newmtl Concrete_Wall\nKd 0.6 0.6 0.6\nnewmtl Door_Panel\nKd 0.5 0.3 0.1\nnewmtl Glass\nKd 0.7 0.9 1\nd 0.3\n");
            // OBJ vertex indices count from 1 across the whole file, so each 8-vertex box starts 8
            // after the one before: 0, 8, 16.
            File.WriteAllText(obj, "mtllib view.temp.1.mtl\n" + Box("Wall", "Concrete_Wall", 0, new Vector3(1f, 2.9f, 0f), new Vector3(7f, 3.1f, 3f))
                + Box("Door", "Door_Panel", 8, new Vector3(2f, 2.85f, 0f), new Vector3(3f, 3.15f, 2f)) + Box("Window", "Glass", 16, new Vector3(4f, 2.85f, 1f), new Vector3(5.2f, 3.15f, 2.2f)));
            data.ExportedViewPath = obj;
            // Revit's names have spaces where the .mtl has underscores; the elements are still
            // sorted into their layers.
            data.CurrentWalls = new List<string> { "Concrete Wall" };
            data.CurrentDoors = new List<string> { "Door Panel" };
            data.CurrentWindows = new List<string> { "Glass" };
            session.AddIn.Send(data);
            // Three clippers means all three elements have been shown.
            Assert.True(session.RunUntil(() => Main.LCCContainer.GetComponentsInChildren<LCCBoxColiderCliper>().Length == 3), session.Log);
            session.Frames(1);
            // Any clipper's parent is the view's root.
            return Main.LCCContainer.GetComponentsInChildren<LCCBoxColiderCliper>()[0].transform.parent.gameObject;
        }

        // an OBJ object: a box between two corners, its vertices numbered from first + 1
        static string Box(string name, string material, int first, Vector3 min, Vector3 max)
        {
            var text = new StringBuilder($"o {name}\nusemtl {material}\n");
            for (int i = 0; i < 8; i++)
            {
                // Bit 0 of i picks x, bit 1 picks y and bit 2 picks z. For example, i = 5 gives
                // (max.x, min.y, max.z), which is vertex first + 6.
                var corner = new[] { (i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z };
                // The invariant culture keeps a decimal point that the OBJ reader can parse.
                text.Append("v " + string.Join(" ", corner.Select(c => c.ToString(CultureInfo.InvariantCulture))) + "\n");
            }
            // These are quads over the box's own vertices 1..8. "1 2 4 3" has bit 2 clear on every
            // vertex, so it is the min-z face.
            foreach (var face in new[] { "1 2 4 3", "5 6 8 7", "1 2 6 5", "3 4 8 7", "1 3 7 5", "2 4 8 6" })
            {
                text.Append("f " + string.Join(" ", face.Split(' ').Select(v => int.Parse(v) + first)) + "\n");
            }
            return text.ToString();
        }

        // the clip box is the element's box: its corners inside, a little beyond them outside
        static bool Fits(Matrix4x4 box, Bounds bounds)
        {
            // Both corners must fall inside the box, while points 5 cm beyond each corner on every
            // axis must fall outside it.
            return Views.Inside(box, bounds.min) && Views.Inside(box, bounds.max) && !Views.Inside(box, bounds.max + Vector3.one * 0.05f) && !Views.Inside(box, bounds.min - Vector3.one * 0.05f);
        }
    }
}
