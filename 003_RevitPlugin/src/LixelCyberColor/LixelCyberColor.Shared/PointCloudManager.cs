/*
 * Keeps Revit point cloud instances in step with .lcc files. TryLoadLCC and TryDeleteLCCPointCloud
 * only queue work. OnIdling handles at most one load and one unload per call, records each change
 * through LCCPointCloud, and marks the list dirty so UpdateLoadedLCCs rebuilds m_loadedLCCs by
 * matching stored records against instances in the document. The toolbar commands build clipping
 * planes from a picked face, element or screen rectangle, then isolate the matching points in
 * every point cloud instance through one multi-plane selection filter. Document open, view
 * activation and the overlay refresh command hide the known instances in the active view, and
 * FilterLCCPointsByPlanes unhides them again when it filters.
 */
namespace DordaTra {
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using System.Text.Json;
  using Autodesk.Revit.DB;
  using Autodesk.Revit.DB.Events;
  using Autodesk.Revit.DB.PointClouds;
  using Autodesk.Revit.UI;
  using Autodesk.Revit.UI.Events;
  using Autodesk.Revit.UI.Selection;
  using static DordaTra.ElementDB;
  using DordaTra.Resources;
  using System.Windows;

  public class PointCloudManager : SubApplication {
    /// <summary>
    /// Pending deletions as (point cloud instance id, .lcc path) pairs, static so all callers share
    /// them; OnIdling takes them one per call in insertion order.
    /// </summary>
    private static List<(long, string)> m_waitingToUnload = new List<(long, string)>();
    /// <summary>
    /// Records queued by TryLoadLCC; OnIdling removes the first one and creates its instance.
    /// </summary>
    private static List<ElementDB.LCCPointCloud.InstanceData> m_waitingToLoad = new List<ElementDB.LCCPointCloud.InstanceData>();
    /// <summary>
    /// Records not marked Removed, as of the last UpdateLoadedLCCs; it clears and refills this same
    /// list object on each rebuild.
    /// </summary>
    private static List<ElementDB.LCCPointCloud.InstanceData> m_loadedLCCs = new List<ElementDB.LCCPointCloud.InstanceData>();
    /// <summary>
    /// Half thickness, in Revit internal length units, of the band kept around a picked face: one
    /// plane sits 0.2 behind the face and one 0.2 in front, so the band is 0.4 thick.
    /// </summary>
    private const float POINTS_AROUND_FACE_THRESHOLD = 0.2f;

    /// <summary>
    /// Raised at the end of every UpdateLoadedLCCs run, even when no records exist.
    /// </summary>
    public static Action OnLCCListUpdate;
    public static int LCCPointClouds => m_loadedLCCs.Count;

    public PointCloudManager() {
    }

    /// <summary>
    /// Returns the field itself, so callers see it emptied and refilled whenever UpdateLoadedLCCs
    /// runs.
    /// </summary>
    public static List<ElementDB.LCCPointCloud.InstanceData> GetLoadedLCCs() {
      return m_loadedLCCs;
    }

    /// <summary>
    /// Only queues the request; the element delete and the record removal happen in a later
    /// OnIdling call.
    /// </summary>
    public static void TryDeleteLCCPointCloud(long pointCloudInstanceId, string lccPath) {
      m_waitingToUnload.Add((pointCloudInstanceId, lccPath));
    }

    public override void OnUICommand(EUICommand command, ExternalCommandData revit, ref string message, ElementSet elements) {
      base.OnUICommand(command, revit, ref message, elements);

      // The three selection commands share the precondition checks in TryFilterPoints and return
      // early, so the refresh branch below never runs for them.
      if (command == EUICommand.ToolbarRectangleSelectionClick ||
          command == EUICommand.ToolbarElementSelectionClick ||
          command == EUICommand.ToolbarPointsAroundSurfaceClick) {
        TryFilterPoints(command);
        return;
      }

      // Hiding the instances in the active view removes the filtered overlay from sight until the
      // next filter command unhides them.
      if (command == EUICommand.ToolbarPointsOverlayRefresh) {
        HideAllLCCPointClouds();
      }
    }

    /// <summary>
    /// Shape of the JSON read from a .lcc file by TryLoadLCC; only the first entry of splats is
    /// used.
    /// </summary>
    private class LCCMeta {
      public List<int> splats { get; set; }
    }

