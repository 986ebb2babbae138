/*
 * Raises the test click UI command, then checks each point cloud instance in the active document.
 * It reads points through a multi-plane filter built from one plane through the origin with a
 * downward normal. It logs how many points came back, for debugging.
 */
using System;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.PointClouds;
using Autodesk.Revit.Attributes;
using System.Collections.Generic;
using System.Linq;

namespace DordaTra
{
    [Transaction(TransactionMode.Manual)]
    public class ToolbarTest : IExternalCommand
    {
        public Result Execute(ExternalCommandData revit, ref string message, ElementSet elements)
        {
            MainApplication.Instance.OnUICommand(EUICommand.ToolbarTestClick, revit, ref message, elements);

            var doc = MainApplication.Document;
            var planeClip = Autodesk.Revit.DB.Plane.CreateByNormalAndOrigin(XYZ.BasisZ * -1, XYZ.Zero);
            var pointFilter = PointCloudFilterFactory.CreateMultiPlaneFilter(new List<Autodesk.Revit.DB.Plane> { planeClip});
            var pointClouds = new FilteredElementCollector(doc).OfClass(typeof(PointCloudInstance))?.Cast<PointCloudInstance>();
            if(pointClouds != null && pointClouds.Count() > 0)
            {
                foreach(var inst in pointClouds)
                {
                    var points = inst.GetPoints(pointFilter, 0d, 999999);
                    Logger.Debug($"points:{points.Count}");
                    // The point collection is disposed right after its count is logged, so each
                    // instance's buffer is released before the next one is read.
                    points.Dispose();
                }
            }
            return Result.Succeeded;
        }
    }
}
