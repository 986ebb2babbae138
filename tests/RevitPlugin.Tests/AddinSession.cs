using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DordaTra;
using DordaTra.Resources;
using Newtonsoft.Json;
using Xunit;

namespace RevitPlugin.Tests
{
    // RevitNetworking.Start runs once per process and UDPJsonEvents is static: every test that touches the add-in's
    // session shares this one, one test at a time.
    [CollectionDefinition(AddinSession.Name, DisableParallelization = true)]
    public class AddinSessionCollection : ICollectionFixture<AddinSession>
    {
    }

    // The add-in as MainApplication.OnStartup sets it up, without what needs WPF (panes, ribbon icons, and the sub-apps
    // that reach ProjectManager, whose base class is a WPF page host): networking, the point-cloud, viewer, level, wall,
    // door and window sub-apps, and one opened document with a loaded LCC and the types of a project template.
    public sealed class AddinSession : IDisposable
    {
        /// <summary>
        /// The name ties the collection definition to the tests' Collection attributes.
        /// </summary>
        public const string Name = "Add-in session";

        public readonly UIControlledApplication Revit = new UIControlledApplication(new AddInId(Guid.NewGuid()));
        public readonly MainApplication Main = new MainApplication();
        public readonly Document Document = new Document();
        public readonly View3D View;
        public readonly ViewFamilyType FloorPlanType;
        public readonly ViewFamilyType CeilingPlanType;
        public readonly WallType InteriorWall;
        public readonly FamilySymbol DoorSymbol;
        public readonly FamilySymbol WindowSymbol;
        public readonly Level Level;
        public readonly PointCloudInstance LccInstance;
        public readonly UIDocument UIDocument;
        public readonly PushButton ViewerButton;
        public readonly LCCViewer Viewer;
        public readonly PointCloudManager PointClouds = new PointCloudManager();
        // the sub-apps whose open, change, view, viewer and idle handlers run here
        public readonly List<SubApplication> SubApps;
        public readonly BlockingCollection<ViewerData> Received = new BlockingCollection<ViewerData>();
        public readonly BlockingCollection<bool> Visibility = new BlockingCollection<bool>();
        // the viewer's socket for the packets of ViewerSends: the add-in sends there what it has on each idle
        private readonly UdpClient m_viewerSocket = NewViewerSocket();

