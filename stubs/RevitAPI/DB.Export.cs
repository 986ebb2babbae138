// Stand-in for Autodesk Revit API (Autodesk.Revit.DB export and import): custom export contexts, OBJ export and import options.
using System;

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
}
