/*
 * Keeps one viewer-side networking instance and tracks whether the remote side is answering. Once
 * a remote port is known, each OnRunning pass sends a ping at most once per second and adds the
 * elapsed time to a delay counter. OnPong resets the counter. If more than five seconds pass
 * without a pong, NetworkConnected turns false.
 */
using System;

namespace DordaTra
{
    public class ViewerNetworking : Networking<ViewerData, RevitPluginData>
    {
        public static ViewerNetworking Instance { private set; get; }
        public static bool NetworkConnected { private set; get; }

        private static float m_delay = 0;
        private static object m_delayLock = new object();

        public static ViewerData LocalData => Instance?.m_localData;

        public ViewerNetworking(ENetworkRole localRole) : base(localRole)
        {
            // Both timestamps start at construction, so the first ping waits a full interval and
            // the first elapsed time is measured from here.
            m_lastPingTime = DateTime.Now;
            m_lastRuningTime = DateTime.Now;
            m_pingData = new PingPongData();
            NetworkConnected = true;
        }

        /// <summary>
        /// Only one instance may exist at a time. Stop clears it so that Start can run again.
        /// </summary>
        public static void Start(ENetworkRole role)
        {
            if (Instance != null)
            {
                throw new Exception("revit networking already started");
            }

            Instance = new ViewerNetworking(role);
        }

        const float PING_INTERVAL = 1.0f;
        DateTime m_lastPingTime;
        DateTime m_lastRuningTime;

        PingPongData m_pingData = null;

        protected override void OnRunning()
        {
            base.OnRunning();

            DateTime now = DateTime.Now;
            TimeSpan deltaTime = now - m_lastRuningTime;

            if ((now - m_lastPingTime).TotalSeconds >= PING_INTERVAL && RemoteUDPPort > 0)
            {
                m_pingData.Ticks = DateTime.Now.Ticks;
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(m_pingData);
                UDPJsonEvents.Send((int)ENetworkDataType.Ping, json, RemoteUDPPort);
                m_lastPingTime = now;
            }

            // The lock keeps this add-and-compare and the reset in OnPong from interleaving, so a
            // pong is not overwritten halfway through.
            lock (m_delayLock)
            {
                // Converts elapsed milliseconds to seconds. Example: with passes every 0.5 s and
                // no pong, the counter reaches 5.0 after ten passes and 5.5 after eleven, and only
                // then exceeds the limit.
                m_delay += (float)deltaTime.TotalMilliseconds / 1000;
                if (m_delay > 5.0f)
                {
                    NetworkConnected = false;
                }
            }

            m_lastRuningTime = now;
        }

        protected override void OnPong(long ticks)
        {
            base.OnPong(ticks);
            lock (m_delayLock)
            {
                m_delay = 0;
                NetworkConnected = true;
            }
        }

        public static void Stop()
        {
            Instance?.Dipose();
            Instance = null;
        }
    }
}
