/*
 * Defines the JSON payload classes passed between the viewer and the Revit side, and two envelope
 * classes that pair an integer-backed event type with a JSON string. ViewerEvent and RevitEvent
 * each keep the raw Detail text. Each decodes it on demand in GetDetailedEvent, which picks the
 * payload class from EventType. A caller then casts the returned object to the class matching that
 * type. The shared data classes (camera, level, wall type, family symbol, ping) use plain public
 * fields so that Newtonsoft can fill them by name.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace DordaTra
{
    /// <summary>
    /// Envelope whose Detail holds a JSON payload whose shape depends on EventType. Keeping Detail
    /// as a string lets the envelope be read before the payload class is known.
    /// </summary>
    public class ViewerEvent
    {
        /// <summary>
        /// These codes run from 1001 to 1007 and RevitEvent's run from 2001 to 2003, so the two
        /// sets never share a value. Newtonsoft reads an enum from its number or its name, so
        /// renumbering a member changes what an incoming number maps to.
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

        [Serializable]
        public class DeleteLevel
        {
            public Int64 Id;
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
            public Int64 WallTypeId;
            public Int64 BottomLevelId;
            public Int64 TopLevelId;
            public int BottomOffset;
            public int TopOffset;
            public bool CloseWall;
            public bool AIDrawing;
        }

        [Serializable]
        public class DrawSingleFamilyInstanceData
        {
            public Int64 SymbolId;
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

        /// <summary>
        /// Returns null for a null or empty Detail and for any type without a case. Otherwise it
        /// returns the deserialized payload boxed as object. Malformed JSON makes Newtonsoft throw
        /// rather than return null. Example: EventType DeleteLevel with Detail {"Id":5} yields a
        /// DeleteLevel whose Id is 5. UpdateLevel reuses LevelData as its payload.
        /// </summary>
        public object GetDetailedEvent()
        {
            if (string.IsNullOrEmpty(Detail)) return null;
            switch (EventType)
            {
                case EViewerEventType.UpdateLevel:
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<LevelData>(Detail);
                case EViewerEventType.DeleteLevel:
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<DeleteLevel>(Detail);
                case EViewerEventType.CreateAILevels:
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<AILevelsCreationData>(Detail);
                case EViewerEventType.DrawingWalls:
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<DrawingWallsData>(Detail);
                case EViewerEventType.DrawSingleFamilyInstance:
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<DrawSingleFamilyInstanceData>(Detail);
                case EViewerEventType.DrawingAIFamilyInstances:
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<DrawAIFamilyInstancesData>(Detail);
                case EViewerEventType.SyncCamera:
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<CameraData>(Detail);
            }

            return null;
        }
    }

    public class RevitEvent
    {
        public enum ERevitCommandType
        {
            Invalid = 0,
            Level = 1,
            Wall = 2,
            Door = 3,
            Window = 4,
        }

        [Serializable]
        public class RevitCommand
        {
            public ERevitCommandType Command;
        }

        public enum ERevitEventType
        {
            CommandClick = 2001,
            SyncCamera = 2002,
            OneClickRespond = 2003,
        }

        [Serializable]
        public class OneClickRespond
        {
            public ERevitCommandType Module;
            public string Message;
            public int Status;       // <0: 错误，>0: 成功   
        }

        public ERevitEventType EventType;
        public string Detail;

        /// <summary>
        /// Decodes the same way as ViewerEvent.GetDetailedEvent. SyncCamera on both sides decodes
        /// to the shared CameraData, so one type covers camera sync from either direction.
        /// </summary>
        public object GetDetailedEvent()
        {
            if (string.IsNullOrEmpty(Detail)) return null;
            switch (EventType)
            {
                case ERevitEventType.CommandClick:
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<RevitCommand>(Detail);
                case ERevitEventType.SyncCamera:
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<CameraData>(Detail);
                case ERevitEventType.OneClickRespond:
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<OneClickRespond>(Detail);
            }

            return null;
        }
    }


    /// <summary>
    /// Vectors are lists of floats rather than Unity types, so the JSON carries plain number
    /// arrays.
    /// </summary>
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
        public Int64 Id;
        public string Name;
        public string Family;
        public int Width;
        public int Height;
    }

    [Serializable]
    public class WallTypeData
    {
        public Int64 Id;
        public string Name;
        public string Family;
        public int Thiness; // mm
    }

    [Serializable]
    public class LevelData
    {
        public Int64 Id;
        public string Name;
        public float x;
        public float y;
        public float z;
    }

    /// <summary>
    /// Ticks carries a DateTime tick count, and ViewerNetworking fills it with DateTime.Now.Ticks
    /// before each ping.
    /// </summary>
    [Serializable]
    public class PingPongData
    {
        public Int64 Ticks;
    }
}
