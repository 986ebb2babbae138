/*
 * Chooses, on each wake-up of a worker thread, which nodes around an origin and heading go into a
 * render queue and which must be loaded first. Collector methods scan active nodes, drop those
 * outside angle and distance limits, give each a level from startBand plus a distance band, and
 * queue Candidates. Expand methods then take the node for currentKey plus each candidate. A ready
 * node is used directly; an unready one is queued for loading and replaced by the first ready node
 * found at another level, with splatCount summed until Config.SmallBufferBytes is passed. Rebuild
 * methods resolve candidates to nodes and reorder them with CandidateComparer, and result sorters
 * reorder resultNodes with EntrySorter. The worker loops share syncLock, the queues and
 * accumulatedCost; each pass resets them, runs one variant, hands loadQueue to dataLoader and
 * publishes resultNodes only when the total cost changed.
 */
using System;
using System.Collections.Generic;
using Debug = UnityEngine.Debug;
using System.Threading;
using Thread = System.Threading.Thread;
using UnityEngine;

using System.Collections;
using RensaVia;

namespace RensaVia
{
    public partial class VelbebexTraversal : AbstractTraversal
    {
        /// <summary>
        /// Builds resultNodes and loadQueue for one pass, from candidates gathered by
        /// GatherMidCandidates. The caller must have reset accumulatedCost, loadQueue, resultNodes
        /// and pendingCandidates, as the worker loops do under syncLock. Ends by recording
        /// candidate counts and sorting the pending results.
        /// </summary>
        private void ExpandRoutesWithBudget()
        {
            // Gathering has to come before resolution, and both before the loops below, because
            // the loops read nearestNode and each candidate's Link.
            GatherMidCandidates();
            ResolveCandidateTrackers();
            // nearestNode is the node for currentKey. It is handled before any candidate, so its
            // cost is always counted even when it alone passes the budget.
            if (nearestNode != null)
            {
                // When the node's data is not loaded yet it is queued for loading, and a ready
                // node for the same key at a later level stands in for it this pass.
                if (!nearestNode.dataReady)
                {
                    loadQueue.Enqueue(nearestNode);
                    // Levels are scanned upward from 1, and only the first ready match is used. If
                    // none is ready the key contributes nothing to the render queue this pass.
                    for (int i = 1; i < bandCount; ++i)
                    {
                        var aNode = renderer.Nodes.FindNodeInLevel(i, currentKey);
                        if (aNode != null && aNode.dataReady)
                        {
                            // The substitute's splatCount is what gets charged against the budget,
                            // not the unready node's.
                            accumulatedCost += aNode.splatCount;
                            // Stamps the node with a value computed from the current clock ticks
                            // before queueing it; each call site in this file divides by its own
                            // constant.
                            aNode.lastSortTicks = DateTime.Now.Ticks / -153L;
                            resultNodes.Enqueue(aNode);
                            break;
                        }
                    }
                }
                else
                {
                    accumulatedCost += nearestNode.splatCount;
                    nearestNode.lastSortTicks = DateTime.Now.Ticks / 182L;
                    resultNodes.Enqueue(nearestNode);
                }
            }

            // Candidates are visited in pendingCandidates order, so the sort applied by the
            // rebuild methods decides which nodes fit within the budget.
            foreach (var aCandidate in pendingCandidates)
            {
                // Candidates with Index -1 are passed over: they add no cost, start no load and
                // skip the budget check below.
                if (aCandidate.Index == -1)
                {
                    continue;
                }

                // Link is set on a candidate by the rebuild methods in this file when its node is
                // found. It is dereferenced here without a null check, so every candidate that was
                // not skipped must carry one.
                var aLinked = aCandidate.Link;
                if (!aLinked.dataReady)
                {
                    loadQueue.Enqueue(aLinked);
                    // The fallback for candidates looks up by the linked node's instanceId through
                    // Get1X1NodeInLevel, starting at level 1.
                    for (int i = 1; i < bandCount; ++i)
                    {
                        var aNode = renderer.Nodes.Get1X1NodeInLevel(i, aLinked.instanceId);
                        if (aNode != null && aNode.dataReady)
                        {
                            accumulatedCost += aNode.splatCount;
                            aNode.lastSortTicks = DateTime.Now.Ticks / -165L;
                            resultNodes.Enqueue(aNode);
                            break;
                        }
                    }
                }
                else
                {
                    accumulatedCost += aLinked.splatCount;
                    aLinked.lastSortTicks = DateTime.Now.Ticks / -30L;
                    resultNodes.Enqueue(aLinked);
                }

                // The budget is checked after the node is queued, so the candidate that crosses it
                // is still included. With a budget of 100 and costs 40, 50 and 30, the running
                // total goes 40, 90, 120, and the loop stops after the third.
                if (accumulatedCost > Config.SmallBufferBytes)
                {
                    break;
                }
            }

            // With zero or one pending candidate, candidateCount is forced to 1 and PendingExcess
            // to 0.
            if (pendingCandidates.Count <= 1)
            {
                candidateCount = 1;
                PendingExcess = 0;
            }
            else
            {
                candidateCount = pendingCandidates.Count;
                // PendingExcess is the candidate count minus queued loads: 6 candidates and 2
                // loads give 4. The load count includes nearestNode when it was queued.
                PendingExcess = pendingCandidates.Count - loadQueue.Count;
            }

            SortPendingResults();
        }