    /// <summary>
    /// Builds six planes around an element that has a location curve and appends them to the
    /// caller's list. Two side planes sit offsetX/2 to either side of the start point across the
    /// curve, two end caps sit at the curve ends, a floor sits at the start point, and a ceiling
    /// sits at the bounding box top. Each plane's normal points into the kept region.
    /// </summary>
    private void GetPlanesByLocationCurve(LocationCurve curve, BoundingBoxXYZ box, List<Plane> planes) {
      var start = curve.Curve.GetEndPoint(0);
      var end = curve.Curve.GetEndPoint(1);
      var direction = (end - start).Normalize();
      // offsetZ is the length of the box diagonal after Util.ProjectOnPlane with XYZ.BasisZ, minus
      // the curve length; offsetX is half of that, scaled by the ratio of the BasisX and BasisY
      // projected lengths.
      var offsetZ = Util.ProjectOnPlane(box.Max - box.Min, XYZ.BasisZ).GetLength() - curve.Curve.Length;
      var widthHeightRatio = Util.ProjectOnPlane(box.Max - box.Min, XYZ.BasisX).GetLength() / Util.ProjectOnPlane(box.Max - box.Min, XYZ.BasisY).GetLength();
      var offsetX = (offsetZ / 2) * widthHeightRatio ;
      var right = direction.CrossProduct(XYZ.BasisZ);
      // Each opposite pair, a normal at one edge and its negation at the other, bounds a slab
      // between them.
      planes.Add(Plane.CreateByNormalAndOrigin(right, start - (right * offsetX / 2)));
      planes.Add(Plane.CreateByNormalAndOrigin(-right, start + (right * offsetX / 2)));
      planes.Add(Plane.CreateByNormalAndOrigin(direction, start));
      planes.Add(Plane.CreateByNormalAndOrigin(-direction, end));
      planes.Add(Plane.CreateByNormalAndOrigin(XYZ.BasisZ, start));
      planes.Add(Plane.CreateByNormalAndOrigin(-XYZ.BasisZ, box.Max));
    }

    /// <summary>
    /// Checks for a document, at least one loaded LCC record and at least one PointCloudInstance
    /// before any picking starts, warning the user in a message box when a check fails, then
    /// dispatches by command.
    /// </summary>
    private void TryFilterPoints(EUICommand command) {
      if (Document?.Application == null) {
        Logger.Error("ShowPointsByRectangle: Document?.Application == null");
        return;
      }

      // The LINQ query is deferred, so Count() and each later enumeration run the collector again.
      var pointClouds = new FilteredElementCollector(Document)?.OfClass(typeof(PointCloudInstance))?.Cast<PointCloudInstance>();

      // This check comes before the instance count, so with no LCC records the user gets the
      // missing-model warning even when point clouds exist.
      if (m_loadedLCCs.Count == 0) {
        MessageBox.Show(Strings.MessageBox_LCCModelMissing, Strings.MessageBox_Warn, MessageBoxButton.OK, MessageBoxImage.Warning);
        return;
      }

      if (pointClouds == null || pointClouds.Count() == 0) {
        MessageBox.Show(Strings.tip_overlay_rcp, Strings.MessageBox_Warn, MessageBoxButton.OK, MessageBoxImage.Warning);
        return;
      }

      if (command == EUICommand.ToolbarRectangleSelectionClick) {
        ShowPointsByRectangle(pointClouds);
      } else if (command == EUICommand.ToolbarElementSelectionClick) {
        ShowPointsByElement(pointClouds);
      } else if (command == EUICommand.ToolbarPointsAroundSurfaceClick) {
        ShowPointsBySurface(pointClouds);
      }
    }

