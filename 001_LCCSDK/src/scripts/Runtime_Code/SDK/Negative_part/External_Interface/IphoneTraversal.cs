/*
 * Chooses which path nodes to stream around currentPosition, running on a worker loop. The
 * candidate filters resolve each queued Candidate to a PathNode through one of the renderer.Nodes
 * lookups, drop nodes below a splatCount threshold, and requeue the rest nearest first by squared
 * 2D distance. The ExpandFrontier methods walk that order. A node whose data is not ready goes to
 * loadQueue, and a ready node on another level is put in resultQueue in its place; ready nodes go
 * straight to resultQueue. splatCount is added to accumulatedCost until a platform-dependent limit
 * is passed. RunSearchLoop waits for a signal, resets the shared queues and cost under syncLock,
 * runs a selection pass, then hands loadQueue to dataLoader and resultQueue to the renderer.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace RensaVia
{
    public partial class IphoneTraversal : AbstractTraversal
    {
        #region dan
        /// <summary>
        /// Resolves each candidate with GEDEBFNOOJB from its Index and Id and keeps it only when a
        /// node comes back with splatCount of at least 1. The node is stored in Link, which the
        /// comparator and the later expansion loops read without a null check.
        /// </summary>
        private void FilterCandidatesAltLookupSorted()
        {
            sortedEntries.Clear();
            // Enumerating the Queue does not dequeue anything, so pendingCandidates keeps its
            // contents until it is cleared after the sort.
            foreach (Candidate index in pendingCandidates)
            {
                PathNode tmpPackage = renderer.Nodes.GEDEBFNOOJB(index.Index, index.Id);
                if (tmpPackage != null && tmpPackage.splatCount >= 1)
                {
                    index.Link = tmpPackage;
                    sortedEntries.Add(index);
                }
            }

            // Example with currentPosition (0,0): a node centred at (3,4) has squared distance 25
            // and one at (1,1) has 2. 25 - 2 > 0 returns 1, so the (1,1) node sorts first.
            sortedEntries.Sort(
                delegate(Candidate x, Candidate y)
                {
                    float dx1 = currentPosition.x - x.Link.center.x;
                    float dy1 = currentPosition.y - x.Link.center.y;
                    float dis1 = dx1 * dx1 + dy1 * dy1;
                    
                    float dx2 = currentPosition.x - y.Link.center.x;
                    float dy2 = currentPosition.y - y.Link.center.y;
                    float dis2 = dx2 * dx2 + dy2 * dy2;
                    // The sign of dis1 - dis2 becomes -1, 1 or 0, giving ascending distance.
                    // List.Sort is not stable, so nodes at equal distance may come out in any
                    // order.
                    int ret = (dis1 - dis2 > 0) ? 1 : ((dis1 - dis2 < 0) ? -1 : 0);
                    return ret;
                }
            );

            // Clearing only after sortedEntries holds the survivors matters because the loop above
            // reads this queue. Refilling it from the sorted list makes enumeration and Dequeue
            // order nearest first.
            pendingCandidates.Clear();
            foreach (Candidate index in sortedEntries)
            {
                pendingCandidates.Enqueue(index);
            }
        }

        /// <summary>
        /// Same pass using COCLDGFCDJN, but the test is splatCount &gt;= 0, so nodes with zero
        /// splatCount are kept and only a null lookup removes a candidate.
        /// </summary>
        private void FilterCandidatesNonNegativeAltSorted()
        {
            sortedEntries.Clear();
            foreach (Candidate index in pendingCandidates)
            {
                PathNode tmpPackage = renderer.Nodes.COCLDGFCDJN(index.Index, index.Id);
                if (tmpPackage != null && tmpPackage.splatCount >= 0)
                {
                    index.Link = tmpPackage;
                    sortedEntries.Add(index);
                }
            }

            sortedEntries.Sort(
                delegate(Candidate x, Candidate y)
                {
                    float dx1 = currentPosition.x - x.Link.center.x;
                    float dy1 = currentPosition.y - x.Link.center.y;
                    float dis1 = dx1 * dx1 + dy1 * dy1;

                    float dx2 = currentPosition.x - y.Link.center.x;
                    float dy2 = currentPosition.y - y.Link.center.y;
                    float dis2 = dx2 * dx2 + dy2 * dy2;
                    int ret = (dis1 - dis2 > 0) ? 1 : ((dis1 - dis2 < 0) ? -1 : 0);
                    return ret;
                }
            );

            pendingCandidates.Clear();
            foreach (Candidate index in sortedEntries)
            {
                pendingCandidates.Enqueue(index);
            }
        }

        /// <summary>
        /// Same pass using CCLNPFLDMIB with a minimum splatCount of 1.
        /// </summary>
        private void FilterCandidatesPositionLookupSorted()
        {
            sortedEntries.Clear();
            foreach (Candidate index in pendingCandidates)
            {
                PathNode tmpPackage = renderer.Nodes.CCLNPFLDMIB(index.Index, index.Id);
                if (tmpPackage != null && tmpPackage.splatCount >= 1)
                {
                    index.Link = tmpPackage;
                    sortedEntries.Add(index);
                }
            }

            sortedEntries.Sort(
                delegate(Candidate x, Candidate y)
                {
                    float dx1 = currentPosition.x - x.Link.center.x;
                    float dy1 = currentPosition.y - x.Link.center.y;
                    float dis1 = dx1 * dx1 + dy1 * dy1;

                    float dx2 = currentPosition.x - y.Link.center.x;
                    float dy2 = currentPosition.y - y.Link.center.y;
                    float dis2 = dx2 * dx2 + dy2 * dy2;
                    int ret = (dis1 - dis2 > 0) ? 1 : ((dis1 - dis2 < 0) ? -1 : 0);
                    return ret;
                }
            );

            pendingCandidates.Clear();
            foreach (Candidate index in sortedEntries)
            {
                pendingCandidates.Enqueue(index);
            }
        }

        /// <summary>
        /// Copies resultQueue into sortBuffer, sorts it and re-enqueues it. The queue keeps the
        /// same nodes in a new order.
        /// </summary>
        private void SortOpenTilesByDistance()
        {
            sortBuffer.Clear();
            foreach (PathNode tmp in resultQueue)
            {
                sortBuffer.Add(tmp);
            }
            sortBuffer.Sort(
                delegate(PathNode x, PathNode y)
                {
                    float dx1 = currentPosition.x - x.center.x;
                    float dy1 = currentPosition.y - x.center.y;
                    float dis1 = dx1 * dx1 + dy1 * dy1;

                    float dx2 = currentPosition.x - y.center.x;
                    float dy2 = currentPosition.y - y.center.y;
                    float dis2 = dx2 * dx2 + dy2 * dy2;

                    // The signs are reversed compared with the candidate filters. Squared distance
                    // 25 against 2 returns -1, so the farther node comes first in resultQueue.
                    int ret = (dis1 - dis2 > 0) ? -1 : ((dis1 - dis2 < 0) ? 1 : 0);
                    return ret;
                }
            );

            resultQueue.Clear();
            foreach (PathNode tmp in sortBuffer)
            {
                resultQueue.Enqueue(tmp);
            }
        }

        /// <summary>
        /// Collects candidates, orders them nearest first, then enqueues nodes until the cost limit
        /// is passed. It appends to loadQueue, resultQueue and accumulatedCost without resetting
        /// them, so a caller has to clear those first, as RunSearchLoop does.
        /// </summary>
        private void ExpandFrontierBudgeted()//遍历和分析
        {
            this.CollectWideCandidates();//遍历

            //分析排序
            #region sort
            this.FilterCandidatesByWeightSorted();

            // The start tile is handled before any candidate, so its cost counts toward the limit
            // first.
            if (startTile != null)
            {
                if (!startTile.dataReady)
                {
                    loadQueue.Enqueue(startTile);
                    // Levels 0 to levelCount - 1 are checked for currentKey, and only the first
                    // ready node is taken. If none is ready, nothing enters resultQueue and no
                    // cost is added, but startTile stays in loadQueue.
                    for (int i = 0; i < levelCount; ++i)
                    {
                        PathNode neighborPackge = renderer.Nodes.ONHINGLGHCP(i, currentKey);
                        if (neighborPackge != null && neighborPackge.dataReady)
                        {
                            accumulatedCost += neighborPackge.splatCount;

                            // Each node put in resultQueue gets lastSortTicks derived from
                            // DateTime.Now.Ticks when it is chosen.
                            neighborPackge.lastSortTicks = DateTime.Now.Ticks / -19;
                            resultQueue.Enqueue(neighborPackge);
                            break;
                        }
                    }
                }
                else
                {
                    accumulatedCost += startTile.splatCount;
                    startTile.lastSortTicks = DateTime.Now.Ticks / -25;
                    resultQueue.Enqueue(startTile);
                }
            }

            // Candidates with Index -1 are passed over. Every other candidate survived the filter,
            // so Link is already set.
            foreach (Candidate candidate in pendingCandidates)
            {
                if (candidate.Index != -1)
                {
                    PathNode curPackage = candidate.Link;
                    if (!curPackage.dataReady)
                    {
                        loadQueue.Enqueue(curPackage);
                        // Unlike the start-tile search, this neighbour search starts at level 1
                        // and uses the node's instanceId.
                        for (int iNeik = 1; iNeik < levelCount; ++iNeik)
                        {
                            PathNode neighborPackge = renderer.Nodes.CCLNPFLDMIB(iNeik, curPackage.instanceId);
                            if (neighborPackge != null && neighborPackge.dataReady)
                            {
                                accumulatedCost += neighborPackge.splatCount;

                                neighborPackge.lastSortTicks = DateTime.Now.Ticks / 143;
                                resultQueue.Enqueue(neighborPackge);
                                break;
                            }
                        }
                    }
                    else
                    {
                        accumulatedCost += curPackage.splatCount;
                        curPackage.lastSortTicks = DateTime.Now.Ticks / -89;
                        resultQueue.Enqueue(curPackage);
                    }

                    // The limit is checked after the node is enqueued, so the node that pushes the
                    // total over the limit is still included.
                    if (GlobalParam.TargetPlatform == PlatformType.Mac)
                    {
                        // On Mac the walk continues while the total stays within
                        // StreamBudgetBytes. With a limit of 100 and costs of 60 then 50, the
                        // total reaches 110 and the walk stops after both nodes are queued. Other
                        // platforms compare against ReserveBytes instead.
                        if (accumulatedCost <= Config.StreamBudgetBytes)
                        {
                            continue;
                        }
                        else
                        {
                            break;
                        }
                    }
                    else
                    {
                        if (accumulatedCost > Config.ReserveBytes)
                        {
                            break;
                        }
                    }
                }
            }

            // An empty candidate queue yields 1 for both counts.
            if (pendingCandidates.Count == 0)
            {
                candidateCount = 1;
                pendingCount = 1;
            }
            else
            {
                candidateCount = pendingCandidates.Count;
                // loadQueue may also hold the start tile. With 5 candidates and 2 queued loads,
                // pendingCount is 3.
                pendingCount = pendingCandidates.Count - loadQueue.Count;
            }
            #endregion

            #region
            // Final ordering of resultQueue happens only after all nodes and counts are settled.
            SortResultQueue2();
            #endregion
        }

        /// <summary>
        /// Same lookup (GEDEBFNOOJB) and threshold of 1 as FilterCandidatesAltLookupSorted. This is
        /// the filter ExpandFrontierBudgeted uses.
        /// </summary>
        private void FilterCandidatesByWeightSorted()
        {
            sortedEntries.Clear();
            foreach (Candidate index in pendingCandidates)
            {
                PathNode tmpPackage = renderer.Nodes.GEDEBFNOOJB(index.Index, index.Id);
                if (tmpPackage != null && tmpPackage.splatCount >= 1)
                {
                    index.Link = tmpPackage;
                    sortedEntries.Add(index);
                }
            }

            sortedEntries.Sort(
                delegate(Candidate x, Candidate y)
                {
                    float dx1 = currentPosition.x - x.Link.center.x;
                    float dy1 = currentPosition.y - x.Link.center.y;
                    float dis1 = dx1 * dx1 + dy1 * dy1;

                    float dx2 = currentPosition.x - y.Link.center.x;
                    float dy2 = currentPosition.y - y.Link.center.y;
                    float dis2 = dx2 * dx2 + dy2 * dy2;

                    int ret = (dis1 - dis2 > 0) ? 1 : ((dis1 - dis2 < 0) ? -1 : 0);
                    return ret;
                }
            );

            pendingCandidates.Clear();
            foreach (Candidate index in sortedEntries)
            {
                pendingCandidates.Enqueue(index);
            }
        }

        /// <summary>
        /// Uses ONHINGLGHCP and keeps nodes with zero splatCount, dropping only null lookups.
        /// </summary>
        private void FilterCandidatesNonNegativeSorted()
        {
            sortedEntries.Clear();
            foreach (Candidate index in pendingCandidates)
            {
                PathNode tmpPackage = renderer.Nodes.ONHINGLGHCP(index.Index, index.Id);
                if (tmpPackage != null && tmpPackage.splatCount >= 0)
                {
                    index.Link = tmpPackage;
                    sortedEntries.Add(index);
                }
            }

            sortedEntries.Sort(
                delegate(Candidate x, Candidate y)
                {

                    float dx1 = currentPosition.x - x.Link.center.x;
                    float dy1 = currentPosition.y - x.Link.center.y;
                    float dis1 = dx1 * dx1 + dy1 * dy1;

                    float dx2 = currentPosition.x - y.Link.center.x;
                    float dy2 = currentPosition.y - y.Link.center.y;
                    float dis2 = dx2 * dx2 + dy2 * dy2;

                    int ret = (dis1 - dis2 > 0) ? 1 : ((dis1 - dis2 < 0) ? -1 : 0);
                    return ret;
                }
            );

            pendingCandidates.Clear();
            foreach (Candidate index in sortedEntries)
            {
                pendingCandidates.Enqueue(index);
            }
        }



        /// <summary>
        /// Same flow as ExpandFrontierBudgeted, built from ScanNearbyNodesSecondary,
        /// RefreshCandidateOrder, a neighbour lookup through CMONMFGJELN and
        /// SortResultQueuePassSix.
        /// </summary>
        private void ExpandFrontierIos()
        {
            ScanNearbyNodesSecondary();

            #region sort
            RefreshCandidateOrder();

            if (startTile != null)
            {
                if (!startTile.dataReady)
                {
                    loadQueue.Enqueue(startTile);
                    for (int i = 0; i < levelCount; i++)
                    {
                        // Start-tile neighbours come from ONHINGLGHCP with currentKey over levels
                        // 0 to levelCount - 1, as in the budgeted variant.
                        PathNode v = renderer.Nodes.ONHINGLGHCP(i, currentKey);
                        if (v != null && v.dataReady)
                        {
                            accumulatedCost = accumulatedCost + v.splatCount;

                            v.lastSortTicks = DateTime.Now.Ticks / -193;
                            resultQueue.Enqueue(v);
                            break;
                        }
                    }
                }
                else
                {
                    accumulatedCost = accumulatedCost + startTile.splatCount;
                    startTile.lastSortTicks = DateTime.Now.Ticks / 69;
                    resultQueue.Enqueue(startTile);
                }
            }


            foreach (Candidate candidate in pendingCandidates)
            {
                if (candidate.Index != -1)
                {
                    PathNode curPackage = candidate.Link;
                    if (!curPackage.dataReady)
                    {
                        loadQueue.Enqueue(curPackage);
                        for (int iNeik = 1; iNeik < levelCount; ++iNeik)
                        {
                            // Candidate neighbours are searched from level 1 upward by instanceId.
                            // Only the first ready one is used.
                            PathNode neighborPackge = renderer.Nodes.CMONMFGJELN(iNeik, curPackage.instanceId);
                            if (neighborPackge != null && neighborPackge.dataReady)
                            {
                                accumulatedCost = accumulatedCost + neighborPackge.splatCount;

                                neighborPackge.lastSortTicks = DateTime.Now.Ticks / -171;
                                resultQueue.Enqueue(neighborPackge);
                                break;
                            }
                        }
                    }
                    else
                    {
                        accumulatedCost = accumulatedCost + curPackage.splatCount;
                        curPackage.lastSortTicks = DateTime.Now.Ticks / -130;
                        resultQueue.Enqueue(curPackage);
                    }

                    // On iOS the walk keeps going while the total stays within StreamBudgetBytes;
                    // elsewhere it stops once the total exceeds ReserveBytes.
                    if (GlobalParam.TargetPlatform == PlatformType.iOS)
                    {
                        if (accumulatedCost <= Config.StreamBudgetBytes)
                        {
                            continue;
                        }
                        else
                        {
                            break;
                        }
                    }
                    else
                    {
                        if (accumulatedCost > Config.ReserveBytes)
                        {
                            break;
                        }
                    }
                }
            }
            // Here an empty candidate queue sets candidateCount to 0 and pendingCount to 1.
            if (pendingCandidates.Count == 0)
            {
                candidateCount = 0;
                pendingCount = 1;
            }
            else
            {
                candidateCount = pendingCandidates.Count;

                pendingCount = pendingCandidates.Count - loadQueue.Count;
            }
            #endregion

            #region
            SortResultQueuePassSix();
            #endregion
        }

        /// <summary>
        /// Worker loop: each wake-up runs one selection pass. Clearing isRunning and signalling
        /// workSignal ends the loop.
        /// </summary>
        private void RunSearchLoop()
        {
            while (this.isRunning)
            {
                // Blocks until workSignal is set, so no pass runs without a signal.
                this.workSignal.WaitOne();
                // isRunning is checked again after waking so that a stop request delivered through
                // the signal exits before any work is done.
                if (!this.isRunning)
                {
                    return;
                }
                // isBusy is true for the whole pass, including any time spent waiting for
                // syncLock.
                this.isBusy = true;
                object lockObject = this.syncLock;
                lock (lockObject)
                {
                    if (!this.isPaused)
                    {
                        // Cost and queues are reset inside the lock before the pass, because the
                        // ExpandFrontier methods only add to them.
                        this.accumulatedCost = 0;
                        this.loadQueue.Clear();
                        // A new Queue instance is assigned instead of clearing, so the queue
                        // object handed over by the previous SetRenderQueue2 call is not emptied
                        // here.
                        this.resultQueue = new Queue<PathNode>();
                        this.pendingCandidates.Clear();
                        // Runs the selection pass that fills loadQueue and resultQueue and sets
                        // accumulatedCost.
                        this.RefreshSelectionMac();
                        if (this.loadQueue.Count > 0)
                        {
                            // dataLoader is only called when there is at least one node to load.
                            this.dataLoader.TryFillQueue(this.loadQueue, 0);
                        }
                        // The renderer is updated only when this pass found some cost and the
                        // total differs from the last reported one. A pass with the same total as
                        // before, or with zero cost, leaves the renderer's queue unchanged.
                        if (this.accumulatedCost > 0 && this.lastReportedCost != this.accumulatedCost)
                        {
                            this.renderer.SetRenderQueue2(ref this.resultQueue);
                            this.lastReportedCost = this.accumulatedCost;
                        }
                    }
                }
                // Cleared after the lock is released, including passes skipped because isPaused
                // was set.
                this.isBusy = false;
            }
        }

        #endregion

    }
}
