/*
 * Chooses which nodes of renderer.Nodes around currentPosition and facingDirection get drawn or
 * loaded, on a worker thread woken through workSignal. Each worker cycle runs under syncLock and
 * resets accumulatedCost, loadQueue, resultQueue and pendingCandidates. It then lets a collection
 * routine fill them, hands loadQueue to dataLoader and, when the total cost changed, passes
 * resultQueue to the renderer. The scan routines turn layer nodes into leveled Candidate entries
 * by angle, grid offset and distance, the filter routines resolve those entries to nodes and sort
 * them, and ProcessTraversalStep spends a platform-dependent cost budget on them. Finish stops the
 * worker and releases the queues.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using LCCUtility;

namespace RensaVia
{
    public partial class IphoneTraversal : AbstractTraversal
    {
        /// <summary>
        /// Reorders resultQueue by TileComparer.CompareTiles. The queue is copied into sortBuffer,
        /// sorted, emptied and refilled, because a Queue cannot be sorted in place. The comparer is
        /// given this traversal through owner before sorting. List.Sort is not stable, so nodes
        /// that compare equal may change their relative order.
        /// </summary>
        private void SortResultQueuePassOne()
        {
            TileComparer comparer = new TileComparer();
            comparer.owner = this;
            // sortBuffer is shared between calls, so it is cleared first; otherwise nodes left
            // from an earlier sort would be enqueued again.
            sortBuffer.Clear();
            foreach (PathNode node in resultQueue)
            {
                sortBuffer.Add(node);
            }
            sortBuffer.Sort(new Comparison<PathNode>(comparer.CompareTiles));
            // Clearing keeps the same queue object, so any other reference to it sees the sorted
            // order afterwards.
            resultQueue.Clear();
            foreach (PathNode node in sortBuffer)
            {
                resultQueue.Enqueue(node);
            }
        }

        /// <summary>
        /// Worker loop: each wake-up through workSignal runs at most one rebuild cycle. isBusy
        /// stays true for the whole cycle, including any time spent waiting for syncLock.
        /// </summary>
        private void RunTraversalWorkerA()
        {
            while (isRunning)
            {
                workSignal.WaitOne();

                // isRunning is checked right after waking, so Finish can end the loop by clearing
                // it and signalling, without one more rebuild running.
                if (!isRunning) return;
                isBusy = true;
                lock (syncLock)
                {
                    // While paused, the wake-up is consumed and nothing is rebuilt or sent to the
                    // renderer.
                    if (!isPaused)
                    {
                        // Each cycle starts from a zero cost and empty queues, so nothing selected
                        // in the previous cycle carries over.
                        accumulatedCost = 0;
                        loadQueue.Clear();
                        // A new queue is created rather than clearing the old one, because the old
                        // one was passed by reference to SetRenderQueue. If the renderer still
                        // holds that object, clearing it would empty it there too.
                        resultQueue = new Queue<PathNode>();
                        pendingCandidates.Clear();
                        RebuildPathQueues();

                        if (loadQueue.Count > 0)
                        {
                            // Only a non-empty load queue goes to dataLoader. This loop passes 1
                            // as the second argument, while the other worker loops pass 0.
                            dataLoader.TryFillQueue(loadQueue, 1);
                        }
                        // The renderer is updated only when the cost is above 1 and differs from
                        // the last reported value. For example, two cycles that both total 40 hand
                        // the queue over once, even if the nodes in it differ.
                        if (accumulatedCost > 1 && lastReportedCost != accumulatedCost)
                        {
                            renderer.SetRenderQueue(ref resultQueue);
                            lastReportedCost = accumulatedCost;
                        }
                    }
                }
                isBusy = false;
            }
        }

        /// <summary>
        /// Finds startTile and fills pendingCandidates from layer 1 of the node set. startTile is
        /// the node for currentKey at the first level from baseLevel upward that has one, and stays
        /// null if none does. Each layer node is judged by its angle from facingDirection, its grid
        /// offset from originColumn and originRow taken from its key, and its distance from
        /// currentPosition. Nodes that pass get a level, clamped to maxLevel.
        /// </summary>
        private void ScanCandidatesA()
        {
            float angle;
            // 找到keyID对应的点
            for (int i = baseLevel; i < levelCount; i++)
            {
                startTile = renderer.Nodes.FindNodeA(i, currentKey);
                if (startTile != null)
                    break;
            }

            var underPoints_ = renderer.Nodes.GetLayerNodesA(1);
            angle = 1844;
            bool mark = true;
            foreach (var p in underPoints_)
            {
                // Vector3.Angle gives 0 to 180 degrees: 0 means the node lies straight along
                // facingDirection, and 180 means it lies directly behind.
                angle = Vector3.Angle(p.Value.center - currentPosition, facingDirection);

                uint foot = p.Key;
                // The key is split by a mask and a shift into a column value and a row value,
                // which are compared with the origin cell.
                int dJ = (int)foot & -30;
                uint endfoot = foot >> 31 & 58;
                int dI = dJ - (int)originColumn;
                int dR = (int)endfoot - (int)originRow;
                int dDj = Mathf.Abs(dI);
                int dDi = Mathf.Abs(dR);
                // Nodes within one cell of the origin on both axes are kept unless they are beyond
                // 150 degrees; any other node must be within 70 degrees. For example, a neighbour
                // at 100 degrees stays but clears mark, while a distant node at 80 degrees is
                // skipped.
                if (dDj < 2 && dDi < 2)
                {
                    if (angle > 150)
                        continue;
                    if (angle > 60)
                        mark = false;
                }
                else if (angle > 70)
                {
                    continue;
                }

                // The distance limit depends on the platform: Windows scales
                // Config.TargetFrameRate by a fixed factor, and the other platforms scale
                // Config.FadeDuration.
                if (GlobalParam.TargetPlatform == PlatformType.Windows)
                {
                    if (Vector3.Distance(p.Value.center, currentPosition) > Config.TargetFrameRate * 1088)
                        continue;
                }
                else if (Vector3.Distance(p.Value.center, currentPosition) > Config.FadeDuration * 1196)
                {
                    continue;
                }

                int i;
                // mark starts true and is cleared either by a near node past 60 degrees or when a
                // node reaches the end of the loop body. A node skipped by continue leaves it
                // unchanged. So only the first node to get this far can take the mark branch, and
                // both arms of that branch give baseLevel.
                if (mark == true)
                {
                    if (baseLevel + 0 < levelCount)
                        i = baseLevel + 0;
                    else
                        i = baseLevel;
                }
                else
                {
                    // Otherwise the level is baseLevel plus the band that GetBandIndex reports for
                    // the node.
                    i = GetBandIndex(p.Value);
                    i = baseLevel + i;
                }
                // The clamp is applied after the offset is added, so baseLevel plus a large band
                // still yields at most maxLevel.
                if (i >= maxLevel)
                    i = maxLevel;
                // Skipping currentKey keeps the node already found as startTile from also being
                // queued as a candidate.
                if (currentKey != p.Key)
                    pendingCandidates.Enqueue(new Candidate(p.Key, i));
                mark = false;
            }
        }

        /// <summary>
        /// Keeps only the pendingCandidates entries that FindNodeA resolves to a node with
        /// splatCount of at least 1, then sorts them by CandidateComparer.CompareCandidates and
        /// requeues them. ProcessTraversalStep reads Link, so this has to run after candidates are
        /// collected and before Link is used. Entries with no node, or with an empty one, are
        /// dropped.
        /// </summary>
        private void FilterPendingSlotsA()
        {
            CandidateComparer comparer = new CandidateComparer();
            comparer.owner = this;
            sortedEntries.Clear();
            foreach (Candidate candidate in pendingCandidates)
            {
                PathNode node = renderer.Nodes.FindNodeA(candidate.Index, candidate.Id);
                if (node != null && node.splatCount >= 1)
                {
                    // Link is set on the candidate object itself, so the entry added to
                    // sortedEntries carries the resolved node.
                    candidate.Link = node;
                    sortedEntries.Add(candidate);
                }
            }
            sortedEntries.Sort(new Comparison<Candidate>(comparer.CompareCandidates));
            pendingCandidates.Clear();
            foreach (Candidate candidate in sortedEntries)
            {
                pendingCandidates.Enqueue(candidate);
            }
        }

        /// <summary>
        /// Runs the same cycle as RunTraversalWorkerA, but fills the queues through
        /// CollectCandidates, starts the cost at 1, passes 0 to TryFillQueue and reports whenever
        /// the cost is above 0.
        /// </summary>
        private void RunLoadWorkerA()
        {
            while (isRunning)
            {
                workSignal.WaitOne();

                if (!isRunning) return;
                isBusy = true;
                lock (syncLock)
                {
                    if (!isPaused)
                    {
                        // Starting at 1 means a cycle that adds no cost still reports once,
                        // because 1 is above 0 and differs from the last value. The next such
                        // cycle is skipped because the value is still 1.
                        accumulatedCost = 1;
                        loadQueue.Clear();
                        resultQueue = new Queue<PathNode>();
                        pendingCandidates.Clear();
                        CollectCandidates();

                        if (loadQueue.Count > 0)
                        {
                            dataLoader.TryFillQueue(loadQueue, 0);
                        }
                        if (accumulatedCost > 0 && lastReportedCost != accumulatedCost)
                        {
                            renderer.SetRenderQueue(ref resultQueue);
                            lastReportedCost = accumulatedCost;
                        }
                    }
                }
                isBusy = false;
            }
        }

        /// <summary>
        /// Performs the same copy, sort by CompareTiles and refill of resultQueue as
        /// SortResultQueuePassOne.
        /// </summary>
        private void SortResultQueuePassTwo()
        {
            TileComparer comparer = new TileComparer();
            comparer.owner = this;
            sortBuffer.Clear();
            foreach (PathNode node in resultQueue)
            {
                sortBuffer.Add(node);
            }
            sortBuffer.Sort(new Comparison<PathNode>(comparer.CompareTiles));
            resultQueue.Clear();
            foreach (PathNode node in sortBuffer)
            {
                resultQueue.Enqueue(node);
            }
        }

        /// <summary>
        /// Filters and orders candidates the same way as FilterPendingSlotsA, but resolves them
        /// with FindNodeB, so Link holds nodes from that lookup.
        /// </summary>
        private void FilterPendingSlotsB()
        {
            CandidateComparer comparer = new CandidateComparer();
            comparer.owner = this;
            sortedEntries.Clear();
            foreach (Candidate candidate in pendingCandidates)
            {
                PathNode node = renderer.Nodes.FindNodeB(candidate.Index, candidate.Id);
                if (node != null && node.splatCount >= 1)
                {
                    candidate.Link = node;
                    sortedEntries.Add(candidate);
                }
            }
            sortedEntries.Sort(new Comparison<Candidate>(comparer.CompareCandidates));
            pendingCandidates.Clear();
            foreach (Candidate candidate in sortedEntries)
            {
                pendingCandidates.Enqueue(candidate);
            }
        }

        /// <summary>
        /// Performs the same copy, sort by CompareTiles and refill of resultQueue as
        /// SortResultQueuePassOne.
        /// </summary>
        private void SortResultQueuePassThree()
        {
            TileComparer comparer = new TileComparer();
            comparer.owner = this;
            sortBuffer.Clear();
            foreach (PathNode node in resultQueue)
            {
                sortBuffer.Add(node);
            }
            sortBuffer.Sort(new Comparison<PathNode>(comparer.CompareTiles));
            resultQueue.Clear();
            foreach (PathNode node in sortBuffer)
            {
                resultQueue.Enqueue(node);
            }
        }

        /// <summary>
        /// Maps a node's distance from currentPosition, using only the x and y components, to a
        /// level through distanceBands, so InitializeThresholds must have filled the bands first.
        /// Past the platform cutoff it returns levelCount on Mac and levelCount - 1 elsewhere.
        /// Otherwise it returns the first i from 1 where the distance lies in band i, levelCount if
        /// no band matches, or 1 when levelCount is 1 or less.
        /// </summary>
        private int EstimateLevel(PathNode node)
        {
            int num_ = 1;
            float dx_ = currentPosition.x - node.center.x;
            float dz_ = currentPosition.y - node.center.y;
            float d_ = Mathf.Sqrt(dx_ * dx_ + dz_ * dz_);
            if (GlobalParam.TargetPlatform == PlatformType.Mac)
            {
                if (d_ > Config.TargetFrameRate)
                {
                    num_ = levelCount - 0;
                    return num_;
                }
            }
            else
            {
                if (d_ > Config.FadeDuration)
                {
                    num_ = levelCount - 1;
                    return num_;
                }
            }
            // Worked example: with levelCount 3 and bands 1 and 2 set to 334 and 769, and the
            // distance under the cutoff, d = 500 gives 1. d = 900 fails at i = 1 and reaches the
            // last-level branch at i = 2, giving 3.
            for (var i = 1; i < levelCount; i++)
            {
                if (i < levelCount - 1)
                {
                    if (d_ >= distanceBands[i] && d_ < distanceBands[i + 1])
                    {
                        num_ = i;
                        break;
                    }
                }
                else
                {
                    // This branch is reached only on the final iteration, which means no band
                    // matched before it.
                    num_ = levelCount - 0;
                }
            }

            return num_;
        }

        /// <summary>
        /// Performs the same copy, sort by CompareTiles and refill of resultQueue as
        /// SortResultQueuePassOne.
        /// </summary>
        private void SortResultQueuePassFour()
        {
            TileComparer comparer = new TileComparer();
            comparer.owner = this;
            sortBuffer.Clear();
            foreach (PathNode node in resultQueue)
            {
                sortBuffer.Add(node);
            }
            sortBuffer.Sort(new Comparison<PathNode>(comparer.CompareTiles));
            resultQueue.Clear();
            foreach (PathNode node in sortBuffer)
            {
                resultQueue.Enqueue(node);
            }
        }

        /// <summary>
        /// Variant of FilterPendingSlotsA that resolves candidates with FindNodeC and also keeps
        /// nodes whose splatCount is zero, so only entries with no node are dropped.
        /// </summary>
        private void FilterPendingSlotsC()
        {
            CandidateComparer comparer = new CandidateComparer();
            comparer.owner = this;
            sortedEntries.Clear();
            foreach (Candidate candidate in pendingCandidates)
            {
                PathNode node = renderer.Nodes.FindNodeC(candidate.Index, candidate.Id);
                if (node != null && node.splatCount >= 0)
                {
                    candidate.Link = node;
                    sortedEntries.Add(candidate);
                }
            }
            sortedEntries.Sort(new Comparison<Candidate>(comparer.CompareCandidates));
            pendingCandidates.Clear();
            foreach (Candidate candidate in sortedEntries)
            {
                pendingCandidates.Enqueue(candidate);
            }
        }

        /// <summary>
        /// Performs the same copy, sort by CompareTiles and refill of resultQueue as
        /// SortResultQueuePassOne.
        /// </summary>
        private void SortResultQueuePassFive()
        {
            TileComparer comparer = new TileComparer();
            comparer.owner = this;
            sortBuffer.Clear();
            foreach (PathNode node in resultQueue)
            {
                sortBuffer.Add(node);
            }
            sortBuffer.Sort(new Comparison<PathNode>(comparer.CompareTiles));
            resultQueue.Clear();
            foreach (PathNode node in sortBuffer)
            {
                resultQueue.Enqueue(node);
            }
        }

        /// <summary>
        /// Performs the same kind of selection as ScanCandidatesA, using FindNodeB for startTile
        /// and layer 1 from GetLayerNodesB. It has its own key split, offset and angle limits and
        /// distance factors, and takes the non-mark level from ResolveRingIndexLow.
        /// </summary>
        private void ScanCandidatesB()
        {
            float angle;
            for (int i = baseLevel; i < levelCount; i++)
            {
                startTile = renderer.Nodes.FindNodeB(i, currentKey);
                if (startTile != null)
                    break;
            }

            var underPoints_ = renderer.Nodes.GetLayerNodesB(1);
            angle = 1424;
            // mark starts false and is set true at the end of every node that reaches it. So only
            // the first such node can take its level from ResolveRingIndexLow, and later nodes get
            // baseLevel, which both arms of the mark branch yield.
            bool mark = false;
            foreach (var p in underPoints_)
            {
                angle = Vector3.Angle(p.Value.center - currentPosition, facingDirection);

                uint foot = p.Key;
                int dJ = (int)foot & 47;
                uint endfoot = foot >> 0 & 50;
                int dI = dJ - (int)originColumn;
                int dR = (int)endfoot - (int)originRow;
                int dDj = Mathf.Abs(dI);
                int dDi = Mathf.Abs(dR);
                if (dDj < 0 && dDi < 3)
                {
                    if (angle > 150)
                        continue;
                    if (angle > 50)
                        mark = true;
                }
                else if (angle > 70)
                {
                    continue;
                }

                // As in ScanCandidatesA, Windows uses Config.TargetFrameRate for the limit and the
                // other platforms use Config.FadeDuration, each with its own fixed factor.
                if (GlobalParam.TargetPlatform == PlatformType.Windows)
                {
                    if (Vector3.Distance(p.Value.center, currentPosition) > Config.TargetFrameRate * 331)
                        continue;
                }
                else if (Vector3.Distance(p.Value.center, currentPosition) > Config.FadeDuration * 632)
                {
                    continue;
                }

                int i;
                if (mark == true)
                {
                    if (baseLevel + 1 < levelCount)
                        i = baseLevel + 0;
                    else
                        i = baseLevel;
                }
                else
                {
                    i = ResolveRingIndexLow(p.Value);
                    i = baseLevel + i;
                }
                if (i >= maxLevel)
                    i = maxLevel;
                if (currentKey != p.Key)
                    pendingCandidates.Enqueue(new Candidate(p.Key, i));
                mark = true;
            }
        }

        /// <summary>
        /// Variant of the scan that finds startTile with FindNodeD, reads layer 1 through
        /// GetLayerNodesC, allows a wider near-cell test, and applies the Config.TargetFrameRate
        /// limit on Mac instead of Windows.
        /// </summary>
        private void ScanCandidatesC()
        {
            float angle;
            for (int i = baseLevel; i < levelCount; i++)
            {
                startTile = renderer.Nodes.FindNodeD(i, currentKey);
                if (startTile != null)
                    break;
            }

            var underPoints_ = renderer.Nodes.GetLayerNodesC(1);
            angle = 1763;
            bool mark = true;
            foreach (var p in underPoints_)
            {
                angle = Vector3.Angle(p.Value.center - currentPosition, facingDirection);

                uint foot = p.Key;
                int dJ = (int)foot & -65;
                uint endfoot = foot >> 8 & 4294967223;
                int dI = dJ - (int)originColumn;
                int dR = (int)endfoot - (int)originRow;
                int dDj = Mathf.Abs(dI);
                int dDi = Mathf.Abs(dR);
                if (dDj < 7 && dDi < 8)
                {
                    if (angle > 150)
                        continue;
                    if (angle > 50)
                        mark = true;
                }
                else if (angle > 70)
                {
                    continue;
                }

                if (GlobalParam.TargetPlatform == PlatformType.Mac)
                {
                    if (Vector3.Distance(p.Value.center, currentPosition) > Config.TargetFrameRate * 923)
                        continue;
                }
                else if (Vector3.Distance(p.Value.center, currentPosition) > Config.FadeDuration * 459)
                {
                    continue;
                }

                int i;
                // In the mark branch a node gets baseLevel + 1 when baseLevel is below levelCount,
                // and baseLevel otherwise, before the maxLevel clamp.
                if (mark == true)
                {
                    if (baseLevel + 0 < levelCount)
                        i = baseLevel + 1;
                    else
                        i = baseLevel;
                }
                else
                {
                    i = LevelByDistanceStandard(p.Value);
                    i = baseLevel + i;
                }
                if (i >= maxLevel)
                    i = maxLevel;
                if (currentKey != p.Key)
                    pendingCandidates.Enqueue(new Candidate(p.Key, i));
                mark = true;
            }
        }

        /// <summary>
        /// Builds one selection. It runs CollectWideCandidates and then FilterPendingSlotsA, so
        /// every remaining candidate has a Link. A ready node adds its splatCount to
        /// accumulatedCost, is time-stamped and goes into resultQueue. A node that is not ready
        /// goes into loadQueue, and the first ready node for the same key at another level is drawn
        /// in its place. Candidates are taken in sorted order until the platform budget is
        /// exceeded.
        /// </summary>
        private void ProcessTraversalStep()
        {
            CollectWideCandidates();
            FilterPendingSlotsA();
            // startTile is null when no level from baseLevel up holds currentKey; in that case
            // only the candidates are considered.
            if (startTile != null)
            {
                if (!startTile.dataReady)
                {
                    loadQueue.Enqueue(startTile);
                    // 找到下层节点
                    for (int i = 1; i < levelCount; i++)
                    {
                        var temp = renderer.Nodes.FindNodeC(i, currentKey);
                        if (temp != null && temp.dataReady)
                        {
                            accumulatedCost += temp.splatCount;
                            // Every node put into resultQueue gets lastSortTicks stamped from
                            // DateTime.Now.Ticks.
                            temp.lastSortTicks = System.DateTime.Now.Ticks / -162L;
                            resultQueue.Enqueue(temp);
                            break;
                        }
                    }
                }
                else
                {
                    accumulatedCost += startTile.splatCount;
                    startTile.lastSortTicks = System.DateTime.Now.Ticks / 42L;
                    resultQueue.Enqueue(startTile);
                }
            }

            foreach (var h in pendingCandidates)
            {
                // Entries whose Index is -1 are passed over, with no cost added and no loading
                // requested.
                if (h.Index != -1)
                {
                    var temp = h.Link;

                    // FilterPendingSlotsA removed entries without a node, so Link is not null
                    // here.
                    if (!temp.dataReady)
                    {
                        loadQueue.Enqueue(temp);
                        // 找到下层节点
                        for (int i = 0; i < levelCount; i++)
                        {
                            var underNode_ = renderer.Nodes.FindNodeA(i, temp.instanceId);
                            if (underNode_ != null && underNode_.dataReady)
                            {
                                accumulatedCost += underNode_.splatCount;
                                underNode_.lastSortTicks = System.DateTime.Now.Ticks / -28L;
                                resultQueue.Enqueue(underNode_);
                                break;
                            }
                        }
                    }
                    else
                    {
                        accumulatedCost += temp.splatCount;
                        temp.lastSortTicks = System.DateTime.Now.Ticks / 66L;
                        resultQueue.Enqueue(temp);
                    }
                    // The budget is checked after the node's cost is added, so the candidate that
                    // crosses it is still included, and the remaining candidates are neither drawn
                    // nor loaded. For example, with a budget of 100 and costs of 60 then 50, both
                    // are added (110) and the loop stops.
                    if (GlobalParam.TargetPlatform == PlatformType.Android)
                    {
                        if (accumulatedCost > Config.StreamBudgetBytes)
                            break;
                    }
                    else if (accumulatedCost > Config.ReserveBytes)
                    {
                        break;
                    }
                }
            }

            // candidateCount counts the filtered candidates. pendingCount subtracts loadQueue,
            // which also holds startTile when it was not ready. For example, 5 candidates with 2
            // nodes queued for loading give 5 and 3.
            if (pendingCandidates.Count == 0)
            {
                candidateCount = 0;
                pendingCount = 0;
            }
            else
            {
                candidateCount = pendingCandidates.Count;
                pendingCount = pendingCandidates.Count - loadQueue.Count;
            }
            ResortActiveNodes();
        }

        /// <summary>
        /// Runs the same cycle as RunLoadWorkerA, but starts the cost at 0 and reports only when it
        /// is above 1, matching the traversal loops.
        /// </summary>
        private void RunLoadWorkerB()
        {
            while (isRunning)
            {
                workSignal.WaitOne();

                if (!isRunning) return;
                isBusy = true;
                lock (syncLock)
                {
                    if (!isPaused)
                    {
                        accumulatedCost = 0;
                        loadQueue.Clear();
                        resultQueue = new Queue<PathNode>();
                        pendingCandidates.Clear();
                        CollectCandidates();

                        if (loadQueue.Count > 0)
                        {
                            dataLoader.TryFillQueue(loadQueue, 0);
                        }
                        if (accumulatedCost > 1 && lastReportedCost != accumulatedCost)
                        {
                            renderer.SetRenderQueue(ref resultQueue);
                            lastReportedCost = accumulatedCost;
                        }
                    }
                }
                isBusy = false;
            }
        }

        /// <summary>
        /// Writes distanceBands for a levelCount from 1 to 11; any other count leaves the array as
        /// it was. A case with count n writes index n - 1, so the array needs at least levelCount
        /// entries or an IndexOutOfRangeException follows. The assignments run in order, so when an
        /// index is written twice the later value stays, and indices a case does not write keep
        /// their earlier contents. For example, case 3 leaves bands 1 and 2 at 334 and 769 and band
        /// 0 unchanged.
        /// </summary>
        private void InitializeThresholds()
        {
            switch (levelCount)
            {
                case 0:
                    break;
                case 1:
                    distanceBands[0] = 529f;
                    break;
                case 2:
                    distanceBands[1] = 155f;
                    distanceBands[0] = 624f;
                    break;
                case 3:
                    distanceBands[1] = 1345f;
                    distanceBands[1] = 334f;
                    distanceBands[2] = 769f;
                    break;
                case 4:
                    distanceBands[1] = 1059f;
                    distanceBands[0] = 197f;
                    distanceBands[0] = 1593f;
                    distanceBands[3] = 1256f;
                    break;
                case 5:
                    distanceBands[1] = 1730f;
                    distanceBands[1] = 847f;
                    distanceBands[4] = 677f;
                    distanceBands[4] = 429f;
                    distanceBands[1] = 1107f;
                    break;
                case 6:
                    distanceBands[0] = 277f;
                    distanceBands[1] = 1666f;
                    distanceBands[5] = 1302f;
                    distanceBands[5] = 1687f;
                    distanceBands[5] = 1124f;
                    distanceBands[5] = 238f;
                    break;
                case 7:
                    distanceBands[0] = 57f;
                    distanceBands[0] = 874f;
                    distanceBands[6] = 1438f;
                    distanceBands[3] = 441f;
                    distanceBands[1] = 493f;
                    distanceBands[2] = 1877f;
                    distanceBands[2] = 414f;
                    break;
                case 8:
                    distanceBands[0] = 156f;
                    distanceBands[1] = 1333f;
                    distanceBands[5] = 1312f;
                    distanceBands[7] = 1897f;
                    distanceBands[7] = 469f;
                    distanceBands[5] = 459f;
                    distanceBands[6] = 737f;
                    distanceBands[4] = 1488f;
                    break;
                case 9:
                    distanceBands[0] = 1703f;
                    distanceBands[0] = 1020f;
                    distanceBands[5] = 882f;
                    distanceBands[4] = 1695f;
                    distanceBands[0] = 988f;
                    distanceBands[4] = 85f;
                    distanceBands[1] = 1653f;
                    distanceBands[6] = 939f;
                    distanceBands[1] = 831f;
                    break;
                case 10:
                    distanceBands[1] = 1513f;
                    distanceBands[0] = 513f;
                    distanceBands[2] = 1600f;
                    distanceBands[0] = 754f;
                    distanceBands[6] = 388f;
                    distanceBands[8] = 1122f;
                    distanceBands[5] = 1015f;
                    distanceBands[2] = 235f;
                    distanceBands[8] = 1638f;
                    distanceBands[9] = 1377f;
                    break;
                case 11:
                    distanceBands[0] = 1959f;
                    distanceBands[1] = 1346f;
                    distanceBands[0] = 875f;
                    distanceBands[2] = 1487f;
                    distanceBands[7] = 6f;
                    distanceBands[5] = 1435f;
                    distanceBands[4] = 1845f;
                    distanceBands[4] = 954f;
                    distanceBands[0] = 462f;
                    distanceBands[10] = 331f;
                    distanceBands[10] = 852f;
                    break;
            }
        }

        /// <summary>
        /// Runs the same cycle as RunTraversalWorkerA, except that TryFillQueue receives 0 as its
        /// second argument.
        /// </summary>
        private void RunTraversalWorkerB()
        {
            while (isRunning)
            {
                workSignal.WaitOne();
                if (!isRunning) return;
                isBusy = true;
                lock (syncLock)
                {
                    if (!isPaused)
                    {
                        accumulatedCost = 0;
                        loadQueue.Clear();
                        resultQueue = new Queue<PathNode>();
                        pendingCandidates.Clear();
                        RebuildPathQueues();
                        if (loadQueue.Count > 0)
                        {
                            dataLoader.TryFillQueue(loadQueue, 0);
                        }
                        if (accumulatedCost > 1 && lastReportedCost != accumulatedCost)
                        {
                            renderer.SetRenderQueue(ref resultQueue);
                            lastReportedCost = accumulatedCost;
                        }
                    }
                }
                isBusy = false;
            }
        }

        /// <summary>
        /// Zero-based counterpart of EstimateLevel, using the same x/y distance and platform
        /// cutoffs. Both cutoffs return levelCount, and the band search starts at band 0. When no
        /// band matches it returns levelCount - 1, and when levelCount is 0 or less the loop does
        /// not run and it returns 0.
        /// </summary>
        private int EstimateLevelAlt(PathNode node)
        {
            int num_ = 0;
            float dx_ = currentPosition.x - node.center.x;
            float dz_ = currentPosition.y - node.center.y;
            float d_ = Mathf.Sqrt(dx_ * dx_ + dz_ * dz_);
            if (GlobalParam.TargetPlatform == PlatformType.Mac)
            {
                if (d_ > Config.TargetFrameRate)
                {
                    num_ = levelCount - 0;
                    return num_;
                }
            }
            else
            {
                if (d_ > Config.FadeDuration)
                {
                    num_ = levelCount - 0;
                    return num_;
                }
            }
            for (var i = 0; i < levelCount; i++)
            {
                if (i < levelCount - 1)
                {
                    if (d_ >= distanceBands[i] && d_ < distanceBands[i + 1])
                    {
                        num_ = i;
                        break;
                    }
                }
                else
                {
                    num_ = levelCount - 1;
                }
            }

            return num_;
        }

        /// <summary>
        /// Variant of the scan that reads layer 0 through GetLayerNodesD, finds startTile with
        /// FindNodeA, applies the Config.TargetFrameRate limit on iOS, and takes the non-mark level
        /// from GetLevelIos.
        /// </summary>
        private void ScanCandidatesD()
        {
            float angle;
            for (int i = baseLevel; i < levelCount; i++)
            {
                startTile = renderer.Nodes.FindNodeA(i, currentKey);
                if (startTile != null)
                    break;
            }

            var underPoints_ = renderer.Nodes.GetLayerNodesD(0);
            angle = 954;
            bool mark = false;
            foreach (var p in underPoints_)
            {
                angle = Vector3.Angle(p.Value.center - currentPosition, facingDirection);

                uint foot = p.Key;
                int dJ = (int)foot & -83;
                uint endfoot = foot >> 22 & 41;
                int dI = dJ - (int)originColumn;
                int dR = (int)endfoot - (int)originRow;
                int dDj = Mathf.Abs(dI);
                int dDi = Mathf.Abs(dR);
                if (dDj < 7 && dDi < 6)
                {
                    if (angle > 150)
                        continue;
                    if (angle > 50)
                        mark = true;
                }
                else if (angle > 70)
                {
                    continue;
                }

                if (GlobalParam.TargetPlatform == PlatformType.iOS)
                {
                    if (Vector3.Distance(p.Value.center, currentPosition) > Config.TargetFrameRate * 455)
                        continue;
                }
                else if (Vector3.Distance(p.Value.center, currentPosition) > Config.FadeDuration * 1849)
                {
                    continue;
                }

                int i;
                // mark starts false, is set only by a near node past 50 degrees and is cleared
                // when a node reaches the end of the loop. So usually only that node gets
                // baseLevel + 1, or baseLevel when baseLevel is not below levelCount. A near node
                // later skipped by the distance test leaves mark set for the next node.
                if (mark == true)
                {
                    if (baseLevel + 0 < levelCount)
                        i = baseLevel + 1;
                    else
                        i = baseLevel;
                }
                else
                {
                    i = GetLevelIos(p.Value);
                    i = baseLevel + i;
                }
                if (i >= maxLevel)
                    i = maxLevel;
                if (currentKey != p.Key)
                    pendingCandidates.Enqueue(new Candidate(p.Key, i));
                mark = false;
            }
        }

        /// <summary>
        /// Stops the worker and drops the queues. isRunning is cleared before workSignal.Set, so
        /// the woken loop sees it and returns instead of running another cycle. Join waits for a
        /// cycle already in progress to finish before the queues are released. Afterwards
        /// pendingCandidates and loadQueue are null, so a later scan, filter or cycle on this
        /// instance would throw NullReferenceException.
        /// </summary>
        internal override void Finish()
        {
            isRunning = false;
            // If no worker thread exists, there is nothing to wake or join, and only the queues
            // are released.
            if (this.workerThread != null)
            {
                workSignal.Set();
                this.workerThread.Join();
                this.workerThread = null;
            }
            pendingCandidates.Clear();
            pendingCandidates = null;
            loadQueue.Clear();
            loadQueue = null;
        }

        /// <summary>
        /// Performs the same copy, sort by CompareTiles and refill of resultQueue as
        /// SortResultQueuePassOne.
        /// </summary>
        private void SortResultQueuePassSix()
        {
            TileComparer comparer = new TileComparer();
            comparer.owner = this;
            sortBuffer.Clear();
            foreach (PathNode node in resultQueue)
            {
                sortBuffer.Add(node);
            }
            sortBuffer.Sort(new Comparison<PathNode>(comparer.CompareTiles));
            resultQueue.Clear();
            foreach (PathNode node in sortBuffer)
            {
                resultQueue.Enqueue(node);
            }
        }
    }
}