        public AddinSession()
        {
            // The culture is set before networking starts, and Language is copied from it.
            Strings.Culture = System.Globalization.CultureInfo.CreateSpecificCulture("en-US");
            // The subscription comes before Start, so every ViewerData received from then on lands
            // in Received.
            Networking<RevitPluginData, ViewerData>.RemoteDataChanged += Received.Add;
            RevitNetworking.Start(ENetworkRole.Revit);
            RevitNetworking.LocalData.Language = Strings.Culture.Name;

            View = Document.Add(new View3D());
            Document.ActiveView = View;
            FloorPlanType = Document.Add(new ViewFamilyType { ViewFamily = ViewFamily.FloorPlan });
            CeilingPlanType = Document.Add(new ViewFamilyType { ViewFamily = ViewFamily.CeilingPlan });
            Document.Add(new WallType { Name = "Curtain Wall", Function = WallFunction.Exterior, Kind = WallKind.Curtain });
            Document.Add(new WallType { Name = "Exterior 300", Function = WallFunction.Exterior, Width = Feet(0.3) });
            InteriorWall = Document.Add(new WallType { Name = "Interior 200", Function = WallFunction.Interior, Width = Feet(0.2) });
            Document.Add(new WallType { Name = "Interior 100", Function = WallFunction.Interior, Width = Feet(0.1) });
            DoorSymbol = AddSymbol("Single 900x2100", "Single Door", BuiltInCategory.OST_Doors, BuiltInParameter.GENERIC_WIDTH, 0.9, BuiltInParameter.GENERIC_HEIGHT, 2.1);
            WindowSymbol = AddSymbol("Fixed 1200x1500", "Fixed Window", BuiltInCategory.OST_Windows, BuiltInParameter.FAMILY_WIDTH_PARAM, 1.2, BuiltInParameter.FAMILY_HEIGHT_PARAM, 1.5);
            Document.Add(new Material { Name = "Default" });
            Level = Level.Create(Document, 0);
            // The instance's path equals the RCPPath in the saved LCC list below, which ties that
            // entry to this instance.
            LccInstance = PointCloudInstance.Create(Document, PointCloudType.Create(Document, "rcp", "/scan/semantic-result/map.rcp").Id, Transform.Identity);
            // the LCC list saved for the document by an earlier session; its instance id was never set (-1)
            ElementDB.LCCPointCloud.Save(Document, new ElementDB.LCCPointCloud.InstanceData { Name = "scan", LCCPath = "/scan/meta.lcc", RCPPath = "/scan/semantic-result/map.rcp", InstanceId = -1 });
            UIDocument = new UIDocument(Document);

            ViewerButton = Revit.CreateRibbonPanel("LCC Model").AddItem(new PushButtonData("cmdViewer", "Viewer", "", "DordaTra.ToolbarViewer")) as PushButton;
            Viewer = new LCCViewer(new Toolbar.CustomButton(ViewerButton, "Viewer"));
            // OnStartup's "Application = application", which the door and window updater ids take the add-in id from
            typeof(MainApplication).GetProperty(nameof(MainApplication.Application)).SetValue(null, Revit);
            SubApps = new List<SubApplication> { PointClouds, Viewer, new LevelCreator(), new WallCreation(), new DoorCreation(), new WindowCreation() };
            // CloseViewer reads the visibility changes gathered here.
            LCCViewer.OnLCCViewerVisibilityChanged += Visibility.Add;

            // OnStartup's subscriptions; MainApplication's own fan-out list is filled by OnStartup only, so the
            // sub-apps' handlers are called here the way its handlers call them
            Revit.ControlledApplication.DocumentOpened += Main.OnDocumentOpened;
            // The sub-apps are subscribed after Main.OnDocumentOpened, so Main sees the opened
            // document first.
            Revit.ControlledApplication.DocumentOpened += (s, a) => SubApps.ForEach(app => app.OnDocumentOpenOrCreate(s, a));
            Revit.ControlledApplication.DocumentChanged += (s, a) => SubApps.ForEach(app => app.OnDocumentChanged(s, a));
            Revit.ViewActivated += (s, a) => SubApps.ForEach(app => app.OnViewActivated(s, a));
            Revit.SelectionChanged += (s, a) => SubApps.ForEach(app => app.OnSelectionChanged(a));
            // OnStartup's last step: the door and window updaters are registered
            SubApps.ForEach(app => app.OnStartup());
            // The document opens only after every subscription and the updaters' registration, so
            // each sub-app sees it.
            Revit.ControlledApplication.RaiseDocumentOpened(Document);

            Directory.CreateDirectory(ViewerFolder);
            // the viewer program: writes its arguments beside itself and runs until a file "quit" appears there
            File.WriteAllText(Constants.LCCViewerPath, "#!/bin/sh\ncd \"$(dirname \"$0\")\"\necho \"$@\" > args.txt\nwhile [ ! -e quit ]; do sleep 0.05; done\n");
            // The script cannot be started without the execute bit. File.SetUnixFileMode is not
            // supported on Windows.
            File.SetUnixFileMode(Constants.LCCViewerPath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        public string ViewerFolder => Path.GetDirectoryName(Constants.LCCViewerPath);

        public static double Feet(double metres)
        {
            // Revit's internal length unit is the foot, so 0.3 m becomes about 0.984.
            return UnitUtils.ConvertToInternalUnits(metres, UnitTypeId.Meters);
        }

        // a family type of the template with its width and height (metres)
        private FamilySymbol AddSymbol(string name, string family, BuiltInCategory category, BuiltInParameter width, double w, BuiltInParameter height, double h)
        {
            var symbol = Document.Add(new FamilySymbol { Name = name, FamilyName = family, CategoryId = new ElementId(category) });
            symbol.SetParameter(width, Feet(w));
            symbol.SetParameter(height, Feet(h));
            return symbol;
        }

        // what the user does in Revit: one committed transaction
        public T Change<T>(Func<T> change)
        {
            using (var transaction = new Transaction(Document, "user change"))
            {
                transaction.Start();
                T result = change();
                transaction.Commit();
                return result;
            }
        }

        // the viewer's events in one packet, handed over by the idle pump; what the add-in had to send goes out first,
        // so RevitNetworking.LocalData then holds what came of these events
        public void ViewerSends(params object[] viewerEvents)
        {
            // The add-in learns the viewer socket's port from UDPPort; Idle copies it into
            // RemoteUDPPort.
            var data = new ViewerData { UDPPort = PortOf(m_viewerSocket) };
            // dynamic picks the AddEvent overload by each event's runtime type.
            foreach (dynamic viewerEvent in viewerEvents)
            {
                data.AddEvent(viewerEvent);
            }
            Idle(data);
        }

        // the event the add-in added last to what it sends the viewer
        public static object LastSent => RevitNetworking.LocalData.GetEvents()?.LastOrDefault();

        public List<T> All<T>() where T : Element
        {
            return new FilteredElementCollector(Document).OfClass(typeof(T)).Cast<T>().ToList();
        }

        // Revit's idle: MainApplication's private CustomIdleHandler.Execute step by step, then the other external events
        public void Idle(ViewerData remoteData = null)
        {
            if (remoteData != null)
            {
                if (RevitNetworking.Instance.RemoteUDPPort != remoteData.UDPPort)
                {
                    RevitNetworking.Instance.RemoteUDPPort = remoteData.UDPPort;
                }
                var events = remoteData.GetEvents();
                bool isInit = remoteData.GetUpdateReasons().Contains(RemoteDataUpdateReason.Init);
                if (isInit)
                {
                    // The add-in's reply to the viewer's Init is marked before any sub-app runs.
                    RevitNetworking.LocalData.MarkDirty(RemoteDataUpdateReason.Revit_InitViewer);
                }
                foreach (SubApplication subApp in SubApps)
                {
                    // For each sub-app, the order is the remote data, then each event, then the
                    // init.
                    subApp.OnRemoteDataChange(remoteData);
                    foreach (object evt in events ?? new List<object>())
                    {
                        subApp.OnViewerEvent(evt);
                    }
                    if (isInit)
                    {
                        subApp.OnViewerInit();
                    }
                }
            }
            // Updating runs only after every sub-app has handled the remote data.
            RevitNetworking.Instance.Updating();
            // each sub-app's idle in its own try/catch, as CustomIdleHandler does
            foreach (SubApplication subApp in SubApps)
            {
                try
                {
                    // A failing sub-app is skipped, so the others still idle and the pending
                    // external events still run.
                    subApp.OnIdling();
                }
                catch (Exception)
                {
                }
            }
            ExternalEvent.RunPendingEvents(new UIApplication(UIDocument));
        }

        // a ribbon command: MainApplication.OnUICommand hands it to every sub-app
        public void Command(EUICommand command)
        {
            // The message the sub-apps may set is not read.
            string message = "";
            var data = new ExternalCommandData(new UIApplication(UIDocument));
            SubApps.ForEach(app => app.OnUICommand(command, data, ref message, new ElementSet()));
        }

        // the Viewer button; returns the arguments the viewer program was started with
        public string LaunchViewer()
        {
            // Files left from an earlier run would end this one at once, or be read as its
            // arguments.
            File.Delete(Path.Combine(ViewerFolder, "quit"));
            string argsFile = Path.Combine(ViewerFolder, "args.txt");
            File.Delete(argsFile);
            Command(EUICommand.ToolbarViewerClick);
            for (int i = 0; i < 100; i++)
            {
                string args = File.Exists(argsFile) ? File.ReadAllText(argsFile) : "";
                // echo ends its output with a newline, so the trailing newline means the arguments
                // are fully written. Polling gives up after 100 × 50 ms and returns null.
                if (args.EndsWith("\n"))
                {
                    return args.Trim();
                }
                Thread.Sleep(50);
            }
            return null;
        }

        // the user closes the viewer; true once the add-in has seen it exit
        public bool CloseViewer()
        {
            File.WriteAllText(Path.Combine(ViewerFolder, "quit"), "");
            // This waits up to 5 s. It is false when no change comes or the viewer became visible.
            return Visibility.TryTake(out bool visible, 5000) && !visible;
        }

        public static UdpClient NewViewerSocket()
        {
            // Port 0 lets the system pick a free port, and the 5 s timeout keeps Receive from
            // blocking forever.
            return new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)) { Client = { ReceiveTimeout = 5000 } };
        }

