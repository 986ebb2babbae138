using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using DordaTra;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Viewer.Tests
{
    public class ViewerStartTests
    {
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

        // ViewerHost's own build output, beside this test's (same configuration)
        static string ViewerHostDll()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            string configuration = dir.Parent.Name;
            while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "examples", "ViewerHost")))
            {
                dir = dir.Parent;
            }
            return Path.Combine(dir.FullName, "examples", "ViewerHost", "bin", configuration, "net10.0", "ViewerHost.dll");
        }

        static (ENetworkDataType type, JObject json) Receive(UdpClient addIn, ENetworkDataType type)
        {
            var deadline = DateTime.Now + Timeout;
            while (DateTime.Now < deadline)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                byte[] data = addIn.Receive(ref from);
                var received = (ENetworkDataType)BitConverter.ToInt32(data, 0);
                if (received == type)
                {
                    return (received, JObject.Parse(Encoding.UTF8.GetString(data, 4, data.Length - 4)));
                }
            }
            throw new TimeoutException($"no {type} from the viewer");
        }

        static void Send(UdpClient addIn, int port, ENetworkDataType type, string json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            byte[] data = BitConverter.GetBytes((int)type).Concat(body).ToArray();
            addIn.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, port));
        }

        static bool Printed(List<string> output, string line)
        {
            lock (output)
            {
                return output.Contains(line);
            }
        }

        [Fact]
        public void ViewerLinksWithTheAddInAndLoadsTheScanItNames()
        {
            string folder = Path.Combine(Path.GetTempPath(), "viewer-start-" + Guid.NewGuid().ToString("N"));
            string scan = TestScan.Write(Path.Combine(folder, "scan"));
            using var addIn = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            addIn.Client.ReceiveTimeout = (int)Timeout.TotalMilliseconds;
            int addInPort = ((IPEndPoint)addIn.Client.LocalEndPoint).Port;

            var output = new List<string>();
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            foreach (var arg in new[] { ViewerHostDll(), "-revitUDPPort", addInPort.ToString(), "-frames", "3600" })
            {
                start.ArgumentList.Add(arg);
            }
            using var viewer = Process.Start(start);
            viewer.OutputDataReceived += (s, e) => { lock (output) { if (e.Data != null) output.Add(e.Data); } };
            viewer.ErrorDataReceived += (s, e) => { lock (output) { if (e.Data != null) output.Add(e.Data); } };
            viewer.BeginOutputReadLine();
            viewer.BeginErrorReadLine();
            try
            {
                // the viewer introduces itself: reason Init, its own port
                var (_, init) = Receive(addIn, ENetworkDataType.ViewerData);
                Assert.NotEqual(0u, (uint)init["UpdateReason"] & 1u << (int)RemoteDataUpdateReason.Init);
                int viewerPort = (int)init["UDPPort"];
                Assert.True(viewerPort > 0);

                // the add-in names the scan
                Send(addIn, viewerPort, ENetworkDataType.RevitPluginData, JsonConvert.SerializeObject(new RevitPluginData { UDPPort = addInPort, LCCPath = scan }));

                // pings every second; each is answered with a Pong
                for (int i = 0; i < 2; i++)
                {
                    var (_, ping) = Receive(addIn, ENetworkDataType.Ping);
                    Send(addIn, viewerPort, ENetworkDataType.Pong, ping.ToString(Formatting.None));
                }

                // the renderer loads the scan (Main logs "<path> loaded!" from the Load callback)
                var deadline = DateTime.Now + Timeout;
                while (DateTime.Now < deadline && !Printed(output, scan + " loaded!"))
                {
                    System.Threading.Thread.Sleep(100);
                }
                lock (output)
                {
                    Assert.True(output.Contains(scan + " loaded!"), string.Join("\n", output));
                }
            }
            finally
            {
                if (!viewer.HasExited)
                {
                    viewer.Kill(true);
                }
                viewer.WaitForExit();
                Directory.Delete(folder, true);
            }
        }
    }
}