        /// <summary>
        /// Maps a node's distance from origin to a band index, to be added to startBand when
        /// choosing a level. Returns bandCount beyond Config.LodBias or when no band interval
        /// matches, and 0 only when bandCount is 1 or less, because the loop then never runs.
        /// </summary>
        private int BandIndexForDistance(PathNode node)
        {
            int iBand = 0;
            // Distance is measured in the x-y plane only, so height differences between origin and
            // node centre do not affect the band.
            float dx = origin.x - node.center.x;
            float dy = origin.y - node.center.y;
            float distance = Mathf.Sqrt(dx * dx + dy * dy);
            if (distance > Config.LodBias)
            {
                iBand = bandCount;
                return iBand;
            }

            // Each i up to bandCount - 2 tests the half-open interval [distanceBands[i],
            // distanceBands[i+1]). Band 0 is never tested. With bandCount 4 and bands 10, 20, 30
            // at indices 1 to 3, distance 15 gives 1, while 5 or 35 fall through to 4.
            for (int i = 1; i < bandCount; ++i)
            {
                if (i < bandCount - 1)
                {
                    if (distance >= distanceBands[i] && distance < distanceBands[i + 1])
                    {
                        iBand = i;
                        break;
                    }

                    continue;
                }

                // Reached only on the last iteration, i == bandCount - 1, after every interval
                // test failed, so an unmatched distance yields bandCount.
                iBand = bandCount;
            }

            return iBand;
        }

        /// <summary>
        /// Only raises isEnabled; no traversal work is started here.
        /// </summary>
        internal override void Descend()
        {
            isEnabled = true;
        }

        /// <summary>
        /// Finds the node for currentKey and queues Candidates for active nodes in leaf 1 that lie
        /// within Config.LodBias * 1498 of origin and pass the angle test against heading. The
        /// current key is never queued as a candidate.
        /// </summary>
        private void CollectNearbyCandidates()
        {
            // Takes the first level from startBand upward that has a node for currentKey. If none
            // has one, nearestNode is left null and the expand methods skip it.
            for (int i = startBand; i < bandCount; ++i)
            {
                nearestNode = renderer.Nodes.Get1X1NodeInLevel(i, currentKey);
                if (null != nearestNode)
                {
                    break;
                }
            }
            // The dictionary key is a packed cell code; its parts are compared with originColumn
            // and originRow below to tell near cells from far ones.
            var aActiveNodes = renderer.Nodes.GetActiveNodesInLeaf(1);
            float aAngle;
            bool isVisiable = false;
            foreach (var aPair in aActiveNodes)
            {
                // The angle, 0 to 180 degrees, between the direction from origin to the node
                // centre and heading.
                aAngle = Vector3.Angle(aPair.Value.center - origin, heading);
                var code = aPair.Key;
                // Two grid values are extracted from the key with the masks and shift shown, then
                // compared with originColumn and originRow as absolute differences.
                var dx = (int)(code & (~15));
                var dy = (code >> 4) & (~(uint)71);

                var xcode = dx - (int)originColumn;
                var ycode = (int)(dy - originRow);
                var iDifferenceX = Mathf.Abs(xcode);
                var iDifferenceY = Mathf.Abs(ycode);
                int iNodeLevel = 0;

                // Near cells are dropped only when more than 150 degrees off heading. Between 50
                // and 150 degrees they are flagged, and the flag sends them to a fixed level below
                // instead of a distance band.
                if (iDifferenceX < 7 && iDifferenceY < 8)
                {
                    if (aAngle > 150f)
                    {
                        continue;
                    }
                    else if (aAngle > 50f)
                    {
                        isVisiable = true;
                    }
                }
                else
                {
                    // Far cells face a stricter cone: anything more than 70 degrees off heading is
                    // dropped.
                    if (aAngle > 70f)
                        continue;
                }

                // The negated comparison keeps nodes at or within Config.LodBias * 1498 of origin,
                // measured in full 3D.
                if (!(Vector3.Distance(aPair.Value.center, origin) > Config.LodBias *
                    1498f))
                {
                    // A flagged node gets startBand + 1 when that is still below bandCount,
                    // otherwise startBand itself.
                    if (isVisiable)
                    {
                        if (startBand + 1 < bandCount)
                        {
                            iNodeLevel = startBand + 1;
                        }
                        else
                        {
                            iNodeLevel = startBand;
                        }
                    }
                    else
                    {
                        // Unflagged nodes get startBand plus a band offset from ComputeBandLast.
                        iNodeLevel = ComputeBandLast(aPair.Value);
                        iNodeLevel = startBand + iNodeLevel;
                    }
                    // Clamps the level to maxLevel: startBand 2 with offset 3 and maxLevel 4 gives
                    // 5, which becomes 4.
                    if (iNodeLevel >= maxLevel)
                    {
                        iNodeLevel = maxLevel;
                    }
                    // The expand methods handle the node for currentKey through nearestNode, so
                    // that key is not queued a second time as a candidate.
                    if (currentKey != aPair.Key)
                    {
                        pendingCandidates.Enqueue(new Candidate(aPair.Key, iNodeLevel));
                    }

                    isVisiable = false;
                }
            }
        }

