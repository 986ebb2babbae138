/*
 * Defines the JSON message types passed between the plugin and the viewer. Events are envelopes
 * that hold a numeric type code and a detail JSON string. GetDetailedEvent turns that string back
 * into the matching class by switching on the code. Viewer codes run from 1001 to 1007 and Revit
 * codes from 2001 to 2003, so the two sets never overlap. The remaining classes are plain field
 * bags that Newtonsoft serializes by public field.
 */
using System;
using System.Collections.Generic;

namespace DordaTra
{
    /// <summary>
    /// Envelope for one viewer-to-Revit event, filled by ViewerData.AddEvent and decoded on the
    /// Revit side.
    /// </summary>
    public class ViewerEvent
    {
        /// <summary>
        /// The numeric values are what both sides exchange, so renumbering a member breaks decoding
        /// on the other side.
        /// </summary>
        public enum EViewerEventType
        {
            UpdateLevel = 1001,
            DeleteLevel = 1002,
            CreateAILevels = 1003,
            DrawingWalls = 1004,
            DrawSingleFamilyInstance = 1005,
            DrawingAIFamilyInstances = 1006,
            SyncCamera = 1007,
        }

        public EViewerEventType EventType;
        public string Detail;

        /// <summary>
        /// An empty detail or an unlisted type code gives null. The code-to-class mapping must
        /// match the ViewerData.AddEvent overloads, or the detail deserializes into the wrong
        /// shape. The result is an object, so callers type-test it.
        /// </summary>
        public object GetDetailedEvent()
        {
            if (string.IsNullOrEmpty(Detail))
                return null;
            if (EventType == EViewerEventType.UpdateLevel)
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<LevelData>(Detail);
            }
            else if (EventType == EViewerEventType.DeleteLevel)
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<DeleteLevel>(Detail);
            }
            else if (EventType == EViewerEventType.CreateAILevels)
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<AILevelsCreationData>(Detail);
            }
            else if (EventType == EViewerEventType.DrawingWalls)
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<DrawingWallsData>(Detail);
            }
            else if (EventType == EViewerEventType.DrawSingleFamilyInstance)
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<DrawSingleFamilyInstanceData>(Detail);
            }
            else if (EventType == EViewerEventType.DrawingAIFamilyInstances)
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<DrawAIFamilyInstancesData>(Detail);
            }
            else if (EventType == EViewerEventType.SyncCamera)
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<CameraData>(Detail);
            }
            return null;
        }

        [Serializable]
        public class DeleteLevel
        {
            public long Id;
        }
        [Serializable]
        public class AILevelsCreationData
        {
            public List<LevelData> Levels;
        }
        [Serializable]
        public class DrawingWallsData
        {
            public List<float> Positions;
            public long WallTypeId;
            public long BottomLevelId;
            public long TopLevelId;
            public int BottomOffset;
            public int TopOffset;
            public bool CloseWall;
            public bool AIDrawing;
        }
        [Serializable]
        public class DrawSingleFamilyInstanceData
        {
            public long SymbolId;
            public EFamilyInstanceType Type;
            public float x;
            public float y;
            public float z;
        }
        [Serializable]
        public class DrawAIFamilyInstancesData
        {
            public EFamilyInstanceType Type;
            public List<float> CreationData;
        }
    }


    /// <summary>
    /// Envelope for one Revit-to-viewer event, filled by RevitPluginData.AddEvent.
    /// </summary>
    public class RevitEvent
    {
        public enum ERevitEventType
        {
            CommandClick = 2001,
            SyncCamera = 2002,
            OneClickRespond = 2003,
        }
        /// <summary>
        /// Invalid is 0, so a detail JSON that omits the command deserializes as Invalid.
        /// </summary>
        public enum ERevitCommandType
        {
            Invalid = 0,
            Level,
            Wall,
            Door,
            Window,
        }
        [Serializable]
        public class RevitCommand
        {
            public ERevitCommandType Command;
        }
        [Serializable]
        public class OneClickRespond
        {
            public ERevitCommandType Module;
            public string Message;
            public int Status;
        }

        public ERevitEventType EventType;
        public string Detail;

        /// <summary>
        /// Same decoding rule as ViewerEvent: empty detail or unknown code gives null, and the
        /// mapping must match the RevitPluginData.AddEvent overloads.
        /// </summary>
        public object GetDetailedEvent()
        {
            if (string.IsNullOrEmpty(Detail))
                return null;
            if (EventType == ERevitEventType.CommandClick)
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<RevitCommand>(Detail);
            }
            else if (EventType == ERevitEventType.SyncCamera)
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<CameraData>(Detail);
            }
            else if (EventType == ERevitEventType.OneClickRespond)
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<OneClickRespond>(Detail);
            }
            return null;
        }
    }

    [Serializable]
    public class CameraData
    {
        public ECameraSyncState State;
        public List<float> Position;
        public List<float> ForwardTarget;
        public List<float> UpTarget;
    }

    [Serializable]
    public class FamilySymbolData
    {
        public long Id;
        public string Name;
        public string Family;
        public int Width;  //mm
        public int Height;  //mm
    }

    [Serializable]
    public class WallTypeData
    {
        public long Id;
        public string Name;
        public string Family;
        public int Thiness; //mm
    }
    [Serializable]
    public class LevelData
    {
        public long Id;
        public string Name;
        public float x;
        public float y;
        public float z;
    }

    [Serializable]
    public class PingPongData
    {
        /// <summary>
        /// On the Revit side this holds DateTime.Now.Ticks from the moment the pong handler ran.
        /// </summary>
        public long Ticks;
    }
}
