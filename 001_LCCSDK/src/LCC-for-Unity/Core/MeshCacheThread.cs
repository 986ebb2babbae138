/*
 * Runs one background thread that, each time a new key is requested, collects path nodes from the
 * renderer's node set, keeps those within mMaxDis of renderCenter, orders them nearest first by
 * squared distance in x and y, and then loads collision data and builds collision for each
 * matching child in mCacheHandle that is not yet ready. A StartWorker method creates the queues
 * and starts the thread with one of the loop variants, which differ in node source, sort helper,
 * checkout variant and pause between tiles. A StopWorker method signals and joins the thread, then
 * drops the queues. RequestKey methods wake the thread through an AutoResetEvent, but only while
 * mLoadingEnabled is set and only when the key differs from the last one. mCancelRead, mRunning,
 * renderCenter and the queues are shared between the calling thread and the worker without locks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using Unity.Mathematics;

namespace RensaVia
{
    /// <summary>
    /// One instance drives at most one worker thread at a time, held in mThread. The thread is
    /// created only by a StartWorker call that finds mThread null, and mThread is cleared only by a
    /// StopWorker call after Join returns.
    /// </summary>
    public class MeshCacheThread
    {
        /// <summary>
        /// Gate checked by every RequestKey method. While it is false, requests are dropped without
        /// waking the thread and without recording the key. It defaults to false, so after
        /// construction no request gets through until a StartWorker variant sets it to true or an
        /// EnableLoading method runs.
        /// </summary>
        bool mLoadingEnabled;
        /// <summary>
        /// Auto-reset event: one Set releases one WaitOne and then resets. Several requests made
        /// while a pass is running therefore collapse into at most one further pass.
        /// </summary>
        AutoResetEvent mEvent;
        Thread mThread;
        DataLoader mDataLoader;
        Renderer renderer;
        CollisionHandler collision;
        ColliderConfig mCacheHandle;
        /// <summary>
        /// Radius for the node filter, in the same units as PathNode.center. It is set once in the
        /// constructor and not changed afterwards.
        /// </summary>
        float mMaxDis;
        /// <summary>
        /// Point that nodes are filtered and sorted against. Only RequestKey14 writes it; other
        /// request methods reuse whatever value was set last, which is the zero vector until then.
        /// </summary>
        Vector3 renderCenter;
        /// <summary>
        /// Passed to every node query on renderer.Nodes. It is not written anywhere in this class.
        /// </summary>
        int mCacheId;
        /// <summary>
        /// The queue the worker walks during a pass. It takes over the freshly built queue from
        /// listB at the swap.
        /// </summary>
        Queue<PathNode> listA;
        /// <summary>
        /// The queue the OutOfViewTiles methods clear and refill before each pass.
        /// </summary>
        Queue<PathNode> listB;
        /// <summary>
        /// Holds a reference only during the three-way swap in the worker loops.
        /// </summary>
        Queue<PathNode> listC;
        /// <summary>
        /// Scratch list used by the sort helpers, because a Queue cannot be sorted in place.
        /// </summary>
        List<PathNode> tiles;
        /// <summary>
        /// Written by request and stop methods on the calling thread, and read by the worker before
        /// each tile. A loop that sees it true abandons the rest of its current pass, leaving the
        /// remaining tiles to the next wake.
        /// </summary>
        bool mCancelRead;
        /// <summary>
        /// Loop condition for the worker. StopWorker sets it false before waking the thread, so the
        /// woken loop returns instead of starting another pass.
        /// </summary>
        bool mRunning = true;
        /// <summary>
        /// Last key accepted by a RequestKey method; a request is acted on only when its key
        /// differs from this one. The starting value equals int.MaxValue, so the first request with
        /// any other key wakes the thread.
        /// </summary>
        uint mRequestedKey = 2147483647u;

        /// <summary>
        /// Only stores references and picks the radius. No thread or queue exists until a
        /// StartWorker method runs, so the loops and node collectors must not be reached before
        /// then.
        /// </summary>
        internal MeshCacheThread(DataLoader dataLoader, ColliderConfig cacheHandle, Renderer InRenderer, CollisionHandler collisionHandler)
        {
            mDataLoader = dataLoader;
            mCacheHandle = cacheHandle;
            // The radius depends on GlobalParam.IsTelemetryEnabled: 100 when it is set, 150
            // otherwise. For example, a node 120 away is kept only when telemetry is off.
            if (GlobalParam.IsTelemetryEnabled)
            {
                mMaxDis = 100f;
            }
            else
            {
                mMaxDis = 150f;
            }
            // Created unsignaled, so the worker blocks on its first WaitOne until a request or a
            // stop.
            mEvent = new AutoResetEvent(false);
            renderer = InRenderer;
            collision = collisionHandler;
        }

        /// <summary>
        /// Loop run by StartWorker01 and StartWorker18. Each pass waits for a signal and exits if
        /// stopped. It then rebuilds listB from nearby leaf nodes, swaps that queue into listA, and
        /// checks out tiles one at a time with a 74 ms pause after each.
        /// </summary>
        void MeshCacheThreadFunc01()
        {
            while (mRunning)
            {
                // The thread blocks here between passes. Both RequestKey and StopWorker set the
                // event.
                mEvent.WaitOne();
                // Checked again after waking, because StopWorker sets mRunning false and then sets
                // the event. Without this check the stop signal would trigger one more full
                // refresh and walk before the loop condition is tested.
                if (!mRunning)
                {
                    return;
                }

                // Leaves listB holding nearby leaf nodes, sorted nearest first.
                OutOfViewTiles1();

                // Three-step swap: afterwards listA holds the freshly built queue and listB holds
                // the previous one, which the next refresh clears. Example: if listA held [p, q]
                // and the refresh put [r, s, t] into listB, this pass walks r, s, t, and listB now
                // holds [p, q].
                listC = listA;

                listA = listB;

                listB = listC;

                // Reset before the walk so that a cancel raised during an earlier pass does not
                // end this one at once. A request arriving after this point can still stop it.
                mCancelRead = false;
                foreach (var tile in listA)
                {
                    // Checked before each tile, so a cancel takes effect at most one checkout plus
                    // one pause later.
                    if (mCancelRead)
                    {
                        mCancelRead = false;
                        break;
                    }
                    CheckoutMesh1(tile);
                    // The pause spreads the load over time. A pass over n tiles takes at least n ×
                    // 74 ms, for example 740 ms for 10 tiles.
                    Thread.Sleep(74);
                }

            }
        }

        /// <summary>
        /// Loop run by StartWorker02 and StartWorker17. It takes cached nodes through
        /// SortOffViewTile2, checks out each tile with CheckoutMesh2, and pauses 20 ms per tile.
        /// </summary>
        void MeshCacheThreadFunc02()
        {
            while (mRunning)
            {
                mEvent.WaitOne();
                if (!mRunning)
                {
                    return;
                }

                OutOfViewTiles2();

                listC = listA;

                listA = listB;

                listB = listC;

                mCancelRead = false;
                foreach (var tile in listA)
                {
                    if (mCancelRead)
                    {
                        mCancelRead = false;
                        break;
                    }
                    CheckoutMesh2(tile);
                    Thread.Sleep(20);
                }

            }
        }

        /// <summary>
        /// Loop run by StartWorker03. It collects the same cached nodes as Func02 but checks them
        /// out with CheckoutMesh3 and pauses 29 ms per tile.
        /// </summary>
        void MeshCacheThreadFunc03()
        {
            while (mRunning)
            {
                mEvent.WaitOne();
                if (!mRunning)
                {
                    return;
                }

                OutOfViewTiles2();

                listC = listA;

                listA = listB;

                listB = listC;

                mCancelRead = false;
                foreach (var tile in listA)
                {
                    if (mCancelRead)
                    {
                        mCancelRead = false;
                        break;
                    }
                    CheckoutMesh3(tile);
                    Thread.Sleep(29);
                }

            }
        }

        /// <summary>
        /// Loop run by StartWorker04, 08, 09 and 10. It takes cached nodes sorted by
        /// SortOffViewTile3, checks out with CheckoutMesh4, and pauses 100 ms per tile.
        /// </summary>
        void MeshCacheThreadFunc04()
        {
            while (mRunning)
            {
                mEvent.WaitOne();
                if (!mRunning)
                {
                    return;
                }

                OutOfViewTiles3();

                listC = listA;

                listA = listB;

                listB = listC;

                mCancelRead = false;
                foreach (var tile in listA)
                {
                    if (mCancelRead)
                    {
                        mCancelRead = false;
                        break;
                    }
                    CheckoutMesh4(tile);
                    Thread.Sleep(100);
                }

            }
        }

        /// <summary>
        /// Loop run by StartWorker05, 06 and 16. It takes visible nodes through OutOfViewTiles4,
        /// checks out with CheckoutMesh5, and pauses only 7 ms per tile.
        /// </summary>
        void MeshCacheThreadFunc05()
        {
            while (mRunning)
            {
                mEvent.WaitOne();
                if (!mRunning)
                {
                    return;
                }

                OutOfViewTiles4();

                listC = listA;

                listA = listB;

                listB = listC;

                mCancelRead = false;
                foreach (var tile in listA)
                {
                    if (mCancelRead)
                    {
                        mCancelRead = true;
                        break;
                    }
                    CheckoutMesh5(tile);
                    Thread.Sleep(7);
                }

            }
        }

        /// <summary>
        /// Loop run by StartWorker07 and StartWorker20. It takes visible nodes sorted by
        /// SortOffViewTile4, checks out with CheckoutMesh5, and pauses 33 ms per tile.
        /// </summary>
        void MeshCacheThreadFunc06()
        {
            while (mRunning)
            {
                mEvent.WaitOne();
                if (!mRunning)
                {
                    return;
                }

                OutOfViewTiles5();

                listC = listA;

                listA = listB;

                listB = listC;

                mCancelRead = false;
                foreach (var tile in listA)
                {
                    if (mCancelRead)
                    {
                        mCancelRead = true;
                        break;
                    }
                    CheckoutMesh5(tile);
                    Thread.Sleep(33);
                }

            }
        }

        /// <summary>
        /// Loop run by StartWorker11 through StartWorker14. It takes cached nodes through
        /// OutOfViewTiles3, checks out with CheckoutMesh6, and pauses 13 ms per tile.
        /// </summary>
        void MeshCacheThreadFunc07()
        {
            while (mRunning)
            {
                mEvent.WaitOne();
                if (!mRunning)
                {
                    return;
                }

                OutOfViewTiles3();

                listC = listA;

                listA = listB;

                listB = listC;

                mCancelRead = false;
                foreach (var tile in listA)
                {
                    if (mCancelRead)
                    {
                        mCancelRead = false;
                        break;
                    }
                    CheckoutMesh6(tile);
                    Thread.Sleep(13);
                }

            }
        }

        /// <summary>
        /// Loop run by StartWorker15. It takes cached nodes through OutOfViewTiles2, checks out
        /// with CheckoutMesh5, and pauses 107 ms per tile.
        /// </summary>
        void MeshCacheThreadFunc08()
        {
            while (mRunning)
            {
                mEvent.WaitOne();
                if (!mRunning)
                {
                    return;
                }

                OutOfViewTiles2();

                listC = listA;

                listA = listB;

                listB = listC;

                mCancelRead = false;
                foreach (var tile in listA)
                {
                    if (mCancelRead)
                    {
                        mCancelRead = false;
                        break;
                    }
                    CheckoutMesh5(tile);
                    Thread.Sleep(107);
                }

            }
        }

        /// <summary>
        /// Loop run by StartWorker19 and StartWorker22. It takes visible nodes sorted by
        /// SortOffViewTile3, checks out with CheckoutMesh4, and pauses 122 ms per tile, which makes
        /// it the slowest pacing here.
        /// </summary>
        void MeshCacheThreadFunc09()
        {
            while (mRunning)
            {
                mEvent.WaitOne();
                if (!mRunning)
                {
                    return;
                }

                OutOfViewTiles6();

                listC = listA;

                listA = listB;

                listB = listC;

                mCancelRead = false;
                foreach (var tile in listA)
                {
                    if (mCancelRead)
                    {
                        mCancelRead = false;
                        break;
                    }
                    CheckoutMesh4(tile);
                    Thread.Sleep(122);
                }

            }
        }

        /// <summary>
        /// Loop run by StartWorker21. It takes leaf nodes through OutOfViewTiles7, checks out with
        /// CheckoutMesh7, and pauses 49 ms per tile.
        /// </summary>
        void MeshCacheThreadFunc10()
        {
            while (mRunning)
            {
                mEvent.WaitOne();
                if (!mRunning)
                {
                    return;
                }

                OutOfViewTiles7();

                listC = listA;

                listA = listB;

                listB = listC;

                mCancelRead = false;
                foreach (var tile in listA)
                {
                    if (mCancelRead)
                    {
                        mCancelRead = true;
                        break;
                    }
                    CheckoutMesh7(tile);
                    Thread.Sleep(49);
                }

            }
        }

        /// <summary>
        /// Builds the candidate queue from leaf nodes: it clears listB, keeps every node whose
        /// three-axis distance to renderCenter is at most mMaxDis, then sorts. The filter uses all
        /// three axes, but the sort compares only x and y.
        /// </summary>
        void OutOfViewTiles1()
        {
            Dictionary<uint, PathNode> a = renderer.Nodes.GetLeafNodes(mCacheId);

            // Clearing first matters, because after the swap listB holds the queue walked in the
            // previous pass.
            listB.Clear();

            foreach (var pair in a)
            {
                // The negated comparison keeps nodes lying exactly on the radius. With mMaxDis at
                // 150, a node 150 away is kept and one 150.01 away is dropped.
                if (!(Vector3.Distance(pair.Value.center, renderCenter) > mMaxDis))
                {
                    listB.Enqueue(pair.Value);
                }

            }
            SortOffViewTile1();
        }

        /// <summary>
        /// Same filter as OutOfViewTiles1, but over the cached node set, followed by
        /// SortOffViewTile2. It is used by Func02 and Func08.
        /// </summary>
        void OutOfViewTiles2()
        {
            Dictionary<uint, PathNode> a = renderer.Nodes.GetCachedNodes(mCacheId);

            listB.Clear();

            foreach (var pair in a)
            {
                if (!(Vector3.Distance(pair.Value.center, renderCenter) > mMaxDis))
                {
                    listB.Enqueue(pair.Value);
                }

            }
            SortOffViewTile2();
        }

        /// <summary>
        /// Filters the cached node set within mMaxDis and sorts with SortOffViewTile3. It is used
        /// by Func04 and Func07.
        /// </summary>
        void OutOfViewTiles3()
        {
            Dictionary<uint, PathNode> a = renderer.Nodes.GetCachedNodes(mCacheId);

            listB.Clear();

            foreach (var pair in a)
            {
                if (!(Vector3.Distance(pair.Value.center, renderCenter) > mMaxDis))
                {
                    listB.Enqueue(pair.Value);
                }

            }
            SortOffViewTile3();
        }

        /// <summary>
        /// Filters the visible node set within mMaxDis and sorts with SortOffViewTile1. It is used
        /// by Func05.
        /// </summary>
        void OutOfViewTiles4()
        {
            Dictionary<uint, PathNode> a = renderer.Nodes.GetVisibleNodes(mCacheId);

            listB.Clear();

            foreach (var pair in a)
            {
                if (!(Vector3.Distance(pair.Value.center, renderCenter) > mMaxDis))
                {
                    listB.Enqueue(pair.Value);
                }

            }
            SortOffViewTile1();
        }

        /// <summary>
        /// Filters the visible node set and sorts with SortOffViewTile4. It is used by Func06.
        /// </summary>
        void OutOfViewTiles5()
        {
            Dictionary<uint, PathNode> a = renderer.Nodes.GetVisibleNodes(mCacheId);

            listB.Clear();

            foreach (var pair in a)
            {
                if (!(Vector3.Distance(pair.Value.center, renderCenter) > mMaxDis))
                {
                    listB.Enqueue(pair.Value);
                }

            }
            SortOffViewTile4();
        }

        /// <summary>
        /// Filters the visible node set and sorts with SortOffViewTile3. It is used by Func09.
        /// </summary>
        void OutOfViewTiles6()
        {
            Dictionary<uint, PathNode> a = renderer.Nodes.GetVisibleNodes(mCacheId);

            listB.Clear();

            foreach (var pair in a)
            {
                if (!(Vector3.Distance(pair.Value.center, renderCenter) > mMaxDis))
                {
                    listB.Enqueue(pair.Value);
                }

            }
            SortOffViewTile3();
        }

        /// <summary>
        /// Filters the leaf node set like OutOfViewTiles1 but sorts with SortOffViewTile2. It is
        /// used by Func10.
        /// </summary>
        void OutOfViewTiles7()
        {
            Dictionary<uint, PathNode> a = renderer.Nodes.GetLeafNodes(mCacheId);

            listB.Clear();

            foreach (var pair in a)
            {
                if (!(Vector3.Distance(pair.Value.center, renderCenter) > mMaxDis))
                {
                    listB.Enqueue(pair.Value);
                }

            }
            SortOffViewTile2();
        }

        /// <summary>
        /// Copies listB into tiles, sorts ascending by squared planar distance to renderCenter, and
        /// re-enqueues the nodes in that order, so listB dequeues nearest first. Example with
        /// renderCenter at the origin: centers (3,4,9) with squared distance 25 and (1,1,0) with 2
        /// come out as (1,1,0) and then (3,4,9); z plays no part.
        /// </summary>
        void SortOffViewTile1()
        {
            DistanceComparer compare = new DistanceComparer();
            // Owner must be set before Sort, since Compare reads renderCenter through it on every
            // comparison.
            compare.Owner = this;
            // tiles is reused across passes, so it is emptied before listB is copied in.
            tiles.Clear();
            foreach (var iter in listB)
            {
                tiles.Add(iter);
            }

            tiles.Sort(compare.Compare);
            // listB is emptied only after the copy, then refilled from the sorted list in order.
            listB.Clear();
            foreach (var iter in tiles)
            {
                listB.Enqueue(iter);
            }
        }

        /// <summary>
        /// Same copy, sort and refill as SortOffViewTile1. It is reached from OutOfViewTiles2 and
        /// OutOfViewTiles7.
        /// </summary>
        void SortOffViewTile2()
        {
            DistanceComparer compare = new DistanceComparer();
            compare.Owner = this;
            tiles.Clear();
            foreach (var iter in listB)
            {
                tiles.Add(iter);
            }

            tiles.Sort(compare.Compare);
            listB.Clear();
            foreach (var iter in tiles)
            {
                listB.Enqueue(iter);
            }
        }

        /// <summary>
        /// Same copy, sort and refill. It is reached from OutOfViewTiles3 and OutOfViewTiles6.
        /// </summary>
        void SortOffViewTile3()
        {
            DistanceComparer compare = new DistanceComparer();
            compare.Owner = this;
            tiles.Clear();
            foreach (var iter in listB)
            {
                tiles.Add(iter);
            }

            tiles.Sort(compare.Compare);
            listB.Clear();
            foreach (var iter in tiles)
            {
                listB.Enqueue(iter);
            }
        }

        /// <summary>
        /// Same copy, sort and refill. It is reached only from OutOfViewTiles5.
        /// </summary>
        void SortOffViewTile4()
        {
            DistanceComparer compare = new DistanceComparer();
            compare.Owner = this;
            tiles.Clear();
            foreach (var iter in listB)
            {
                tiles.Add(iter);
            }

            tiles.Sort(compare.Compare);
            listB.Clear();
            foreach (var iter in tiles)
            {
                listB.Enqueue(iter);
            }
        }

        /// <summary>
        /// Looks up the node's instanceId in mCacheHandle.children. Nodes with no entry, and
        /// entries already IsReady, are skipped, so repeat passes over the same area do no work for
        /// finished tiles. Otherwise it loads shifted collision cell data for the child and then
        /// builds collision for it.
        /// </summary>
        void CheckoutMesh1(PathNode tileI)
        {
            if (mCacheHandle.children.TryGetValue(tileI.instanceId, out var ptileI))
            {
                if (!ptileI.IsReady)
                {
                    mDataLoader.LoadCellCollisionShifted(ptileI);
                    // Example: ChunkIndex 1 takes BuildLayerCollision1 with 1 as the third
                    // argument, while ChunkIndex 0 takes the two-argument BuildCollision.
                    if (mCacheHandle.ChunkIndex > 0)
                    {
                        collision.BuildLayerCollision1(ptileI, tileI.instanceId, 1);
                    }
                    else
                    {
                        collision.BuildCollision(ptileI, tileI.instanceId);
                    }
                }
            }
        }

        /// <summary>
        /// Same lookup and ready check as CheckoutMesh1, also with the shifted loader, but the
        /// branch threshold is 1 rather than 0. Example: ChunkIndex 1 goes to BuildCollision2, and
        /// ChunkIndex 2 goes to BuildLayerCollision2 with 0.
        /// </summary>
        void CheckoutMesh2(PathNode tileI)
        {
            if (mCacheHandle.children.TryGetValue(tileI.instanceId, out var ptileI))
            {
                if (!ptileI.IsReady)
                {
                    mDataLoader.LoadCellCollisionShifted(ptileI);
                    if (mCacheHandle.ChunkIndex > 1)
                    {
                        collision.BuildLayerCollision2(ptileI, tileI.instanceId, 0);
                    }
                    else
                    {
                        collision.BuildCollision2(ptileI, tileI.instanceId);
                    }
                }
            }
        }

        /// <summary>
        /// Same lookup and ready check, but it uses LoadCellCollision instead of the shifted
        /// loader. ChunkIndex above 0 goes to BuildLayerCollision3 with 1; otherwise it uses the
        /// two-argument BuildCollision.
        /// </summary>
        void CheckoutMesh3(PathNode tileI)
        {
            if (mCacheHandle.children.TryGetValue(tileI.instanceId, out var ptileI))
            {
                if (!ptileI.IsReady)
                {
                    mDataLoader.LoadCellCollision(ptileI);
                    if (mCacheHandle.ChunkIndex > 0)
                    {
                        collision.BuildLayerCollision3(ptileI, tileI.instanceId, 1);
                    }
                    else
                    {
                        collision.BuildCollision(ptileI, tileI.instanceId);
                    }
                }
            }
        }

        /// <summary>
        /// Uses LoadCellCollisionAlt. ChunkIndex above 1 calls the three-argument BuildCollision
        /// with 0; otherwise it calls the two-argument overload, so ChunkIndex 0 and 1 both take
        /// the second path.
        /// </summary>
        void CheckoutMesh4(PathNode tileI)
        {
            if (mCacheHandle.children.TryGetValue(tileI.instanceId, out var ptileI))
            {
                if (!ptileI.IsReady)
                {
                    mDataLoader.LoadCellCollisionAlt(ptileI);
                    if (mCacheHandle.ChunkIndex > 1)
                    {
                        collision.BuildCollision(ptileI, tileI.instanceId, 0);
                    }
                    else
                    {
                        collision.BuildCollision(ptileI, tileI.instanceId);
                    }
                }
            }
        }

        /// <summary>
        /// Shared by Func05, Func06 and Func08. It loads through LoadCellCollisionAlt, then builds
        /// with BuildLayerCollision2 and 1 when ChunkIndex is positive, or with BuildCollision3
        /// otherwise.
        /// </summary>
        void CheckoutMesh5(PathNode tileI)
        {
            if (mCacheHandle.children.TryGetValue(tileI.instanceId, out var ptileI))
            {
                if (!ptileI.IsReady)
                {
                    mDataLoader.LoadCellCollisionAlt(ptileI);
                    if (mCacheHandle.ChunkIndex > 0)
                    {
                        collision.BuildLayerCollision2(ptileI, tileI.instanceId, 1);
                    }
                    else
                    {
                        collision.BuildCollision3(ptileI, tileI.instanceId);
                    }
                }
            }
        }

        /// <summary>
        /// Loads through LoadCellCollision, then builds with BuildLayerCollision4 and 1 when
        /// ChunkIndex is positive, or with BuildCollision2 otherwise.
        /// </summary>
        void CheckoutMesh6(PathNode tileI)
        {
            if (mCacheHandle.children.TryGetValue(tileI.instanceId, out var ptileI))
            {
                if (!ptileI.IsReady)
                {
                    mDataLoader.LoadCellCollision(ptileI);
                    if (mCacheHandle.ChunkIndex > 0)
                    {
                        collision.BuildLayerCollision4(ptileI, tileI.instanceId, 1);
                    }
                    else
                    {
                        collision.BuildCollision2(ptileI, tileI.instanceId);
                    }
                }
            }
        }

        /// <summary>
        /// Loads through LoadCellCollision, then builds with BuildLayerCollision2 and 0 when
        /// ChunkIndex is positive, or with BuildCollision4 otherwise.
        /// </summary>
        void CheckoutMesh7(PathNode tileI)
        {
            if (mCacheHandle.children.TryGetValue(tileI.instanceId, out var ptileI))
            {
                if (!ptileI.IsReady)
                {
                    mDataLoader.LoadCellCollision(ptileI);
                    if (mCacheHandle.ChunkIndex > 0)
                    {
                        collision.BuildLayerCollision2(ptileI, tileI.instanceId, 0);
                    }
                    else
                    {
                        collision.BuildCollision4(ptileI, tileI.instanceId);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the queues and scratch list on every call, but starts a thread only when none
        /// exists, so a second start keeps the loop variant chosen first. This one runs Func01 and
        /// leaves loading disabled, so requests are ignored until an EnableLoading call.
        /// </summary>
        internal void StartWorker01()
        {
            listA = new Queue<PathNode>();
            listB = new Queue<PathNode>();
            tiles = new List<PathNode>();
            if (mThread == null)
            {
                mThread = new Thread(MeshCacheThreadFunc01);
                // Set before Start so that the loop condition is true on its first test, even
                // after an earlier StopWorker cleared it.
                mRunning = true;
                mThread.Start();
            }

            // Written after the thread starts. With false here, every RequestKey returns early.
            mLoadingEnabled = false;
        }

        /// <summary>
        /// Runs Func02 and enables loading at once, so the next request with a new key wakes the
        /// thread.
        /// </summary>
        internal void StartWorker02()
        {
            listA = new Queue<PathNode>();
            listB = new Queue<PathNode>();
            tiles = new List<PathNode>();
            if (mThread == null)
            {
                mThread = new Thread(MeshCacheThreadFunc02);
                mRunning = true;
                mThread.Start();
            }

            mLoadingEnabled = true;
        }

        /// <summary>
        /// Runs Func03 with loading left disabled.
        /// </summary>
        internal void StartWorker03()
        {
            listA = new Queue<PathNode>();
            listB = new Queue<PathNode>();
            tiles = new List<PathNode>();
            if (mThread == null)
            {
                mThread = new Thread(MeshCacheThreadFunc03);
                mRunning = true;
                mThread.Start();
            }

            mLoadingEnabled = false;
        }

        /// <summary>
        /// Runs Func04 with loading enabled.
        /// </summary>
        internal void StartWorker04()
        {
            listA = new Queue<PathNode>();
            listB = new Queue<PathNode>();
            tiles = new List<PathNode>();
            if (mThread == null)
            {
                mThread = new Thread(MeshCacheThreadFunc04);
                mRunning = true;
                mThread.Start();
            }

            mLoadingEnabled = true;
        }

        /// <summary>
        /// Runs Func05 with loading enabled.
        /// </summary>
        internal void StartWorker05()
        {
            listA = new Queue<PathNode>();
            listB = new Queue<PathNode>();
            tiles = new List<PathNode>();
            if (mThread == null)
            {
                mThread = new Thread(MeshCacheThreadFunc05);
                mRunning = true;
                mThread.Start();
            }

            mLoadingEnabled = true;
        }

        /// <summary>
        /// Runs the same loop as StartWorker05, Func05, but with loading disabled.
        /// </summary>
        internal void StartWorker06()
        {
            listA = new Queue<PathNode>();
            listB = new Queue<PathNode>();
            tiles = new List<PathNode>();
            if (mThread == null)
            {
                mThread = new Thread(MeshCacheThreadFunc05);
                mRunning = true;
                mThread.Start();
            }

            mLoadingEnabled = false;
        }

        /// <summary>
        /// Runs Func06 with loading disabled.
        /// </summary>
        internal void StartWorker07()
        {
            listA = new Queue<PathNode>();
            listB = new Queue<PathNode>();
            tiles = new List<PathNode>();
            if (mThread == null)
            {
                mThread = new Thread(MeshCacheThreadFunc06);
                mRunning = true;
                mThread.Start();
            }

            mLoadingEnabled = false;
        }

        /// <summary>
        /// Runs Func04 with loading disabled.
        /// </summary>
        internal void StartWorker08()
        {
            listA = new Queue<PathNode>();
            listB = new Queue<PathNode>();
            tiles = new List<PathNode>();
            if (mThread == null)
            {
                mThread = new Thread(MeshCacheThreadFunc04);
                mRunning = true;
                mThread.Start();
            }

            mLoadingEnabled = false;
        }

        /// <summary>
        /// Runs Func04 with loading enabled.
        /// </summary>
        internal void StartWorker09()
        {
            listA = new Queue<PathNode>();
            listB = new Queue<PathNode>();
            tiles = new List<PathNode>();
            if (mThread == null)
            {
                mThread = new Thread(MeshCacheThreadFunc04);
                mRunning = true;
                mThread.Start();
            }

            mLoadingEnabled = true;
        }

        /// <summary>
        /// Runs Func04 with loading disabled, so it matches StartWorker08.
        /// </summary>
        internal void StartWorker10()
        {
            listA = new Queue<PathNode>();
            listB = new Queue<PathNode>();
            tiles = new List<PathNode>();
            if (mThread == null)
            {
                mThread = new Thread(MeshCacheThreadFunc04);
                mRunning = true;
                mThread.Start();
            }

            mLoadingEnabled = false;
        }

        /// <summary>
        /// Runs Func07 with loading disabled.
        /// </summary>
        internal void StartWorker11()
        {
            listA = new Queue<PathNode>();
            listB = new Queue<PathNode>();
            tiles = new List<PathNode>();
            if (mThread == null)
            {
                mThread = new Thread(MeshCacheThreadFunc07);
                mRunning = true;
                mThread.Start();
            }

            mLoadingEnabled = false;
        }

        /// <summary>
        /// Runs Func07 with loading disabled.
        /// </summary>
        internal void StartWorker12()
        {
            listA = new Queue<PathNode>();
            listB = new Queue<PathNode>();
            tiles = new List<PathNode>();
            if (mThread == null)
            {
                mThread = new Thread(MeshCacheThreadFunc07);
                mRunning = true;
                mThread.Start();
            }

            mLoadingEnabled = false;
        }

        /// <summary>
        /// Runs Func07 with loading disabled.
        /// </summary>
        internal void StartWorker13()
        {
            listA = new Queue<PathNode>();
            listB = new Queue<PathNode>();
            tiles = new List<PathNode>();
            if (mThread == null)
            {
                mThread = new Thread(MeshCacheThreadFunc07);
                mRunning = true;
                mThread.Start();
            }

            mLoadingEnabled = false;
        }

        /// <summary>
        /// Runs Func07 and, unlike StartWorker11 through 13, enables loading.
        /// </summary>
        internal void StartWorker14()
        {
            listA = new Queue<PathNode>();
            listB = new Queue<PathNode>();
            tiles = new List<PathNode>();
            if (mThread == null)
            {
                mThread = new Thread(MeshCacheThreadFunc07);
                mRunning = true;
                mThread.Start();
            }

            mLoadingEnabled = true;
        }

        /// <summary>
        /// Runs Func08, the only start that uses it, with loading enabled.
        /// </summary>
        internal void StartWorker15()
        {
            listA = new Queue<PathNode>();
            listB = new Queue<PathNode>();
            tiles = new List<PathNode>();
            if (mThread == null)
            {
                mThread = new Thread(MeshCacheThreadFunc08);
                mRunning = true;
                mThread.Start();
            }

            mLoadingEnabled = true;
        }

        /// <summary>
        /// Runs Func05 with loading enabled, like StartWorker05.
        /// </summary>
        internal void StartWorker16()
        {
            listA = new Queue<PathNode>();
            listB = new Queue<PathNode>();
            tiles = new List<PathNode>();
            if (mThread == null)
            {
                mThread = new Thread(MeshCacheThreadFunc05);
                mRunning = true;
                mThread.Start();
            }

            mLoadingEnabled = true;
        }

        /// <summary>
        /// Runs Func02 with loading enabled, like StartWorker02.
        /// </summary>
        internal void StartWorker17()
        {
            listA = new Queue<PathNode>();
            listB = new Queue<PathNode>();
            tiles = new List<PathNode>();
            if (mThread == null)
            {
                mThread = new Thread(MeshCacheThreadFunc02);
                mRunning = true;
                mThread.Start();
            }

            mLoadingEnabled = true;
        }

        /// <summary>
        /// Runs Func01 with loading disabled, like StartWorker01.
        /// </summary>
        internal void StartWorker18()
        {
            listA = new Queue<PathNode>();
            listB = new Queue<PathNode>();
            tiles = new List<PathNode>();
            if (mThread == null)
            {
                mThread = new Thread(MeshCacheThreadFunc01);
                mRunning = true;
                mThread.Start();
            }

            mLoadingEnabled = false;
        }

        /// <summary>
        /// Runs Func09 with loading enabled.
        /// </summary>
        internal void StartWorker19()
        {
            listA = new Queue<PathNode>();
            listB = new Queue<PathNode>();
            tiles = new List<PathNode>();
            if (mThread == null)
            {
                mThread = new Thread(MeshCacheThreadFunc09);
                mRunning = true;
                mThread.Start();
            }

            mLoadingEnabled = true;
        }

        /// <summary>
        /// Runs Func06 with loading disabled, like StartWorker07.
        /// </summary>
        internal void StartWorker20()
        {
            listA = new Queue<PathNode>();
            listB = new Queue<PathNode>();
            tiles = new List<PathNode>();
            if (mThread == null)
            {
                mThread = new Thread(MeshCacheThreadFunc06);
                mRunning = true;
                mThread.Start();
            }

            mLoadingEnabled = false;
        }

        /// <summary>
        /// Runs Func10, the only start that uses it, with loading disabled.
        /// </summary>
        internal void StartWorker21()
        {
            listA = new Queue<PathNode>();
            listB = new Queue<PathNode>();
            tiles = new List<PathNode>();
            if (mThread == null)
            {
                mThread = new Thread(MeshCacheThreadFunc10);
                mRunning = true;
                mThread.Start();
            }

            mLoadingEnabled = false;
        }

        /// <summary>
        /// Runs Func09 with loading disabled.
        /// </summary>
        internal void StartWorker22()
        {
            listA = new Queue<PathNode>();
            listB = new Queue<PathNode>();
            tiles = new List<PathNode>();
            if (mThread == null)
            {
                mThread = new Thread(MeshCacheThreadFunc09);
                mRunning = true;
                mThread.Start();
            }

            mLoadingEnabled = false;
        }

        /// <summary>
        /// Stops and joins the worker, then drops the queues. mRunning goes false before Set, so a
        /// waiting loop wakes and returns. Join comes before the queues are nulled, so the worker
        /// is no longer walking listA when it is cleared. Here mCancelRead is false, so a pass in
        /// progress keeps going through its remaining tiles and pauses. Join can therefore block
        /// for up to n × pause.
        /// </summary>
        internal void StopWorker01()
        {
            mCancelRead = false;
            mRunning = false;
            // When no thread was started, the event is not set and nothing is joined; only the
            // queues are reset.
            if (mThread != null)
            {
                mEvent.Set();
                mThread.Join();
                // Clearing the reference lets a later StartWorker create a new thread.
                // mLoadingEnabled and mRequestedKey are left as they are, so after a restart a
                // request repeating the last key is still ignored.
                mThread = null;
            }

            // The null-conditional calls allow a stop without a prior start, and a repeated stop.
            // The queues stay null until the next StartWorker call.
            listA?.Clear();
            listA = null;
            listB?.Clear();
            listB = null;
            tiles?.Clear();
            tiles = null;
        }

        /// <summary>
        /// Like StopWorker01, but it sets mCancelRead true, so a pass in progress stops before its
        /// next tile and Join returns after at most one checkout and one pause.
        /// </summary>
        internal void StopWorker02()
        {
            mCancelRead = true;
            mRunning = false;
            if (mThread != null)
            {
                mEvent.Set();
                mThread.Join();
                mThread = null;
            }

            listA?.Clear();
            listA = null;
            listB?.Clear();
            listB = null;
            tiles?.Clear();
            tiles = null;
        }

        /// <summary>
        /// Cancels the pass in progress, then stops, joins and releases like StopWorker02.
        /// </summary>
        internal void StopWorker03()
        {
            mCancelRead = true;
            mRunning = false;
            if (mThread != null)
            {
                mEvent.Set();
                mThread.Join();
                mThread = null;
            }

            listA?.Clear();
            listA = null;
            listB?.Clear();
            listB = null;
            tiles?.Clear();
            tiles = null;
        }

        /// <summary>
        /// Cancels the pass in progress before stopping and joining.
        /// </summary>
        internal void StopWorker04()
        {
            mCancelRead = true;
            mRunning = false;
            if (mThread != null)
            {
                mEvent.Set();
                mThread.Join();
                mThread = null;
            }

            listA?.Clear();
            listA = null;
            listB?.Clear();
            listB = null;
            tiles?.Clear();
            tiles = null;
        }

        /// <summary>
        /// Cancels the pass in progress before stopping and joining.
        /// </summary>
        internal void StopWorker05()
        {
            mCancelRead = true;
            mRunning = false;
            if (mThread != null)
            {
                mEvent.Set();
                mThread.Join();
                mThread = null;
            }

            listA?.Clear();
            listA = null;
            listB?.Clear();
            listB = null;
            tiles?.Clear();
            tiles = null;
        }

        /// <summary>
        /// Leaves mCancelRead false, so, as with StopWorker01, the join waits for any pass in
        /// progress to finish all its tiles.
        /// </summary>
        internal void StopWorker06()
        {
            mCancelRead = false;
            mRunning = false;
            if (mThread != null)
            {
                mEvent.Set();
                mThread.Join();
                mThread = null;
            }

            listA?.Clear();
            listA = null;
            listB?.Clear();
            listB = null;
            tiles?.Clear();
            tiles = null;
        }

        /// <summary>
        /// Leaves mCancelRead false, so the join waits for a running pass to complete.
        /// </summary>
        internal void StopWorker07()
        {
            mCancelRead = false;
            mRunning = false;
            if (mThread != null)
            {
                mEvent.Set();
                mThread.Join();
                mThread = null;
            }

            listA?.Clear();
            listA = null;
            listB?.Clear();
            listB = null;
            tiles?.Clear();
            tiles = null;
        }

        /// <summary>
        /// Cancels the pass in progress, so the join waits for at most one more tile.
        /// </summary>
        internal void StopWorker08()
        {
            mCancelRead = true;
            mRunning = false;
            if (mThread != null)
            {
                mEvent.Set();
                mThread.Join();
                mThread = null;
            }

            listA?.Clear();
            listA = null;
            listB?.Clear();
            listB = null;
            tiles?.Clear();
            tiles = null;
        }

        /// <summary>
        /// Leaves mCancelRead false, so a running pass finishes before the thread exits.
        /// </summary>
        internal void StopWorker09()
        {
            mCancelRead = false;
            mRunning = false;
            if (mThread != null)
            {
                mEvent.Set();
                mThread.Join();
                mThread = null;
            }

            listA?.Clear();
            listA = null;
            listB?.Clear();
            listB = null;
            tiles?.Clear();
            tiles = null;
        }

        /// <summary>
        /// Leaves mCancelRead false, so a running pass finishes before the thread exits.
        /// </summary>
        internal void StopWorker10()
        {
            mCancelRead = false;
            mRunning = false;
            if (mThread != null)
            {
                mEvent.Set();
                mThread.Join();
                mThread = null;
            }

            listA?.Clear();
            listA = null;
            listB?.Clear();
            listB = null;
            tiles?.Clear();
            tiles = null;
        }

        /// <summary>
        /// Leaves mCancelRead false, so a running pass finishes before the thread exits.
        /// </summary>
        internal void StopWorker11()
        {
            mCancelRead = false;
            mRunning = false;
            if (mThread != null)
            {
                mEvent.Set();
                mThread.Join();
                mThread = null;
            }

            listA?.Clear();
            listA = null;
            listB?.Clear();
            listB = null;
            tiles?.Clear();
            tiles = null;
        }

        /// <summary>
        /// Leaves mCancelRead false, so a running pass finishes before the thread exits.
        /// </summary>
        internal void StopWorker12()
        {
            mCancelRead = false;
            mRunning = false;
            if (mThread != null)
            {
                mEvent.Set();
                mThread.Join();
                mThread = null;
            }

            listA?.Clear();
            listA = null;
            listB?.Clear();
            listB = null;
            tiles?.Clear();
            tiles = null;
        }

        /// <summary>
        /// Cancels the pass in progress before stopping and joining.
        /// </summary>
        internal void StopWorker13()
        {
            mCancelRead = true;
            mRunning = false;
            if (mThread != null)
            {
                mEvent.Set();
                mThread.Join();
                mThread = null;
            }

            listA?.Clear();
            listA = null;
            listB?.Clear();
            listB = null;
            tiles?.Clear();
            tiles = null;
        }

        /// <summary>
        /// Leaves mCancelRead false, so the join waits out a running pass.
        /// </summary>
        internal void StopWorker14()
        {
            mCancelRead = false;
            mRunning = false;
            if (mThread != null)
            {
                mEvent.Set();
                mThread.Join();
                mThread = null;
            }

            listA?.Clear();
            listA = null;
            listB?.Clear();
            listB = null;
            tiles?.Clear();
            tiles = null;
        }

        /// <summary>
        /// Cancels the pass in progress before stopping and joining.
        /// </summary>
        internal void StopWorker15()
        {
            mCancelRead = true;
            mRunning = false;
            if (mThread != null)
            {
                mEvent.Set();
                mThread.Join();
                mThread = null;
            }

            listA?.Clear();
            listA = null;
            listB?.Clear();
            listB = null;
            tiles?.Clear();
            tiles = null;
        }

        /// <summary>
        /// Cancels the pass in progress before stopping and joining.
        /// </summary>
        internal void StopWorker16()
        {
            mCancelRead = true;
            mRunning = false;
            if (mThread != null)
            {
                mEvent.Set();
                mThread.Join();
                mThread = null;
            }

            listA?.Clear();
            listA = null;
            listB?.Clear();
            listB = null;
            tiles?.Clear();
            tiles = null;
        }

        /// <summary>
        /// Cancels the pass in progress before stopping and joining.
        /// </summary>
        internal void StopWorker17()
        {
            mCancelRead = true;
            mRunning = false;
            if (mThread != null)
            {
                mEvent.Set();
                mThread.Join();
                mThread = null;
            }

            listA?.Clear();
            listA = null;
            listB?.Clear();
            listB = null;
            tiles?.Clear();
            tiles = null;
        }

        /// <summary>
        /// Cancels the pass in progress before stopping and joining.
        /// </summary>
        internal void StopWorker18()
        {
            mCancelRead = true;
            mRunning = false;
            if (mThread != null)
            {
                mEvent.Set();
                mThread.Join();
                mThread = null;
            }

            listA?.Clear();
            listA = null;
            listB?.Clear();
            listB = null;
            tiles?.Clear();
            tiles = null;
        }

        /// <summary>
        /// Cancels the pass in progress before stopping and joining.
        /// </summary>
        internal void StopWorker19()
        {
            mCancelRead = true;
            mRunning = false;
            if (mThread != null)
            {
                mEvent.Set();
                mThread.Join();
                mThread = null;
            }

            listA?.Clear();
            listA = null;
            listB?.Clear();
            listB = null;
            tiles?.Clear();
            tiles = null;
        }

        /// <summary>
        /// Cancels the pass in progress before stopping and joining.
        /// </summary>
        internal void StopWorker20()
        {
            mCancelRead = true;
            mRunning = false;
            if (mThread != null)
            {
                mEvent.Set();
                mThread.Join();
                mThread = null;
            }

            listA?.Clear();
            listA = null;
            listB?.Clear();
            listB = null;
            tiles?.Clear();
            tiles = null;
        }

        /// <summary>
        /// Cancels the pass in progress before stopping and joining.
        /// </summary>
        internal void StopWorker21()
        {
            mCancelRead = true;
            mRunning = false;
            if (mThread != null)
            {
                mEvent.Set();
                mThread.Join();
                mThread = null;
            }

            listA?.Clear();
            listA = null;
            listB?.Clear();
            listB = null;
            tiles?.Clear();
            tiles = null;
        }

        /// <summary>
        /// Opens the gate that RequestKey checks. It does not wake the thread or replay a request
        /// dropped while loading was disabled; the next RequestKey with a new key is what starts a
        /// pass.
        /// </summary>
        internal void EnableLoading01()
        {
            mLoadingEnabled = true;
        }

        internal void EnableLoading02()
        {
            mLoadingEnabled = true;
        }

        internal void EnableLoading03()
        {
            mLoadingEnabled = true;
        }

        internal void EnableLoading04()
        {
            mLoadingEnabled = true;
        }

        internal void EnableLoading05()
        {
            mLoadingEnabled = true;
        }

        internal void EnableLoading06()
        {
            mLoadingEnabled = true;
        }

        internal void EnableLoading07()
        {
            mLoadingEnabled = true;
        }

        internal void EnableLoading08()
        {
            mLoadingEnabled = true;
        }

        internal void EnableLoading09()
        {
            mLoadingEnabled = true;
        }

        internal void EnableLoading10()
        {
            mLoadingEnabled = true;
        }

        internal void EnableLoading11()
        {
            mLoadingEnabled = true;
        }

        internal void EnableLoading12()
        {
            mLoadingEnabled = true;
        }

        internal void EnableLoading13()
        {
            mLoadingEnabled = true;
        }

        internal void EnableLoading14()
        {
            mLoadingEnabled = true;
        }

        internal void EnableLoading15()
        {
            mLoadingEnabled = true;
        }

        internal void EnableLoading16()
        {
            mLoadingEnabled = true;
        }

        internal void EnableLoading17()
        {
            mLoadingEnabled = true;
        }

        /// <summary>
        /// Closes the gate for future requests. A pass already running continues to its end,
        /// because the worker loops never read mLoadingEnabled.
        /// </summary>
        internal void DisableLoading01()
        {
            mLoadingEnabled = false;
        }

        internal void DisableLoading02()
        {
            mLoadingEnabled = false;
        }

        internal void DisableLoading03()
        {
            mLoadingEnabled = false;
        }

        internal void DisableLoading04()
        {
            mLoadingEnabled = false;
        }

        internal void DisableLoading05()
        {
            mLoadingEnabled = false;
        }

        internal void DisableLoading06()
        {
            mLoadingEnabled = false;
        }

        internal void DisableLoading07()
        {
            mLoadingEnabled = false;
        }

        internal void DisableLoading08()
        {
            mLoadingEnabled = false;
        }

        internal void DisableLoading09()
        {
            mLoadingEnabled = false;
        }

        internal void DisableLoading10()
        {
            mLoadingEnabled = false;
        }

        internal void DisableLoading11()
        {
            mLoadingEnabled = false;
        }

        /// <summary>
        /// Does nothing while loading is disabled or when the key equals the last accepted one.
        /// Otherwise it wakes the worker, clears mCancelRead and records the key. Example: calls
        /// with 5, 5, 7 wake the worker twice, and the second 5 is dropped. Because cancel is
        /// cleared, a pass in progress is not cut short; the event stays set, and a fresh pass
        /// starts once the current one ends.
        /// </summary>
        internal void RequestKey01(uint key)
        {
            if (!mLoadingEnabled)
            {
                return;
            }
            if (key != mRequestedKey)
            {
                mEvent.Set();
                mCancelRead = false;
                mRequestedKey = key;
            }
        }

        /// <summary>
        /// Same gate and key check as RequestKey01, but it sets mCancelRead true. A pass already
        /// walking tiles stops before its next tile, and the pending event then starts a fresh pass
        /// from a new node list.
        /// </summary>
        internal void RequestKey02(uint key)
        {
            if (!mLoadingEnabled)
            {
                return;
            }
            if (key != mRequestedKey)
            {
                mEvent.Set();
                mCancelRead = true;
                mRequestedKey = key;
            }
        }

        /// <summary>
        /// Interrupting request: it sets mCancelRead true after waking the worker.
        /// </summary>
        internal void RequestKey03(uint key)
        {
            if (!mLoadingEnabled)
            {
                return;
            }
            if (key != mRequestedKey)
            {
                mEvent.Set();
                mCancelRead = true;
                mRequestedKey = key;
            }
        }

        /// <summary>
        /// Interrupting request, the same as RequestKey03.
        /// </summary>
        internal void RequestKey04(uint key)
        {
            if (!mLoadingEnabled)
            {
                return;
            }
            if (key != mRequestedKey)
            {
                mEvent.Set();
                mCancelRead = true;
                mRequestedKey = key;
            }
        }

        /// <summary>
        /// Non-interrupting request: a running pass finishes before the new one begins.
        /// </summary>
        internal void RequestKey05(uint key)
        {
            if (!mLoadingEnabled)
            {
                return;
            }
            if (key != mRequestedKey)
            {
                mEvent.Set();
                mCancelRead = false;
                mRequestedKey = key;
            }
        }

        /// <summary>
        /// Interrupting request.
        /// </summary>
        internal void RequestKey06(uint key)
        {
            if (!mLoadingEnabled)
            {
                return;
            }
            if (key != mRequestedKey)
            {
                mEvent.Set();
                mCancelRead = true;
                mRequestedKey = key;
            }
        }

        /// <summary>
        /// Interrupting request.
        /// </summary>
        internal void RequestKey07(uint key)
        {
            if (!mLoadingEnabled)
            {
                return;
            }
            if (key != mRequestedKey)
            {
                mEvent.Set();
                mCancelRead = true;
                mRequestedKey = key;
            }
        }

        /// <summary>
        /// Non-interrupting request.
        /// </summary>
        internal void RequestKey08(uint key)
        {
            if (!mLoadingEnabled)
            {
                return;
            }
            if (key != mRequestedKey)
            {
                mEvent.Set();
                mCancelRead = false;
                mRequestedKey = key;
            }
        }

        /// <summary>
        /// Non-interrupting request.
        /// </summary>
        internal void RequestKey09(uint key)
        {
            if (!mLoadingEnabled)
            {
                return;
            }
            if (key != mRequestedKey)
            {
                mEvent.Set();
                mCancelRead = false;
                mRequestedKey = key;
            }
        }

        /// <summary>
        /// Interrupting request.
        /// </summary>
        internal void RequestKey10(uint key)
        {
            if (!mLoadingEnabled)
            {
                return;
            }
            if (key != mRequestedKey)
            {
                mEvent.Set();
                mCancelRead = true;
                mRequestedKey = key;
            }
        }

        /// <summary>
        /// Non-interrupting request.
        /// </summary>
        internal void RequestKey11(uint key)
        {
            if (!mLoadingEnabled)
            {
                return;
            }
            if (key != mRequestedKey)
            {
                mEvent.Set();
                mCancelRead = false;
                mRequestedKey = key;
            }
        }

        /// <summary>
        /// Interrupting request.
        /// </summary>
        internal void RequestKey12(uint key)
        {
            if (!mLoadingEnabled)
            {
                return;
            }
            if (key != mRequestedKey)
            {
                mEvent.Set();
                mCancelRead = true;
                mRequestedKey = key;
            }
        }

        /// <summary>
        /// Non-interrupting request.
        /// </summary>
        internal void RequestKey13(uint key)
        {
            if (!mLoadingEnabled)
            {
                return;
            }
            if (key != mRequestedKey)
            {
                mEvent.Set();
                mCancelRead = false;
                mRequestedKey = key;
            }
        }

        /// <summary>
        /// The only request that moves renderCenter. It stores the center before Set, so the woken
        /// worker filters and sorts around the new point. Example: with mMaxDis at 150, moving the
        /// center from the origin to (200,0,0) drops a node at the origin from the next pass. A
        /// call whose key matches the last one leaves the center unchanged, even if the position
        /// differs.
        /// </summary>
        internal void RequestKey14(uint key, Vector3 center)
        {
            if (!mLoadingEnabled)
            {
                return;
            }
            if (key != mRequestedKey)
            {
                renderCenter = center;
                mEvent.Set();
                mCancelRead = true;
                mRequestedKey = key;
            }
        }

        /// <summary>
        /// Interrupting request that keeps the current renderCenter.
        /// </summary>
        internal void RequestKey15(uint key)
        {
            if (!mLoadingEnabled)
            {
                return;
            }
            if (key != mRequestedKey)
            {
                mEvent.Set();
                mCancelRead = true;
                mRequestedKey = key;
            }
        }

        /// <summary>
        /// Non-interrupting request.
        /// </summary>
        internal void RequestKey16(uint key)
        {
            if (!mLoadingEnabled)
            {
                return;
            }
            if (key != mRequestedKey)
            {
                mEvent.Set();
                mCancelRead = false;
                mRequestedKey = key;
            }
        }

        /// <summary>
        /// Interrupting request.
        /// </summary>
        internal void RequestKey17(uint key)
        {
            if (!mLoadingEnabled)
            {
                return;
            }
            if (key != mRequestedKey)
            {
                mEvent.Set();
                mCancelRead = true;
                mRequestedKey = key;
            }
        }

        /// <summary>
        /// Interrupting request.
        /// </summary>
        internal void RequestKey18(uint key)
        {
            if (!mLoadingEnabled)
            {
                return;
            }
            if (key != mRequestedKey)
            {
                mEvent.Set();
                mCancelRead = true;
                mRequestedKey = key;
            }
        }

        /// <summary>
        /// Orders nodes by squared distance from Owner.renderCenter, using only x and y. The public
        /// fields hold the intermediate values of the last comparison made. It returns 1 when the
        /// first node is farther and -1 otherwise, so List.Sort places nearer nodes first; equal
        /// distances also return -1.
        /// </summary>
        private sealed class DistanceComparer
        {
            public float DeltaX1;
            public MeshCacheThread Owner;
            public float DeltaY1;
            public float DistanceSq1;
            public float DeltaX2;
            public float DeltaY2;
            public float DistanceSq2;

            /// <summary>
            /// Example: with renderCenter at (0,0), x.center at (3,4) gives 25 and y.center at
            /// (6,8) gives 100. Since 25 − 100 is below 0, the result is -1 and x sorts before y.
            /// Squared distances keep the same order as true distances without a square root.
            /// </summary>
            internal int Compare(PathNode x, PathNode y)
            {
                DeltaX1 = Owner.renderCenter.x - x.center.x;
                DeltaY1 = Owner.renderCenter.y - x.center.y;
                DistanceSq1 = DeltaX1 * DeltaX1 + DeltaY1 * DeltaY1;
                DeltaX2 = Owner.renderCenter.x - y.center.x;
                DeltaY2 = Owner.renderCenter.y - y.center.y;
                DistanceSq2 = DeltaX2 * DeltaX2 + DeltaY2 * DeltaY2;
                int flag = 0;
                // A positive difference means the first node is farther and returns 1. A zero or
                // negative difference returns -1.
                if (DistanceSq1 - DistanceSq2 > 0)
                {
                    flag =  1;
                }
                else
                {
                    flag =  -1;
                }

                return flag;
            }
        }
    }

}
