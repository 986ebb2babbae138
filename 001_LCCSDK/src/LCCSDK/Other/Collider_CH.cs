/*
 * Keeps collision meshes per object and answers ray, sphere and capsule queries against them.
 * Meshes arrive either directly through AddCollisionData with an object id, or through a
 * background build whose callback files them under object 0. Both paths store the buffer in
 * m_collisionStore under the object and collision id and append the id to that object's list. When
 * the input carries two non-negative cell indices, they also index the buffer by grid cell. Shape
 * queries first check the object's id list, then scan the grid cells covered by the shape's
 * bounds, or test every buffer of the object when no cell has been registered.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RensaVia
{
    public partial class CollisionHandler
    {
        /// <summary>
        /// Set by each constructor call, so Instance returns the most recently constructed handler
        /// and stays null until one is built.
        /// </summary>
        private static CollisionHandler instance;

        /// <summary>
        /// Holds the MeshBuffer objects keyed by the (objectID, collisionID) pair. The same
        /// instance is the lock shared by the add, clear and shape-query methods.
        /// </summary>
        private readonly DualCollectionStore m_collisionStore;
        private readonly MeshBvhQuery m_bvhHandler;
        /// <summary>
        /// Lists each object's collision ids in insertion order. Queries use it both to reject
        /// unknown objects and to drive the per-object loops, and a repeated id is simply appended
        /// again.
        /// </summary>
        private readonly Dictionary<int, List<uint>> m_objectIdToCollisionIDs;
        /// <summary>
        /// Maps a cell key such as "3_7" to a single buffer. Any entry here switches all three
        /// shape queries from per-object scanning to cell lookup.
        /// </summary>
        private readonly Dictionary<string, MeshBuffer> m_collisionIDTocollisionDataDict;
        /// <summary>
        /// Scratch list reused by every raycast to collect and sort candidate buffers.
        /// </summary>
        private readonly List<MeshBuffer> m_collisionList;
        private readonly AudioBatchProcessor m_gridAccelerator;
        /// <summary>
        /// Origin and cell sizes turn world x and y into the integer cell indices used for keys.
        /// </summary>
        private Vector3 m_gridOrigin;
        private Vector3 m_gridMax;
        private float m_gridCellWidth;
        private float m_gridCellHeight;

        /// <summary>
        /// Constructor of the CollisionHandler class
        /// </summary>
        /// <param name="gridOrigin">The origin of the grid</param>
        /// <param name="gridMax">The maximum corner of the grid</param>
        /// <param name="gridCellWidth">The width of a grid cell</param>
        /// <param name="gridCellHeight">The height of a grid cell</param>
        internal CollisionHandler(Vector3 gridOrigin, Vector3 gridMax, float gridCellWidth, float gridCellHeight)
        {
            // Both store callbacks are empty, so events raised by the store have no effect here.
            m_collisionStore = new DualCollectionStore(2147483648u, new Action<object, object, string>(OnPrimaryStoreEvent), 2147483648u, new Action<object, object, string>(OnSecondaryStoreEvent));
            m_bvhHandler = new MeshBvhQuery();
            m_objectIdToCollisionIDs = new Dictionary<int, List<uint>>();
            m_collisionIDTocollisionDataDict = new Dictionary<string, MeshBuffer>();
            m_collisionList = new List<MeshBuffer>();
            m_gridAccelerator = new AudioBatchProcessor(2);

            m_gridOrigin = gridOrigin;
            m_gridMax = gridMax;
            m_gridCellWidth = gridCellWidth;
            m_gridCellHeight = gridCellHeight;

            instance = this;
        }

        internal static CollisionHandler Instance => instance;

        private static void OnPrimaryStoreEvent(object sender, object item, string message)
        {
        }

        private static void OnSecondaryStoreEvent(object sender, object item, string message)
        {
        }

        /// <summary>
        /// Adds collision data to the spatial hash table
        /// </summary>
        /// <param name="collisionDatas">The collision datas</param>
        /// <param name="collisionID">The collision id</param>
        /// <param name="objectID">The object id</param>
        internal void AddCollisionData(MeshData2 collisionDatas, uint collisionID, int objectID)
        {
            // Taking the lock keeps the store, the id lists and the cell map consistent with the
            // shape queries and with OnCollisionDataBuilt, which locks the same object.
            lock (m_collisionStore)
            {
                MeshBuffer data = new MeshBuffer(collisionDatas.Positions, collisionDatas.Indices, collisionDatas.ExtraData, collisionDatas.VertexCount, collisionDatas.AttributeCount) { BoundingVolume = collisionDatas.BoundingVolume };
                // The byte count of ExtraData is passed along, or 0 when ExtraData is null.
                m_collisionStore.MatchIndexPairOnCpuGeneric<MeshBuffer>(objectID, collisionID, data, (uint)(collisionDatas.ExtraData?.Length ?? 0));

                // The list is created on first use, and writing it back is what registers a new
                // object.
                if (!m_objectIdToCollisionIDs.TryGetValue(objectID, out List<uint> collisionIDs))
                {
                    collisionIDs = new List<uint>();
                }
                collisionIDs.Add(collisionID);
                m_objectIdToCollisionIDs[objectID] = collisionIDs;

                // A negative index on either axis keeps the buffer out of the grid. Dictionary.Add
                // throws ArgumentException if the cell is already taken, and by then the store
                // entry and the id have already been recorded.
                if (collisionDatas.UnusedCountA >= 0 && collisionDatas.UnusedCountB >= 0)
                {
                    m_collisionIDTocollisionDataDict.Add(GetKeyFromGridPost(collisionDatas.UnusedCountA, collisionDatas.UnusedCountB), data);
                }
            }
        }

        /// <summary>
        /// Adds collision data to the spatial hash table after it has been built in the background
        /// </summary>
        /// <param name="collisionDatas">The collision datas</param>
        /// <param name="collisionID">The collision id</param>
        internal void AddCollisionData(MeshData2 collisionDatas, uint collisionID)
        {
            // SceneObjectInfo carries the ids through the background build: Slot 0 becomes the
            // object id, Version the collision id, and TargetIndex and SourceIndex the cell x and
            // y. Buffers added this way therefore end up under object 0, which is the object the
            // single-argument raycast overload queries.
            SceneObjectInfo info = new SceneObjectInfo() { Slot = 0, Version = collisionID, SpatialBounds = collisionDatas.BoundingVolume, TargetIndex = collisionDatas.UnusedCountA, SourceIndex = collisionDatas.UnusedCountB };
            m_gridAccelerator.EnqueueSamplesScheduled(collisionDatas.Positions, collisionDatas.Indices, collisionDatas.VertexCount, collisionDatas.AttributeCount, info, new BvhBuildCallback(OnCollisionDataBuilt));
        }

        /// <summary>
        /// Completion callback that repeats the steps of the direct AddCollisionData, under the
        /// same lock, reading the ids from the fields packed into info.
        /// </summary>
        private void OnCollisionDataBuilt(float[] vertices, uint[] indices, byte[] rawData, uint vertexCount, uint indexCount, SceneObjectInfo info)
        {
            lock (m_collisionStore)
            {
                MeshBuffer data = new MeshBuffer(vertices, indices, rawData, vertexCount, indexCount) { BoundingVolume = info.SpatialBounds };
                m_collisionStore.MatchIndexPairOnCpuGeneric<MeshBuffer>(info.Slot, info.Version, data, (uint)rawData.Length);

                if (!m_objectIdToCollisionIDs.TryGetValue(info.Slot, out List<uint> collisionIDs))
                {
                    collisionIDs = new List<uint>();
                }
                collisionIDs.Add(info.Version);
                m_objectIdToCollisionIDs[info.Slot] = collisionIDs;

                // Same cell rule as the direct path: both indices must be non-negative, and a cell
                // that is already used makes Add throw.
                if (info.TargetIndex >= 0 && info.SourceIndex >= 0)
                {
                    m_collisionIDTocollisionDataDict.Add(GetKeyFromGridPost(info.TargetIndex, info.SourceIndex), data);
                }
            }
        }

        /// <summary>
        /// Clears the collision data
        /// </summary>
        internal void ClearCollisionData()
        {
            lock (m_collisionStore)
            {
                // After clearing, every query returns false because no object has an id list, and
                // the grid path stays off until a cell is registered again.
                m_collisionStore.ReleaseBothDisposedTwo();
                m_collisionIDTocollisionDataDict.Clear();
                m_objectIdToCollisionIDs.Clear();
                m_collisionList.Clear();
            }
        }

        /// <summary>
        /// Forwards to the store without taking the lock.
        /// </summary>
        internal void ApplyBothStepTwo()
        {
            m_collisionStore.ApplyBothStepTwo();
        }

        /// <summary>
        /// Queries object 0, the slot that background-built data is filed under.
        /// </summary>
        internal bool TryRaycastLastHit(Ray2 rayInfo, out HitResult result, out Bounds bounds)
        {
            result = default;
            return TryRaycastLastHit(0, rayInfo, out result, out bounds);
        }

        /// <summary>
        /// Performs a raycast against the collision data of an object
        /// </summary>
        /// <returns>
        /// True if the ray hits the object's meshes, false otherwise
        /// </returns>
        internal bool TryRaycastLastHit(int objectID, Ray2 rayInfo, out HitResult result, out Bounds bounds)
        {
            // Both outputs start at their defaults, so every false return leaves a zeroed result
            // and empty bounds.
            result = default;
            bounds = default;

            if (!m_objectIdToCollisionIDs.TryGetValue(objectID, out List<uint> collisionIDs))
            {
                return false;
            }

            m_collisionList.Clear();
            for (int i = 0, length = collisionIDs.Count; i < length; i++)
            {
                uint collisionID = collisionIDs[i];
                MeshBuffer nodeData = m_collisionStore.FetchIndexPairFromCpuAs<MeshBuffer>(objectID, collisionID, true);

                // Broad phase: only buffers whose bounding volume the ray enters are kept. Radius
                // is overwritten with the distance from the ray origin to that entry point, so an
                // origin at (0,0,0) entering at (0,0,5) gives 5.
                if (rayInfo.IntersectBounds23(nodeData.BoundingVolume, out HitResult nearestHitPoint))
                {
                    nodeData.Radius = Vector3.Distance(rayInfo.Origin, nearestHitPoint.hitPos);
                    m_collisionList.Add(nodeData);
                }
            }

            if (m_collisionList.Count > 0)
            {
                // Buffers are tested in order of that entry distance. The returned hit comes from
                // the first buffer in this order whose mesh the ray hits, and the search stops
                // there.
                m_collisionList.Sort((x, y) => x.Radius.CompareTo(y.Radius));
                for (int i = 0; i < m_collisionList.Count; i++)
                {
                    MeshBuffer nodeData = m_collisionList[i];

                    // Narrow phase against the buffer's mesh; bounds reports the volume of the
                    // buffer that produced the hit.
                    if (m_bvhHandler.TryRaycastLastHit(nodeData, rayInfo, out result))
                    {
                        bounds = nodeData.BoundingVolume;
                        result.isHit = true;
                        return true;                       // Exit the loop as we found a hit point
                    }
                }
            }
            // Either no bounding volume was entered or none of the candidate meshes was hit.
            return false;
        }

        /// <summary>
        /// Builds the cell key as "x_y", so (3, -1) gives "3_-1". Insertion and lookup must both
        /// use this format for cells to match.
        /// </summary>
        private string GetKeyFromGridPost(int indexGridX, int indexGridY)
        {
            return string.Format("{0}_{1}", indexGridX, indexGridY);
        }

        /// <summary>
        /// objectID only decides whether the query runs. In the grid path, cells are searched
        /// regardless of which object registered them.
        /// </summary>
        internal bool IsSphereOverlapping(int objectID, Sphere sphere)
        {
            lock (m_collisionStore)
            {
                if (!m_objectIdToCollisionIDs.TryGetValue(objectID, out List<uint> collisionIDList))
                {
                    return false;
                }

                if (m_collisionIDTocollisionDataDict.Count > 0)
                {
                    Bounds bounds = sphere.ToBounds();
                    // Each index is the offset from the origin divided by the cell size, cast to
                    // int. With origin x 0, width 10 and sphere bounds x from 25 to 38, cells 2
                    // and 3 are scanned. The cast truncates toward zero, so an offset of -5 also
                    // maps to cell 0. Only x and y take part, and z is ignored.
                    int indexGridMinX = (int)((bounds.min.x - m_gridOrigin.x) / m_gridCellWidth);
                    int indexGridMaxX = (int)((bounds.max.x - m_gridOrigin.x) / m_gridCellWidth);
                    int indexGridMinY = (int)((bounds.min.y - m_gridOrigin.y) / m_gridCellHeight);
                    int indexGridMaxY = (int)((bounds.max.y - m_gridOrigin.y) / m_gridCellHeight);

                    for (int indexGridX = indexGridMinX; indexGridX <= indexGridMaxX; indexGridX++)
                    {
                        for (int indexGridY = indexGridMinY; indexGridY <= indexGridMaxY; indexGridY++)
                        {
                            string key = GetKeyFromGridPost(indexGridX, indexGridY);
                            // A covered cell with no entry is skipped. The first buffer that
                            // reports an overlap ends the search.
                            if (m_collisionIDTocollisionDataDict.TryGetValue(key, out MeshBuffer meshBuffer) &&
                                m_bvhHandler.IsSphereOverlapping(meshBuffer, sphere))
                            {
                                return true;
                            }
                        }
                    }
                }
                else
                {
                    // Fallback when the grid is empty: tests every buffer registered for the
                    // object, in insertion order.
                    for (int i = 0, length = collisionIDList.Count; i < length; ++i)
                    {
                        uint collisionID = collisionIDList[i];
                        var meshBuffer = m_collisionStore.FetchIndexPairFromCpuAs<MeshBuffer>(objectID, collisionID, true);
                        if (m_bvhHandler.IsSphereOverlapping(meshBuffer, sphere))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Has the same structure as IsSphereOverlapping. It returns the push vector of the first
        /// buffer that reports one, and vectors from several buffers are not combined.
        /// </summary>
        internal bool PushSphereOutOfMesh(int objectID, Sphere sphere, out Vector3 pushVector)
        {
            pushVector = Vector3.zero;
            lock (m_collisionStore)
            {
                if (!m_objectIdToCollisionIDs.TryGetValue(objectID, out List<uint> collisionIDList))
                {
                    return false;
                }

                if (m_collisionIDTocollisionDataDict.Count > 0)
                {
                    Bounds bounds = sphere.ToBounds();
                    int indexGridMinX = (int)((bounds.min.x - m_gridOrigin.x) / m_gridCellWidth);
                    int indexGridMaxX = (int)((bounds.max.x - m_gridOrigin.x) / m_gridCellWidth);
                    int indexGridMinY = (int)((bounds.min.y - m_gridOrigin.y) / m_gridCellHeight);
                    int indexGridMaxY = (int)((bounds.max.y - m_gridOrigin.y) / m_gridCellHeight);

                    for (int indexGridX = indexGridMinX; indexGridX <= indexGridMaxX; indexGridX++)
                    {
                        for (int indexGridY = indexGridMinY; indexGridY <= indexGridMaxY; indexGridY++)
                        {
                            string key = GetKeyFromGridPost(indexGridX, indexGridY);
                            // Each test writes pushVector even when it returns false, so a false
                            // result leaves the value from the last test made, not necessarily
                            // zero.
                            if (m_collisionIDTocollisionDataDict.TryGetValue(key, out MeshBuffer meshBuffer) &&
                                m_bvhHandler.PushSphereOutOfMesh(meshBuffer, sphere, out pushVector))
                            {
                                return true;
                            }
                        }
                    }
                }
                else
                {
                    for (int i = 0, length = collisionIDList.Count; i < length; ++i)
                    {
                        uint collisionID = collisionIDList[i];
                        var meshBuffer = m_collisionStore.FetchIndexPairFromCpuAs<MeshBuffer>(objectID, collisionID, true);
                        if (m_bvhHandler.PushSphereOutOfMesh(meshBuffer, sphere, out pushVector))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        internal bool PushCapsuleOutOfMesh(int objectID, Capsule capsule, out Vector3 pushVector)
        {
            pushVector = Vector3.zero;
            lock (m_collisionStore)
            {
                if (!m_objectIdToCollisionIDs.TryGetValue(objectID, out List<uint> collisionIDList))
                {
                    return false;
                }

                if (m_collisionIDTocollisionDataDict.Count > 0)
                {
                    // The capsule's bounds feed the same cell-range computation as the sphere
                    // queries. Only their x and y extents select cells.
                    Bounds bounds = capsule.GetBoundsEmpty();
                    int indexGridMinX = (int)((bounds.min.x - m_gridOrigin.x) / m_gridCellWidth);
                    int indexGridMaxX = (int)((bounds.max.x - m_gridOrigin.x) / m_gridCellWidth);
                    int indexGridMinY = (int)((bounds.min.y - m_gridOrigin.y) / m_gridCellHeight);
                    int indexGridMaxY = (int)((bounds.max.y - m_gridOrigin.y) / m_gridCellHeight);

                    for (int indexGridX = indexGridMinX; indexGridX <= indexGridMaxX; indexGridX++)
                    {
                        for (int indexGridY = indexGridMinY; indexGridY <= indexGridMaxY; indexGridY++)
                        {
                            string key = GetKeyFromGridPost(indexGridX, indexGridY);
                            if (m_collisionIDTocollisionDataDict.TryGetValue(key, out MeshBuffer meshBuffer) &&
                                m_bvhHandler.PushCapsuleOutOfMesh(meshBuffer, capsule, out pushVector))
                            {
                                return true;
                            }
                        }
                    }
                }
                else
                {
                    for (int i = 0, length = collisionIDList.Count; i < length; ++i)
                    {
                        uint collisionID = collisionIDList[i];
                        var meshBuffer = m_collisionStore.FetchIndexPairFromCpuAs<MeshBuffer>(objectID, collisionID, true);
                        // The object's buffers are tested in insertion order, and the first push
                        // that is found is returned.
                        if (m_bvhHandler.PushCapsuleOutOfMesh(meshBuffer, capsule, out pushVector))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }
    }
}