    /// <summary>
    /// Keeps points within POINTS_AROUND_FACE_THRESHOLD of a picked face, clipped to the face
    /// element's bounding box in the active view.
    /// </summary>
    private void ShowPointsBySurface(IEnumerable<PointCloudInstance> pointClouds) {
      Reference reference = null;

      try {
        // PickObject throws when the user cancels the pick; the exception is logged and the
        // command ends.
        reference = UIDocument.Selection.PickObject(ObjectType.Face, "Select an Face to show LCC Points around it...");
      } catch (Exception e) {
        Logger.Error(e.Message ?? "");
        return;
      }

      if (reference?.ElementId == null) {
        Logger.Error("ShowPointsBySurface: reference?.ElementId == null");
        return;
      }

      var faceElement = Document.GetElement(reference);
      var planes = new List<Plane>();
      Logger.Debug($"faceElement: {faceElement.GetType()}");
      var boundingBox = faceElement.get_BoundingBox(Document.ActiveView);

      // Curtain panels use their facing orientation and transform origin instead of the picked
      // face geometry, so every face of a panel gives the same slab.
      if (faceElement is Panel panel) {
        var normal = panel.FacingOrientation;
        var origin = panel.Transform.Origin;

        // With normal (0,0,1) and origin z=10, one plane sits at z=9.8 facing up and the other at
        // z=10.2 facing down, which keeps points with 9.8 ≤ z ≤ 10.2.
        planes.Add(Plane.CreateByNormalAndOrigin(normal, origin - (normal * POINTS_AROUND_FACE_THRESHOLD)));
        planes.Add(Plane.CreateByNormalAndOrigin(-normal, origin + (normal * POINTS_AROUND_FACE_THRESHOLD)));
      } else {
        var faceData = Document?.GetElement(reference)?.GetGeometryObjectFromReference(reference);

        // Only planar faces are accepted; any other face ends the command after logging.
        if (faceData == null || !(faceData is PlanarFace)) {
          Logger.Error("PlanarFace not Found!");
          return;
        }

        var face = faceData as PlanarFace;

        planes.Add(Plane.CreateByNormalAndOrigin(face.FaceNormal, face.Origin - (face.FaceNormal * POINTS_AROUND_FACE_THRESHOLD)));
        planes.Add(Plane.CreateByNormalAndOrigin(-face.FaceNormal, face.Origin + (face.FaceNormal * POINTS_AROUND_FACE_THRESHOLD)));
      }

      // Six world-axis planes at the bounding box Min and Max limit the slab to the element's
      // extent; the box is used without applying its Transform.
      if (planes.Count > 0) {
        planes.Add(Plane.CreateByNormalAndOrigin(XYZ.BasisX, boundingBox.Min));
        planes.Add(Plane.CreateByNormalAndOrigin(-XYZ.BasisX, boundingBox.Max));
        planes.Add(Plane.CreateByNormalAndOrigin(XYZ.BasisY, boundingBox.Min));
        planes.Add(Plane.CreateByNormalAndOrigin(-XYZ.BasisY, boundingBox.Max));
        planes.Add(Plane.CreateByNormalAndOrigin(XYZ.BasisZ, boundingBox.Min));
        planes.Add(Plane.CreateByNormalAndOrigin(-XYZ.BasisZ, boundingBox.Max));
      }

      if (planes.Count > 0) {
        FilterLCCPointsByPlanes(Document.ActiveView, pointClouds, planes);
      }
    }

