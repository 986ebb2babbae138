/*
 * Sets up mixed highlight and clip selections, exports clipped data, and provides bounds, LOD,
 * load-ratio and semantic-colour controls for the renderer. SetHighlight and SetClip each turn a
 * list of DataMix entries into a ShapeParams array and pack the masks of inside-mode 2D entries
 * into one R8 texture array. They then switch the global shader keywords to the mix variant and
 * either upload the array to a structured GraphicsBuffer on the main material property block (when
 * FrustumDisabled) or pass it to nodeManager. SaveClip fills an ExportJob from Data2D selections,
 * prepares a temporary folder and runs the export on a background task, reporting progress through
 * onFocalChanged.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Mathematics;
using UnityEngine;

namespace RensaVia
{

    /// <summary>
    /// 渲染管理类
    /// </summary>
    public partial class Renderer
    {
        #region Highlights
        /// <summary>
        /// Returns -1 when Config.ForceLowQuality is false, 1 for a null or empty list, 2 when the
        /// count exceeds Config.MaxByteValue, and 0 once the data has been bound or handed to
        /// nodeManager.
        /// </summary>
        public int SetHighlight(List<DataMix> _Mix)
        {
            if (!Config.ForceLowQuality) return -1;
            if (_Mix == null || _Mix.Count < 1)
            {
                Debug.LogWarning($"Mix structure can not be null or list count can not less than 1 ! ");
                return 1;
            }
            else if (_Mix.Count > Config.MaxByteValue)
            {
                Debug.LogWarning($"Structure count can not greater than {Config.MaxByteValue} ! ");
                return 2;
            }
            int limit = _Mix.Count;
            int num2D = 0;
            for (int i = 0; i < limit; i++)
            {
                // Only 2D inside-mode entries carry a mask texture, so counting them first sizes
                // the texture array to exactly one slice each. Example: [3D, 2D inside, 2D
                // outside, 2D inside] gives num2D = 2.
                if (_Mix[i].editType == EditType.Edit2D && _Mix[i].mode == SelectMode.inside) ++num2D;
            }
            int beginIndex = 0;
            ShapeParams[] mp = new ShapeParams[limit];
            if (num2D > 0)
            {
                // The previous array is destroyed before a new one is made so its GPU memory is
                // released; when num2D is 0 the old array is left untouched.
                if (AuxTextureArray != null) { UnityEngine.Object.Destroy(AuxTextureArray); AuxTextureArray = null; }
                AuxTextureArray = new Texture2DArray(TextureSize, TextureSize, num2D, TextureFormat.R8, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            }
            for (int k = 0; k < limit; k++)
            {
                // Sign flags tell the shader the entry kind: Width is +1 for 3D and -1 for 2D,
                // Height is +1 for inside and -1 for any other mode.
                mp[k].Width = _Mix[k].editType == EditType.Edit3D ? 1f : -1f;
                mp[k].Height = _Mix[k].mode == SelectMode.inside ? 1f : -1f;
                // Every record carries the total entry count in Index, not its own position.
                mp[k].Index = limit;
                if (_Mix[k].editType == EditType.Edit3D)
                {
                    // For 3D entries operation 0 maps to Near = +1 and any other value to -1;
                    // ModelView takes invMat rather than mv.
                    mp[k].Near = _Mix[k].operation == 0 ? 1.0f : -1.0f;
                    mp[k].Shape = _Mix[k].type;
                    mp[k].ModelView = _Mix[k].invMat;
                }
                else if (_Mix[k].mode == SelectMode.inside)
                {
                    // Copies mip 0 of the mask into the next free slice, and Count records that
                    // slice for lookup. In the example above, entries 1 and 3 get slices 0 and 1.
                    // The source must match TextureSize and be copy-compatible with R8.
                    Graphics.CopyTexture(_Mix[k].texture, 0, AuxTextureArray, beginIndex);
                    mp[k].ModelView = _Mix[k].mv;
                    mp[k].ModelViewProjection = _Mix[k].mvp;
                    mp[k].Count = beginIndex;
                    ++beginIndex;
                }
                else
                {
                    mp[k].ModelView = _Mix[k].mv;
                    mp[k].ModelViewProjection = _Mix[k].mvp;
                }
            }
            if (num2D > 0)
            {
                // Apply with makeNoLongerReadable set drops the CPU-side copy and skips mipmap
                // generation, as the array has none.
                AuxTextureArray.Apply(false, true);
            }

            // Keywords are global and switched only when the highlight kind changes, leaving _HMIX
            // as the single enabled variant of the group.
            if (HighlightType != ClipKind.Mix)
            {
                Shader.DisableKeyword("_H3D");
                Shader.DisableKeyword("_HNULL");
                Shader.DisableKeyword("_H2D");
                Shader.EnableKeyword("_HMIX");
                HighlightType = ClipKind.Mix;
            }

            // The old buffer is disposed before a new one sized to limit is created. The 160-byte
            // stride must stay in step with the size of ShapeParams for SetData to fill it.
            if (FrustumDisabled)
            {
                SplatShBuffer?.Dispose();
                SplatShBuffer = null;
                if (num2D > 0)
                {
                    ClipMaterial.SetTexture("_TexArray", AuxTextureArray);
                }
                SplatShBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, limit, 160);
                SplatShBuffer.SetData(mp);
                mainRenderParams.matProps.SetBuffer(ShaderPropertyIds.PropertyId29, SplatShBuffer);
                return 0;
            }
            else
            {
                // The array and texture array go by ref, so nodeManager may replace or take over
                // either of them.
                nodeManager.PushTextures(ref mp, limit, ref AuxTextureArray, num2D);
                return 0;
            }
        }
        #endregion

        #region Clip
        /// <summary>
        /// Mirrors SetHighlight with its own texture array, buffer, property id and keyword group,
        /// so highlight and clip state are kept apart. Return codes follow the same scheme.
        /// </summary>
        public int SetClip(List<DataMix> _Mix)
        {
            if (!Config.ForceLowQuality) return -1;
            if (_Mix == null || _Mix.Count < 1)
            {
                Debug.LogWarning($"Mix structure can not be null or list count can not less than 1 ! ");
                return 1;
            }
            else if (_Mix.Count > Config.MaxByteValue)
            {
                Debug.LogWarning($"Structure count can not greater than {Config.MaxByteValue} ! ");
                return 2;
            }
            int limit = _Mix.Count;

            int num2D = 0;
            for (int i = 0; i < limit; i++)
            {
                if (_Mix[i].editType == EditType.Edit2D && _Mix[i].mode == SelectMode.inside) ++num2D;
            }
            int beginIndex = 0;
            ShapeParams[] mp = new ShapeParams[limit];
            if (num2D > 0)
            {
                if (ClipTextureArray != null) { UnityEngine.Object.Destroy(ClipTextureArray); ClipTextureArray = null; }
                ClipTextureArray = new Texture2DArray(TextureSize, TextureSize, num2D, TextureFormat.R8, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            }
            for (int k = 0; k < limit; k++)
            {
                mp[k].Width = _Mix[k].editType == EditType.Edit3D ? 1f : -1f;
                // Unlike highlights, clip Height has three values: inside 1, invert 0, anything
                // else -1.
                mp[k].Height = _Mix[k].mode == SelectMode.inside ? 1f : (_Mix[k].mode == SelectMode.invert ? 0f : -1f);
                mp[k].Index = limit;
                if (_Mix[k].editType == EditType.Edit3D)
                {
                    mp[k].Near = _Mix[k].operation == 0 ? 1.0f : -1.0f;
                    mp[k].Shape = _Mix[k].type;
                    mp[k].ModelView = _Mix[k].invMat;
                }
                else if (_Mix[k].mode == SelectMode.inside)
                {
                    Graphics.CopyTexture(_Mix[k].texture, 0, ClipTextureArray, beginIndex);
                    mp[k].ModelView = _Mix[k].mv;
                    mp[k].ModelViewProjection = _Mix[k].mvp;
                    mp[k].Count = beginIndex;
                    ++beginIndex;
                }
                else
                {
                    mp[k].ModelView = _Mix[k].mv;
                    mp[k].ModelViewProjection = _Mix[k].mvp;
                }
            }
            if (num2D > 0)
            {
                ClipTextureArray.Apply(false, true);
            }

            // The clip keyword group has six variants; switching to mix disables the other five.
            if (CurrentClipType != ClipType.Mix)
            {
                Shader.DisableKeyword("_CLIPPLANE");
                Shader.DisableKeyword("_CNULL");
                Shader.DisableKeyword("_CLIP2D");
                Shader.DisableKeyword("_CLIP3D");
                Shader.DisableKeyword("_CLIPAEC");
                Shader.EnableKeyword("_CMIX");
                CurrentClipType = ClipType.Mix;
            }

            if (FrustumDisabled)
            {
                MixDataBuffer?.Dispose();
                MixDataBuffer = null;
                if (num2D > 0)
                {
                    ClipMaterial.SetTexture("_CTexArray", ClipTextureArray);
                }
                MixDataBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, limit, 160);
                MixDataBuffer.SetData(mp);
                mainRenderParams.matProps.SetBuffer(ShaderPropertyIds.PropertyId25, MixDataBuffer);
                return 0;
            }
            else
            {
                // The non-frustum path hands clip data to SortTextures rather than PushTextures.
                nodeManager.SortTextures(ref mp, limit, ref ClipTextureArray, num2D);
                return 0;
            }
        }

        /// <summary>
        /// Returns -1 when ForceTraversal is set or ForceLowQuality is off, 1 or 2 for the list
        /// checks, and 0 as soon as the background export has started. Progress and completion
        /// arrive only through the callback.
        /// </summary>
        public int SaveClip(List<Data2D> _2Ds, string _savePath, Action<float> _callback, DestFileType _fileType = DestFileType.LCC)
        {
            ExportJob exportJob = new ExportJob();
            exportJob.owner = this;
            exportJob._savePath = _savePath;
            exportJob._fileType = _fileType;
            if (ForceTraversal) return -1;
            if (!Config.ForceLowQuality) return -1;
            if (_2Ds == null || _2Ds.Count < 1)
            {
                Debug.LogError("Clip 2D structure can not be null or 2D list count can not less than 1 ! ");
                return 1;
            }
            else if (_2Ds.Count > Config.MaxByteValue)
            {
                Debug.LogError($"Clip 2D list count can not greater than {Config.MaxByteValue} ! ");
                return 2;
            }

            int limit = _2Ds.Count;
            exportJob._Polys = new SelectionState[limit];
            for (int i = 0; i < limit; i++)
            {
                if (_2Ds[i].mode == SelectMode.inside)
                {
                    exportJob._Polys[i].ModelView = _2Ds[i].mv;
                    exportJob._Polys[i].ModelViewProjection = _2Ds[i].mvp;
                    exportJob._Polys[i].Mode = _2Ds[i].mode;
                    // Only inside-mode entries copy raw mask bytes, and GetRawTextureData needs a
                    // CPU-readable texture. In other modes Data keeps its default, so the job must
                    // go by Mode.
                    exportJob._Polys[i].Data = _2Ds[i].texture.GetRawTextureData<byte>();
                }
                else
                {
                    exportJob._Polys[i].ModelView = _2Ds[i].mv;
                    exportJob._Polys[i].ModelViewProjection = _2Ds[i].mvp;
                    exportJob._Polys[i].Mode = _2Ds[i].mode;
                }
            }
            // onFocalChanged is a renderer field, so a later call overwrites the callback.
            onFocalChanged = _callback;

            string tmpName = "lcctemp";
            // For LCC the save path is treated as a directory and the temp folder is placed inside
            // it. For other types it is a file path and the temp folder sits beside it:
            // "out/scene.ply" gives "out/lcctemp".
            if (_fileType == DestFileType.LCC)
            {
                if (!Directory.Exists(_savePath))
                {
                    Directory.CreateDirectory(_savePath);
                }
                exportJob._tmpPath = Path.Combine(_savePath, tmpName);
            }                
            else
            {
                string directoryPath = Path.GetDirectoryName(_savePath);
                if (!string.IsNullOrEmpty(directoryPath) && !Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }
                // A bare file name yields an empty directoryPath, so Path.Combine gives just
                // "lcctemp", relative to the working directory.
                exportJob._tmpPath = Path.Combine(directoryPath, tmpName);
            }

            // Any leftover temp folder is deleted recursively so each export starts from an empty
            // one.
            if (Directory.Exists(exportJob._tmpPath))
            {
                Directory.Delete(exportJob._tmpPath, true);
            }
            Directory.CreateDirectory(exportJob._tmpPath);

            // The root matrix is captured here, on the calling thread, because Unity transforms
            // cannot be read from the worker task started below.
            NodeTransform = rootTransform.localToWorldMatrix;

            // An initial 5% progress value is reported synchronously before the worker starts.
            onFocalChanged?.Invoke(0.05f);
            // The returned task is not kept, so this method cannot wait on it.
            Task.Run(exportJob.SaveAsPoly2D);

            return 0;
        }

        #endregion

        #region privete functions
        /// <summary>
        /// Each local corner is transformed on its own; under a rotation the results are the images
        /// of those two points, not an enclosing world box.
        /// </summary>
        public void GetWorldBounds(out Vector3 max, out Vector3 min)
        {
            max = rootTransform.localToWorldMatrix.MultiplyPoint(BoundsMax);
            min = rootTransform.localToWorldMatrix.MultiplyPoint(BoundsMin);
        }

        /// <summary>
        /// One value is written to a different Config field per platform; platforms without a case
        /// leave Config unchanged.
        /// </summary>
        public void SetDistance(float _distance)
        {
            switch (GlobalParam.TargetPlatform)
            {
                case PlatformType.Android: Config.QuarterScale = _distance; break;
                case PlatformType.iOS: Config.TargetFrameRate = _distance; break;
                case PlatformType.AVP: Config.FadeDuration = _distance; break;
                case PlatformType.Mac:
                case PlatformType.PC: Config.FullScalePercent = _distance; break;
                case PlatformType.Quest:
                case PlatformType.Velbebex: Config.LodBias = _distance; break;
            }
        }

        /// <summary>
        /// Each splat owns a 64-byte block in shCoefficients. Fifteen packed uint32 words are read
        /// at byte offsets 0 to 56 within it, and each is unpacked and interpolated between
        /// shcoefMin and shcoefMax. Example: i = 2 reads bytes 128 through 187.
        /// </summary>
        float3[] ReadCoefficients(SplatRenderer node, int i)
        {
            float3 range = nodeManager.AttributeRanges.shcoefMin;
            float3 max = nodeManager.AttributeRanges.shcoefMax;

            return new[] {
                math.lerp(range, max, Utils.UnpackColorBitsD(BitConverter.ToUInt32(node.shCoefficients, 64 * i + 0 * 4))),
                math.lerp(range, max, Utils.UnpackColorBitsD(BitConverter.ToUInt32(node.shCoefficients, 64 * i + 0 * 4 + 4))),
                math.lerp(range, max, Utils.UnpackColorBitsD(BitConverter.ToUInt32(node.shCoefficients, 64 * i + 0 * 4 + 8))),
                math.lerp(range, max, Utils.UnpackColorBitsD(BitConverter.ToUInt32(node.shCoefficients, 64 * i + 0 * 4 + 12))),
                math.lerp(range, max, Utils.UnpackColorBitsD(BitConverter.ToUInt32(node.shCoefficients, 64 * i + 0 * 4 + 16))),
                math.lerp(range, max, Utils.UnpackColorBitsD(BitConverter.ToUInt32(node.shCoefficients, 64 * i + 0 * 4 + 20))),
                math.lerp(range, max, Utils.UnpackColorBitsD(BitConverter.ToUInt32(node.shCoefficients, 64 * i + 0 * 4 + 24))),
                math.lerp(range, max, Utils.UnpackColorBitsD(BitConverter.ToUInt32(node.shCoefficients, 64 * i + 0 * 4 + 28))),
                math.lerp(range, max, Utils.UnpackColorBitsD(BitConverter.ToUInt32(node.shCoefficients, 64 * i + 0 * 4 + 32))),
                math.lerp(range, max, Utils.UnpackColorBitsD(BitConverter.ToUInt32(node.shCoefficients, 64 * i + 0 * 4 + 36))),
                math.lerp(range, max, Utils.UnpackColorBitsD(BitConverter.ToUInt32(node.shCoefficients, 64 * i + 0 * 4 + 40))),
                math.lerp(range, max, Utils.UnpackColorBitsD(BitConverter.ToUInt32(node.shCoefficients, 64 * i + 0 * 4 + 44))),
                math.lerp(range, max, Utils.UnpackColorBitsD(BitConverter.ToUInt32(node.shCoefficients, 64 * i + 0 * 4 + 48))),
                math.lerp(range, max, Utils.UnpackColorBitsD(BitConverter.ToUInt32(node.shCoefficients, 64 * i + 0 * 4 + 52))),
                math.lerp(range, max, Utils.UnpackColorBitsD(BitConverter.ToUInt32(node.shCoefficients, 64 * i + 0 * 4 + 56)))
            };
        }

        /// <summary>
        /// Does nothing on the frustum-disabled path. A level at or above SourceMeta().totalLevel
        /// is clamped to MetaBase().totalLevel - 1, and a negative level becomes 1.
        /// </summary>
        public void SetLod(int _lod)
        {
            if (FrustumDisabled) return;
            if (_lod >= nodeManager.SourceMeta().totalLevel) _lod = nodeManager.MetaBase().totalLevel - 1;
            if (_lod < 0) _lod = 1;
            if (Traversal != null) Traversal.VisitNode(_lod);
        }

        #endregion


        /// <summary>
        /// Uses Traversal.ComputeDistance while traversal is active; otherwise returns a fixed 1.0.
        /// </summary>
        public float GetLoadRatio()
        {
            if (!FrustumDisabled)
                return Traversal.ComputeDistance();
            else
                return 1.0f;
        }

        /// <summary>
        /// A palette must hold exactly 100 entries; a wrong length returns false before the keyword
        /// is touched. A null palette keeps the current colours and only toggles _SEMANTIC.
        /// </summary>
        public bool SetSemantic(bool _enable, Vector4[] _color = null)
        {
            if (_color != null)
            {
                if (_color.Length != 100)
                {
                    Debug.LogError("The length of the Color data should be equal to 100 ");
                    return false;
                }
                Config.PaletteColors = _color;
                RefreshColors();                
            }
            if (_enable)
                Shader.EnableKeyword("_SEMANTIC");
            else
                Shader.DisableKeyword("_SEMANTIC");

            return true;
        }
    }
}
