/*
 * Wraps a Revit external event that creates levels from a list of name and point pairs. Callers
 * fill Origins, which forwards to the handler's list, and then call Raise. Revit later runs
 * Execute on its API thread, which sorts the points by Z and creates one uniquely named level per
 * point inside a single transaction. When there are exactly two points it can also add a floor
 * plan and a ceiling plan. After every run the list is cleared and a success or failure result is
 * posted to RevitNetworking.LocalData.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using DordaTra.Resources;

namespace DordaTra
{
      
    public class ExternalAILevelAutoCreationEvent
    {
        /// <summary>
        /// Only the Z of each point is used, as the level elevation. When the transaction starts,
        /// Execute replaces the handler's list with a sorted copy and clears that copy, so a list
        /// assigned here keeps its own entries.
        /// </summary>
        public List<(string, XYZ)> Origins { get => m_handler.Origins; set => m_handler.Origins = value; }

        class ExternalAILevelCreateEventHandler : IExternalEventHandler
        {
            private Document m_doc;
            public List<(string, XYZ)> Origins = new List<(string, XYZ)>();


            static int m_aiLevelIndex = 0;
            /// <summary>
            /// Execute does nothing when the document given here is null.
            /// </summary>
            public ExternalAILevelCreateEventHandler(Autodesk.Revit.DB.Document document)
            {
                this.m_doc = document;
                Origins = new List<(string, XYZ)>();
            }

            /// <summary>
            /// Revit calls this some time after Raise. A null document returns before any response
            /// event is posted.
            /// </summary>
            public void Execute(UIApplication app)
            {

                if (m_doc == null)
                {
                    return;
                }
                CreateNewLevel();

            }

            /// <summary>
            /// The name Revit uses to identify this handler.
            /// </summary>
            public string GetName()
            {
                return "AI Create Level Event Handle";
            }

            void CreateNewLevel()
            {
                bool isFail = false;
                int createdLevelCount = 0;
                // An empty or null list gives a failure message and sets isFail, so the
                // transaction is skipped but a failure response is still posted.
                string message = this.Origins == null || Origins.Count == 0 ? Strings.tip_oneclick_respond_level_failed : Strings.tip_oneclick_respond_level_success;
                if (this.Origins == null || Origins.Count() == 0)
                {
                    message = Strings.tip_oneclick_respond_level_failed;
                    isFail = true;
                }
                // Holds the names already in use, so that each new level gets a name that doesn't
                // collide with them.
                HashSet<string> existLevelName = new HashSet<string>();

                // Existing names are read from MainApplication.Document, the document last created
                // or opened.
                IEnumerable<Level> levelList = new FilteredElementCollector(MainApplication.Document)?.OfClass(typeof(Level))?.Cast<Level>() as IEnumerable<Level>;
                if (levelList != null)
                {
                    foreach (Level lvl in levelList)
                    {
                        existLevelName.Add(lvl.Name);
                    }
                }
                // Appends " 1", " 2" and so on to the original name until the result is unused.
                // For example, if "L" and "L 1" are taken, the loop tries "L 1" and then returns
                // "L 2".
                var tryGetName = (string name) =>
                {
                    int nameAppend = 1;
                    string dstLevelName = name;
                    while (existLevelName.Contains(dstLevelName))
                    {
                        dstLevelName = $"{name} {nameAppend}";
                        nameAppend++;
                    }
                    return dstLevelName;
                };

                if (!isFail)
                {
                    // One transaction covers every level. If Start doesn't report Started, nothing
                    // is created and the zero-count check below turns the run into a failure.
                    using (Transaction transaction = new Transaction(m_doc, "ai create new levels"))
                    {
                        if (transaction.Start() == TransactionStatus.Started)
                        {
                            Logger.Debug($"try create ai level count {Origins.Count}");
                            try
                            {
                                // Sorting ascending makes index 0 the lowest point, and the view
                                // assignment below depends on that order.
                                this.Origins = Origins.OrderBy(info => info.Item2.Z).ToList();
                                for (int i = 0; i < Origins.Count; i++)
                                {

                                    Level level = Level.Create(m_doc, Origins[i].Item2.Z);
                                    string levelName = Origins[i].Item1 ?? "";
                                    level.Name = tryGetName(levelName);
                                    // Adding the new name keeps two points with the same name from
                                    // both getting it.
                                    existLevelName.Add(level.Name);
                                    createdLevelCount++;

                                    // Views are made only for exactly two points. The lower level
                                    // gets a floor plan and the upper one a ceiling plan, each
                                    // only if its view type id is valid.
                                    if (LevelCreator.FloorPlanId != Autodesk.Revit.DB.ElementId.InvalidElementId && i == 0 && Origins.Count == 2)
                                    {
                                        Autodesk.Revit.DB.ViewPlan.Create(m_doc, LevelCreator.FloorPlanId, level.Id);
                                    }
                                    else if (LevelCreator.CeilingPlanId != Autodesk.Revit.DB.ElementId.InvalidElementId && i == 1 && Origins.Count == 2)
                                    {
                                        Autodesk.Revit.DB.ViewPlan.Create(m_doc, LevelCreator.CeilingPlanId, level.Id);
                                    }
                                }

                                transaction.Commit();
                            }
                            catch (System.Exception e)
                            {
                                Logger.Error($"create ai level failed:" + e.Message);
                                isFail = true;
                                message = e.Message;
                                transaction.RollBack();
                            }
                        }
                    }
                }
                // Clearing the list here means the next Raise starts with an empty list unless the
                // caller refills it.
                Origins?.Clear();
                // This covers a transaction that didn't start: no exception occurred, but no level
                // was made.
                if (!isFail && createdLevelCount == 0)
                {
                    isFail = true;
                    message = Strings.tip_oneclick_respond_level_failed;
                }

                // Status -1 means failure and 0 means success. The message is a resource string or
                // an exception text.
                RevitNetworking.LocalData.AddEvent(new RevitEvent.OneClickRespond()
                {
                    Module = RevitEvent.ERevitCommandType.Level,
                    Status = isFail ? -1 : 0,
                    Message = message
                });

            }
        }

        private ExternalAILevelCreateEventHandler m_handler;
        private ExternalEvent m_event;

        /// <summary>
        /// Builds the handler for the given document and registers it with Revit as an external
        /// event.
        /// </summary>
        public ExternalAILevelAutoCreationEvent(Autodesk.Revit.DB.Document document)
        {
            m_handler = new ExternalAILevelCreateEventHandler(document);
            m_event = ExternalEvent.Create(m_handler);
        }

        /// <summary>
        /// Releases the Revit external event.
        /// </summary>
        public void Dispose()
        {
            m_event?.Dispose();
        }

        /// <summary>
        /// Only queues the request, and the handler runs later when Revit allows. Origins must
        /// therefore be filled before calling this.
        /// </summary>
        public void Raise()
        {
            m_event?.Raise();
        }
    }
}
