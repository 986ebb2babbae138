/*
 * Runs a UDP transport on a background task. Start binds a receiver to a port the OS chooses and
 * calls Updating in a loop, sleeping about a millisecond per pass, until Dispose clears the
 * running flag. Each datagram is a 4-byte event type in the machine's byte order followed by UTF-8
 * JSON. Incoming datagrams are split and handed to OnRawEventRecieved on that worker thread. Send
 * only frames and queues outgoing data under a lock; the same loop then delivers it to the given
 * port on the local machine. Dispose waits on the task that Start creates, so Start must run
 * first.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

namespace DordaTra
{
    public static class UDPJsonEvents
    {
        class RecievedPackage
        {
            public int EventType;
            public string Json;
            public RecievedPackage(int _eventTpe, string _json)
            {
                EventType = _eventTpe;
                Json = _json;
            }
        }

        class SendPackage
        {
            public byte[] Data;
            public int DestPort;
            public SendPackage(byte[] _data, int _port)
            {
                Data = _data;
                DestPort = _port;
            }
        }

        public static int ListenPort { get; private set; }

        private static UdpClient m_udpReceiver = null;
        private static bool m_running = false;

        public delegate void OnRawEventRecievedDelegate(int _type, string _content);
        /// <summary>
        /// 注：此Action会在子线程中调用，如果要用此回调来控制主程序UI，需要用参数中的EventType来转接到主线程上
        /// </summary>
        public static OnRawEventRecievedDelegate OnRawEventRecieved;

        public static void Start()
        {
            // Port 0 asks the OS for any free port, and ListenPort reads back the port it actually
            // bound.
            m_udpReceiver = new UdpClient(0);
            ListenPort = ((IPEndPoint)m_udpReceiver.Client.LocalEndPoint).Port;

            m_running = true;
            m_thread = Task.Run(() =>
            {
                while (m_running)
                {
                    Updating();
                    System.Threading.Thread.Sleep(1);
                }

                // The receiver is disposed on the worker itself after the loop ends, so Updating
                // never uses a disposed client.
                m_udpReceiver.Dispose();
            });
        }

        public static async void Dispose()
        {
            m_running = false;
            // Blocks until the worker sees the cleared flag, finishes its current pass and
            // disposes the receiver.
            m_thread.Wait();
        }

        private static List<SendPackage> m_sendPackages = new List<SendPackage>();
        private static Task m_thread = null;

        /// <summary>
        /// 向Revit发送UDP数据
        /// </summary>
        /// <param name="_evtType"></param>
        /// <param name="_json"></param>
        /// <param name="_sendPort"></param>
        public static void Send(int _evtType, string _json, int _sendPort)
        {
            // Rejects a missing port before anything is queued. Example: Send(2002, "{}", 5000)
            // queues 6 bytes, the 4-byte type followed by the 2 JSON bytes, for port 5000.
            if (_sendPort <= 0)
                throw new Exception("send port missing!");

            byte[] data = Encoding.UTF8.GetBytes(_json);
            byte[] sendData = new byte[data.Length + sizeof(Int32)];

            BitConverter.GetBytes(_evtType).CopyTo(sendData, 0);
            data.CopyTo(sendData, sizeof(Int32));

            lock (m_sendPackages)
            {
                m_sendPackages.Add(new SendPackage(sendData, _sendPort));
            }
        }

        public static void Updating()
        {
            while (m_udpReceiver.Available > 0)
            {
                try
                {
                    IPEndPoint remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
                    byte[] data = m_udpReceiver.Receive(ref remoteEndPoint);
                    // A datagram shorter than 4 bytes makes ToInt32 throw. The catch then stops
                    // draining for this pass, but the send queue below still runs.
                    int evtType = BitConverter.ToInt32(data, 0);
                    string json = Encoding.UTF8.GetString(data, sizeof(Int32), data.Length - sizeof(Int32));
                    OnRawEventRecieved?.Invoke(evtType, json);
                }
                catch (Exception)
                {
                    break;
                }
            }

            lock (m_sendPackages)
            {
                while (m_sendPackages.Count > 0)
                {
                    // Sends in queue order, oldest first, and removes an entry only after sending
                    // it. The lock is held for the whole drain, so concurrent Send calls wait
                    // until the queue is empty.
                    var packet = m_sendPackages.First();
                    using (UdpClient client = new UdpClient())
                    {
                        client.Send(packet.Data, packet.Data.Length, "127.0.0.1", packet.DestPort); // 发送数据到 Revit DLL 监听的端口
                    }
                    m_sendPackages.RemoveAt(0);
                }
            }
        }

    }
}
