using System.IO;

namespace Viewer.Tests
{
    /// <summary>
    /// Writes a tiny LCC scan (meta.lcc, index.bin, data.bin): one cell, two levels of 16 splats each.
    /// </summary>
    public static class TestScan
    {
        public static string Write(string folder)
        {
            Directory.CreateDirectory(folder);
            const int splats = 16, record = 32;
            File.WriteAllText(Path.Combine(folder, "meta.lcc"),
                "{\"version\":\"4.0\",\"source\":\"lcc\",\"dataType\":\"l2\",\"totalLevel\":2,\"cellLengthX\":10,\"cellLengthY\":10," +
                "\"indexDataSize\":36,\"splats\":[16,16],\"boundingBox\":{\"min\":[0,0,-1],\"max\":[10,10,3]},\"fileType\":\"portable\"," +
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
                    index.Write((long)level * splats * record);
                    index.Write(splats * record);
                }
            }

            // data.bin: xyz, RGBA8, 3 x uint16 scale, uint32 rotation (identity, smallest three), 3 x uint16
            using (var data = new BinaryWriter(File.Create(Path.Combine(folder, "data.bin"))))
            {
                for (int i = 0; i < 2 * splats; i++)
                {
                    data.Write(1f + i % 8);
                    data.Write(1f + i / 8);
                    data.Write(1f);
                    data.Write(0xFF808080u);
                    for (int axis = 0; axis < 3; axis++)
                    {
                        data.Write((ushort)0x7FFF);
                    }
                    data.Write(512u | 512u << 10 | 512u << 20 | 3u << 30);
                    data.Write(new byte[6]);
                }
            }

            return Path.Combine(folder, "meta.lcc");
        }
    }
}
