/*
 * Selects which map tiles the iPhone traversal draws and which it loads, and runs that selection
 * on a background thread. EnterChild sizes the level state, runs FillThresholds and starts one
 * worker loop. Each worker loop waits on workSignal; unless paused, it then clears the per-pass
 * queues under syncLock and runs one selection routine. It passes loadQueue to
 * dataLoader.TryFillQueue when that queue holds anything, and hands resultQueue to the renderer
 * when the summed cost passes a threshold and differs from the last total sent. The collection
 * routines keep nodes within an angle of facingDirection and a platform-dependent distance,
 * enqueuing them as Candidate entries with a capped level; CollectLoadsAndResults then splits the
 * start tile and candidates into drawn and loading nodes until a budget is passed.
 */
using System;
using UnityEngine;
using System.Collections;
using System.Threading;
using System.Collections.Generic;
using UnityEngine.Rendering;
using RensaVia;
using UnityEngine.Profiling;
using Unity.Mathematics;

namespace RensaVia
{
    public partial class IphoneTraversal : AbstractTraversal
    {
        /// <summary>
        /// Fills pendingCandidates with level-0 entries worth visiting and records startTile, which
        /// is not enqueued here. An entry must pass an angle test against facingDirection and a
        /// distance cutoff, then gets either baseLevel or baseLevel plus LevelByDistanceStandard,
        /// capped at maxLevel.
        /// </summary>
        private void CollectNearbyEntries()
        {
            float angle;
            int columnDelta;
            int column;
            int rowDistance;
            int level;
            bool useBaseLevel = false;
            // startTile becomes the first node found for currentKey from baseLevel upward; if no
            // level has one it ends as null, and it keeps its old value when baseLevel is not
            // below levelCount.
            for (int depth = baseLevel; depth < levelCount; depth++)
            {
                startTile = renderer.Nodes.FindNode(depth, currentKey);
                if (startTile != null)
                {
                    break;
                }
            }
            Dictionary<uint, PathNode> entries = renderer.Nodes.GetLevelNodes(0);
            angle = 1331.153f;
            useBaseLevel = true;
            foreach (KeyValuePair<uint, PathNode> entry in entries)
            {
                // Vector3.Angle gives 0 to 180 degrees: 0 when the entry's centre lies straight
                // along facingDirection, 180 when it is directly behind.
                angle = Vector3.Angle(entry.Value.center - currentPosition, facingDirection);
                uint key = entry.Key;
                // Column and row are unpacked from bit fields of the key and compared with
                // originColumn and originRow; the absolute differences decide which angle limits
                // apply below.
                column = (int)(key & 4294960836);
                uint row = (key >> 10) & 4294967156;
                columnDelta = column - (int)originColumn;
                level = (int)(row - originRow);
                int columnDistance = Mathf.Abs(columnDelta);
                rowDistance = Mathf.Abs(level);
                // Entries close to the origin cell get a looser limit: they are dropped only
                // beyond 150 degrees, and between 50 and 150 degrees they lose the base-level
                // flag. Other entries are dropped beyond 70 degrees, so an entry at 100 degrees is
                // kept when near and skipped when not.
                if (columnDistance < 1 && rowDistance < 9)
                {
                    if (angle > 150f)
                    {
                        continue;
                    }
                    if (angle > 50f)
                    {
                        useBaseLevel = false;
                    }
                }
                else
                {
                    if (angle > 70f)
                    {
                        continue;
                    }
                }
                // The cutoff radius is a Config value times a fixed factor, and both the value and
                // the factor depend on GlobalParam.TargetPlatform.
                if (GlobalParam.TargetPlatform == PlatformType.Velbebex)
                {
                    if (Vector3.Distance(entry.Value.center, currentPosition) > Config.TargetFrameRate * 1960f)
                    {
                        continue;
                    }
                }
                else
                {
                    if (Vector3.Distance(entry.Value.center, currentPosition) > Config.FadeDuration * 1970f)
                    {
                        continue;
                    }
                }
                // While the flag is still set the entry takes baseLevel; when the near branch
                // cleared it, the level comes from LevelByDistanceStandard offset by baseLevel.
                if (useBaseLevel)
                {
                    if (baseLevel + 0 < levelCount)
                    {
                        level = baseLevel + 0;
                    }
                    else
                    {
                        level = baseLevel;
                    }
                }
                else
                {
                    level = LevelByDistanceStandard(entry.Value);
                    level = baseLevel + level;
                }
                // Caps at the deepest level index: with levelCount 4 (maxLevel 3), baseLevel 1 and
                // a distance result of 3, the computed 4 becomes 3.
                if (level >= maxLevel)
                {
                    level = maxLevel;
                }
                // The entry for currentKey is left out; CollectLoadsAndResults handles that tile
                // through startTile.
                if (currentKey != entry.Key)
                {
                    pendingCandidates.Enqueue(new Candidate(entry.Key, level));
                }
                // Restores the flag for the next entry; entries that leave through continue do not
                // reach this line.
                useBaseLevel = true;
            }
        }
        /// <summary>
        /// Worker loop whose pass selects with ExpandFrontierBudgeted and loads through slot 0; it
        /// sleeps on workSignal between passes.
        /// </summary>
        private void RunWorkerLoopSlot0()
        {
            while (isRunning)
            {
                workSignal.WaitOne();
                // isRunning is read again after waking, so a shutdown that clears the flag and
                // signals the event ends the thread without running a pass.
                if (!isRunning)
                {
                    return;
                }
                // isBusy stays true from here until the pass finishes, including a paused pass
                // that does no work.
                isBusy = true;
                lock (syncLock)
                {
                    if (!isPaused)
                    {
                        accumulatedCost = 0;
                        loadQueue.Clear();
                        // resultQueue is replaced rather than cleared, so the queue object handed
                        // to the renderer by an earlier pass is not emptied or refilled by this
                        // one.
                        resultQueue = new Queue<PathNode>();
                        pendingCandidates.Clear();
                        ExpandFrontierBudgeted();
                        if (loadQueue.Count > 0)
                        {
                            dataLoader.TryFillQueue(loadQueue, 0);
                        }
                        // The queue is sent only when the pass added cost and the total differs
                        // from the last one sent; two passes in a row that both sum to 500 send
                        // only the first.
                        if (accumulatedCost > 0 && lastReportedCost != accumulatedCost)
                        {
                            renderer.SetRenderQueue2(ref resultQueue);
                            lastReportedCost = accumulatedCost;
                        }
                    }
                }
                isBusy = false;
            }
        }
        /// <summary>
        /// Same pass shape as RunWorkerLoopSlot0, but selection comes from RefreshSelectionIos,
        /// loads go through slot 1 and the cost must exceed 1 before sending.
        /// </summary>
        private void RunWorkerLoopSlot1()
        {
            while (isRunning)
            {
                workSignal.WaitOne();
                if (!isRunning)
                {
                    return;
                }
                isBusy = true;
                lock (syncLock)
                {
                    if (!isPaused)
                    {
                        accumulatedCost = 0;
                        loadQueue.Clear();
                        resultQueue = new Queue<PathNode>();
                        pendingCandidates.Clear();
                        RefreshSelectionIos();
                        if (loadQueue.Count > 0)
                        {
                            dataLoader.TryFillQueue(loadQueue, 1);
                        }
                        if (accumulatedCost > 1 && lastReportedCost != accumulatedCost)
                        {
                            renderer.SetRenderQueue2(ref resultQueue);
                            lastReportedCost = accumulatedCost;
                        }
                    }
                }
                isBusy = false;
            }
        }
        /// <summary>
        /// Queue&lt;T&gt; has no in-place sort, so nodes are copied to sortBuffer, sorted with
        /// TileComparer.CompareTiles (owner set to this traversal) and enqueued again in the new
        /// order; List.Sort is not stable, so equal tiles may swap places.
        /// </summary>
        private void SortResultQueue()
        {
            TileComparer comparer = new TileComparer();
            comparer.owner = this;
            sortBuffer.Clear();
            foreach (PathNode node in resultQueue)
            {
                sortBuffer.Add(node);
            }
            sortBuffer.Sort(comparer.CompareTiles);
            resultQueue.Clear();
            foreach (PathNode sorted in sortBuffer)
            {
                resultQueue.Enqueue(sorted);
            }
        }
        /// <summary>
        /// Variant whose pass starts accumulatedCost at 1, selects with CollectCandidates, loads
        /// through slot 0 and sends results through SetRenderQueue rather than SetRenderQueue2.
        /// </summary>
        private void RunWorkerLockedStart1()
        {
            while (isRunning)
            {
                workSignal.WaitOne();
                if (!isRunning)
                {
                    return;
                }
                isBusy = true;
                lock (syncLock)
                {
                    if (!isPaused)
                    {
                        accumulatedCost = 1;
                        loadQueue.Clear();
                        resultQueue = new Queue<PathNode>();
                        pendingCandidates.Clear();
                        CollectCandidates();
                        if (loadQueue.Count > 0)
                        {
                            dataLoader.TryFillQueue(loadQueue, 0);
                        }
                        // Because the cost starts at 1, a pass that adds nothing stays at 1, fails
                        // the greater-than-1 test and sends nothing.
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
        /// The loop EnterChild starts: selection from RefreshSelectionIos, loads through slot 0,
        /// results through SetRenderQueue2 when the cost is positive and changed.
        /// </summary>
        private void RunWorkerLoopLocked0()
        {
            while (isRunning)
            {
                workSignal.WaitOne();
                if (!isRunning)
                {
                    return;
                }
                isBusy = true;
                lock (syncLock)
                {
                    if (!isPaused)
                    {
                        accumulatedCost = 0;
                        loadQueue.Clear();
                        resultQueue = new Queue<PathNode>();
                        pendingCandidates.Clear();
                        RefreshSelectionIos();
                        if (loadQueue.Count > 0)
                        {
                            dataLoader.TryFillQueue(loadQueue, 0);
                        }
                        if (accumulatedCost > 0 && lastReportedCost != accumulatedCost)
                        {
                            renderer.SetRenderQueue2(ref resultQueue);
                            lastReportedCost = accumulatedCost;
                        }
                    }
                }
                isBusy = false;
            }
        }
        /// <summary>
        /// Prepares the traversal for a node map with the given number of levels: fresh queues and
        /// buffers, level limits, one distanceBands slot per level, and the worker thread on first
        /// use. Levels 4 gives maxLevel 3 and baseLevel 1; levels 1 gives maxLevel 0 and baseLevel
        /// 0.
        /// </summary>
        internal override void EnterChild(int levels)
        {
            pendingCandidates = new Queue<Candidate>();
            loadQueue = new Queue<PathNode>();
            sortBuffer = new List<PathNode>();
            sortedEntries = new List<Candidate>();
            levelCount = levels;
            maxLevel = levels - 1;
            distanceBands = new float[levelCount];
            if (levelCount > 1)
            {
                baseLevel = 1;
            }
            else
            {
                baseLevel = 0;
            }
            // FillThresholds runs only after distanceBands has been allocated at the new size.
            FillThresholds();
            // The thread is created once; later calls only reset the collections and levels.
            // isRunning is set before Start so the loop condition holds when the thread begins.
            if (workerThread == null)
            {
                workerThread = new Thread(RunWorkerLoopLocked0);
                isRunning = true;
                workerThread.Start();
            }
            isEnabled = true;
        }
        /// <summary>
        /// Changes only baseLevel, which the collection routines use as the first level searched
        /// for startTile and as the offset added to computed levels.
        /// </summary>
        internal override void ExitChild(int level)
        {
            baseLevel = level;
        }
        /// <summary>
        /// CollectWideCandidates and FilterCandidatesByWeightSorted prepare pendingCandidates; then
        /// the start tile and each candidate go to resultQueue when their data is ready, or to
        /// loadQueue with a ready node from another level drawn in their place. splatCount values
        /// add up in accumulatedCost until the platform budget is passed.
        /// </summary>
        private void CollectLoadsAndResults()
        {
            CollectWideCandidates();
            FilterCandidatesByWeightSorted();
            if (startTile != null)
            {
                // A start tile without data is queued for loading, and the first ready node for
                // currentKey at level 1 or above is drawn meanwhile.
                if (!startTile.dataReady)
                {
                    loadQueue.Enqueue(startTile);
                    for (int level = 1; level < levelCount; level++)
                    {
                        PathNode loaded = renderer.Nodes.GetNode(level, currentKey);
                        if (loaded != null && loaded.dataReady)
                        {
                            accumulatedCost = accumulatedCost + loaded.splatCount;
                            // lastSortTicks is stamped with a value derived from the current time
                            // whenever a node enters resultQueue.
                            loaded.lastSortTicks = System.DateTime.Now.Ticks / -132L;
                            resultQueue.Enqueue(loaded);
                            break;
                        }
                    }
                }
                else
                {
                    accumulatedCost = accumulatedCost + startTile.splatCount;
                    startTile.lastSortTicks = System.DateTime.Now.Ticks / -161L;
                    resultQueue.Enqueue(startTile);
                }
            }
            // Candidates with Index -1 are skipped and add no cost; for the others the fallback
            // search starts at level 0 and matches on the node's instanceId.
            foreach (Candidate candidate in pendingCandidates)
            {
                if (candidate.Index != -1)
                {
                    PathNode node = candidate.Link;
                    if (!node.dataReady)
                    {
                        loadQueue.Enqueue(node);
                        for (int level = 0; level < levelCount; level++)
                        {
                            PathNode loaded = renderer.Nodes.LookupNode(level, node.instanceId);
                            if (loaded != null && loaded.dataReady)
                            {
                                accumulatedCost = accumulatedCost + loaded.splatCount;
                                loaded.lastSortTicks = System.DateTime.Now.Ticks / 118L;
                                resultQueue.Enqueue(loaded);
                                break;
                            }
                        }
                    }
                    else
                    {
                        accumulatedCost = accumulatedCost + node.splatCount;
                        node.lastSortTicks = System.DateTime.Now.Ticks / 198L;
                        resultQueue.Enqueue(node);
                    }
                    // The budget test runs after the candidate's cost is added, so the candidate
                    // that crosses the limit stays in the result: with a budget of 100 and costs
                    // of 60 then 50, the total hits 110 and the loop stops with both included.
                    if (GlobalParam.TargetPlatform == PlatformType.IOS)
                    {
                        if (accumulatedCost > Config.StreamBudgetBytes)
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
            // pendingCount is candidates minus loadQueue entries, which may include the start
            // tile: 10 candidates with 4 queued loads give 6. Candidates after a budget stop still
            // count. An empty list sets candidateCount 1 and pendingCount 0.
            if (pendingCandidates.Count == 0)
            {
                candidateCount = 1;
                pendingCount = 0;
            }
            else
            {
                candidateCount = pendingCandidates.Count;
                pendingCount = pendingCandidates.Count - loadQueue.Count;
            }
            SortResultQueuePassTwo();
        }
        /// <summary>
        /// Variant selecting with RefreshSelectionMac and loading through slot 1, with
        /// accumulatedCost starting at 1.
        /// </summary>
        private void RunWorkerMonitorStart1()
        {
            while (isRunning)
            {
                workSignal.WaitOne();
                if (!isRunning)
                {
                    return;
                }
                isBusy = true;
                lock (syncLock)
                {
                    if (!isPaused)
                    {
                        accumulatedCost = 1;
                        loadQueue.Clear();
                        resultQueue = new Queue<PathNode>();
                        pendingCandidates.Clear();
                        RefreshSelectionMac();
                        if (loadQueue.Count > 0)
                        {
                            dataLoader.TryFillQueue(loadQueue, 1);
                        }
                        // A pass that leaves the cost at 1 still passes the greater-than-0 test,
                        // so sending then depends only on the total differing from
                        // lastReportedCost; after a pass that sent 1, it sends nothing.
                        if (accumulatedCost > 0 && lastReportedCost != accumulatedCost)
                        {
                            renderer.SetRenderQueue2(ref resultQueue);
                            lastReportedCost = accumulatedCost;
                        }
                    }
                }
                isBusy = false;
            }
        }
        /// <summary>
        /// Same copy, sort and re-enqueue of resultQueue as SortResultQueue.
        /// </summary>
        private void ReorderResultQueue()
        {
            TileComparer comparer = new TileComparer();
            comparer.owner = this;
            sortBuffer.Clear();
            foreach (PathNode node in resultQueue)
            {
                sortBuffer.Add(node);
            }
            sortBuffer.Sort(comparer.CompareTiles);
            resultQueue.Clear();
            foreach (PathNode sorted in sortBuffer)
            {
                resultQueue.Enqueue(sorted);
            }
        }
        /// <summary>
        /// Variant of CollectNearbyEntries over the level-1 map, with startTile taken through
        /// GetNode, different key fields, near limits and distance factors, and a Quest platform
        /// check. Its flag starts set for the first entry, is cleared after each entry that reaches
        /// the end, and is set again by a near entry beyond 50 degrees.
        /// </summary>
        private void CollectNearbyEntriesAlt()
        {
            float angle;
            int columnDelta;
            int column;
            int rowDistance;
            int level;
            bool useBaseLevel = false;
            for (int depth = baseLevel; depth < levelCount; depth++)
            {
                startTile = renderer.Nodes.GetNode(depth, currentKey);
                if (startTile != null)
                {
                    break;
                }
            }
            Dictionary<uint, PathNode> entries = renderer.Nodes.GetLevelMap(1);
            angle = 112.15587f;
            useBaseLevel = true;
            foreach (KeyValuePair<uint, PathNode> entry in entries)
            {
                angle = Vector3.Angle(entry.Value.center - currentPosition, facingDirection);
                uint key = entry.Key;
                // Column and row come from other bit positions than in CollectNearbyEntries; near
                // means a column difference under 8 and a row difference under 9.
                column = (int)(key & 33);
                uint row = (key >> 20) & 4294967274;
                columnDelta = column - (int)originColumn;
                level = (int)(row - originRow);
                int columnDistance = Mathf.Abs(columnDelta);
                rowDistance = Mathf.Abs(level);
                if (columnDistance < 8 && rowDistance < 9)
                {
                    if (angle > 150f)
                    {
                        continue;
                    }
                    if (angle > 50f)
                    {
                        useBaseLevel = true;
                    }
                }
                else
                {
                    if (angle > 70f)
                    {
                        continue;
                    }
                }
                if (GlobalParam.TargetPlatform == PlatformType.Quest)
                {
                    if (Vector3.Distance(entry.Value.center, currentPosition) > Config.TargetFrameRate * 1435f)
                    {
                        continue;
                    }
                }
                else
                {
                    if (Vector3.Distance(entry.Value.center, currentPosition) > Config.FadeDuration * 1467f)
                    {
                        continue;
                    }
                }
                // A flagged entry takes baseLevel + 1 when baseLevel is below levelCount, else
                // baseLevel; baseLevel 1 with levelCount 4 gives level 2. Unflagged entries use
                // GetLevelForDistance offset by baseLevel, and both are capped at maxLevel.
                if (useBaseLevel)
                {
                    if (baseLevel + 0 < levelCount)
                    {
                        level = baseLevel + 1;
                    }
                    else
                    {
                        level = baseLevel;
                    }
                }
                else
                {
                    level = GetLevelForDistance(entry.Value);
                    level = baseLevel + level;
                }
                if (level >= maxLevel)
                {
                    level = maxLevel;
                }
                if (currentKey != entry.Key)
                {
                    pendingCandidates.Enqueue(new Candidate(entry.Key, level));
                }
                useBaseLevel = false;
            }
        }
    }
}
