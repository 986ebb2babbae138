/*
 * Streams map nodes for loading and rendering around a target position. CollectCandidatesAlt finds
 * a start node and gathers level-1 nodes that overlap the blocker planes and lie within range,
 * each assigned a band. SearchBackward then walks the candidate queue: nodes whose data is ready
 * go into pathNodes for rendering, and unready ones go into openSet with a priority. It also
 * accumulates splat counts against a budget. A background loop waits on workSignal and, under
 * syncLock, hands at most three open-set nodes to dataLoader per wake. It passes pathNodes to
 * mapRenderer whenever accumulatedCost has changed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RensaVia
{
    //遍历 AB包和 asset 文件夹下的数据，动态加载
    public partial class PCTraversal : AbstractTraversal
    {
        //按照物体和摄像机的距离排序
        private void SortResultNodes2()
        {
            // A Queue cannot be sorted in place, so the nodes are copied into sortBuffer, sorted
            // with a NodeComparer that reads state through its owner reference, and enqueued again
            // in the new order.
            NodeComparer comparer = new NodeComparer();
            comparer.owner = this;
            sortBuffer.Clear();
            foreach (PathNode node in pathNodes)
            {
                sortBuffer.Add(node);
            }
            sortBuffer.Sort(new Comparison<PathNode>(comparer.Compare));
            pathNodes.Clear();
            foreach (PathNode sortedNode in sortBuffer)
            {
                pathNodes.Enqueue(sortedNode);
            }
        }

        /// <summary>
        /// Each candidate is matched to the node at its band plus levelOffset. It is kept only if
        /// that node exists and its splatCount is at least MaxConcurrentTasks; candidates that fail
        /// are dropped from candidateQueue.
        /// </summary>
        private void RefreshCandidates(int levelOffset)
        {
            validCandidates.Clear();
            foreach (Candidate candidate in candidateQueue)
            {
                PathNode node = mapRenderer.Nodes.GetNode(candidate.Index + levelOffset, candidate.Id);
                if (node != null && node.splatCount >= Config.MaxConcurrentTasks)
                {
                    candidate.Link = node;
                    validCandidates.Add(candidate);
                }
            }
            validCandidates.Sort(new Comparison<Candidate>(CandidateComparers.instance.Compare));
            candidateQueue.Clear();
            foreach (Candidate validCandidate in validCandidates)
            {
                candidateQueue.Enqueue(validCandidate);
            }
        }

        //动态加载线程
        private void RunLockedSearchLoop()
        {
            // isRunning is checked again after the wait returns, so a signal raised during
            // shutdown ends the loop without doing any work.
            while (isRunning)
            {
                workSignal.WaitOne();
                if (!isRunning)
                {
                    break;
                }
                isBusy = true;
                object lockObject = syncLock;
                lock (lockObject)
                {
                    if (!isStopped)
                    {
                        // A new queue is created on every pass, so dataLoader never receives the
                        // same queue instance twice.
                        pendingNodes = new Queue<PathNode>();
                        RebuildFrontier();
                        int num = openSet.Count;
                        // At most three nodes are handed over per wake; if openSet holds 7 nodes,
                        // 3 are dequeued here.
                        if (num > 3)
                        {
                            num = 3;
                        }
                        for (int i = 0; i < num; i++)
                        {
                            pendingNodes.Enqueue(openSet.Dequeue());
                        }
                        if (pendingNodes.Count > 0)
                        {
                            dataLoader.TryFillQueue(pendingNodes, 0);
                        }
                        // The render queue is pushed only when there is positive cost that differs
                        // from the last push, so a repeated cost of 5000 does not trigger a second
                        // push.
                        if (accumulatedCost > 0 && lastQueued != accumulatedCost)
                        {
                            mapRenderer.SetRenderQueue2(ref pathNodes);
                            lastQueued = accumulatedCost;
                        }
                    }
                }
                isBusy = false;
            }
        }

        /// <summary>
        /// Rebuilds pathNodes and openSet from scratch on every call. It returns false when the
        /// budget is exceeded by a low-weight candidate at a band other than the last; otherwise it
        /// records the counts and returns true.
        /// </summary>
        private bool SearchBackward(int levelOffset)
        {
            accumulatedCost = 0;
            budgetUsed = 0;
            openSet.Clear();
            pathNodes = new Queue<PathNode>();
            FilterAndSortCandidates(levelOffset);
            if (startNode != null)
            {
                if (!startNode.dataReady)
                {
                    // An unready start node is queued for loading. The first ready node for the
                    // same key at any band, scanning from band 0, is rendered in its place.
                    openSet.UpdatePriority(startNode, 661f);
                    for (int i = 0; i < bandCount; i++)
                    {
                        PathNode node = mapRenderer.Nodes.GetNode(i, startKey);
                        if (node != null && node.dataReady && node.splatCount > Config.MaxConcurrentTasks)
                        {
                            accumulatedCost += node.splatCount;
                            budgetUsed += node.splatCount;
                            node.lastSortTicks = DateTime.Now.Ticks / 22L;
                            pathNodes.Enqueue(node);
                            break;
                        }
                    }
                }
                else if (startNode.splatCount > Config.MaxConcurrentTasks)
                {
                    accumulatedCost += startNode.splatCount;
                    budgetUsed += startNode.splatCount;
                    startNode.lastSortTicks = DateTime.Now.Ticks / -105L;
                    pathNodes.Enqueue(startNode);
                }
            }
            foreach (Candidate candidate in candidateQueue)
            {
                if (candidate.Index != -1)
                {
                    // The priority falls slowly as Index grows: Index 0 gives 122 / 1807 × 911,
                    // about 61.5.
                    float num = 122f / (candidate.Index + 1807f) * 911f;
                    PathNode node = candidate.Link;
                    if (!node.dataReady)
                    {
                        if (node.splatCount > Config.MaxConcurrentTasks)
                        {
                            openSet.UpdatePriority(node, num);
                        }
                        // The fallback scan starts at band 1, and only the first ready match is
                        // used. A fallback adds to accumulatedCost but not to budgetUsed, so it
                        // never triggers the budget stop below.
                        for (int j = 1; j < bandCount; j++)
                        {
                            PathNode fallbackNode = mapRenderer.Nodes.GetNodeAlt(j, candidate.Id);
                            if (fallbackNode != null && fallbackNode.dataReady && fallbackNode.splatCount > Config.MaxConcurrentTasks)
                            {
                                accumulatedCost += fallbackNode.splatCount;
                                fallbackNode.lastSortTicks = DateTime.Now.Ticks / 37L;
                                pathNodes.Enqueue(fallbackNode);
                                break;
                            }
                        }
                    }
                    else if (node.splatCount > Config.MaxConcurrentTasks)
                    {
                        accumulatedCost += node.splatCount;
                        budgetUsed += node.splatCount;
                        node.lastSortTicks = DateTime.Now.Ticks / -148L;
                        pathNodes.Enqueue(node);
                    }
                    // Once budgetUsed passes SecondaryBudgetBytes, the remaining candidates are
                    // skipped.
                    if (budgetUsed > Config.SecondaryBudgetBytes)
                    {
                        if (candidate.Weight < Config.QualityThreshold && levelOffset != bandCount - 1)
                        {
                            return false;
                        }
                        break;
                    }
                }
            }
            if (candidateQueue.Count == 0)
            {
                candidateCount = 0;
                surplusCount = 0;
            }
            else
            {
                candidateCount = candidateQueue.Count;
                // surplusCount counts the candidates not waiting in openSet; for example, 10
                // candidates with 4 open gives 6.
                surplusCount = candidateQueue.Count - openSet.Count;
            }
            return true;
        }

        private void CollectCandidatesAlt()
        {
            // startNode is the first node found for startKey, scanning upward from minBand; if no
            // band has one, it stays null.
            for (int i = minBand; i < bandCount; i++)
            {
                startNode = mapRenderer.Nodes.FindNode(i, startKey);
                if (startNode != null)
                {
                    break;
                }
            }
            foreach (KeyValuePair<uint, PathNode> keyValuePair in mapRenderer.Nodes.GetLevelNodes(1))
            {
                if (Utils.PlanesOverlapBounds(blockers, keyValuePair.Value.bounds))
                {
                    float num = Utils.DistanceToBoundsFace(keyValuePair.Value.bounds, targetPosition);
                    // Nodes that contain the target are skipped; only nodes whose nearest face is
                    // at the measured distance are considered.
                    if (!keyValuePair.Value.bounds.Contains(targetPosition))
                    {
                        // A node is accepted either when currentRange is within 1094 of
                        // maxDistance or when the node lies within currentRange × 712.
                        if (currentRange >= maxDistance - 1094f || num <= currentRange * 712f)
                        {
                            // The band is offset by minBand and capped at maxBand. For example, an
                            // index of 2 with minBand 1 gives 3, and with maxBand 3 it stays at 3.
                            int num2 = FindBandIndex2(num);
                            num2 += minBand;
                            if (num2 >= maxBand)
                            {
                                num2 = maxBand;
                            }
                            // The start node's own key is excluded because SearchBackward handles
                            // the start node separately.
                            if (startKey != keyValuePair.Key)
                            {
                                candidateQueue.Enqueue(new Candidate(keyValuePair.Key, num2, num));
                            }
                        }
                    }
                }
            }
        }


        //按照物体和摄像机的距离排序
        private void SortResultNodesBuffered()
        {
            // Follows the same copy, sort and re-enqueue steps as SortResultNodes2.
            NodeComparer comparer = new NodeComparer();
            comparer.owner = this;
            sortBuffer.Clear();
            foreach (PathNode node in pathNodes)
            {
                sortBuffer.Add(node);
            }
            sortBuffer.Sort(new Comparison<PathNode>(comparer.Compare));
            pathNodes.Clear();
            foreach (PathNode sortedNode in sortBuffer)
            {
                pathNodes.Enqueue(sortedNode);
            }
        }

        //计算 AB 优先排序
        private void PrepareSearch()
        {
            // Clears the candidates and expands the far frontier first. It then tries each band in
            // order and stops at the first one where TryExpandFrontierD succeeds, before scoring
            // the path nodes.
            candidateQueue.Clear();
            ExpandFarFrontier();
            for (int i = 0; i < bandCount; i++)
            {
                if (TryExpandFrontierD(i))
                {
                    break;
                }
            }
            SortPathNodesByScore();
        }

    }
}
