/*
 * Keeps a viewer in step with the walls of the open Revit document and turns its wall-drawing
 * requests into wall-creation work. Document open, document changes and viewer launch push a
 * sorted list of wall types to RevitNetworking.LocalData. Document open, document changes and the
 * OnWallCreation callback set a dirty flag, and OnIdling consumes it by resending the endpoints of
 * every wall. Incoming DrawingWallsData is validated, converted to Revit internal coordinates,
 * stored on a WallCreationExternalEvent and raised. That event is built on document open, so
 * drawing requests that arrive before then are dropped.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using System.Collections.Generic;

using System;
using System.Linq;
using System.Windows;
using static Autodesk.Revit.DB.SpecTypeId;


namespace DordaTra
{
    public class WallCreation : SubApplication
    {
        /// <summary>
        /// Cleared only in OnIdling after SyncLCCWalls, so several changes between two idle calls
        /// cause a single resync.
        /// </summary>
        private bool m_wallExtraInfoDirty = false;

        private WallCreationExternalEvent m_wallEvent;

        public override void OnDocumentOpenOrCreate(object sender, RevitAPIPostDocEventArgs e)
        {
            base.OnDocumentOpenOrCreate(sender, e);
            m_wallExtraInfoDirty = true;

            // A fresh event is built for each opened document, bound to the document current at
            // that moment and to OnWallCreation as its callback.
            m_wallEvent = new WallCreationExternalEvent(SubApplication.Document, OnWallCreation);
            SyncWalltypes();
        }

        public override void OnLCCViewerLaunched()
        {
            base.OnLCCViewerLaunched();
            SyncWalltypes();
        }

        public override void OnUICommand(EUICommand command, ExternalCommandData revit, ref string message, ElementSet elements)
        {
            base.OnUICommand(command, revit, ref message, elements);

            if (command == EUICommand.ToolbarWallsClick)
            {
                // When LocalData is null the toolbar click is simply not recorded.
                RevitNetworking.LocalData?.AddEvent(new RevitEvent.RevitCommand { Command = RevitEvent.ERevitCommandType.Wall });
            }
        }


        /// <summary>
        /// Needs m_wallEvent from OnDocumentOpenOrCreate; any missing level, wall type or malformed
        /// position list aborts the request without raising anything.
        /// </summary>
        private void DrawWallsFromEvent(ViewerEvent.DrawingWallsData data)
        {
            if (data == null)
                return;

            if (m_wallEvent == null || SubApplication.Document == null)
                return;

            WallType type = SubApplication.Document.GetElement(new ElementId(data.WallTypeId)) as WallType;

            Level bottomLevel = SubApplication.Document.GetElement(new ElementId(data.BottomLevelId)) as Level;
            Level topLevel = SubApplication.Document.GetElement(new ElementId(data.TopLevelId)) as Level;

            int bottomOffset = data.BottomOffset;
            int topOffset = data.TopOffset;

            bool isClosed = data.CloseWall;
            List<XYZ> points = new List<XYZ>();

            List<float> positions = data.Positions;
            bool isAIDrawing = data.AIDrawing;

            // Positions are flat x,y,z triples and at least two points are needed: 9 floats give 3
            // points, while 7 or 3 floats are rejected.
            if (type == null || bottomLevel == null || topLevel == null || positions== null || positions.Count < 6 || positions.Count % 3 != 0)
            {
                Logger.Error("HandDrawingWallsData Error!!");
                return;
            }


            for (int i = 0; i < positions.Count; i += 3)
            {
                var p = Util.UnityToInternalCoordinate(positions[i], positions[i + 1], positions[i + 2]);
                points.Add(p);
            }

            // Hand-drawn polylines are expanded into consecutive start/end pairs by doubling every
            // interior point, so A,B,C becomes A,B,B,C (two segments); a two-point line and AI
            // drawings keep their list unchanged.
            if(!isAIDrawing && points.Count > 2)
            {
                List<XYZ> points1 = new List<XYZ>();
                points1.Add(points[0]);
                for (int i = 1; i <= points.Count - 2; i++)
                {
                    points1.Add(points[i]);
                    points1.Add(points[i]);
                }
                points1.Add(points[points.Count - 1]);
                points = points1;
                
            }

            m_wallEvent.WallType = type;
            m_wallEvent.Points = points;
            m_wallEvent.BottomLevel = bottomLevel;
            // Checked after expansion: three drawn points become four and may close, while a
            // two-point line stays at two and never closes.
            m_wallEvent.IsCloseWall = isClosed && !isAIDrawing && points.Count > 2;
            m_wallEvent.TopLevel = topLevel;
            m_wallEvent.BottomOffset = bottomOffset;
            m_wallEvent.TopOffset = topOffset;
            m_wallEvent.WallOffset = 0;
            m_wallEvent.IsAIDrawing = isAIDrawing;

            // Every request property is assigned first so the raised event carries the complete
            // request.
            m_wallEvent.Raise();
        }

        public override void OnViewerEvent(object evt)
        {
            base.OnViewerEvent(evt);

            // Other viewer event types are ignored by this sub-application.
            if (evt as ViewerEvent.DrawingWallsData != null)
            {
                var data = evt as ViewerEvent.DrawingWallsData;
                DrawWallsFromEvent(data);
            }
        }

        private void OnWallCreation()
        {
            m_wallExtraInfoDirty = true;
        }

        /// <summary>
        /// Publishes six floats per wall, start x,y,z then end x,y,z in viewer coordinates, taken
        /// from the ends of its location curve, so an arc wall is reduced to its two endpoints.
        /// Walls without a LocationCurve are skipped.
        /// </summary>
        private void SyncLCCWalls()
        {
            if (SubApplication.Document == null)
                return;

            var allWalls = new FilteredElementCollector(SubApplication.Document)
                            ?.OfClass(typeof(Wall))
                            ?.Cast<Wall>();

            if (allWalls == null)
                return;

            var cornerList = new List<float>();
            try
            {
                foreach (var w in allWalls)
                {
                    var locationCurve = w.Location as LocationCurve;
                    var curve = locationCurve?.Curve;
                    if (curve == null)
                        continue;

                    var p1 = curve.GetEndPoint(0);
                    var p2 = curve.GetEndPoint(1);

                    var p1InWorld = Util.InternalToUnityCoordinate(p1);
                    var p2InWorld = Util.InternalToUnityCoordinate(p2);

                    cornerList.Add((float)p1InWorld.X);
                    cornerList.Add((float)p1InWorld.Y);
                    cornerList.Add((float)p1InWorld.Z);

                    cornerList.Add((float)p2InWorld.X);
                    cornerList.Add((float)p2InWorld.Y);
                    cornerList.Add((float)p2InWorld.Z);
                }
            }
            catch (System.Exception ex)
            {
                Logger.Error(ex.Message);
            }

            // Runs even after an exception, so the viewer can receive a partial list; a document
            // without walls publishes an empty one.
            RevitNetworking.LocalData.WallPoints = cornerList;
            RevitNetworking.LocalData.MarkDirty(RemoteDataUpdateReason.Revit_UpdateWallCorners);
        }

        public override void OnDocumentChanged(object sender, DocumentChangedEventArgs args)
        {
            base.OnDocumentChanged(sender, args);

            // Any document change resends wall types and schedules a wall endpoint resync on the
            // next idle.
            SyncWalltypes();
            m_wallExtraInfoDirty = true;
        }


        public override void OnIdling()
        {
            base.OnIdling();

            if (m_wallExtraInfoDirty)
            {
                SyncLCCWalls();
                m_wallExtraInfoDirty = false;
            }
        }

        /// <summary>
        /// Interior types come first, ordered by ascending width; the rest follow by descending
        /// score, where a Basic type scores 100 minus its function's enum value (value 1 scores
        /// 99), Stacked scores 3, Curtain 2, Unknown 1 and any other kind -1.
        /// </summary>
        private void SyncWalltypes()
        {
            var allWalltypes = new FilteredElementCollector(SubApplication.Document)
                .OfClass(typeof(WallType))
                .Select(e => e as WallType);
            

            var systemWalltypes = allWalltypes
                ?.Where(w => w != null && w.Function == WallFunction.Interior)
                ?.OrderBy(w => w.Width);

            var stackedWalltypes = allWalltypes
                ?.Where(w => w != null && w.Function != WallFunction.Interior)
                ?.OrderByDescending(w =>
                {
                    switch (w.Kind)
                    {
                        case WallKind.Unknown: return 1;
                        case WallKind.Basic: return 100 - (int)w.Function;
                        case WallKind.Curtain: return 2;
                        case WallKind.Stacked: return 3;
                        default:
                            return -1;
                    }
                })
                ?.ToList();

            var allEffectiveWalltypes = new List<WallType>();

            if (systemWalltypes != null && systemWalltypes.Count() > 0)
                allEffectiveWalltypes.AddRange(systemWalltypes);
            
            if (stackedWalltypes != null && stackedWalltypes.Count > 0)
                allEffectiveWalltypes.AddRange(stackedWalltypes);

            // The existing list is cleared in place rather than replaced.
            var dirtyPlugin = RevitNetworking.LocalData;
            if (dirtyPlugin.WallTypes == null)
                dirtyPlugin.WallTypes = new List<WallTypeData>();
            else
                dirtyPlugin.WallTypes.Clear();

            if (allEffectiveWalltypes != null)
            {
                foreach (var walltype in allEffectiveWalltypes)
                {
                    if (walltype == null) continue;
                    // Thiness is the width in millimetres truncated by the int cast, so 200.7 mm
                    // is sent as 200.
                    dirtyPlugin.WallTypes.Add(new WallTypeData()
                    {
                        Id = walltype.Id.Value,
                        Name = walltype.Name,
                        Family = walltype.FamilyName,
                        Thiness = (int)UnitUtils.ConvertFromInternalUnits(walltype.Width, UnitTypeId.Millimeters),
                    });
                }
            }

            // An empty result still clears the list but sends no update.
            if (dirtyPlugin.WallTypes.Count > 0)
                dirtyPlugin.MarkDirty(RemoteDataUpdateReason.Revit_UpdateWallTypes);
        }
    }
}