    /// <summary>
    /// Keeps points inside a volume taken from the picked element. Elements with a location curve
    /// use GetPlanesByLocationCurve, unhosted family instances use their bounding box, and hosted
    /// family instances use the width, depth and height parameters of their type. Any other element
    /// yields no planes, and then nothing is filtered.
    /// </summary>
    private void ShowPointsByElement(IEnumerable<PointCloudInstance> pointClouds) {
      Reference reference = null;

      try {
        reference = UIDocument.Selection.PickObject(ObjectType.Element, "Select an Element to show LCC Points around it...");
      } catch (Exception e) {
        Logger.Error(e.Message);
        return;
      }

      if (reference?.ElementId == null) {
        Logger.Error("ShowPointsByElement: pickedElement?.ElementId == null");
        return;
      }

      var selected = Document.GetElement(reference.ElementId);
      var planes = new List<Plane>();
      var options = new Autodesk.Revit.DB.Options() { IncludeNonVisibleObjects = false, View = Document.ActiveView, ComputeReferences = true };

      // Elements with no geometry in the active view are rejected before any planes are built.
      if (selected.get_Geometry(options) == null) {
        Logger.Error("ShowPointsByElement: get_Geometry == null");
        return;
      }

      Logger.Error($"ShowPointsByElement: {selected.GetType()}");
      var location = selected.Location;
      var boundingBox = selected.get_BoundingBox(Document.ActiveView);

      if (location is LocationCurve) {
        GetPlanesByLocationCurve(location as LocationCurve, boundingBox, planes);
      } else if (selected is FamilyInstance instance) {
        var m_transform = instance.GetTransform();

        // For unhosted instances the bounding box transform replaces the instance transform; Min
        // and Max are mapped into model coordinates, and the box's transformed axes become the
        // plane normals.
        if (instance.Host == null) {
          Logger.Debug($"location type: {selected.Location.GetType()}");
          m_transform = boundingBox.Transform;
          var boundingBoxMin = m_transform.OfPoint(boundingBox.Min);
          var boundingBoxMax = m_transform.OfPoint(boundingBox.Max);
          var xAxis = m_transform.OfVector(XYZ.BasisX);
          var yAxis = m_transform.OfVector(XYZ.BasisY);
          var zAxis = m_transform.OfVector(XYZ.BasisZ);

          planes.Add(Plane.CreateByNormalAndOrigin(xAxis, boundingBoxMin));
          planes.Add(Plane.CreateByNormalAndOrigin(-xAxis, boundingBoxMax));
          planes.Add(Plane.CreateByNormalAndOrigin(yAxis, boundingBoxMin));
          planes.Add(Plane.CreateByNormalAndOrigin(-yAxis, boundingBoxMax));
          planes.Add(Plane.CreateByNormalAndOrigin(zAxis, boundingBoxMin));
          planes.Add(Plane.CreateByNormalAndOrigin(-zAxis, boundingBoxMax));
        } else {
          // A plane pair is added only when its parameter exists on the type and stores a double;
          // a missing parameter leaves that axis unbounded.
          var typeId = instance.GetTypeId();
          var typeElement = Document.GetElement(typeId);

          if (typeElement != null) {
            foreach (Parameter param in typeElement.Parameters) {
              Logger.Debug($"{param.Definition.Name} {param.GetTypeId().TypeId} {param.StorageType}");
            }

            var param1 = typeElement.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM);

            if (param1 != null && param1.StorageType == StorageType.Double) {
              var size_x = param1.AsDouble();
              // Width is centred on the origin: a width of 3 puts the planes 1.5 either side along
              // BasisX.
              planes.Add(Plane.CreateByNormalAndOrigin(m_transform.BasisX, m_transform.Origin - (m_transform.BasisX * size_x / 2.0)));
              planes.Add(Plane.CreateByNormalAndOrigin(-m_transform.BasisX, m_transform.Origin + (m_transform.BasisX * size_x / 2.0)));
            }

            var param2 = typeElement.get_Parameter(BuiltInParameter.FAMILY_DEPTH_PARAM);

            if (param2 != null && param2.StorageType == StorageType.Double) {
              var size_y = param2.AsDouble();
              planes.Add(Plane.CreateByNormalAndOrigin(m_transform.BasisY, m_transform.Origin - (m_transform.BasisY * size_y / 2.0)));
              planes.Add(Plane.CreateByNormalAndOrigin(-m_transform.BasisY, m_transform.Origin + (m_transform.BasisY * size_y / 2.0)));
            }

            var param3 = typeElement.get_Parameter(BuiltInParameter.FAMILY_HEIGHT_PARAM);

            if (param3 != null && param3.StorageType == StorageType.Double) {
              var size_z = param3.AsDouble();
              // Height starts at the origin instead of being centred: a height of 7 keeps 0 to 7
              // along BasisZ.
              planes.Add(Plane.CreateByNormalAndOrigin(m_transform.BasisZ, m_transform.Origin));
              planes.Add(Plane.CreateByNormalAndOrigin(-m_transform.BasisZ, m_transform.Origin + (m_transform.BasisZ * size_z)));
            }
          }
        }
      }

      if (planes.Count > 0) {
        FilterLCCPointsByPlanes(Document.ActiveView, pointClouds, planes);
      }
    }