        /// <summary>
        /// Runs the same pass as ExpandRoutesWithBudget with CollectNearbyCandidates as collector.
        /// The fallback for nearestNode starts at level 0, candidate fallbacks use
        /// GetActiveNodeInLevel, and resultNodes is ordered by SortResultQueue2.
        /// </summary>
        private void ExpandRoutesLinear()
        {
            CollectNearbyCandidates();
            ResolveCandidateTrackers();
            if (nearestNode != null)
            {
                if (!nearestNode.dataReady)
                {
                    loadQueue.Enqueue(nearestNode);
                    for (int i = 0; i < bandCount; ++i)
                    {
                        var aNode = renderer.Nodes.FindNodeInLevel(i, currentKey);
                        if (aNode != null && aNode.dataReady)
                        {
                            accumulatedCost += aNode.splatCount;
                            aNode.lastSortTicks = DateTime.Now.Ticks / 1L;
                            resultNodes.Enqueue(aNode);
                            break;
                        }
                    }
                }
                else
                {
                    accumulatedCost += nearestNode.splatCount;
                    nearestNode.lastSortTicks = DateTime.Now.Ticks / -96L;
                    resultNodes.Enqueue(nearestNode);
                }
            }

            foreach (var aCandidate in pendingCandidates)
            {
                if (aCandidate.Index == -1)
                {
                    continue;
                }

                var aLinked = aCandidate.Link;
                if (!aLinked.dataReady)
                {
                    loadQueue.Enqueue(aLinked);
                    for (int i = 1; i < bandCount; ++i)
                    {
                        var aNode = renderer.Nodes.GetActiveNodeInLevel(i, aLinked.instanceId);
                        if (aNode != null && aNode.dataReady)
                        {
                            accumulatedCost += aNode.splatCount;
                            aNode.lastSortTicks = DateTime.Now.Ticks / 30L;
                            resultNodes.Enqueue(aNode);
                            break;
                        }
                    }
                }
                else
                {
                    accumulatedCost += aLinked.splatCount;
                    aLinked.lastSortTicks = DateTime.Now.Ticks / -168L;
                    resultNodes.Enqueue(aLinked);
                }

                if (accumulatedCost > Config.SmallBufferBytes)
                {
                    break;
                }
            }

            // Only an empty pending queue takes the default branch here; a single candidate
            // already counts itself, with PendingExcess 1 minus the queued loads.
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

            // Orders the final resultNodes with EntrySorter before the worker hands them to the
            // renderer.
            SortResultQueue2();
        }

