/*
 * Revit-side specialization that sends RevitPluginData and receives ViewerData, kept as a single
 * instance created by Start. Pings arrive on the UDP task, so OnPing only raises a Revit external
 * event. The pong is sent later, when Revit runs the handler, and that moment is recorded.
 * NetworkConnected then reports whether this happened within the last 3 seconds, so it reflects
 * both the viewer's pings and Revit being free to run handlers.
 */
using System;
using Autodesk.Revit.UI;
using Newtonsoft.Json;

namespace DordaTra
{
    public class RevitNetworking : Networking<RevitPluginData, ViewerData>
    {
        /// <summary>
        /// Static, so the pong handler can reach it without holding an instance.
        /// </summary>
        private static ExternalEvent m_updater;
        private static DateTime m_lastRuningTime;

        public RevitNetworking(ENetworkRole localRole) : base(localRole)
        {
            m_updater = ExternalEvent.Create(new UpdateHandler());
            m_lastRuningTime = DateTime.Now;
        }

        protected override void OnPing(long ticks)
        {
            base.OnPing(ticks);

            // Raise may be called from the background task; Revit runs UpdateHandler.Execute later
            // in its own API context.
            m_updater.Raise();
        }

        private class UpdateHandler : IExternalEventHandler
        {
            private PingPongData m_pongData;

            public UpdateHandler()
            {
                m_pongData = new PingPongData();
            }

            /// <summary>
            /// Replies only when an instance exists and the viewer's port is known. The timestamp
            /// is updated only then, so NetworkConnected turns false after 3 seconds without a
            /// port.
            /// </summary>
            public void Execute(UIApplication app)
            {
                if (RevitNetworking.Instance != null && RevitNetworking.Instance.RemoteUDPPort > 0)
                {
                    RevitNetworking.m_lastRuningTime = DateTime.Now;

                    m_pongData.Ticks = RevitNetworking.m_lastRuningTime.Ticks;
                    var jsonData = JsonConvert.SerializeObject(m_pongData);
                    UDPJsonEvents.Send((int)ENetworkDataType.Pong, jsonData, RevitNetworking.Instance.RemoteUDPPort);
                }
            }

            public string GetName()
            {
                return "RevitNetworking Update";
            }
        }



        public static RevitNetworking Instance { get; private set; }
        public static RevitPluginData LocalData => Instance?.m_localData;
        /// <summary>
        /// The constructor seeds the time, so this reads true for the first 3 seconds. For example,
        /// a last pong 2.5 s ago gives true and one 3.2 s ago gives false.
        /// </summary>
        public static bool NetworkConnected => (DateTime.Now - m_lastRuningTime).TotalSeconds <= 3;
        /// <summary>
        /// A second call throws. Stop leaves Instance set, so Start after Stop throws as well.
        /// </summary>
        public static void Start(ENetworkRole role)
        {
            if (Instance != null)
            {
                throw new Exception("revit networking already started");
            }
            Instance = new RevitNetworking(role);
        }

        public static void Stop()
        {
            Instance?.Dipose();
        }
    }
}
