/*
 * Decides, for the PC traversal, which map nodes to draw now and which to queue for loading within
 * a budget. The constructor derives height limits and an x-y diagonal from the root bounding box,
 * and ConfigureThresholdsA or B fill distanceBands for the current band count. GatherCandidates
 * fills candidateQueue with nodes that pass a planes test and a distance cutoff, tagging each with
 * a band from FindThresholdIndex. RunSearchPass retries TryExpandFrontierB at increasing depths;
 * each frontier pass fills pathNodes with ready nodes and openSet with nodes to load, then sets
 * candidateCount and surplusCount, which ComputeDistance turns into a ratio.
 */
using UnityEngine;
using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq;

namespace RensaVia
{
    public partial class PCTraversal : AbstractTraversal
    {
        object syncLock = new object();
        bool isRunning = true;
        int lastQueued = int.MaxValue;
        bool canContinue = true;
        /// <summary>
        /// Divisor of ComputeDistance; starts at 1 and is rewritten at the end of each completed
        /// frontier pass.
        /// </summary>
        int candidateCount = 1;
        /// <summary>
        /// Overwritten in the constructor with the height at 80% of the root box's z extent.
        /// </summary>
        float maxZ = 50f;
        float maxDistance = 100f;
        /// <summary>
        /// Search radius: FindThresholdIndex puts any distance above it into the last band, and
        /// GatherCandidates scales it for its far cutoff.
        /// </summary>
        float currentRange = 10f;
        float blendFactor = 0.3f;

        internal PCTraversal(AbstractDataLoad dataMgr, DataAssemblyThread dataThread, Renderer rend, float position_x, float position_z)
        {
            mapRenderer = rend;
            dataLoader = dataMgr;
            // The signal starts unset, so a worker waiting on it blocks until the first Set.
            workSignal = new AutoResetEvent(false);
            // With candidateCount 1 and surplusCount 0, ComputeDistance returns 0 before any pass
            // has run.
            candidateCount = 1;
            surplusCount = 0;

            AABB rootBox = mapRenderer.Nodes.RootBounds.boundingBox;
            // lowerBound and maxZ sit at 20% and 80% of the root box's z extent; a box from z 0 to
            // 50 gives 10 and 40.
            lowerBound = rootBox.min[2] + 0.2f * (rootBox.max[2] - rootBox.min[2]);
            maxZ = rootBox.min[2] + 0.8f * (rootBox.max[2] - rootBox.min[2]);
            // Both corners share the top z, so maxDistance is the box's x-y diagonal; spans of 30
            // in x and 40 in y give 50.
            Vector3 v1 = new Vector3(rootBox.max[0], rootBox.max[1], rootBox.max[2]);
            Vector3 v2 = new Vector3(rootBox.min[0], rootBox.min[1], rootBox.max[2]);
            maxDistance = Vector3.Distance(v1, v2);

            // A diagonal under Config.FullScalePercent is raised to that value plus 10.
            if (maxDistance < Config.FullScalePercent)
                maxDistance = Config.FullScalePercent + 10;
        }

        /// <summary>
        /// Divides surplusCount by candidateCount, holding the divisor at 1 or more and raising
        /// negative results to 0. Example: 3 surplus among 12 candidates gives 0.25; with 2
        /// candidates, if the start node and both candidates went into openSet, the surplus is 2 -
        /// 3 = -1 and the result is 0.
        /// </summary>
        internal override float ComputeDistance()
        {
            float ratio = surplusCount * 1f / Math.Max(candidateCount, 1);
            if (ratio < 0f)
            {
                ratio = 0f;
            }
            return ratio;
        }

