/*
 * Generic two-way link between the Revit plugin and the viewer over the loopback UDP transport.
 * Each side owns one TLocal payload that it sends when dirty and receives TRemote payloads from
 * the other side. The constructor starts the shared listener and subscribes to raw packets. After
 * that the owner calls Updating repeatedly, which pushes the local payload once reasons are marked
 * and the remote port is known. Incoming packets are decoded on the transport's background task
 * and raised through RemoteDataChanged or the ping and pong hooks. NetworkSender keeps pending
 * update reasons as bit flags, which are cleared by each send, while the payload subclasses queue
 * events as JSON strings until that send.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace DordaTra
{
    /// <summary>
    /// Both type arguments must derive from NetworkSender and have a parameterless constructor. The
    /// constructor can then create the local payload, and the receive path can test decoded
    /// payloads with "is TRemote".
    /// </summary>
    public class Networking<TLocal, TRemote>
        where TLocal : NetworkSender, new()
        where TRemote : NetworkSender, new()
    {
        public delegate bool LocalDataHandle(TLocal local);
        /// <summary>
        /// Static per closed generic type, so every Networking&lt;RevitPluginData, ViewerData&gt;
        /// shares one handler list. It starts as an empty lambda, so invoking it with no
        /// subscribers does nothing. Handlers run on the UDP background task, not the Revit API
        /// thread.
        /// </summary>
        public static Action<TRemote> RemoteDataChanged = (remoteData) => { };

        /// <summary>
        /// Stays at -1 until the owner sets it; Updating sends nothing while it is not positive.
        /// </summary>
        public int RemoteUDPPort { get; set; }
        protected TLocal m_localData;

        private bool m_running = false;
        private ENetworkRole m_localRole;

        /// <summary>
        /// Start must run before UDPPort is read, because ListenPort is assigned inside Start. The
        /// local payload then serializes the real port, so the other side learns where to reply.
        /// </summary>
        public Networking(ENetworkRole localRole)
        {
            m_localRole = localRole;
            m_localData = new TLocal();
            RemoteUDPPort = -1;

            //start the udp service
            UDPJsonEvents.Start();
            // The listener task invokes the delegate only if it is non-null, so any packet it
            // processes before this subscription is dropped.
            UDPJsonEvents.OnRawEventRecieved += OnRawEventRecieved_NotMainThread;
            m_localData.UDPPort = UDPPort;

            m_running = true;
        }

        /// <summary>
        /// Sends at most one packet per call, and only when some reason bit is set. Send clears the
        /// bits, so the next call does not resend the same state. OnRunning still runs when nothing
        /// was sent.
        /// </summary>
        public void Updating()
        {
            if (!m_running)
                return;

            if (m_localData.IsDirty)
            {
                // With no remote port yet, the reason bits and queued events are kept, and they go
                // out with the first call after the port is set.
                if (RemoteUDPPort > 0)
                    m_localData.Send(RemoteUDPPort);
            }

            OnRunning();
        }

        /// <summary>
        /// Reads the static transport's port, so every instance reports the same single listener.
        /// </summary>
        public int UDPPort => UDPJsonEvents.ListenPort;

        /// <summary>
        /// The m_running guard makes a second call do nothing. Unsubscribing before stopping the
        /// transport ensures this object gets no further callbacks.
        /// </summary>
        public void Dipose()
        {
            if (m_running)
            {
                m_running = false;

                UDPJsonEvents.OnRawEventRecieved -= OnRawEventRecieved_NotMainThread;
                UDPJsonEvents.Dispose();
            }
        }
        /// <summary>
        /// Runs on the transport's background task. The int type is mapped to ENetworkDataType, and
        /// a payload is passed on only if its concrete class matches TRemote. For example, in
        /// RevitNetworking (TRemote = ViewerData) an incoming RevitPluginData packet deserializes
        /// but fails the "is TRemote" test, so it is ignored.
        /// </summary>
        private void OnRawEventRecieved_NotMainThread(int eventType, string json)
        {
            var extraDataRecieved = false;

            TRemote remoteData = null;

            var evtType = (ENetworkDataType)eventType;
            if (evtType == ENetworkDataType.ViewerData)
            {
                //viewer send to revit
                var remoteLevels = JsonConvert.DeserializeObject<ViewerData>(json);
                if (remoteLevels != null && remoteLevels is TRemote)
                    remoteData = remoteLevels as TRemote;
            }
            else if (evtType == ENetworkDataType.RevitPluginData)
            {
                //revit send to viewer
                var remoteLevels = JsonConvert.DeserializeObject<RevitPluginData>(json);
                if (remoteLevels != null && remoteLevels is TRemote)
                    remoteData = remoteLevels as TRemote;
            }
            else if (evtType == ENetworkDataType.Ping)
            {
                var timeData = JsonConvert.DeserializeObject<PingPongData>(json);
                if (timeData != null)
                    OnPing(timeData.Ticks);
            }
            else if (evtType == ENetworkDataType.Pong)
            {
                var timeData = JsonConvert.DeserializeObject<PingPongData>(json);
                if (timeData != null)
                    OnPong(timeData.Ticks);
            }
            else
            {
                // Any event type outside the four known ones is marked here and handed over raw
                // once the typed handling is done.
                extraDataRecieved = true;
            }

            if (remoteData != null)
            {
                // Each packet yields a freshly deserialized object, so handlers may keep it
                // without it being changed by later packets.
                RemoteDataChanged?.Invoke(remoteData);
            }

            if (extraDataRecieved)
                OnExtraDataRevieved(eventType, json);
        }

        /// <summary>
        /// Receives the raw type number and JSON for unknown event types; the default does nothing.
        /// </summary>
        protected virtual void OnExtraDataRevieved(int eventType, string json) { }
        /// <summary>
        /// Called at the end of every running Updating call, on the caller's thread.
        /// </summary>
        protected virtual void OnRunning() { }
        /// <summary>
        /// Called on the receive task with the sender's ticks; RevitNetworking overrides it to
        /// answer with a pong.
        /// </summary>
        protected virtual void OnPing(long ticks) { }
        protected virtual void OnPong(long ticks) { }
    }

    /// <summary>
    /// Base for payloads that are serialized whole with Newtonsoft. That covers the public fields
    /// plus the reason mask under "UpdateReason", so the receiver can see why a packet was sent.
    /// </summary>
    public abstract class NetworkSender
    {
        /// <summary>
        /// The sender's own listen port, carried in every packet so the other side can reply to it.
        /// </summary>
        public int UDPPort;
        [JsonProperty("UpdateReason")]
        protected UInt32 m_updateReason; //RemoteDataUpdateReason

        public abstract void Send(int remotePort);
        /// <summary>
        /// Serializes this object, queues it on the transport for the background task to send
        /// later, and clears the reasons. A port of zero or less throws ArgumentException and
        /// leaves the reasons set.
        /// </summary>
        protected void Send(ENetworkDataType dataType, int remotePort)
        {
            if (remotePort > 0)
            {
                var jsonData = JsonConvert.SerializeObject(this);
                UDPJsonEvents.Send((int)dataType, jsonData, remotePort);

                // Cleared only after serialization, so the packet carries the reasons while the
                // local object becomes clean.
                m_updateReason = 0;
            }
            else
                throw new ArgumentException($"port error:{remotePort}");
        }

        /// <summary>
        /// ORs in one bit per reason. For example, a reason with value 3 sets 1 &lt;&lt; 3 = 8, and
        /// marking it twice changes nothing. Reason values must stay within 0 to 31 to get distinct
        /// bits, because C# takes int shift counts modulo 32.
        /// </summary>
        public void MarkDirty(RemoteDataUpdateReason reason)
        {
            m_updateReason = m_updateReason | ((UInt32)(1 << (int)reason));
        }

        /// <summary>
        /// Tests every defined enum value against the mask. For example, a mask of 5 (binary 101)
        /// yields the reasons with values 0 and 2, in Enum.GetValues order.
        /// </summary>
        public List<RemoteDataUpdateReason> GetUpdateReasons()
        {
            List<RemoteDataUpdateReason> reasons = new List<RemoteDataUpdateReason>();
            var enums = Enum.GetValues(typeof(RemoteDataUpdateReason));
            foreach (RemoteDataUpdateReason v in enums)
            {
                if ((m_updateReason & (1 << (int)v)) > 0)
                    reasons.Add(v);
            }
            return reasons;
        }

        /// <summary>
        /// Reason bits are the only dirty signal, so changing a public field without calling
        /// MarkDirty does not cause a send.
        /// </summary>
        public bool IsDirty => m_updateReason != 0;
    }

    /// <summary>
    /// Payload sent from Revit to the viewer. All public lists go out in full on every send,
    /// together with the events queued since the previous send.
    /// </summary>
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
        public string LCCPath = "";
        public string ExportedViewPath = "";

        public List<string> CurrentWalls;
        public List<string> CurrentWindows;
        public List<string> CurrentDoors;

        public string Language;

        [JsonProperty("Events")]
        private List<RevitEvent> m_events;
        /// <summary>
        /// The base Send serializes the events first, then they are cleared, so each event travels
        /// in exactly one packet.
        /// </summary>
        public override void Send(int remotePort)
        {
            Send(ENetworkDataType.RevitPluginData, remotePort);
            ResetEvents();
        }

        private void ResetEvents()
        {
            if (m_events == null) m_events = new List<RevitEvent>();
            m_events.Clear();
        }

        /// <summary>
        /// Returns null for a null detail or when serialization throws, and AddEvent then drops the
        /// event.
        /// </summary>
        string GetDetail(object detailEvt)
        {
            if (detailEvt != null)
            {
                try
                {
                    return JsonConvert.SerializeObject(detailEvt);
                }
                catch (Exception ex)
                {

                }
            }
            return null;
        }
        /// <summary>
        /// Wraps the detail JSON with its type code. The list is created lazily because a
        /// constructed or deserialized instance may hold null.
        /// </summary>
        private void AddEvent(RevitEvent.ERevitEventType evtType, object detailEvt)
        {
            var detail = GetDetail(detailEvt);
            if (!string.IsNullOrEmpty(detail))
            {
                RevitEvent evt = new RevitEvent();
                evt.EventType = evtType;
                evt.Detail = detail;

                if (m_events == null) m_events = new List<RevitEvent>();
                m_events.Add(evt);
            }
        }
        /// <summary>
        /// Turns each queued event back into its typed detail object, in queue order. Returns null
        /// rather than an empty list when nothing is queued, so callers must check for null.
        /// </summary>
        public List<object> GetEvents()
        {
            if (m_events != null && m_events.Count > 0)
            {
                var ret = new List<object>();
                foreach (var event_ in m_events)
                {
                    var detailEvent = event_.GetDetailedEvent();
                    ret.Add(detailEvent);
                }
                return ret;
            }
            return null;
        }
        /// <summary>
        /// Each public overload queues its event and sets the matching reason bit, so the next
        /// Updating call sends it. The bit is set even when the detail was dropped.
        /// </summary>
        public void AddEvent(RevitEvent.RevitCommand detailEvt)
        {
            AddEvent(RevitEvent.ERevitEventType.CommandClick, detailEvt);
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
        /// <summary>
        /// Deep copy by JSON round trip. It copies every serialized member, including the private
        /// event list and reason mask.
        /// </summary>
        public RevitPluginData Clone()
        {
            return JsonConvert.DeserializeObject<RevitPluginData>(JsonConvert.SerializeObject(this));
        }
    }

    /// <summary>
    /// Payload sent from the viewer to Revit: drawing coordinates, queued events and the AI flag.
    /// </summary>
    [Serializable]
    public class ViewerData : NetworkSender
    {
        [JsonProperty("Drawings")]
        private List<float> m_drawings; /*World LH*/
        [JsonProperty("Events")]
        private List<ViewerEvent> m_events;
        public bool AIEnabled;

        /// <summary>
        /// Drawings and events are cleared after serialization, so each set is delivered once.
        /// </summary>
        public override void Send(int remotePort)
        {
            Send(ENetworkDataType.ViewerData, remotePort);
            ResetDrawings();
            ResetEvents();
        }

        private void ResetEvents()
        {
            if (m_events == null) m_events = new List<ViewerEvent>();
            m_events.Clear();
        }

        string GetDetail(object detailEvt)
        {
            if (detailEvt != null)
            {
                try
                {
                    return JsonConvert.SerializeObject(detailEvt);
                }
                catch (Exception ex)
                {

                }
            }
            return null;
        }
        /// <summary>
        /// Same queuing as in RevitPluginData: a detail that is null or fails to serialize is not
        /// queued.
        /// </summary>
        private void AddEvent(ViewerEvent.EViewerEventType evtType, object detailEvt)
        {
            var detail = GetDetail(detailEvt);
            if (!string.IsNullOrEmpty(detail))
            {
                ViewerEvent evt = new ViewerEvent();
                evt.EventType = evtType;
                evt.Detail = detail;

                if (m_events == null) m_events = new List<ViewerEvent>();
                m_events.Add(evt);
            }
        }
        public List<object> GetEvents()
        {
            if (m_events != null && m_events.Count > 0)
            {
                var ret = new List<object>();
                foreach (var event_ in m_events)
                {
                    var detailEvent = event_.GetDetailedEvent();
                    ret.Add(detailEvent);
                }
                return ret;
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
        /// The reason bits here differ from the Revit-side camera reason, so each direction marks
        /// its own flag.
        /// </summary>
        public void AddEvent(CameraData detailEvt)
        {
            AddEvent(ViewerEvent.EViewerEventType.SyncCamera, detailEvt);
            MarkDirty(RemoteDataUpdateReason.SyncCamera);
        }
        private void ResetDrawings()
        {
            if (m_drawings == null)
                m_drawings = new List<float>();

            m_drawings.Clear();
        }
        /// <summary>
        /// Replaces the previous drawings instead of appending. It marks no reason, so drawings go
        /// out only with a send that some other reason triggers. A null list makes AddRange throw.
        /// </summary>
        public void SetDrawings(List<float> drawings)
        {
            ResetDrawings();
            m_drawings.AddRange(drawings);
        }
        public void SetDrawings(params float[] drawings)
        {
            ResetDrawings();
            m_drawings.AddRange(drawings);
        }
        /// <summary>
        /// Returns a copy that is never null, so callers cannot change the pending drawings through
        /// it.
        /// </summary>
        public List<float> GetDrawings()
        {
            var ret = new List<float>();
            if (m_drawings != null && m_drawings.Count > 0)
            {
                ret.AddRange(m_drawings);
            }
            return ret;
        }

        public ViewerData Clone()
        {
            return JsonConvert.DeserializeObject<ViewerData>(JsonConvert.SerializeObject(this));
        }
    }
}