    /// <summary>
    /// Builds four side planes from a crossing rectangle dragged in the active view. Points at any
    /// depth that project into the rectangle are kept, because no near or far planes are added.
    /// </summary>
    private void ShowPointsByRectangle(IEnumerable<PointCloudInstance> pointClouds) {
      var view = UIDocument.ActiveView;
      // The active view must be open as a UI view; its zoom corners are needed for the perspective
      // case.
      var firstUiView = UIDocument.GetOpenUIViews().FirstOrDefault(v => v.ViewId == view.Id);

      if (firstUiView == null) {
        Logger.Error("ShowPointsByRectangle active view must be a 3d view.");
        return;
      }

      View3D view3D = null;

      if (view is View3D) {
        view3D = (View3D)view;
      }

      PickedBox box = null;

      try {
        box = UIDocument.Selection.PickBox(PickBoxStyle.Crossing, "Drag out a rectangle to show lcc points...");
      } catch (Exception e) {
        Logger.Error(e.Message);
        return;
      }

      XYZ minPoint = box.Min;
      XYZ maxPoint = box.Max;
      // In orthographic views the sides use the view's right and up directions, giving parallel
      // planes through the two box corners.
      XYZ right = view.RightDirection;
      XYZ left = view.RightDirection * -1;
      XYZ up = view.UpDirection;
      XYZ down = view.UpDirection * -1;
      XYZ front = -view.ViewDirection; ;
      XYZ origin = view.Origin;
      var planes = new List<Plane>();

      // Parallel planes would not follow a widening perspective frustum. Instead, each picked
      // corner is pushed along a ray toward its match on the far clip plane, and the side normals
      // are rebuilt from those rays. If either clip offset is unavailable this block is skipped
      // and the orthographic planes are used.
      if (view3D != null && view3D.IsPerspective) {

        //
        // Project minPoint and maxPoint to far clip plane 
        // on fake rectangular prism 
        //

        if (Util.TryGetNearClipOffset(view3D, out double nearClipOffset)
            && Util.TryGetFarClipOffset(view3D, out double farClipOffset)) {

          // The zoom corners give the visible extent; once mapped into crop-box coordinates,
          // halfWidth and halfHeight hold the full visible width and height.
          var corners = firstUiView.GetZoomCorners();
          var bottomLeft = corners[0];
          var topRight = corners[1];
          var bottomLeft2 = view3D.CropBox.Transform.Inverse.OfPoint(minPoint);
          var topRight2 = view3D.CropBox.Transform.Inverse.OfPoint(maxPoint);
          var bottomLeft3 = view3D.CropBox.Transform.Inverse.OfPoint(bottomLeft);
          var topRight3 = view3D.CropBox.Transform.Inverse.OfPoint(topRight);
          var halfWidth = topRight3.X - bottomLeft3.X;
          var halfHeight = topRight3.Y - bottomLeft3.Y;

          // Maps a crop-box coordinate to 0 to 1 across the view, assuming the visible area is
          // centred on the crop origin: X = -halfWidth/2 gives 0, X = 0 gives 0.5 and X =
          // halfWidth/2 gives 1.
          var uv1 = new UV(
            (bottomLeft2.X / (halfWidth / 2) + 1) / 2,
            (bottomLeft2.Y / (halfHeight / 2) + 1) / 2);

          var uv2 = new UV(
            (topRight2.X / (halfWidth / 2) + 1) / 2,
            (topRight2.Y / (halfHeight / 2) + 1) / 2);

          var nearPlaneHeight = halfHeight / 2;
          // Uses similar triangles: the visible half height divided by the near offset, times the
          // far offset, doubled, gives the full frustum height at the far clip. For example,
          // nearPlaneHeight 1, near 2 and far 10 give up_far 10; right_far scales it by the aspect
          // ratio.
          var up_far = nearPlaneHeight / nearClipOffset * farClipOffset * 2;
          var right_far = halfWidth / halfHeight * up_far;
          var farClip = farClipOffset;
          var origin_far = view.Origin + (front * farClipOffset);
          var up_extent = nearPlaneHeight / nearClipOffset * farClipOffset;
          var right_extent = halfWidth / halfHeight * up_extent;

          // Starting from the centre of the far plane, subtracting the half extents reaches its
          // bottom-left corner, and the uv offsets then place the point matching the picked
          // corner.
          var newMinPoint = origin_far
                                - (right * right_extent)
                                - (up * up_extent)
                                + (right * uv1.U * right_far)
                                + (up * uv1.V * up_far);

          var newMaxPoint = origin_far
                                - (right * right_extent)
                                - (up * up_extent)
                                + (right * uv2.U * right_far)
                                + (up * uv2.V * up_far);

          // Rays run from each picked corner toward its far-plane match, and each corner is moved
          // a farClip length along its ray.
          var direction1 = (newMinPoint - box.Min).Normalize();
          var direction2 = (newMaxPoint - box.Max).Normalize();
          minPoint = box.Min + (direction1 * farClip);
          maxPoint = box.Max + (direction2 * farClip);

          // The new side normals come from crossing up with each ray; up and down are then rebuilt
          // from the new sides, so all four planes tilt with the frustum.
          right = (up.CrossProduct(-direction1)).Normalize();
          left = (up.CrossProduct(direction2)).Normalize();
          up = (direction2.CrossProduct(left)).Normalize();
          down = (direction1.CrossProduct(right)).Normalize();
        }
      }

      // Returns the point that lies lower along the normal, so a plane through it keeps both
      // points: for normal (1,0,0) and points at x=0 and x=5 it returns x=0.
      Func<XYZ, XYZ, XYZ, XYZ> getMinorDotPoint = (XYZ normal, XYZ point1, XYZ point2) => {
        var vectorComparison = (point2 - point1).Normalize().DotProduct(normal);
        return vectorComparison > 0 ? point1 : point2;
      };

      planes.Add(Plane.CreateByNormalAndOrigin(right, getMinorDotPoint(right, minPoint, maxPoint)));
      planes.Add(Plane.CreateByNormalAndOrigin(left, getMinorDotPoint(left, minPoint, maxPoint)));
      planes.Add(Plane.CreateByNormalAndOrigin(up, getMinorDotPoint(up, minPoint, maxPoint)));
      planes.Add(Plane.CreateByNormalAndOrigin(down, getMinorDotPoint(down, minPoint, maxPoint)));

      FilterLCCPointsByPlanes(view, pointClouds, planes);
    }

