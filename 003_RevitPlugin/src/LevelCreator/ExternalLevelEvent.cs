/*
 * Applies level edits that come from the viewer through a Revit external event. Callers queue
 * LevelData items with AddLevelData, or set LevelId for a deletion, and then call Raise with an
 * event type. Execute runs on Revit's API thread inside one transaction. UpdateName drains the
 * whole queue, creating a level for id -1 or renaming and moving an existing one. DeleteLevel
 * removes the level whose id is in LevelId. The transaction is committed whatever happens to the
 * individual items.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Windows;
using DordaTra.Resources;

namespace DordaTra
{
    

    
    public class ExternalLevelEvent
    {
        public enum ELevelEventType
        {
            UpdateName,
            UpdateElevation,
            DeleteLevel
        }

        /// <summary>
        /// These properties forward to the handler. During an UpdateName run the handler overwrites
        /// LevelId, LevelName and Origin with each queued item, so afterwards they hold the last
        /// item's values.
        /// </summary>
        public long LevelId { get => m_handler.LevelId; set => m_handler.LevelId = value; }
        public ELevelEventType EventType { get => m_handler.EventType; set => m_handler.EventType = value; }
        public string LevelName { get => m_handler.LevelName; set => m_handler.LevelName = value; }
        public XYZ Origin { get => m_handler.Origin; set => m_handler.Origin = value; }
        List<LevelData> LevelDatas { get => m_handler.LevelDatas; set => m_handler.LevelDatas = value; }
        /// <summary>
        /// True while items have been queued and not yet taken by an UpdateName run.
        /// </summary>
        public bool havePendingLevelData
        {
            get => LevelDatas != null && LevelDatas.Count > 0;
        }

        class ExternalLevelEventHandler : IExternalEventHandler
        {
            private Document m_doc;
            public ELevelEventType EventType { get; set; }
            public long LevelId { get; set; }
            public string LevelName { get; set; }
            public XYZ Origin { get; set; }
            public List<LevelData> LevelDatas { get; set; }

            public ExternalLevelEventHandler(Autodesk.Revit.DB.Document document)
            {
                LevelName = string.Empty;
                m_doc = document;
                Origin = null;
            }

            public void Execute(UIApplication app)
            {

                if (m_doc == null)
                {
                    return;
                }

                // Each item has its own try block, so one failing item doesn't stop the others
                // from being committed with this transaction.
                using (Transaction transaction = new Transaction(m_doc, "level event from viewer"))
                {
                    transaction.Start();

                    Level level = null;
                    if (EventType == ELevelEventType.UpdateName)
                    {
                        // The queue is copied and then cleared before processing, so it is empty
                        // after the run and failed items are not retried.
                        var levelDatas = new List<LevelData>(LevelDatas);
                        LevelDatas.Clear();
                        foreach (var levelData in levelDatas)
                        {
                            try
                            {
                            level = null;
                            LevelId = levelData.Id;
                            LevelName = levelData.Name;
                            // Converts the viewer position to Revit internal coordinates. Only Z
                            // sets the elevation, but the whole point is saved with the level
                            // info.
                            Origin = Util.UnityToInternalCoordinate(levelData.x, levelData.y, levelData.z);

                            // An id of -1 marks a new level. It is created at elevation 0 and then
                            // moved to Origin.Z below.
                            if (LevelId == -1)
                            {
                                level = Level.Create(this.m_doc, 0f);
                            }
                            else
                            {
                                // An unknown id, or an element that isn't a Level, gives null and
                                // is only logged.
                                level = this.m_doc.GetElement(new ElementId(LevelId)) as Level;
                            }

                            if (level != null)
                            {
                                level.Name = LevelName;
                                level.Elevation = Origin.Z;
                                // Only newly created levels get a floor plan view, and only when a
                                // floor plan type id is set.
                                if (LevelCreator.FloorPlanId != Autodesk.Revit.DB.ElementId.InvalidElementId && LevelId == -1)
                                {
                                    Autodesk.Revit.DB.ViewPlan.Create(m_doc, LevelCreator.FloorPlanId, level.Id);
                                }
                                // A failure to save the level info is only logged, and the level
                                // keeps its new name and elevation.
                                try
                                {
                                    ElementDB.LCCLevelInfo.Save(level, Origin);
                                }
                                catch (System.Exception ex)
                                {
                                    Logger.Debug("save error: " + ex.Message);
                                }
                                Logger.Debug("level " + LevelName + " create or update.");
                            }
                            else
                            {
                                Logger.Debug("level " + LevelName + " create failed or not found.");
                            }
                            }
                            catch (System.Exception ex)
                            {
                                Logger.Error("UpdateLevel Error: " + ex.Message);
                                // A level created in this iteration is deleted again, so no
                                // half-set level is committed. An existing level keeps whatever
                                // changes were already applied.
                                if (LevelId == -1 && level != null)
                                {
                                    this.m_doc.Delete(level.Id);
                                }
                            }
                        }
                    }
                    else if (EventType == ELevelEventType.DeleteLevel)
                    {
                        try
                        {
                            // Deletion uses the LevelId property as the caller set it, not the
                            // queued items.
                            level = this.m_doc.GetElement(new ElementId(LevelId)) as Level;

                            if (level != null)
                            {

                                this.m_doc.Delete(new List<ElementId> { level.Id });
                                Logger.Debug($"level delete {LevelId}");
                            }
                            else
                            {
                                Logger.Debug("level " + LevelName + " not found.");
                            }
                        }
                        catch (System.Exception ex)
                        {
                            Logger.Error("DeleteLevel Error: " + ex.Message);
                        }
                    }

                    // Commits the successful items and any compensating deletes together.
                    transaction.Commit();
                }

            }

            public string GetName()
            {
                return "Level Event Handle";
            }
        }

        private ExternalLevelEventHandler m_handler;
        private ExternalEvent m_event;

        public ExternalLevelEvent(Autodesk.Revit.DB.Document document)
        {
            m_handler = new ExternalLevelEventHandler(document);
            m_event = ExternalEvent.Create(m_handler);
        }

        /// <summary>
        /// Creates the queue on first use. Items stay queued until an UpdateName run drains them.
        /// </summary>
        public void AddLevelData(LevelData levelData)
        {
            if (LevelDatas == null)
            {
                LevelDatas = new List<LevelData>();
            }
            LevelDatas.Add(levelData);
        }

        public void Dispose()
        {
            m_event?.Dispose();
        }

        /// <summary>
        /// The type is read only when Execute runs, so a second Raise with another type before then
        /// replaces the first.
        /// </summary>
        public void Raise(ELevelEventType evtType)
        {
            EventType = evtType;
            m_event?.Raise();
        }
    }
}
