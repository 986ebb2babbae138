using System;
using System.IO;
using DordaTra;
using Newtonsoft.Json;
using Xunit;

namespace Viewer.Tests
{
    /// <summary>
    /// The viewer's start as the add-in makes it: ViewerHost as a child process with its command line.
    /// </summary>
    public class ViewerStartTests
    {
        /// <summary>
        /// This is longer than the in-process Timeout, because a child process has to start first.
        /// </summary>
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

        [Fact]
        public void ViewerLinksWithTheAddInAndLoadsTheScanItNames()
        {
            string folder = Path.Combine(Path.GetTempPath(), "viewer-start-" + Guid.NewGuid().ToString("N"));
            string scan = TestScan.Write(Path.Combine(folder, "scan"));
            using var addIn = new AddIn();
            // The 30-frame runs end by themselves, so -frames bounds the run. 3600 leaves room for
            // two pings and the load.
            using var viewer = new ViewerProcess("-revitUDPPort", addIn.Port.ToString(), "-frames", "3600");
            try
            {
                // the viewer introduces itself: reason Init, its own port
                var init = JsonConvert.DeserializeObject<ViewerData>(addIn.Receive(ENetworkDataType.ViewerData, Timeout).ToString());
                Assert.Contains(RemoteDataUpdateReason.Init, init.GetUpdateReasons());
                Assert.True(init.UDPPort > 0);
                // The same datagram has also told the add-in the viewer's port.
                Assert.Equal(init.UDPPort, addIn.ViewerPort);

                // the add-in names the scan
                addIn.Send(new RevitPluginData { UDPPort = addIn.Port, LCCPath = scan });

                // pings every second; each is answered with a Pong
                var first = addIn.Receive(ENetworkDataType.Ping, Timeout);
                var second = addIn.Receive(ENetworkDataType.Ping, Timeout);
                // Ticks are 100 ns each, so a difference of 12,000,000 is 1.2 s.
                Assert.InRange(new TimeSpan((long)second["Ticks"] - (long)first["Ticks"]).TotalSeconds, 0.9, 2);

                // the renderer loads the scan (Main logs "<path> loaded!" from the Load callback)
                Assert.True(viewer.WaitForLine(scan + " loaded!", Timeout), viewer.Output);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Theory]
        [InlineData("-frames", "30")]
        [InlineData("-revitUDPPort", "revit", "-frames", "30")]
        public void WithoutAPortNumber_TheViewerStillRunsAndEndsCleanly(params string[] args)
        {
            using var viewer = new ViewerProcess(args);

            Assert.Equal(0, viewer.WaitForExit(Timeout));
            Assert.Contains("--LCC ONDISABLE--", viewer.Output);
            Assert.DoesNotContain("Exception", viewer.Output);
        }
    }
}
