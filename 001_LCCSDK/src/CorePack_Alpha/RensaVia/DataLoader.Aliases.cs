using System.Collections.Generic;

namespace RensaVia
{
    // The names the Renderer and MeshCacheThread call DataLoader by, joined to the members that do that work.
    public partial class DataLoader
    {
        internal Queue<SplatRenderer> GetGpuToDoByBufferIndex(int level) => BuildCellQueueAll(level);
        internal void LoadCellCollision(MeshData2 nodesIndex) => LoadCellCollisionAlt(nodesIndex);
        internal void LoadCellCollisionShifted(MeshData2 nodesIndex) => LoadCellCollisionAlt(nodesIndex);
        internal void DecoderRestart() => LoadColliderMesh();
        internal bool ConfigurePathsAndLoadBeta(string FilePath) => ConfigurePathsFromFolder(FilePath);
        internal static bool TryParseMetaSpaceFallback(string FilePath, out SplatMeta metaData) => TryParseMetaHttpPrefix(FilePath, out metaData);
    }
}
