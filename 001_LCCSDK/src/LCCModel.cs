/*
 * Keeps one loaded splat dataset in memory: its metadata, a table that maps packed grid-cell keys
 * to per-level chunk lists, and, for each level, a dictionary of SplatRenderer nodes built from
 * that table. A caller first stores shaders and flags through one of the Configure methods. It
 * then sets metadata with SetMetaLod, which derives the grid size, the attribute ranges and a
 * ten-row parameter list, and fills the chunk table through the Add, Store and Insert family.
 * BuildLevelsFromTable then creates the renderers. After that, most methods walk every level and
 * every non-null renderer to forward one setting or upload. The release methods dispose the
 * renderers and reset all shared state to empty.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Unity.Mathematics;

namespace RensaVia
{

    /// <summary>
    /// The main manager class responsible for handling and rendering splat structures.
    /// This class manages the core rendering pipeline for Gaussian splatting operations.
    /// </summary>
    public partial class NodeManager
    {
        /// <summary>
        /// Number of grid cells along X.
        /// </summary>
        internal uint GridCountX;
        /// <summary>
        /// Number of grid cells along Y.
        /// </summary>
        internal uint GridCountY;
        /// <summary>
        /// Attribute value ranges read from the metadata.
        /// </summary>
        internal SplatAttributeRanges AttributeRanges;
        /// <summary>
        /// Passed to the full SplatRenderer constructor as its spherical-harmonic switch.
        /// SetMetaLod resets it to true and clears it only for portable files at fversion 4 or
        /// higher, so it has to be settled before BuildLevelsFromTable reads it.
        /// </summary>
        internal bool ShEnabled = true;
        /// <summary>
        /// Chunk lists per cell key, one entry per level.
        /// </summary>
        private Dictionary<UInt32, List<PointBlock>> chunkTable = new Dictionary<UInt32, List<PointBlock>>();
        /// <summary>
        /// This list is used to store multi-level structures
        /// </summary>
        private List<NodeLevel> levels = new List<NodeLevel>();
        internal bool HasColliders;
        /// <summary>
        /// List containing vector data for attribute configuration.
        /// </summary>
        private List<Vector4> paramVectors;
        /// <summary>
        /// Metadata of the loaded structures
        /// </summary>
        private SplatMeta splatMeta;
        /// <summary>
        /// Current node
        /// </summary>
        private SplatRenderer activeNode;
        /// <summary>
        /// LCC Render shader
        /// </summary>
        private Shader splatShader;
        /// <summary>
        /// The shaders and command buffer below are only stored by the Configure methods and handed
        /// to each full SplatRenderer constructor in BuildLevelsFromTable. Changing them later does
        /// not reach renderers that are already built.
        /// </summary>
        private ComputeShader sortShader;
        private ComputeShader cutShader;
        private ComputeShader decompressShader;
        private CommandBuffer commandBuffer;
        private ComputeShader auxShader;
        /// <summary>
        /// Flag to use indirect rendering
        /// </summary>
        private bool useIndirect;
        /// <summary>
        /// LOD(level of detail) process factor
        /// </summary>
        private float lodFactor;
        /// <summary>
        /// Flag to use dynamic scene or static
        /// </summary>
        private bool isDynamic;
        /// <summary>
        /// Client Controller transformer
        /// </summary>
        private Transform controller;
        /// <summary>
        /// Release all resources for current loaded structures
        /// </summary>
        internal void ClearNodes()
        {
            // Disposes the GPU resources of every non-null renderer on every level before anything
            // is cleared, because once levels is cleared those renderers can no longer be reached
            // for release. Levels whose node dictionary is null are skipped, and an empty levels
            // list makes the loop a no-op.
            for(int i =0;i<levels.Count;i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if(list!=null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value!=null)
                        {
                            item.Value.DisposeGpuResources();
                        }
                    }
                }
            }

            // After these resets, PrimaryMeta and every meta, parameter and active-node getter
            // return null, and the broadcast methods do nothing until SetMetaLod and
            // BuildLevelsFromTable run again. Only the table entries are removed; the PointBlock
            // lists themselves are not touched.
            this.splatMeta = null;
            this.chunkTable.Clear();
            this.levels.Clear();
            this.paramVectors = null;
            this.activeNode = null;
        }
        
        /// <summary>
        /// Forwards the shape array, shape count, texture array and layer count to UploadAuxChunks
        /// on each renderer, level by level. Both arrays are passed by reference, so a renderer
        /// that assigns a new array to either parameter changes what the next renderer receives and
        /// what the caller holds afterwards.
        /// </summary>
        internal void PushTextures(ref ShapeParams[] shapes, int shapeCount, ref Texture2DArray textureArray, int layerCount)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {

                            item.Value.UploadAuxChunks(ref shapes, shapeCount, ref textureArray, layerCount);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns the stored metadata, or null before SetMetaLod and after any release method.
        /// </summary>
        internal SplatMeta CurrentMeta()
        {
            return this.splatMeta;
        }
        /// <summary>
        /// Sends the projection array, texture array and count to UploadColorTextureChunks on every
        /// non-null renderer, in level order. Within a level, renderers are visited in dictionary
        /// enumeration order. Nothing happens before BuildLevelsFromTable has run.
        /// </summary>
        internal void PushShTextures(ref ProjectionParams[] projections, ref Texture2DArray textureArray, int count)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.UploadColorTextureChunks(ref projections, ref textureArray, count);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns the parameter list object itself, not a copy, or null when no metadata is
        /// loaded. Edits made through it change the list this manager passes by reference to
        /// renderers built afterwards.
        /// </summary>
        internal List<Vector4> GetParamBuffer()
        {
            return this.paramVectors;
        }

        /// <summary>
        /// Hands one Texture2D to ApplyPrimaryTexture on every renderer across all levels. A null
        /// texture is forwarded as given.
        /// </summary>
        internal void SetSourceTexture(Texture2D texture)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.ApplyPrimaryTexture(texture);
                        }
                    }
                }
            }
        }        
        /// <summary>
        /// Same list reference as GetParamBuffer; it stays null until ConfigureAttributes has run
        /// through SetMetaLod.
        /// </summary>
        internal List<Vector4> GetParamCache()
        {
            return this.paramVectors;
        }
        /// <summary>
        /// Release all resources for current loaded structures
        /// </summary>
        internal void ResetAll()
        {
            // Disposes each renderer's GPU resources, then drops metadata, chunk lists, levels,
            // parameter list and active node, in the same steps as ClearNodes. Afterwards the
            // chunk table is empty, so new chunks can be added under previously used keys without
            // Add throwing.
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.DisposeGpuResources();
                        }
                    }
                }
            }
            this.splatMeta = null;
            this.chunkTable.Clear();
            this.levels.Clear();
            this.paramVectors = null;
            this.activeNode = null;
        }
        /// <summary>
        /// The flag reaches each renderer only through SetDepthModeSimple; renderers in levels with
        /// a null dictionary, and null renderers, are skipped.
        /// </summary>
        internal void SetEnabledAll(bool enabled)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.SetDepthModeSimple(enabled);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Passes shapes, shape count, texture array and layer count to UploadAuxChunksWithTexture
        /// on each renderer. The counts are forwarded as given; this method does not compare them
        /// with the array lengths.
        /// </summary>
        internal void SortTextures(ref ShapeParams[] shapes, int shapeCount, ref Texture2DArray textureArray, int layerCount)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {

                            item.Value.UploadAuxChunksWithTexture(ref shapes, shapeCount, ref textureArray, layerCount);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the live parameter list or null, the same reference handed out by the other
        /// parameter getters.
        /// </summary>
        internal List<Vector4> GetParamView()
        {
            return this.paramVectors;
        }

        /// <summary>
        /// Release all resources for current loaded structures
        /// </summary>
        internal void DestroyAll()
        {
            // Releases each renderer's GPU resources and resets all loaded state. After it, every
            // broadcast method returns at once because levels is empty.
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.DisposeGpuResources();
                        }
                    }
                }
            }

            this.splatMeta = null;
            this.chunkTable.Clear();
            this.levels.Clear();
            this.paramVectors = null;
            this.activeNode = null;
        }
        /// <summary>
        /// Forwards one min/max box and an enable flag to SetSplatRange on every renderer. All
        /// nodes on all levels receive the same box, whatever their own cell bounds are.
        /// </summary>
        internal void SetBoundsAll(Vector3 min, Vector3 max, bool enabled)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {

                            item.Value.SetSplatRange(min, max, enabled);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Passes the instance array and count to UploadChunkBuffer of every non-null renderer. The
        /// array is passed by reference through each call in turn.
        /// </summary>
        internal void PushLodData(ref ShapeInstance[] instances, int count)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {

                            item.Value.UploadChunkBuffer(ref instances, count);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Get the chunk list stored for a key
        /// </summary>
        /// <param name="key">The key of the entry to retrieve</param>
        /// <returns>The list if found, null otherwise</returns>
        internal List<PointBlock> GetChunks(UInt32 key)
        {
            // Looks up the chunk list for a packed cell key (low 16 bits are the X cell index,
            // high 16 bits the Y index, as BuildLevelsFromTable decodes it). It returns the stored
            // list itself, or null for an unknown key, so callers must check for null.
            if (chunkTable.ContainsKey(key))
            {
                return chunkTable[key];
            }
            return null;
        }
        /// <summary>
        /// Linear search for the first level entry whose level number matches. It returns that
        /// level's live node dictionary, so edits to it change what the broadcast methods visit. It
        /// returns null when no such level was built, including negative levels and any level at or
        /// above totalLevel.
        /// </summary>
        internal Dictionary<UInt32, SplatRenderer> GetLevelNodes(int level)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                if (levels[i].level == level)
                {
                    return levels[i].nodes;
                }
            }
            return null;
        }
        /// <summary>
        /// Asks every non-null renderer to PushLocalToWorld; with no levels built, the loop body
        /// never runs.
        /// </summary>
        internal void UpdateNodes()
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.PushLocalToWorld();
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Sends one float to SetGlobalScale on all renderers across all levels.
        /// </summary>
        internal void StepAll(float value)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.SetGlobalScale(value);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Get the chunk list stored for a key
        /// </summary>
        /// <param name="key">The key of the entry to retrieve</param>
        /// <returns>The list if found, null otherwise</returns>
        internal List<PointBlock> FindChunks(UInt32 key)
        {
            // Same lookup as GetChunks: the stored list for a known key, null for a missing one.
            if (chunkTable.ContainsKey(key))
            {
                return chunkTable[key];
            }
            return null;
        }

        /// <summary>
        /// Forwards projections, texture array and count to UploadTextureChunks on each renderer.
        /// The arrays are passed by reference through every call.
        /// </summary>
        internal void PushShData(ref ProjectionParams[] projections, ref Texture2DArray textureArray, int count)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {

                            item.Value.UploadTextureChunks(ref projections, ref textureArray, count);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Applies the same min/max box and flag to every renderer through SetSplatRange.
        /// </summary>
        internal void SetClipBounds(Vector3 min, Vector3 max, bool enabled)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {

                            item.Value.SetSplatRange(min, max, enabled);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stores shaders, command buffer, indirect flag, LOD factor, dynamic flag, aux shader and
        /// controller transform for later node construction. Nothing is sent to existing renderers,
        /// so this must run before BuildLevelsFromTable. useIndirect also decides there whether
        /// lightweight nodes are built.
        /// </summary>
        internal void ConfigureShaders(Shader splatShader, ComputeShader sortShader, ComputeShader cutShader,
            ComputeShader decompressShader, CommandBuffer commandBuffer, bool useIndirect, float lodFactor, bool isDynamic, ComputeShader auxShader, Transform controller)
        {
            this.splatShader = splatShader;
            this.sortShader = sortShader;
            this.decompressShader = decompressShader;
            this.cutShader = cutShader;

            this.auxShader = auxShader;

            this.commandBuffer = commandBuffer;
            this.useIndirect = useIndirect;
            this.lodFactor = lodFactor;
            this.isDynamic = isDynamic;
            this.controller = controller;

        }
        /// <summary>
        /// Forwards a min/max pair to SetClipRangeAlt on every non-null renderer.
        /// </summary>
        internal void SetScaleRange(float min, float max)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.SetClipRangeAlt(min, max);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Passes the box and flag to SetSplatRange on each renderer, the same per-node call that
        /// SetBoundsAll makes.
        /// </summary>
        internal void SetBoundsLocal(Vector3 min, Vector3 max, bool enabled)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {

                            item.Value.SetSplatRange(min, max, enabled);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Forwards the instance array and count to UploadMetaChunks on every non-null renderer.
        /// </summary>
        internal void SortLodData(ref ShapeInstance[] instances, int count)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {

                            item.Value.UploadMetaChunks(ref instances, count);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Passes the flag to SetDepthMode, not SetDepthModeSimple, on each renderer.
        /// </summary>
        internal void SetCullingAll(bool enabled)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.SetDepthMode(enabled);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Passes the flag to SetDepthModeSimple on every non-null renderer, level by level.
        /// </summary>
        internal void SetActiveAll(bool enabled)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.SetDepthModeSimple(enabled);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Passes the flag to SetDepthModeSimple on every non-null renderer; levels without a
        /// dictionary are skipped.
        /// </summary>
        internal void SetVisibleAll(bool enabled)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.SetDepthModeSimple(enabled);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stores the same fields as ConfigureShaders. Only node construction in
        /// BuildLevelsFromTable reads them, so renderers built earlier keep what they were given.
        /// </summary>
        internal void ConfigureRenderer(Shader splatShader, ComputeShader sortShader, ComputeShader cutShader,
            ComputeShader decompressShader, CommandBuffer commandBuffer, bool useIndirect, float lodFactor, bool isDynamic, ComputeShader auxShader, Transform controller)
        {
            this.splatShader = splatShader;
            this.sortShader = sortShader;
            this.decompressShader = decompressShader;
            this.cutShader = cutShader;

            this.auxShader = auxShader;

            this.commandBuffer = commandBuffer;
            this.useIndirect = useIndirect;
            this.lodFactor = lodFactor;
            this.isDynamic = isDynamic;
            this.controller = controller;
        }
        /// <summary>
        /// Update splats rendering pose
        /// </summary>
        /// <param name="position">New pivot position</param>
        internal void SetPosition(Vector3 position)
        {
            // Sends the position to SetLocalPivot on each renderer of each level.
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.SetLocalPivot(position);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Forwards min and max to SetClipRangeAlt on all renderers.
        /// </summary>
        internal void SetScaleRangeCopy(float min, float max)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.SetClipRangeAlt(min, max);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Forwards the factor and matrix to ApplyFadeParams on every renderer. Matrix4x4 is a
        /// struct, so each call receives its own copy of the matrix.
        /// </summary>
        internal void ApplyTransform(float factor, Matrix4x4 matrix)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.ApplyFadeParams(factor, matrix);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Passes shapes, count, texture array and layer count to UploadAuxTextureChunks on each
        /// non-null renderer.
        /// </summary>
        internal void ExportTextures(ref ShapeParams[] shapes, int shapeCount, ref Texture2DArray textureArray, int layerCount)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {

                            item.Value.UploadAuxTextureChunks(ref shapes, shapeCount, ref textureArray, layerCount);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Forwards the same arguments to UploadAuxChunksWithTexture on every renderer across all
        /// levels.
        /// </summary>
        internal void SortTextureData(ref ShapeParams[] shapes, int shapeCount, ref Texture2DArray textureArray, int layerCount)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {

                            item.Value.UploadAuxChunksWithTexture(ref shapes, shapeCount, ref textureArray, layerCount);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Sends the position to SetModelCenter on every renderer.
        /// </summary>
        internal void SetCenter(Vector3 position)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.SetModelCenter(position);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Applies one box and flag through SetSplatRange to all renderers.
        /// </summary>
        internal void SetBoundsCheck(Vector3 min, Vector3 max, bool enabled)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {

                            item.Value.SetSplatRange(min, max, enabled);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the metadata or null when nothing is loaded.
        /// </summary>
        internal SplatMeta SourceMeta()
        {
            return splatMeta;
        }



        /// <summary>
        /// Configure attribute buffer from the metadata attributes
        /// </summary>
        private void ConfigureAttributes()
        {
            // Builds fresh attribute ranges from PrimaryMeta, so splatMeta must already be set
            // (SetMetaLod assigns it first). Attribute names not matched below are ignored. An
            // attribute missing from the metadata leaves its fields at whatever a newly
            // constructed SplatAttributeRanges holds. If a name appears twice, the later entry
            // overwrites the earlier one.
            AttributeRanges = new SplatAttributeRanges();
            foreach (var attr in PrimaryMeta.attributes)
            {
                // The color ranges go into dcMin and dcMax only; the parameter list built below
                // does not include them.
                if (attr.name == "color")
                {
                    // Three-component attributes read indices 0 to 2 of both min and max, so those
                    // arrays need at least three entries. Each value is cast to float.
                    AttributeRanges.dcMin.x = (float)attr.min[0];
                    AttributeRanges.dcMin.y = (float)attr.min[1];
                    AttributeRanges.dcMin.z = (float)attr.min[2];
                    AttributeRanges.dcMax.x = (float)attr.max[0];
                    AttributeRanges.dcMax.y = (float)attr.max[1];
                    AttributeRanges.dcMax.z = (float)attr.max[2];

                }

                else if (attr.name == "shcoef")
                {

                    AttributeRanges.shcoefMin.x = (float)attr.min[0];
                    AttributeRanges.shcoefMin.y = (float)attr.min[1];
                    AttributeRanges.shcoefMin.z = (float)attr.min[2];
                    AttributeRanges.shcoefMax.x = (float)attr.max[0];
                    AttributeRanges.shcoefMax.y = (float)attr.max[1];
                    AttributeRanges.shcoefMax.z = (float)attr.max[2];

                }
                else if (attr.name == "scale")
                {

                    AttributeRanges.scaleMin.x = (float)attr.min[0];
                    AttributeRanges.scaleMin.y = (float)attr.min[1];
                    AttributeRanges.scaleMin.z = (float)attr.min[2];
                    AttributeRanges.scaleMax.x = (float)attr.max[0];
                    AttributeRanges.scaleMax.y = (float)attr.max[1];
                    AttributeRanges.scaleMax.z = (float)attr.max[2];

                }
                else if (attr.name == "opacity")
                {
                    // Opacity has one component: its minimum goes to x and its maximum to y. They
                    // are later carried in the w of parameter rows 0 and 1.
                    AttributeRanges.opacityMinMax.x = (float)attr.min[0];
                    AttributeRanges.opacityMinMax.y = (float)attr.max[0];

                }
                else if (attr.name == "envshcoef")
                {
                    AttributeRanges.envShcoefMin.x = (float)attr.min[0];
                    AttributeRanges.envShcoefMin.y = (float)attr.min[1];
                    AttributeRanges.envShcoefMin.z = (float)attr.min[2];
                    AttributeRanges.envShcoefMax.x = (float)attr.max[0];
                    AttributeRanges.envShcoefMax.y = (float)attr.max[1];
                    AttributeRanges.envShcoefMax.z = (float)attr.max[2];

                }

                else if (attr.name == "envscale")
                {
                    AttributeRanges.envScaleMin.x = (float)attr.min[0];
                    AttributeRanges.envScaleMin.y = (float)attr.min[1];
                    AttributeRanges.envScaleMin.z = (float)attr.min[2];
                    AttributeRanges.envScaleMax.x = (float)attr.max[0];
                    AttributeRanges.envScaleMax.y = (float)attr.max[1];
                    AttributeRanges.envScaleMax.z = (float)attr.max[2];

                }
            }

            // For fversion below 3, rows 6 to 9 repeat the shcoef and scale ranges; otherwise they
            // take the envshcoef and envscale ranges read above.
            if (splatMeta.fversion < 3)
            {

                // Ten rows in a fixed order: row 0 is the shcoef minimum with the opacity minimum
                // in w, row 1 the shcoef maximum with the opacity maximum, rows 2 and 3 the scale
                // minimum and maximum, rows 4 and 5 the bounding-box corners, and rows 6 to 9 the
                // environment ranges. Both branches keep this layout.
                paramVectors = new List<Vector4> {
                //good quality structures
                new Vector4(AttributeRanges.shcoefMin.x,   AttributeRanges.shcoefMin.y,  AttributeRanges.shcoefMin.z, AttributeRanges.opacityMinMax.x),
                new Vector4(AttributeRanges.shcoefMax.x,   AttributeRanges.shcoefMax.y,  AttributeRanges.shcoefMax.z, AttributeRanges.opacityMinMax.y),
                new Vector4(AttributeRanges.scaleMin.x,   AttributeRanges.scaleMin.y,  AttributeRanges.scaleMin.z, 0),
                new Vector4(AttributeRanges.scaleMax.x,   AttributeRanges.scaleMax.y,  AttributeRanges.scaleMax.z, 0),
                //structures bounding
                new Vector4(PrimaryMeta.boundingBox.min[0],   PrimaryMeta.boundingBox.min[1],   PrimaryMeta.boundingBox.min[2], 0),
                new Vector4(PrimaryMeta.boundingBox.max[0],   PrimaryMeta.boundingBox.max[1],   PrimaryMeta.boundingBox.max[2], 0),
                //env config
                new Vector4(AttributeRanges.shcoefMin.x,   AttributeRanges.shcoefMin.y,  AttributeRanges.shcoefMin.z, 0),
                new Vector4(AttributeRanges.shcoefMax.x,   AttributeRanges.shcoefMax.y,  AttributeRanges.shcoefMax.z, 0),
                new Vector4(AttributeRanges.scaleMin.x,   AttributeRanges.scaleMin.y,  AttributeRanges.scaleMin.z, 0),
                new Vector4(AttributeRanges.scaleMax.x,   AttributeRanges.scaleMax.y,  AttributeRanges.scaleMax.z, 0)
                };
            }
            else
            {
                // From version 3 the last four rows carry the environment ranges. They stay at
                // their default values if the metadata has no envshcoef or envscale attribute.
                paramVectors = new List<Vector4> {
                //good quality structures
                new Vector4(AttributeRanges.shcoefMin.x,   AttributeRanges.shcoefMin.y,  AttributeRanges.shcoefMin.z, AttributeRanges.opacityMinMax.x),
                new Vector4(AttributeRanges.shcoefMax.x,   AttributeRanges.shcoefMax.y,  AttributeRanges.shcoefMax.z, AttributeRanges.opacityMinMax.y),
                new Vector4(AttributeRanges.scaleMin.x,   AttributeRanges.scaleMin.y,  AttributeRanges.scaleMin.z, 0),
                new Vector4(AttributeRanges.scaleMax.x,   AttributeRanges.scaleMax.y,  AttributeRanges.scaleMax.z, 0),
                //structures bounding
                new Vector4(PrimaryMeta.boundingBox.min[0],   PrimaryMeta.boundingBox.min[1],   PrimaryMeta.boundingBox.min[2], 0),
                new Vector4(PrimaryMeta.boundingBox.max[0],   PrimaryMeta.boundingBox.max[1],   PrimaryMeta.boundingBox.max[2], 0),
                //env config
                new Vector4(AttributeRanges.envShcoefMin.x,   AttributeRanges.envShcoefMin.y,  AttributeRanges.envShcoefMin.z, 0),
                new Vector4(AttributeRanges.envShcoefMax.x,   AttributeRanges.envShcoefMax.y,  AttributeRanges.envShcoefMax.z, 0),
                new Vector4(AttributeRanges.envScaleMin.x,   AttributeRanges.envScaleMin.y,  AttributeRanges.envScaleMin.z, 0),
                new Vector4(AttributeRanges.envScaleMax.x,   AttributeRanges.envScaleMax.y,  AttributeRanges.envScaleMax.z, 0)
                };
            }
        }


        /// <summary>
        /// Calls ApplyConfigVectors on every non-null renderer. This is the step in this class that
        /// asks built renderers to re-apply their configuration vectors.
        /// </summary>
        internal void RefreshNodes()
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.ApplyConfigVectors();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds a chunk list under a packed cell key. Dictionary.Add throws ArgumentException if
        /// the key is already present, so each cell can be registered once between releases.
        /// Entries must be in place before BuildLevelsFromTable, which reads the table only as it
        /// stands at that moment.
        /// </summary>
        internal void AddChunk(uint key, List<PointBlock> chunks)
        {
            chunkTable.Add(key, chunks);
        }
        /// <summary>
        /// Same Add as AddChunk: a second list for an existing key throws instead of replacing it.
        /// </summary>
        internal void RegisterChunk(uint key, List<PointBlock> chunks)
        {
            chunkTable.Add(key, chunks);
        }

        /// <summary>
        /// Returns the active node reference, null until one is assigned and after any release
        /// method.
        /// </summary>
        internal SplatRenderer ActiveNodeValue()
        {
            return activeNode;
        }
        /// <summary>
        /// Forwards the factor and matrix to ApplyFadeParams on each renderer.
        /// </summary>
        internal void ApplyMatrix(float factor, Matrix4x4 matrix)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.ApplyFadeParams(factor, matrix);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Passes shapes, count, texture array and layer count to UploadAuxChunksWithTexture on
        /// every non-null renderer.
        /// </summary>
        internal void UploadTextures(ref ShapeParams[] shapes, int shapeCount, ref Texture2DArray textureArray, int layerCount)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {

                            item.Value.UploadAuxChunksWithTexture(ref shapes, shapeCount, ref textureArray, layerCount);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Forwards the same box and flag to SetSplatRange on all renderers.
        /// </summary>
        internal void SetBoundsSafe(Vector3 min, Vector3 max, bool enabled)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {

                            item.Value.SetSplatRange(min, max, enabled);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the live parameter list, or null when no metadata has been set.
        /// </summary>
        internal List<Vector4> GetParamList()
        {
            return paramVectors;
        }

        /// <summary>
        /// Returns the renderer for a level and key only when it holds more than one splat. A cell
        /// with zero or one splat yields null just like a missing key; for example, a node with
        /// splatCount 1 is returned by FindPositiveNode but not here. The search stops at the first
        /// level entry with a matching number.
        /// </summary>
        internal SplatRenderer FindNode(int level, UInt32 key)
        {
            SplatRenderer node = null;

            for (int i = 0; i < levels.Count; i++)
            {
                if (levels[i].level == level && levels[i].nodes.ContainsKey(key) && levels[i].nodes[key].splatCount > 1)
                {

                    node = levels[i].nodes[key];
                    break;

                }
            }
            return node;
        }

        /// <summary>
        /// Release all resources for current loaded structures
        /// </summary>
        internal void ReleaseNodes()
        {
            // Disposes each renderer with DisposeAllResources, where ClearNodes calls
            // DisposeGpuResources, then resets the same shared state.
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.DisposeAllResources();
                        }
                    }
                }
            }

            this.splatMeta = null;
            this.chunkTable.Clear();
            this.levels.Clear();
            this.paramVectors = null;
            this.activeNode = null;
        }
        internal void BuildLevelsFromTable()
        {


            // Builds one NodeLevel for each level from 0 to totalLevel - 1, each holding a
            // renderer for every key in chunkTable. It needs SetMetaLod (metadata,
            // AttributeRanges, paramVectors, ShEnabled), a Configure call and a filled chunk table
            // beforehand. levels is appended to, so it expects an empty levels list as a release
            // method leaves it.
            int levelSplit = PrimaryMeta.totalLevel;

            bool process_pointcloud = false;

            // Lightweight nodes built without shaders are chosen when indirect rendering is on, or
            // when the first entry of splats is below Config.PrimaryBudgetBytes; reading splats[0]
            // needs a non-empty splats array. The choice is made once, for all levels and all
            // cells.
            if (useIndirect || splatMeta.splats[0] < Config.PrimaryBudgetBytes)
            {
                process_pointcloud = true;
            }

            #region
            // The data type string is matched after lowercasing and stored in the global
            // GlobalParam.StorageDataType, which is shared beyond this manager. Each case also
            // sets Config.ViewOffset, whose x and y become the lower and upper Z of every cell box
            // below. Any other string maps to DataType.None with the first offset pair.
            if (PrimaryMeta.fversion >= 3)
            {

                switch (PrimaryMeta.dataType.ToLower())
                {
                    // l1
                    case "l1":
                        GlobalParam.StorageDataType = DataType.L1;
                        Config.ViewOffset = new Vector2(-203, 197);
                        break;
                    // l2
                    case "l2":
                        GlobalParam.StorageDataType = DataType.L2;
                        Config.ViewOffset = new Vector2(-203, 197);
                        break;
                    // k1
                    case "k1":
                        GlobalParam.StorageDataType = DataType.K1;
                        Config.ViewOffset = new Vector2(-203, 197);
                        break;
                    // Drone
                    case "drone":
                        GlobalParam.StorageDataType = DataType.Drone;
                        Config.ViewOffset = new Vector2(-250, 150);
                        break;
                    // Drone_L2
                    case "drone_l2":
                        GlobalParam.StorageDataType = DataType.Drone_L2;
                        Config.ViewOffset = new Vector2(-250, 150);
                        break;
                    default:
                        GlobalParam.StorageDataType = DataType.None;
                        Config.ViewOffset = new Vector2(-203, 197);
                        break;


                }

            }
            else
            {
                // Before version 3 the storage type becomes None and Config.ViewOffset is not
                // assigned, so cell Z bounds use whatever value it already held.
                GlobalParam.StorageDataType = DataType.None;
            }
            #endregion
            // Each pass builds a new dictionary for level i with one node per chunk-table key.
            // Every level therefore holds the same set of keys, each with that level's own chunk
            // counts.
            for (int i = 0; i < levelSplit; i++)
            {
                NodeLevel level_list = new NodeLevel();
                level_list.level = i;
                level_list.nodes = new Dictionary<uint, SplatRenderer>();
                UInt32 key, cell_id;
                // chunkTable must not be changed by another caller while this loop enumerates it,
                // or the enumerator throws InvalidOperationException.
                foreach (var item in chunkTable)
                {

                    key = item.Key;

                    cell_id = item.Key;
                    // Unpacks the key: the low 16 bits become the X cell index and the next 16
                    // bits the Y index. For key 0x00030002, key becomes 2 and cell_id 3. item.Key
                    // itself stays packed and is used as the dictionary key.
                    key = key & 0xFFFFu;
                    cell_id = (cell_id >> 16) & 0xFFFFu;

                    // Cell box in world units: X and Y each span one cell length from the
                    // bounding-box minimum, and Z spans ViewOffset.x to ViewOffset.y. With
                    // cellLengthX and cellLengthY 10, box minimum (-50, 0) and key 0x00030002, X
                    // runs from 2*10-50 = -30 to -20 and Y from 30 to 40. With ViewOffset (-203,
                    // 197), Z runs from -203 to 197.
                    var n_min = new Vector3((float)key * PrimaryMeta.cellLengthX + PrimaryMeta.boundingBox.min[0],
                                            (float)cell_id * PrimaryMeta.cellLengthY + PrimaryMeta.boundingBox.min[1],
                                            Config.ViewOffset.x);
                    var n_max = new Vector3((float)(key + 1u) * PrimaryMeta.cellLengthX + PrimaryMeta.boundingBox.min[0],
                                            (float)(cell_id + 1u) * PrimaryMeta.cellLengthY + PrimaryMeta.boundingBox.min[1],
                                            Config.ViewOffset.y);

                    // For that example, size is (10, 10, 400) and center is (-25, 35, -3).
                    // Renderers receive the center and size, not the corners.
                    var size = n_max - n_min;
                    var center = (n_max + n_min) / 2f;

                    // Takes the chunk for level i, so every list in the table needs at least
                    // totalLevel entries, or this indexer throws ArgumentOutOfRangeException.
                    var sp = item.Value[i];
                    // With telemetry enabled, the full shader-backed constructor is used whatever
                    // process_pointcloud says.
                    if (GlobalParam.IsTelemetryEnabled)
                    {
                        SplatRenderer Node = new SplatRenderer(item.Key, center, size, splatShader, sortShader,
                                                           cutShader, decompressShader, commandBuffer, lodFactor,
                                                           ref this.paramVectors, isDynamic, auxShader,
                                                           AttributeRanges.scaleMin, AttributeRanges.scaleMax, ShEnabled, controller);

                        // Copies the chunk's point count, offset and size into splatCount,
                        // pendingTicks and gpuSlotCount. FindNode and FindPositiveNode later
                        // filter on splatCount.
                        Node.splatCount = sp.pointsCount;
                        Node.pendingTicks = sp.offset;
                        Node.gpuSlotCount = sp.size;

                        // Keys come from chunkTable, so each one appears at most once per level
                        // dictionary.
                        level_list.nodes[item.Key] = Node;
                    }
                    else
                    {
                        if (process_pointcloud)
                        {
                            // The lightweight constructor receives only the key, the cell bounds
                            // and the scale range. No shaders, command buffer or parameter list
                            // are passed to these nodes.
                            SplatRenderer Node = new SplatRenderer(item.Key, center, size, AttributeRanges.scaleMin, AttributeRanges.scaleMax);
                            Node.splatCount = sp.pointsCount;
                            Node.pendingTicks = sp.offset;
                            Node.gpuSlotCount = sp.size;
                            level_list.nodes[item.Key] = Node;
                        }
                        else
                        {
                            // The full constructor receives the stored shaders, command buffer,
                            // LOD factor, the parameter list by reference, the dynamic flag, the
                            // aux shader, the scale range, ShEnabled and the controller.
                            SplatRenderer Node = new SplatRenderer(item.Key, center, size, splatShader, sortShader,
                                                               cutShader, decompressShader, commandBuffer, lodFactor,
                                                               ref this.paramVectors, isDynamic, auxShader,
                                                               AttributeRanges.scaleMin, AttributeRanges.scaleMax, ShEnabled, controller);
                            Node.splatCount = sp.pointsCount;
                            Node.pendingTicks = sp.offset;
                            Node.gpuSlotCount = sp.size;
                            level_list.nodes[item.Key] = Node;
                        }
                    }
                }
                // Levels are appended in increasing order, so when building starts from an empty
                // list, levels[i].level equals i and the level lookups find level i at index i.
                this.levels.Add(level_list);
            }
        }

        /// <summary>
        /// Forwards min and max to SetClipRange, not SetClipRangeAlt, on each renderer.
        /// </summary>
        internal void SetOpacityRange(float min, float max)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.SetClipRange(min, max);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stores the same shader, buffer, flag and controller fields as ConfigureShaders; existing
        /// renderers are not updated.
        /// </summary>
        internal void ConfigureShadersC(Shader splatShader, ComputeShader sortShader, ComputeShader cutShader,
            ComputeShader decompressShader, CommandBuffer commandBuffer, bool useIndirect, float lodFactor, bool isDynamic, ComputeShader auxShader, Transform controller)
        {
            this.splatShader = splatShader;
            this.sortShader = sortShader;
            this.decompressShader = decompressShader;
            this.cutShader = cutShader;

            this.auxShader = auxShader;

            this.commandBuffer = commandBuffer;
            this.useIndirect = useIndirect;
            this.lodFactor = lodFactor;
            this.isDynamic = isDynamic;
            this.controller = controller;

        }

        /// <summary>
        /// Same stores as ConfigureShaders. Only nodes built afterwards by BuildLevelsFromTable see
        /// the new values.
        /// </summary>
        internal void ConfigureShadersD(Shader splatShader, ComputeShader sortShader, ComputeShader cutShader,
            ComputeShader decompressShader, CommandBuffer commandBuffer, bool useIndirect, float lodFactor, bool isDynamic, ComputeShader auxShader, Transform controller)
        {
            this.splatShader = splatShader;
            this.sortShader = sortShader;
            this.decompressShader = decompressShader;
            this.cutShader = cutShader;

            this.auxShader = auxShader;

            this.commandBuffer = commandBuffer;
            this.useIndirect = useIndirect;
            this.lodFactor = lodFactor;
            this.isDynamic = isDynamic;
            this.controller = controller;

        }

        /// <summary>
        /// Passes the instance array and count to UploadMetaChunks on every renderer.
        /// </summary>
        internal void SortLodRecords(ref ShapeInstance[] instances, int count)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {

                            item.Value.UploadMetaChunks(ref instances, count);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Adds with Dictionary.Add, so a key already in the table throws ArgumentException.
        /// </summary>
        internal void AddChunkEntry(uint key, List<PointBlock> chunks)
        {
            chunkTable.Add(key, chunks);
        }
        /// <summary>
        /// Passes the flag to SetDepthMode on every non-null renderer.
        /// </summary>
        internal void SetCullingEnabled(bool enabled)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.SetDepthMode(enabled);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Forwards the factor and matrix to ApplyFadeSettings, a different renderer call from the
        /// ApplyFadeParams used by ApplyTransform.
        /// </summary>
        internal void ApplyWorldMatrix(float factor, Matrix4x4 matrix)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.ApplyFadeSettings(factor, matrix);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stores the given reference, null included, as the active node. Release methods reset it
        /// to null.
        /// </summary>
        internal void SetActiveNode(SplatRenderer node)
        {
            this.activeNode = node;
        }

        /// <summary>
        /// Inserts with Add, so each key can be stored once until the table is cleared by a release
        /// method.
        /// </summary>
        internal void StoreChunk(uint key, List<PointBlock> chunks)
        {
            chunkTable.Add(key, chunks);
        }

        /// <summary>
        /// Returns the stored list for the key, or null when the key has not been added.
        /// </summary>
        internal List<PointBlock> LookupChunks(uint key)
        {
            if (chunkTable.ContainsKey(key))
            {
                return chunkTable[key];
            }
            return null;
        }
        /// <summary>
        /// Get the chunk list stored for a key
        /// </summary>
        /// <param name="key">The key of the entry to retrieve</param>
        /// <returns>The list if found, null otherwise</returns>
        internal List<PointBlock> FetchChunks(uint key)
        {
            // Uses ContainsKey and then the indexer; an unknown key returns null rather than
            // throwing.
            if (chunkTable.ContainsKey(key))
            {
                return chunkTable[key];
            }
            return null;
        }

        /// <summary>
        /// Hands the texture to SetPrimaryTexture, not ApplyPrimaryTexture, on every renderer.
        /// </summary>
        internal void SetTextureAll(Texture2D texture)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.SetPrimaryTexture(texture);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Forwards shapes, count, texture array and layer count to UploadAuxTextureAlt on each
        /// renderer.
        /// </summary>
        internal void ExportTextureData(ref ShapeParams[] shapes, int shapeCount, ref Texture2DArray textureArray, int layerCount)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {

                            item.Value.UploadAuxTextureAlt(ref shapes, shapeCount, ref textureArray, layerCount);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the loaded metadata, or null outside a load.
        /// </summary>
        internal SplatMeta ActiveMeta()
        {
            return splatMeta;
        }
        /// <summary>
        /// Replaces the active node reference with the given one, which may be null.
        /// </summary>
        internal void AssignActiveNode(SplatRenderer node)
        {
            this.activeNode = node;
        }

        /// <summary>
        /// Key lookup that returns the stored list or null; the list is not copied.
        /// </summary>
        internal List<PointBlock> GetChunkList(uint key)
        {
            if (chunkTable.ContainsKey(key))
            {
                return chunkTable[key];
            }
            return null;
        }


        /// <summary>
        /// Read-only view of the active node; it is written only through the setter methods and
        /// cleared by the release methods.
        /// </summary>
        internal SplatRenderer CurrentNode
        {
            get { return activeNode; }
        }



        /// <summary>
        /// Passes shapes, count, texture array and layer count to UploadAuxChunks on all renderers.
        /// </summary>
        internal void PushTextureData(ref ShapeParams[] shapes, int shapeCount, ref Texture2DArray textureArray, int layerCount)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {

                            item.Value.UploadAuxChunks(ref shapes, shapeCount, ref textureArray, layerCount);
                        }
                    }
                }
            }
        }



        /// <summary>
        /// Returns the first level dictionary with the matching level number, or null if none
        /// exists.
        /// </summary>
        internal Dictionary<UInt32, SplatRenderer> GetLevelMap(int level)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                if (levels[i].level == level)
                {
                    return levels[i].nodes;
                }
            }
            return null;
        }

        /// <summary>
        /// Sends the value to SetGlobalScale on each renderer.
        /// </summary>
        internal void AdvanceAll(float value)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.SetGlobalScale(value);
                        }
                    }
                }
            }
        }



        /// <summary>
        /// Sets the active node to the given reference without checking that it belongs to any
        /// level here.
        /// </summary>
        internal void SetCurrentNode(SplatRenderer node)
        {
            this.activeNode = node;
        }

        /// <summary>
        /// Forwards min and max to SetClipRangeAlt on every renderer.
        /// </summary>
        internal void SetRangeAll(float min, float max)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.SetClipRangeAlt(min, max);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Passes projections, texture array and count to UploadTextureChunks on each renderer.
        /// </summary>
        internal void PushShRecords(ref ProjectionParams[] projections, ref Texture2DArray textureArray, int count)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {

                            item.Value.UploadTextureChunks(ref projections, ref textureArray, count);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Calls PushLocalToWorld on every non-null renderer.
        /// </summary>
        internal void RebuildNodes()
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.PushLocalToWorld();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Forwards the texture to ApplyPrimaryTexture on each renderer.
        /// </summary>
        internal void SetSourceTextures(Texture2D texture)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.ApplyPrimaryTexture(texture);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends min and max to SetClipRange on every renderer.
        /// </summary>
        internal void ApplyRange(float min, float max)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.SetClipRange(min, max);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Forwards shape and texture arguments to UploadAuxTextureAlt on all renderers.
        /// </summary>
        internal void ExportTextureBuffers(ref ShapeParams[] shapes, int shapeCount, ref Texture2DArray textureArray, int layerCount)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {

                            item.Value.UploadAuxTextureAlt(ref shapes, shapeCount, ref textureArray, layerCount);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Hands the texture to ApplyPrimaryTexture on each non-null renderer.
        /// </summary>
        internal void SetTextureSource(Texture2D texture)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.ApplyPrimaryTexture(texture);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Passes projections, texture array and count to UploadTextureChunksAlt, the only caller
        /// of that renderer method in this class.
        /// </summary>
        internal void UploadShTextures(ref ProjectionParams[] projections, ref Texture2DArray textureArray, int count)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.UploadTextureChunksAlt(ref projections, ref textureArray, count);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Forwards shape and texture arguments to UploadAuxChunks on each renderer.
        /// </summary>
        internal void PushTextureRecords(ref ShapeParams[] shapes, int shapeCount, ref Texture2DArray textureArray, int layerCount)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {

                            item.Value.UploadAuxChunks(ref shapes, shapeCount, ref textureArray, layerCount);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends the factor and matrix to ApplyFadeParams on every renderer.
        /// </summary>
        internal void ApplyTransformB(float factor, Matrix4x4 matrix)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.ApplyFadeParams(factor, matrix);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the metadata, or null when none is loaded.
        /// </summary>
        internal SplatMeta MetaBase()
        {
            return splatMeta;
        }
        /// <summary>
        /// Forwards shape and texture arguments to UploadAuxTextureAlt on all renderers.
        /// </summary>
        internal void ExportTextureSet(ref ShapeParams[] shapes, int shapeCount, ref Texture2DArray textureArray, int layerCount)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {

                            item.Value.UploadAuxTextureAlt(ref shapes, shapeCount, ref textureArray, layerCount);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the node dictionary of the first matching level, or null when no level has that
        /// number.
        /// </summary>
        internal Dictionary<UInt32, SplatRenderer> GetLevelDict(int level)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                if (levels[i].level == level)
                {
                    return levels[i].nodes;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the renderer for a level and key when it holds at least one splat. An empty cell
        /// (splatCount 0) yields null, while a one-splat cell is returned here but not by FindNode.
        /// </summary>
        internal SplatRenderer FindPositiveNode(int level, UInt32 key)
        {
            SplatRenderer node = null;

            for (int i = 0; i < levels.Count; i++)
            {
                if (levels[i].level == level && levels[i].nodes.ContainsKey(key) && levels[i].nodes[key].splatCount > 0)
                {
                    node = levels[i].nodes[key];
                    break;
                }
            }
            return node;
        }

        /// <summary>
        /// Forwards the factor and matrix to ApplyFadeSettings on each renderer.
        /// </summary>
        internal void ApplyMatrixAll(float factor, Matrix4x4 matrix)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var level_list = levels[i];
                var list = level_list.nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.ApplyFadeSettings(factor, matrix);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the active node or null.
        /// </summary>
        internal SplatRenderer GetActiveNode()
        {
            return activeNode;
        }

        /// <summary>
        /// Sends the value to SetGlobalAlpha on every renderer.
        /// </summary>
        internal void TickAll(float value)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var list = levels[i].nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.SetGlobalAlpha(value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds with Dictionary.Add; a repeated key throws ArgumentException.
        /// </summary>
        internal void InsertChunk(uint key, List<PointBlock> chunks)
        {
            chunkTable.Add(key, chunks);
        }

        /// <summary>
        /// Returns the first level dictionary whose level number matches, otherwise null.
        /// </summary>
        internal Dictionary<UInt32, SplatRenderer> GetLevelLookup(int level)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                if (levels[i].level == level)
                {
                    return levels[i].nodes;
                }
            }
            return null;
        }

        /// <summary>
        /// Passes projections, texture array and count to UploadColorTextureChunks on each
        /// renderer.
        /// </summary>
        internal void ExportShBuffers(ref ProjectionParams[] projections, ref Texture2DArray textureArray, int count)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var list = levels[i].nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.UploadColorTextureChunks(ref projections, ref textureArray, count);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Registers the list under the key with Add, so duplicates throw rather than overwrite.
        /// </summary>
        internal void AppendChunk(uint key, List<PointBlock> chunks)
        {
            chunkTable.Add(key, chunks);
        }

        /// <summary>
        /// Same Add behaviour: one list per key until a release clears the table.
        /// </summary>
        internal void PutChunk(uint key, List<PointBlock> chunks)
        {
            chunkTable.Add(key, chunks);
        }

        /// <summary>
        /// Forwards the instance array and count to UploadMetaChunkList on every renderer.
        /// </summary>
        internal void PushLodRecords(ref ShapeInstance[] instances, int count)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var list = levels[i].nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.UploadMetaChunkList(ref instances, count);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the metadata or null.
        /// </summary>
        internal SplatMeta MetaCore()
        {
            return splatMeta;
        }

        /// <summary>
        /// Release all resources for current loaded structures
        /// </summary>
        internal void FreeNodes()
        {
            // Disposes each renderer through DisposeAllResources, then clears metadata, chunk
            // table, levels, parameter list and active node.
            for (int i = 0; i < levels.Count; i++)
            {
                var list = levels[i].nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.DisposeAllResources();
                        }
                    }
                }
            }

            this.splatMeta = null;
            this.chunkTable.Clear();
            this.levels.Clear();
            this.paramVectors = null;
            this.activeNode = null;
        }

        /// <summary>
        /// Passes the instance array and count to UploadChunkList on each renderer.
        /// </summary>
        internal void ApplyLodRecords(ref ShapeInstance[] instances, int count)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var list = levels[i].nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.UploadChunkList(ref instances, count);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Installs new metadata and derives everything BuildLevelsFromTable reads from it: grid
        /// counts, attribute ranges, the parameter list and ShEnabled. Renderers that already exist
        /// are not rebuilt or updated here.
        /// </summary>
        internal void SetMetaLod(SplatMeta newMeta)
        {
            splatMeta = newMeta;
            // Grid counts come from the bounding-box extent divided by the cell length, rounded
            // down. A box from -50 to 55 in X with cellLengthX 10 gives floor(10.5) = 10, so a
            // partial last cell is not counted.
            GridCountX = (uint)Mathf.Floor((splatMeta.boundingBox.max[0] - splatMeta.boundingBox.min[0]) / splatMeta.cellLengthX);
            GridCountY = (uint)Mathf.Floor((splatMeta.boundingBox.max[1] - splatMeta.boundingBox.min[1]) / splatMeta.cellLengthY);

            // Must follow the splatMeta assignment, since ConfigureAttributes reads PrimaryMeta
            // and also checks its fversion.
            this.ConfigureAttributes();
            ShEnabled = true;
            // fileType is trimmed and lowercased before comparing, so " Portable " matches.
            // Versions below 4 keep spherical harmonics on whatever their file type.
            if (newMeta.fversion >= 4 && newMeta.fileType.Trim().ToLower().Equals("portable"))
            {
                ShEnabled = false;
            }
        }

        /// <summary>
        /// Passes the flag to SetDepthMode on every renderer.
        /// </summary>
        internal void SetCullingForAll(bool enabled)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var list = levels[i].nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.SetDepthMode(enabled);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends the value to SetGlobalAlpha on each renderer.
        /// </summary>
        internal void StepAllNodes(float value)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var list = levels[i].nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.SetGlobalAlpha(value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Forwards projections, texture array and count to UploadMetaTextureChunks on every
        /// renderer.
        /// </summary>
        internal void PushShBufferData(ref ProjectionParams[] projections, ref Texture2DArray textureArray, int count)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var list = levels[i].nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.UploadMetaTextureChunks(ref projections, ref textureArray, count);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Calls PushLocalToWorld on each non-null renderer.
        /// </summary>
        internal void RecalcNodes()
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var list = levels[i].nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.PushLocalToWorld();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Calls SyncLocalToWorld on every renderer; nothing is removed from this manager's state.
        /// </summary>
        internal void ClearNodeState()
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var list = levels[i].nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.SyncLocalToWorld();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Calls PushLocalToWorld on all renderers across all levels.
        /// </summary>
        internal void RecalcAll()
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var list = levels[i].nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.PushLocalToWorld();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends the value to SetGlobalSize, not SetGlobalScale, on each renderer.
        /// </summary>
        internal void StepNodes(float value)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var list = levels[i].nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.SetGlobalSize(value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the active node reference or null.
        /// </summary>
        internal SplatRenderer ActiveNodeRef()
        {
            return activeNode;
        }

        /// <summary>
        /// Returns the first matching level dictionary, or null when the level was not built.
        /// </summary>
        internal Dictionary<UInt32, SplatRenderer> GetLevelTable(int level)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                if (levels[i].level == level)
                {
                    return levels[i].nodes;
                }
            }
            return null;
        }

        /// <summary>
        /// Hands the texture to ApplyPrimaryTexture on every renderer.
        /// </summary>
        internal void SetSourceImage(Texture2D texture)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var list = levels[i].nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.ApplyPrimaryTexture(texture);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Forwards projections, texture array and count to UploadMetaTextureChunks on each
        /// renderer.
        /// </summary>
        internal void PushShChunks(ref ProjectionParams[] projections, ref Texture2DArray textureArray, int count)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var list = levels[i].nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.UploadMetaTextureChunks(ref projections, ref textureArray, count);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the list for the key or null; it never throws for a missing key.
        /// </summary>
        internal List<PointBlock> TryGetChunks(uint key)
        {
            if (chunkTable.ContainsKey(key))
            {
                return chunkTable[key];
            }
            return null;
        }

        /// <summary>
        /// Sends the position to SetModelCenter on every renderer.
        /// </summary>
        internal void SetPivot(Vector3 position)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var list = levels[i].nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.SetModelCenter(position);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends the value to SetGlobalAlpha on each non-null renderer.
        /// </summary>
        internal void AdvanceNodes(float value)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var list = levels[i].nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.SetGlobalAlpha(value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Overwrites the active node reference with the given node.
        /// </summary>
        internal void ReplaceActiveNode(SplatRenderer node)
        {
            this.activeNode = node;
        }

        /// <summary>
        /// Calls ApplyConfigVectors on every renderer.
        /// </summary>
        internal void PrepareNodes()
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var list = levels[i].nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.ApplyConfigVectors();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Forwards the position to SetModelCenter; the renderer's own SetAnchor is reached through
        /// SetOrigin and SetCenterPoint instead.
        /// </summary>
        internal void SetAnchor(Vector3 position)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var list = levels[i].nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.SetModelCenter(position);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the active node reference itself; no copy is made.
        /// </summary>
        internal SplatRenderer ActiveNodeCopy()
        {
            return activeNode;
        }

        /// <summary>
        /// Passes shape and texture arguments to UploadAuxChunks on each renderer.
        /// </summary>
        internal void PushTextureLayers(ref ShapeParams[] shapes, int shapeCount, ref Texture2DArray textureArray, int layerCount)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var list = levels[i].nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.UploadAuxChunks(ref shapes, shapeCount, ref textureArray, layerCount);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Forwards the factor and matrix to ApplyFadeParams on every renderer.
        /// </summary>
        internal void ApplyMatrixOffset(float factor, Matrix4x4 matrix)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var list = levels[i].nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.ApplyFadeParams(factor, matrix);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends the factor and matrix to ApplyFadeParams on each non-null renderer.
        /// </summary>
        internal void ApplyMatrixScaled(float factor, Matrix4x4 matrix)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var list = levels[i].nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.ApplyFadeParams(factor, matrix);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Passes the position to the renderer's SetAnchor on every node.
        /// </summary>
        internal void SetOrigin(Vector3 position)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var list = levels[i].nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.SetAnchor(position);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Release all resources for current loaded structures
        /// </summary>
        internal void ReleaseAllNodes()
        {
            // Disposes each renderer's GPU resources, then clears metadata, chunk table, levels,
            // parameter list and active node.
            for (int i = 0; i < levels.Count; i++)
            {
                var list = levels[i].nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.DisposeGpuResources();
                        }
                    }
                }
            }

            this.splatMeta = null;
            this.chunkTable.Clear();
            this.levels.Clear();
            this.paramVectors = null;
            this.activeNode = null;
        }

        /// <summary>
        /// Returns the list stored under the key, or null if absent.
        /// </summary>
        internal List<PointBlock> GetChunkById(uint key)
        {
            if (chunkTable.ContainsKey(key))
            {
                return chunkTable[key];
            }
            return null;
        }

        /// <summary>
        /// Forwards projections, texture array and count to UploadMetaTextureChunks on all
        /// renderers.
        /// </summary>
        internal void PushShLayers(ref ProjectionParams[] projections, ref Texture2DArray textureArray, int count)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var list = levels[i].nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.UploadMetaTextureChunks(ref projections, ref textureArray, count);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Passes projections, texture array and count to UploadColorTextureChunks on each
        /// renderer.
        /// </summary>
        internal void SortShData(ref ProjectionParams[] projections, ref Texture2DArray textureArray, int count)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var list = levels[i].nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.UploadColorTextureChunks(ref projections, ref textureArray, count);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Assigns the same fields as ConfigureShaders in a different order, with the same result;
        /// renderers built earlier keep their old references.
        /// </summary>
        internal void ConfigureShadersLate(Shader splatShader, ComputeShader sortShader, ComputeShader cutShader,
            ComputeShader decompressShader, CommandBuffer commandBuffer, bool useIndirect, float lodFactor, bool isDynamic, ComputeShader auxShader, Transform controller)
        {
            this.splatShader = splatShader;
            this.sortShader = sortShader;
            this.cutShader = cutShader;
            this.decompressShader = decompressShader;
            this.commandBuffer = commandBuffer;
            this.useIndirect = useIndirect;
            this.lodFactor = lodFactor;
            this.isDynamic = isDynamic;
            this.auxShader = auxShader;
            this.controller = controller;
        }

        /// <summary>
        /// Forwards projection and texture arguments to UploadColorTextureChunks on every renderer.
        /// </summary>
        internal void SortShRecords(ref ProjectionParams[] projections, ref Texture2DArray textureArray, int count)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var list = levels[i].nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.UploadColorTextureChunks(ref projections, ref textureArray, count);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Passes shape and texture arguments to UploadAuxChunks on each renderer.
        /// </summary>
        internal void ExportTextureRecords(ref ShapeParams[] shapes, int shapeCount, ref Texture2DArray textureArray, int layerCount)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var list = levels[i].nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.UploadAuxChunks(ref shapes, shapeCount, ref textureArray, layerCount);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the active node reference, not a snapshot copy.
        /// </summary>
        internal SplatRenderer ActiveNodeSnapshot()
        {
            return activeNode;
        }

        /// <summary>
        /// Returns the live parameter list, not a snapshot copy, or null.
        /// </summary>
        internal List<Vector4> GetParamSnapshot()
        {
            return paramVectors;
        }

        /// <summary>
        /// Sends the position to SetAnchor on every renderer.
        /// </summary>
        internal void SetCenterPoint(Vector3 position)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var list = levels[i].nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.SetAnchor(position);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Read by ConfigureAttributes and BuildLevelsFromTable; it is null before SetMetaLod and
        /// after any release, and both of those methods need it set.
        /// </summary>
        internal SplatMeta PrimaryMeta
        {
            get { return splatMeta; }
        }

        /// <summary>
        /// Release all resources for current loaded structures
        /// </summary>
        internal void DisposeLevels()
        {
            // Disposes each renderer's GPU resources and resets all loaded state to empty or null.
            for (int i = 0; i < levels.Count; i++)
            {
                var list = levels[i].nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.DisposeGpuResources();
                        }
                    }
                }
            }

            this.splatMeta = null;
            this.chunkTable.Clear();
            this.levels.Clear();
            this.paramVectors = null;
            this.activeNode = null;
        }

        /// <summary>
        /// Calls PushLocalToWorld on every non-null renderer.
        /// </summary>
        internal void SyncNodes()
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var list = levels[i].nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.PushLocalToWorld();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Hands the texture to ApplyPrimaryTexture on each renderer.
        /// </summary>
        internal void SetTextureLayer(Texture2D texture)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var list = levels[i].nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.ApplyPrimaryTexture(texture);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Forwards the factor and matrix to ApplyFadeSettings on all renderers.
        /// </summary>
        internal void ApplyCameraMatrix(float factor, Matrix4x4 matrix)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var list = levels[i].nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.ApplyFadeSettings(factor, matrix);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Passes the flag to SetDepthModeSimple on every renderer.
        /// </summary>
        internal void SetCullingState(bool enabled)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var list = levels[i].nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.SetDepthModeSimple(enabled);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Release all resources for current loaded structures
        /// </summary>
        internal void ClearAllLevels()
        {
            // Disposes GPU resources of every renderer, then clears the chunk table, levels and
            // references.
            for (int i = 0; i < levels.Count; i++)
            {
                var list = levels[i].nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.DisposeGpuResources();
                        }
                    }
                }
            }

            this.splatMeta = null;
            this.chunkTable.Clear();
            this.levels.Clear();
            this.paramVectors = null;
            this.activeNode = null;
        }

        /// <summary>
        /// Forwards projections, texture array and count to UploadColorTextureChunks on each
        /// renderer.
        /// </summary>
        internal void PushShBuffers(ref ProjectionParams[] projections, ref Texture2DArray textureArray, int count)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var list = levels[i].nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.UploadColorTextureChunks(ref projections, ref textureArray, count);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Calls SyncLocalToWorld on every renderer, leaving this manager's own fields unchanged.
        /// </summary>
        internal void ResetNodeState()
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var list = levels[i].nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.SyncLocalToWorld();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Release all resources for current loaded structures
        /// </summary>
        internal void ReleaseAllLevels()
        {
            // Disposes each renderer with DisposeAllResources, then resets metadata, tables,
            // parameter list and active node.
            for (int i = 0; i < levels.Count; i++)
            {
                var list = levels[i].nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.DisposeAllResources();
                        }
                    }
                }
            }

            this.splatMeta = null;
            this.chunkTable.Clear();
            this.levels.Clear();
            this.paramVectors = null;
            this.activeNode = null;
        }

        /// <summary>
        /// Passes shape and texture arguments to UploadAuxChunksWithTexture on all renderers.
        /// </summary>
        internal void SortTextureLayers(ref ShapeParams[] shapes, int shapeCount, ref Texture2DArray textureArray, int layerCount)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var list = levels[i].nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.UploadAuxChunksWithTexture(ref shapes, shapeCount, ref textureArray, layerCount);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Forwards projection and texture arguments to UploadTextureChunks on each renderer.
        /// </summary>
        internal void PushShRecordsB(ref ProjectionParams[] projections, ref Texture2DArray textureArray, int count)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var list = levels[i].nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.UploadTextureChunks(ref projections, ref textureArray, count);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Release all resources for current loaded structures
        /// </summary>
        internal void ClearLevelsAll()
        {
            // Disposes every renderer's GPU resources and then empties all loaded state.
            for (int i = 0; i < levels.Count; i++)
            {
                var list = levels[i].nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.DisposeGpuResources();
                        }
                    }
                }
            }

            this.splatMeta = null;
            this.chunkTable.Clear();
            this.levels.Clear();
            this.paramVectors = null;
            this.activeNode = null;
        }

        /// <summary>
        /// Sends the position to SetLocalPivot on each renderer, the same call that SetPosition
        /// makes.
        /// </summary>
        internal void MoveCenter(Vector3 position)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var list = levels[i].nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.SetLocalPivot(position);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies one box and flag to every renderer through SetSplatRange.
        /// </summary>
        internal void SetBoundsOnNodes(Vector3 min, Vector3 max, bool enabled)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                var list = levels[i].nodes;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.Value != null)
                        {
                            item.Value.SetSplatRange(min, max, enabled);
                        }
                    }
                }
            }
        }


    }
}
