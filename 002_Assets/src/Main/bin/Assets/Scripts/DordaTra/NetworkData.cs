/*
 * Moves two kinds of JSON state objects over UDP between a ViewerData side and a RevitPluginData
 * side. A Networking instance owns one local sender object and, on each Updating call, sends it to
 * the remote port only when something has marked it dirty. Incoming packets are decoded by event
 * type and published through a static callback or passed to overridable hooks. Senders record why
 * they changed as bits in an update-reason mask, queue typed events as JSON strings, and clear
 * both the mask and the queued events after each send.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace DordaTra
{
    public class Networking<TLocal, TRemote> where TLocal : NetworkSender, new()
                                where TRemote : NetworkSender, new()
    {
        public delegate bool LocalDataHandle(TLocal local);
        /// <summary>
        /// Static, so one callback list is shared by every Networking with the same two type
        /// arguments; it starts as a no-op delegate.
        /// </summary>
        public static Action<TRemote> RemoteDataChanged = (TRemote remoteData) => { };
        /// <summary>
        /// Stays -1 until the remote side's port is set, and Updating sends nothing while it is not
        /// positive.
        /// </summary>
        public int RemoteUDPPort { get; set; }
        protected TLocal m_localData;
        private bool m_running = false;
        private ENetworkRole m_localRole;

        public Networking(ENetworkRole localRole)
        {
            m_localRole = localRole;

            m_localData = new TLocal();
            RemoteUDPPort = -1;

            UDPJsonEvents.Start();
            UDPJsonEvents.OnRawEventRecieved += OnRawEventRecieved_NotMainThread;
            m_localData.UDPPort = this.UDPPort;//为对端提供己端的端口号

            m_running = true;
        }

        public void Updating()
        {
            if (!m_running)
            {
                return;
            }

            //数据脏，且端口数据有效（需要对端设备给自己发送信息）才向外发数据
            if (m_localData.IsDirty && RemoteUDPPort > 0)
            {
                // Send serializes and then clears the reason mask, so the next Updating sends
                // again only after a new MarkDirty.
                m_localData.Send(RemoteUDPPort);
            }

            // The subclass hook runs on every Updating call while running, whether or not data was
            // sent.
            OnRunning();
        }

        public int UDPPort { get { return UDPJsonEvents.ListenPort; } }

        public void Dipose()
        {
            // The m_running guard makes a second call do nothing, and afterwards Updating returns
            // at once.
            if (m_running)
            {
                m_running = false;

                UDPJsonEvents.OnRawEventRecieved -= OnRawEventRecieved_NotMainThread;
                UDPJsonEvents.Dispose();
            }
        }

        /// <summary>
        /// Handlers reached from here run on whichever thread raises OnRawEventRecieved. ViewerData
        /// and RevitPluginData are decoded as their own types and forwarded only when that type is
        /// TRemote; for example a Networking&lt;ViewerData, RevitPluginData&gt; drops an incoming
        /// ViewerData. Ping and Pong pass their ticks to the hooks, and only event types outside
        /// these four reach OnExtraDataRevieved.
        /// </summary>
        private void OnRawEventRecieved_NotMainThread(int eventType, string json)
        {
            bool isExtraData = false;
            TRemote remoteData = default;
            ENetworkDataType _evt = (ENetworkDataType)eventType;
            if (_evt == ENetworkDataType.ViewerData)
            {
                var data = JsonConvert.DeserializeObject<ViewerData>(json);
                if (data != null && data is TRemote)
                {
                    remoteData = data as TRemote;
                }
            }
            else if (_evt == ENetworkDataType.RevitPluginData)
            {
                var data = JsonConvert.DeserializeObject<RevitPluginData>(json);
                if (data != null && data is TRemote)
                {
                    remoteData = data as TRemote;
                }
            }
            else if (_evt == ENetworkDataType.Ping)
            {
                var data = JsonConvert.DeserializeObject<PingPongData>(json);
                if (data != null)
                {
                    OnPing(data.Ticks);
                }
            }
            else if (_evt == ENetworkDataType.Pong)
            {
                var data = JsonConvert.DeserializeObject<PingPongData>(json);
                if (data != null)
                {
                    OnPong(data.Ticks);
                }
            }
            else
            {
                isExtraData = true;
            }

            if (remoteData != null)
            {
                RemoteDataChanged?.Invoke(remoteData);
            }

            if (isExtraData)
            {
                OnExtraDataRevieved(eventType, json);
            }
        }

        protected virtual void OnExtraDataRevieved(int eventType, string json) {}

        protected virtual void OnRunning() {}

        protected virtual void OnPing(long ticks) {}
    
        protected virtual void OnPong(long ticks) {}
    }

    public abstract class NetworkSender
    {
        /// <summary>
        /// Sent with the rest of the object; Networking sets it to its own listening port.
        /// </summary>
        public int UDPPort;
        /// <summary>
        /// Bit mask of RemoteDataUpdateReason values, serialized as UpdateReason so the receiver
        /// gets the reasons along with the data.
        /// </summary>
        [JsonProperty("UpdateReason")] protected uint m_updateReason = default;

        public abstract void Send(int remotePort);

        protected void Send(ENetworkDataType dataType, int remotePort)
        {
            if (remotePort > 0)
            {
                // The mask is serialized before it is cleared, so the sent JSON carries the
                // reasons that made the object dirty.
                var json = JsonConvert.SerializeObject(this);
                UDPJsonEvents.Send((int)dataType, json, remotePort);
                m_updateReason = 0;
            }
            else
            {
                // Updating already skips ports of zero or below, so this is reached only by direct
                // callers.
                throw new ArgumentException($"port error:{remotePort}");
            }
        }

        public void MarkDirty(RemoteDataUpdateReason reason)
        {
            // Each reason sets bit 1 << value, so marking the same reason twice changes nothing; a
            // reason with value 3 sets 8.
            m_updateReason |= (uint)(1 << (int)reason);
        }

        public List<RemoteDataUpdateReason> GetUpdateReasons()
        {
            var reasons = new List<RemoteDataUpdateReason>();
            // Walks every defined reason and keeps those whose bit is set; a mask of 5 yields the
            // reasons with values 0 and 2.
            var flags = Enum.GetValues(typeof(RemoteDataUpdateReason));

            foreach (RemoteDataUpdateReason reason in flags)
            {
                if ((m_updateReason & (uint)(1 << (int)reason)) > 0)
                {
                    reasons.Add(reason);
                }
            }
            return reasons;
        }

        public bool IsDirty { get { return m_updateReason != 0; } }
    }


    [Serializable]
    public class RevitPluginData : NetworkSender
    {
        public List<LevelData> Levels;
        public List<WallTypeData> WallTypes;
        public List<FamilySymbolData> DoorTypes;
        public List<FamilySymbolData> WindowTypes;
        public List<float> WallPoints;
        public List<float> DoorPoints;
        public List<float> WindowPoints;
        public int ExportedViewID;
        public List<string> CurrentWalls;
        public List<string> CurrentWindows;
        public List<string> CurrentDoors;
        public string Language;
        public string LCCPath = "";
        public string ExportedViewPath = "";
        /// <summary>
        /// Queued events, serialized as Events; Send clears them so each one goes out once.
        /// </summary>
        [JsonProperty("Events")] private List<RevitEvent> m_events;

        public override void Send(int remotePort)
        {
            Send(ENetworkDataType.RevitPluginData, remotePort);
            // Cleared only after Send returns; if Send throws on a bad port, the events stay
            // queued.
            ResetEvents();
        }
        private void ResetEvents()
        {

            if (m_events == null)
            {
                m_events = new List<RevitEvent>();
            }

            m_events.Clear();
        }
        /// <summary>
        /// Returns null when the detail is null or fails to serialize, and the caller then drops
        /// the event.
        /// </summary>
        private string GetDetail(object detailEvt)
        {
            if (detailEvt != null)
            {
                try
                {
                    var detail = JsonConvert.SerializeObject(detailEvt);
                    return detail;
                }
                catch (Exception)
                {
                }
            }
            return null;
        }

        private void AddEvent(RevitEvent.ERevitEventType evtType, object detailEvt)
        {
            string detail = GetDetail(detailEvt);
            if (!string.IsNullOrEmpty(detail))
            {
                var evt = new RevitEvent();
                evt.EventType = evtType;
                evt.Detail = detail;

                if (m_events == null)
                {
                    m_events = new List<RevitEvent>();
                }
                m_events.Add(evt);
            }
        }

        /// <summary>
        /// Returns null, not an empty list, when nothing is queued; otherwise each event's detailed
        /// form in queue order.
        /// </summary>
        public List<object> GetEvents()
        {
            if (m_events != null && m_events.Count > 0)
            {
                var objs = new List<object>();

                foreach (var evt in m_events)
                {
                    var gevt = evt.GetDetailedEvent();
                    objs.Add(gevt);
                }

                return objs;
            }
            return null;
        }

        /// <summary>
        /// Even when the detail is dropped, the public overloads still mark the object dirty, so an
        /// update with no new event can be sent.
        /// </summary>
        public void AddEvent(RevitEvent.RevitCommand detailEvt)
        {
            AddEvent(RevitEvent.ERevitEventType.CommandClick, detailEvt);

            //command will always trigger the dirty.
            MarkDirty(RemoteDataUpdateReason.Revit_CommandClick);
        }
        public void AddEvent(CameraData detailEvt)
        {
            AddEvent(RevitEvent.ERevitEventType.SyncCamera, detailEvt);

            MarkDirty(RemoteDataUpdateReason.Revit_SyncCamera);
        }

        public void AddEvent(RevitEvent.OneClickRespond detailEvent)
        {
            AddEvent(RevitEvent.ERevitEventType.OneClickRespond, detailEvent);
            MarkDirty(RemoteDataUpdateReason.Revit_OneClickRespond);
        }

        public RevitPluginData Clone()
        {
            // A deep copy by JSON round trip: only members Json.NET serializes, including the
            // private event list, are carried over.
            return JsonConvert.DeserializeObject<RevitPluginData>(JsonConvert.SerializeObject(this));
        }
    }


    [System.Serializable]
    public class ViewerData : NetworkSender
    {
        /// <summary>
        /// Flat float list of drawing data, serialized as Drawings and emptied after each send.
        /// </summary>
        [JsonProperty("Drawings")] private List<float> m_drawings;
        [JsonProperty("Events")] private List<ViewerEvent> m_events;
        public bool AIEnabled;
        
        public override void Send(int remotePort)
        {
            Send(ENetworkDataType.ViewerData, remotePort);
            // Drawings and events are one-shot: both are emptied once sent.
            ResetDrawings();
            ResetEvents();
        }
        private void ResetEvents()
        {
            if (m_events == null)
            {
                m_events = new List<ViewerEvent>();
            }
            m_events.Clear();
        }
        private string GetDetail(object detailEvt)
        {
            if (detailEvt != null)
            {
                try
                {
                    var detail = JsonConvert.SerializeObject(detailEvt);
                    return detail;
                }
                catch (Exception)
                {
                }
            }
            return null;
        }
        private void AddEvent(ViewerEvent.EViewerEventType evtType, object detailEvt)
        {
            string detail = GetDetail(detailEvt);
            if (!string.IsNullOrEmpty(detail))
            {
                var evt = new ViewerEvent();
                evt.EventType = evtType;
                evt.Detail = detail;

                if (m_events == null)
                {
                    m_events = new List<ViewerEvent>();
                }
                m_events.Add(evt);
            }
        }
        public List<object> GetEvents()
        {
            if (m_events != null && m_events.Count > 0)
            {
                var objs = new List<object>();

                foreach (var evt in m_events)
                {
                    var gevt = evt.GetDetailedEvent();
                    objs.Add(gevt);
                }

                return objs;
            }
            return null;
        }
        public void AddEvent(ViewerEvent.DeleteLevel detailEvt)
        {
            AddEvent(ViewerEvent.EViewerEventType.DeleteLevel, detailEvt);

            MarkDirty(RemoteDataUpdateReason.DeleteLevel);
        }

        public void AddEvent(LevelData detailEvt)
        {
            AddEvent(ViewerEvent.EViewerEventType.UpdateLevel, detailEvt);

            MarkDirty(RemoteDataUpdateReason.UpdateLevel);
        }

        public void AddEvent(ViewerEvent.AILevelsCreationData detailEvt)
        {
            AddEvent(ViewerEvent.EViewerEventType.CreateAILevels, detailEvt);

            MarkDirty(RemoteDataUpdateReason.AILevelsCreationData);
        }

        public void AddEvent(ViewerEvent.DrawingWallsData detailEvt)
        {
            AddEvent(ViewerEvent.EViewerEventType.DrawingWalls, detailEvt);

            MarkDirty(RemoteDataUpdateReason.DrawingWalls);
        }

        public void AddEvent(ViewerEvent.DrawSingleFamilyInstanceData detailEvt)
        {
            AddEvent(ViewerEvent.EViewerEventType.DrawSingleFamilyInstance, detailEvt);

            MarkDirty(RemoteDataUpdateReason.DrawSingleFamilyInstanceData);
        }

        public void AddEvent(ViewerEvent.DrawAIFamilyInstancesData detailEvt)
        {
            AddEvent(ViewerEvent.EViewerEventType.DrawingAIFamilyInstances, detailEvt);

            MarkDirty(RemoteDataUpdateReason.DrawAIFamilyInstancesData);
        }

        /// <summary>
        /// The ViewerData overloads mark reasons without the Revit_ prefix, for example SyncCamera
        /// here where RevitPluginData marks Revit_SyncCamera.
        /// </summary>
        public void AddEvent(CameraData detailEvt)
        {
            AddEvent(ViewerEvent.EViewerEventType.SyncCamera, detailEvt);

            MarkDirty(RemoteDataUpdateReason.SyncCamera);
        }
        private void ResetDrawings()
        {
            if (m_drawings == null)
            {
                m_drawings = new List<float>();
            }
            m_drawings.Clear();
        }
        public void SetDrawings(List<float> drawings)
        {
            // Replaces the current drawings rather than appending to them.
            ResetDrawings();
            m_drawings.AddRange(drawings);
        }
        public void SetDrawings(params float[] drawings)
        {
            ResetDrawings();
            m_drawings.AddRange(drawings);
        }
        public List<float> GetDrawings()
        {
            // Returns a new list, empty when nothing is stored, so callers never get null and
            // cannot change the stored drawings through it.
            var drawings = new List<float>();
            if (m_drawings != null && m_drawings.Count > 0)
            {
                drawings.AddRange(m_drawings);
            }
            return drawings;
        }
        public ViewerData Clone()
        {
            // Same JSON round-trip copy as RevitPluginData.Clone.
            return JsonConvert.DeserializeObject<ViewerData>(JsonConvert.SerializeObject(this));
        }
    }
}
