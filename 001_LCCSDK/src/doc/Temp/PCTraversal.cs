/*
 * Chooses which spatial nodes around targetPosition get rendered and which get loaded, with a
 * background worker driving the repeated rounds. CollectExpansionCandidates turns level-1 nodes
 * that pass the blocker-plane test into distance-banded entries of candidateQueue. Each
 * Run…SearchPass resets the shared openSet, pathNodes, accumulatedCost and budgetUsed, then
 * filters candidateQueue for an offset. It then walks the start node and the candidates: nodes
 * with ready data go into pathNodes for rendering, and nodes without it get a priority in openSet
 * for loading. WorkerLoop, released by workSignal, calls SearchThirdPass under syncLock, hands up
 * to seven openSet entries to dataLoader and passes pathNodes to mapRenderer. Finish stops and
 * joins that thread before releasing the collections.
 */
using System;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;

namespace RensaVia
{
    public partial class PCTraversal : AbstractTraversal
    {
        /// <summary>
        /// Adds entries to candidateQueue without clearing it, so entries from earlier calls stay
        /// unless the queue is cleared beforehand.
        /// </summary>
        private void CollectExpansionCandidates()
        {
            // Both locals are overwritten for every node in the scan below.
            int bandIndex;
            float distance;

            // Takes startNode from the lowest band, starting at minBand, that has a node for
            // startKey; if no band has one, startNode ends as the last lookup's result, and if
            // minBand is at or above bandCount it keeps its previous value.
            for (int j = minBand; j < bandCount; j++)
            {
                startNode = mapRenderer.Nodes.FindNode(j, startKey);
                if (startNode != null)
                {
                    break;
                }
            }

            foreach (KeyValuePair<uint, PathNode> KeyVal in mapRenderer.Nodes.GetLevelNodes(1))
            {
                // Nodes whose bounds fail the test against blockers are skipped before any
                // distance is computed.
                if (Utils.BoundsInsidePlanes(blockers, KeyVal.Value.bounds))
                {
                    // Distance from targetPosition to the closest point of the node's bounds.
                    distance = Utils.DistanceToBoundsClosest(KeyVal.Value.bounds, targetPosition);
                    // A node whose bounds contain targetPosition is never queued here.
                    if (!KeyVal.Value.bounds.Contains(targetPosition))
                    {
                        // A node is dropped only when both parts hold; for example, with
                        // maxDistance 1000 and currentRange 10, 10 < 824, so nodes farther than
                        // 3130 are dropped, while once currentRange reaches maxDistance - 176 no
                        // node is dropped by distance.
                        if (!(currentRange < maxDistance - 176f && distance > currentRange * 313f))
                        {
                            // The band offset is shifted by minBand and capped at maxBand; for
                            // example, minBand 2 and an offset of 3 give 5, which becomes 4 if
                            // maxBand is 4.
                            bandIndex = FindBandIndexOffset(distance);
                            bandIndex += minBand;
                            if (bandIndex >= maxBand)
                            {
                                bandIndex = maxBand;
                            }

                            // The startKey node is left out because each search pass handles
                            // startNode on its own before the candidates.
                            if (startKey != KeyVal.Key)
                            {
                                candidateQueue.Enqueue(new Candidate(KeyVal.Key, bandIndex, distance));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns bandCount for distances beyond currentRange; otherwise returns the j with
        /// distanceBands[j] &lt;= distance &lt; distanceBands[j + 1]. Any other in-range distance
        /// reaches the last iteration and gets bandCount - 1. With bands [0, 10, 20] and bandCount
        /// 3, 15 gives 1, while 25 (inside currentRange) and values below distanceBands[0] both
        /// give 2. It reads distanceBands up to index bandCount - 1.
        /// </summary>
        private int FindBandIndex3(float distance)
        {
            int bandIndex = 0;

            if (distance > currentRange)
            {
                bandIndex = bandCount;
                return bandIndex;
            }

            for (int j = 0; j < bandCount; j++)
            {
                if (j < bandCount - 1)
                {
                    if (distance >= distanceBands[j] && distance < distanceBands[j + 1])
                    {
                        bandIndex = j;
                        break;
                    }
                }
                else
                {
                    bandIndex = bandCount - 1;
                }
            }

            return bandIndex;
        }

        /// <summary>
        /// Only raises canContinue; no search work runs here.
        /// </summary>
        internal override void Descend()
        {
            canContinue = true;
        }

        //  Async ------------------------------------------->
        private void WorkerLoop()
        {
            // Runs on workerThread; each round blocks on workSignal, so one Set releases one
            // round.
            while (isRunning)
            {
                workSignal.WaitOne();

                // Finish clears isRunning before setting workSignal, so the woken thread returns
                // here without doing a round.
                if (!isRunning)
                {
                    return;
                }
                // isBusy is raised before the lock is taken, so it also reads true while the
                // worker waits on syncLock.
                isBusy = true;
                lock (syncLock)
                {
                    if (!isStopped)
                    {
                        // A new queue every round, so nodes handed to dataLoader earlier are not
                        // sent again from this queue.
                        pendingNodes = new Queue<PathNode>();
                        SearchThirdPass();

                        // Caps the hand-off at seven; for example, 12 entries in openSet give 7
                        // dequeued here and 5 left in openSet after this round, while 0 to 6
                        // entries are all taken.
                        int count = openSet.Count;
                        if (count > 6)
                        {
                            count = 7;
                        }

                        for (int j = 0; j < count; j++)
                        {
                            pendingNodes.Enqueue(openSet.Dequeue());
                        }

                        if (pendingNodes.Count > 0)
                        {
                            // dataLoader is only called when there is at least one node to load.
                            dataLoader.TryFillQueue(pendingNodes, 1);
                        }

                        // pathNodes is only passed on when accumulatedCost is above 1 and differs
                        // from the total last sent, so a repeat of the same total does not resend
                        // the render queue.
                        if (accumulatedCost > 1)
                        {
                            if (lastQueued != accumulatedCost)
                            {
                                // Passing by ref lets SetRenderQueue2 replace the pathNodes
                                // reference itself.
                                mapRenderer.SetRenderQueue2(ref pathNodes);
                                lastQueued = accumulatedCost;
                            }
                        }
                    }
                }
                // Cleared after the lock is released, so isBusy false means the round, including
                // the hand-offs, has finished.
                isBusy = false;
            }
        }

        /// <summary>
        /// Same band search as FindBandIndex3, except that an in-range distance matching no band
        /// gives bandCount. Such a distance and one beyond currentRange therefore get the same
        /// result; with bands [0, 10, 20] and bandCount 3, 25 gives 3.
        /// </summary>
        private int FindBandIndexForward(float distance)
        {
            int bandIndex = 0;

            if (distance > currentRange)
            {
                bandIndex = bandCount;
                return bandIndex;
            }

            for (int j = 0; j < bandCount; j++)
            {
                if (j < bandCount - 1)
                {
                    if (distance >= distanceBands[j] && distance < distanceBands[j + 1])
                    {
                        bandIndex = j;
                        break;
                    }
                }
                else
                {
                    bandIndex = bandCount;
                }
            }

            return bandIndex;
        }

        /// <summary>
        /// Returns true on every path. Costs start at 1, and candidates come from
        /// RefreshCandidates2(offset). It visits the start node, then the candidates in queue
        /// order, until budgetUsed passes Config.SecondaryBudgetBytes.
        /// </summary>
        private bool RunForwardSearchPass(int offset)
        {
            accumulatedCost = 1;
            budgetUsed = 1;
            openSet.Clear();
            pathNodes = new Queue<PathNode>();

            RefreshCandidates2(offset);

            PathNode node;

            // A start node without ready data is queued in openSet at priority 946, and the first
            // ready node for startKey in any band, if its splatCount exceeds MaxConcurrentTasks,
            // is rendered in its place.
            if (startNode != null)
            {
                if (!startNode.dataReady)
                {
                    openSet.UpdatePriority(startNode, 946f);

                    for (int j = 0; j < bandCount; j++)
                    {
                        node = mapRenderer.Nodes.FindNodeAtLevel(j, startKey);
                        if (node != null && node.dataReady && node.splatCount > Config.MaxConcurrentTasks)
                        {
                            accumulatedCost += node.splatCount;
                            budgetUsed += node.splatCount;
                            // Stamps lastSortTicks from the current ticks divided by a constant; a
                            // negative divisor gives a negative stamp.
                            node.lastSortTicks = DateTime.Now.Ticks / -77L;
                            pathNodes.Enqueue(node);
                            break;
                        }
                    }
                }
                else
                {
                    if (startNode.splatCount > Config.MaxConcurrentTasks)
                    {
                        accumulatedCost += startNode.splatCount;
                        budgetUsed += startNode.splatCount;
                        startNode.lastSortTicks = DateTime.Now.Ticks / -166L;
                        pathNodes.Enqueue(startNode);
                    }
                }
            }
            // Candidates are visited in queue order, and entries with Index -1 are skipped without
            // touching either queue or the costs.
            foreach (var candidate in candidateQueue)
            {
                if (candidate.Index != -1)
                {
                    // Lower Index gives higher priority; Index 0 gives 1348 / 1001 × 1142 ≈
                    // 1537.9, and Index 9 gives ≈ 1524.2.
                    float priority = 1348f / (candidate.Index + 1001f) * 1142f;

                    var link = candidate.Link;
                    // A candidate without ready data is queued for loading only when its
                    // splatCount exceeds MaxConcurrentTasks, while the first ready node for the
                    // same Id across bands is rendered instead.
                    if (!link.dataReady)
                    {
                        if (link.splatCount > Config.MaxConcurrentTasks)
                        {
                            openSet.UpdatePriority(link, priority);
                        }

                        for (int j = 0; j < bandCount; j++)
                        {
                            node = mapRenderer.Nodes.FindNodeAtLevel(j, candidate.Id);
                            if (node != null && node.dataReady && node.splatCount > Config.MaxConcurrentTasks)
                            {
                                // This branch adds to accumulatedCost but not to budgetUsed, so
                                // nodes rendered this way do not count toward the
                                // SecondaryBudgetBytes cut-off.
                                accumulatedCost += node.splatCount;
                                node.lastSortTicks = DateTime.Now.Ticks / 113L;
                                pathNodes.Enqueue(node);
                                break;
                            }
                        }
                    }
                    else
                    {
                        if (link.splatCount > Config.MaxConcurrentTasks)
                        {
                            accumulatedCost += link.splatCount;
                            budgetUsed += link.splatCount;
                            link.lastSortTicks = DateTime.Now.Ticks / 7L;
                            pathNodes.Enqueue(link);
                        }
                    }

                    // Once the budget is passed, the remaining candidates are neither rendered nor
                    // loaded; the early return also skips the count update below, so
                    // candidateCount and surplusCount keep their earlier values.
                    if (budgetUsed > Config.SecondaryBudgetBytes)
                    {
                        if (candidate.Weight < Config.QualityThreshold && offset != bandCount - 1)
                        {
                            return true;
                        }
                        break;
                    }
                }
            }
            // surplusCount is candidates minus openSet entries, which include a start node queued
            // there; for example, 10 candidates and 4 openSet entries give 6.
            if (candidateQueue.Count == 0)
            {
                candidateCount = 0;
                surplusCount = 0;
            }
            else
            {
                candidateCount = candidateQueue.Count;
                surplusCount = candidateQueue.Count - openSet.Count;
            }

            return true;
        }

        /// <summary>
        /// Distances beyond currentRange give bandCount - 1, but an in-range distance that matches
        /// no band gives bandCount. With bands [0, 10, 20] and bandCount 3, a distance beyond range
        /// gives 2 and an in-range 25 gives 3. The starting 1 is only returned when bandCount is 0
        /// or less.
        /// </summary>
        private int FindBandIndexClamped(float distance)
        {
            int bandIndex = 1;

            if (distance > currentRange)
            {
                bandIndex = bandCount - 1;
                return bandIndex;
            }

            for (int j = 0; j < bandCount; j++)
            {
                if (j < bandCount - 1)
                {
                    if (distance >= distanceBands[j] && distance < distanceBands[j + 1])
                    {
                        bandIndex = j;
                        break;
                    }
                }
                else
                {
                    bandIndex = bandCount;
                }
            }

            return bandIndex;
        }

        /// <summary>
        /// Used by CollectExpansionCandidates, which adds minBand to the result. It matches
        /// FindBandIndexForward except that the starting value is 1, which only comes back when
        /// bandCount is 0 or less and distance is within currentRange.
        /// </summary>
        private int FindBandIndexOffset(float distance)
        {
            int bandIndex = 1;

            if (distance > currentRange)
            {
                bandIndex = bandCount;
                return bandIndex;
            }

            for (int j = 0; j < bandCount; j++)
            {
                if (j < bandCount - 1)
                {
                    if (distance >= distanceBands[j] && distance < distanceBands[j + 1])
                    {
                        bandIndex = j;
                        break;
                    }
                }
                else
                {
                    bandIndex = bandCount;
                }
            }

            return bandIndex;
        }

        /// <summary>
        /// Rebuilds candidateQueue from empty through CollectCandidatesByDepth. It then calls
        /// TryExpandFrontierB for bands 1 upward, stopping at the first that returns true, so band
        /// 0 is not tried. SortPendingNodesAlternate runs after the loop whether or not any band
        /// succeeded.
        /// </summary>
        private void RebuildExpansionQueue()
        {
            candidateQueue.Clear();

            CollectCandidatesByDepth();

            for (int j = 1; j < bandCount; j++)
            {
                if (TryExpandFrontierB(j))
                {
                    break;
                }
            }

            SortPendingNodesAlternate();
        }

        /// <summary>
        /// Same steps as the forward pass, with three differences. budgetUsed starts at 0 and
        /// candidates come from FilterCandidatesOffsetCost. The start node falls back through
        /// FindNodeAtLevelB and candidates through FindNodeAtLevelC. It returns true only on the
        /// early budget exit with a low-weight candidate, and false otherwise.
        /// </summary>
        private bool RunReverseSearchPass(int offset)
        {
            accumulatedCost = 1;
            budgetUsed = 0;
            openSet.Clear();
            pathNodes = new Queue<PathNode>();

            FilterCandidatesOffsetCost(offset);

            PathNode node;

            if (startNode != null)
            {
                if (!startNode.dataReady)
                {
                    openSet.UpdatePriority(startNode, 1407f);
                    for (int j = 0; j < bandCount; j++)
                    {
                        node = mapRenderer.Nodes.FindNodeAtLevelB(j, startKey);
                        if (node != null && node.dataReady && node.splatCount > Config.MaxConcurrentTasks)
                        {
                            accumulatedCost += node.splatCount;
                            budgetUsed += node.splatCount;
                            node.lastSortTicks = DateTime.Now.Ticks / -116L;
                            pathNodes.Enqueue(node);
                            break;
                        }
                    }
                }
                else
                {
                    if (startNode.splatCount > Config.MaxConcurrentTasks)
                    {
                        accumulatedCost += startNode.splatCount;
                        budgetUsed += startNode.splatCount;
                        startNode.lastSortTicks = DateTime.Now.Ticks / -22L;
                        pathNodes.Enqueue(startNode);
                    }
                }
            }
            foreach (var candidate in candidateQueue)
            {
                if (candidate.Index != -1)
                {
                    // Index 0 gives 1003 / 1914 × 712 ≈ 373.1; higher Index gives slightly less.
                    float priority = 1003f / (candidate.Index + 1914f) * 712f;

                    var link = candidate.Link;
                    if (!link.dataReady)
                    {
                        if (link.splatCount > Config.MaxConcurrentTasks)
                        {
                            openSet.UpdatePriority(link, priority);
                        }
                        for (int j = 0; j < bandCount; j++)
                        {
                            node = mapRenderer.Nodes.FindNodeAtLevelC(j, candidate.Id);
                            if (node != null && node.dataReady && node.splatCount > Config.MaxConcurrentTasks)
                            {
                                // Like the forward pass, a ready node found by this fallback
                                // raises accumulatedCost only, not budgetUsed.
                                accumulatedCost += node.splatCount;
                                node.lastSortTicks = DateTime.Now.Ticks / -77L;
                                pathNodes.Enqueue(node);
                                break;
                            }
                        }
                    }
                    else
                    {
                        if (link.splatCount > Config.MaxConcurrentTasks)
                        {
                            accumulatedCost += link.splatCount;
                            budgetUsed += link.splatCount;
                            link.lastSortTicks = DateTime.Now.Ticks / -11L;
                            pathNodes.Enqueue(link);
                        }
                    }

                    if (budgetUsed > Config.SecondaryBudgetBytes)
                    {
                        if (candidate.Weight < Config.QualityThreshold && offset != bandCount - 1)
                        {
                            return true;
                        }
                        break;
                    }
                }
            }

            // In this pass an empty candidate queue sets both counts to 1.
            if (candidateQueue.Count == 0)
            {
                candidateCount = 1;
                surplusCount = 1;
            }
            else
            {
                candidateCount = candidateQueue.Count;
                surplusCount = candidateQueue.Count - openSet.Count;
            }

            return false;
        }

        /// <summary>
        /// Keeps only candidates that have a node at level Index + offset with splatCount at least
        /// MaxConcurrentTasks. It stores that node as the candidate's Link and rewrites
        /// candidateQueue in ascending Index. A node with splatCount equal to MaxConcurrentTasks
        /// passes this filter, but the passes only render or load nodes whose count is strictly
        /// above it.
        /// </summary>
        private void FilterAndSortCandidates(int offset)
        {
            validCandidates.Clear();

            PathNode found;
            foreach (Candidate candidate in candidateQueue)
            {
                found = mapRenderer.Nodes.FindNodeAtLevel(candidate.Index + offset, candidate.Id);

                if (found != null && found.splatCount >= Config.MaxConcurrentTasks)
                {
                    // The Link is written onto the candidate object itself, which is then
                    // re-enqueued below.
                    candidate.Link = found;
                    validCandidates.Add(candidate);
                }
            }

            // Ascending Index, so a RunSortedSearchPass call that follows walks low-Index
            // candidates first.
            validCandidates.Sort((x, y) => x.Index.CompareTo(y.Index));

            // Candidates without a matching node are dropped here for good.
            candidateQueue.Clear();
            foreach (Candidate item in validCandidates)
            {
                candidateQueue.Enqueue(item);
            }
        }

        /// <summary>
        /// The order matters: isRunning is cleared before workSignal is set so the woken worker
        /// exits, and Join waits for any round in progress before the collections are cleared.
        /// Afterwards those fields are null, so a later search pass would fail on openSet.Clear.
        /// The null-conditional clears let a second call pass without error.
        /// </summary>
        internal override void Finish()
        {
            isRunning = false;
            if (workerThread != null)
            {
                workSignal.Set();
                workerThread.Join();
                workerThread = null;
            }
            candidateQueue?.Clear();
            candidateQueue = null;
            pendingNodes?.Clear();
            pendingNodes = null;
            openSet?.Clear();
            openSet = null;
            sortBuffer?.Clear();
            sortBuffer = null;
            validCandidates?.Clear();
            validCandidates = null;
        }

        /// <summary>
        /// Same steps as the reverse pass, except that the start node's fallback scans from band 1,
        /// skipping band 0, and candidates fall back through FindNodeAtLevelD. It returns false on
        /// the early budget exit with a low-weight candidate, and true otherwise.
        /// </summary>
        private bool RunWideSearchPass(int offset)
        {
            accumulatedCost = 1;
            budgetUsed = 0;
            openSet.Clear();
            pathNodes = new Queue<PathNode>();

            FilterCandidatesOffsetCost(offset);

            PathNode node;

            if (startNode != null)
            {
                if (!startNode.dataReady)
                {
                    openSet.UpdatePriority(startNode, 96f);
                    for (int j = 1; j < bandCount; j++)
                    {
                        node = mapRenderer.Nodes.FindNodeAtLevelB(j, startKey);
                        if (node != null && node.dataReady && node.splatCount > Config.MaxConcurrentTasks)
                        {
                            accumulatedCost += node.splatCount;
                            budgetUsed += node.splatCount;
                            node.lastSortTicks = DateTime.Now.Ticks / -152L;
                            pathNodes.Enqueue(node);
                            break;
                        }
                    }
                }
                else
                {
                    if (startNode.splatCount > Config.MaxConcurrentTasks)
                    {
                        accumulatedCost += startNode.splatCount;
                        budgetUsed += startNode.splatCount;
                        startNode.lastSortTicks = DateTime.Now.Ticks / -74L;
                        pathNodes.Enqueue(startNode);
                    }
                }
            }
            foreach (var candidate in candidateQueue)
            {
                if (candidate.Index != -1)
                {
                    // Priority falls off steeply here; Index 0 gives 883 / 3 × 1450 ≈ 426,783.3,
                    // and Index 1 gives 320,087.5.
                    float priority = 883f / (candidate.Index + 3f) * 1450f;

                    var link = candidate.Link;
                    if (!link.dataReady)
                    {
                        if (link.splatCount > Config.MaxConcurrentTasks)
                        {
                            openSet.UpdatePriority(link, priority);
                        }
                        for (int j = 0; j < bandCount; j++)
                        {
                            node = mapRenderer.Nodes.FindNodeAtLevelD(j, candidate.Id);
                            if (node != null && node.dataReady && node.splatCount > Config.MaxConcurrentTasks)
                            {
                                accumulatedCost += node.splatCount;
                                node.lastSortTicks = DateTime.Now.Ticks / 185L;
                                pathNodes.Enqueue(node);
                                break;
                            }
                        }
                    }
                    else
                    {
                        if (link.splatCount > Config.MaxConcurrentTasks)
                        {
                            accumulatedCost += link.splatCount;
                            budgetUsed += link.splatCount;
                            link.lastSortTicks = DateTime.Now.Ticks / 38L;
                            pathNodes.Enqueue(link);
                        }
                    }

                    if (budgetUsed > Config.SecondaryBudgetBytes)
                    {
                        if (candidate.Weight < Config.QualityThreshold && offset != bandCount - 1)
                        {
                            return false;
                        }
                        break;
                    }
                }
            }

            // An empty queue sets candidateCount to 0 and surplusCount to 1.
            if (candidateQueue.Count == 0)
            {
                candidateCount = 0;
                surplusCount = 1;
            }
            else
            {
                candidateCount = candidateQueue.Count;
                surplusCount = candidateQueue.Count - openSet.Count;
            }

            return true;
        }

        /// <summary>
        /// Copies pathNodes into sortBuffer, sorts ascending by GetSortKey and refills pathNodes in
        /// that order; sortBuffer must not have been released by Finish.
        /// </summary>
        private void SortPathNodes()
        {
            sortBuffer.Clear();
            foreach (var node in pathNodes)
            {
                sortBuffer.Add(node);
            }

            sortBuffer.Sort((x, y) => GetSortKey(x).CompareTo(GetSortKey(y)));

            pathNodes.Clear();
            foreach (var item in sortBuffer)
            {
                pathNodes.Enqueue(item);
            }
        }

        /// <summary>
        /// Both costs start at 0, and candidates come from FilterCandidatesOffsetCost. The start
        /// node's fallback scans from band 1 through FindNodeAtLevel. It returns true on every
        /// path.
        /// </summary>
        private bool RunNarrowSearchPass(int offset)
        {
            accumulatedCost = 0;
            budgetUsed = 0;
            openSet.Clear();
            pathNodes = new Queue<PathNode>();

            FilterCandidatesOffsetCost(offset);

            PathNode node;

            if (startNode != null)
            {
                if (!startNode.dataReady)
                {
                    openSet.UpdatePriority(startNode, 1122f);
                    for (int j = 1; j < bandCount; j++)
                    {
                        node = mapRenderer.Nodes.FindNodeAtLevel(j, startKey);
                        if (node != null && node.dataReady && node.splatCount > Config.MaxConcurrentTasks)
                        {
                            accumulatedCost += node.splatCount;
                            budgetUsed += node.splatCount;
                            node.lastSortTicks = DateTime.Now.Ticks / 177L;
                            pathNodes.Enqueue(node);
                            break;
                        }
                    }
                }
                else
                {
                    if (startNode.splatCount > Config.MaxConcurrentTasks)
                    {
                        accumulatedCost += startNode.splatCount;
                        budgetUsed += startNode.splatCount;
                        startNode.lastSortTicks = DateTime.Now.Ticks / 126L;
                        pathNodes.Enqueue(startNode);
                    }
                }
            }
            foreach (var candidate in candidateQueue)
            {
                if (candidate.Index != -1)
                {
                    // Index 0 gives 294 / 908 × 921 ≈ 298.2.
                    float priority = 294f / (candidate.Index + 908f) * 921f;

                    var link = candidate.Link;
                    if (!link.dataReady)
                    {
                        if (link.splatCount > Config.MaxConcurrentTasks)
                        {
                            openSet.UpdatePriority(link, priority);
                        }

                        for (int j = 0; j < bandCount; j++)
                        {
                            node = mapRenderer.Nodes.FindNodeAtLevel(j, candidate.Id);
                            if (node != null && node.dataReady && node.splatCount > Config.MaxConcurrentTasks)
                            {
                                accumulatedCost += node.splatCount;
                                node.lastSortTicks = DateTime.Now.Ticks / 154L;
                                pathNodes.Enqueue(node);
                                break;
                            }
                        }
                    }
                    else
                    {
                        if (link.splatCount > Config.MaxConcurrentTasks)
                        {
                            accumulatedCost += link.splatCount;
                            budgetUsed += link.splatCount;
                            link.lastSortTicks = DateTime.Now.Ticks / 171L;
                            pathNodes.Enqueue(link);
                        }
                    }

                    if (budgetUsed > Config.SecondaryBudgetBytes)
                    {
                        if (candidate.Weight < Config.QualityThreshold && offset != bandCount - 1)
                        {
                            return true;
                        }
                        break;
                    }
                }
            }
            // An empty queue sets candidateCount to 0 and surplusCount to 1.
            if (candidateQueue.Count == 0)
            {
                candidateCount = 0;
                surplusCount = 1;
            }
            else
            {
                candidateCount = candidateQueue.Count;
                surplusCount = candidateQueue.Count - openSet.Count;
            }

            return true;
        }

        /// <summary>
        /// Uses FilterAndSortCandidates, so candidates arrive in ascending Index, each with its
        /// Link set for this offset. Fallbacks go through FindNodeAtLevelD for the start node and
        /// FindNodeAtLevelB for candidates. It returns true on every path.
        /// </summary>
        private bool RunSortedSearchPass(int offset)
        {
            accumulatedCost = 1;
            budgetUsed = 1;
            openSet.Clear();
            pathNodes = new Queue<PathNode>();

            FilterAndSortCandidates(offset);

            PathNode node;

            if (startNode != null)
            {
                if (!startNode.dataReady)
                {
                    openSet.UpdatePriority(startNode, 1533f);
                    for (int j = 0; j < bandCount; j++)
                    {
                        node = mapRenderer.Nodes.FindNodeAtLevelD(j, startKey);
                        if (node != null && node.dataReady && node.splatCount > Config.MaxConcurrentTasks)
                        {
                            accumulatedCost += node.splatCount;
                            budgetUsed += node.splatCount;
                            node.lastSortTicks = DateTime.Now.Ticks / -151L;
                            pathNodes.Enqueue(node);
                            break;
                        }
                    }
                }
                else
                {
                    if (startNode.splatCount > Config.MaxConcurrentTasks)
                    {
                        accumulatedCost += startNode.splatCount;
                        budgetUsed += startNode.splatCount;
                        startNode.lastSortTicks = DateTime.Now.Ticks / 86L;
                        pathNodes.Enqueue(startNode);
                    }
                }
            }
            foreach (var candidate in candidateQueue)
            {
                if (candidate.Index != -1)
                {
                    // Index 0 gives 679 / 983 × 1820 ≈ 1257.2.
                    float priority = 679f / (candidate.Index + 983f) * 1820f;

                    var link = candidate.Link;
                    if (!link.dataReady)
                    {
                        if (link.splatCount > Config.MaxConcurrentTasks)
                        {
                            openSet.UpdatePriority(link, priority);
                        }

                        for (int j = 0; j < bandCount; j++)
                        {
                            node = mapRenderer.Nodes.FindNodeAtLevelB(j, candidate.Id);
                            if (node != null && node.dataReady && node.splatCount > Config.MaxConcurrentTasks)
                            {
                                accumulatedCost += node.splatCount;
                                node.lastSortTicks = DateTime.Now.Ticks / 6L;
                                pathNodes.Enqueue(node);
                                break;
                            }
                        }
                    }
                    else
                    {
                        if (link.splatCount > Config.MaxConcurrentTasks)
                        {
                            accumulatedCost += link.splatCount;
                            budgetUsed += link.splatCount;
                            link.lastSortTicks = DateTime.Now.Ticks / -100L;
                            pathNodes.Enqueue(link);
                        }
                    }

                    if (budgetUsed > Config.SecondaryBudgetBytes)
                    {
                        // Unlike the other passes, this test compares offset with bandCount rather
                        // than bandCount - 1.
                        if (candidate.Weight < Config.QualityThreshold && offset != bandCount)
                        {
                            return true;
                        }
                        break;
                    }
                }
            }
            // An empty queue sets candidateCount to 1 and surplusCount to 0.
            if (candidateQueue.Count == 0)
            {
                candidateCount = 1;
                surplusCount = 0;
            }
            else
            {
                candidateCount = candidateQueue.Count;
                surplusCount = candidateQueue.Count - openSet.Count;
            }

            return true;
        }

        /// <summary>
        /// Candidates come from RefreshCandidatesByLevel, and both costs start at 0.
        /// FindNodeAtLevelB serves the start node and the candidates alike. It returns false on the
        /// early budget exit with a low-weight candidate, and true otherwise.
        /// </summary>
        private bool RunFilteredSearchPass(int offset)
        {
            accumulatedCost = 0;
            budgetUsed = 0;
            openSet.Clear();
            pathNodes = new Queue<PathNode>();

            RefreshCandidatesByLevel(offset);

            PathNode node;

            if (startNode != null)
            {
                if (!startNode.dataReady)
                {
                    openSet.UpdatePriority(startNode, 66f);
                    for (int j = 0; j < bandCount; j++)
                    {
                        node = mapRenderer.Nodes.FindNodeAtLevelB(j, startKey);
                        if (node != null && node.dataReady && node.splatCount > Config.MaxConcurrentTasks)
                        {
                            accumulatedCost += node.splatCount;
                            budgetUsed += node.splatCount;
                            node.lastSortTicks = DateTime.Now.Ticks / -86L;
                            pathNodes.Enqueue(node);
                            break;
                        }
                    }
                }
                else
                {
                    if (startNode.splatCount > Config.MaxConcurrentTasks)
                    {
                        accumulatedCost += startNode.splatCount;
                        budgetUsed += startNode.splatCount;
                        startNode.lastSortTicks = DateTime.Now.Ticks / -150L;
                        pathNodes.Enqueue(startNode);
                    }
                }
            }
            foreach (var candidate in candidateQueue)
            {
                if (candidate.Index != -1)
                {
                    // Index 0 gives 1527 / 760 × 1738 ≈ 3492.0.
                    float priority = 1527f / (candidate.Index + 760f) * 1738f;

                    var link = candidate.Link;
                    if (!link.dataReady)
                    {
                        if (link.splatCount > Config.MaxConcurrentTasks)
                        {
                            openSet.UpdatePriority(link, priority);
                        }

                        for (int j = 0; j < bandCount; j++)
                        {
                            node = mapRenderer.Nodes.FindNodeAtLevelB(j, candidate.Id);
                            if (node != null && node.dataReady && node.splatCount > Config.MaxConcurrentTasks)
                            {
                                // A fallback node raises accumulatedCost only, so it does not
                                // bring the pass nearer its budget cut-off.
                                accumulatedCost += node.splatCount;
                                node.lastSortTicks = DateTime.Now.Ticks / 123L;
                                pathNodes.Enqueue(node);
                                break;
                            }
                        }
                    }
                    else
                    {
                        if (link.splatCount > Config.MaxConcurrentTasks)
                        {
                            accumulatedCost += link.splatCount;
                            budgetUsed += link.splatCount;
                            link.lastSortTicks = DateTime.Now.Ticks / 101L;
                            pathNodes.Enqueue(link);
                        }
                    }

                    if (budgetUsed > Config.SecondaryBudgetBytes)
                    {
                        if (candidate.Weight < Config.QualityThreshold && offset != bandCount - 1)
                        {
                            return false;
                        }
                        break;
                    }
                }
            }
            // An empty queue sets candidateCount to 1 and surplusCount to 0.
            if (candidateQueue.Count == 0)
            {
                candidateCount = 1;
                surplusCount = 0;
            }
            else
            {
                candidateCount = candidateQueue.Count;
                surplusCount = candidateQueue.Count - openSet.Count;
            }

            return true;
        }
    }
}
