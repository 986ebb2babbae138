using System;
using System.IO;
using UnityEngine;

namespace Viewer.Tests
{
    /// <summary>
    /// Writes a tiny LCC scan (meta.lcc, index.bin, data.bin): one cell, two levels of 16 splats each. The splats lie
    /// 1 m apart at z 1, x 1..8, y 1..4, or where <paramref name="splat"/> puts splat i (LCC metres, z up), in a box
    /// 1 m wider than they are.
    /// </summary>
    public static class TestScan
    {
        public static string Write(string folder, Func<int, Vector3> splat = null)
        {
            Directory.CreateDirectory(folder);
            // Each record is 32 bytes: 12 for xyz, 4 for colour, 6 for scale, 4 for rotation and 6
            // for the trailing uint16s.
            const int splats = 16, record = 32;
            // An indexDataSize of 36 is the 4-byte key plus 2 levels × 16 bytes each (4 + 8 + 4).
            File.WriteAllText(Path.Combine(folder, "meta.lcc"),
                "{\"version\":\"4.0\",\"source\":\"lcc\",\"dataType\":\"l2\",\"totalLevel\":2,\"cellLengthX\":10,\"cellLengthY\":10," +
                "\"indexDataSize\":36,\"splats\":[16,16],\"boundingBox\":" + BoundingBox(splat) + ",\"fileType\":\"portable\"," +
                "\"offset\":[0,0,0],\"attributes\":[{\"name\":\"scale\",\"min\":[0.01,0.01,0.01],\"max\":[1,1,1]}," +
                "{\"name\":\"opacity\",\"min\":[0],\"max\":[1]},{\"name\":\"color\",\"min\":[0,0,0],\"max\":[1,1,1]}," +
                "{\"name\":\"shcoef\",\"min\":[-1,-1,-1],\"max\":[1,1,1]}]}");

            // index.bin: key 0 = cell (0,0); per level: int32 count, int64 offset, int32 size
            using (var index = new BinaryWriter(File.Create(Path.Combine(folder, "index.bin"))))
            {
                index.Write(0u);
                for (int level = 0; level < 2; level++)
                {
                    index.Write(splats);
                    // Level 1's data starts at 16 × 32 = 512 bytes.
                    index.Write((long)level * splats * record);
                    index.Write(splats * record);
                }
            }

            // data.bin: xyz, RGBA8, 3 x uint16 scale, uint32 rotation (identity, smallest three), 3 x uint16
            using (var data = new BinaryWriter(File.Create(Path.Combine(folder, "data.bin"))))
            {
                for (int i = 0; i < 2 * splats; i++)
                {
                    // i runs over both levels (0..31): i % 8 gives x 1..8 and i / 8 gives y 1..4.
                    Vector3 position = splat?.Invoke(i) ?? new Vector3(1f + i % 8, 1f + i / 8, 1f);
                    data.Write(position.x);
                    data.Write(position.y);
                    data.Write(position.z);
                    data.Write(0xFF808080u);
                    for (int axis = 0; axis < 3; axis++)
                    {
                        data.Write((ushort)0x7FFF);
                    }
                    // Three 10-bit fields fill bits 0–29 and a 2-bit field fills bits 30–31.
                    data.Write(512u | 512u << 10 | 512u << 20 | 3u << 30);
                    // These six zero bytes make up the record's last three uint16s.
                    data.Write(new byte[6]);
                }
            }

            return Path.Combine(folder, "meta.lcc");
        }

        private static string BoundingBox(Func<int, Vector3> splat)
        {
            if (splat == null)
            {
                // With no splat function the box is a fixed one inside the 10 × 10 cell, around
                // the default splats.
                return "{\"min\":[0,0,-1],\"max\":[10,10,3]}";
            }
            Vector3 min = splat(0), max = splat(0);
            // This covers all 32 splats of both levels, the same ones data.bin writes.
            for (int i = 1; i < 32; i++)
            {
                Vector3 p = splat(i);
                min = new Vector3(Mathf.Min(min.x, p.x), Mathf.Min(min.y, p.y), Mathf.Min(min.z, p.z));
                max = new Vector3(Mathf.Max(max.x, p.x), Mathf.Max(max.y, p.y), Mathf.Max(max.z, p.z));
            }
            // Invariant formatting keeps the JSON's decimal points.
            return FormattableString.Invariant($"{{\"min\":[{min.x - 1},{min.y - 1},{min.z - 1}],\"max\":[{max.x + 1},{max.y + 1},{max.z + 1}]}}");
        }
    }
}
