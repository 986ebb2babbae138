/*
 * Exports a loaded scan, saves clipped copies of it, and checks the written files by reading them
 * back. xUnit builds one instance per test, so the constructor captures Config.ForceLowQuality and
 * Dispose restores it after resetting FrameDriver. Every output goes to a fresh GUID-named folder
 * under the temp directory. Export and clipping finish on another thread, so tests poll the
 * callback count or the progress list with WaitUntil before calling ReadPly, which splits the
 * ASCII header from fixed 68-byte records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using RensaVia;
using UnityEngine;
using Xunit;

namespace LCCSDK.Tests
{
    /// <summary>
    /// Export and clip saving of a loaded scan (editor mode) to PLY files, read back from the written file.
    /// The scan of RenderStateTests.LoadScan: level 0 holds 12 splats in cell (0,0) and 20 in cell (1,0), at z = 1.
    /// </summary>
    public class ExportTests : IDisposable
    {
        /// <summary>
        /// Restored in Dispose, so a change made during a test does not carry into later tests.
        /// </summary>
        private readonly bool m_EditorMode = Config.ForceLowQuality;

        public void Dispose()
        {
            FrameDriver.Reset();
            Config.ForceLowQuality = m_EditorMode;
        }

        private static string NewPath(string name)
        {
            // Only builds the path; nothing here creates the folder, so the export itself has to.
            return Path.Combine(Path.GetTempPath(), "lccsdk-tests", Guid.NewGuid().ToString("N"), name);
        }

        private static void WaitUntil(Func<bool> condition)
        {
            // At most 500 checks 10 ms apart, about 5 s; on timeout it returns quietly, and the
            // assertions that follow fail instead.
            for (int i = 0; i < 500 && !condition(); i++)
            {
                Thread.Sleep(10);
            }
        }

        // the header lines and the splat positions of a binary PLY with 17 float properties per splat (no SH)
        private static (string[] header, Vector3[] positions) ReadPly(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            string text = Encoding.ASCII.GetString(bytes);
            // ASCII decoding gives one character per byte, so this character offset is also the
            // byte offset where the splat records begin.
            int end = text.IndexOf("end_header\n", StringComparison.Ordinal) + "end_header\n".Length;
            string[] header = text.Substring(0, end).Split('\n', StringSplitOptions.RemoveEmptyEntries);
            // Each record is 17 floats of 4 bytes, 68 bytes in all, and its first three floats are
            // x, y, z; a partial record at the end is dropped by the integer division.
            int count = (bytes.Length - end) / 68;
            Vector3[] positions = Enumerable.Range(0, count)
                .Select(i => new Vector3(BitConverter.ToSingle(bytes, end + i * 68), BitConverter.ToSingle(bytes, end + i * 68 + 4),
                                         BitConverter.ToSingle(bytes, end + i * 68 + 8)))
                .ToArray();
            return (header, positions);
        }

        [Fact]
        public void Export_AsPlyWritesEveryLevelZeroSplatIntoANewFolder_AsLccCopiesTheScan()
        {
            RensaVia.Renderer renderer = RenderStateTests.LoadScan();
            string path = NewPath("scan.ply");
            int calls = 0;

            // Export returns true when the write starts; completion is signalled only by the
            // callback.
            Assert.True(renderer.Export(path, () => calls++, DestFileType.PLY));
            WaitUntil(() => calls > 0);

            (string[] header, Vector3[] positions) = ReadPly(path);
            Assert.Equal(1, calls);
            // 32 vertices: the 12 + 20 level-0 splats of both cells in one file.
            Assert.Equal(new[] { "ply", "format binary_little_endian 1.0", "element vertex 32", "comment source lcc" }, header.Take(4));
            Assert.Equal(17, header.Count(l => l.StartsWith("property float ")));
            // Both sides are sorted by x because the test does not fix the splat order in the
            // file; positions are then compared exactly.
            Assert.Equal(TestScan.Row(0, 0, 12, 1f).Concat(TestScan.Row(1, 0, 20, 1f)).OrderBy(p => p.x), positions.OrderBy(p => p.x));

            string folder = NewPath("copy");
            Assert.True(renderer.Export(folder, () => calls++, DestFileType.LCC));
            WaitUntil(() => calls > 1);
            string scan = Path.GetDirectoryName(RenderStateTests.Field<string>(renderer, "SourcePath"));
            // Sorted full paths give name order within each folder, so the copy must match the
            // source folder file for file and byte for byte.
            Assert.Equal(Directory.GetFiles(scan).OrderBy(f => f).Select(File.ReadAllBytes),
                         Directory.GetFiles(folder).OrderBy(f => f).Select(File.ReadAllBytes));
        }

        [Fact]
        public void SaveClipAsPly_LeavesOutTheSplatsInsideTheBox()
        {
            RensaVia.Renderer renderer = RenderStateTests.LoadScan();
            string path = NewPath("clip.ply");
            List<float> progress = new List<float>();
            // Read as a unit box, centre (5, 5, 1) and size (10, 10, 4) span x 0..10, y 0..10, z
            // -1..3. The 12 splats of cell (0,0) at z 1 are inside it; those of cell (1,0) are
            // not.
            Matrix4x4 cellZero = Matrix4x4.TRS(new Vector3(5f, 5f, 1f), Quaternion.identity, new Vector3(10f, 10f, 4f)).inverse;
            List<Data3D> clips = new List<Data3D>
            {
                new Data3D { mode = SelectMode.inside, operation = OperationMode.Minus, type = ShapeType.box, invMat = cellZero },
            };

            // SaveClip returns 0 once started. Progress arrives from another thread, hence the
            // lock, and ends with 1 on success or -1 on failure.
            Assert.Equal(0, renderer.SaveClip(clips, path, p => { lock (progress) { progress.Add(p); } }, DestFileType.PLY));
            WaitUntil(() => { lock (progress) { return progress.Contains(1f) || progress.Contains(-1f); } });

            (string[] header, Vector3[] positions) = ReadPly(path);
            Assert.Equal(1f, progress.Last());
            Assert.Contains("element vertex 20", header);
            Assert.Equal(TestScan.Row(1, 0, 20, 1f).OrderBy(p => p.x), positions.OrderBy(p => p.x));
            // The lcctemp working folder beside the output must be gone once the clip is done.
            Assert.False(Directory.Exists(Path.Combine(Path.GetDirectoryName(path), "lcctemp")));
        }

        [Fact]
        public void SaveClipAsLcc_WhenTheBoxTakesEverySplat_ReportsFailureAndFreesTheManager()
        {
            RensaVia.Renderer renderer = RenderStateTests.LoadScan();
            List<float> progress = new List<float>();
            // Centre (10, 5, 1) and size (22, 12, 4) span x -1..21, y -1..11, z -1..3. That holds
            // both cells, so Minus removes all 32 splats and nothing is left to save.
            Matrix4x4 wholeScan = Matrix4x4.TRS(new Vector3(10f, 5f, 1f), Quaternion.identity, new Vector3(22f, 12f, 4f)).inverse;
            List<Data3D> clips = new List<Data3D>
            {
                new Data3D { mode = SelectMode.inside, operation = OperationMode.Minus, type = ShapeType.box, invMat = wholeScan },
            };

            Assert.Equal(0, renderer.SaveClip(clips, NewPath("clip"), p => { lock (progress) { progress.Add(p); } }, DestFileType.LCC));
            WaitUntil(() => { lock (progress) { return progress.Contains(1f) || progress.Contains(-1f); } });
            // Gives the worker a further 100 ms after its last progress report before the
            // manager's state is read.
            Thread.Sleep(100);

            Assert.Equal(-1f, progress.Last());
            LCCManager manager = RenderStateTests.Field<LCCManager>(renderer, "splatManager");
            Assert.False(RenderStateTests.Field<bool>(manager, "isSuppressed"));
        }
    }
}
