// Stand-in for Autodesk Revit API (Autodesk.Revit.DB export and import): custom export contexts, OBJ export and import options.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Autodesk.Revit.DB
{
    public enum RenderNodeAction
    {
        Proceed,
        Skip,
    }

    public enum ExportUnit
    {
        Default,
        Meter,
    }

    public enum ImportPlacement
    {
        Origin,
    }

    public class BIMExportOptions
    {
        public ElementId ViewId { get; set; } = ElementId.InvalidElementId;
    }

    public class OBJExportOptions : BIMExportOptions
    {
        public ExportUnit TargetUnit { get; set; }
    }

    public class OBJImportOptions
    {
        public ImportPlacement Placement { get; set; }
        public XYZ ReferencePoint { get; set; }
    }

    public class CameraInfo
    {
        internal CameraInfo(bool isPerspective, double horizontalExtent, double verticalExtent, double targetDistance)
        {
            IsPerspective = isPerspective;
            HorizontalExtent = horizontalExtent;
            VerticalExtent = verticalExtent;
            TargetDistance = targetDistance;
        }

        public bool IsPerspective { get; }
        public double HorizontalExtent { get; }
        public double VerticalExtent { get; }
        public double TargetDistance { get; }
    }

    public class ViewNode
    {
        private readonly View m_view;

        internal ViewNode(View view)
        {
            m_view = view;
        }

        public ElementId ViewId => m_view.Id;

        // the view's outline as the camera's extents; a 3D view only
        public CameraInfo GetCameraInfo()
        {
            if (!(m_view is View3D view3D))
            {
                return null;
            }
            // TargetDistance is fixed at 1 here, while Revit reports the distance from the eye to
            // the target plane.
            return new CameraInfo(view3D.IsPerspective, view3D.Outline.Max.U - view3D.Outline.Min.U, view3D.Outline.Max.V - view3D.Outline.Min.V, 1);
        }
    }

    public class FaceNode
    {
    }

    public class InstanceNode
    {
    }

    public class LightNode
    {
    }

    public class LinkNode
    {
    }

    public class MaterialNode
    {
    }

    public class PolymeshTopology
    {
    }

    public class RPCNode
    {
    }

    public interface IExportContext
    {
        bool Start();
        void Finish();
        bool IsCanceled();
        RenderNodeAction OnViewBegin(ViewNode node);
        void OnViewEnd(ElementId elementId);
        RenderNodeAction OnElementBegin(ElementId elementId);
        void OnElementEnd(ElementId elementId);
        RenderNodeAction OnInstanceBegin(InstanceNode node);
        void OnInstanceEnd(InstanceNode node);
        RenderNodeAction OnLinkBegin(LinkNode node);
        void OnLinkEnd(LinkNode node);
        RenderNodeAction OnFaceBegin(FaceNode node);
        void OnFaceEnd(FaceNode node);
        void OnRPC(RPCNode node);
        void OnLight(LightNode node);
        void OnMaterial(MaterialNode node);
        void OnPolymesh(PolymeshTopology node);
    }

    // walks a view for an export context: start, the view, finish
    public class CustomExporter
    {
        private readonly IExportContext m_context;

        public CustomExporter(Document document, IExportContext context)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }
            m_context = context ?? throw new ArgumentNullException(nameof(context));
        }

        /// <summary>
        /// Neither this flag nor ShouldStopOnError changes what Export does here. Revit's exporter
        /// uses them to decide whether geometry is sent to the context and whether an error in a
        /// callback ends the export.
        /// </summary>
        public bool IncludeGeometricObjects { get; set; } = true;
        public bool ShouldStopOnError { get; set; } = true;

        public void Export(View view)
        {
            if (!m_context.Start())
            {
                return;
            }
            // the stand-in's elements carry no render geometry to walk inside the view
            m_context.OnViewBegin(new ViewNode(view));
            m_context.OnViewEnd(view.Id);
            m_context.Finish();
        }
    }

    // Document.Export to OBJ: the walls not hidden in the exported view as boxes (location line, width, height above
    // their level), each with its first material, in Revit's own axes (x y z, Z up)
    internal static class ObjExport
    {
        internal static void Write(Document document, string basePath, OBJExportOptions options)
        {
            var view = options == null ? null : document.GetElement(options.ViewId) as View;
            double scale = options?.TargetUnit == ExportUnit.Meter ? 0.3048 : 1;
            var obj = new StringBuilder("mtllib " + Path.GetFileName(basePath) + ".mtl\n");
            var materials = new Dictionary<string, Material>();
            int vertexCount = 0;
            foreach (Wall wall in document.Elements.OfType<Wall>())
            {
                BoundingBoxXYZ box = wall.get_BoundingBox(view);
                if (box == null || (view != null && view.IsElementHidden(wall.Id)))
                {
                    continue;
                }
                obj.Append("o Wall_" + wall.Id + "\n");
                var material = wall.GetMaterialIds(false).Select(id => document.GetElement(id) as Material).FirstOrDefault(m => m != null);
                if (material != null)
                {
                    // OBJ names hold no spaces
                    string materialName = material.Name.Replace(" ", "_");
                    materials[materialName] = material;
                    obj.Append("usemtl " + materialName + "\n");
                }
                Curve curve = ((LocationCurve)wall.Location).Curve;
                XYZ side = (curve.GetEndPoint(1) - curve.GetEndPoint(0)).Normalize().CrossProduct(XYZ.BasisZ) * (wall.Width / 2);
                var corners = new[] { curve.GetEndPoint(0) - side, curve.GetEndPoint(1) - side, curve.GetEndPoint(1) + side, curve.GetEndPoint(0) + side };
                foreach (double z in new[] { box.Min.Z, box.Max.Z })
                {
                    foreach (XYZ corner in corners)
                    {
                        obj.Append("v " + Number(corner.X * scale) + " " + Number(corner.Y * scale) + " " + Number(z * scale) + "\n");
                    }
                }
                // bottom, top and the four sides, counter-clockwise seen from outside
                foreach (int[] face in new[] { new[] { 1, 2, 3, 4 }, new[] { 5, 8, 7, 6 }, new[] { 1, 5, 6, 2 }, new[] { 2, 6, 7, 3 }, new[] { 3, 7, 8, 4 }, new[] { 4, 8, 5, 1 } })
                {
                    obj.Append("f " + string.Join(" ", face.Select(i => i + vertexCount)) + "\n");
                }
                vertexCount += 8;
            }
            var mtl = new StringBuilder();
            foreach (var material in materials)
            {
                Color color = material.Value.Color;
                mtl.Append("newmtl " + material.Key + "\n");
                if (color != null)
                {
                    mtl.Append("Kd " + Number(color.Red / 255.0) + " " + Number(color.Green / 255.0) + " " + Number(color.Blue / 255.0) + "\n");
                }
            }
            File.WriteAllText(basePath + ".obj", obj.ToString());
            File.WriteAllText(basePath + ".mtl", mtl.ToString());
        }

        private static string Number(double value)
        {
            return value.ToString("0.######", CultureInfo.InvariantCulture);
        }
    }
}