        public static int PortOf(UdpClient socket)
        {
            return ((IPEndPoint)socket.Client.LocalEndPoint).Port;
        }

        // int type, then the JSON, to the add-in's port
        public static void Send(UdpClient from, ENetworkDataType type, string json)
        {
            // Datagram layout: a 4-byte type followed by the UTF-8 JSON.
            byte[] datagram = BitConverter.GetBytes((int)type).Concat(Encoding.UTF8.GetBytes(json)).ToArray();
            from.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, RevitNetworking.Instance.UDPPort));
        }

        public ViewerData NextViewerData()
        {
            Assert.True(Received.TryTake(out ViewerData data, 5000), "the add-in got no ViewerData");
            return data;
        }

        // idles until the viewer socket gets a datagram of the type (whose JSON matches); returns its JSON
        public string ReceiveWhileIdling(UdpClient viewer, ENetworkDataType type, Func<string, bool> match = null)
        {
            // Up to 500 idle rounds, 10 ms apart; returns null when nothing matches.
            for (int i = 0; i < 500; i++)
            {
                Idle();
                // Every queued datagram is read, and those of another type or JSON are dropped.
                while (viewer.Available > 0)
                {
                    IPEndPoint from = null;
                    byte[] datagram = viewer.Receive(ref from);
                    string json = Encoding.UTF8.GetString(datagram, 4, datagram.Length - 4);
                    if (BitConverter.ToInt32(datagram, 0) == (int)type && (match == null || match(json)))
                    {
                        return json;
                    }
                }
                Thread.Sleep(10);
            }
            return null;
        }

        public void Dispose()
        {
            // File.Delete does not throw when the file is missing, so this works even if no
            // project data was written.
            SubApps.ForEach(app => app.OnExit());
            m_viewerSocket.Dispose();
            File.Delete(Path.Combine(Path.GetDirectoryName(typeof(PointCloudManager).Assembly.Location), "lcc_project_data", Document.CreationGUID.ToString()));
        }
    }
}
