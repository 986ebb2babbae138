using System;
using System.Collections.Generic;
using UnityEngine;

namespace RensaVia
{
    // The state the Renderer's export, save and sort tasks carry to their worker threads.
    public partial class Renderer
    {
        // Environment sort: distance (mm) of each environment splat to the camera, in the scan's space
        private sealed class DistanceSortState
        {
            internal Renderer owner;
            internal Vector3 _camPosL;
            internal uint[] _sortIndex;
            internal uint[] _sortDistance;

            internal void ComputeSortKey(int i)
            {
                byte[] data = owner.nodeManager.CurrentNode.rawSplatData;
                Vector3 position = new Vector3(BitConverter.ToSingle(data, i * 32), BitConverter.ToSingle(data, i * 32 + 4), BitConverter.ToSingle(data, i * 32 + 8));
                _sortIndex[i] = (uint)i;
                _sortDistance[i] = (uint)Math.Round((position - _camPosL).magnitude * 1000.0);
            }
        }

        // Export as PLY: the level-0 splats to the save path
        private sealed class ExportContext
        {
            internal Renderer owner;
            internal string _savePath;

            internal void SaveToPath()
            {
                owner.ExportCloud(_savePath);
            }
        }

        // Export as LCC: the scan's folder copied to the save path
        private sealed class CopyPathState
        {
            internal ExportContext saveState;
            internal string _sourcePath;

            internal void CopyToSavePath()
            {
                saveState.owner.CopyAndNotify(_sourcePath, saveState._savePath);
            }
        }

        // Save the splats selected by 3D clip shapes
        private sealed class Data3DSaveState
        {
            internal Renderer owner;
            internal List<Data3D> Clips;
            internal string _tmpPath;
            internal string _savePath;
            internal DestFileType _fileType;

            internal void SaveAs3D()
            {
                owner.ExportPointCloud(null, Clips, null, _savePath, _tmpPath, _fileType, ExportKind.Data3D);
            }
        }

        // Save the splats selected by 2D polygons
        private sealed class ExportJob
        {
            internal Renderer owner;
            internal SelectionState[] _Polys;
            internal string _tmpPath;
            internal string _savePath;
            internal DestFileType _fileType;

            internal void SaveAsPoly2D()
            {
                owner.ExportPointCloud(_Polys, null, null, _savePath, _tmpPath, _fileType, ExportKind.Data2D);
            }
        }

        // One level save: the selection shared by its node tasks
        private sealed class SaveContext
        {
            internal Renderer owner;
            internal SelectionState[] _2Ds;
            internal List<Data3D> _3Ds;
            internal EditRequest[] _Mix;
            internal ExportKind _saveType;
        }

        // The splats of one node that the selection keeps
        private sealed class NodeSaveTask
        {
            internal SaveContext saveRequest;
            internal SplatRenderer _node;

            internal SpatialCell RunSave()
            {
                return saveRequest.owner.BuildNodeResult(_node, saveRequest._2Ds, saveRequest._3Ds, saveRequest._Mix, saveRequest._saveType);
            }
        }

        // Memory trimming: least recently sorted nodes first
        private sealed class ComparerCache
        {
            internal static readonly ComparerCache ItemComparer = new ComparerCache();
            internal static Comparison<SplatRenderer> SortComparison;

            internal int CompareNodeKeysCached(SplatRenderer x, SplatRenderer y)
            {
                return x.lastSortTicks.CompareTo(y.lastSortTicks);
            }
        }
    }
}
