using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Net;

namespace DordaTra
{
    public static class UDPJsonEvents
    {
        private class RecievedPackage
        {
            public int EventType;
            public string Json;

            public RecievedPackage(int _eventTpe, string _json)
            {
                this.EventType = _eventTpe;
                this.Json = _json;
            }
        }
        private class SendPackage
        {
            public byte[] Data;
            public int DestPort;

            public SendPackage(byte[] _data, int _port)
            {
                this.Data = _data;
                this.DestPort = _port;
            }
        }

        private static UdpClient m_udpReceiver = null;
        private static bool m_running = false;
        /// <summary>
        /// Shared between callers of Send and the background task, so it is only touched under its
        /// own lock.
        /// </summary>
        private static List<SendPackage> m_sendPackages = new List<SendPackage>();
        private static Task m_thread = null;
        /// <summary>
        /// Holds 0 until Start runs, and then the port the OS assigned.
        /// </summary>
        public static int ListenPort { get; private set; }
        public delegate void OnRawEventRecievedDelegate(int _type, string _content);
        public static OnRawEventRecievedDelegate OnRawEventRecieved;
        public static void Start()
        {
            // Port 0 asks the OS for any free port, and binding to loopback keeps the listener off
            // outside interfaces.
            m_udpReceiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0/*port*/));
            ListenPort = ((IPEndPoint)(m_udpReceiver.Client.LocalEndPoint)).Port;
            m_running = true;
            m_thread = Task.Run(() =>
            {
                while (m_running)
                {
                    Updating();
                    Thread.Sleep(1);
                }
                // The background task disposes the socket after its loop ends, so it is never
                // closed while Receive is running.
                m_udpReceiver.Dispose();
            });
        }

        /// <summary>
        /// Clearing the flag lets the loop finish its current pass, after which the task ends and
        /// closes the receiver.
        /// </summary>
        public static async void Dispose()
        {
            m_running = false;
            await m_thread;
        }

        public static void Send(int _evtType, string _json, int _sendPort)
        {
            if (_sendPort <= 0)
                throw new Exception("send port missing!");

            byte[] byteData = Encoding.UTF8.GetBytes(_json);
            // For example, type 1007 with JSON "{}" becomes 6 bytes: 4 for the int, then 2 for the
            // text.
            byte[] byteSend = new byte[byteData.Length + 4];

            BitConverter.GetBytes(_evtType).CopyTo(byteSend, 0);
            byteData.CopyTo(byteSend, 4);

            lock (m_sendPackages)
            {
                m_sendPackages.Add(new SendPackage(byteSend, _sendPort));
            }
        }

        private static void Updating()
        {
            // Drains every datagram currently waiting. Packets from non-loopback sources are
            // skipped. Any exception, such as a packet shorter than 4 bytes, ends receiving for
            // this pass.
            while (m_udpReceiver.Available > 0)
            {
                try
                {
                    IPEndPoint clientIEP = new IPEndPoint(IPAddress.Any, 0);
                    var byteData = m_udpReceiver.Receive(ref clientIEP);
                    if (!IPAddress.IsLoopback(clientIEP.Address))
                        continue;
                    var evtType = BitConverter.ToInt32(byteData, 0);

                    string json = Encoding.UTF8.GetString(byteData, 4, byteData.Length - 4);

                    OnRawEventRecieved?.Invoke(evtType, json);
                }
                catch (Exception ex)
                {
                    break;
                }
            }

            // Flushes in FIFO order through a new UdpClient per packet. Send callers block while
            // the lock is held during the flush.
            lock (m_sendPackages)
            {
                while (m_sendPackages.Count > 0)
                {
                    SendPackage first = m_sendPackages.First();

                    using (UdpClient client = new UdpClient())
                    {
                        client.Send(first.Data, first.Data.Length, "127.0.0.1", first.DestPort);
                    }

                    m_sendPackages.RemoveAt(0);
                }
            }
        }
    }
}