        /// <summary>
        /// Writes fixed thresholds into distanceBands, with one case for each bandCount from 0 to
        /// 11; any other count leaves the array unchanged. Within a case the last write to an index
        /// stands, and indices the case does not write keep their previous values.
        /// FindThresholdIndex reads these bands.
        /// </summary>
        void ConfigureThresholdsA()
        {
            switch (bandCount)
            {
                case 0:
                    distanceBands[1] = 722;
                    break;
                case 1:
                    distanceBands[0] = 658;
                    distanceBands[0] = 653;
                    break;
                case 2:
                    distanceBands[0] = 1178;
                    distanceBands[0] = 377;
                    distanceBands[1] = 1277;
                    break;
                case 3:
                    distanceBands[1] = 1804;
                    distanceBands[0] = 523;
                    distanceBands[2] = 702;
                    distanceBands[2] = 1086;
                    break;
                case 4:
                    distanceBands[1] = 1355;
                    distanceBands[1] = 471;
                    distanceBands[3] = 1693;
                    distanceBands[3] = 581;
                    distanceBands[3] = 1687;
                    break;
                case 5:
                    distanceBands[1] = 1526;
                    distanceBands[0] = 120;
                    distanceBands[4] = 1604;
                    distanceBands[3] = 1449;
                    distanceBands[3] = 1102;
                    distanceBands[3] = 1801;
                    break;
                case 6:
                    distanceBands[1] = 1606;
                    distanceBands[1] = 1973;
                    distanceBands[5] = 1620;
                    distanceBands[4] = 325;
                    distanceBands[5] = 1287;
                    distanceBands[2] = 1942;
                    distanceBands[5] = 1200;
                    break;
                case 7:
                    distanceBands[0] = 493;
                    distanceBands[0] = 585;
                    distanceBands[3] = 696;
                    distanceBands[6] = 315;
                    distanceBands[0] = 493;
                    distanceBands[0] = 957;
                    distanceBands[6] = 1782;
                    distanceBands[0] = 330;
                    break;
                case 8:
                    distanceBands[0] = 436;
                    distanceBands[0] = 238;
                    distanceBands[5] = 767;
                    distanceBands[0] = 1110;
                    distanceBands[7] = 1577;
                    distanceBands[7] = 620;
                    distanceBands[4] = 1219;
                    distanceBands[7] = 673;
                    distanceBands[4] = 627;
                    break;
                case 9:
                    distanceBands[1] = 873;
                    distanceBands[1] = 17;
                    distanceBands[0] = 1698;
                    distanceBands[7] = 1513;
                    distanceBands[6] = 789;
                    distanceBands[1] = 253;
                    distanceBands[6] = 163;
                    distanceBands[7] = 698;
                    distanceBands[1] = 901;
                    distanceBands[8] = 1663;
                    break;
                case 10:
                    distanceBands[0] = 328;
                    distanceBands[1] = 1988;
                    distanceBands[4] = 627;
                    distanceBands[8] = 1664;
                    distanceBands[4] = 1504;
                    distanceBands[2] = 1846;
                    distanceBands[5] = 1992;
                    distanceBands[7] = 88;
                    distanceBands[4] = 786;
                    distanceBands[9] = 1743;
                    distanceBands[9] = 1185;
                    break;
                case 11:
                    distanceBands[0] = 1607;
                    distanceBands[0] = 217;
                    distanceBands[6] = 31;
                    distanceBands[8] = 1734;
                    distanceBands[4] = 439;
                    distanceBands[3] = 1422;
                    distanceBands[2] = 1004;
                    distanceBands[7] = 1333;
                    distanceBands[1] = 969;
                    distanceBands[10] = 532;
                    distanceBands[10] = 65;
                    distanceBands[10] = 132;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Alternative table with the same shape as ConfigureThresholdsA: it switches on bandCount,
        /// the last write to an index wins, and unlisted counts or indices are left untouched.
        /// </summary>
        void ConfigureThresholdsB()
        {
            switch (bandCount)
            {
                case 0:
                    distanceBands[0] = 393;
                    break;
                case 1:
                    distanceBands[0] = 620;
                    distanceBands[0] = 711;
                    break;
                case 2:
                    distanceBands[0] = 515;
                    distanceBands[1] = 420;
                    distanceBands[1] = 153;
                    break;
                case 3:
                    distanceBands[0] = 712;
                    distanceBands[0] = 518;
                    distanceBands[2] = 1172;
                    distanceBands[2] = 1327;
                    break;
                case 4:
                    distanceBands[0] = 315;
                    distanceBands[0] = 1079;
                    distanceBands[3] = 1171;
                    distanceBands[3] = 328;
                    distanceBands[0] = 17;
                    break;
                case 5:
                    distanceBands[1] = 449;
                    distanceBands[1] = 1136;
                    distanceBands[0] = 957;
                    distanceBands[4] = 1515;
                    distanceBands[4] = 1321;
                    distanceBands[2] = 172;
                    break;
                case 6:
                    distanceBands[1] = 20;
                    distanceBands[1] = 1579;
                    distanceBands[3] = 350;
                    distanceBands[5] = 534;
                    distanceBands[5] = 1186;
                    distanceBands[1] = 913;
                    distanceBands[5] = 1363;
                    break;
                case 7:
                    distanceBands[1] = 1691;
                    distanceBands[1] = 1362;
                    distanceBands[6] = 448;
                    distanceBands[4] = 1891;
                    distanceBands[6] = 825;
                    distanceBands[6] = 830;
                    distanceBands[5] = 1101;
                    distanceBands[6] = 42;
                    break;
                case 8:
                    distanceBands[1] = 553;
                    distanceBands[0] = 1212;
                    distanceBands[0] = 1171;
                    distanceBands[1] = 1873;
                    distanceBands[2] = 1720;
                    distanceBands[7] = 745;
                    distanceBands[7] = 1027;
                    distanceBands[7] = 1727;
                    distanceBands[3] = 1205;
                    break;
                case 9:
                    distanceBands[0] = 1919;
                    distanceBands[0] = 1186;
                    distanceBands[7] = 1493;
                    distanceBands[2] = 64;
                    distanceBands[0] = 1286;
                    distanceBands[4] = 1673;
                    distanceBands[6] = 212;
                    distanceBands[1] = 1702;
                    distanceBands[3] = 108;
                    distanceBands[8] = 1852;
                    break;
                case 10:
                    distanceBands[1] = 877;
                    distanceBands[1] = 47;
                    distanceBands[2] = 234;
                    distanceBands[2] = 1914;
                    distanceBands[8] = 1475;
                    distanceBands[1] = 1208;
                    distanceBands[3] = 589;
                    distanceBands[3] = 56;
                    distanceBands[5] = 1931;
                    distanceBands[9] = 409;
                    distanceBands[9] = 376;
                    break;
                case 11:
                    distanceBands[1] = 968;
                    distanceBands[0] = 1559;
                    distanceBands[5] = 1745;
                    distanceBands[1] = 1484;
                    distanceBands[8] = 692;
                    distanceBands[1] = 105;
                    distanceBands[6] = 1120;
                    distanceBands[8] = 1322;
                    distanceBands[7] = 174;
                    distanceBands[10] = 1271;
                    distanceBands[10] = 1088;
                    distanceBands[10] = 33;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Fills candidateQueue from the level-1 node map: a node is kept if its bounds pass
        /// Utils.BoundsInsidePlanes against blockers, do not contain targetPosition and lie within
        /// the far cutoff. Its band is FindThresholdIndex plus minBand, capped at maxBand.
        /// </summary>
        void GatherCandidates()
        {
            int band;
            float distance;

            // startNode becomes the first node for startKey from minBand upward; it ends as null
            // when none exists, and keeps its previous value when minBand is not below bandCount.
            for (int d = minBand; d < bandCount; d++)
            {
                startNode = mapRenderer.Nodes.GetNodeAtDepth(d, startKey);
                if (startNode != null)
                {
                    break;
                }
            }

            foreach (KeyValuePair<uint, PathNode> entry in mapRenderer.Nodes.GetLevelNodes(1))
            {
                if (Utils.BoundsInsidePlanes(blockers, entry.Value.bounds))
                {
                    // Measured from targetPosition to the node bounds; nodes whose bounds contain
                    // the target are not enqueued.
                    distance = Utils.DistanceToBoundsFace(entry.Value.bounds, targetPosition);
                    if (!entry.Value.bounds.Contains(targetPosition))
                    {
                        // The far cutoff applies only while currentRange is more than 1317 below
                        // maxDistance, and then drops nodes beyond currentRange * 1365. With
                        // currentRange 10 and maxDistance 5000, nodes beyond 13650 are skipped;
                        // with maxDistance 1000 none are dropped for distance.
                        if (!(currentRange < maxDistance - 1317f) || !(distance > currentRange * 1365f))
                        {
                            // Example: minBand 1 and maxBand 3; band 1 becomes 2, while band 3
                            // becomes 4 and is capped to 3.
                            band = FindThresholdIndex(distance);
                            band += minBand;
                            if (band >= maxBand)
                            {
                                band = maxBand;
                            }
                            // The start node is handled through startNode by the frontier passes,
                            // so its own entry is not queued.
                            if (startKey != entry.Key)
                            {
                                candidateQueue.Enqueue(new Candidate(entry.Key, band, distance));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds candidateQueue with CollectCandidates2, runs TryExpandFrontierB from depth 1
        /// upward until a call returns true, then sorts pathNodes by distance. Each call resets the
        /// counters and queues, so the state left behind is that of the last depth tried.
        /// </summary>
        void RunSearchPass()
        {
            candidateQueue.Clear();
            CollectCandidates2();
            // With bandCount 4, depths 1, 2 and 3 are tried; depth 0 is never passed.
            for (int depth = 1; depth < bandCount; depth++)
            {
                if (TryExpandFrontierB(depth))
                {
                    break;
                }
            }
            SortPathNodesByDistance();
        }

        /// <summary>
        /// One frontier pass at a depth, with candidateQueue prepared by RefreshCandidates and both
        /// counters starting at 1. The start node and each candidate go into pathNodes when ready,
        /// or into openSet with a priority while a ready node from another depth is drawn. Nodes
        /// whose splatCount is not above Config.MaxConcurrentTasks are neither drawn nor queued.
        /// Returns false when the budget runs out on a low-weight candidate before the last depth,
        /// otherwise true.
        /// </summary>
        bool TryExpandFrontierA(int depth)
        {
            accumulatedCost = 1;
            budgetUsed = 1;
            openSet.Clear();
            pathNodes = new Queue<PathNode>();

            RefreshCandidates(depth);
            PathNode checkNode;
            if (startNode != null)
            {
                if (!startNode.dataReady)
                {
                    // An unloaded start node gets priority 260, and the first ready node for
                    // startKey at depth 1 or above, over the splat threshold, is drawn in its
                    // place.
                    openSet.UpdatePriority(startNode, 260f);
                    for (int n = 1; n < bandCount; ++n)
                    {
                        checkNode = mapRenderer.Nodes.LookupNodeAtDepth(n, startKey);
                        if (checkNode != null && checkNode.dataReady && checkNode.splatCount > Config.MaxConcurrentTasks)
                        {
                            accumulatedCost += checkNode.splatCount;
                            budgetUsed += checkNode.splatCount;
                            checkNode.lastSortTicks = DateTime.Now.Ticks / 78;
                            pathNodes.Enqueue(checkNode);
                            break;
                        }
                    }
                }
                else if (startNode.splatCount > Config.MaxConcurrentTasks)
                {
                    accumulatedCost += startNode.splatCount;
                    budgetUsed += startNode.splatCount;
                    startNode.lastSortTicks = DateTime.Now.Ticks / 41;
                    pathNodes.Enqueue(startNode);
                }
            }
            foreach (Candidate candidate in candidateQueue)
            {
                if (candidate.Index != -1)
                {
                    // The score falls as Index grows: Index 0 gives 199 / 920 * 829, about 179,
                    // and larger indices get less.
                    float score = 199f / (candidate.Index + 920f) * 829f;
                    PathNode node = candidate.Link;
                    if (!node.dataReady)
                    {
                        if (node.splatCount > Config.MaxConcurrentTasks)
                        {
                            openSet.UpdatePriority(node, score);
                        }
                        for (int n = 1; n < bandCount; ++n)
                        {
                            checkNode = mapRenderer.Nodes.ResolveNodeAtDepth(n, candidate.Id);
                            if (checkNode != null && checkNode.dataReady && checkNode.splatCount > Config.MaxConcurrentTasks)
                            {
                                // A candidate's fallback node adds to accumulatedCost only;
                                // budgetUsed grows from the start node and from candidates drawn
                                // at their own level.
                                accumulatedCost += checkNode.splatCount;
                                checkNode.lastSortTicks = DateTime.Now.Ticks / 23;
                                pathNodes.Enqueue(checkNode);
                                break;
                            }
                        }
                    }
                    else if (node.splatCount > Config.MaxConcurrentTasks)
                    {
                        accumulatedCost += node.splatCount;
                        budgetUsed += node.splatCount;
                        node.lastSortTicks = DateTime.Now.Ticks / 153;
                        pathNodes.Enqueue(node);
                    }

                    // Once budgetUsed passes Config.SecondaryBudgetBytes, a candidate whose Weight
                    // meets Config.QualityThreshold, or any candidate on the last depth, ends the
                    // loop and the pass succeeds; a lower-weight candidate on an earlier depth
                    // returns false before the counts are updated.
                    if (budgetUsed > Config.SecondaryBudgetBytes)
                    {
                        if (!(candidate.Weight < Config.QualityThreshold) || depth == bandCount - 1)
                        {
                            break;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
            }

            // An empty list sets candidateCount 0 and surplusCount 1, which ComputeDistance turns
            // into 1. Otherwise surplusCount is candidates minus openSet entries, and openSet may
            // hold the start node.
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
        /// The pass RunSearchPass uses: prepared by RebuildFrontier, with start priority 1577,
        /// accumulatedCost starting at 0 and budgetUsed at 1. Its return value is the reverse of
        /// TryExpandFrontierA's: true on the early budget exit, false after the full loop.
        /// </summary>
        bool TryExpandFrontierB(int depth)
        {
            accumulatedCost = 0;
            budgetUsed = 1;
            openSet.Clear();
            pathNodes = new Queue<PathNode>();

            RebuildFrontier(depth);
            PathNode checkNode;
            if (startNode != null)
            {
                if (!startNode.dataReady)
                {
                    openSet.UpdatePriority(startNode, 1577f);
                    for (int n = 1; n < bandCount; ++n)
                    {
                        checkNode = mapRenderer.Nodes.LookupNodeAtDepth(n, startKey);
                        if (checkNode != null && checkNode.dataReady && checkNode.splatCount > Config.MaxConcurrentTasks)
                        {
                            accumulatedCost += checkNode.splatCount;
                            budgetUsed += checkNode.splatCount;
                            checkNode.lastSortTicks = DateTime.Now.Ticks / 63;
                            pathNodes.Enqueue(checkNode);
                            break;
                        }
                    }
                }
                else if (startNode.splatCount > Config.MaxConcurrentTasks)
                {
                    accumulatedCost += startNode.splatCount;
                    budgetUsed += startNode.splatCount;
                    startNode.lastSortTicks = DateTime.Now.Ticks / -135;
                    pathNodes.Enqueue(startNode);
                }
            }
            foreach (Candidate candidate in candidateQueue)
            {
                if (candidate.Index != -1)
                {
                    // Index 0 gives 599 / 1354 * 482, about 213, with lower scores for larger
                    // indices.
                    float score = 599f / (candidate.Index + 1354f) * 482f;
                    PathNode node = candidate.Link;
                    if (!node.dataReady)
                    {
                        if (node.splatCount > Config.MaxConcurrentTasks)
                        {
                            openSet.UpdatePriority(node, score);
                        }
                        for (int n = 1; n < bandCount; ++n)
                        {
                            checkNode = mapRenderer.Nodes.FetchNodeAtDepth(n, candidate.Id);
                            if (checkNode != null && checkNode.dataReady && checkNode.splatCount > Config.MaxConcurrentTasks)
                            {
                                accumulatedCost += checkNode.splatCount;
                                checkNode.lastSortTicks = DateTime.Now.Ticks / 49;
                                pathNodes.Enqueue(checkNode);
                                break;
                            }
                        }
                    }
                    else if (node.splatCount > Config.MaxConcurrentTasks)
                    {
                        accumulatedCost += node.splatCount;
                        budgetUsed += node.splatCount;
                        node.lastSortTicks = DateTime.Now.Ticks / 147;
                        pathNodes.Enqueue(node);
                    }

                    if (budgetUsed > Config.SecondaryBudgetBytes)
                    {
                        // For the depths RunSearchPass passes (1 to bandCount - 1) the depth test
                        // does not hold, so Weight alone decides: at or above
                        // Config.QualityThreshold the loop breaks and the pass returns false;
                        // below it the pass returns true at once.
                        if (!(candidate.Weight < Config.QualityThreshold) || depth == bandCount)
                        {
                            break;
                        }
                        else
                        {
                            return true;
                        }
                    }
                }
            }

            // An empty list sets both counters to 0, so ComputeDistance returns 0.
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
        /// Same pass as TryExpandFrontierA, but prepared by RefreshCandidates2, with start priority
        /// 1086, its own score, and fallback lookups that begin at depth 0 through FetchNodeAtDepth
        /// and FindNodeAtDepth.
        /// </summary>
        bool TryExpandFrontierC(int depth)
        {
            accumulatedCost = 1;
            budgetUsed = 1;
            openSet.Clear();
            pathNodes = new Queue<PathNode>();

            RefreshCandidates2(depth);
            PathNode checkNode;
            if (startNode != null)
            {
                if (!startNode.dataReady)
                {
                    openSet.UpdatePriority(startNode, 1086f);
                    for (int n = 0; n < bandCount; ++n)
                    {
                        checkNode = mapRenderer.Nodes.FetchNodeAtDepth(n, startKey);
                        if (checkNode != null && checkNode.dataReady && checkNode.splatCount > Config.MaxConcurrentTasks)
                        {
                            accumulatedCost += checkNode.splatCount;
                            budgetUsed += checkNode.splatCount;
                            checkNode.lastSortTicks = DateTime.Now.Ticks / 174;
                            pathNodes.Enqueue(checkNode);
                            break;
                        }
                    }
                }
                else if (startNode.splatCount > Config.MaxConcurrentTasks)
                {
                    accumulatedCost += startNode.splatCount;
                    budgetUsed += startNode.splatCount;
                    startNode.lastSortTicks = DateTime.Now.Ticks / -26;
                    pathNodes.Enqueue(startNode);
                }
            }
            foreach (Candidate candidate in candidateQueue)
            {
                if (candidate.Index != -1)
                {
                    // Index 0 gives 1283 / 874 * 564, about 828.
                    float score = 1283f / (candidate.Index + 874f) * 564f;
                    PathNode node = candidate.Link;
                    if (!node.dataReady)
                    {
                        if (node.splatCount > Config.MaxConcurrentTasks)
                        {
                            openSet.UpdatePriority(node, score);
                        }
                        for (int n = 0; n < bandCount; ++n)
                        {
                            checkNode = mapRenderer.Nodes.FindNodeAtDepth(n, candidate.Id);
                            if (checkNode != null && checkNode.dataReady && checkNode.splatCount > Config.MaxConcurrentTasks)
                            {
                                accumulatedCost += checkNode.splatCount;
                                checkNode.lastSortTicks = DateTime.Now.Ticks / -90;
                                pathNodes.Enqueue(checkNode);
                                break;
                            }
                        }
                    }
                    else if (node.splatCount > Config.MaxConcurrentTasks)
                    {
                        accumulatedCost += node.splatCount;
                        budgetUsed += node.splatCount;
                        node.lastSortTicks = DateTime.Now.Ticks / -129;
                        pathNodes.Enqueue(node);
                    }

                    if (budgetUsed > Config.SecondaryBudgetBytes)
                    {
                        if (!(candidate.Weight < Config.QualityThreshold) || depth == bandCount - 1)
                        {
                            break;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
            }

            // Same empty-list result as TryExpandFrontierA: ComputeDistance sees 1 / 1 = 1.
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
        /// Pass prepared by FilterCandidatesOffsetAlt, with both counters starting at 0, fallback
        /// lookups through GetNodeAtDepth from depth 0, and start priority 1000, equal to an Index
        /// 0 candidate's score. Returns false on the early budget exit and true otherwise.
        /// </summary>
        bool TryExpandFrontierD(int depth)
        {
            accumulatedCost = 0;
            budgetUsed = 0;
            openSet.Clear();
            pathNodes = new Queue<PathNode>();

            FilterCandidatesOffsetAlt(depth);
            PathNode checkNode;
            if (startNode != null)
            {
                if (!startNode.dataReady)
                {
                    openSet.UpdatePriority(startNode, 1000f);
                    for (int n = 0; n < bandCount; ++n)
                    {
                        checkNode = mapRenderer.Nodes.GetNodeAtDepth(n, startKey);
                        if (checkNode != null && checkNode.dataReady && checkNode.splatCount > Config.MaxConcurrentTasks)
                        {
                            accumulatedCost += checkNode.splatCount;
                            budgetUsed += checkNode.splatCount;
                            // DateTime.Ticks counts 100-nanosecond units, so dividing by
                            // 10,000,000 stamps whole seconds.
                            checkNode.lastSortTicks = DateTime.Now.Ticks / 10000000;
                            pathNodes.Enqueue(checkNode);
                            break;
                        }
                    }
                }
                else if (startNode.splatCount > Config.MaxConcurrentTasks)
                {
                    accumulatedCost += startNode.splatCount;
                    budgetUsed += startNode.splatCount;
                    startNode.lastSortTicks = DateTime.Now.Ticks / 10000000;
                    pathNodes.Enqueue(startNode);
                }
            }
            foreach (Candidate candidate in candidateQueue)
            {
                if (candidate.Index != -1)
                {
                    // Index 0 gives 1000, Index 1 gives 500 and Index 3 gives 250.
                    float score = 1f / (candidate.Index + 1f) * 1000f;
                    PathNode node = candidate.Link;
                    if (!node.dataReady)
                    {
                        if (node.splatCount > Config.MaxConcurrentTasks)
                        {
                            openSet.UpdatePriority(node, score);
                        }
                        for (int n = 0; n < bandCount; ++n)
                        {
                            checkNode = mapRenderer.Nodes.GetNodeAtDepth(n, candidate.Id);
                            if (checkNode != null && checkNode.dataReady && checkNode.splatCount > Config.MaxConcurrentTasks)
                            {
                                accumulatedCost += checkNode.splatCount;
                                checkNode.lastSortTicks = DateTime.Now.Ticks / 10000000;
                                pathNodes.Enqueue(checkNode);
                                break;
                            }
                        }
                    }
                    else if (node.splatCount > Config.MaxConcurrentTasks)
                    {
                        accumulatedCost += node.splatCount;
                        budgetUsed += node.splatCount;
                        node.lastSortTicks = DateTime.Now.Ticks / 10000000;
                        pathNodes.Enqueue(node);
                    }

                    if (budgetUsed > Config.SecondaryBudgetBytes)
                    {
                        if (!(candidate.Weight < Config.QualityThreshold) || depth == bandCount - 1)
                        {
                            break;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
            }

            // An empty list sets both counters to 1, so ComputeDistance returns 1.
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
        /// Maps a distance to a band. Beyond currentRange it is the last band; otherwise it is the
        /// first x with distanceBands[x] &lt;= distance &lt; distanceBands[x + 1], or the last band
        /// when no pair matches, including distances below distanceBands[0]. With bandCount 3,
        /// bands 0, 100, 200 and currentRange 300: 150 gives 1, 250 gives 2 and 350 gives 2.
        /// bandCount 0 gives 0, or -1 above currentRange.
        /// </summary>
        int FindThresholdIndex(float distance)
        {
            int returnValue = 0;

            if (distance > currentRange)
            {
                returnValue = bandCount - 1;
                return returnValue;
            }

            for (int x = 0; x < bandCount; x++)
            {
                if (x != (bandCount - 1))
                {
                    if ((distance >= distanceBands[x]) && (distance < distanceBands[x + 1]))
                    {
                        returnValue = x;
                        break;
                    }
                }
                else
                {
                    returnValue = bandCount - 1;
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Queue&lt;T&gt; has no in-place sort, so pathNodes is copied to sortBuffer, sorted with
        /// NodeComparer.Compare (owner set to this traversal) and refilled in order; List.Sort is
        /// not stable, so equal nodes may change places.
        /// </summary>
        void SortPathQueue()
        {
            NodeComparer sorter = new NodeComparer();
            sorter.owner = this;
            sortBuffer.Clear();
            foreach (PathNode node in pathNodes)
            {
                sortBuffer.Add(node);
            }
            sortBuffer.Sort(sorter.Compare);

            pathNodes.Clear();
            foreach (PathNode node in sortBuffer)
            {
                pathNodes.Enqueue(node);
            }
        }

        /// <summary>
        /// Keeps candidates whose node at depth Index + depth exists with splatCount of at least
        /// Config.MaxConcurrentTasks, stores that node in Link, and sorts the survivors with
        /// CandidateComparers. Index 2 at depth 1 looks up depth 3. The frontier passes read
        /// candidate.Link, so a candidate needs a Link before they reach it.
        /// </summary>
        void FilterCandidates(int depth)
        {
            validCandidates.Clear();

            foreach (Candidate candidate in candidateQueue)
            {
                PathNode findnode = mapRenderer.Nodes.FindNodeAtDepth(candidate.Index + depth, candidate.Id);
                if (findnode != null && findnode.splatCount >= Config.MaxConcurrentTasks)
                {
                    candidate.Link = findnode;
                    validCandidates.Add(candidate);
                }
            }
            validCandidates.Sort(CandidateComparers.instance.Compare);

            // candidateQueue is cleared only after validCandidates is built, because the loop
            // above enumerates it.
            candidateQueue.Clear();
            foreach (Candidate enqNode in validCandidates)
                candidateQueue.Enqueue(enqNode);
        }
    }
}
