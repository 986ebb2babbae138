/*
 * Queues wall creation through Revit's external event mechanism so that walls drawn in an editor
 * or by AI are built during the handler's Execute call. The outer class holds a private handler
 * and forwards every setting property to it. Callers set the properties and then call Raise. Revit
 * later runs Execute, which reads whatever values are present at that moment. Execute validates
 * the points and levels, creates one wall per point pair inside a single transaction, and for AI
 * drawing posts a success or failure response to RevitNetworking.LocalData.
 */
using System;
using System.Collections.Generic;
using static DordaTra.RevitEvent;
using DordaTra.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DordaTra
{
    public class WallCreationExternalEvent
    {
        /// <summary>
        /// Holds the wall settings between Raise and execution. Points are read as consecutive
        /// start/end pairs, and the offsets are integer millimeters.
        /// </summary>
        private class CreateWallEventHandler : IExternalEventHandler
        {
            public WallType WallType { get; set; }

            public List<XYZ> Points { get; set; }

            public bool IsCloseWall { get; set; }

            public bool IsAIDrawing { get; set; }

            public Level BottomLevel { get; set; }

            public Level TopLevel { get; set; }

            public int BottomOffset { get; set; }

            public int TopOffset { get; set; }

            public int WallOffset { get; set; }

            private Document m_doc;

            private Action m_onWallCreation;

            private string m_lastCreationError;

            public CreateWallEventHandler(Document doc, Action onWallCreation)
            {
                m_doc = doc;
                m_onWallCreation = onWallCreation;
            }

            /// <summary>
            /// Builds one straight wall from the XY of two points at Z 0, so its vertical placement
            /// comes only from the level, the bottom offset and the given height. It returns null
            /// instead of throwing when the type is missing or Wall.Create fails. This lets the
            /// caller skip that segment and keep the rest of the batch.
            /// </summary>
            private Wall CreateWallInTransaction(Document document, XYZ point0, XYZ point1, ElementId bottomLevelId, double height, double bottomOffset)
            {
                if (WallType == null)
                {
                    Logger.Error("wall create failed, wall type missing!");
                    return null;
                }

                // Line.CreateBound sits outside the try. A pair whose points are too close
                // therefore throws up to Execute, whose catch rolls back the whole transaction.
                Autodesk.Revit.DB.Curve curve = Line.CreateBound(new XYZ(point0.X, point0.Y, 0), new XYZ(point1.X, point1.Y, 0));
                try
                {
                    // The two false arguments leave the wall unflipped and non-structural.
                    Wall wall = Wall.Create(document, curve, WallType.Id, bottomLevelId, height, bottomOffset, false, false);
                    if (wall != null)
                    {
                        // Joins are allowed at both ends, index 0 and 1, so adjoining walls from
                        // the same batch can join.
                        WallUtils.AllowWallJoinAtEnd(wall, 0);
                        WallUtils.AllowWallJoinAtEnd(wall, 1);
                        Logger.Debug($"wall create success, height:{height}, point0:{point0} point1:{point1}");
                        return wall;
                    }

                    m_lastCreationError = DordaTra.Resources.Strings.MessageBox_UnknownError;
                    Logger.Error($"wall create failed, height:{height}, point0:{point0} point1:{point1}");
                }
                catch (Exception ex)
                {
                    // Logs the curve length beside the application's short curve tolerance so the
                    // two can be compared when creation throws.
                    Logger.Error($"curve length:{curve.Length} ? {document.Application.ShortCurveTolerance}");
                    Logger.Error(ex.Message);
                    m_lastCreationError = ex.Message;
                }

                return null;
            }

            /// <summary>
            /// Each check only sets hasError, so every problem is logged in one pass before
            /// anything is created.
            /// </summary>
            public void Execute(UIApplication app)
            {
                var doc = MainApplication.Document;

                bool hasError = false;
                if (Points == null || Points.Count < 2)
                {
                    Logger.Error("创建墙失败，点异常!");
                    hasError = true;
                }
                else if (Points.Count % 2 != 0)
                {
                    Logger.Error("创建墙失败，点数量异常!");
                    hasError = true;
                }

                if (BottomLevel == null)
                {
                    Logger.Error("CreateWallEventHandler: bottom level not found.");
                    hasError = true;
                }

                if (TopLevel == null)
                {
                    Logger.Error("CreateWallEventHandler: top level not found.");
                    hasError = true;
                }

                if (BottomLevel != null && TopLevel != null && TopLevel.Elevation - BottomLevel.Elevation <= 0)
                {
                    Logger.Error("CreateWallEventHandler: top level is lower then bottom one.");
                    hasError = true;
                }

                // The height runs from the bottom offset up to the top level plus the top offset.
                // Example: levels at 0 and 3000 mm with BottomOffset 200 and TopOffset 0 give 3000
                // + 0 - 200 = 2800 mm, expressed in internal feet. On error the height is 0 and is
                // not used.
                double height = hasError ? 0 : TopLevel.Elevation - BottomLevel.Elevation + UnitUtils.ConvertToInternalUnits(TopOffset, UnitTypeId.Millimeters) - UnitUtils.ConvertToInternalUnits(BottomOffset, UnitTypeId.Millimeters);
                double bottomOffset = UnitUtils.ConvertToInternalUnits(BottomOffset, UnitTypeId.Millimeters);


                // Collects each created wall with its segment. Success depends on its count, so a
                // batch in which every wall failed still counts as an error.
                var valueTupleList = new List<ValueTuple<Wall, XYZ, XYZ>>();
                if (!hasError)
                {
                    using (var transaction = new Transaction(doc, "create wall from wall creation editor"))
                    {
                        if (transaction.Start() == TransactionStatus.Started)
                        {
                            try
                            {
                                // Points go in pairs (0,1), (2,3) and so on. The loop bound keeps
                                // i + 1 within the list.
                                for (int i = 0; i < Points.Count - 1; i += 2)
                                {
                                    XYZ point0 = Points[i];
                                    XYZ point1 = Points[i + 1];
                                    var wall = CreateWallInTransaction(doc, point0, point1, BottomLevel.Id, height, bottomOffset);
                                    if (wall != null)
                                    {
                                        valueTupleList.Add(ValueTuple.Create(wall, point0, point1));
                                    }
                                }

                                // Closing adds one wall from the last point back to the first when
                                // there are more than two points and the ends are more than 0.01
                                // ft apart. Example: four points give walls 0-1, 2-3 and the
                                // closing wall 3-0.
                                if (IsCloseWall && Points.Count > 2 && (Points[0] - Points[Points.Count - 1]).GetLength() > 0.01f)
                                {
                                    var wall = CreateWallInTransaction(doc, Points[Points.Count - 1], Points[0], BottomLevel.Id, height, bottomOffset);
                                    if (wall != null)
                                    {
                                        valueTupleList.Add(ValueTuple.Create(wall, Points[Points.Count - 1], Points[0]));
                                    }
                                }

                                transaction.Commit();
                            }
                            catch (Exception ex)
                            {
                                // An exception here discards every wall of the batch, including
                                // ones already created, and marks the run as failed.
                                Logger.Error(ex.Message);
                                transaction.RollBack();
                                valueTupleList.Clear();
                                hasError = true;
                            }
                        }
                    }
                }

                if (valueTupleList.Count == 0)
                {
                    hasError = true;
                }

                // Only AI drawing reports back, with Status 0 and the success tip or Status -1 and
                // the failure tip.
                if (IsAIDrawing)
                {
                    if (!hasError)
                    {
                        RevitNetworking.LocalData.AddEvent(new OneClickRespond { Module = ERevitCommandType.Wall, Status = 0, Message = Strings.tip_oneclick_respond_wall_success });
                    }
                    else
                    {
                        RevitNetworking.LocalData.AddEvent(new OneClickRespond { Module = ERevitCommandType.Wall, Status = -1, Message = Strings.tip_oneclick_respond_wall_failed });
                    }
                }
            }

            public string GetName()
            {
                return "LCCCreateWallEvent";
            }
        }

        /// <summary>
        /// m_event is created from m_handler, and raising it makes Revit call the handler's
        /// Execute.
        /// </summary>
        private CreateWallEventHandler m_handler;
        private ExternalEvent m_event;

        public WallType WallType
        {
            get { return m_handler.WallType; }
            set { m_handler.WallType = value; }
        }

        public List<XYZ> Points
        {
            get { return m_handler.Points; }
            set { m_handler.Points = value; }
        }

        public bool IsCloseWall
        {
            get { return m_handler.IsCloseWall; }
            set { m_handler.IsCloseWall = value; }
        }

        public bool IsAIDrawing
        {
            get { return m_handler.IsAIDrawing; }
            set { m_handler.IsAIDrawing = value; }
        }

        public Level BottomLevel
        {
            get { return m_handler.BottomLevel; }
            set { m_handler.BottomLevel = value; }
        }

        public Level TopLevel
        {
            get { return m_handler.TopLevel; }
            set { m_handler.TopLevel = value; }
        }

        public int BottomOffset { get { return m_handler.BottomOffset; } set { m_handler.BottomOffset = value; } }

        public int TopOffset { get { return m_handler.TopOffset; } set { m_handler.TopOffset = value; } }

        public int WallOffset { get { return m_handler.WallOffset; } set { m_handler.WallOffset = value; } }

        /// <summary>
        /// Static, so every instance shares it. It holds the TopLevel as of the latest Raise,
        /// whether or not that creation later succeeds.
        /// </summary>
        public static Level LastTopLevel { get; private set; }



        /// <summary>
        /// The handler is built first so that ExternalEvent.Create can register it.
        /// </summary>
        public WallCreationExternalEvent(Document document, Action onWallCreation)
        {
            m_handler = new CreateWallEventHandler(document, onWallCreation);
            m_event = ExternalEvent.Create(m_handler);
        }

        /// <summary>
        /// Disposes only the external event, because the handler holds nothing disposable.
        /// </summary>
        public void Dispose()
        {
            m_event?.Dispose();
        }

        public void Raise()
        {
            // The level is recorded when the request is queued, not when Execute runs. Property
            // changes made before execution therefore do not affect it.
            LastTopLevel = TopLevel;
            m_event?.Raise();
        }
    }
}
