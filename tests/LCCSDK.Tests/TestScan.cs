using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// The engine stand-in and the SDK keep process-wide state (frame driver, scene, RenderSystem, Config): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LCCSDK.Tests
{
    /// <summary>
    /// Writes a small LCC scan folder as the SDK reads it: meta.lcc, index.bin, data.bin and, when given,
    /// environment.bin and collision.lci (version 0: the SDK builds the BVH). Version 4 "portable": no SH.
    /// Cells are CellSize wide from the origin; key = cellX | cellY &lt;&lt; 16.
    /// </summary>
    internal sealed class TestScan
    {
        /// <summary>
        /// Cells are 10 units wide: Write puts this value into cellLengthX and cellLengthY of
        /// meta.lcc and into both cell sizes of the collision header.
        /// </summary>
        internal const float CellSize = 10f;
        // smallest-three rotation of the identity quaternion: x, y, z at the middle of 10 bits, dropped w = index 3
        private const uint IdentityRotation = 512u | (512u << 10) | (512u << 20) | (3u << 30);

        private readonly int m_Levels;
        private readonly SortedDictionary<uint, List<Vector3>[]> m_Cells = new SortedDictionary<uint, List<Vector3>[]>();
        private readonly List<Vector3> m_Environment = new List<Vector3>();
        private readonly SortedDictionary<uint, List<Vector3>> m_Triangles = new SortedDictionary<uint, List<Vector3>>();
        // collision.lci version: above 1 each cell chunk carries a prebuilt BVH (16-byte prefix + one 32-byte leaf)
        private uint m_CollisionVersion;
        /// <summary>
        /// With version 2 or above, each cell chunk grows by 16 + 32 = 48 bytes.
        /// </summary>
        private int BvhBlockSize => m_CollisionVersion > 1 ? 16 + 32 : 0;

        internal TestScan(int levels = 2)
        {
            m_Levels = levels;
        }

        /// <summary>
        /// cellX and cellY must each be in 0..65535. A larger or negative cellX would spill into
        /// the y bits.
        /// </summary>
        internal static uint Key(int cellX, int cellY) => (uint)cellX | ((uint)cellY << 16);

        /// <summary>count splat positions in a row along the middle of a cell, at height z</summary>
        internal static Vector3[] Row(int cellX, int cellY, int count, float z)
        {
            // With count 2 in cell 3, x is 32.5 and 37.5, and y is half a cell into cell cellY.
            return Enumerable.Range(0, count)
                .Select(i => new Vector3((cellX + (i + 0.5f) / count) * CellSize, (cellY + 0.5f) * CellSize, z))
                .ToArray();
        }

        internal TestScan Splats(int level, int cellX, int cellY, IEnumerable<Vector3> positions)
        {
            uint key = Key(cellX, cellY);
            // A cell gets one list per level the first time it is named; level must be below the
            // constructor's levels.
            if (!m_Cells.TryGetValue(key, out List<Vector3>[] levels))
            {
                levels = Enumerable.Range(0, m_Levels).Select(_ => new List<Vector3>()).ToArray();
                m_Cells[key] = levels;
            }
            levels[level].AddRange(positions);
            return this;
        }

        internal TestScan Environment(params Vector3[] positions)
        {
            m_Environment.AddRange(positions);
            return this;
        }

        /// <summary>collision triangles of a cell, three corners each</summary>
        internal TestScan Triangles(int cellX, int cellY, params Vector3[] corners)
        {
            uint key = Key(cellX, cellY);
            if (!m_Triangles.TryGetValue(key, out List<Vector3> list))
            {
                m_Triangles[key] = list = new List<Vector3>();
            }
            list.AddRange(corners);
            return this;
        }

        /// <summary>collision.lci of this version (2: the file carries each cell's BVH)</summary>
        internal TestScan CollisionVersion(uint version)
        {
            m_CollisionVersion = version;
            return this;
        }

        /// <summary>Writes the scan to a new temporary folder; returns the path of its meta.lcc.</summary>
        internal string Write()
        {
            string folder = Path.Combine(Path.GetTempPath(), "lccsdk-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);

            int[] splats = new int[m_Levels];
            using (BinaryWriter index = new BinaryWriter(File.Create(Path.Combine(folder, "index.bin"))))
            using (BinaryWriter data = new BinaryWriter(File.Create(Path.Combine(folder, "data.bin"))))
            {
                // SortedDictionary writes the index records in ascending key order, which puts y
                // in the high bits first.
                foreach (KeyValuePair<uint, List<Vector3>[]> cell in m_Cells)
                {
                    // Each record is a uint key, then per level an int count, a long offset into
                    // data.bin and an int byte size. That is 4 + 16 * levels bytes, the
                    // indexDataSize written to meta.lcc (36 for two levels).
                    index.Write(cell.Key);
                    for (int level = 0; level < m_Levels; level++)
                    {
                        List<Vector3> positions = cell.Value[level];
                        index.Write(positions.Count);
                        // The position is read before the level's splats are written, so it points
                        // at their first byte.
                        index.Write(data.BaseStream.Position);
                        index.Write(positions.Count * 32);
                        positions.ForEach(p => WriteSplat(data, p));
                        splats[level] += positions.Count;
                    }
                }
            }
            // environment.bin exists only when environment splats were given.
            if (m_Environment.Count > 0)
            {
                using (BinaryWriter env = new BinaryWriter(File.Create(Path.Combine(folder, "environment.bin"))))
                {
                    m_Environment.ForEach(p => WriteSplat(env, p));
                }
            }

            // The box runs from 0 to one cell past the highest cell index in x and y, and one unit
            // beyond the lowest and highest z. With cells up to x index 5, max.x is 60.
            List<Vector3> all = m_Cells.Values.SelectMany(l => l.SelectMany(p => p)).Concat(m_Triangles.Values.SelectMany(p => p)).ToList();
            Vector3 min = new Vector3(0f, 0f, all.Count > 0 ? all.Min(p => p.z) - 1f : -1f);
            // Max over an empty key set throws, so Write needs at least one cell or triangle cell.
            Vector3 max = new Vector3((m_Cells.Keys.Concat(m_Triangles.Keys).Max(k => k & 0xFFFF) + 1) * CellSize,
                                      (m_Cells.Keys.Concat(m_Triangles.Keys).Max(k => k >> 16) + 1) * CellSize,
                                      all.Count > 0 ? all.Max(p => p.z) + 1f : 1f);
            if (m_Triangles.Count > 0)
            {
                WriteCollision(Path.Combine(folder, "collision.lci"), min, max);
            }

            string meta = Path.Combine(folder, "meta.lcc");
            // Doubled braces are literal JSON braces in string.Format.
            File.WriteAllText(meta, string.Format(CultureInfo.InvariantCulture,
                "{{\"version\":\"4.0\",\"guid\":\"test\",\"name\":\"test\",\"source\":\"lcc\",\"dataType\":\"l2\"," +
                "\"totalSplats\":{0},\"totalLevel\":{1},\"cellLengthX\":{2},\"cellLengthY\":{2},\"indexDataSize\":{3}," +
                "\"offset\":[0,0,0],\"epsg\":0,\"shift\":[0,0,0],\"scale\":[1,1,1],\"splats\":[{4}]," +
                "\"boundingBox\":{{\"min\":[{5},{6},{7}],\"max\":[{8},{9},{10}]}},\"encoding\":\"\",\"fileType\":\"portable\"," +
                "\"attributes\":[{{\"name\":\"scale\",\"min\":[0.05,0.05,0.05],\"max\":[0.15,0.15,0.15]}}," +
                "{{\"name\":\"opacity\",\"min\":[0],\"max\":[1]}},{{\"name\":\"color\",\"min\":[0,0,0],\"max\":[1,1,1]}}," +
                "{{\"name\":\"shcoef\",\"min\":[-1,-1,-1],\"max\":[1,1,1]}}]}}",
                splats.Sum(), m_Levels, CellSize, 4 + 16 * m_Levels, string.Join(",", splats),
                min.x, min.y, min.z, max.x, max.y, max.z));
            return meta;
        }

        // 32 bytes: position, RGBA (grey, opaque), 3 x uint16 scale (middle of the range), rotation, 3 x uint16 normal
        private static void WriteSplat(BinaryWriter w, Vector3 p)
        {
            w.Write(p.x);
            w.Write(p.y);
            w.Write(p.z);
            // Written little-endian, this gives 0x80 for red, green and blue, and 0xFF for alpha.
            w.Write(0xFF808080u);
            for (int i = 0; i < 3; i++)
            {
                // 32767 sits midway in the uint16 range, which gives a scale near 0.1 between the
                // attribute's 0.05 and 0.15.
                w.Write((ushort)32767);
            }
            w.Write(IdentityRotation);
            for (int i = 0; i < 3; i++)
            {
                w.Write((ushort)0);
            }
        }

        // header (48 bytes), one 40-byte record per cell, then per cell its vertices and triangle indices
        private void WriteCollision(string path, Vector3 min, Vector3 max)
        {
            // The header is 4 magic + 4 version + 4 header size + 24 for min/max + 8 for the two
            // cell sizes + 4 count = 48 bytes. Each record is 4 + 4 + 8 + 8 + 4 + 4 + 4 + 4 = 40
            // bytes.
            int headerSize = 48 + 40 * m_Triangles.Count;
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                w.Write(0x6C6C6F63u);
                w.Write(m_CollisionVersion);
                w.Write((uint)headerSize);
                w.Write(min.x); w.Write(min.y); w.Write(min.z);
                w.Write(max.x); w.Write(max.y); w.Write(max.z);
                w.Write(CellSize);
                w.Write(CellSize);
                w.Write((uint)m_Triangles.Count);
                long offset = headerSize;
                foreach (KeyValuePair<uint, List<Vector3>> cell in m_Triangles)
                {
                    int vertices = cell.Value.Count;
                    w.Write(cell.Key & 0xFFFF);
                    w.Write(cell.Key >> 16);
                    w.Write((ulong)offset);
                    // Each corner is its own vertex: 12 bytes of position plus a 4-byte index,
                    // then the BVH block if there is one.
                    w.Write((ulong)(vertices * 12 + vertices * 4 + BvhBlockSize));
                    w.Write((uint)vertices);
                    // The corner count is expected to be a multiple of three.
                    w.Write((uint)(vertices / 3));
                    w.Write((uint)BvhBlockSize);
                    w.Write(0u);
                    // The offset advances by the same size the record states. The chunks below
                    // follow the same sorted key order, so each record points at its own chunk.
                    offset += vertices * 16 + BvhBlockSize;
                }
                foreach (List<Vector3> corners in m_Triangles.Values)
                {
                    corners.ForEach(c => { w.Write(c.x); w.Write(c.y); w.Write(c.z); });
                    for (int i = 0; i < corners.Count; i++)
                    {
                        // No corner is shared, so triangle n uses indices 3n, 3n+1 and 3n+2.
                        w.Write((uint)i);
                    }
                    if (BvhBlockSize > 0)
                    {
                        WriteBvhLeaf(w, corners);
                    }
                }
            }
        }

        // 16 skipped bytes, then one leaf node (three-mesh-bvh layout): bounds min/max, first triangle, count, 0xFFFF
        private static void WriteBvhLeaf(BinaryWriter w, List<Vector3> corners)
        {
            w.Write(new byte[16]);
            w.Write(corners.Min(c => c.x)); w.Write(corners.Min(c => c.y)); w.Write(corners.Min(c => c.z));
            w.Write(corners.Max(c => c.x)); w.Write(corners.Max(c => c.y)); w.Write(corners.Max(c => c.z));
            // The leaf starts at the first triangle and covers all of them.
            w.Write(0u);
            w.Write((ushort)(corners.Count / 3));
            w.Write((ushort)0xFFFF);
        }
    }
}
