/*
 * Specialises the shared flexible-opening workflow for windows by fixing the opening type, updater
 * id, category and material, and by answering the base hooks for positions and host walls. Each
 * lifecycle override calls the base first. It then pushes the current window family types into
 * RevitNetworking.LocalData and marks them dirty for sending to the viewer. Draw requests from the
 * viewer are filtered to windows before reaching the base drawing helpers. Toolbar commands and
 * one-click results go back as events on the same LocalData.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using static DordaTra.RevitEvent;
using static DordaTra.ViewerEvent;
using DordaTra.Resources;

namespace DordaTra
{
    public class WindowCreation : FlexibleOpeningCreation
    {
        public override ECustomOpeningType CustomOpeningType { get { return ECustomOpeningType.Window; } }

        protected override string m_updaterGuid { get { return Constants.FlexibleWindowUpdaterId; } }

        /// <summary>
        /// The base handling runs first. Only the windows toolbar click then queues a window
        /// command, and the null-conditional skips it when LocalData does not exist yet.
        /// </summary>
        public override void OnUICommand(EUICommand command, ExternalCommandData revit, ref string message, ElementSet elements)
        {
            base.OnUICommand(command, revit, ref message, elements);
            if (command == EUICommand.ToolbarWindowsClick)
            {
                RevitNetworking.LocalData?.AddEvent(new RevitCommand { Command = ERevitCommandType.Window });
            }
        }
        public override void OnLCCViewerLaunched()
        {
            base.OnLCCViewerLaunched();
            SyncWindowTypes();
        }

        public override void OnDocumentOpenOrCreate(object sender, RevitAPIPostDocEventArgs e)
        {
            base.OnDocumentOpenOrCreate(sender, e);
            SyncWindowTypes();
        }

        public override void OnDocumentChanged(object sender, DocumentChangedEventArgs args)
        {
            base.OnDocumentChanged(sender, args);
            SyncWindowTypes();
        }

        /// <summary>
        /// UpdateCreationTypes runs before SyncWindowTypes, so the list pushed to the viewer is
        /// built from freshly gathered creation types.
        /// </summary>
        public override void OnViewerInit()
        {
            base.OnViewerInit();
            UpdateCreationTypes();
            SyncWindowTypes();
        }

        /// <summary>
        /// Both draw event kinds are used only when their Type is Window. Any other type returns
        /// without drawing, and other events do nothing here after the base call.
        /// </summary>
        public override void OnViewerEvent(object evt)
        {
            base.OnViewerEvent(evt);
            if (evt is DrawSingleFamilyInstanceData)
            {
                var treausreEvent = evt as DrawSingleFamilyInstanceData;
                if (treausreEvent == null || treausreEvent.Type != EFamilyInstanceType.Window)
                    return;

                TryDrawSingleFamilyInstance(treausreEvent);
            }
            else if (evt is DrawAIFamilyInstancesData)
            {
                var treausreEvent = evt as DrawAIFamilyInstancesData;
                if (treausreEvent == null || treausreEvent.Type != EFamilyInstanceType.Window)
                    return;

                TryDrawFlexibleInstances(treausreEvent);
            }
        }

        /// <summary>
        /// Replaces the stored window points wholesale with the flat float list from the base, then
        /// flags the change so it is sent.
        /// </summary>
        protected override void SyncInstancePositions(List<float> positions)
        {
            LocalData.WindowPoints = positions;
            LocalData.MarkDirty(RemoteDataUpdateReason.Revit_UpdateWindowPositions);
        }

        /// <summary>
        /// Maps a drawn segment (start, end, and a double not read here) to a host wall, or null
        /// when none fits. The opening width is the segment length and its center is the midpoint.
        /// A 0.2 m margin, about 0.656 internal feet, limits placement, and the segment must be
        /// nearly parallel to the wall (absolute cosine of at least 0.99).
        /// </summary>
        protected override Wall GetHostWall(ValueTuple<XYZ, XYZ, double> item, out XYZ windowCenter, out double openingWidth)
        {
            XYZ point0 = item.Item1;
            XYZ point1 = item.Item2;
            XYZ midPoint = (point1 + point0) / 2;
            Wall wall = null;
            openingWidth = (point1 - point0).GetLength();
            windowCenter = midPoint;
            double minMargin = UnitUtils.ConvertToInternalUnits(0.2, UnitTypeId.Meters);

            try
            {
                // A lookup failure is only logged. The wall stays null, and the GetWallInfo check
                // below decides the result.
                wall = Util.GetWallFromPoint(midPoint);
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
            }

            if (Util.GetWallInfo(wall, out XYZ wallDirection, out XYZ _, out XYZ wallPoint0, out XYZ wallPoint1, out double wallLength))
            {
                if (Math.Abs(wallDirection.DotProduct((item.Item2 - item.Item1).Normalize())) < 0.99)
                    return null;

                // When the wall cannot hold the opening plus the margin, the opening is shrunk and
                // centered on the wall at the original height. Example: a 3.5 ft wall and a 3 ft
                // segment leave 0.5, which is below 0.656, so the width becomes about 2.84 ft.
                if (wallLength - openingWidth < minMargin)
                {
                    openingWidth = wallLength - minMargin;
                    var wallCenter = (wallPoint1 + wallPoint0) / 2;
                    windowCenter = new XYZ(wallCenter.X, wallCenter.Y, windowCenter.Z);
                }
                else
                {
                    // The free length past the opening's outer edge is half the wall length minus
                    // the center's offset along the wall minus half the width. Example: a 10 ft
                    // wall, a 3 ft width and a center 3 ft off the wall center give 5 - 4.5 = 0.5.
                    // That is above the 0.328 half margin, so the wall is kept.
                    double remainingSpace = wallLength / 2 - (Util.Project(windowCenter - (wallPoint1 + wallPoint0) / 2, wallDirection).GetLength() + openingWidth / 2);
                    if (remainingSpace < minMargin / 2)
                        return null;
                }

                return wall;
            }
            return null;
        }

        public override BuiltInCategory CreationCategory { get { return BuiltInCategory.OST_Windows; } }

        public override string CreationMaterialName { get { return Constants.DefaultFlexibleWindowMaterialName; } }

        public override string GetName()
        {
            return "WindowCreationEventHandle";
        }

        /// <summary>
        /// Rebuilds LocalData.WindowTypes in place from CurrentCreationTypes and skips null
        /// entries. Width and height come from the family parameters, converted to millimeters and
        /// truncated to int, and a missing parameter gives 0. The dirty flag is set only when at
        /// least one type was added, so this method does not flag an emptied list.
        /// </summary>
        private void SyncWindowTypes()
        {
            var types = CurrentCreationTypes;
            var data = RevitNetworking.LocalData;
            if (data.WindowTypes == null)
                data.WindowTypes = new List<FamilySymbolData>();
            else
                data.WindowTypes.Clear();

            if (types != null)
            {
                foreach (var type in types)
                {
                    if (type == null) continue;

                    if (Util.TryGetDoubleParameter(type, BuiltInParameter.FAMILY_WIDTH_PARAM, out var width))
                        width = UnitUtils.ConvertFromInternalUnits(width, UnitTypeId.Millimeters);
                    else
                        width = 0;
                    if (Util.TryGetDoubleParameter(type, BuiltInParameter.FAMILY_HEIGHT_PARAM, out var height))
                        height = UnitUtils.ConvertFromInternalUnits(height, UnitTypeId.Millimeters);
                    else
                        height = 0;

                    data.WindowTypes.Add(new FamilySymbolData
                    {
                        Id = type.Id.Value,
                        Name = type.Name,
                        Family = type.FamilyName,
                        Width = (int)width,
                        Height = (int)height,
                    });
                }
            }

            // mark as dirty if there are window types to be send
            if (data.WindowTypes.Count > 0)
                data.MarkDirty(RemoteDataUpdateReason.Revit_UpdateWindowTypes);
        }

        /// <summary>
        /// Reports the AI creation outcome with Status 0 and the success tip, or Status -1 and the
        /// failure tip.
        /// </summary>
        protected override void OnAICreationResult(bool success)
        {
            base.OnAICreationResult(success);
            if (success)
                RevitNetworking.LocalData.AddEvent(new OneClickRespond { Module = ERevitCommandType.Window, Status = 0, Message = Strings.tip_oneclick_respond_window_success });
            else
                RevitNetworking.LocalData.AddEvent(new OneClickRespond { Module = ERevitCommandType.Window, Status = -1, Message = Strings.tip_oneclick_respond_window_failed });

        }
    }
}
