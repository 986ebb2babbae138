/*
 * Picks which detail-level map blocks around a moving position should be fed into processing, on a
 * PC-specific traversal. TraverseSegment stores the position, the bounding planes and the
 * looked-up cell under syncLock, derives a search range from the position's height, then signals
 * workSignal. Each Search*Pass clears candidateQueue and refills it with one Expand*Frontier-style
 * method. It then walks the bands, calling a step method per band until one returns true, and
 * finally reorders the resulting node queue. The step methods share openSet, pathNodes, the cost
 * counters and the candidate counts, so only one step should run against these fields at a time.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace RensaVia
{
    /// <summary>
    /// 遍历细节层区块 - PC端特供
    /// </summary>
    public partial class PCTraversal : AbstractTraversal
    {
        /// <summary>
        /// TraverseSegment calls Set on this event only after it has written the new position,
        /// planes and range.
        /// </summary>
        private AutoResetEvent workSignal; // 阻塞用
        /// <summary>
        /// While true, TraverseSegment returns at once and keeps the previously stored position and
        /// range.
        /// </summary>
        private bool isBusy;
        private Vector3 targetPosition;
        private Vector3 originPosition;
        /// <summary>
        /// Thresholds that InitDistanceBands writes for the current bandCount; the FindBand*
        /// methods compare a block's distance against adjacent entries to choose a band index.
        /// </summary>
        private float[] distanceBands;
        /// <summary>
        /// Key of the cell containing targetPosition, filled by mapRenderer.TryGetCell; the expand
        /// methods never queue a candidate with this key, and the step methods look it up per band
        /// to find startNode.
        /// </summary>
        private uint startKey;
        private bool isStopped;
        private uint startIndex;
        private uint goalIndex;
        /// <summary>
        /// Holds nodes whose data is not ready, keyed by a priority that the step methods compute
        /// from the candidate's Index; it is cleared at the start of every step.
        /// </summary>
        internal HeapPriorityQueue<float, PathNode> openSet;
        private Queue<PathNode> pendingNodes;
        /// <summary>
        /// Ready nodes chosen by the latest step, in the order they were found; each step replaces
        /// it with a new queue, and the sort methods reorder it in place.
        /// </summary>
        private Queue<PathNode> pathNodes;
        /// <summary>
        /// Scratch list reused by the sort methods, because a Queue cannot be sorted directly.
        /// </summary>
        private List<PathNode> sortBuffer;
        private List<Candidate> validCandidates;
        private Renderer mapRenderer;
        private AbstractDataLoad dataLoader;
        private Thread workerThread;
        /// <summary>
        /// Number of distance bands; it selects the case in InitDistanceBands and bounds every band
        /// loop in this class.
        /// </summary>
        private int bandCount;
        private int accumulatedCost;
        private PathNode startNode;
        /// <summary>
        /// Candidates queued minus nodes placed in openSet, as recorded at the end of the latest
        /// step.
        /// </summary>
        private int surplusCount;
        /// <summary>
        /// Sum of splatCount for nodes counted against Config.SecondaryBudgetBytes during the
        /// current step.
        /// </summary>
        private int budgetUsed;
        /// <summary>
        /// minBand offsets every computed layer and is the first band searched for startNode;
        /// maxBand caps the layer stored in a Candidate.
        /// </summary>
        private int minBand;
        private int maxBand;
        /// <summary>
        /// Planes or cells passed in through TraverseSegment; each expand method tests block bounds
        /// against them before measuring distance.
        /// </summary>
        private Barrier[] blockers;
        /// <summary>
        /// Candidates built by the latest expand call; the expand methods only enqueue, so each
        /// Search*Pass clears it first.
        /// </summary>
        private Queue<Candidate> candidateQueue;
        /// <summary>
        /// Height at which blendFactor is 0; at maxZ it reaches 1.
        /// </summary>
        private float lowerBound;

        /// <summary>
        /// Rebuilds the candidates, runs the reverse pass band by band from 0, and stops at the
        /// first band whose pass returns true before sorting the pending nodes.
        /// </summary>
        private void SearchFirstPass()
        {
            // Without this clear, the candidates from the previous pass would be processed again
            // next to the new ones.
            candidateQueue.Clear();
            CollectCandidatesByDepth();
            for (int i = 0; i < bandCount; i++)
            {
                // If no band returns true, every band from 0 to bandCount - 1 is tried, and the
                // sort still runs.
                if (RunReverseSearchPass(i))
                {
                    break;
                }
            }

            SortPendingNodes();
        }

        /// <summary>
        /// Copies pathNodes into sortBuffer, sorts it with a NodeComparer tied to this traversal,
        /// then re-enqueues the nodes in sorted order. The nodes stay the same and only their order
        /// changes.
        /// </summary>
        private void SortPathNodesByCost()
        {
            // The comparer gets this instance as owner so its comparisons can read the traversal's
            // current state.
            PCTraversal.NodeComparer comparer = new PCTraversal.NodeComparer();
            comparer.owner = this;
            sortBuffer.Clear();
            foreach (var t in pathNodes)
            {
                sortBuffer.Add(t);
            }

            // List.Sort is not stable, so nodes that compare equal may come out in any order
            // relative to each other.
            sortBuffer.Sort(comparer.Compare);
            pathNodes.Clear();
            foreach (var t in sortBuffer)
            {
                pathNodes.Enqueue(t);
            }
        }

        /// <summary>
        /// Finds the start node, then queues every block that passes the plane test and is not too
        /// far, tagging each with a layer derived from its distance to targetPosition.
        /// </summary>
        private void ExpandNearFrontier()
        {
            // startNode ends up as the first non-null lookup from minBand upward, or null if every
            // lookup fails. If minBand is not below bandCount, the loop does not run and startNode
            // keeps its previous value.
            for (int band = minBand; band < bandCount; band++)
            {
                startNode = mapRenderer.Nodes.COCLDGFCDJN(band, startKey);
                if (startNode != null)
                {
                    break;
                }
            }

            // Each entry pairs a block key with a node whose bounds are tested; blocks that fail
            // BoundsInsidePlanes or that contain targetPosition are not queued.
            foreach (var pair in mapRenderer.Nodes.AGFBJPFFLOH(0))
            {
                if (Utils.BoundsInsidePlanes(blockers, pair.Value.bounds))
                {
                    var dist = Utils.DistanceToBoundsSurface(pair.Value.bounds, targetPosition);
                    if (!pair.Value.bounds.Contains(targetPosition))
                    {
                        // The empty branch is the rejection: a block is skipped only when the
                        // range is more than the margin below maxDistance and its distance also
                        // exceeds the range times the factor; otherwise it is queued.
                        if (currentRange < maxDistance - 1928f
                            && dist > currentRange * 357f)
                        {
                        }
                        else
                        {
                            // The layer is the band index plus minBand, capped at maxBand; for
                            // example, with index 3, minBand 2 and maxBand 4, the sum 5 is stored
                            // as 4.
                            var layer = FindBandIndex3(dist) + minBand;

                            if (layer >= maxBand)
                            {
                                layer = maxBand;
                            }

                            // The block holding the target is excluded here because the step
                            // methods handle it separately through startNode.
                            if (startKey != pair.Key)
                            {
                                candidateQueue.Enqueue(new Candidate(pair.Key, layer, dist));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps a distance to a band index. It returns bandCount when the distance is beyond
        /// currentRange; otherwise it returns the first i with distanceBands[i] &lt;= distance &lt;
        /// distanceBands[i + 1], or bandCount - 1 when no pair matches.
        /// </summary>
        private int FindBandIndex2(float distance)
        {
            int band = 1;
            // The over-range result here is bandCount itself, one past the last band index that
            // the loop can return.
            if (distance > currentRange)
            {
                band = bandCount;
                return band;
            }

            // Example with bands {0, 10, 20}: a distance of 15 fails at i = 0, matches at i = 1
            // and returns 1. A distance of 25 matches no pair, so it reaches i = 2 and returns 2.
            // With bandCount 0 the loop does not run, and the result is 1.
            for (int i = 0; i < bandCount; i++)
            {
                if (i < bandCount - 1)
                {
                    if (distance >= distanceBands[i] && distance < distanceBands[i + 1])
                    {
                        band = i;
                        break;
                    }
                }
                else
                {
                    band = bandCount - 1;
                }
            }

            return band;
        }

        /// <summary>
        /// Same shape as SearchFirstPass: ExpandFarFrontier refills the candidates, bands are
        /// stepped from 0 until one returns true, and then the path nodes are sorted.
        /// </summary>
        private void SearchSecondPass()
        {
            candidateQueue.Clear();
            ExpandFarFrontier();
            for (int i = 0; i < bandCount; i++)
            {
                if (TryExpandFrontierD(i))
                {
                    break;
                }
            }

            SortPathNodes();
        }

        /// <summary>
        /// Third variant of the pass: collect, then step bands with the wide search until one
        /// returns true, then sort with SortPathNodesByHeuristic.
        /// </summary>
        private void SearchThirdPass()
        {
            candidateQueue.Clear();
            CollectCandidates();
            for (int i = 0; i < bandCount; i++)
            {
                if (RunWideSearchPass(i))
                {
                    break;
                }
            }

            SortPathNodesByHeuristic();
        }

        /// <summary>
        /// Same procedure as ExpandNearFrontier, but it uses a different start-node lookup,
        /// enumerates the set for argument 1, tests with PlanesOverlapBounds and measures to the
        /// closest point of each block's bounds.
        /// </summary>
        private void ExpandFarFrontier()
        {
            for (int band = minBand; band < bandCount; band++)
            {
                startNode = mapRenderer.Nodes.CCLNPFLDMIB(band, startKey);
                if (startNode != null)
                {
                    break;
                }
            }

            foreach (var pair in mapRenderer.Nodes.MCJOFDGLJBE(1))
            {
                if (Utils.PlanesOverlapBounds(blockers, pair.Value.bounds))
                {
                    var dist = Utils.DistanceToBoundsClosest(pair.Value.bounds, targetPosition);
                    if (!pair.Value.bounds.Contains(targetPosition))
                    {
                        // As in the other expand methods, the empty branch drops a block only when
                        // both the range and the distance conditions hold.
                        if (currentRange < maxDistance - 177f
                            && dist > currentRange * 975f)
                        {
                        }
                        else
                        {
                            var layer = FindBandForDistanceScan(dist) + minBand;

                            if (layer >= maxBand)
                            {
                                layer = maxBand;
                            }

                            if (startKey != pair.Key)
                                candidateQueue.Enqueue(new Candidate(pair.Key, layer, dist));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Records the new target under syncLock and wakes the waiting side through workSignal; it
        /// does no traversal itself.
        /// </summary>
        internal override void TraverseSegment(Vector3 curPos,
            Vector3 curForward,
            FrameContext curPlatform,
            Barrier[] sceneCells)
        {
            // Calls made while busy, or after Ascend has cleared canContinue, are dropped without
            // updating any state.
            if (isBusy || !canContinue)
            {
                return;
            }

            // Writing all of the fields under one lock lets code that reads them under syncLock
            // see a matching position, cell and range.
            lock (syncLock)
            {
                targetPosition = curPos;
                originPosition = curForward;
                blockers = sceneCells;
                // isStopped receives TryGetCell's return value, and startKey, startIndex and
                // goalIndex receive its out values for targetPosition.
                isStopped = mapRenderer.TryGetCell(
                    targetPosition,
                    out startKey,
                    out startIndex,
                    out goalIndex
                );
                // Normalises height between lowerBound and maxZ and clamps it to [0, 1]; for
                // example, lowerBound 0, maxZ 100 and z 25 give 0.25, and any z below lowerBound
                // gives 0.
                blendFactor = Mathf.Clamp((targetPosition.z - lowerBound) / (maxZ - lowerBound), 0f, 1f);
                currentRange = Mathf.Lerp(Config.FullScalePercent, maxDistance, blendFactor);
                // AutoResetEvent releases one waiting thread, or stays signalled until one waits,
                // so several calls before a wait still cause only a single wake-up.
                workSignal.Set();
            }
        }

        /// <summary>
        /// Builds one band's work set. Ready nodes whose splatCount exceeds
        /// Config.MaxConcurrentTasks go into pathNodes and are added to the counters, and not-ready
        /// ones go into openSet with a priority. The loop stops once budgetUsed passes
        /// Config.SecondaryBudgetBytes. Every path in this method returns false.
        /// </summary>
        private bool StepNearBands(int band)
        {
            accumulatedCost = 0;
            // Here budgetUsed starts at 1, while the other step methods start it at 0.
            budgetUsed = 1;
            openSet.Clear();
            // A fresh queue replaces the old one, so only this step's nodes are left for the later
            // sort.
            pathNodes = new Queue<PathNode>();
            FilterCandidatesOffsetCost(band);
            if (startNode != null)
            {
                // A start node without data goes into openSet, and the first ready node found for
                // the same key at another band is enqueued in its place.
                if (!startNode.dataReady)
                {
                    openSet.UpdatePriority(startNode, 1281f);
                    // This search begins at band 0, while the candidate search below begins at
                    // band 1.
                    for (int i = 0; i < bandCount; i++)
                    {
                        var node = mapRenderer.Nodes.ONHINGLGHCP(i, startKey);
                        if (node != null && node.dataReady && node.splatCount > Config.MaxConcurrentTasks)
                        {
                            accumulatedCost += node.splatCount;
                            budgetUsed += node.splatCount;
                            node.lastSortTicks = DateTime.Now.Ticks / 150;
                            pathNodes.Enqueue(node);
                            break;
                        }
                    }
                }
                else if (startNode.splatCount > Config.MaxConcurrentTasks)
                {
                    accumulatedCost += startNode.splatCount;
                    budgetUsed += startNode.splatCount;
                    startNode.lastSortTicks = DateTime.Now.Ticks / 54;
                    pathNodes.Enqueue(startNode);
                }
            }

            // Candidates with Index -1 are skipped entirely and do not count toward the budget.
            foreach (var pair in candidateQueue)
            {
                if (pair.Index != -1)
                {
                    // The priority falls as Index grows; Index 0 gives about 23181, and Index 56
                    // gives 1744 / 200 × 1914 ≈ 16690.
                    float score = 1744f / (pair.Index + 144f) * 1914f;
                    var node = pair.Link;
                    if (!node.dataReady)
                    {
                        if (node.splatCount > Config.MaxConcurrentTasks)
                        {
                            openSet.UpdatePriority(node, score);
                        }

                        // When a ready node with the same Id is found at another band, only
                        // accumulatedCost grows, not budgetUsed, so these nodes do not count
                        // toward the budget cut-off.
                        for (int i = 1; i < bandCount; i++)
                        {
                            var bro = mapRenderer.Nodes.CMONMFGJELN(i, pair.Id);
                            if (bro != null && bro.dataReady && bro.splatCount > Config.MaxConcurrentTasks)
                            {
                                accumulatedCost += bro.splatCount;
                                bro.lastSortTicks = DateTime.Now.Ticks / 65;
                                pathNodes.Enqueue(bro);
                                break;
                            }
                        }
                    }
                    else if (node.splatCount > Config.MaxConcurrentTasks)
                    {
                        accumulatedCost += node.splatCount;
                        budgetUsed += node.splatCount;
                        node.lastSortTicks = DateTime.Now.Ticks / -198;
                        pathNodes.Enqueue(node);
                    }

                    // Once over budget, the method stops scanning when the candidate's Weight is
                    // not below Config.QualityThreshold or band equals bandCount; otherwise it
                    // returns at once, without updating candidateCount or surplusCount.
                    if (budgetUsed > Config.SecondaryBudgetBytes)
                    {
                        if (!(pair.Weight < Config.QualityThreshold) || band == bandCount)
                        {
                            break;
                        }

                        return false;
                    }
                }
            }

            // surplusCount counts the openSet entries, which can include the start node, so it is
            // not strictly the number of queued candidates left out of openSet.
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

            return false;
        }

        /// <summary>
        /// Same procedure as ExpandNearFrontier, but it enumerates the set for argument 1 and
        /// derives the layer with FindThresholdIndex.
        /// </summary>
        private void ExpandMidFrontier()
        {
            for (int band = minBand; band < bandCount; band++)
            {
                startNode = mapRenderer.Nodes.COCLDGFCDJN(band, startKey);
                if (startNode != null)
                {
                    break;
                }
            }

            foreach (var pair in mapRenderer.Nodes.LEKILGICLNC(1))
            {
                if (Utils.BoundsInsidePlanes(blockers, pair.Value.bounds))
                {
                    var dist = Utils.DistanceToBoundsSurface(pair.Value.bounds, targetPosition);
                    if (!pair.Value.bounds.Contains(targetPosition))
                    {
                        // A block is rejected only when both conditions hold, so at or near
                        // maxDistance every block that passes the plane test is kept.
                        if (currentRange < maxDistance - 650f
                            && dist > currentRange * 14f)
                        {
                        }
                        else
                        {
                            var layer = FindThresholdIndex(dist) + minBand;

                            if (layer >= maxBand)
                            {
                                layer = maxBand;
                            }

                            if (startKey != pair.Key)
                            {
                                candidateQueue.Enqueue(new Candidate(pair.Key, layer, dist));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Like FindBandIndex2, but the scan starts at band 1 and an over-range distance gives
        /// bandCount - 1. A distance that fits no band from 1 up returns 1.
        /// </summary>
        private int FindBandIndexFromOne(float distance)
        {
            int band = 1;
            if (distance > currentRange)
            {
                band = bandCount - 1;
                return band;
            }

            for (int i = 1; i < bandCount; i++)
            {
                // The last index is checked against its lower bound only, so distanceBands[i + 1]
                // is not read for it. With bands {0, 10, 20}, 25 returns 2 and 5 returns 1.
                if (distance >= distanceBands[i] && (i == bandCount - 1 || distance < distanceBands[i + 1]))
                {
                    band = i;
                    break;
                }
            }

            return band;
        }

        /// <summary>
        /// Same flow as StepNearBands, with its own start priority and score constants, and
        /// candidates refreshed through RefreshCandidates2. Both the early exit and the normal end
        /// return true.
        /// </summary>
        private bool StepFarBands(int band)
        {
            accumulatedCost = 0;
            budgetUsed = 0;
            openSet.Clear();
            pathNodes = new Queue<PathNode>();
            RefreshCandidates2(band);
            if (startNode != null)
            {
                if (!startNode.dataReady)
                {
                    openSet.UpdatePriority(startNode, 353f);
                    for (int i = 1; i < bandCount; i++)
                    {
                        var node = mapRenderer.Nodes.COCLDGFCDJN(i, startKey);
                        if (node != null && node.dataReady && node.splatCount > Config.MaxConcurrentTasks)
                        {
                            accumulatedCost += node.splatCount;
                            budgetUsed += node.splatCount;
                            node.lastSortTicks = DateTime.Now.Ticks / 33;
                            pathNodes.Enqueue(node);
                            break;
                        }
                    }
                }
                else if (startNode.splatCount > Config.MaxConcurrentTasks)
                {
                    accumulatedCost += startNode.splatCount;
                    budgetUsed += startNode.splatCount;
                    startNode.lastSortTicks = DateTime.Now.Ticks / 118;
                    pathNodes.Enqueue(startNode);
                }
            }

            foreach (var pair in candidateQueue)
            {
                if (pair.Index != -1)
                {
                    float score = 659f / (pair.Index + 698f) * 604f;
                    var node = pair.Link;
                    if (!node.dataReady)
                    {
                        if (node.splatCount > Config.MaxConcurrentTasks)
                        {
                            openSet.UpdatePriority(node, score);
                        }

                        for (int i = 1; i < bandCount; i++)
                        {
                            var bro = mapRenderer.Nodes.CMONMFGJELN(i, pair.Id);
                            if (bro != null && bro.dataReady && bro.splatCount > Config.MaxConcurrentTasks)
                            {
                                accumulatedCost += bro.splatCount;
                                bro.lastSortTicks = DateTime.Now.Ticks / -51;
                                pathNodes.Enqueue(bro);
                                break;
                            }
                        }
                    }
                    else if (node.splatCount > Config.MaxConcurrentTasks)
                    {
                        accumulatedCost += node.splatCount;
                        budgetUsed += node.splatCount;
                        node.lastSortTicks = DateTime.Now.Ticks / 2;
                        pathNodes.Enqueue(node);
                    }

                    // Once over budget, the method stops scanning if Weight is not below the
                    // threshold or this is the last band (bandCount - 1); otherwise it returns
                    // true without updating the counts.
                    if (budgetUsed > Config.SecondaryBudgetBytes)
                    {
                        if (!(pair.Weight < Config.QualityThreshold) || band == bandCount - 1)
                        {
                            break;
                        }

                        return true;
                    }
                }
            }

            // With no candidates, both counts are set to 1 rather than 0.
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

            return true;
        }

        /// <summary>
        /// Same procedure as the other expand methods, but it tests with PlanesIntersectBounds,
        /// measures to the closest point of the bounds and takes the layer from
        /// FindBandIndexOffset.
        /// </summary>
        private void ExpandOuterFrontier()
        {
            for (int band = minBand; band < bandCount; band++)
            {
                startNode = mapRenderer.Nodes.ONHINGLGHCP(band, startKey);
                if (startNode != null)
                {
                    break;
                }
            }

            foreach (var pair in mapRenderer.Nodes.LEKILGICLNC(1))
            {
                if (Utils.PlanesIntersectBounds(blockers, pair.Value.bounds))
                {
                    var dist = Utils.DistanceToBoundsClosest(pair.Value.bounds, targetPosition);
                    if (!pair.Value.bounds.Contains(targetPosition))
                    {
                        if (currentRange < maxDistance - 1165f
                            && dist > currentRange * 420f)
                        {
                        }
                        else
                        {
                            var layer = FindBandIndexOffset(dist) + minBand;

                            if (layer >= maxBand)
                            {
                                layer = maxBand;
                            }

                            if (startKey != pair.Key)
                            {
                                candidateQueue.Enqueue(new Candidate(pair.Key, layer, dist));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same copy, sort and re-enqueue procedure as SortPathNodesByCost, using the same
        /// NodeComparer.
        /// </summary>
        private void SortPathNodesByScore()
        {
            PCTraversal.NodeComparer comparer = new PCTraversal.NodeComparer();
            comparer.owner = this;
            sortBuffer.Clear();
            foreach (var t in pathNodes)
            {
                sortBuffer.Add(t);
            }

            sortBuffer.Sort(comparer.Compare);
            pathNodes.Clear();
            foreach (var t in sortBuffer)
            {
                pathNodes.Enqueue(t);
            }
        }

        /// <summary>
        /// Clears canContinue, so any later TraverseSegment call returns without storing a new
        /// target.
        /// </summary>
        internal override void Ascend()
        {
            canContinue = false;
        }

        /// <summary>
        /// Writes fixed thresholds into distanceBands for the current bandCount. Within a case, a
        /// later write to the same slot replaces the earlier one. Slots that a case does not write
        /// keep their previous contents. A bandCount outside 1 to 12 leaves the array unchanged.
        /// </summary>
        private void InitDistanceBands()
        {
            switch (bandCount)
            {
                case 1:
                    distanceBands[0] = 312f;
                    break;
                case 2:
                    distanceBands[1] = 1599f;
                    distanceBands[1] = 1032f;
                    break;
                case 3:
                    distanceBands[0] = 1654f;
                    distanceBands[1] = 1021f;
                    distanceBands[2] = 1017f;
                    break;
                case 4:
                    distanceBands[0] = 1962f;
                    distanceBands[0] = 148f;
                    distanceBands[3] = 373f;
                    distanceBands[3] = 1942f;
                    break;
                case 5:
                    distanceBands[0] = 408f;
                    distanceBands[1] = 1893f;
                    distanceBands[4] = 604f;
                    distanceBands[4] = 792f;
                    distanceBands[2] = 1282f;
                    break;
                case 6:
                    distanceBands[1] = 139f;
                    distanceBands[1] = 1295f;
                    distanceBands[4] = 764f;
                    distanceBands[4] = 1519f;
                    distanceBands[5] = 784f;
                    distanceBands[2] = 1447f;
                    break;
                case 7:
                    distanceBands[0] = 114f;
                    distanceBands[1] = 902f;
                    distanceBands[4] = 75f;
                    distanceBands[6] = 1571f;
                    distanceBands[0] = 1989f;
                    distanceBands[1] = 1740f;
                    distanceBands[6] = 198f;
                    break;
                case 8:
                    distanceBands[0] = 634f;
                    distanceBands[0] = 328f;
                    distanceBands[6] = 1642f;
                    distanceBands[2] = 511f;
                    distanceBands[2] = 854f;
                    distanceBands[4] = 1179f;
                    distanceBands[1] = 779f;
                    distanceBands[5] = 994f;
                    break;
                case 9:
                    distanceBands[0] = 1864f;
                    distanceBands[0] = 1020f;
                    distanceBands[3] = 1404f;
                    distanceBands[2] = 603f;
                    distanceBands[6] = 606f;
                    distanceBands[5] = 647f;
                    distanceBands[4] = 1067f;
                    distanceBands[1] = 1094f;
                    distanceBands[4] = 49f;
                    break;
                case 10:
                    distanceBands[0] = 1365f;
                    distanceBands[1] = 528f;
                    distanceBands[7] = 225f;
                    distanceBands[7] = 1275f;
                    distanceBands[5] = 165f;
                    distanceBands[6] = 908f;
                    distanceBands[4] = 1473f;
                    distanceBands[4] = 103f;
                    distanceBands[0] = 506f;
                    distanceBands[9] = 1080f;
                    break;
                case 11:
                    distanceBands[1] = 1884f;
                    distanceBands[1] = 970f;
                    distanceBands[6] = 1951f;
                    distanceBands[7] = 1272f;
                    distanceBands[2] = 536f;
                    distanceBands[8] = 166f;
                    distanceBands[6] = 1825f;
                    distanceBands[1] = 1597f;
                    distanceBands[7] = 782f;
                    distanceBands[10] = 807f;
                    distanceBands[10] = 382f;
                    break;
                case 12:
                    distanceBands[1] = 1346f;
                    distanceBands[0] = 910f;
                    distanceBands[8] = 711f;
                    distanceBands[8] = 1654f;
                    distanceBands[2] = 1308f;
                    distanceBands[5] = 974f;
                    distanceBands[3] = 1123f;
                    distanceBands[3] = 1818f;
                    distanceBands[1] = 502f;
                    distanceBands[11] = 1828f;
                    distanceBands[11] = 381f;
                    distanceBands[9] = 1452f;
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Same flow as StepNearBands, using RefreshCandidates2, its own constants and different
        /// node lookups. It returns false only on the over-budget early exit and true otherwise.
        /// </summary>
        private bool StepMidBands(int band)
        {
            accumulatedCost = 0;
            budgetUsed = 0;
            openSet.Clear();
            pathNodes = new Queue<PathNode>();
            RefreshCandidates2(band);
            if (startNode != null)
            {
                if (!startNode.dataReady)
                {
                    openSet.UpdatePriority(startNode, 675f);
                    for (int i = 1; i < bandCount; i++)
                    {
                        var node = mapRenderer.Nodes.CMONMFGJELN(i, startKey);
                        if (node != null && node.dataReady && node.splatCount > Config.MaxConcurrentTasks)
                        {
                            accumulatedCost += node.splatCount;
                            budgetUsed += node.splatCount;
                            node.lastSortTicks = DateTime.Now.Ticks / -110;
                            pathNodes.Enqueue(node);
                            break;
                        }
                    }
                }
                else if (startNode.splatCount > Config.MaxConcurrentTasks)
                {
                    accumulatedCost += startNode.splatCount;
                    budgetUsed += startNode.splatCount;
                    startNode.lastSortTicks = DateTime.Now.Ticks / -58;
                    pathNodes.Enqueue(startNode);
                }
            }

            foreach (var pair in candidateQueue)
            {
                if (pair.Index != -1)
                {
                    float score = 450f / (pair.Index + 1104f) * 777f;
                    var node = pair.Link;
                    if (!node.dataReady)
                    {
                        if (node.splatCount > Config.MaxConcurrentTasks)
                        {
                            openSet.UpdatePriority(node, score);
                        }

                        for (int i = 1; i < bandCount; i++)
                        {
                            var bro = mapRenderer.Nodes.CCLNPFLDMIB(i, pair.Id);
                            if (bro != null && bro.dataReady && bro.splatCount > Config.MaxConcurrentTasks)
                            {
                                accumulatedCost += bro.splatCount;
                                bro.lastSortTicks = DateTime.Now.Ticks / 174;
                                pathNodes.Enqueue(bro);
                                break;
                            }
                        }
                    }
                    else if (node.splatCount > Config.MaxConcurrentTasks)
                    {
                        accumulatedCost += node.splatCount;
                        budgetUsed += node.splatCount;
                        node.lastSortTicks = DateTime.Now.Ticks / 81;
                        pathNodes.Enqueue(node);
                    }

                    // The last-band test here compares band with bandCount, as StepNearBands does,
                    // rather than with bandCount - 1.
                    if (budgetUsed > Config.SecondaryBudgetBytes)
                    {
                        if (!(pair.Weight < Config.QualityThreshold) || band == bandCount)
                        {
                            break;
                        }

                        return false;
                    }
                }
            }

            // An empty candidate queue gives candidateCount 1 and surplusCount 0.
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
        /// Same scan as FindBandIndex2, but the default is 0 and an over-range distance gives
        /// bandCount - 1, so the result stays a valid index when bandCount &gt; 0; with bands {0,
        /// 10, 20}, 15 returns 1.
        /// </summary>
        private int FindBandIndexFromZero(float distance)
        {
            int band = 0;
            if (distance > currentRange)
            {
                band = bandCount - 1;
                return band;
            }

            for (int i = 0; i < bandCount; i++)
            {
                if (i < bandCount - 1)
                {
                    if (distance >= distanceBands[i] && distance < distanceBands[i + 1])
                    {
                        band = i;
                        break;
                    }
                }
                else
                {
                    band = bandCount - 1;
                }
            }

            return band;
        }

        /// <summary>
        /// Same copy, sort and re-enqueue procedure as the other sort methods; only pathNodes'
        /// order changes.
        /// </summary>
        private void SortPathNodesByDistance()
        {
            PCTraversal.NodeComparer comparer = new PCTraversal.NodeComparer();
            comparer.owner = this;
            sortBuffer.Clear();
            foreach (var t in pathNodes)
            {
                sortBuffer.Add(t);
            }

            sortBuffer.Sort(comparer.Compare);
            pathNodes.Clear();
            foreach (var t in sortBuffer)
            {
                pathNodes.Enqueue(t);
            }
        }

        /// <summary>
        /// Called at the end of SearchThirdPass. It reorders pathNodes through sortBuffer using the
        /// owner-bound NodeComparer, like the other sort methods.
        /// </summary>
        private void SortPathNodesByHeuristic()
        {
            PCTraversal.NodeComparer comparer = new PCTraversal.NodeComparer();
            comparer.owner = this;
            sortBuffer.Clear();
            foreach (var t in pathNodes)
            {
                sortBuffer.Add(t);
            }

            sortBuffer.Sort(comparer.Compare);
            pathNodes.Clear();
            foreach (var t in sortBuffer)
            {
                pathNodes.Enqueue(t);
            }
        }
    }
}
