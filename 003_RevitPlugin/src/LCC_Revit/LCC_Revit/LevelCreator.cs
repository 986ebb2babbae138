/*
 * Mirrors the document's levels into the shared networking data for the viewer and applies level
 * edits that the viewer sends back. The level list is rebuilt when the viewer launches, when it
 * initializes and on every document change. Incoming level data, deletes and AI level proposals
 * are handed to external events, which carry out the document edits. On document open it also
 * records the ids of the floor plan and ceiling plan view family types.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI.Selection;
using System.Linq;
using System.Windows.Controls;
using System.Xaml;
using Newtonsoft.Json.Linq;
using DordaTra.Resources;
using Point = Autodesk.Revit.DB.Point;
using Color = System.Windows.Media.Color;
using TaskDialog = Autodesk.Revit.UI.TaskDialog;

namespace DordaTra;

public class LevelCreator : SubApplication
{
    ExternalLevelEvent m_levelEvent;
    ExternalLevelEvent m_deleteEvent;
    private Toolbar.CustomButton m_levelButton;
    ExternalAILevelAutoCreationEvent m_aiEvent;

    public override void OnLCCViewerLaunched()
    {
        base.OnLCCViewerLaunched();
        SyncLevelsToViewer();
    }

    public static ElementId FloorPlanId = ElementId.InvalidElementId;
    public static ElementId CeilingPlanId = ElementId.InvalidElementId;

    public override void OnDocumentOpenOrCreate(object sender, RevitAPIPostDocEventArgs e)
    {
        base.OnDocumentOpenOrCreate(sender, e);
        // Each opened document gets new events bound to it. The level and delete events are
        // separate instances, so a pending delete id and queued level data sit on different
        // objects.
        m_aiEvent = new ExternalAILevelAutoCreationEvent(Document);
        m_levelEvent = new ExternalLevelEvent(Document);
        m_deleteEvent = new ExternalLevelEvent(Document);
        FilteredElementCollector viewFamilyTypeFilter = new FilteredElementCollector(Document);
        var viewFamilyTypes = viewFamilyTypeFilter.OfClass(typeof(ViewFamilyType))?.ToElements();
        if (viewFamilyTypes != null)
        {
            foreach (var item in viewFamilyTypes)
            {
                ViewFamilyType type = item as ViewFamilyType;
                // When several view family types share a family, the last one enumerated wins.
                if (type != null && type.ViewFamily == ViewFamily.FloorPlan)
                {
                    FloorPlanId = item.Id;
                }
                else if (type != null && type.ViewFamily == ViewFamily.CeilingPlan)
                    CeilingPlanId = item.Id;
            }
        }
    }

    public override void OnDocumentChanged(object sender, DocumentChangedEventArgs args)
    {
        base.OnDocumentChanged(sender, args);
        SyncLevelsToViewer();
    }

    public override void OnIdling()
    {
        base.OnIdling();
        // Queued level data from the viewer is applied by raising the UpdateName event on idle,
        // and only while data is pending.
        if (m_levelEvent != null && m_levelEvent.havePendingLevelData)
        {
            m_levelEvent.Raise(ExternalLevelEvent.ELevelEventType.UpdateName);
        }
    }

    public override void OnUICommand(EUICommand command, ExternalCommandData revit, ref string message, ElementSet elements)
    {
        base.OnUICommand(command, revit, ref message, elements);
        if (command == EUICommand.ToolbarLevelClick)
        {
            // The toolbar button only forwards a Level command to the viewer; nothing in the Revit
            // document changes here.
            RevitNetworking.LocalData?.AddEvent(new RevitEvent.RevitCommand()
                { Command = RevitEvent.ERevitCommandType.Level});
        }
    }

    public override void OnViewerInit()
    {
        base.OnViewerInit();
        SyncLevelsToViewer();
    }

    public override void OnViewerEvent(object evt)
    {
        base.OnViewerEvent(evt);
        if (evt is LevelData)
        {
            // The level event is otherwise created only on document open, so it is built here on
            // demand if level data arrives first.
            if (m_levelEvent == null)
                m_levelEvent = new ExternalLevelEvent(Document);
            m_levelEvent?.AddLevelData(evt as LevelData);
            var level = evt as LevelData;
            Logger.Debug($"add pending level {level.Id} {level.Name} ({level.x}, {level.y}, {level.z})");
        }
        else if (evt is ViewerEvent.DeleteLevel)
        {
            var evtDel = evt as ViewerEvent.DeleteLevel;
            if (evtDel != null && m_deleteEvent != null)
            {
                m_deleteEvent.LevelId = evtDel.Id;
                m_deleteEvent.Raise(ExternalLevelEvent.ELevelEventType.DeleteLevel);
            }

            Logger.Debug($"delete level {evtDel.Id}");
        }
        else if (evt is ViewerEvent.AILevelsCreationData)
        {
            // Each AI level is converted from viewer coordinates to Revit internal coordinates.
            // The whole list then replaces the event's Origins before a single Raise.
            var aiEventLevelOrigins = new List<(string name, XYZ origin)>();
            var aiLevelsCreationData = evt as ViewerEvent.AILevelsCreationData;
            if (aiLevelsCreationData?.Levels != null && (aiEventLevelOrigins != null))
            {
                foreach (var level in aiLevelsCreationData.Levels)
                    aiEventLevelOrigins.Add((level.Name, 
                        Util.UnityToInternalCoordinate(level.x, level.y, level.z)));
                if (m_aiEvent != null)
                {
                    m_aiEvent.Origins = aiEventLevelOrigins;
                    m_aiEvent.Raise();
                }
            }
        }
    }

    void SyncLevelsToViewer()
    {
        var data = RevitNetworking.LocalData;
        // The shared list is cleared and refilled, so the viewer always gets a complete snapshot
        // rather than changes.
        if (data.Levels == null)
            data.Levels = new List<LevelData>();
        else
            data.Levels.Clear();
        var levels = new FilteredElementCollector(Document).OfClass(typeof(Level))?.Cast<Level>().ToList();
        if (levels != null && levels.Count > 0)
        {
            foreach (var level in levels)
            {
                var levelData = new LevelData()
                {
                    Id = level.Id.Value,
                    Name = level.Name
                };
                // A position stored in the level's LCC info wins. Otherwise the level is placed at
                // the origin at its elevation, so a level at elevation 10 becomes (0, 0, 10)
                // before conversion to viewer coordinates.
                if(!ElementDB.LCCLevelInfo.Get(Document, level, out XYZ location) || location == null)
                    location = new XYZ(0, 0, level.Elevation);
                location = Util.InternalToUnityCoordinate(location);
                levelData.x = (float)location.X;
                levelData.y = (float)location.Y;
                levelData.z = (float)location.Z;
                
                data.Levels.Add(levelData);
            }
        }
        // The data is marked dirty, with the level-update reason, only when at least one level was
        // added.
        if(data.Levels.Count > 0)
            data.MarkDirty(RemoteDataUpdateReason.Revit_UpdateLevels);
    }
}
