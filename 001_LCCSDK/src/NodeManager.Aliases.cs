/*
 * Gives NodeManager a large set of extra internal names, each an expression-bodied member that
 * passes its arguments unchanged to one target: FindNode, GetLevelNodes, PrimaryMeta,
 * HasColliders, ShEnabled, or one of the members that push a setting to the nodes. No alias keeps
 * state, checks input or converts a value, so each returns exactly what its target returns. A
 * change to a target's behaviour therefore reaches every caller of its aliases at once. The names
 * within a group can be swapped for one another freely; removing one breaks only the code that
 * calls that exact name.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RensaVia
{
    // The names the traversals, loaders and the Renderer call NodeManager by, joined to the members that do that work.
    public partial class NodeManager
    {
        // node of one level by cell key (FindNode)
        internal SplatRenderer CCLNPFLDMIB(int level, UInt32 key) => FindNode(level, key);
        /// <summary>
        /// Like every line in this group, this passes level first and key second, unchanged, so
        /// whatever FindNode returns for an unknown level or key comes back here as well.
        /// </summary>
        internal SplatRenderer CMONMFGJELN(int level, UInt32 key) => FindNode(level, key);
        internal SplatRenderer COCLDGFCDJN(int level, UInt32 key) => FindNode(level, key);
        internal SplatRenderer FetchNodeAtDepth(int level, UInt32 key) => FindNode(level, key);
        internal SplatRenderer FetchNodeByModelKey(int level, UInt32 key) => FindNode(level, key);
        internal SplatRenderer FindBlockAtLevel(int level, UInt32 key) => FindNode(level, key);
        internal SplatRenderer FindBlockData(int level, UInt32 key) => FindNode(level, key);
        internal SplatRenderer FindLODBlock(int level, UInt32 key) => FindNode(level, key);
        internal SplatRenderer FindLoadedNodeInLevel(int level, UInt32 key) => FindNode(level, key);
        internal SplatRenderer FindNodeA(int level, UInt32 key) => FindNode(level, key);
        internal SplatRenderer FindNodeAtDepth(int level, UInt32 key) => FindNode(level, key);
        internal SplatRenderer FindNodeAtLevel(int level, UInt32 key) => FindNode(level, key);
        internal SplatRenderer FindNodeAtLevelB(int level, UInt32 key) => FindNode(level, key);
        internal SplatRenderer FindNodeAtLevelC(int level, UInt32 key) => FindNode(level, key);
        internal SplatRenderer FindNodeAtLevelD(int level, UInt32 key) => FindNode(level, key);
        internal SplatRenderer FindNodeB(int level, UInt32 key) => FindNode(level, key);
        internal SplatRenderer FindNodeByModelKey(int level, UInt32 key) => FindNode(level, key);
        internal SplatRenderer FindNodeC(int level, UInt32 key) => FindNode(level, key);
        internal SplatRenderer FindNodeD(int level, UInt32 key) => FindNode(level, key);
        internal SplatRenderer FindNodeInLevel(int level, UInt32 key) => FindNode(level, key);
        internal SplatRenderer GEDEBFNOOJB(int level, UInt32 key) => FindNode(level, key);
        internal SplatRenderer Get1X1NodeInLevel(int level, UInt32 key) => FindNode(level, key);
        internal SplatRenderer GetActiveNodeInLevel(int level, UInt32 key) => FindNode(level, key);
        internal SplatRenderer GetBlockAtLevel(int level, UInt32 key) => FindNode(level, key);
        internal SplatRenderer GetLCCBlockByIndex(int level, UInt32 key) => FindNode(level, key);
        internal SplatRenderer GetLCCITreeChild(int level, UInt32 key) => FindNode(level, key);
        internal SplatRenderer GetLCCITreeGrandChild(int level, UInt32 key) => FindNode(level, key);
        internal SplatRenderer GetLCCITreeNode(int level, UInt32 key) => FindNode(level, key);
        internal SplatRenderer GetLODBlock(int level, UInt32 key) => FindNode(level, key);
        internal SplatRenderer GetLoder(int level, UInt32 key) => FindNode(level, key);
        /// <summary>
        /// GetNode adds no lookup or caching of its own; a second call with the same level and key
        /// simply asks FindNode again.
        /// </summary>
        internal SplatRenderer GetNode(int level, UInt32 key) => FindNode(level, key);
        internal SplatRenderer GetNodeAlt(int level, UInt32 key) => FindNode(level, key);
        internal SplatRenderer GetNodeAt(int level, UInt32 key) => FindNode(level, key);
        internal SplatRenderer GetNodeAtDepth(int level, UInt32 key) => FindNode(level, key);
        internal SplatRenderer GetNodeByKeyValue(int level, UInt32 key) => FindNode(level, key);
        internal SplatRenderer GetNodeByLevel(int level, UInt32 key) => FindNode(level, key);
        internal SplatRenderer GetResBlock(int level, UInt32 key) => FindNode(level, key);
        internal SplatRenderer LoadChunkNode(int level, UInt32 key) => FindNode(level, key);
        internal SplatRenderer LoadChunkNode2(int level, UInt32 key) => FindNode(level, key);
        internal SplatRenderer LoadChunkNode3(int level, UInt32 key) => FindNode(level, key);
        internal SplatRenderer LookupBlockAtLevel(int level, UInt32 key) => FindNode(level, key);
        internal SplatRenderer LookupNode(int level, UInt32 key) => FindNode(level, key);
        internal SplatRenderer LookupNodeAtDepth(int level, UInt32 key) => FindNode(level, key);
        internal SplatRenderer LookupNodeByModelKey(int level, UInt32 key) => FindNode(level, key);
        internal SplatRenderer ONHINGLGHCP(int level, UInt32 key) => FindNode(level, key);
        internal SplatRenderer ResolveNodeAtDepth(int level, UInt32 key) => FindNode(level, key);
        internal SplatRenderer RetrieveOctreeNodeByModelKey(int level, UInt32 key) => FindNode(level, key);

        // all nodes of one level (GetLevelNodes)
        internal Dictionary<UInt32, SplatRenderer> AGFBJPFFLOH(int level) => GetLevelNodes(level);
        /// <summary>
        /// Each name here hands back whatever GetLevelNodes returns for that level, unchanged;
        /// whether callers may add to or remove from that dictionary depends on GetLevelNodes
        /// alone. Renderer.Raycast walks the Values of this dictionary for each level from 0 up to
        /// totalLevel minus one.
        /// </summary>
        internal Dictionary<UInt32, SplatRenderer> ClosestNodes(int level) => GetLevelNodes(level);
        internal Dictionary<UInt32, SplatRenderer> GCCCKGNONAA(int level) => GetLevelNodes(level);
        internal Dictionary<UInt32, SplatRenderer> GetActiveNodesInLeaf(int level) => GetLevelNodes(level);
        internal Dictionary<UInt32, SplatRenderer> GetAllB1Lod(int level) => GetLevelNodes(level);
        internal Dictionary<UInt32, SplatRenderer> GetBlockMap(int level) => GetLevelNodes(level);
        internal Dictionary<UInt32, SplatRenderer> GetBlockQueue(int level) => GetLevelNodes(level);
        internal Dictionary<UInt32, SplatRenderer> GetBlockTable(int level) => GetLevelNodes(level);
        internal Dictionary<UInt32, SplatRenderer> GetCachedNodes(int level) => GetLevelNodes(level);
        internal Dictionary<UInt32, SplatRenderer> GetDictionaryNode(int level) => GetLevelNodes(level);
        internal Dictionary<UInt32, SplatRenderer> GetLODTable(int level) => GetLevelNodes(level);
        internal Dictionary<UInt32, SplatRenderer> GetLayer(int level) => GetLevelNodes(level);
        internal Dictionary<UInt32, SplatRenderer> GetLayerNodes(int level) => GetLevelNodes(level);
        internal Dictionary<UInt32, SplatRenderer> GetLayerNodesA(int level) => GetLevelNodes(level);
        internal Dictionary<UInt32, SplatRenderer> GetLayerNodesB(int level) => GetLevelNodes(level);
        internal Dictionary<UInt32, SplatRenderer> GetLayerNodesC(int level) => GetLevelNodes(level);
        internal Dictionary<UInt32, SplatRenderer> GetLayerNodesD(int level) => GetLevelNodes(level);
        internal Dictionary<UInt32, SplatRenderer> GetLeafNodes(int level) => GetLevelNodes(level);
        internal Dictionary<UInt32, SplatRenderer> GetLevel(int level) => GetLevelNodes(level);
        internal Dictionary<UInt32, SplatRenderer> GetLevelDictionary(int level) => GetLevelNodes(level);
        /// <summary>
        /// Despite these three names, nothing here filters or orders by distance: the whole result
        /// of GetLevelNodes for the level comes back.
        /// </summary>
        internal Dictionary<UInt32, SplatRenderer> GetMinDistanceBlockItems(int level) => GetLevelNodes(level);
        internal Dictionary<UInt32, SplatRenderer> GetMinDistanceBlockItems2(int level) => GetLevelNodes(level);
        internal Dictionary<UInt32, SplatRenderer> GetMinDistanceBlockItems3(int level) => GetLevelNodes(level);
        internal Dictionary<UInt32, SplatRenderer> GetNodesAtLevel(int level) => GetLevelNodes(level);
        internal Dictionary<UInt32, SplatRenderer> GetVisibleNodes(int level) => GetLevelNodes(level);
        internal Dictionary<UInt32, SplatRenderer> LEKILGICLNC(int level) => GetLevelNodes(level);
        internal Dictionary<UInt32, SplatRenderer> MCJOFDGLJBE(int level) => GetLevelNodes(level);
        internal Dictionary<UInt32, SplatRenderer> MIPLBOLLJLC(int level) => GetLevelNodes(level);
        internal Dictionary<UInt32, SplatRenderer> OctreeLayerDict(int level) => GetLevelNodes(level);
        internal Dictionary<UInt32, SplatRenderer> OctreeLevelDict(int level) => GetLevelNodes(level);
        internal Dictionary<UInt32, SplatRenderer> getOneLevelNode(int level) => GetLevelNodes(level);

        // the scan's meta (PrimaryMeta)
        internal SplatMeta Meta => PrimaryMeta;
        /// <summary>
        /// Properties and methods alike read PrimaryMeta again on every access. A load that later
        /// replaces PrimaryMeta is therefore seen through each of these names, with no stale copy
        /// kept.
        /// </summary>
        internal SplatMeta tree => PrimaryMeta;
        internal SplatMeta RootBounds => PrimaryMeta;
        internal SplatMeta EEBHOKBMJEC => PrimaryMeta;
        internal SplatMeta GetInf() => PrimaryMeta;
        internal SplatMeta GetLccInf() => PrimaryMeta;
        internal SplatMeta GetMeta() => PrimaryMeta;

        // collision.lci loaded (HasColliders), SH on (ShEnabled)
        internal bool isLoadingCollider => HasColliders;
        /// <summary>
        /// Both read ShEnabled on every call. Renderer.RebuildSortBuffers requires EnableShcoef
        /// here and its own EnableShcoef flag to both be true before it builds and binds the SH
        /// buffer.
        /// </summary>
        internal bool HasShcoef => ShEnabled;
        internal bool EnableShcoef => ShEnabled;

        // settings passed on to every node
        internal void SetGlobalAlpha(float value) => TickAll(value);
        /// <summary>
        /// Three names for TickAll. The float goes through exactly as given; any clamping or
        /// validation is left to TickAll.
        /// </summary>
        internal void SetAlpha(float value) => TickAll(value);
        internal void CoarseSetLccGlobalAlpha(float value) => TickAll(value);
        /// <summary>
        /// factor and matrix reach ApplyTransform in the same order they arrive in.
        /// </summary>
        internal void ApplyFadeSettings(float factor, Matrix4x4 matrix) => ApplyTransform(factor, matrix);
        /// <summary>
        /// Takes no arguments and calls UpdateNodes as is, so it adds nothing to what UpdateNodes
        /// does.
        /// </summary>
        internal void PushLocalToWorld() => UpdateNodes();
        /// <summary>
        /// point, normal and inside are passed to SetBoundsAll in that order; nothing here
        /// normalizes the normal.
        /// </summary>
        internal void SetClipPlane(Vector3 point, Vector3 normal, bool inside) => SetBoundsAll(point, normal, inside);
        /// <summary>
        /// Both names pass min and then max to ApplyRange unchanged; nothing here checks that min
        /// is not above max.
        /// </summary>
        internal void SetVfxTime(float min, float max) => ApplyRange(min, max);
        internal void SetVfxTimeAlt(float min, float max) => ApplyRange(min, max);
        /// <summary>
        /// shapes and textureArray are passed by ref, so if SortTextures assigns either of them,
        /// the caller's own variable holds the new value afterwards. shapeCount and layerCount are
        /// passed by value.
        /// </summary>
        internal void UploadMixChunks(ref ShapeParams[] shapes, int shapeCount, ref Texture2DArray textureArray, int layerCount) => SortTextures(ref shapes, shapeCount, ref textureArray, layerCount);
        /// <summary>
        /// projections and textureArray are passed by ref to PushShData, so a new array or texture
        /// it assigns replaces the caller's. count is passed by value.
        /// </summary>
        internal void UploadTextureChunks(ref ProjectionParams[] projections, ref Texture2DArray textureArray, int count) => PushShData(ref projections, ref textureArray, count);
        /// <summary>
        /// ColliderManager has a member with the same name that forwards to ShutdownColliders; this
        /// one calls DisposeLevels on NodeManager instead.
        /// </summary>
        internal void DisposeGpuResources() => DisposeLevels();
    }
}