    /// <summary>
    /// Adds a generic-model DirectShape sphere of radius 2 at center inside its own transaction. A
    /// half-disc profile, made of a diameter line along Y and an arc through center + radius along
    /// X, is revolved a full turn about the frame's third axis, world Y, on which the line lies.
    /// </summary>
    public void CreateSphereDirectShape(Document doc, XYZ center) {
      var curves = new List<Curve>();
      var radius = 2.0;
      var pt1 = center + new XYZ(0, radius, 0);
      var pt2 = center - new XYZ(0, radius, 0);
      curves.Add(Line.CreateBound(pt1, pt2));
      curves.Add(Arc.Create(pt2, pt1, center + new XYZ(radius, 0, 0)));
      var profile = CurveLoop.Create(curves);
      var options = new SolidOptions(ElementId.InvalidElementId, ElementId.InvalidElementId);
      var plane = new Frame(center, XYZ.BasisX, -XYZ.BasisZ, XYZ.BasisY);

      if (Frame.CanDefineRevitGeometry(plane)) {
        var sphere_solid = GeometryCreationUtilities.CreateRevolvedGeometry(plane, new[] { profile }, 0, 2 * Math.PI, options);

        using (Transaction t = new Transaction(doc, "Create sphere direct shape")) {
          t.Start();
          DirectShape ds = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
          ds.ApplicationId = MainApplication.AddInId.ToString();
          ds.ApplicationDataId = "view cmr object id";
          ds.SetShape(new GeometryObject[] { sphere_solid });
          t.Commit();
        }
      }
    }

    /// <summary>
    /// Puts one multi-plane filter on every point cloud instance with the Isolate action, so only
    /// points passing all planes are drawn. In the same transaction it first unhides any instance
    /// hidden in the view, for example by HideAllLCCPointClouds, and it refreshes the active view
    /// after the commit.
    /// </summary>
    private void FilterLCCPointsByPlanes(View view, IEnumerable<PointCloudInstance> pointClouds, List<Plane> planes) {
      var pointCloudFilter = PointCloudFilterFactory.CreateMultiPlaneFilter(planes);

      using (Transaction transaction = new Transaction(Document, "Filter Point Cloud instance")) {
        transaction.Start();

        // Unhide Hidden
        // Point Clouds in View
        //
        var hiddenInView = pointClouds
            ?.Where(e => e.IsHidden(view))
            ?.Select(e => e.Id)
            ?.ToList();

        if (hiddenInView != null && hiddenInView.Count() > 0) {
          view.UnhideElements(hiddenInView);
        }

        foreach (var instance in pointClouds) {
          instance.FilterAction = SelectionFilterAction.Isolate;
          instance.SetSelectionFilter(pointCloudFilter);
        }

        transaction.Commit();
        transaction.Dispose();
      }

      UIDocument.RefreshActiveView();
    }

