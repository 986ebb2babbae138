using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using DordaTra;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Viewer.Tests
{
    /// <summary>
    /// The viewer in the test process: ViewerHost's scene (Program.BuildScene) run by the frame driver and linked to
    /// an <see cref="AddIn"/> socket. The viewer, the SDK and the engine stand-in keep process-wide state: one session
    /// at a time, in tests of the <see cref="Collection"/> collection.
    /// </summary>
    public sealed class ViewerSession : IDisposable
    {
        public const string Collection = "viewer scene";
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Console.Out is captured before the constructor redirects it, so Dispose can put it back.
        /// </summary>
        private readonly TextWriter m_console = Console.Out;
        private readonly StringWriter m_log = new StringWriter();
        /// <summary>
        /// Set in the constructor, because a field initializer cannot refer to the instance field
        /// m_log.
        /// </summary>
        private readonly TextWriter m_logWriter;

        /// <summary>The add-in's end of the link; the viewer's first ViewerData (reason Init) is in its Received.</summary>
        public AddIn AddIn { get; } = new AddIn();

        /// <summary>A folder of this session's files, deleted at the end.</summary>
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "viewer-" + Guid.NewGuid().ToString("N"));

        /// <summary>The meta.lcc of the scan loaded by <see cref="LoadScan"/>.</summary>
        public string Scan { get; private set; }

        /// <summary>What the viewer printed (Debug.Log, LogError, exceptions of its messages) since the start.</summary>
        public string Log
        {
            get
            {
                // Locks the same synchronized writer that the viewer's output goes through, so the
                // text is read between writes rather than during one.
                lock (m_logWriter)
                {
                    return m_log.ToString();
                }
            }
        }

        /// <summary>
        /// Starts the viewer: its static state fresh, ViewerHost's scene built, the add-in's port handed to its
        /// networking (the test process's command line carries no -revitUDPPort), frames run until its Init arrives.
        /// </summary>
        public ViewerSession()
        {
            // Runs before the scene is built, so every session, the first included, starts from
            // the recorded initial statics.
            ReloadStatics(typeof(Main).Assembly);
            m_logWriter = TextWriter.Synchronized(m_log);
            // From here on, everything the viewer prints goes into Log instead of the test
            // runner's console.
            Console.SetOut(m_logWriter);
            Directory.CreateDirectory(Folder);
            try
            {
                ViewerHost.Program.BuildScene();
                // This process's command line has no -revitUDPPort, so the add-in's port is set
                // directly. The wait below ends when Poll has learned the viewer's port from its
                // first ViewerData.
                ViewerNetworking.Instance.RemoteUDPPort = AddIn.Port;
                Assert.True(RunUntil(() => AddIn.ViewerPort > 0), "no ViewerData from the viewer\n" + Log);
            }
            catch
            {
                // A throwing constructor is never disposed by its caller's using. Cleaning up here
                // keeps the next session from inheriting the redirected console, the running
                // player and the folder.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Runs frames until the condition holds (checked before each frame, after reading the add-in's socket) or
        /// the wall-clock timeout passes; returns the condition.
        /// </summary>
        public bool RunUntil(Func<bool> condition, TimeSpan? timeout = null)
        {
            // This is wall-clock time, not frames. The default is the 30 s Timeout.
            var deadline = DateTime.Now + (timeout ?? Timeout);
            while (true)
            {
                // Polling before the check lets the condition see datagrams from the last frame.
                // Because the deadline is tested after the condition, the condition is checked at
                // least once, even with a zero timeout.
                AddIn.Poll();
                if (condition())
                {
                    return true;
                }
                if (DateTime.Now > deadline)
                {
                    return false;
                }
                FrameDriver.Step();
                // the viewer's networking works in its own task beside the frames
                Thread.Sleep(1);
            }
        }

        /// <summary>Runs frames.</summary>
        public void Frames(int count)
        {
            // Unlike RunUntil, this polls after each frame and stops at the count, whatever has
            // arrived.
            for (int i = 0; i < count; i++)
            {
                FrameDriver.Step();
                AddIn.Poll();
            }
        }

        /// <summary>The next ViewerData the viewer sends (frames run until it comes); its events via GetEvents().</summary>
        public ViewerData ReceiveViewerData()
        {
            string json = null;
            // TryTake removes what it returns, so each call gets the oldest ViewerData not yet
            // taken. The first call gets the Init one, unless something took it earlier.
            Assert.True(RunUntil(() => AddIn.TryTake(ENetworkDataType.ViewerData, out json)), "no ViewerData\n" + Log);
            return JsonConvert.DeserializeObject<ViewerData>(json);
        }

        /// <summary>The add-in's data as it sends it: its port and the current scan.</summary>
        public RevitPluginData PluginData()
        {
            return new RevitPluginData { UDPPort = AddIn.Port, LCCPath = Scan ?? "" };
        }

        /// <summary>
        /// Writes a file of the AI data beside the scan (semantic_result/wall_seg/name), before <see cref="LoadScan"/>.
        /// </summary>
        public void WriteAIFile(string name, string content)
        {
            string folder = Path.Combine(Folder, "semantic_result", "wall_seg");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, name), content);
        }

        /// <summary>Writes the test scan (<see cref="TestScan"/>), the add-in names it, frames run until it is loaded.</summary>
        public string LoadScan(Func<int, Vector3> splat = null)
        {
            // splat is handed to TestScan as is. Null keeps TestScan's own points.
            Scan = TestScan.Write(Path.Combine(Folder, "scan"), splat);
            AddIn.Send(PluginData());
            // Waits for the "<path> loaded!" line that Main logs once the scan is loaded.
            Assert.True(RunUntil(() => Log.Contains(Scan + " loaded!")), "scan not loaded\n" + Log);
            return Scan;
        }

        /// <summary>A scene object's component by the path of object names from its root, e.g. "Canvas/m_hoverTip".</summary>
        public static T Find<T>(string path) where T : Component
        {
            string[] names = path.Split('/');
            // FindObjectsOfTypeAll also sees inactive objects. First picks the first root with the
            // name and throws when none matches.
            Transform found = Resources.FindObjectsOfTypeAll<GameObject>().First(g => g.transform.parent == null && g.name == names[0]).transform;
            foreach (string name in names.Skip(1))
            {
                // Children are searched by index, so inactive ones count too. A missing name
                // throws here. A missing component gives null below.
                found = Enumerable.Range(0, found.childCount).Select(found.GetChild).First(c => c.name == name);
            }
            return found.GetComponent<T>();
        }

        /// <summary>Moves the mouse to the middle of a UI element and runs a frame (the EventSystem sends enter/exit).</summary>
        public void Hover(Component target)
        {
            var rect = (RectTransform)target.transform;
            Rect area = rect.rect;
            // This is the centre of the rect in its own space. For example, x -50, y -20, width
            // 100 and height 40 give the local point (0, 0).
            FrameDriver.SetMousePosition(rect.localToWorldMatrix.MultiplyPoint(new Vector3(area.x + area.width / 2, area.y + area.height / 2, 0f)));
            Frames(1);
        }

        /// <summary>A left click on a UI element through the EventSystem, then a frame in which every Update sees its effect.</summary>
        public void Click(Component target)
        {
            // The hover frame lets the EventSystem send enter before the press.
            Hover(target);
            FrameDriver.PressMouseButton(0);
            Frames(1);
            FrameDriver.ReleaseMouseButton(0);
            // The release is handled in the first frame. The second frame lets Updates that ran
            // before it in that frame see the result.
            Frames(2);
        }

        /// <summary>A left click at a point of the screen (on the scan or the UI), with the frames of <see cref="Click"/>.</summary>
        public void ClickAt(Vector3 screenPoint)
        {
            FrameDriver.SetMousePosition(screenPoint);
            // One frame at the new position first, so the press lands where the pointer now is.
            Frames(1);
            FrameDriver.PressMouseButton(0);
            Frames(1);
            FrameDriver.ReleaseMouseButton(0);
            Frames(2);
        }

        /// <summary>The events of the next ViewerData that carries events (frames run until it comes).</summary>
        public List<object> ReceiveViewerEvents()
        {
            List<object> events;
            // Each ViewerData without events (null) is dropped. Each pass waits up to Timeout and
            // asserts. An empty list is returned as it is.
            while ((events = ReceiveViewerData().GetEvents()) == null)
            {
            }
            return events;
        }

        public void Dispose()
        {
            // the player ends: every object is destroyed (Main stops the networking)
            FrameDriver.Reset();
            Console.SetOut(m_console);
            AddIn.Dispose();
            Directory.Delete(Folder, true);
        }

        /// <summary>
        /// Unity reloads the scripts before each start of play, so a player starts with the static state of the
        /// viewer's classes fresh (panel registry, singletons, static events, clip boxes...): each static field
        /// goes back to its initial value, taken before the first start (collections and other objects made by
        /// an initializer start again as new empty ones).
        /// </summary>
        private static void ReloadStatics(Assembly assembly)
        {
            if (s_initialStatics == null)
            {
                // Open generic types have no static storage to read. Names with '<' are
                // compiler-generated types such as closures.
                var types = assembly.GetTypes().Where(t => !t.ContainsGenericParameters && !t.Name.Contains('<')).ToList();
                // Each closed generic base built from this assembly has its own statics, so it is
                // added once (Distinct). ToList is needed because the list would otherwise be read
                // while AddRange grows it.
                types.AddRange(types.Select(t => t.BaseType).Where(b => b != null && b.IsConstructedGenericType && b.Assembly == assembly).Distinct().ToList());
                s_initialStatics = new Dictionary<FieldInfo, object>();
                foreach (Type type in types)
                {
                    // The static initializers must have run before their values are recorded. A
                    // type's class constructor runs at most once per process.
                    System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(type.TypeHandle);
                    // DeclaredOnly records each field under its own type only. Constants and
                    // static readonly fields are never recorded or reset.
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(f => !f.IsLiteral && !f.IsInitOnly))
                    {
                        s_initialStatics[field] = field.GetValue(null);
                    }
                }
            }
            // The values are recorded only on the first call. Every call, the first included,
            // writes them back.
            foreach (var (field, value) in s_initialStatics)
            {
                // Null, boxed values, strings and delegates are handed back as recorded. Any other
                // object is replaced by a new one of its runtime type, made by its parameterless
                // constructor. A List filled by an initializer therefore comes back empty. A type
                // without such a constructor makes Activator throw MissingMethodException.
                bool shared = value == null || field.FieldType.IsValueType || value is string || value is Delegate;
                field.SetValue(null, shared ? value : Activator.CreateInstance(value.GetType()));
            }
        }

        private static Dictionary<FieldInfo, object> s_initialStatics;
    }

    /// <summary>
    /// Statics, Console.Out and the frame driver are process-wide, so this collection never runs
    /// beside another.
    /// </summary>
    [CollectionDefinition(ViewerSession.Collection, DisableParallelization = true)]
    public class ViewerSessionCollection
    {
    }

    /// <summary>
    /// The add-in's end of the link: a UDP socket on 127.0.0.1 (port chosen by the OS) with the add-in's framing,
    /// a 4-byte little-endian ENetworkDataType and UTF-8 JSON. Like the add-in it learns the viewer's port from
    /// the ViewerData it receives and answers each Ping with a Pong (while <see cref="AnswerPings"/>).
    /// </summary>
    public sealed class AddIn : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS choose a free port. The socket takes only loopback traffic.
        /// </summary>
        private readonly UdpClient m_socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));

        public int Port => ((IPEndPoint)m_socket.Client.LocalEndPoint).Port;

        /// <summary>The viewer's port, from its last ViewerData.</summary>
        public int ViewerPort { get; private set; }

        public bool AnswerPings { get; set; } = true;

        /// <summary>Datagrams received and not taken yet, in order of arrival (pings included).</summary>
        public List<(ENetworkDataType Type, string Json)> Received { get; } = new List<(ENetworkDataType, string)>();

        public void Send(ENetworkDataType type, string json)
        {
            // The frame is four bytes of the type in machine order, then the JSON. On
            // little-endian machines, 2 becomes 02 00 00 00.
            byte[] data = BitConverter.GetBytes((int)type).Concat(Encoding.UTF8.GetBytes(json)).ToArray();
            // The viewer is reached at ViewerPort, which is known only after a ViewerData has been
            // received.
            m_socket.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, ViewerPort));
        }

        public void Send(RevitPluginData data)
        {
            Send(ENetworkDataType.RevitPluginData, JsonConvert.SerializeObject(data));
        }

        /// <summary>Reads what has arrived.</summary>
        public void Poll()
        {
            // The loop drains only what is already queued, so Receive never blocks here.
            while (m_socket.Available > 0)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                byte[] data = m_socket.Receive(ref from);
                // A datagram shorter than four bytes throws here.
                var type = (ENetworkDataType)BitConverter.ToInt32(data, 0);
                string json = Encoding.UTF8.GetString(data, 4, data.Length - 4);
                if (type == ENetworkDataType.ViewerData)
                {
                    // Every ViewerData must carry UDPPort. The latest one decides where Send goes.
                    ViewerPort = (int)JObject.Parse(json)["UDPPort"];
                }
                if (type == ENetworkDataType.Ping && AnswerPings)
                {
                    // The Pong echoes the Ping's JSON unchanged. The Ping itself is still kept in
                    // Received.
                    Send(ENetworkDataType.Pong, json);
                }
                Received.Add((type, json));
            }
        }

        /// <summary>Takes the first received datagram of the type, if there is one.</summary>
        public bool TryTake(ENetworkDataType type, out string json)
        {
            // The match is the first one in arrival order. Later datagrams of the type stay.
            int index = Received.FindIndex(r => r.Type == type);
            json = index >= 0 ? Received[index].Json : null;
            if (index >= 0)
            {
                Received.RemoveAt(index);
            }
            return index >= 0;
        }

        /// <summary>Reads until a datagram of the type comes (for a viewer in a child process); its JSON.</summary>
        public JObject Receive(ENetworkDataType type, TimeSpan timeout)
        {
            var deadline = DateTime.Now + timeout;
            string json = null;
            // Datagrams already polled are taken before any wait. The loop stops at the deadline
            // or at the first match.
            while (!TryTake(type, out json) && DateTime.Now < deadline)
            {
                Thread.Sleep(10);
                Poll();
            }
            return json != null ? JObject.Parse(json) : throw new TimeoutException($"no {type} from the viewer");
        }

        public void Dispose()
        {
            m_socket.Dispose();
        }
    }

    /// <summary>ViewerHost started as a child process with its command line, for the jobs that read it.</summary>
    public sealed class ViewerProcess : IDisposable
    {
        private readonly Process m_process;
        private readonly List<string> m_output = new List<string>();

        public ViewerProcess(params string[] args)
        {
            // ViewerHost's own build output, beside this test's (same configuration)
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // For a test built into bin/Debug/net10.0, the parent folder's name gives "Debug".
            string configuration = dir.Parent.Name;
            // The walk goes up to the folder holding examples/ViewerHost. If none is found, Parent
            // becomes null at the file-system root and the loop throws.
            while (!Directory.Exists(Path.Combine(dir.FullName, "examples", "ViewerHost")))
            {
                dir = dir.Parent;
            }
            // Output redirection needs UseShellExecute off. ViewerHost.dll is run by "dotnet".
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            start.ArgumentList.Add(Path.Combine(dir.FullName, "examples", "ViewerHost", "bin", configuration, "net10.0", "ViewerHost.dll"));
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            m_process = Process.Start(start);
            // The handlers are attached before the reads begin, so no line is missed. The events
            // fire on other threads, hence the lock. Null Data marks the end of a stream.
            m_process.OutputDataReceived += (s, e) => { lock (m_output) { if (e.Data != null) m_output.Add(e.Data); } };
            m_process.ErrorDataReceived += (s, e) => { lock (m_output) { if (e.Data != null) m_output.Add(e.Data); } };
            m_process.BeginOutputReadLine();
            m_process.BeginErrorReadLine();
        }

        /// <summary>What the viewer printed so far, one line each.</summary>
        public string Output
        {
            get
            {
                lock (m_output)
                {
                    return string.Join("\n", m_output);
                }
            }
        }

        /// <summary>Waits until the line is printed (or the timeout).</summary>
        public bool WaitForLine(string line, TimeSpan timeout)
        {
            var deadline = DateTime.Now + timeout;
            // Matches must be whole lines, compared exactly.
            while (DateTime.Now < deadline && !Output.Split('\n').Contains(line))
            {
                Thread.Sleep(50);
            }
            return Output.Split('\n').Contains(line);
        }

        /// <summary>Waits for the viewer to end by itself; its exit code.</summary>
        public int WaitForExit(TimeSpan timeout)
        {
            Assert.True(m_process.WaitForExit((int)timeout.TotalMilliseconds), "the viewer did not end\n" + Output);
            // The untimed wait also lets the redirected output be read to its end before the exit
            // code is used.
            m_process.WaitForExit();
            return m_process.ExitCode;
        }

        public void Dispose()
        {
            if (!m_process.HasExited)
            {
                // Kill(true) also ends the process's children.
                m_process.Kill(true);
            }
            m_process.WaitForExit();
            m_process.Dispose();
        }
    }
}
