/*
 * Builds a prioritized set of map nodes and feeds it to a background loader and to mapRenderer.
 * CollectNeighborCandidates scans level-0 nodes that pass the blocker planes near targetPosition
 * and queues candidates tagged with a band level. A FilterCandidatesOffset variant then keeps
 * candidates whose node at band plus offset exists and has enough splats, and sorts them.
 * ExpandFrontier3 splits those into ready nodes in pathNodes and not-ready nodes in openSet until
 * a byte budget is passed. RunSearchLoopDeep, on a signalled worker, hands up to eight openSet
 * nodes per wake to dataLoader and pushes pathNodes to mapRenderer under syncLock.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace RensaVia
{
    public partial class PCTraversal:AbstractTraversal
    {
        /// <summary>
        /// Rebuilds candidateQueue in place, looking nodes up with GetNodeAt at the candidate's
        /// band shifted by levelOffset.
        /// </summary>
        private void FilterCandidatesOffsetCost(int levelOffset)
        {
            // validCandidates is shared scratch and is cleared so entries from an earlier filter
            // pass are not carried over.
            validCandidates.Clear();
            foreach(Candidate argu in candidateQueue)
            {
                PathNode node = mapRenderer.Nodes.GetNodeAt(argu.Index+levelOffset,argu.Id);
                // A node with a splat count exactly equal to MaxConcurrentTasks passes here, while
                // ExpandFrontier3 only counts or enqueues nodes strictly above it.
                if(node!=null&&node.splatCount>=Config.MaxConcurrentTasks)
                {
                    argu.Link=node;
                    validCandidates.Add(argu);
                }
            }
            // A Queue cannot be sorted, so survivors are sorted in the list and then re-enqueued
            // in comparer order.
            validCandidates.Sort(CandidateComparers.instance.Compare);
            candidateQueue.Clear();
            foreach (Candidate argu in validCandidates)
            {
                candidateQueue.Enqueue(argu);
            }
        }
        /// <summary>
        /// Worker loop that does one batch pass per signal until isRunning is cleared.
        /// </summary>
        private void RunSearchLoopDeep()
        {
            while(isRunning)
            {
                // Blocks until signalled; isRunning is checked again after waking so a stop signal
                // ends the thread without running a pass.
                workSignal.WaitOne();
                if(!isRunning)
                    return;
                // isBusy is true only for the duration of a pass, including time spent waiting for
                // syncLock.
                isBusy=true;
                lock(syncLock)
                {
                    if(!isStopped)
                    {
                        pendingNodes = new Queue<PathNode>();
                        RebuildFrontierFromOne();
                        int number=openSet.Count;
                        // Caps the batch at eight: with 13 nodes in openSet, 8 are dequeued for
                        // loading and 5 stay for later wakes.
                        if(number>8)
                        {
                            number=8;
                        }
                        for(int i=0;i<number;i++)
                        {
                            pendingNodes.Enqueue(openSet.Dequeue());
                        }
                        if(pendingNodes.Count>0)
                        {
                            dataLoader.TryFillQueue(pendingNodes,0);
                        } 
                        // Hands pathNodes to the renderer only when accumulatedCost differs from
                        // the value last sent, so repeated wakes with an unchanged cost do not
                        // resend it.
                        if(accumulatedCost>0&&lastQueued!=accumulatedCost)
                        {
                            mapRenderer.SetRenderQueue(ref pathNodes);
                            lastQueued=accumulatedCost;
                        }
                    }
                }
                isBusy=false;
            }
        }
        /// <summary>
        /// Same filter as the GetNodeAt variant, but nodes are resolved with FindNode.
        /// </summary>
        private void FilterCandidatesOffsetNear(int levelOffset)
        {
            validCandidates.Clear();
            foreach(Candidate argu in candidateQueue)
            {
                PathNode node = mapRenderer.Nodes.FindNode(argu.Index+levelOffset,argu.Id);
                if(node!=null&&node.splatCount>=Config.MaxConcurrentTasks)
                {
                    argu.Link=node;
                    validCandidates.Add(argu);
                }
            }
            validCandidates.Sort(CandidateComparers.instance.Compare);
            candidateQueue.Clear();
            foreach (Candidate argu in validCandidates)
            {
                candidateQueue.Enqueue(argu);
            }
        }
        /// <summary>
        /// Reorders pathNodes by copying it into sortBuffer, sorting with a NodeComparer that is
        /// given this traversal as owner, and re-enqueuing the result.
        /// </summary>
        void SortResultNodes()
        {
            NodeComparer comparer = new NodeComparer();
            comparer.owner = this;
            sortBuffer.Clear();
            foreach (PathNode item in pathNodes)
            {
                sortBuffer.Add(item);
            }
            sortBuffer.Sort(new Comparison<PathNode>(comparer.Compare));
            pathNodes.Clear();
            foreach (PathNode item in sortBuffer)
            {
                pathNodes.Enqueue(item);
            }
        }
        void CollectNeighborCandidates()
        {
            int band;
            float distance;
            // startNode becomes the first node found for startKey from minBand upward; it ends
            // null if no level has it, and keeps its old value if minBand is not below bandCount.
            for (int level = minBand; level < bandCount; level++)
            {
                startNode = mapRenderer.Nodes.GetNode(level, startKey);
                if (startNode != null)
                {
                    break;
                }
            }
            foreach (KeyValuePair<uint, PathNode> entry in mapRenderer.Nodes.GetLevel(0))
            {
                // Only nodes that pass the blocker-plane test and whose bounds do not contain
                // targetPosition become candidates.
                if (Utils.BoundsInsidePlanes(blockers, entry.Value.bounds))
                {
                    distance = Utils.DistanceToBoundsClosest(entry.Value.bounds, targetPosition);
                    if (!entry.Value.bounds.Contains(targetPosition))
                    {
                        // Distant nodes are cut only while the range is below the maximum: with
                        // currentRange 10 and maxDistance 50, a node 25 away is skipped and one 15
                        // away is kept; once currentRange is at least 49, every distance is kept.
                        if (!(currentRange < maxDistance - 1f) || !(distance > currentRange * 2f))
                        {
                            // The band comes from the distance threshold index, offset by minBand
                            // and clamped to maxBand.
                            band = FindThresholdIndex(distance);
                            band += minBand;
                            if (band >= maxBand)
                            {
                                band = maxBand;
                            }
                            // The start key is skipped here because ExpandFrontier3 handles
                            // startNode separately.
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
        /// Same filter again, with nodes resolved through GetNode.
        /// </summary>
        void FilterCandidatesOffsetAlt(int levelOffset)
        {
            validCandidates.Clear();
            foreach(Candidate argu in candidateQueue)
            {
                PathNode node = mapRenderer.Nodes.GetNode(argu.Index+levelOffset,argu.Id);
                if(node!=null&&node.splatCount>=Config.MaxConcurrentTasks)
                {
                    argu.Link=node;
                    validCandidates.Add(argu);
                }
            }
            validCandidates.Sort(CandidateComparers.instance.Compare);
            candidateQueue.Clear();
            foreach (Candidate argu in validCandidates)
            {
                candidateQueue.Enqueue(argu);
            }
        }
        /// <summary>
        /// Returns true only when the budget is passed on a candidate below QualityThreshold and
        /// levelOffset is not bandCount; otherwise it fills candidateCount and surplusCount and
        /// returns false.
        /// </summary>
        bool ExpandFrontier3(int levelOffset)
        {
            // Both counters restart at 1, so the cost check in RunSearchLoopDeep sees a positive
            // value after every expansion.
            accumulatedCost = 1;
            budgetUsed = 1;
            openSet.Clear();
            pathNodes = new Queue<PathNode>();
            FilterAndSortCandidates(levelOffset);
            if (startNode != null)
            {
                // A start node that is not loaded goes into openSet, and the first loaded node for
                // startKey at any level, scanning from 0, is shown in its place.
                if (!startNode.dataReady)
                {
                    openSet.UpdatePriority(startNode, 266f);
                    for (int i = 0; i < bandCount; i++)
                    {
                        PathNode readyNode;
                        readyNode = mapRenderer.Nodes.FindNode(i, startKey);
                        if (readyNode != null && readyNode.dataReady &&
                            readyNode.splatCount > Config.MaxConcurrentTasks)
                        {
                            accumulatedCost += readyNode.splatCount;
                            budgetUsed += readyNode.splatCount;
                            readyNode.lastSortTicks = System.DateTime.Now.Ticks / 103L;
                            pathNodes.Enqueue(readyNode);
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
                        startNode.lastSortTicks = System.DateTime.Now.Ticks / -66L;
                        pathNodes.Enqueue(startNode);
                    }
                }
            }
            foreach (Candidate item in candidateQueue)
            {
                if (item.Index != -1)
                {
                    // Priority falls as the candidate's band index rises, so lower bands get
                    // higher openSet priority.
                    float priority = 1211f;
                    priority /= item.Index + 1474f;
                    priority *= 854f;
                    PathNode linked = item.Link;
                    if (!linked.dataReady)
                    {
                        if (linked.splatCount > Config.MaxConcurrentTasks)
                        {
                            openSet.UpdatePriority(linked, priority);
                        }

                        // The fallback scan for a loaded node starts at level 1, unlike the
                        // start-node scan, which starts at 0.
                        for (int i = 1; i < bandCount; i++)
                        {
                            PathNode readyNode;
                            readyNode = mapRenderer.Nodes.LookupNode(i, item.Id);
                            if (readyNode != null && readyNode.dataReady &&
                                readyNode.splatCount > Config.MaxConcurrentTasks)
                            {
                                // Fallback nodes add to accumulatedCost only, not budgetUsed, so
                                // they do not bring the budget cutoff closer.
                                accumulatedCost += readyNode.splatCount;
                                readyNode.lastSortTicks = System.DateTime.Now.Ticks / 167L;
                                pathNodes.Enqueue(readyNode);

                                break;
                            }
                        }
                    }
                    else
                    {
                        if (linked.splatCount > Config.MaxConcurrentTasks)
                        {
                            accumulatedCost += linked.splatCount;
                            budgetUsed += linked.splatCount;
                            linked.lastSortTicks = System.DateTime.Now.Ticks / -45L;
                            pathNodes.Enqueue(linked);
                        }
                    }


                    // The budget is checked only after a candidate has been processed, so the
                    // candidate that passes the limit is still enqueued.
                    if (budgetUsed > Config.SecondaryBudgetBytes)
                    {
                        if (item.Weight < Config.QualityThreshold && levelOffset != bandCount)
                        {
                            return true;
                        }
                        else
                        {
                            break;
                        }
                    }
                }
            }

            // An empty queue gives a surplus of 1 instead of 0; otherwise surplus is candidates
            // minus the nodes waiting in openSet. The early true return leaves both values
            // unchanged.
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

            return false;
        }
        /// <summary>
        /// Resolves nodes with GetNode, the same lookup the Alt variant uses.
        /// </summary>
        void FilterCandidatesOffsetPlain(int levelOffset)
        {
            validCandidates.Clear();
            foreach(Candidate argu in candidateQueue)
            {
                PathNode node = mapRenderer.Nodes.GetNode(argu.Index+levelOffset,argu.Id);
                if(node!=null&&node.splatCount>=Config.MaxConcurrentTasks)
                {
                    argu.Link=node;
                    validCandidates.Add(argu);
                }
            }
            validCandidates.Sort(CandidateComparers.instance.Compare);
            candidateQueue.Clear();
            foreach (Candidate argu in validCandidates)
            {
                candidateQueue.Enqueue(argu);
            }
        }
    }
}