    // Queues the rcp belonging to an .lcc file; it is loaded on the next idling event
    public static void TryLoadLCC(string lccPath) { ;
      // ***
      // Process .lcc meta data
      //
      if (string.IsNullOrEmpty(lccPath) || !lccPath.EndsWith(".lcc")) {
        Logger.Error("TryLoadLCC: Input Error!!!");
        return;
      }
      
      // Each input failure only logs and returns, so nothing is queued.
      if (!File.Exists(lccPath)) {
        Logger.Error("LCC2RCP: lcc NOT FOUND: " + lccPath);
        return;
      }

      var folder_path_lcc = System.IO.Path.GetDirectoryName(lccPath);
      if (string.IsNullOrEmpty(folder_path_lcc)){
        Logger.Error("TryLoadLCC: folder path error!");
        return;
      }

      var rcpPath = "";
      // The rcp is looked for in the folder that Util.GetSemanticResultFolderPath returns for the
      // .lcc folder; if none is found the record stores "missing", which LoadPointInstance skips.
      var map_rcp_folder = Util.GetSemanticResultFolderPath(folder_path_lcc);
      if (!string.IsNullOrEmpty(map_rcp_folder))
        rcpPath = map_rcp_folder + "//map.rcp";

      // The name is the containing folder's name with spaces turned to underscores and tabs
      // removed. A folder named render takes its parent's name instead, without those
      // replacements: .../Site_A/render/x.lcc gives Site_A.
      var name = Path.GetFileName(folder_path_lcc).Replace(" ", "_").Replace("\t", "");

      // if render we need modify the name
      if(name == "render")
      {
        try {
          name = Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(folder_path_lcc + "//..//")));
        } catch (System.Exception ex){
          Logger.Error(ex.Message);
        }
      }
      
      // A read or parse failure leaves meta null, and the load is dropped.
      LCCMeta meta = null;

      try {
        meta = JsonSerializer.Deserialize<LCCMeta>(File.ReadAllText(lccPath));
      } catch (System.Exception) {
        Logger.Error("read meta error");
      }

      if (meta == null) 
        return;

      Logger.Debug($"TryLoadLCC splats: {meta.splats[0]}");

      // InstanceId -1 marks a record that has no instance yet; OnIdling sets the real id once the
      // instance is created.
      var item = new ElementDB.LCCPointCloud.InstanceData();
      item.Splats = meta.splats[0];
      item.LCCPath = lccPath;
      item.Name = name;
      item.InstanceId = -1;
      item.RCPPath = (string.IsNullOrEmpty(rcpPath) ? "missing" : rcpPath);
      item.Removed = false;

      m_waitingToLoad.Add(item);
    }

    /// <summary>
    /// Set by document changes and by each load or unload in OnIdling; OnIdling rebuilds the list
    /// once and then clears the flag.
    /// </summary>
    static bool m_lccListDirty = false;

    /// <summary>
    /// Rebuilds m_loadedLCCs from the records that LCCPointCloud.Get returns. A record that matches
    /// a point cloud instance, by id or by case-insensitive full rcp path, is marked not removed
    /// and given that instance's id, and all records are saved back when any record matched.
    /// Records still marked Removed are left out; when no instances exist, records keep their
    /// stored flags.
    /// </summary>
    private void UpdateLoadedLCCs() {
      m_loadedLCCs.Clear();
      var items = LCCPointCloud.Get(Document, true);
      
      if (items != null && items.Count > 0) {
        var instances = new FilteredElementCollector(Document)
                            ?.OfClass(typeof(PointCloudInstance))
                            ?.Cast<PointCloudInstance>()
                            ?.Where(e => e.IsValidObject)?.ToList();

        if (instances != null && instances.Count > 0) {
          var anyItemChanged = false;

          foreach (var ptcloud in instances) {
            var type = Document.GetElement(ptcloud.GetTypeId()) as PointCloudType;
            var path_ptcloud = "";

            if (type != null) {
              path_ptcloud = ModelPathUtils.ConvertModelPathToUserVisiblePath(type.GetPath());
            }

            foreach (var item in items) {
              // The path match lets a record pick up an instance whose id differs from the stored
              // InstanceId.
              if (item.InstanceId == ptcloud.Id.Value || 
                  (!string.IsNullOrEmpty(item.RCPPath) && string.Equals(Path.GetFullPath(path_ptcloud), Path.GetFullPath(item.RCPPath) ,StringComparison.OrdinalIgnoreCase))) {
                item.Removed = false;
                item.InstanceId = ptcloud.Id.Value;
                anyItemChanged = true;
              }
            }
          }

          // The flag is set on any match, even when the stored values were already equal, so a
          // save follows whenever at least one record matches.
          if (anyItemChanged) {
            LCCPointCloud.SaveAll(Document, items);
          }
        }

        m_loadedLCCs.AddRange(items.Where((data) => !data.Removed));
      }

      OnLCCListUpdate?.Invoke();
    }

    /// <summary>
    /// Records are reconciled before hiding, so the hide uses the current instance ids.
    /// </summary>
    public override void OnDocumentOpenOrCreate(object sender, RevitAPIPostDocEventArgs e) {
      base.OnDocumentOpenOrCreate(sender, e);
      UpdateLoadedLCCs();
      HideAllLCCPointClouds();
    }

    /// <summary>
    /// This only sets the flag; the rebuild waits for the next OnIdling, so many changes lead to
    /// one rebuild.
    /// </summary>
    public override void OnDocumentChanged(object sender, DocumentChangedEventArgs args) {
      base.OnDocumentChanged(sender, args);
      m_lccListDirty = true;
    }

    public override void OnViewActivated(object sender, ViewActivatedEventArgs args) {
      base.OnViewActivated(sender, args);
      HideAllLCCPointClouds();
    }

    /// <summary>
    /// Handles at most one queued load and one queued unload per call, the load first, then
    /// rebuilds the list if anything flagged it.
    /// </summary>
    public override void OnIdling() {
      base.OnIdling();
      if (m_waitingToLoad.Count > 0) {
        var item = m_waitingToLoad[0];
        m_waitingToLoad.RemoveAt(0);
        var instance = LoadPointInstance(item);

        if (instance != null) {
          item.InstanceId = instance.Id.Value;
          Logger.Debug($"Point cloud instance loaded:{instance.Id.Value}");
        } else {
          Logger.Error("Point cloud instance load Failed!");
        }

        // The record is saved even when creation failed, in which case it keeps InstanceId -1;
        // LCCViewer.TryLaunchLCCProcess is called in both cases.
        LCCPointCloud.Save(Document, item);
        m_lccListDirty = true;

        LCCViewer.TryLaunchLCCProcess();
      }

      if (m_waitingToUnload.Count > 0) {
        // The stored id is deleted only if it still resolves to a point cloud instance; the record
        // is removed from storage either way.
        var elementId = new ElementId(m_waitingToUnload[0].Item1);
        var element = Document.GetElement(elementId);

        if (element != null && element is PointCloudInstance) {
          try {
            var transaction = new Transaction(Document, "Delete LCC Point Cloud Instance");
            transaction.Start();
            Document.Delete(new List<ElementId>() { element.Id });
            transaction.Commit();
            transaction.Dispose();
          } catch (Exception e) {
            Logger.Error("DeleteLCCPointCloud:" + e.Message);
          }
        }

        LCCPointCloud.Remove(Document, m_waitingToUnload[0].Item1, m_waitingToUnload[0].Item2);

        m_waitingToUnload.RemoveAt(0);
        m_lccListDirty = true;
      }

      if (m_lccListDirty) {
        UpdateLoadedLCCs();
        m_lccListDirty = false;
      }
    }

    /// <summary>
    /// Pins and hides the instance of every loaded record in the active view inside one
    /// transaction, skipping ids of -1. An exception inside is logged, and the uncommitted
    /// transaction is disposed by the using declaration.
    /// </summary>
    private void HideAllLCCPointClouds() {
      if (Document?.ActiveView == null) {
        Logger.Error($"HideAllPointClouds: View Not Found:{Document == null} {Document?.ActiveView == null}");
        return;
      }

      try {
        var view = Document.ActiveView;
        var ids = m_loadedLCCs?.Select(lcc => lcc.InstanceId)?.Where(id => id != -1)?.Select(id => new ElementId(id))?.ToList();

        if (ids != null && ids.Count > 0) {
          // The Select is deferred, so each lookup runs inside the loop below, after the
          // transaction has started.
          var pointClouds = ids.Select((ElementId id) => Document.GetElement(id));
          using var transaction = new Transaction(Document, "Hide All Point Cloud instance");
          transaction.Start();

          foreach (var item in pointClouds) {
            item.Pinned = true;
          }

          Document.ActiveView.HideElements(ids);
          Logger.Debug($"HidePointClouds({ids.Count})");
          transaction.Commit();
        }
      } catch (Exception e) {
        Logger.Error("HideAllPointClouds:" + e.Message);
      }
    }

    // 
    // Load rcp created by LCC Revit plugin
    // 
    private PointCloudInstance LoadPointInstance(ElementDB.LCCPointCloud.InstanceData item) {
      // Returns null when the rcp path is empty, is "missing" or does not exist on disk, or when
      // creation throws. Otherwise the new instance is placed at the identity transform, pinned,
      // and hidden in the active view within the transaction that created it.
      PointCloudInstance pc_instance = null;

      if (!string.IsNullOrEmpty(item.RCPPath) && item.RCPPath != "missing" && File.Exists(item.RCPPath)) {
        try {
          var transaction = new Transaction(Document, "Create Point Cloud instance");

          if (transaction.Start() == TransactionStatus.Started) {
            try {
              // Every load creates a new PointCloudType from the file under the "rcp" engine
              // identifier.
              var type = PointCloudType.Create(Document, "rcp", item.RCPPath);
              pc_instance = PointCloudInstance.Create(Document, type.Id, Transform.Identity);
              pc_instance.Pinned = true;
              Document?.ActiveView?.HideElements(new List<ElementId>() { pc_instance.Id });
            } catch (Exception e) {
              Logger.Debug(e.Message);
              transaction.RollBack();
            }

            transaction.Commit();
          }
        } catch (Exception e) {
          Logger.Debug("Create Point Cloud instance:" + e.Message);
        }
      }

      return pc_instance;
    }
  }
}
