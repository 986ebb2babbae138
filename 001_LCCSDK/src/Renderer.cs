/*
 * Casts a world-space ray against the renderer's collision data and returns the hit in world
 * space, and declares a plain record for one node of a bounding hierarchy. RaycastMesh moves the
 * ray into the root transform's local space. It collects the nodes on every level that the ray
 * crosses and orders them by distance to the camera. It then passes the local ray to the collider
 * set and maps any hit back to world space.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Unity.Mathematics;
using UnityEngine.Rendering;
using UnityEngine.Experimental.Rendering;

namespace RensaVia
{
    public partial class Renderer
    {
        public bool RaycastMesh(Ray _rayW, out HitResult _result, out Bounds _hitBounds, float _disatnce = 70.0f)
        {
            float dx1 = 0, dy1 = 0, dis1 = 0;
            float dx2 = 0, dy2 = 0, dis2 = 0;
            Vector3 _camL = Vector3.zero;
            Ray _rayL = new Ray();
            _result = new HitResult(false);
            _hitBounds = new Bounds();
            // With no colliders loaded, it returns false and leaves the result empty.
            if (!this.nodeManager.HasColliders)
            {
                return false;
            }
            // The origin goes through MultiplyPoint so the translation applies, and the direction
            // goes through MultiplyVector so only rotation and scale apply.
            _rayL.origin = this.rootTransform.worldToLocalMatrix.MultiplyPoint(_rayW.origin);
            _rayL.direction = this.rootTransform.worldToLocalMatrix.MultiplyVector(_rayW.direction);
            List<SplatRenderer> nodeList = new List<SplatRenderer>();
            List<uint> _sortIndex;
            for (int level = 0; level < this.nodeManager.PrimaryMeta.totalLevel; level++)
            {
                foreach (var item in this.nodeManager.GetLevelNodes(level).Values)
                {
                    if (item.IsRayHit(_rayL))
                    {
                        nodeList.Add(item);
                    }
                }
            }
            _camL = this.rootTransform.worldToLocalMatrix.MultiplyPoint(ActiveCamera.transform.position);
            // Squared distance is measured in local x and y only, so z is ignored. For a camera at
            // (0,0,5), centers (3,4,0) and (1,0,9) give 25 and 1, so the second sorts first. Equal
            // distances compare as 0.
            nodeList.Sort(
                (SplatRenderer x, SplatRenderer y) =>
                {
                    dx1 = _camL.x - x.center.x;
                    dy1 = _camL.y - x.center.y;
                    dis1 = dx1 * dx1 + dy1 * dy1;

                    dx2 = _camL.x - y.center.x;
                    dy2 = _camL.y - y.center.y;
                    dis2 = dx2 * dx2 + dy2 * dy2;

                    int v = 0;
                    if ((dis1 - dis2) > 0.0f)
                    {
                        v = 1;
                    }
                    else if ((dis1 - dis2) < 0.0f)
                    {
                        v = -1;
                    }
                    return v;
                }
            );
            _sortIndex = new List<uint>();
            foreach (var item in nodeList)
            {
                _sortIndex.Add(item.instanceId);
            }
            bool bb = this.Colliders.RayHitTertiary(_rayL, _disatnce, out _result, out _hitBounds);
            if (bb)
            {
                // This distance is taken before hitPos is converted, so it is in local units
                // whenever the root is scaled.
                _result.dist2Origin = Vector3.Distance(_rayL.origin, _result.hitPos);
                _result.hitPos = this.rootTransform.localToWorldMatrix.MultiplyPoint(_result.hitPos);
                _result.normal = this.rootTransform.localToWorldMatrix.MultiplyVector(_result.normal);
            }
            nodeList.Clear();
            nodeList = null;
            _sortIndex.Clear();
            _sortIndex = null;
            return bb;
        }
    }
}

partial class BoundingNode
{
    internal int Offset;
    internal int Length;
    internal bool IsLeaf;
    internal BoundingNode Left;
    internal BoundingNode Right;
    internal int Level;
    /// <summary>
    /// Each node gets its own six-float array at construction.
    /// </summary>
    internal float[] Bounds = new float[6];
}