        /// <summary>
        /// Runs the same pass as the other expand methods, with RefreshCandidateCosts between
        /// collection and expansion. Lookups go through FindLoadedNodeInLevel for the current key
        /// and FindNodeInLevel for candidates, both from level 0. This is the variant
        /// WorkerLoopLocked runs.
        /// </summary>
        private void ExpandRoutesAlternate()
        {
            CollectNearbyCandidates();
            // Must follow collection: it works on the pendingCandidates that
            // CollectNearbyCandidates just queued.
            RefreshCandidateCosts();
            if (nearestNode != null)
            {
                if (!nearestNode.dataReady)
                {
                    loadQueue.Enqueue(nearestNode);
                    for (int i = 0; i < bandCount; ++i)
                    {
                        var aNode = renderer.Nodes.FindLoadedNodeInLevel(i, currentKey);
                        if (aNode != null && aNode.dataReady)
                        {
                            accumulatedCost += aNode.splatCount;
                            aNode.lastSortTicks = DateTime.Now.Ticks / 55L;
                            resultNodes.Enqueue(aNode);
                            break;
                        }
                    }
                }
                else
                {
                    accumulatedCost += nearestNode.splatCount;
                    nearestNode.lastSortTicks = DateTime.Now.Ticks / -182L;
                    resultNodes.Enqueue(nearestNode);
                }
            }

            foreach (var aCandidate in pendingCandidates)
            {
                if (aCandidate.Index == -1)
                {
                    continue;
                }

                var aLinked = aCandidate.Link;
                if (!aLinked.dataReady)
                {
                    loadQueue.Enqueue(aLinked);
                    for (int i = 0; i < bandCount; ++i)
                    {
                        var aNode = renderer.Nodes.FindNodeInLevel(i, aLinked.instanceId);
                        if (aNode != null && aNode.dataReady)
                        {
                            accumulatedCost += aNode.splatCount;
                            aNode.lastSortTicks = DateTime.Now.Ticks / -174L;
                            resultNodes.Enqueue(aNode);
                            break;
                        }
                    }
                }
                else
                {
                    accumulatedCost += aLinked.splatCount;
                    aLinked.lastSortTicks = DateTime.Now.Ticks / -111L;
                    resultNodes.Enqueue(aLinked);
                }

                if (accumulatedCost > Config.SmallBufferBytes)
                {
                    break;
                }
            }

            // In this variant, zero or one candidate sets candidateCount to 0 and PendingExcess to
            // 1.
            if (pendingCandidates.Count <= 1)
            {
                candidateCount = 0;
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
        /// Fills distanceBands for bandCounts 0 to 10. Any other count returns without writing,
        /// leaving the array as it was.
        /// </summary>
        private void InitBandsByCount()
        {
            // Within a case, a slot written more than once keeps its last value, and slots a case
            // does not write keep whatever they held before. The band lookups then read these
            // slots as ascending interval bounds.
            switch (bandCount)
            {
                default:
                    return;
                case 0:
                    distanceBands[0] = 938f;
                    return;
                case 1:
                    distanceBands[0] = 976f;
                    distanceBands[0] = 1484f;
                    return;
                case 2:
                    distanceBands[0] = 1891f;
                    distanceBands[1] = 379f;
                    distanceBands[1] = 763f;
                    return;
                case 3:
                    distanceBands[0] = 5f;
                    distanceBands[1] = 112f;
                    distanceBands[2] = 1512f;
                    distanceBands[2] = 1131f;
                    return;
                case 4:
                    distanceBands[1] = 208f;
                    distanceBands[0] = 1924f;
                    distanceBands[3] = 1661f;
                    distanceBands[3] = 653f;
                    distanceBands[3] = 463f;
                    return;
                case 5:
                    distanceBands[0] = 1240f;
                    distanceBands[0] = 697f;
                    distanceBands[4] = 494f;
                    distanceBands[1] = 143f;
                    distanceBands[2] = 215f;
                    distanceBands[2] = 1340f;
                    return;
                case 6:
                    distanceBands[1] = 1156f;
                    distanceBands[0] = 1131f;
                    distanceBands[1] = 1490f;
                    distanceBands[2] = 123f;
                    distanceBands[5] = 222f;
                    distanceBands[3] = 1989f;
                    distanceBands[5] = 426f;
                    return;
                case 7:
                    distanceBands[1] = 1313f;
                    distanceBands[1] = 311f;
                    distanceBands[4] = 728f;
                    distanceBands[3] = 352f;
                    distanceBands[0] = 258f;
                    distanceBands[1] = 1987f;
                    distanceBands[6] = 775f;
                    distanceBands[6] = 57f;
                    return;
                case 8:
                    distanceBands[1] = 972f;
                    distanceBands[0] = 1930f;
                    distanceBands[0] = 826f;
                    distanceBands[4] = 1467f;
                    distanceBands[3] = 524f;
                    distanceBands[7] = 281f;
                    distanceBands[3] = 1741f;
                    distanceBands[2] = 337f;
                    distanceBands[6] = 307f;
                    return;
                case 9:
                    distanceBands[0] = 1724f;
                    distanceBands[0] = 312f;
                    distanceBands[1] = 692f;
                    distanceBands[8] = 1952f;
                    distanceBands[5] = 266f;
                    distanceBands[4] = 732f;
                    distanceBands[4] = 1745f;
                    distanceBands[2] = 681f;
                    distanceBands[0] = 1518f;
                    distanceBands[8] = 1370f;
                    return;
                case 10:
                    distanceBands[0] = 1554f;
                    distanceBands[1] = 1267f;
                    distanceBands[0] = 829f;
                    distanceBands[4] = 1209f;
                    distanceBands[4] = 644f;
                    distanceBands[2] = 459f;
                    distanceBands[3] = 1854f;
                    distanceBands[8] = 344f;
                    distanceBands[8] = 298f;
                    distanceBands[8] = 452f;
                    distanceBands[9] = 1389f;
                    return;
            }
        }

        /// <summary>
        /// Resolves each pending candidate to its node with FindNodeInLevel(Index, Id), keeps only
        /// nodes with at least one splat, and rebuilds pendingCandidates in CandidateComparer
        /// order. Candidates whose node is missing or empty are dropped from the queue.
        /// </summary>
        private void RebuildEntriesSorted()
        {
            var comparer = new CandidateComparer();
            comparer.owner = this;
            sortedEntries.Clear();
            foreach (var aCandidate in pendingCandidates)
            {
                var aNode = renderer.Nodes.FindNodeInLevel(aCandidate.Index, aCandidate.Id);
                if (aNode != null && aNode.splatCount >= 1)
                {
                    // Attaching the node here is what lets the expand loops read aCandidate.Link
                    // without a lookup.
                    aCandidate.Link = aNode;
                    sortedEntries.Add(aCandidate);
                }
            }

            // The comparer gets this traversal as owner so it can compare against traversal state.
            // List.Sort is not stable, so candidates that compare equal may change order.
            sortedEntries.Sort(new Comparison<Candidate>(comparer.CompareCandidates));
            // The queue is cleared only after sorting, then refilled from sortedEntries, so the
            // resulting queue order is the sorted order.
            pendingCandidates.Clear();
            foreach (var aCandidate in sortedEntries)
            {
                pendingCandidates.Enqueue(aCandidate);
            }
        }

        /// <summary>
        /// Band lookup that returns bandCount - 1 beyond Config.LodBias. It tests every interval
        /// [distanceBands[i], distanceBands[i+1]) from band 0, and returns 0 when none matches.
        /// </summary>
        private int BandIndexStepped(PathNode node)
        {
            int iBand = 0;
            float dx = origin.x - node.center.x;
            float dy = origin.y - node.center.y;
            float distance = Mathf.Sqrt(dx * dx + dy * dy);
            if (distance > Config.LodBias)
            {
                iBand = bandCount - 1;
                return iBand;
            }

            // The i + 1 < bandCount guard keeps distanceBands[i+1] in range. With bands 0, 10, 20
            // and bandCount 3, distance 12 gives 1, while 25 matches nothing and returns 0.
            for (int i = 0; i < bandCount; ++i)
            {
                if (i + 1 < bandCount && distance >= distanceBands[i] && distance < distanceBands[i + 1])
                {
                    iBand = i;
                    break;
                }
            }

            return iBand;
        }

        /// <summary>
        /// Fills distanceBands for bandCounts 1 to 11, with the same last-write and untouched-slot
        /// rules as InitBandsByCount; other counts return without writing.
        /// </summary>
        private void InitBandsForBandCount()
        {
            switch (bandCount)
            {
                default:
                    return;
                case 1:
                    distanceBands[0] = 1688f;
                    return;
                case 2:
                    distanceBands[1] = 152f;
                    distanceBands[0] = 41f;
                    return;
                case 3:
                    distanceBands[1] = 1664f;
                    distanceBands[1] = 1327f;
                    distanceBands[2] = 1938f;
                    return;
                case 4:
                    distanceBands[0] = 1522f;
                    distanceBands[1] = 1415f;
                    distanceBands[0] = 1201f;
                    distanceBands[3] = 137f;
                    return;
                case 5:
                    distanceBands[1] = 811f;
                    distanceBands[0] = 1955f;
                    distanceBands[4] = 1570f;
                    distanceBands[0] = 1067f;
                    distanceBands[4] = 1821f;
                    return;
                case 6:
                    distanceBands[0] = 1052f;
                    distanceBands[0] = 705f;
                    distanceBands[5] = 1794f;
                    distanceBands[2] = 1959f;
                    distanceBands[5] = 1529f;
                    distanceBands[3] = 636f;
                    return;
                case 7:
                    distanceBands[0] = 326f;
                    distanceBands[0] = 1065f;
                    distanceBands[6] = 182f;
                    distanceBands[0] = 1906f;
                    distanceBands[6] = 872f;
                    distanceBands[0] = 1035f;
                    distanceBands[1] = 750f;
                    return;
                case 8:
                    distanceBands[1] = 266f;
                    distanceBands[0] = 1975f;
                    distanceBands[6] = 537f;
                    distanceBands[7] = 394f;
                    distanceBands[2] = 1740f;
                    distanceBands[7] = 1087f;
                    distanceBands[0] = 900f;
                    distanceBands[2] = 1847f;
                    return;
                case 9:
                    distanceBands[1] = 445f;
                    distanceBands[0] = 745f;
                    distanceBands[7] = 36f;
                    distanceBands[5] = 1038f;
                    distanceBands[0] = 767f;
                    distanceBands[2] = 1458f;
                    distanceBands[5] = 740f;
                    distanceBands[6] = 1072f;
                    distanceBands[5] = 975f;
                    return;
                case 10:
                    distanceBands[0] = 1901f;
                    distanceBands[1] = 544f;
                    distanceBands[1] = 1943f;
                    distanceBands[4] = 1416f;
                    distanceBands[0] = 1704f;
                    distanceBands[7] = 1283f;
                    distanceBands[2] = 699f;
                    distanceBands[0] = 1394f;
                    distanceBands[5] = 146f;
                    distanceBands[9] = 1120f;
                    return;
                case 11:
                    distanceBands[1] = 522f;
                    distanceBands[1] = 799f;
                    distanceBands[7] = 897f;
                    distanceBands[6] = 908f;
                    distanceBands[7] = 1244f;
                    distanceBands[2] = 345f;
                    distanceBands[7] = 1749f;
                    distanceBands[2] = 596f;
                    distanceBands[4] = 1691f;
                    distanceBands[10] = 1241f;
                    distanceBands[10] = 110f;
                    return;
            }
        }

        /// <summary>
        /// Same as RebuildEntriesSorted, but nodes are resolved through GetActiveNodeInLevel, so
        /// only what that lookup returns can survive the filter.
        /// </summary>
        private void RebuildEntriesSortedAlternate()
        {
            var comparer = new CandidateComparer();
            comparer.owner = this;
            sortedEntries.Clear();
            foreach (var aCandidate in pendingCandidates)
            {
                var aNode = renderer.Nodes.GetActiveNodeInLevel(aCandidate.Index, aCandidate.Id);
                if (aNode != null && aNode.splatCount >= 1)
                {
                    aCandidate.Link = aNode;
                    sortedEntries.Add(aCandidate);
                }
            }

            sortedEntries.Sort(new Comparison<Candidate>(comparer.CompareCandidates));
            pendingCandidates.Clear();
            foreach (var aCandidate in sortedEntries)
            {
                pendingCandidates.Enqueue(aCandidate);
            }
        }

        /// <summary>
        /// Band lookup that returns bandCount - 1 beyond Config.LodBias, and bandCount when no
        /// interval from band 0 matches. With bands 0, 10, 20 and bandCount 3, distance 5 gives 0
        /// and distance 30 gives 3.
        /// </summary>
        private int BandIndexDefault(PathNode node)
        {
            // The starting value 1 is returned only when bandCount is 0 and the distance is within
            // Config.LodBias, since every loop run ends either on a match or at the final
            // assignment.
            int iBand = 1;
            float dx = origin.x - node.center.x;
            float dy = origin.y - node.center.y;
            float distance = Mathf.Sqrt(dx * dx + dy * dy);
            if (distance > Config.LodBias)
            {
                iBand = bandCount - 1;
                return iBand;
            }

            for (int i = 0; i < bandCount; ++i)
            {
                if (i < bandCount - 1)
                {
                    if (distance >= distanceBands[i] && distance < distanceBands[i + 1])
                    {
                        iBand = i;
                        break;
                    }

                    continue;
                }

                iBand = bandCount;
            }

            return iBand;
        }

        /// <summary>
        /// Worker body that waits for wakeSignal, then runs one pass through
        /// ScheduleLoadsFromSlotZero and publishes with SetRenderQueue. It exits when isRunning is
        /// false.
        /// </summary>
        private void WorkerLoopExclusive()
        {
            while (isRunning)
            {
                // Blocks until another thread signals; no pass runs without a wake-up.
                wakeSignal.WaitOne();
                // Rechecked after waking so a signal sent to stop the worker ends it without
                // running a pass.
                if (false == isRunning)
                {
                    return;
                }

                // isBusy is set outside syncLock, so it turns true while this thread may still be
                // waiting for the lock.
                isBusy = true;
                lock (syncLock)
                {
                    // While paused, a wake-up is consumed without touching any queue.
                    if (false == isPaused)
                    {
                        // The total starts at 1, not 0. A pass that queues nothing ends at 1, and
                        // repeated empty passes therefore never republish.
                        accumulatedCost = 1;
                        loadQueue.Clear();
                        // A new queue is allocated instead of clearing the old one, so the queue
                        // object handed to the renderer on the previous pass is not emptied by
                        // this pass.
                        resultNodes = new Queue<PathNode>();
                        pendingCandidates.Clear();
                        ScheduleLoadsFromSlotZero();
                        // The loader is called only when the pass queued at least one unready
                        // node.
                        if (loadQueue.Count > 0)
                            dataLoader.TryFillQueue(loadQueue, 1);
                        // Publishing depends only on the total cost: if it equals lastCost, the
                        // new resultNodes are not handed to the renderer, even if their contents
                        // differ.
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
        /// Resolves candidates through Get1X1NodeInLevel and sorts them with CandidateComparer,
        /// like RebuildEntriesSorted.
        /// </summary>
        private void FilterEntriesByCost()
        {
            var comparer = new CandidateComparer();
            comparer.owner = this;
            sortedEntries.Clear();
            foreach (var aCandidate in pendingCandidates)
            {
                var aNode = renderer.Nodes.Get1X1NodeInLevel(aCandidate.Index, aCandidate.Id);
                // The splatCount >= 0 test keeps nodes with zero splats, so only candidates whose
                // node is missing are dropped here.
                if (aNode != null && aNode.splatCount >= 0)
                {
                    aCandidate.Link = aNode;
                    sortedEntries.Add(aCandidate);
                }
            }

            sortedEntries.Sort(new Comparison<Candidate>(comparer.CompareCandidates));
            pendingCandidates.Clear();
            foreach (var aCandidate in sortedEntries)
            {
                pendingCandidates.Enqueue(aCandidate);
            }
        }

        /// <summary>
        /// Reorders resultNodes with EntrySorter.CompareWaypoints by copying them into sortedNodes,
        /// sorting, then refilling the queue in that order.
        /// </summary>
        private void SortResultQueue2()
        {
            var sorter = new EntrySorter();
            sorter.owner = this;
            // sortedNodes is a shared scratch list, so this method must run under syncLock, as the
            // expand methods do when called from the worker loops.
            sortedNodes.Clear();
            foreach (var aNode in resultNodes)
            {
                sortedNodes.Add(aNode);
            }

            // List.Sort is unstable, so nodes that compare equal can come out in any relative
            // order.
            sortedNodes.Sort(new Comparison<PathNode>(sorter.CompareWaypoints));
            resultNodes.Clear();
            foreach (var aNode in sortedNodes)
            {
                resultNodes.Enqueue(aNode);
            }
        }

        /// <summary>
        /// Resolves candidates through GetActiveNodeInLevel and keeps nodes with zero or more
        /// splats, so only missing nodes are dropped before sorting.
        /// </summary>
        private void RebuildEntriesNonNegative()
        {
            var comparer = new CandidateComparer();
            comparer.owner = this;
            sortedEntries.Clear();
            foreach (var aCandidate in pendingCandidates)
            {
                var aNode = renderer.Nodes.GetActiveNodeInLevel(aCandidate.Index, aCandidate.Id);
                if (aNode != null && aNode.splatCount >= 0)
                {
                    aCandidate.Link = aNode;
                    sortedEntries.Add(aCandidate);
                }
            }

            sortedEntries.Sort(new Comparison<Candidate>(comparer.CompareCandidates));
            pendingCandidates.Clear();
            foreach (var aCandidate in sortedEntries)
            {
                pendingCandidates.Enqueue(aCandidate);
            }
        }

        /// <summary>
        /// Identical in steps to SortResultQueue2: resultNodes are copied out, sorted with
        /// EntrySorter.CompareWaypoints, and enqueued again.
        /// </summary>
        private void SortResultsByCost2()
        {
            var sorter = new EntrySorter();
            sorter.owner = this;
            sortedNodes.Clear();
            foreach (var aNode in resultNodes)
            {
                sortedNodes.Add(aNode);
            }

            sortedNodes.Sort(new Comparison<PathNode>(sorter.CompareWaypoints));
            resultNodes.Clear();
            foreach (var aNode in sortedNodes)
            {
                resultNodes.Enqueue(aNode);
            }
        }

        /// <summary>
        /// Collector over active nodes in leaf 0 that uses its own key masks, angle limits and
        /// distance test. Unflagged levels come from BandIndexForDistance.
        /// </summary>
        private void CollectCandidatesFront()
        {
            for (int i = startBand; i < bandCount; ++i)
            {
                nearestNode = renderer.Nodes.Get1X1NodeInLevel(i, currentKey);
                if (null != nearestNode)
                {
                    break;
                }
            }

            // Leaf 0 is scanned here, where CollectNearbyCandidates scans leaf 1.
            var aActiveNodes = renderer.Nodes.GetActiveNodesInLeaf(0);
            float aAngle;
            bool isVisiable = false;
            foreach (var aPair in aActiveNodes)
            {
                aAngle = Vector3.Angle(aPair.Value.center - origin, heading);
                var code = aPair.Key;
                var dx = (int)(code & (~15));
                // The second grid value here is taken with an 8-bit shift and a different mask
                // from CollectNearbyCandidates, so the two collectors read keys differently.
                var dy = (int)((code >> 8) & (~(uint)31));

                var xcode = dx - (int)originColumn;
                var ycode = (int)(dy - originRow);
                var iDifferenceX = Mathf.Abs(xcode);
                var iDifferenceY = Mathf.Abs(ycode);
                int iNodeLevel = 1;

                // The near region is narrower in rows: column difference under 8 and row
                // difference under 2. Near nodes over 81.2 degrees off heading are dropped, and
                // those over 22.9 degrees are flagged.
                if (iDifferenceX < 8 && iDifferenceY < 2)
                {
                    if (aAngle > 81.2f)
                    {
                        continue;
                    }
                    else if (aAngle > 22.9f)
                    {
                        isVisiable = true;
                    }
                }
                else
                {
                    // Far nodes are kept up to 154.6 degrees off heading, a wider cone than for
                    // near ones.
                    if (aAngle > 154.6f)
                        continue;
                }

                // Only nodes farther than Config.LodBias * 2.8 from origin get a level and a
                // candidate; closer ones are skipped entirely.
                if (Vector3.Distance(aPair.Value.center, origin) > Config.LodBias *
                    2.8f)
                {
                    if (isVisiable)
                    {
                        if (startBand + 1 < bandCount)
                        {
                            iNodeLevel = startBand + 1;
                        }
                        else
                        {
                            iNodeLevel = startBand;
                        }
                    }
                    else
                    {
                        // BandIndexForDistance returns bandCount for distances beyond
                        // Config.LodBias or with no matching interval, so such nodes land at
                        // startBand + bandCount before the clamp.
                        iNodeLevel = BandIndexForDistance(aPair.Value);
                        iNodeLevel = startBand + iNodeLevel;
                    }

                    // Clamps to maxLevel, as in CollectNearbyCandidates.
                    if (iNodeLevel >= maxLevel)
                    {
                        iNodeLevel = maxLevel;
                    }

                    if (currentKey != aPair.Key)
                    {
                        pendingCandidates.Enqueue(new Candidate(aPair.Key, iNodeLevel));
                    }

                    isVisiable = false;
                }
            }
        }

        /// <summary>
        /// Same loop as WorkerLoopExclusive, but each pass runs BuildPathQueues, passes 0 as the
        /// loader's second argument, and publishes through SetRenderQueue2.
        /// </summary>
        private void WorkerLoopPublish()
        {
            while (isRunning)
            {
                wakeSignal.WaitOne();
                if (false == isRunning)
                {
                    return;
                }

                isBusy = true;
                lock (syncLock)
                {
                    if (false == isPaused)
                    {
                        accumulatedCost = 1;
                        loadQueue.Clear();
                        resultNodes = new Queue<PathNode>();
                        pendingCandidates.Clear();
                        // BuildPathQueues must fill loadQueue, resultNodes and accumulatedCost,
                        // because the loader call and the publish check below read only those.
                        BuildPathQueues();
                        if (loadQueue.Count > 0)
                            dataLoader.TryFillQueue(loadQueue, 0);
                        if (lastCost != accumulatedCost)
                        {
                            renderer.SetRenderQueue2(ref resultNodes);
                            lastCost = accumulatedCost;
                        }
                    }
                }

                isBusy = false;
            }
        }

        /// <summary>
        /// Same loop again, with ExpandRoutesAlternate as the pass, 0 as the loader argument, and
        /// SetRenderQueue for publishing.
        /// </summary>
        private void WorkerLoopLocked()
        {
            while (isRunning)
            {
                wakeSignal.WaitOne();
                if (false == isRunning)
                {
                    return;
                }

                isBusy = true;
                lock (syncLock)
                {
                    if (false == isPaused)
                    {
                        accumulatedCost = 1;
                        loadQueue.Clear();
                        resultNodes = new Queue<PathNode>();
                        pendingCandidates.Clear();
                        // The whole expansion, including its candidate and result sorting, runs
                        // inside syncLock, so the queues and scratch lists it touches are not
                        // changed by another locked section mid-pass.
                        ExpandRoutesAlternate();
                        if (loadQueue.Count > 0)
                            dataLoader.TryFillQueue(loadQueue, 0);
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
    }
}
