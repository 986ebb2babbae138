/*
 * Loads the row scan on iOS, Android and Velbebex, and over HTTP. For each platform it checks
 * which traversal and loader the renderer picks, which cells and levels its render queue selects,
 * that the load callback fires once and that FrameDriver recorded no exception. Stream is the
 * common driver: it loads, polls frames until the selection has the expected size, then runs ten
 * more frames. Two further tests cover sorting many equal-distance candidates on mobile and the
 * radius of the mobile cache thread's prefetch. ScanServer is a local HTTP file server that
 * records each request and answers byte ranges.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using RensaVia;
using UnityEngine;
using Xunit;

namespace LCCSDK.Tests
{
    /// <summary>
    /// The other platforms' starts, each streaming the row scan for the camera in cell (2,0) looking along +x.
    /// The mobile paths' cache thread waits 5 s before its first prefetch: disposing their renderer waits for it.
    /// </summary>
    public class PlatformTests
    {
        /// <summary>
        /// x 25 lies in cell 2 when cells are 10 wide (x 20..30).
        /// </summary>
        private static readonly Vector3 s_InCellTwo = new Vector3(25f, 5f, 2f);

        /// <summary>
        /// Builds the shape that SdkScene.Selection returns: the key of cell (cellX, 0) mapped to
        /// the level selected for it.
        /// </summary>
        private static Dictionary<uint, int> Cells(params (int cellX, int level)[] cells)
        {
            return cells.ToDictionary(c => TestScan.Key(c.cellX, 0), c => c.level);
        }

        /// <summary>
        /// A class, so the load callback raises Calls on the same object that Stream returns.
        /// </summary>
        private sealed class Loaded
        {
            internal RensaVia.Renderer Renderer;
            internal int Calls;
        }

        // Loads the path on the platform and runs frames until the render queue holds the cells expected.
        private static Loaded Stream(SdkScene scene, string path, PlatformType platform, int expectedCells)
        {
            Loaded loaded = new Loaded { Renderer = scene.NewRenderer() };
            loaded.Renderer.Load(path, platform, () => loaded.Calls++);
            // Polling stops on the selection size, not on the callback, so the cells are in place
            // before the assertions run.
            LoadTests.RunFramesUntil(() => SdkScene.Selection(loaded.Renderer).Count == expectedCells);
            // Ten more frames, so that a second callback or a late exception would be counted.
            FrameDriver.Run(10);
            return loaded;
        }

        [Fact]
        public void Ios_IphoneTraversalLoaderAndCacheThread_StreamTheCellsInView_CallbackOnce()
        {
            using (SdkScene scene = new SdkScene(s_InCellTwo, Vector3.right))
            {
                // Four cells: the camera's own and the three ahead along +x.
                Loaded loaded = Stream(scene, SdkScene.RowScan(), PlatformType.iOS, 4);

                Assert.IsType<IphoneTraversal>(SdkScene.Field<AbstractTraversal>(loaded.Renderer, "Traversal"));
                Assert.IsType<IphoneDataLoadThread>(SdkScene.Field<AbstractDataLoad>(loaded.Renderer, "ActiveLoad"));
                // mobile bands 0, 10, 20 by distance to the cell centres, from level 1
                Assert.Equal(Cells((2, 1), (3, 2), (4, 2), (5, 2)), SdkScene.Selection(loaded.Renderer));
                Assert.Equal(1, loaded.Calls);
                // a frame draws each selected cell once, then the watermark
                int draws = Graphics.RenderPrimitivesCount;
                FrameDriver.Step();
                // Four cells at one draw each plus the watermark gives 5 calls in the step.
                Assert.Equal(4 + 1, Graphics.RenderPrimitivesCount - draws);
                Assert.Equal(0, FrameDriver.ExceptionCount);
            }
        }

        [Fact]
        public void Android_AndroidTraversalLoaderAndCacheThread_StreamTheCellsInView_CallbackOnce()
        {
            using (SdkScene scene = new SdkScene(s_InCellTwo, Vector3.right))
            {
                Loaded loaded = Stream(scene, SdkScene.RowScan(), PlatformType.Android, 4);

                Assert.IsType<AndroidTraversal>(SdkScene.Field<AbstractTraversal>(loaded.Renderer, "Traversal"));
                Assert.IsType<AndroidDataLoadThread>(SdkScene.Field<AbstractDataLoad>(loaded.Renderer, "ActiveLoad"));
                // On the Android path the renderer also holds a cache thread.
                Assert.NotNull(SdkScene.Field<DataCacheThread>(loaded.Renderer, "cacheThread"));
                Assert.Equal(Cells((2, 1), (3, 2), (4, 2), (5, 2)), SdkScene.Selection(loaded.Renderer));
                Assert.Equal(1, loaded.Calls);
                Assert.Equal(0, FrameDriver.ExceptionCount);
            }
        }

        [Fact]
        public void Velbebex_InitializePipelineStartsItsTraversalAndLoader_StreamTheCellsInView_CallbackOnce()
        {
            using (SdkScene scene = new SdkScene(s_InCellTwo, Vector3.right))
            {
                Loaded loaded = Stream(scene, SdkScene.RowScan(), PlatformType.Velbebex, 4);

                Assert.IsType<VelbebexTraversal>(SdkScene.Field<AbstractTraversal>(loaded.Renderer, "Traversal"));
                Assert.IsType<VelbebexDataLoadThread>(SdkScene.Field<AbstractDataLoad>(loaded.Renderer, "ActiveLoad"));
                // three levels: it starts at level 2
                Assert.Equal(Cells((2, 2), (3, 2), (4, 2), (5, 2)), SdkScene.Selection(loaded.Renderer));
                Assert.Equal(1, loaded.Calls);
                Assert.Equal(0, FrameDriver.ExceptionCount);
            }
        }

        [Theory]
        [InlineData(PlatformType.Velbebex)]
        [InlineData(PlatformType.iOS)]
        public void TheTraversalTakesTheCellOfTheCameraPositionItIsGiven(PlatformType platform)
        {
            using (SdkScene scene = new SdkScene(s_InCellTwo, Vector3.right))
            {
                RensaVia.Renderer renderer = scene.NewRenderer();
                // No frames are run: the key is read straight after Load returns.
                renderer.Load(SdkScene.RowScan(), platform, () => { });
                AbstractTraversal traversal = SdkScene.Field<AbstractTraversal>(renderer, "Traversal");

                // Load hands the camera (cell (2,0)) to the traversal: its cell is that of this position, not of the one before
                Assert.Equal(TestScan.Key(2, 0), SdkScene.Field<uint>(traversal, "currentKey"));
            }
        }

        [Theory]
        [InlineData(PlatformType.iOS)]
        [InlineData(PlatformType.Android)]
        public void MobileTraversal_MoreThan16CandidatesAtEqualDistances_TheSortsKeepTheWorkerAlive(PlatformType platform)
        {
            // a 4 x 9 grid, the camera in cell (1,4) looking along +x: 18 candidate cells, pairs of them at equal
            // distances either side of row 4 (sorting more than 16 needs a comparer that returns 0 for equal ones)
            TestScan scan = new TestScan(3);
            // Every cell of the 4 x 9 grid gets 20 splats at level 0 and 12 at each of levels 1
            // and 2.
            for (int x = 0; x < 4; x++)
            {
                for (int y = 0; y < 9; y++)
                {
                    scan.Splats(0, x, y, TestScan.Row(x, y, 20, 1f))
                        .Splats(1, x, y, TestScan.Row(x, y, 12, 1f))
                        .Splats(2, x, y, TestScan.Row(x, y, 12, 1f));
                }
            }
            string meta = scan.Write();
            // (15, 45) lies in cell (1, 4), which spans x 10..20 and y 40..50.
            using (SdkScene scene = new SdkScene(new Vector3(15f, 45f, 2f), Vector3.right))
            {
                RensaVia.Renderer renderer = scene.NewRenderer();
                int calls = 0;
                renderer.Load(meta, platform, () => calls++);
                // A selection of more than 16 cells shows that the worker got past its sort.
                LoadTests.RunFramesUntil(() => SdkScene.Selection(renderer).Count > 16);
                FrameDriver.Run(10);

                Assert.True(SdkScene.Selection(renderer).Count > 16);
                Assert.Equal(1, calls);
                Assert.Equal(0, FrameDriver.ExceptionCount);
            }
        }

        [Fact]
        public void Web_FetchesMetaAndIndexWhole_CellsByRange_TheSelectedCellsReachTheGpuBuffers_CallbackOnce()
        {
            string meta = SdkScene.RowScan();
            using (ScanServer server = new ScanServer(Path.GetDirectoryName(meta)))
            using (SdkScene scene = new SdkScene(s_InCellTwo, Vector3.right))
            {
                RensaVia.Renderer renderer = scene.NewRenderer();
                int calls = 0;
                // The scan is opened by URL, and the assertions below expect the web traversal and
                // loader even though the platform given is PC.
                renderer.Load(server.Url + "meta.lcc", PlatformType.PC, () => calls++);
                // 56 = 20 + 3 × 12, the splats of the four selected cells.
                LoadTests.RunFramesUntil(() => calls > 0 && SdkScene.Field<int>(renderer, "BufferCount") == 56);
                FrameDriver.Run(10);

                Assert.IsType<WebTraversal>(SdkScene.Field<AbstractTraversal>(renderer, "Traversal"));
                Assert.IsType<WebDataLoadThread>(SdkScene.Field<AbstractDataLoad>(renderer, "ActiveLoad"));
                // its own cell at level 1 (20), the three ahead at level 2 (12 each), assembled into the buffers
                Assert.Equal(56, SdkScene.Field<int>(renderer, "BufferCount"));
                Assert.Equal(1, calls);
                Assert.Contains("/meta.lcc", server.Requests);
                Assert.Contains("/index.bin", server.Requests);
                // One ranged request per selected cell. The exact "/meta.lcc" and "/index.bin"
                // entries show that those files were fetched whole, with no Range header.
                Assert.Equal(4, server.Requests.Count(r => r.StartsWith("/data.bin bytes=")));
                Assert.Equal(0, FrameDriver.ExceptionCount);
            }
        }

        [Fact]
        public void MobileCacheThread_PrefetchesTheCoarsestLevelWithin100OfTheCamera_NotFarther()
        {
            // cells 0, 9 and 10; camera in cell 0 looking out of the scan (-x): the traversal selects only its own cell
            string meta = new TestScan()
                .Splats(0, 0, 0, TestScan.Row(0, 0, 20, 1f)).Splats(1, 0, 0, TestScan.Row(0, 0, 12, 1f))
                .Splats(0, 9, 0, TestScan.Row(9, 0, 20, 1f)).Splats(1, 9, 0, TestScan.Row(9, 0, 12, 1f))
                .Splats(0, 10, 0, TestScan.Row(10, 0, 20, 1f)).Splats(1, 10, 0, TestScan.Row(10, 0, 12, 1f))
                .Write();
            using (SdkScene scene = new SdkScene(new Vector3(5f, 5f, 2f), Vector3.left))
            {
                RensaVia.Renderer renderer = scene.NewRenderer();
                renderer.Load(meta, PlatformType.Android, () => { });
                // Level 1 is the coarsest level written here; cells 9 and 10 are the prefetch
                // candidates on either side of the 100 limit.
                SplatRenderer near = renderer.Nodes.GetLevelNodes(1)[TestScan.Key(9, 0)];
                SplatRenderer far = renderer.Nodes.GetLevelNodes(1)[TestScan.Key(10, 0)];
                // Up to 800 rounds, about 8 s or more, because the cache thread first waits 5 s.
                for (int i = 0; i < 800 && !near.dataReady; i++)
                {
                    FrameDriver.Step();
                    Thread.Sleep(10);
                }
                // the thread rests 1 s after each cell it loads: let it finish its list
                Thread.Sleep(1200);

                Assert.Equal(Cells((0, 1)), SdkScene.Selection(renderer));
                // centre of cell 9 is 90 away, of cell 10 100.1
                Assert.True(near.dataReady);
                Assert.False(far.dataReady);
                // Only the coarsest level is prefetched: the level-0 node of the same near cell
                // stays empty.
                Assert.False(renderer.Nodes.GetLevelNodes(0)[TestScan.Key(9, 0)].dataReady);
            }
        }

        /// <summary>Serves a scan folder on 127.0.0.1 (port chosen by the OS), honouring Range requests.</summary>
        private sealed class ScanServer : IDisposable
        {
            private readonly HttpListener m_Listener = new HttpListener();
            private readonly Thread m_Thread;
            private readonly string m_Folder;
            private readonly List<string> m_Requests = new List<string>();

            internal ScanServer(string folder)
            {
                m_Folder = folder;
                // Port 0 lets the OS pick a free loopback port; it is read back and released so
                // HttpListener can bind it.
                TcpListener free = new TcpListener(IPAddress.Loopback, 0);
                free.Start();
                int port = ((IPEndPoint)free.LocalEndpoint).Port;
                free.Stop();
                // HttpListener prefixes must end with a slash; Url also serves as the base that
                // tests append file names to.
                Url = $"http://127.0.0.1:{port}/";
                m_Listener.Prefixes.Add(Url);
                m_Listener.Start();
                // A background thread never keeps the test process alive.
                m_Thread = new Thread(Serve) { IsBackground = true };
                m_Thread.Start();
            }

            internal string Url { get; }

            /// <summary>"path" or "path bytes=from-to", one per request.</summary>
            internal List<string> Requests
            {
                get
                {
                    lock (m_Requests)
                    {
                        // A copy taken under the lock, so callers can enumerate it while the
                        // server thread keeps appending.
                        return new List<string>(m_Requests);
                    }
                }
            }

            private void Serve()
            {
                while (m_Listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        // GetContext blocks until a request arrives and throws once the listener
                        // is stopped, which ends this loop.
                        context = m_Listener.GetContext();
                    }
                    catch (Exception)
                    {
                        // stopped
                        return;
                    }
                    string name = context.Request.Url.AbsolutePath;
                    string range = context.Request.Headers["Range"];
                    lock (m_Requests)
                    {
                        // Recorded before the file lookup, so requests that get a 404 are listed
                        // too.
                        m_Requests.Add(range == null ? name : name + " " + range);
                    }
                    // Only the last path segment is used, so every request maps to a file directly
                    // in the served folder.
                    string file = Path.Combine(m_Folder, Path.GetFileName(name));
                    if (!File.Exists(file))
                    {
                        context.Response.StatusCode = 404;
                        context.Response.Close();
                        continue;
                    }
                    byte[] body = File.ReadAllBytes(file);
                    if (range != null)
                    {
                        // Handles one closed range with both ends inclusive: bytes=100-163 gives
                        // the 64 bytes from offset 100, with status 206.
                        string[] bounds = range.Substring("bytes=".Length).Split('-');
                        int from = int.Parse(bounds[0]);
                        body = body.Skip(from).Take(int.Parse(bounds[1]) - from + 1).ToArray();
                        context.Response.StatusCode = 206;
                    }
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }

            /// <summary>
            /// Stop makes the blocked GetContext throw; Join then waits for the serving loop to
            /// return.
            /// </summary>
            public void Dispose()
            {
                m_Listener.Stop();
                m_Thread.Join();
            }
        }
    }
}
