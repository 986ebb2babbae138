/*
 * Captures the camera parameters of one Revit view by running a CustomExporter over it with
 * geometry export turned off. Export records the target view id and starts the exporter, which
 * calls back into OnViewBegin for each view node. Only the node whose id matches has its
 * perspective flag and extents stored. TryGetCameraData then hands those values out once and
 * clears the flag, so each export yields at most one successful read.
 */
using Autodesk.Revit.DB;

namespace DordaTra;

public class CameraInfoExportContext : IExportContext
{
    private bool m_isPerspective;
    private double m_horizontalExtend;
    private double m_targetDistance;
    private double m_verticalExtend;
    private CustomExporter m_exporter;

    public CameraInfoExportContext(Document document)
    {
        HaveCameraData = false;
        isExporting = false;
        // The exporter holds this context and drives its callbacks. ShouldStopOnError makes an
        // error end the export instead of continuing.
        m_exporter = new CustomExporter(document, this);
        m_exporter.IncludeGeometricObjects = false;
        m_exporter.ShouldStopOnError = true;
        ExportCount = 0;
    }
    
    public void Finish()
    {
        // The exporter calls this when an export ends; clearing the flag is what lets the next
        // Export call run.
        isExporting = false;
    }

    public bool IsCanceled()
    {
        return false;
    }

    public RenderNodeAction OnElementBegin(ElementId elementId)
    {
        return RenderNodeAction.Proceed;
    }

    public void OnElementEnd(ElementId elementId)
    {
    }

    public RenderNodeAction OnFaceBegin(FaceNode node)
    {
        return RenderNodeAction.Proceed;
    }

    public void OnFaceEnd(FaceNode node)
    {
    }

    public RenderNodeAction OnInstanceBegin(InstanceNode node)
    {
        return RenderNodeAction.Proceed;
    }

    public void OnInstanceEnd(InstanceNode node)
    {
    }

    public void OnLight(LightNode node)
    {
    }

    public RenderNodeAction OnLinkBegin(LinkNode node)
    {
        return RenderNodeAction.Proceed;
    }

    public void OnLinkEnd(LinkNode node)
    {
    }

    public void OnMaterial(MaterialNode node)
    {
    }

    public void OnPolymesh(PolymeshTopology node)
    {
    }
    
    public void OnRPC(RPCNode node)
    {
    }

    public bool HaveCameraData { get; private set; }

    public RenderNodeAction OnViewBegin(ViewNode node)
    {
        if (node.ViewId != ViewId)
            return RenderNodeAction.Proceed;

        var info = node.GetCameraInfo();
        if (info == null)
            return RenderNodeAction.Proceed;
        m_isPerspective = info.IsPerspective;
        m_horizontalExtend = info.HorizontalExtent;
        m_targetDistance = info.TargetDistance;
        m_verticalExtend = info.VerticalExtent;
        HaveCameraData = true;
        // Skip stops the exporter from going into this view's content once the camera has been
        // read.
        return RenderNodeAction.Skip;
    }

    public bool TryGetCameraData(out bool isPerspective, out double horizontalExtend, out double verticalExtend, out double targetDistance)
    {
        isPerspective = false;
        // Outputs default to false and -1, so a failed read still assigns every out parameter.
        targetDistance = verticalExtend = horizontalExtend = -1;
        if (!HaveCameraData)
            return false;
        isPerspective = m_isPerspective;
        horizontalExtend = m_horizontalExtend;
        verticalExtend = m_verticalExtend;
        targetDistance = m_targetDistance;
        // Reading consumes the data: a second call returns false until another export captures a
        // camera.
        HaveCameraData = false;
        return true;
    }

    public void OnViewEnd(ElementId elementId)
    {
    }

    public bool Start()
    {
        return true;
    }
    
    public bool isExporting { get; private set; }
    public int ExportCount { get; private set;}

    public void Export(View view)
    {
        // Calls made while an export is running are ignored; the flag is cleared again in Finish.
        if (isExporting)
            return;
        isExporting = true;
        ViewId = view.Id;
        m_exporter?.Export(view);
        ExportCount++;
    }

    public ElementId ViewId { get; private set; }
}
