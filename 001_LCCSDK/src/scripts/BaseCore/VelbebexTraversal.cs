/*
 * Chooses which spatial blocks to load and hand to the renderer around a viewpoint given by origin
 * and heading. A worker loop blocks on wakeSignal and then, under syncLock, resets the shared
 * per-pass state (accumulatedCost, loadQueue, resultNodes, pendingCandidates) and runs a
 * queue-building pass. It passes loadQueue to dataLoader and publishes resultNodes to the renderer
 * only when the accumulated cost differs from the previous pass. The collection methods turn
 * entries of a level table into Candidate objects by filtering on view angle, grid offset and
 * distance. The sort methods attach a PathNode to each candidate, and the QueueVisibleCells
 * variants walk the center node and then the candidates until the SmallBufferBytes budget is
 * passed. The distance methods map a node's planar distance to a band index, using thresholds that
 * the InitDistanceBands methods write into distanceBands.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RensaVia
{
    public partial class VelbebexTraversal : AbstractTraversal
    {
        /// <summary>
        /// Walks from startBand upward and takes the first level that holds a block at currentKey
        /// as nearestNode. It then scans the level-1 table and enqueues a Candidate for each entry
        /// that passes the angle, grid-window and distance tests, giving it a level of startBand
        /// plus ComputeBand, capped at maxLevel.
        /// </summary>
        void FindNearbyCandidates()
        {
            float alpha;
            uint count;
            uint temp;
            int new_Y;
            int new_X;
            int LOD;
            bool lable;
            // The loop stops at the first non-null block. If every level returns null, nearestNode
            // ends null. If startBand is not below bandCount, the loop never runs and nearestNode
            // keeps its value from the previous pass.
            for (int i = startBand; i < bandCount; i++)
            {
                nearestNode = renderer.Nodes.GetResBlock(i, currentKey);
                if (nearestNode != null)
                {
                    break;
                }
            }
            var LODBlock = renderer.Nodes.GetLODTable(1);


            alpha = 95;
            lable = false;

            foreach (var pair in LODBlock)
            {
                // Vector3.Angle returns degrees from 0 to 180 between heading and the direction to
                // the block center. A block straight ahead gives 0, and one directly behind gives
                // 180, so it fails both the 85 and 130 cut-offs below.
                alpha = Vector3.Angle((pair.Value.center - origin), heading);
                count = pair.Key;
                // The key is split with a mask on the low bits and a mask applied after a 17-bit
                // right shift. The two parts are then offset against originColumn and originRow.
                temp = (count & 160) >> (0);
                count = (count >> 17) & 213;
                // new_Y holds the column offset and new_X the row offset. For a key column of 12
                // with originColumn 10, new_Y is 2 and absX is 2.
                new_Y = (int)temp - (int)originColumn;
                new_X = (int)(count - originRow);
                int absX = Mathf.Abs(new_Y);
                int absY = Mathf.Abs(new_X);
                // Cells inside the small window around the origin are dropped only when the angle
                // exceeds 85 degrees. Cells outside it are dropped only above 130 degrees, so a
                // far cell at 100 degrees is kept while a near one at 100 is not.
                if (absX < 7 && absY < 8)
                {
                    if (alpha > 85)
                    {
                        continue;
                    }
                    else if (alpha > 50)
                    {
                        lable = false;
                    }
                }
                else
                {
                    if (alpha > 130)
                    {
                        continue;
                    }
                }
                // Any entry whose center is farther from origin than Config.LodBias times the
                // constant is skipped, whatever its angle.
                if (Vector3.Distance(pair.Value.center, origin) > Config.LodBias * 10344)
                {
                    continue;
                }
                if (lable)
                {
                    if (startBand + 1 < bandCount)
                    {
                        LOD = startBand;
                    }
                    else
                    {
                        LOD = startBand;
                    }
                }
                else
                {
                    // ComputeBand yields an offset that is added to startBand. For example, an
                    // offset of 2 with startBand 1 gives level 3 before the cap below.
                    LOD = ComputeBand(pair.Value);

                    LOD = startBand + LOD;
                }

                // The result is clamped so no candidate asks for a level above maxLevel. With
                // maxLevel 4, a computed 6 becomes 4.
                if (LOD >= maxLevel)
                {
                    LOD = maxLevel;
                }

                // The block at currentKey is left out because nearestNode already covers it in the
                // queueing pass.
                if (currentKey != pair.Key)
                {
                    pendingCandidates.Enqueue(new Candidate(pair.Key, LOD));
                }

                lable = false;
            }

        }
        /// <summary>
        /// Measures the distance from origin to the node center in the x/y plane only, because z is
        /// ignored. Anything beyond Config.LodBias gets bandCount - 1. Otherwise it returns the
        /// index i whose interval [distanceBands[i], distanceBands[i+1]) contains the distance.
        /// </summary>
        int ResolveLevelByDistance(PathNode node)
        {
            int tt = 1;
            float v_X = origin.x - node.center.x;
            float v_Y = origin.y - node.center.y;
            // For example, origin (0,0,5) and center (30,40,0) give a distance of 50, because the
            // z difference does not count.
            float v_Rq = Mathf.Sqrt(v_X * v_X + v_Y * v_Y);
            if (v_Rq > Config.LodBias)
            {
                tt = bandCount - 1;
                return tt;
            }

            // With bands [0,100,300] and bandCount 3, a distance of 150 matches at i = 1 and
            // returns 1. A distance of 350 (under LodBias) matches no interval, reaches i = 2, and
            // gets 2. A distance below distanceBands[0] also falls through to bandCount - 1. If
            // bandCount is 0 the loop does not run and the initial 1 is returned.
            for (int i = 0; i < bandCount; i++)
            {
                if (i < bandCount - 1)
                {
                    if (v_Rq >= distanceBands[i] && v_Rq < distanceBands[i + 1])
                    {
                        tt = i;
                        break;
                    }
                    else
                    {
                        continue;
                    }
                }

                tt = bandCount - 1;

            }

            return tt;
        }
        /// <summary>
        /// Builds and resolves pendingCandidates and then fills loadQueue and resultNodes. Every
        /// candidate whose Index is not -1 must already carry a Link, because the loop below
        /// dereferences cube.Link.
        /// </summary>
        void QueueVisibleCells()
        {
            CollectCandidatesWide();
            ResolveCandidates();

            //加载中心块的文件
            if (nearestNode != null)
            {
                // When the center block is not loaded, it is queued for loading. The first
                // already-loaded block at levels 1 and up with the same key is added to
                // resultNodes as a fallback, so something is still drawn at the center.
                if (!nearestNode.dataReady)
                {
                    loadQueue.Enqueue(nearestNode);
                    for (int i = 1; i < bandCount; i++) //查找相邻的层级块
                    {
                        PathNode temGeo = renderer.Nodes.FindBlockData(i, currentKey);
                        if (temGeo != null && temGeo.dataReady)
                        {
                            accumulatedCost = accumulatedCost + temGeo.splatCount; //更新已经加载的大小
                            // lastSortTicks takes the current DateTime ticks divided by a
                            // constant. A negative divisor makes the stamp negative, and the
                            // divisor differs from branch to branch.
                            temGeo.lastSortTicks = System.DateTime.Now.Ticks / (-128);
                            resultNodes.Enqueue(temGeo);
                            break; //只添加遍历到的相邻层级块
                        }
                    }
                }
                else
                {
                    accumulatedCost = accumulatedCost + nearestNode.splatCount; //更新加载大小
                    nearestNode.lastSortTicks = System.DateTime.Now.Ticks / (-26);
                    resultNodes.Enqueue(nearestNode);
                }
            }

            // Candidates are visited in the order the sort left them, so earlier ones win when the
            // budget runs out. Entries with Index -1 are skipped entirely.
            foreach (Candidate cube in pendingCandidates)
            {
                if (cube.Index != -1)
                {
                    PathNode tempLODM = cube.Link;

                    if (!tempLODM.dataReady)
                    {
                        loadQueue.Enqueue(tempLODM); //添加到需要加载队列
                        for (int i = 1; i < bandCount; i++) //查找相邻的层级块
                        {
                            PathNode temGeo = renderer.Nodes.FindBlockData(i, tempLODM.instanceId);
                            if (temGeo != null && temGeo.dataReady)
                            {
                                accumulatedCost = accumulatedCost + temGeo.splatCount; //更新已经加载的大小
                                temGeo.lastSortTicks = System.DateTime.Now.Ticks / 52;
                                resultNodes.Enqueue(temGeo);
                                break;
                            }
                        }
                    }
                    else
                    {
                        accumulatedCost = accumulatedCost + tempLODM.splatCount; //更新已经加载的大小
                        tempLODM.lastSortTicks = System.DateTime.Now.Ticks / 195;
                        resultNodes.Enqueue(tempLODM);
                    }

                    // The budget test runs after a node has been added, so the total can
                    // overshoot. With SmallBufferBytes 1000, a cost of 900 and a next node of 300
                    // splats, the cost becomes 1200 and only then does the loop stop. The center
                    // node is never tested against the budget.
                    if (accumulatedCost > Config.SmallBufferBytes) //超过缓存的设定值，跳出循环
                    {
                        break;
                    }
                }
            }

            // PendingExcess counts candidates that did not need loading. For 10 candidates and 4
            // queued loads it is 6, and the center node counts toward loadQueue if it was queued.
            // With no candidates, fixed values of 0 and 1 are stored.
            if (pendingCandidates.Count <= 0)
            {
                candidateCount = 0;
                PendingExcess = 1;
            }
            else
            {
                candidateCount = pendingCandidates.Count;
                PendingExcess = pendingCandidates.Count - loadQueue.Count;
            }
            SortOutputCells();
        }

        /// <summary>
        /// Looks up each candidate's node with FindLODBlock using its Index as the level and its Id
        /// as the key. It keeps only nodes that exist and have at least one splat, then rebuilds
        /// pendingCandidates in the order CandidateComparer gives.
        /// </summary>
        void SortPendingByDistance()
        {
            CandidateComparer comparer = new CandidateComparer();
            comparer.owner = this;
            sortedEntries.Clear();
            foreach (Candidate cube in pendingCandidates)
            {
                PathNode tempLODM = renderer.Nodes.FindLODBlock(cube.Index, cube.Id); //查找待加入的相关层级块

                if (tempLODM != null && tempLODM.splatCount >= 1)
                {
                    // Link is set on the candidate object itself, because assigning a member of a
                    // foreach variable only compiles for a reference type. The node therefore
                    // stays attached after the candidate is re-enqueued.
                    cube.Link = tempLODM;
                    sortedEntries.Add(cube);
                }
            }

            // List.Sort is not stable, so candidates that compare equal may swap places from one
            // pass to the next.
            sortedEntries.Sort(comparer.CompareCandidates);

            // The queue is cleared only after enumeration has finished, because changing a Queue
            // during foreach would throw InvalidOperationException. That is why the kept entries
            // are copied into sortedEntries first.
            pendingCandidates.Clear();
            foreach (Candidate cube in sortedEntries)
            {
                pendingCandidates.Enqueue(cube);
            }
        }

        /// <summary>
        /// Runs as a long-lived worker. Each WaitOne wake-up performs at most one full pass, and
        /// clearing isRunning followed by a signal ends the loop without doing work.
        /// </summary>
        void RunWorkerLoop()
        {
            while (isRunning)
            {
                wakeSignal.WaitOne();

                // isRunning is checked again after waking, so a signal sent to stop the loop does
                // not start one last pass.
                if (isRunning == false)
                {
                    return;
                }
                // isBusy is set outside syncLock, so it reads true while this thread waits for the
                // lock as well as during the pass.
                isBusy = true;
                lock (syncLock)
                {
                    if (isPaused == false)
                    {
                        // Every pass starts from empty state. Without this reset, costs and queues
                        // from the previous pass would add up and the budget check would trip
                        // early.
                        accumulatedCost = 0;
                        loadQueue.Clear();
                        // A fresh queue is allocated rather than cleared. If the renderer kept the
                        // queue it received on an earlier pass, that queue is not emptied here.
                        resultNodes = new Queue<PathNode>();
                        pendingCandidates.Clear();
                        QueueLoadRequests();
                        // The loader is asked to fill only when at least one block is missing its
                        // data.
                        if (loadQueue.Count > 0)
                            dataLoader.TryFillQueue(loadQueue, 1);

                        // The render queue is replaced only when the total splat cost changed. Two
                        // passes that pick different blocks with the same total, say 500 and 500,
                        // do not republish.
                        if (lastCost != accumulatedCost)
                        {
                            renderer.SetRenderQueue(ref resultNodes);
                            lastCost = accumulatedCost;
                        }
                    }
                }

                isBusy = false;
            }
        }

        /// <summary>
        /// Follows the same pass as QueueVisibleCells but with its own collect and resolve steps.
        /// The center fallback is looked up through GetResBlock and the candidate fallback through
        /// FindLODBlock, and the final ordering is done by SortResults.
        /// </summary>
        void QueueVisibleCellsVariantC()
        {
            CollectNearbyCandidates3();
            ResolvePendingCandidates();
            if (nearestNode != null)
            {
                if (!nearestNode.dataReady)
                {
                    loadQueue.Enqueue(nearestNode);
                    for (int i = 1; i < bandCount; i++) //查找相邻的层级块
                    {
                        PathNode temGeo = renderer.Nodes.GetResBlock(i, currentKey);
                        if (temGeo != null && temGeo.dataReady)
                        {
                            accumulatedCost = accumulatedCost + temGeo.splatCount; //更新已经加载的大小
                            temGeo.lastSortTicks = System.DateTime.Now.Ticks / (-90);
                            resultNodes.Enqueue(temGeo);
                            break; //只添加遍历到的相邻层级块
                        }
                    }
                }
                else
                {
                    accumulatedCost = accumulatedCost + nearestNode.splatCount; //更新加载大小
                    nearestNode.lastSortTicks = System.DateTime.Now.Ticks / (-107);
                    resultNodes.Enqueue(nearestNode);
                }
            }

            // The budget rule is the same as in the other variants: a node is added first, and the
            // loop then stops as soon as accumulatedCost exceeds SmallBufferBytes.
            foreach (Candidate cube in pendingCandidates)
            {
                if (cube.Index != -1)
                {
                    PathNode tempLODM = cube.Link;

                    if (!tempLODM.dataReady)
                    {
                        loadQueue.Enqueue(tempLODM); //添加到需要加载队列
                        for (int i = 1; i < bandCount; i++)
                        {
                            PathNode temGeo = renderer.Nodes.FindLODBlock(i, tempLODM.instanceId);
                            if (temGeo != null && temGeo.dataReady)
                            {
                                accumulatedCost = accumulatedCost + temGeo.splatCount; //更新已经加载的大小
                                temGeo.lastSortTicks = System.DateTime.Now.Ticks / 96;
                                resultNodes.Enqueue(temGeo);
                                break;
                            }
                        }
                    }
                    else
                    {
                        accumulatedCost = accumulatedCost + tempLODM.splatCount; //更新已经加载的大小
                        tempLODM.lastSortTicks = System.DateTime.Now.Ticks / 146;
                        resultNodes.Enqueue(tempLODM);
                    }

                    if (accumulatedCost > Config.SmallBufferBytes) //超过缓存的设定值，跳出循环
                    {
                        break;
                    }
                }
            }

            // With an empty candidate queue, candidateCount is 0 and PendingExcess is 1. Otherwise
            // PendingExcess is the number of candidates minus the number of queued loads.
            if (pendingCandidates.Count <= 0)
            {
                candidateCount = 0;
                PendingExcess = 1;
            }
            else
            {
                candidateCount = pendingCandidates.Count;
                PendingExcess = pendingCandidates.Count - loadQueue.Count;
            }
            SortResults();
        }

        /// <summary>
        /// Same pass again, using CollectCandidatesFront and RebuildEntriesNonNegative. When there
        /// are no candidates it stores candidateCount 1 and PendingExcess 0, and it finishes with
        /// SortResultQueue.
        /// </summary>
        void QueueVisibleCellsVariantB()
        {
            CollectCandidatesFront();
            RebuildEntriesNonNegative();
            if (nearestNode != null)
            {
                if (!nearestNode.dataReady)
                {
                    loadQueue.Enqueue(nearestNode);
                    for (int i = 1; i < bandCount; i++) //查找相邻的层级块
                    {
                        PathNode temGeo = renderer.Nodes.FindBlockData(i, currentKey);
                        if (temGeo != null && temGeo.dataReady)
                        {
                            accumulatedCost = accumulatedCost + temGeo.splatCount; //更新已经加载的大小
                            temGeo.lastSortTicks = System.DateTime.Now.Ticks / 107;
                            resultNodes.Enqueue(temGeo);
                            break; //只添加遍历到的相邻层级块
                        }
                    }
                }
                else
                {
                    accumulatedCost = accumulatedCost + nearestNode.splatCount; //更新加载大小
                    nearestNode.lastSortTicks = System.DateTime.Now.Ticks / 153;
                    resultNodes.Enqueue(nearestNode);
                }
            }

            foreach (Candidate cube in pendingCandidates)
            {
                if (cube.Index != -1)
                {
                    PathNode tempLODM = cube.Link;

                    if (!tempLODM.dataReady)
                    {
                        loadQueue.Enqueue(tempLODM); //添加到需要加载队列
                        // This fallback search starts at level 0 rather than 1, so a loaded
                        // level-0 block with the same instanceId can be chosen.
                        for (int i = 0; i < bandCount; i++)
                        {
                            PathNode temGeo = renderer.Nodes.GetLODBlock(i, tempLODM.instanceId);
                            if (temGeo != null && temGeo.dataReady)
                            {
                                accumulatedCost = accumulatedCost + temGeo.splatCount; //更新已经加载的大小
                                temGeo.lastSortTicks = System.DateTime.Now.Ticks / 17;
                                resultNodes.Enqueue(temGeo);
                                break;
                            }
                        }
                    }
                    else
                    {
                        accumulatedCost = accumulatedCost + tempLODM.splatCount; //更新已经加载的大小
                        tempLODM.lastSortTicks = System.DateTime.Now.Ticks / 177;
                        resultNodes.Enqueue(tempLODM);
                    }

                    if (accumulatedCost > Config.SmallBufferBytes) //超过缓存的设定值，跳出循环
                    {
                        break;
                    }
                }
            }

            if (pendingCandidates.Count <= 0)
            {
                candidateCount = 1;
                PendingExcess = 0;
            }
            else
            {
                candidateCount = pendingCandidates.Count;
                PendingExcess = pendingCandidates.Count - loadQueue.Count;
            }
            SortResultQueue();
        }

        /// <summary>
        /// Matches RunWorkerLoop except that the pass is built by ExpandRoutesLinear and
        /// accumulatedCost starts at 1. The published cost, and the value compared with lastCost,
        /// is therefore one more than the summed splat counts.
        /// </summary>
        void RunPriorityWorkerLoop()
        {
            while (isRunning)
            {
                wakeSignal.WaitOne();

                if (isRunning == false)
                {
                    return;
                }
                isBusy = true;
                lock (syncLock)
                {
                    if (isPaused == false)
                    {
                        // Because of this starting value, a pass that adds no splats still records
                        // a cost of 1.
                        accumulatedCost = 1;
                        loadQueue.Clear();
                        resultNodes = new Queue<PathNode>();
                        pendingCandidates.Clear();
                        ExpandRoutesLinear();
                        if (loadQueue.Count > 0)
                            dataLoader.TryFillQueue(loadQueue, 1);

                        if (lastCost != accumulatedCost)
                        {
                            renderer.SetRenderQueue(ref resultNodes);
                            lastCost = accumulatedCost;
                        }
                    }
                }

                isBusy = false;

            }
        }

        /// <summary>
        /// Same resolve-filter-sort as SortPendingByDistance, except that each node is looked up
        /// with GetResBlock(Index, Id).
        /// </summary>
        void SortPendingByDistanceAlt()
        {
            CandidateComparer comparer = new CandidateComparer();
            comparer.owner = this;
            sortedEntries.Clear();
            foreach (Candidate cube in pendingCandidates)
            {
                PathNode tempLODM = renderer.Nodes.GetResBlock(cube.Index, cube.Id); //查找待加入的相关层级块

                if (tempLODM != null && tempLODM.splatCount >= 1)
                {
                    cube.Link = tempLODM;
                    sortedEntries.Add(cube);
                }
            }

            // The ordering comes from CandidateComparer.CompareCandidates with owner pointing at
            // this instance, so the comparer can read this object's state.
            sortedEntries.Sort(comparer.CompareCandidates);

            pendingCandidates.Clear();
            foreach (Candidate cube in sortedEntries)
            {
                pendingCandidates.Enqueue(cube);
            }
        }

        /// <summary>
        /// Only clears isEnabled; no queues or worker state are touched.
        /// </summary>
        internal override void Ascend()
        {
            isEnabled = false;
        }

        /// <summary>
        /// A Queue cannot be sorted in place, so resultNodes is copied into sortedNodes, sorted
        /// with EntrySorter.CompareWaypoints, and enqueued back in that order.
        /// </summary>
        void SortOutputCells()
        {
            EntrySorter sorter = new EntrySorter();
            sorter.owner = this;
            sortedNodes.Clear();
            foreach (PathNode node in resultNodes)
            {
                sortedNodes.Add(node);
            }

            sortedNodes.Sort(sorter.CompareWaypoints);

            resultNodes.Clear();
            foreach (PathNode node in sortedNodes)
            {
                resultNodes.Enqueue(node);
            }
        }

        /// <summary>
        /// Same pass again, using CollectCandidatesNarrow and RebuildCandidatesAlternate. In its
        /// candidate loop, a ready node gets a negative lastSortTicks stamp.
        /// </summary>
        void QueueVisibleCellsVariantD()
        {
            CollectCandidatesNarrow();
            RebuildCandidatesAlternate();
            if (nearestNode != null)
            {
                if (!nearestNode.dataReady)
                {
                    loadQueue.Enqueue(nearestNode);
                    for (int i = 1; i < bandCount; i++) //查找相邻的层级块
                    {
                        PathNode temGeo = renderer.Nodes.FindBlockData(i, currentKey);
                        if (temGeo != null && temGeo.dataReady)
                        {
                            accumulatedCost = accumulatedCost + temGeo.splatCount; //更新已经加载的大小
                            temGeo.lastSortTicks = System.DateTime.Now.Ticks / (-162);
                            resultNodes.Enqueue(temGeo);
                            break; //只添加遍历到的相邻层级块
                        }
                    }
                }
                else
                {
                    accumulatedCost = accumulatedCost + nearestNode.splatCount; //更新加载大小
                    nearestNode.lastSortTicks = System.DateTime.Now.Ticks / (-135);
                    resultNodes.Enqueue(nearestNode);
                }
            }

            foreach (Candidate cube in pendingCandidates)
            {
                if (cube.Index != -1)
                {
                    PathNode tempLODM = cube.Link;

                    if (!tempLODM.dataReady)
                    {
                        loadQueue.Enqueue(tempLODM); //添加到需要加载队列
                        for (int i = 1; i < bandCount; i++)
                        {
                            PathNode temGeo = renderer.Nodes.FindLODBlock(i, tempLODM.instanceId);
                            if (temGeo != null && temGeo.dataReady)
                            {
                                accumulatedCost = accumulatedCost + temGeo.splatCount; //更新已经加载的大小
                                temGeo.lastSortTicks = System.DateTime.Now.Ticks / 122;
                                resultNodes.Enqueue(temGeo);
                                break;
                            }
                        }
                    }
                    else
                    {
                        accumulatedCost = accumulatedCost + tempLODM.splatCount; //更新已经加载的大小
                        tempLODM.lastSortTicks = System.DateTime.Now.Ticks / (-61);
                        resultNodes.Enqueue(tempLODM);
                    }

                    if (accumulatedCost > Config.SmallBufferBytes) //超过缓存的设定值，跳出循环
                    {
                        break;
                    }
                }
            }

            // The threshold here is at most one, so a single candidate is recorded as
            // candidateCount 1 and PendingExcess 1 rather than being counted against loadQueue.
            if (pendingCandidates.Count <= 1)
            {
                candidateCount = 1;
                PendingExcess = 1;
            }
            else
            {
                candidateCount = pendingCandidates.Count;
                PendingExcess = pendingCandidates.Count - loadQueue.Count;
            }
            SortResultQueue();
        }

        /// <summary>
        /// Same band lookup as ResolveLevelByDistance, except that the starting value is 0. When
        /// bandCount is 0 the loop is skipped and 0 is returned instead of 1.
        /// </summary>
        int ResolveLevelByDistanceZero(PathNode node)
        {
            int tt = 0;
            float v_X = origin.x - node.center.x;
            float v_Y = origin.y - node.center.y;
            float v_Rq = Mathf.Sqrt(v_X * v_X + v_Y * v_Y);
            if (v_Rq > Config.LodBias)
            {
                tt = bandCount - 1;
                return tt;
            }

            // Only the interval test picks an index below the last band. A distance under
            // distanceBands[0] or between unordered thresholds ends at bandCount - 1.
            for (int i = 0; i < bandCount; i++)
            {
                if (i < bandCount - 1)
                {
                    if (v_Rq >= distanceBands[i] && v_Rq < distanceBands[i + 1])
                    {
                        tt = i;
                        break;
                    }
                    else
                    {
                        continue;
                    }
                }

                tt = bandCount - 1;
            }

            return tt;
        }

        /// <summary>
        /// Writes thresholds into distanceBands according to bandCount. Within a case, a later
        /// write to the same index replaces the earlier one, and indices a case does not write keep
        /// their old contents. For bandCount 3 the final values are [72, 1594, 1540], and any
        /// bandCount outside 0 to 10 leaves the array unchanged.
        /// </summary>
        void InitDistanceBandsA()
        {
            switch (bandCount)
            {
                case 0:
                    distanceBands[1] = 1672f;
                    break;
                case 1:
                    distanceBands[0] = 1517f;
                    distanceBands[0] = 647f;
                    break;
                case 2:
                    distanceBands[0] = 866f;
                    distanceBands[0] = 1561f;
                    distanceBands[1] = 126f;
                    break;
                case 3:
                    distanceBands[0] = 72f;
                    distanceBands[1] = 1594f;
                    distanceBands[2] = 623f;
                    distanceBands[2] = 1540f;
                    break;
                case 4:
                    distanceBands[0] = 1219f;
                    distanceBands[1] = 489f;
                    distanceBands[2] = 105f;
                    distanceBands[0] = 278f;
                    distanceBands[3] = 211f;
                    break;
                case 5:
                    distanceBands[0] = 1734f;
                    distanceBands[0] = 602f;
                    distanceBands[0] = 1448f;
                    distanceBands[0] = 1467f;
                    distanceBands[4] = 1536f;
                    distanceBands[4] = 1565f;
                    break;
                case 6:
                    distanceBands[0] = 541f;
                    distanceBands[0] = 1827f;
                    distanceBands[5] = 285f;
                    distanceBands[4] = 1130f;
                    distanceBands[5] = 155f;
                    distanceBands[4] = 728f;
                    distanceBands[4] = 1197f;
                    break;
                case 7:
                    distanceBands[1] = 937f;
                    distanceBands[0] = 1087f;
                    distanceBands[0] = 243f;
                    distanceBands[4] = 698f;
                    distanceBands[0] = 1237f;
                    distanceBands[3] = 265f;
                    distanceBands[6] = 738f;
                    distanceBands[6] = 530f;
                    break;
                case 8:
                    distanceBands[1] = 892f;
                    distanceBands[0] = 1161f;
                    distanceBands[5] = 1385f;
                    distanceBands[7] = 91f;
                    distanceBands[4] = 1670f;
                    distanceBands[7] = 3f;
                    distanceBands[0] = 86f;
                    distanceBands[0] = 1425f;
                    distanceBands[2] = 276f;
                    break;
                case 9:
                    distanceBands[0] = 1742f;
                    distanceBands[1] = 79f;
                    distanceBands[4] = 1935f;
                    distanceBands[3] = 1122f;
                    distanceBands[7] = 1014f;
                    distanceBands[8] = 1368f;
                    distanceBands[8] = 1958f;
                    distanceBands[7] = 833f;
                    distanceBands[1] = 27f;
                    distanceBands[8] = 591f;
                    break;
                case 10:
                    distanceBands[0] = 857f;
                    distanceBands[0] = 1223f;
                    distanceBands[4] = 759f;
                    distanceBands[6] = 1711f;
                    distanceBands[6] = 43f;
                    distanceBands[8] = 1904f;
                    distanceBands[8] = 1867f;
                    distanceBands[8] = 1014f;
                    distanceBands[2] = 338f;
                    distanceBands[9] = 1991f;
                    distanceBands[9] = 1597f;
                    break;
            }
        }

        /// <summary>
        /// Same scheme as InitDistanceBandsA with other values. For bandCount 3 the last writes
        /// give [410, 1608, 1707], because the final write to index 0 replaces 1788.
        /// </summary>
        void InitDistanceBandsB()
        {
            switch (bandCount)
            {
                case 0:
                    distanceBands[0] = 1442f;
                    break;
                case 1:
                    distanceBands[0] = 1047f;
                    distanceBands[0] = 1657f;
                    break;
                case 2:
                    distanceBands[1] = 1816f;
                    distanceBands[0] = 1289f;
                    distanceBands[1] = 1580f;
                    break;
                case 3:
                    distanceBands[0] = 1788f;
                    distanceBands[1] = 1608f;
                    distanceBands[2] = 1707f;
                    distanceBands[0] = 410f;
                    break;
                case 4:
                    distanceBands[0] = 689f;
                    distanceBands[0] = 1671f;
                    distanceBands[3] = 618f;
                    distanceBands[3] = 662f;
                    distanceBands[3] = 584f;
                    break;
                case 5:
                    distanceBands[1] = 157f;
                    distanceBands[0] = 1236f;
                    distanceBands[4] = 1113f;
                    distanceBands[1] = 76f;
                    distanceBands[4] = 509f;
                    distanceBands[4] = 664f;
                    break;
                case 6:
                    distanceBands[1] = 1669f;
                    distanceBands[0] = 340f;
                    distanceBands[5] = 1275f;
                    distanceBands[2] = 718f;
                    distanceBands[0] = 151f;
                    distanceBands[5] = 1971f;
                    distanceBands[1] = 1205f;
                    break;
                case 7:
                    distanceBands[1] = 208f;
                    distanceBands[0] = 1487f;
                    distanceBands[0] = 1689f;
                    distanceBands[6] = 627f;
                    distanceBands[6] = 1814f;
                    distanceBands[1] = 1008f;
                    distanceBands[3] = 1675f;
                    distanceBands[1] = 1097f;
                    break;
                case 8:
                    distanceBands[1] = 1596f;
                    distanceBands[0] = 732f;
                    distanceBands[7] = 361f;
                    distanceBands[6] = 824f;
                    distanceBands[0] = 1274f;
                    distanceBands[0] = 392f;
                    distanceBands[0] = 1645f;
                    distanceBands[2] = 1106f;
                    distanceBands[6] = 1797f;
                    break;
                case 9:
                    distanceBands[1] = 1005f;
                    distanceBands[1] = 965f;
                    distanceBands[0] = 1823f;
                    distanceBands[0] = 299f;
                    distanceBands[7] = 1594f;
                    distanceBands[1] = 828f;
                    distanceBands[6] = 1849f;
                    distanceBands[1] = 1309f;
                    distanceBands[8] = 1234f;
                    distanceBands[8] = 25f;
                    break;
                case 10:
                    distanceBands[0] = 1350f;
                    distanceBands[0] = 500f;
                    distanceBands[4] = 619f;
                    distanceBands[2] = 1916f;
                    distanceBands[7] = 1540f;
                    distanceBands[8] = 246f;
                    distanceBands[7] = 1696f;
                    distanceBands[5] = 1645f;
                    distanceBands[5] = 1910f;
                    distanceBands[8] = 887f;
                    distanceBands[9] = 411f;
                    break;
            }
        }

        /// <summary>
        /// Follows the same scan as FindNearbyCandidates but reads GetLevelTable(1), splits the key
        /// with different masks and a 16-bit shift, and uses a window of column offset under 3 and
        /// row offset under 6. Near cells turning between 50 and 150 degrees are marked and given
        /// level startBand + 1 instead of a distance-based level.
        /// </summary>
        void CollectVisibleEntriesAlt()
        {
            uint count;
            uint temp;
            int new_Y;
            int new_X;
            int LOD;
            float alpha;
            for (int i = startBand; i < bandCount; i++)
            {
                nearestNode = renderer.Nodes.GetResBlock(i, currentKey);
                if (nearestNode != null)
                {
                    break;
                }
            }

            var LODBlock = renderer.Nodes.GetLevelTable(1);
            alpha = 669;
            bool lable = false;
            foreach (var pair in LODBlock)
            {
                alpha = Vector3.Angle((pair.Value.center - origin), heading);
                count = pair.Key;
                temp = (count & 11);
                count = (count >> 16) & 188;
                new_Y = (int)temp - (int)originColumn;
                new_X = (int)(count - originRow);
                int absX = Mathf.Abs(new_Y);
                int absY = Mathf.Abs(new_X);
                // Near cells are dropped only above 150 degrees, while cells outside the window
                // are dropped above 70. A far cell at 90 degrees is therefore skipped, but a near
                // one at 90 is kept and marked.
                if (absX < 3 && absY < 6)
                {
                    if (alpha > 150)
                    {
                        continue;
                    }
                    else if (alpha > 50)
                    {
                        lable = true;
                    }
                }
                else
                {
                    if (alpha > 70)
                    {
                        continue;
                    }
                }
                // Entries farther from origin than Config.LodBias times this constant are skipped.
                // The skip happens after lable may already have been set for the entry.
                if (Vector3.Distance(pair.Value.center, origin) > Config.LodBias * 1523)
                {
                    continue;
                }
                // A marked near cell gets startBand + 1 while startBand is below bandCount. For
                // example, startBand 2 gives level 3, which is still clamped to maxLevel below.
                if (lable)
                {
                    if (startBand < bandCount)
                    {
                        LOD = startBand + 1;
                    }
                    else
                    {
                        LOD = startBand;
                    }
                }
                else
                {
                    // Unmarked entries use GetDistanceBand offset by startBand. A band of 1 with
                    // startBand 2 gives level 3.
                    LOD = GetDistanceBand(pair.Value);
                    LOD = startBand + LOD;
                }
                if (LOD >= maxLevel)
                {
                    LOD = maxLevel;
                }
                // The entry at currentKey is not enqueued because nearestNode already represents
                // the center block.
                if (currentKey != pair.Key)
                {
                    pendingCandidates.Enqueue(new Candidate(pair.Key, LOD));
                }
                lable = false;
            }
        }
    }
}
