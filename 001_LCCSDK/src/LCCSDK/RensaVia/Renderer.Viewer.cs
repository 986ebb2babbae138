using System.Collections.Generic;
using UnityEngine;

namespace RensaVia
{
    // The viewer's calls, joined to the Renderer's splat picker, 3D clip and 3D highlight.
    public partial class Renderer
    {
        /// <summary>
        /// Pick the splat a world ray meets first: nearest hit over the nodes that hold data.
        /// </summary>
        public bool Raycast(Ray _rayW, out HitResult _result, float _maxDistance)
        {
            _result = new HitResult(false);
            if (!IsEnabled)
            {
                return false;
            }
            Ray rayL = new Ray(rootTransform.worldToLocalMatrix.MultiplyPoint(_rayW.origin),
                               rootTransform.worldToLocalMatrix.MultiplyVector(_rayW.direction).normalized);
            for (int level = 0; level < nodeManager.PrimaryMeta.totalLevel; level++)
            {
                foreach (SplatRenderer node in nodeManager.GetLevelNodes(level).Values)
                {
                    if (!node.IsRayHit(rayL))
                    {
                        continue;
                    }
                    HitResult hit = node.CollectHitSplats(rayL);
                    if (hit.isHit && hit.dist2Origin <= _maxDistance && (!_result.isHit || hit.dist2Origin < _result.dist2Origin))
                    {
                        _result = hit;
                    }
                }
            }
            if (!_result.isHit)
            {
                return false;
            }
            _result.hitPos = rootTransform.localToWorldMatrix.MultiplyPoint(_result.hitPos);
            return true;
        }

        /// <summary>
        /// Clip to boxes given as world-to-box matrices (the inverse of each box's matrix), at most 128.
        /// </summary>
        public int SetClip(Matrix4x4[] _boxes)
        {
            List<Data3D> clips = new List<Data3D>();
            for (int i = 0; _boxes != null && i < _boxes.Length && i < 128; i++)
            {
                clips.Add(BoxToData3D(_boxes[i]));
            }
            return SetClip(clips);
        }

        /// <summary>
        /// Highlight one box given as a world-to-box matrix.
        /// </summary>
        public int SetHighlight(Matrix4x4 _box)
        {
            return SetHighlight(new List<Data3D> { BoxToData3D(_box) });
        }

        private static Data3D BoxToData3D(Matrix4x4 _invBox)
        {
            return new Data3D { mode = SelectMode.normal, operation = OperationMode.normal, type = ShapeType.box, invMat = _invBox };
        }
    }
}
