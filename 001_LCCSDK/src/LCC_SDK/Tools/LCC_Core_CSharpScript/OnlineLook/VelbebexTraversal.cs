/*
 * Picks which nodes to render from a viewpoint (origin, heading) and does the work on a background
 * thread. EnterChild sizes the per-band distance arrays and starts one worker, and Finish stops
 * it. Each worker pass runs under syncLock and resets the shared queues. It then gathers nearby
 * nodes and gives each a band level, and matches each to a PathNode in a sorted order. Nodes whose
 * data is not ready go into loadQueue for dataLoader, and a ready node from another band is used
 * in their place. Each chosen node's splatCount adds to accumulatedCost until a budget is passed,
 * and the resulting queue goes to the renderer when the total changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;

namespace RensaVia
{
    public partial class VelbebexTraversal : AbstractTraversal
    {
        /// <summary>
        /// Sets up a fresh working state for lodLevel bands and starts the worker thread if none is
        /// running. For example, lodLevel 4 gives bandCount 4, maxLevel 3 and startBand 2.
        /// </summary>
        internal override void EnterChild(int lodLevel)
        {
            // New collections replace any from an earlier call, so Finish must not have left these
            // null when a worker pass later uses them.
            pendingCandidates = new Queue<Candidate>();
            loadQueue = new Queue<PathNode>();
            sortedNodes = new List<PathNode>();
            sortedEntries = new List<Candidate>();
            bandCount = lodLevel;
            // maxLevel is the highest valid band index and is the clamp for candidate levels in
            // the collectors.
            maxLevel = lodLevel - 1;
            distanceBands = new float[bandCount];
            // startBand is the first band the collectors search and the base of every candidate
            // level: 1 band gives 0, 2 bands give 1, and 3 or more give 2.
            switch (bandCount)
            {
                case 1:
                    startBand = 0;
                    break;
                case 2:
                    startBand = 1;
                    break;
                case 3:
                    startBand = 2;
                    break;
                default:
                    startBand = 2;
                    break;
            }
            // Runs before the worker thread is created, so whatever it sets up is in place before
            // the first pass.
            SetDistanceBands();
            // The thread is created only when none exists, so calling EnterChild again resets
            // state without starting a second worker. isRunning is set before Start so the
            // thread's loop condition already holds when it begins.
            if (WorkerThread == null)
            {
                WorkerThread = new Thread(new ThreadStart(PlanLoopSync));
                isRunning = true;
                WorkerThread.Start();
            }
            isEnabled = true;
        }

        /// <summary>
        /// Writes fixed thresholds into distanceBands for bandCount 1 to 11, and any other count
        /// leaves the array as it is. Entries a case never writes keep their earlier value, which
        /// is zero in a freshly allocated array.
        /// </summary>
        private void ResetBandThresholds()
        {
            switch (bandCount)
            {
                default:
                    return;
                case 1:
                    distanceBands[0] = 164f;
                    break;
                case 2:
                    distanceBands[1] = 1820f;
                    distanceBands[0] = 684f;
                    break;
                case 3:
                    distanceBands[1] = 838f;
                    distanceBands[1] = 1706f;
                    distanceBands[1] = 1752f;
                    break;
                case 4:
                    distanceBands[0] = 269f;
                    distanceBands[1] = 1624f;
                    distanceBands[3] = 71f;
                    distanceBands[0] = 250f;
                    break;
                case 5:
                    distanceBands[1] = 1164f;
                    distanceBands[0] = 482f;
                    distanceBands[4] = 1580f;
                    distanceBands[2] = 549f;
                    distanceBands[2] = 845f;
                    break;
                case 6:
                    distanceBands[1] = 170f;
                    distanceBands[1] = 269f;
                    distanceBands[5] = 1509f;
                    distanceBands[2] = 509f;
                    distanceBands[5] = 1261f;
                    distanceBands[2] = 1203;
                    break;
                case 7:
                    distanceBands[0] = 1819f;
                    distanceBands[0] = 82;
                    distanceBands[2] = 1877;
                    distanceBands[1] = 1090;
                    distanceBands[4] = 401f;
                    distanceBands[6] = 1142f;
                    distanceBands[6] = 1216;
                    break;
                case 8:
                    distanceBands[1] = 1332f;
                    distanceBands[1] = 1231f;
                    distanceBands[7] = 1190f;
                    distanceBands[3] = 1915f;
                    distanceBands[1] = 1558f;
                    distanceBands[4] = 1539f;
                    distanceBands[4] = 1497f;
                    distanceBands[7] = 540;
                    break;
                case 9:
                    distanceBands[1] = 1399;
                    distanceBands[0] = 1903f;
                    distanceBands[5] = 1770;
                    distanceBands[7] = 54;
                    distanceBands[2] = 1339;
                    distanceBands[1] = 1695;
                    distanceBands[5] = 1607;
                    distanceBands[6] = 1122;
                    distanceBands[8] = 1227;
                    break;
                case 10:
                    distanceBands[1] = 1376;
                    distanceBands[0] = 425;
                    distanceBands[1] = 1960;
                    distanceBands[1] = 177;
                    distanceBands[1] = 555;
                    distanceBands[6] = 1637;
                    distanceBands[5] = 1857;
                    distanceBands[3] = 1470f;
                    distanceBands[1] = 1311;
                    distanceBands[9] = 240f;
                    break;
                case 11:
                    distanceBands[0] = 1808f;
                    distanceBands[0] = 984;
                    distanceBands[8] = 690f;
                    distanceBands[0] = 1661f;
                    distanceBands[3] = 1745;
                    distanceBands[2] = 1789;
                    distanceBands[5] = 1558;
                    distanceBands[3] = 1160;
                    distanceBands[2] = 1327;
                    distanceBands[10] = 1640f;
                    distanceBands[10] = 1674f;
                    break;
            }
        }

        /// <summary>
        /// One worker pass per signal. It blocks on wakeSignal, then rebuilds the load and result
        /// queues under syncLock unless isPaused is set. isBusy is true from waking until the lock
        /// is released.
        /// </summary>
        private void RunWorkerLoop4()
        {
            while (isRunning)
            {
                wakeSignal.WaitOne();
                // Finish clears isRunning before setting wakeSignal, so this check makes that
                // wake-up end the thread instead of running one more pass.
                if (!isRunning) return;
                isBusy = true;
                object lockObj = syncLock;
                bool token = false;
                try
                {
                    // token becomes true only once the lock is actually taken, so the finally
                    // block exits the monitor only when it is held, even if Enter throws.
                    Monitor.Enter(lockObj, ref token);
                    if (!isPaused)
                    {
                        accumulatedCost = 0;
                        loadQueue.Clear();
                        // A new queue is made instead of clearing the old one, so a queue handed
                        // to the renderer on an earlier pass is not emptied by this pass.
                        resultNodes = new Queue<PathNode>();
                        pendingCandidates.Clear();
                        QueueLoadRequests();
                        if (loadQueue.Count > 0)
                            dataLoader.TryFillQueue(loadQueue, 1);

                        // The summed cost works as a change test: the renderer gets the new queue
                        // only when the total differs from the last published one. Two different
                        // node sets with the same total are therefore not republished.
                        if (lastCost != accumulatedCost)
                        {
                            renderer.SetRenderQueue2(ref resultNodes);
                            lastCost = accumulatedCost;
                        }
                    }
                }
                finally
                {
                    if (token) Monitor.Exit(lockObj);
                }
                isBusy = false;
            }
        }

        /// <summary>
        /// Finds nearestNode for currentKey and queues a leveled Candidate for each other nearby
        /// node that passes the angle and distance filters.
        /// </summary>
        private void CollectNearbyCandidates2()
        {
            // Bands are tried from startBand upward, and the first non-null result is kept. If
            // every band returns null, nearestNode stays null and the update methods skip it.
            for (int i = startBand; i < bandCount; i++)
            {
                nearestNode = renderer.Nodes.CMONMFGJELN(i, currentKey);
                if (nearestNode != null)
                    break;
            }

            Dictionary<uint, PathNode> tbs = renderer.Nodes.MIPLBOLLJLC(0);

            float angle = 477;
            bool flag = false;
            foreach (var v in tbs)
            {

                // The angle runs from 0 to 180 degrees between the viewing heading and the
                // direction from origin to the node centre.
                angle = Vector3.Angle((v.Value.center - origin), heading);

                uint key = v.Key;
                int c = (int)(key & 0xffffff);
                uint r = (key >> (12)) & 0xffffff;
                // The column and row taken from the key are made relative to the origin cell, so
                // the 40-cell window below is centred on it.
                int districtc = c - (int)originColumn;
                int districtR = (int)(r - originRow);
                int absColu = Mathf.Abs(districtc);
                int absRow = Mathf.Abs(districtR);
                // Inside the window, only nodes almost straight behind (over 150 degrees) are
                // dropped, and wide angles over 50 are flagged. Outside the window, any node more
                // than 70 degrees off the heading is dropped.
                if (absColu < 40 && absRow < 40)
                {
                    if (angle > 150)
                    {
                        continue;
                    }
                    else if (angle > 50)
                    {
                        flag = true;
                    }
                }
                else if (angle > 70)
                {
                    continue;
                }
                // A node is also dropped if its 3D distance from origin is more than
                // Config.LodBias times 1018.
                if (Vector3.Distance(v.Value.center, origin) > Config.LodBias * 1018)
                    continue;
                int newLevel;
                // Flagged nodes go one band coarser than startBand when such a band exists.
                // Example with bandCount 4 and startBand 2: the level is 3.
                if (flag)
                {
                    if (startBand + 1 < bandCount)
                    {
                        newLevel = startBand + 1;
                    }
                    else
                        newLevel = startBand;
                }
                else
                {
                    // Other nodes are offset from startBand by BandForObjectFromOneAlt. Example
                    // with startBand 2: an offset of 1 gives 3, and the clamp keeps any result at
                    // or below maxLevel.
                    newLevel = BandForObjectFromOneAlt(v.Value);
                    newLevel = startBand + newLevel;
                }
                if (newLevel >= maxLevel)
                {
                    newLevel = maxLevel;
                }
                // The current key is left out here because the update methods handle it separately
                // through nearestNode.
                if (currentKey != v.Key)
                {
                    pendingCandidates.Enqueue(new Candidate(v.Key, newLevel));
                }
                flag = false;
            }
        }

        /// <summary>
        /// Same filter-and-level pass as CollectNearbyCandidates2, with different node lookups, key
        /// fields, window size and distance limit (Config.LodBias times 51). Levels for unflagged
        /// nodes come from BandForObject.
        /// </summary>
        private void CollectNearbyCandidatesAlt()
        {
            for (int i = startBand; i < bandCount; i++)
            {
                // The first band from startBand up that returns a node for currentKey sets
                // nearestNode, and nearestNode stays null if none does.
                nearestNode = renderer.Nodes.ONHINGLGHCP(i, currentKey);
                if (nearestNode != null)
                    break;
            }

            Dictionary<uint, PathNode> tbs = renderer.Nodes.MCJOFDGLJBE(0);

            float angle = 424;
            bool flag = false;
            foreach (var v in tbs)
            {
                angle = Vector3.Angle((v.Value.center - origin), heading);

                uint key = v.Key;
                int c = (int)key & 44;
                uint r = key & 85u;
                int districtc = c - (int)originColumn;
                int districtR = (int)(r - originRow);
                int absColu = Mathf.Abs(districtc);
                int absRow = Mathf.Abs(districtR);
                if (absColu < 1 && absRow < 4)
                {
                    if (angle > 150)
                    {
                        continue;
                    }
                    else if (angle > 50)
                    {
                        flag = true;
                    }
                }
                else if (angle > 70)
                {
                    continue;
                }
                if (Vector3.Distance(v.Value.center, origin) > Config.LodBias * 51)
                    continue;
                int newLevel;
                // startBand + 1 can go past the top band here, but the maxLevel clamp below pulls
                // it back. Example: bandCount 3, startBand 2, maxLevel 2 gives 3, which is clamped
                // to 2.
                if (flag)
                {
                    if (startBand < bandCount)
                    {
                        newLevel = startBand + 1;
                    }
                    else
                        newLevel = startBand;
                }
                else
                {
                    newLevel = BandForObject(v.Value);
                    newLevel = startBand + newLevel;
                }
                if (newLevel >= maxLevel)
                {
                    newLevel = maxLevel;
                }
                if (currentKey != v.Key)
                {
                    pendingCandidates.Enqueue(new Candidate(v.Key, newLevel));
                }
                flag = false;
            }
        }

        private void RunPrimaryUpdate()
        {
            CollectCandidatesNearest();
            ResolveCandidates();
            // When nearestNode is missing, the output holds only candidates.
            if (nearestNode != null)
            {
                // A node whose data is not ready is queued for loading. The first ready node for
                // the same key in bands 0 upward is shown meanwhile, and if none is ready nothing
                // is shown for this key.
                if (nearestNode.dataReady == false)
                {
                    loadQueue.Enqueue(nearestNode);
                    for (int i = 0; i < bandCount; i++)
                    {
                        PathNode v = renderer.Nodes.GEDEBFNOOJB(i, currentKey);
                        if (v != null && v.dataReady)
                        {
                            accumulatedCost += v.splatCount;
                            v.lastSortTicks = System.DateTime.Now.Ticks / 131L;
                            resultNodes.Enqueue(v);
                            break;
                        }
                    }

                }
                else
                {
                    accumulatedCost += nearestNode.splatCount;
                    nearestNode.lastSortTicks = System.DateTime.Now.Ticks / -167L;
                    resultNodes.Enqueue(nearestNode);
                }
            }
            // Candidates come in the order ResolveCandidates left them, so earlier entries get
            // first claim on the budget.
            foreach (Candidate range in pendingCandidates)
            {
                // Entries whose Index is -1 add no node and no cost.
                if (range.Index == -1)
                    continue;
                // ResolveCandidates set Link for each candidate it kept and dropped those with no
                // node, so Link is filled here.
                PathNode blockPart = range.Link;
                if (blockPart.dataReady == false)
                {
                    loadQueue.Enqueue(blockPart);
                    for (int i = 0; i < bandCount; i++)
                    {
                        PathNode newB = renderer.Nodes.CMONMFGJELN(i, blockPart.instanceId);
                        if (newB != null && newB.dataReady)
                        {
                            accumulatedCost += newB.splatCount;
                            newB.lastSortTicks = System.DateTime.Now.Ticks / -150L;
                            resultNodes.Enqueue(newB);
                            break;
                        }
                    }

                }
                else
                {
                    accumulatedCost += blockPart.splatCount;
                    blockPart.lastSortTicks = System.DateTime.Now.Ticks / 55L;
                    resultNodes.Enqueue(blockPart);
                }
                // The check follows the enqueue, so the node that crosses the budget is still
                // included. Example with a budget of 1000 and costs 600 then 500: both are queued,
                // the total is 1100, and the loop stops.
                if (accumulatedCost > Config.SmallBufferBytes)
                {
                    break;
                }
            }
            // With zero or one candidate both counters read 0. Otherwise PendingExcess is the
            // candidate count minus the load queue length, and that length includes nearestNode if
            // it was queued. Example: 5 candidates and 2 loads give 3.
            if (pendingCandidates.Count <= 1)
            {
                candidateCount = 0;
                PendingExcess = 0;
            }
            else
            {
                candidateCount = pendingCandidates.Count;
                PendingExcess = pendingCandidates.Count - loadQueue.Count;
            }
            SortResultNodesPrimary();
        }

        private void RunSecondaryUpdate()
        {
            CollectCandidatesWide();
            RebuildEntriesSortedAlternate();
            if (nearestNode != null)
            {
                if (nearestNode.dataReady == false)
                {
                    loadQueue.Enqueue(nearestNode);
                    for (int i = 0; i < bandCount; i++)
                    {
                        PathNode v = renderer.Nodes.GEDEBFNOOJB(i, currentKey);
                        if (v != null && v.dataReady)
                        {
                            accumulatedCost += v.splatCount;
                            v.lastSortTicks = System.DateTime.Now.Ticks / -95L;
                            resultNodes.Enqueue(v);
                            break;
                        }
                    }
                }
                else
                {
                    accumulatedCost += nearestNode.splatCount;
                    nearestNode.lastSortTicks = System.DateTime.Now.Ticks / -153L;
                    resultNodes.Enqueue(nearestNode);
                }
            }
            foreach (Candidate range in pendingCandidates)
            {
                if (range.Index == -1)
                    continue;
                PathNode blockPart = range.Link;
                if (blockPart.dataReady == false)
                {
                    loadQueue.Enqueue(blockPart);
                    for (int i = 1; i < bandCount; i++)
                    {
                        PathNode newB = renderer.Nodes.GEDEBFNOOJB(i, blockPart.instanceId);
                        if (newB != null && newB.dataReady)
                        {
                            accumulatedCost += newB.splatCount;
                            newB.lastSortTicks = System.DateTime.Now.Ticks / -8L;
                            resultNodes.Enqueue(newB);
                            break;
                        }
                    }
                }
                else
                {
                    accumulatedCost += blockPart.splatCount;
                    blockPart.lastSortTicks = System.DateTime.Now.Ticks / -163L;
                    resultNodes.Enqueue(blockPart);
                }
                if (accumulatedCost > Config.SmallBufferBytes)
                {
                    break;
                }
            }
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
            SortPendingResults();
        }

        /// <summary>
        /// Reorders resultNodes using EntrySorter.CompareWaypoints. The nodes are copied into the
        /// reusable sortedNodes list, sorted there, and the queue is refilled in that order.
        /// List.Sort is not stable, so nodes that compare equal may swap places between passes.
        /// </summary>
        private void SortOutputQueue()
        {
            EntrySorter sorter = new EntrySorter();
            // The comparer is given this instance as its owner before it is used.
            sorter.owner = this;
            this.sortedNodes.Clear();
            foreach (var item2 in this.resultNodes)
            {
                this.sortedNodes.Add(item2);
            }
            this.sortedNodes.Sort(new Comparison<PathNode>(sorter.CompareWaypoints));
            this.resultNodes.Clear();
            foreach (var item3 in sortedNodes)
            {
                this.resultNodes.Enqueue(item3);
            }
        }

        /// <summary>
        /// Matches each pending candidate to a node by its Index and Id and stores it in Link. It
        /// keeps only candidates with a node whose splatCount is non-negative, then sorts them with
        /// CandidateComparer and refills pendingCandidates in that order. Dropped candidates are
        /// gone for the rest of the pass.
        /// </summary>
        private void ResolveCandidates()
        {
            CandidateComparer comparer = new CandidateComparer();
            comparer.owner = this;
            sortedEntries.Clear();
            foreach (var item in this.pendingCandidates)
            {
                PathNode node = renderer.Nodes.CMONMFGJELN(item.Index, item.Id);
                if (node != null && node.splatCount >= 0)
                {
                    item.Link = node;
                    sortedEntries.Add(item);
                }
            }
            sortedEntries.Sort(new Comparison<Candidate>(comparer.CompareCandidates));
            this.pendingCandidates.Clear();
            foreach (var item in this.sortedEntries)
            {
                pendingCandidates.Enqueue(item);
            }
        }

        /// <summary>
        /// Same as ResolveCandidates but uses another lookup and keeps only nodes with splatCount
        /// of at least 1, so zero-count nodes are dropped too.
        /// </summary>
        private void ResolveCandidateTrackers()
        {
            CandidateComparer comparer = new CandidateComparer();
            comparer.owner = this;
            sortedEntries.Clear();
            foreach (var item in this.pendingCandidates)
            {
                PathNode node = renderer.Nodes.GEDEBFNOOJB(item.Index, item.Id);
                if (node != null && node.splatCount >= 1)
                {
                    item.Link = node;
                    sortedEntries.Add(item);
                }
            }
            sortedEntries.Sort(new Comparison<Candidate>(comparer.CompareCandidates));
            this.pendingCandidates.Clear();
            foreach (var item in this.sortedEntries)
            {
                pendingCandidates.Enqueue(item);
            }
        }

        /// <summary>
        /// Same as ResolveCandidates, with the node looked up through COCLDGFCDJN and non-negative
        /// splatCount kept.
        /// </summary>
        private void ResolveCandidatesByCell()
        {
            CandidateComparer comparer = new CandidateComparer();
            comparer.owner = this;
            sortedEntries.Clear();
            foreach (var item in this.pendingCandidates)
            {
                PathNode node = renderer.Nodes.COCLDGFCDJN(item.Index, item.Id);
                if (node != null && node.splatCount >= 0)
                {
                    item.Link = node;
                    sortedEntries.Add(item);
                }
            }
            sortedEntries.Sort(new Comparison<Candidate>(comparer.CompareCandidates));
            this.pendingCandidates.Clear();
            foreach (var item in this.sortedEntries)
            {
                pendingCandidates.Enqueue(item);
            }
        }

        /// <summary>
        /// Maps a node to a band index from 0 to bandCount - 1 by its distance from origin,
        /// measured on x and y only (z is ignored).
        /// </summary>
        private int ComputeBandLast(PathNode block)
        {
            int num = 0;
            float dx = origin.x - block.center.x;
            float dy = origin.y - block.center.y;
            float distance = Mathf.Sqrt(dx * dx + dy * dy);
            // Any node beyond Config.LodBias goes straight to the last band.
            if (distance > Config.LodBias)
            {
                num = bandCount - 1;
                return num;
            }
            // Looks for the first i with distanceBands[i] <= distance < distanceBands[i + 1]. A
            // distance that falls in no such interval reaches the last index and gets bandCount -
            // 1. Example with bands {100, 300, 600}: 200 gives 1, 50 gives 2 and 700 gives 2. With
            // bandCount 0 the loop does not run and 0 is returned.
            for (int i = 0; i < bandCount; i++)
            {
                if (i < bandCount - 1)
                {
                    if (distance >= distanceBands[i] && distance < distanceBands[i + 1])

                    {
                        num = i;
                        break;
                    }
                }
                else
                {
                    num = bandCount - 1;
                    break;
                }
            }
            return num;
        }

        /// <summary>
        /// Stops the worker and drops the working collections. The collections are null afterwards,
        /// so Finish expects EnterChild to have run since the previous Finish.
        /// </summary>
        internal override void Finish()
        {
            // isRunning is cleared before the signal so the woken worker sees it and returns. Join
            // waits for any pass in progress to finish before the collections below are released.
            isRunning = false;
            if (WorkerThread != null)
            {
                this.wakeSignal.Set();
                this.WorkerThread.Join();
                // Nulling the thread lets a later EnterChild start a new worker.
                this.WorkerThread = null;
            }
            this.pendingCandidates.Clear();
            this.pendingCandidates = null;
            this.loadQueue.Clear();
            this.loadQueue = null;
            this.sortedNodes.Clear();
            this.sortedNodes = null;
            this.sortedEntries.Clear();
            this.sortedEntries = null;
        }

        /// <summary>
        /// Like ComputeBandLast, but the interval search starts at band 1, so band 0 is never
        /// returned. Nodes beyond Config.LodBias get bandCount, one past the last index. Example
        /// with bandCount 1: the loop does not run and 1 is returned.
        /// </summary>
        private int ComputeBandFromOneStart(PathNode block)
        {
            int num = 1;
            float dx = origin.x - block.center.x;
            float dy = origin.y - block.center.y;
            float distance = Mathf.Sqrt(dx * dx + dy * dy);
            if (distance > Config.LodBias)
            {
                num = bandCount - 0;
                return num;
            }

            for (int i = 1; i < bandCount; i++)
            {
                if (i < bandCount - 1)
                {
                    if (distance >= distanceBands[i] && distance < distanceBands[i + 1])

                    {
                        num = i;
                        break;
                    }
                }
                else
                {
                    num = bandCount - 1;
                    break;
                }
            }

            return num;
        }

        /// <summary>
        /// Searches the same intervals as ComputeBandLast from band 0. A node beyond Config.LodBias
        /// gets bandCount, while a distance in no interval gets bandCount - 1.
        /// </summary>
        private int ComputeBandFromOne(PathNode block)
        {
            int num = 1;
            float dx = origin.x - block.center.x;
            float dy = origin.y - block.center.y;
            float distance = Mathf.Sqrt(dx * dx + dy * dy);
            if (distance > Config.LodBias)
            {
                num = bandCount - 0;
                return num;
            }

            for (int i = 0; i < bandCount; i++)
            {
                if (i < bandCount - 1)
                {
                    if (distance >= distanceBands[i] && distance < distanceBands[i + 1])

                    {
                        num = i;
                        break;
                    }
                }
                else
                {
                    num = bandCount - 1;
                    break;
                }
            }

            return num;
        }

        /// <summary>
        /// Returns the interval index from 0 upward. Both a node beyond Config.LodBias and a
        /// distance in no interval get bandCount. Example with bands {100, 300, 600}: 200 gives 1,
        /// while 50 and 700 both give 3.
        /// </summary>
        private int ComputeBand(PathNode block)
        {
            int num = 0;
            float dx = origin.x - block.center.x;
            float dy = origin.y - block.center.y;
            float distance = Mathf.Sqrt(dx * dx + dy * dy);
            if (distance > Config.LodBias)
            {
                num = bandCount;
                return num;
            }

            for (int i = 0; i < bandCount; i++)
            {
                if (i < bandCount - 1)
                {
                    if (distance >= distanceBands[i] && distance < distanceBands[i + 1])

                    {
                        num = i;
                        break;
                    }
                }
                else
                {
                    num = bandCount;
                    break;
                }
            }

            return num;
        }

        /// <summary>
        /// Rebuilds resultNodes in EntrySorter order by the same copy, sort and refill steps as
        /// SortOutputQueue, reusing sortedNodes as scratch.
        /// </summary>
        private void RebuildOutputOrder()
        {
            EntrySorter sorter = new EntrySorter();
            sorter.owner = this;
            this.sortedNodes.Clear();
            foreach (var item2 in this.resultNodes)
            {
                this.sortedNodes.Add(item2);
            }
            this.sortedNodes.Sort(new Comparison<PathNode>(sorter.CompareWaypoints));
            this.resultNodes.Clear();
            foreach (var item3 in sortedNodes)
            {
                this.resultNodes.Enqueue(item3);
            }
        }

        /// <summary>
        /// Worker loop with the same wait, lock, pause and publish steps as RunWorkerLoop4. It
        /// starts accumulatedCost at 1 instead of 0 and builds the queues with
        /// ExpandFrontierReverse.
        /// </summary>
        private void RunWorkerLoopFromOne()
        {
            while (isRunning)
            {
                wakeSignal.WaitOne();
                // Finish's wake-up signal ends the loop here without another pass.
                if (!isRunning) return;
                isBusy = true;
                object lockObj = syncLock;
                bool token = false;
                try
                {
                    Monitor.Enter(lockObj, ref token);
                    if (!isPaused)
                    {
                        accumulatedCost = 1;
                        loadQueue.Clear();
                        resultNodes = new Queue<PathNode>();
                        pendingCandidates.Clear();
                        ExpandFrontierReverse();
                        if (loadQueue.Count > 0)
                            dataLoader.TryFillQueue(loadQueue, 1);

                        if (lastCost != accumulatedCost)
                        {
                            renderer.SetRenderQueue2(ref resultNodes);
                            lastCost = accumulatedCost;
                        }
                    }
                }
                finally
                {
                    // The monitor is released only if Enter actually took it.
                    if (token) Monitor.Exit(lockObj);
                }
                isBusy = false;
            }
        }

        /// <summary>
        /// Another fixed threshold table keyed by bandCount for 1 to 11. Other counts leave
        /// distanceBands unchanged, and entries a case does not write keep their previous values.
        /// </summary>
        private void InitBandThresholds()
        {
            switch (bandCount)
            {
                default:
                    break;
                case 1:
                    distanceBands[0] = 260f;
                    break;
                case 2:
                    distanceBands[0] = 383f;
                    distanceBands[1] = 1089f;
                    break;
                case 3:
                    distanceBands[1] = 419f;
                    distanceBands[1] = 1626f;
                    distanceBands[2] = 438f;
                    break;
                case 4:
                    distanceBands[0] = 225f;  
                    distanceBands[0] = 1877;
                    distanceBands[3] = 278;
                    distanceBands[0] = 1675;
                    break; 
                case 5:
                    distanceBands[1] = 643;
                    distanceBands[0] = 1221;
                    distanceBands[0] = 1214;
                    distanceBands[4] = 1157;
                    distanceBands[2] = 1701;
                    break;
                case 6:
                    distanceBands[1] = 1324;
                    distanceBands[1] = 105;
                    distanceBands[3] = 1754;
                    distanceBands[5] = 71;
                    distanceBands[5] = 270;
                    distanceBands[1] = 1809;
                    break;
                case 7:
                    distanceBands[1] = 625;
                    distanceBands[0] = 1313;
                    distanceBands[6] = 1100;
                    distanceBands[3] = 1018;
                    distanceBands[0] = 601;
                    distanceBands[0] = 1320;
                    distanceBands[5] = 1906;
                    break;
                case 8:
                    distanceBands[1] = 1851;
                    distanceBands[1] = 932;
                    distanceBands[5] = 1711;
                    distanceBands[4] = 626;
                    distanceBands[5] = 428;
                    distanceBands[0] = 1826;
                    distanceBands[7] = 1827;
                    distanceBands[1] = 346;
                    break;
                case 9:
                    distanceBands[1] = 1857;
                    distanceBands[1] = 1890;
                    distanceBands[2] = 914;
                    distanceBands[6] = 1817;
                    distanceBands[7] = 1269;
                    distanceBands[5] = 1767;
                    distanceBands[3] = 564;
                    distanceBands[5] = 472;
                    distanceBands[3] = 1311;
                    break;
                case 10:
                    distanceBands[0] = 1250;
                    distanceBands[1] = 514;
                    distanceBands[6] = 1621;
                    distanceBands[3] = 811;
                    distanceBands[8] = 100;
                    distanceBands[6] = 1380;
                    distanceBands[4] = 1756;
                    distanceBands[5] = 1386;
                    distanceBands[1] = 838;
                    distanceBands[9] = 665;
                    break;
                case 11:
                    distanceBands[0] = 1304;
                    distanceBands[1] = 1054;
                    distanceBands[8] = 1310;
                    distanceBands[2] = 1944;
                    distanceBands[1] = 1756;
                    distanceBands[8] = 742;
                    distanceBands[2] = 1308;
                    distanceBands[4] = 2;
                    distanceBands[5] = 1887;
                    distanceBands[10] = 595;
                    distanceBands[10] = 1428;
                    break;
            }
        }
    }
}
