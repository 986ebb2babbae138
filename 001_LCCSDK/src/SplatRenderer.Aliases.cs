/*
 * Each member here only forwards to another SplatRenderer member, passing its arguments on in the
 * same order, with ref arrays handed through by reference so any array the target assigns reaches
 * the caller.
 */
using UnityEngine;

// The names the traversals, NodeManager and the Renderer call a node by, joined to the members that do that work.
internal partial class SplatRenderer
{
    internal int Id => (int)instanceId;
    /// <summary>
    /// Exposes lastSortTicks read-only; nothing here sets it.
    /// </summary>
    internal long sortKey => lastSortTicks;
    internal void SortAndRenderLocked(Vector3 cameraPosition, Matrix4x4 matrix, int renderQueue) => SortAndRenderWithMatrix(cameraPosition, matrix, renderQueue);
    internal void DisposeAllResources() => DisposeGpuResources();
    internal void SetDepthModeSimple(bool enabled) => SetDepthMode(enabled);

    // highlight shapes/polygons (_hMix, _hPolygons, _hgeos)
    internal void UploadAuxChunks(ref ShapeParams[] items, int count, ref Texture2DArray textureArray, int textureCount) => UploadTextureChunks(ref items, count, ref textureArray, textureCount);
    /// <summary>
    /// This name and the next reach the same ShapeParams overload as UploadAuxChunks, so all three
    /// upload identically.
    /// </summary>
    internal void UploadAuxTextureAlt(ref ShapeParams[] items, int count, ref Texture2DArray textureArray, int textureCount) => UploadTextureChunks(ref items, count, ref textureArray, textureCount);
    internal void UploadAuxTextureChunks(ref ShapeParams[] items, int count, ref Texture2DArray textureArray, int textureCount) => UploadTextureChunks(ref items, count, ref textureArray, textureCount);
    /// <summary>
    /// Picks the ProjectionParams overload of UploadTextureChunks, whose count comes after the
    /// texture array.
    /// </summary>
    internal void UploadTextureChunksAlt(ref ProjectionParams[] chunks, ref Texture2DArray textureArray, int count) => UploadTextureChunks(ref chunks, ref textureArray, count);
    internal void UploadChunkList(ref ShapeInstance[] items, int count) => UploadChunkBuffer(ref items, count);

    // clip polygons/shapes (_cPolygons, _cgeos)
    internal void UploadMetaTextureChunks(ref ProjectionParams[] chunks, ref Texture2DArray textureArray, int count) => UploadColorTextureChunks(ref chunks, ref textureArray, count);
    /// <summary>
    /// Clip shapes go to UploadMetaChunks, while UploadChunkList sends highlight shapes to
    /// UploadChunkBuffer.
    /// </summary>
    internal void UploadMetaChunkList(ref ShapeInstance[] items, int count) => UploadMetaChunks(ref items, count);
}
