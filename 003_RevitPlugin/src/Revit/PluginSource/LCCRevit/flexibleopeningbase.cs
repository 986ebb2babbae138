/*
 * Handles door creation on top of the shared flexible-opening logic. It relays door toolbar clicks
 * and one-click creation results to the viewer as events in RevitNetworking.LocalData. It
 * republishes the project's door family types there whenever the viewer launches or initialises,
 * or a document opens, is created or changes. Door drawing requests from the viewer go to the
 * inherited TryDraw helpers. This class supplies, as overrides, the host-wall search and the
 * opening solid. GetHostWall finds the wall at a door's centre or, failing that, fills a matching
 * gap between two walls with a new wall.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;
using static System.Collections.Specialized.BitVector32;
using static DordaTra.RevitEvent;
using Arc = Autodesk.Revit.DB.Arc;
using Document = Autodesk.Revit.DB.Document;
using Line = Autodesk.Revit.DB.Line;

namespace DordaTra
{
    public class DoorCreation : FlexibleOpeningCreation
    {
        protected override string m_updaterGuid => Constants.FlexibleDoorUpdaterId;

        public override ECustomOpeningType CustomOpeningType => ECustomOpeningType.Door;

        public override void OnUICommand(EUICommand command, ExternalCommandData revit, ref string message, ElementSet elements)
        {
            base.OnUICommand(command, revit, ref message, elements);
            // Only the door toolbar command is forwarded to the viewer; every command still gets
            // the base handling first.
            if (command == EUICommand.ToolbarDoorsClick)
            {
                RevitNetworking.LocalData?.AddEvent(
                    new RevitCommand { Command = RevitEvent.ERevitCommandType.Door }
                    );
            }
        }
        public override void OnLCCViewerLaunched()
        {
            base.OnLCCViewerLaunched();
            SyncDoorTypes();
        }

        public override void OnDocumentOpenOrCreate(object sender, Autodesk.Revit.DB.Events.RevitAPIPostDocEventArgs e)
        {
            base.OnDocumentOpenOrCreate(sender, e);
            SyncDoorTypes();
        }

        public override void OnDocumentChanged(object sender, Autodesk.Revit.DB.Events.DocumentChangedEventArgs args)
        {
            base.OnDocumentChanged(sender, args);
            SyncDoorTypes();
        }

        public override void OnViewerEvent(object evt)
        {
            base.OnViewerEvent(evt);
            // Draw requests whose Type is not Door are ignored here.
            if (evt is ViewerEvent.DrawSingleFamilyInstanceData)
            {
                var e = evt as ViewerEvent.DrawSingleFamilyInstanceData;
                if (e == null || e.Type != EFamilyInstanceType.Door)
                    return;
                TryDrawSingleFamilyInstance(e);
            }
            else if (evt is ViewerEvent.DrawAIFamilyInstancesData)
            {
                var e = evt as ViewerEvent.DrawAIFamilyInstancesData;
                if (e == null || e.Type != EFamilyInstanceType.Door)
                    return;
                TryDrawFlexibleInstances(e);
            }
        }

        protected override void SyncInstancePositions(List<float> positions)
        {
            // The flat list replaces the stored door points and is marked dirty with the
            // door-position reason.
            LocalData.DoorPoints = positions;
            LocalData.MarkDirty(RemoteDataUpdateReason.Revit_UpdateDoorPositions);
        }

        public override void OnViewerInit()
        {
            base.OnViewerInit();
            Logger.Debug("sync door types form viewer init.");
            // Called before SyncDoorTypes, which reads CurrentCreationTypes.
            UpdateCreationTypes();
            SyncDoorTypes();
        }

        /// <summary>
        /// Returns null when the wall has no location curve or the opening has no rectangular
        /// boundary. Otherwise it returns the opening's width-by-height rectangle, centred on its
        /// boundary and extruded across the wall.
        /// </summary>
        protected override Solid? CreateOpeningSolid(Wall hostWall, Opening opening)
        {
            var wallCurve = (hostWall?.Location as LocationCurve)?.Curve;
            if (wallCurve == null)
            {
                Logger.Error("UpdateGeometry: wall curve - location curve missing!");
                return null;
            }

            if (!Util.TryGetRectBoundary(opening, out var boundaryCenter, out var boundaryWidth, out var boundaryHeight))
            {
                Logger.Error("FlexibleWindow.UpdateGeometry: TryGetRectBoundary failed!");
                return null;
            }

            // dir0 runs from the wall's start to its end; dir1 is the horizontal normal dir0 × Z.
            var dir0 = (wallCurve.GetEndPoint(1) - wallCurve.GetEndPoint(0)).Normalize();
            var dir1 = dir0.CrossProduct(XYZ.BasisZ);
            var wallWidth = UnitUtils.ConvertToInternalUnits(0.1, UnitTypeId.Meters);
            // The solid's thickness is half the wall width, or 0.1 m when the wall reports none.
            // The rectangle sits half that thickness back along dir1 and is extruded forward by
            // the full thickness, so it is centred on the boundary. A 0.2 m wall gives 0.1 m,
            // spanning 0.05 m on either side.
            if (hostWall.Width > 0)
                wallWidth = hostWall.Width / 2;
            // Corners go top-right, top-left, bottom-left, bottom-right along dir0, so the four
            // lines form one closed loop.
            var p0 = boundaryCenter + dir0 * boundaryWidth / 2 + XYZ.BasisZ * boundaryHeight / 2 - dir1 * wallWidth / 2;
            var p1 = boundaryCenter - dir0 * boundaryWidth / 2 + XYZ.BasisZ * boundaryHeight / 2 - dir1 * wallWidth / 2;
            var p2 = boundaryCenter - dir0 * boundaryWidth / 2 - XYZ.BasisZ * boundaryHeight / 2 - dir1 * wallWidth / 2;
            var p3 = boundaryCenter + dir0 * boundaryWidth / 2 - XYZ.BasisZ * boundaryHeight / 2 - dir1 * wallWidth / 2;
            var curves = new List<Curve>
            {
                Line.CreateBound(p0, p1),
                Line.CreateBound(p1, p2),
                Line.CreateBound(p2, p3),
                Line.CreateBound(p3, p0)
            };

            Logger.Debug($"use material id({m_materialId.Value})");
            // Uses the material id held in m_materialId and no graphics style.
            var ops = new SolidOptions(m_materialId, ElementId.InvalidElementId);
            var solid = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { CurveLoop.Create(curves) }, dir1, wallWidth, ops);
            return solid;
        }

        /// <summary>
        /// Searches every pair of walls for a gap that the point sits in. Each wall must be nearly
        /// parallel (|cos| &gt; 0.9) or nearly perpendicular (|cos| &lt; 0.1) to alignDir. A
        /// parallel wall contributes its end nearest the point. A perpendicular wall contributes
        /// Util.Project of the point along its direction, added to its start. The gap must be
        /// between minWidth and maxWidth long and aligned with alignDir to |cos| ≥ 0.99. Returns
        /// false when no pair qualifies.
        /// </summary>
        private bool GetGapAtPoint(XYZ point, double minWidth, double maxWidth, XYZ alignDir, out (Wall, Wall, XYZ, XYZ) gapInfo)
        {
            gapInfo = new();

            // 门和墙的中线可以偏离0.5m(门洞移动偏差导致)
            var maxOffset = UnitUtils.ConvertToInternalUnits(0.5, UnitTypeId.Meters);
            // minOffset and maxDist hold the best gap so far; the 10 m start caps the length of
            // the first accepted gap.
            double minOffset = 100;
            var collector = new FilteredElementCollector(SubApplication.Document);
            var list = collector.OfClass(typeof(Wall)).Cast<Wall>().ToList();
            var maxDist = UnitUtils.ConvertToInternalUnits(10, UnitTypeId.Meters);

            bool isWallHorV(Wall w, out bool isH, out bool isV)
            {
                isH = isV = false;
                if (w?.Location == null || w.Location is not LocationCurve)
                    return false;
                var curve = (w.Location as LocationCurve)?.Curve;
                if (curve == null)
                    return false;
                var p0 = curve.GetEndPoint(0);
                // Uses the absolute cosine, so the direction in which a wall was drawn does not
                // matter.
                var d = Math.Abs((curve.GetEndPoint(1) - p0).Normalize().DotProduct(alignDir));
                if (d > 0.9)
                {
                    isH = true;
                    return true;
                }
                if (d < 0.1)
                {
                    isV = true;
                    return true;
                }
                return false;
            }
            var inLine = (Wall w, out bool isH, out bool isV) =>
            {
                isH = isV = false;
                if (!isWallHorV(w, out isH, out isV))
                    return false;
                if (w?.Location == null || w.Location is not LocationCurve)
                    return false;
                var curve = (w.Location as LocationCurve)?.Curve;
                if (curve == null)
                    return false;
                var p0 = curve.GetEndPoint(0);
                var p1 = curve.GetEndPoint(1);
                var d = (p1 - p0).Normalize();
                var l = (p1 - p0).GetLength();
                if (isV)
                {
                    // A perpendicular wall is rejected when the projected offset of the point from
                    // either end is longer than the wall itself.
                    if (Util.Project(point - p0, d).GetLength() > l || Util.Project(point - p1, d).GetLength() > l)
                    {
                        return false;
                    }
                }
                return true;
            };

            // j starts at i + 1, so each unordered pair is checked once.
            for (int i = 0; i < list.Count - 1; ++i)
            {
                var wI = list[i];
                if (!inLine(wI, out var iH, out var iV))
                    continue;
                Util.GetWallInfo(wI, out var dI, out var dIP, out var pI0, out var pI1, out var wILength);
                XYZ? pI = null;
                XYZ? pJ = null;
                for (int j = i + 1; j < list.Count; ++j)
                {
                    var wJ = list[j];
                    if (!inLine(wJ, out var jH, out var jV))
                        continue;
                    Util.GetWallInfo(wJ, out var dJ, out var dJP, out var pJ0, out var pJ1, out var wJLength);
                    if (iH)
                    {
                        pI = (point - pI0).GetLength() < (point - pI1).GetLength() ? pI0 : pI1;
                    }
                    else
                    {
                        pI = Util.Project(point - pI0, dI) + pI0;
                    }
                    if (jH)
                    {
                        pJ = (point - pJ0).GetLength() < (point - pJ1).GetLength() ? pJ0 : pJ1;
                        if (!iH)
                            pI = Util.Project(pJ - pI0, dI) + pI0;
                    }
                    else
                    {
                        pJ = Util.Project(point - pJ0, dJ) + pJ0;
                    }

                    var delta = pJ - pI;
                    var p = delta.Normalize().CrossProduct(XYZ.BasisZ);
                    var dist = delta.GetLength();
                    if (dist < minWidth || dist > maxWidth || Math.Abs(delta.Normalize().DotProduct(alignDir)) < 0.99)
                        continue;
                    // offset is the detour through both edges minus the gap length, measured in
                    // plan, and is 0 when the point lies on the gap line. Example: 0.3 ft off the
                    // middle of a 4 ft gap gives 2 × √(4 + 0.09) − 4 ≈ 0.045 ft.
                    var offset = Util.ProjectOnPlane(point - pI, XYZ.BasisZ).GetLength() + Util.ProjectOnPlane(point - pJ, XYZ.BasisZ).GetLength() - dist;
                    if (offset > maxOffset)
                        continue;
                    // A gap shorter than the best so far always wins. One no more than 0.1
                    // internal units longer wins only with a smaller offset. maxDist then drops to
                    // the chosen length.
                    if (dist < maxDist || (dist - maxDist < 0.1 && offset < minOffset))
                    {
                        gapInfo.Item1 = wI;
                        gapInfo.Item2 = wJ;
                        gapInfo.Item3 = (XYZ)pI;
                        gapInfo.Item4 = (XYZ)pJ;
                        maxDist = dist;
                        minOffset = offset;
                    }
                }
            }

            return gapInfo.Item1 != null;
        }

        /// <summary>
        /// Builds a wall at Z = 0 between the gap ends, with the reference wall's type and level,
        /// the given height, no offset, not flipped and non-structural. Joins are allowed at both
        /// ends. It needs an open transaction from the caller; any failure is logged and yields
        /// null.
        /// </summary>
        private Wall? TryFillWallGap(Wall refWall, XYZ gap0, XYZ gap1, double height)
        {
            Wall? fillWall = null;
            try
            {
                var wallCurve = Line.CreateBound(new XYZ(gap0.X, gap0.Y, 0), new XYZ(gap1.X, gap1.Y, 0));
                fillWall = Wall.Create(SubApplication.Document, wallCurve, refWall.WallType.Id, refWall.LevelId, height, 0, false, false);
                WallUtils.AllowWallJoinAtEnd(fillWall, 0);
                WallUtils.AllowWallJoinAtEnd(fillWall, 1);
            }
            catch (Exception e)
            {
                Logger.Debug("fill gap failed" + e.Message);
            }
            return fillWall;
        }

        /// <summary>
        /// item holds the door's two end points and a height; the door centre is their midpoint and
        /// the opening width is their distance. A wall found at the centre is rejected with null
        /// when its info cannot be read or it is shorter than 1.5 m. With no wall there, a gap
        /// between openingWidth and 1.5 × openingWidth is looked for and filled with a new wall.
        /// </summary>
        protected override Wall? GetHostWall((XYZ, XYZ, double) item, out XYZ doorCenter, out double openingWidth)
        {
            var pointC = (item.Item2 + item.Item1) / 2;
            var heightC = item.Item3;
            Wall? hostWall = null;
            var delta = item.Item2 - item.Item1;
            openingWidth = delta.GetLength();
            var dir = delta.Normalize();
            var dir1 = dir.CrossProduct(XYZ.BasisZ);
            var defaultWallWidth = UnitUtils.ConvertToInternalUnits(0.1, UnitTypeId.Meters);
            var minWallLength = UnitUtils.ConvertToInternalUnits(1.5, UnitTypeId.Meters);

            doorCenter = pointC;
            try
            {
                // A lookup error is only logged, and the gap search follows.
                hostWall = Util.GetWallFromPoint(pointC);
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
            }
            if (hostWall != null)
            {
                if (!Util.GetWallInfo(hostWall, out var p0, out var p1, out var p2, out var p3, out var hostWallLength) || hostWallLength < minWallLength)
                {
                    return null;
                }
            }

            if (hostWall == null)
            {
                //检测是否在墙之间的空隙，如果是则填充空隙
                if (GetGapAtPoint(pointC, openingWidth, openingWidth * 1.5, dir, out var gapInfo))
                {
                    // The fill height is the reference wall's user height, or the requested height
                    // plus 1 internal unit when that parameter is missing.
                    var prevariableHeight = heightC + 1;
                    var paraHeight = gapInfo.Item1.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
                    if (paraHeight != null && paraHeight.HasValue)
                        prevariableHeight = paraHeight.AsDouble();
                    using Transaction trans = new Transaction(SubApplication.Document, "fill door gap with wall");
                    trans.Start();
                    hostWall = TryFillWallGap(gapInfo.Item1, gapInfo.Item3, gapInfo.Item4, prevariableHeight);
                    // Committed even when the fill wall could not be made; null is then returned.
                    trans.Commit();
                    // The door moves to the gap's midpoint but keeps the requested Z.
                    doorCenter = (gapInfo.Item3 + gapInfo.Item4) / 2;
                    doorCenter = new XYZ(doorCenter.X, doorCenter.Y, pointC.Z);
                    var gapLength = (gapInfo.Item4 - gapInfo.Item3).GetLength();
                    var offset = 0.4;
                    // At least 0.4 internal units of gap must remain beside the door. A 3.0 gap
                    // with a 2.8 opening leaves 0.2, so the width becomes 2.6.
                    if (gapLength - openingWidth < offset)
                    {
                        openingWidth = gapLength - offset;
                    }
                    Logger.Debug($"gap filed:{hostWall != null} openingWidth:{openingWidth} gapLength:{(gapInfo.Item4 - gapInfo.Item3).GetLength()}");
                }
                else
                {
                    Logger.Error("no gap found!!!");
                }
            }
            return hostWall;
        }

        public override BuiltInCategory CreationCategory => BuiltInCategory.OST_Doors;

        public override string CreationMaterialName => Constants.DefaultFlexibleDoorMaterialName;

        public override string GetName() => "DoorCreationEventHandle";

        /// <summary>
        /// Rebuilds LocalData.DoorTypes in place from CurrentCreationTypes, skipping null entries.
        /// Width and height are converted to millimetres and truncated to int, or set to 0 when the
        /// parameter is missing. The list is marked dirty only when it is non-empty, so an emptied
        /// list is not flagged.
        /// </summary>
        void SyncDoorTypes()
        {
            var types = CurrentCreationTypes;
            var data = RevitNetworking.LocalData;
            if (data.DoorTypes == null)
                data.DoorTypes = new List<FamilySymbolData>();
            else
                data.DoorTypes.Clear();

            if (types != null)
            {
                foreach (var type in types)
                {
                    if (type == null)
                        continue;
                    if (!Util.TryGetDoubleParameter(type, BuiltInParameter.GENERIC_WIDTH, out double width))
                        width = 0;
                    else
                        width = UnitUtils.ConvertFromInternalUnits(width, UnitTypeId.Millimeters);
                    if (!Util.TryGetDoubleParameter(type, BuiltInParameter.GENERIC_HEIGHT, out double height))
                        height = 0;
                    else
                        height = UnitUtils.ConvertFromInternalUnits(height, UnitTypeId.Millimeters);
                    data.DoorTypes.Add(new FamilySymbolData()
                    {
                        Id = type.Id.Value,
                        Name = type.Name,
                        Family = type.FamilyName,
                        Width = (int)width,
                        Height = (int)height
                    });
                }
            }

            if (data.DoorTypes.Count > 0)
            {
                data.MarkDirty(RemoteDataUpdateReason.Revit_UpdateDoorTypes);
            }
        }

        protected override void OnAICreationResult(bool success)
        {
            base.OnAICreationResult(success);
            // Status 0 reports success and -1 failure, each with its localized message.
            if (success)
            {
                RevitNetworking.LocalData.AddEvent(new OneClickRespond()
                {
                    Module = RevitEvent.ERevitCommandType.Door,
                    Status = 0,
                    Message = Resources.Strings.tip_oneclick_respond_door_success
                });
            }
            else
            {
                RevitNetworking.LocalData.AddEvent(new OneClickRespond()
                {
                    Module = RevitEvent.ERevitCommandType.Door,
                    Status = -1,
                    Message = Resources.Strings.tip_oneclick_respond_door_failed
                });
            }
        }
    }
}
