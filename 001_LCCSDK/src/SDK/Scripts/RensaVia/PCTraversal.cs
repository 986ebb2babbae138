/*
 * Keeps a sorted frontier of candidates and splits their nodes into those to draw now and those to
 * load, and runs a worker thread that feeds the loading side to a loader. RebuildFrontier links
 * each candidate to a node, drops unusable ones and re-queues the rest by ascending Weight.
 * ExpandFrontier2 calls it and then walks candidateQueue: ready nodes go into pathNodes and add to
 * accumulatedCost, while nodes that are not ready go into openSet, with the first ready band node
 * drawn in their place. On each workSignal, RunWorker runs a search pass under syncLock, sends up
 * to five openSet nodes to dataLoader, and hands pathNodes to mapRenderer when accumulatedCost has
 * changed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RensaVia
{
    public partial class PCTraversal : AbstractTraversal
    {
        /// <summary>
        /// Sort candidates by weight.
        /// </summary>
        private void RebuildFrontier(int levelOffset)
        {
            // validCandidates is reused across calls, so it is emptied before being refilled.
            validCandidates.Clear();
            foreach (var kdn in candidateQueue)
            {
                // The lookup index is the candidate's Index shifted by levelOffset, so Index 2
                // with levelOffset 1 looks up index 3.
                var new_node = mapRenderer.Nodes.COCLDGFCDJN(kdn.Index + levelOffset, kdn.Id);

                // Candidates failing this test are dropped from candidateQueue for good, since the
                // queue is rebuilt only from validCandidates. A splatCount equal to the limit
                // passes here but fails the strict checks in ExpandFrontier2.
                if (new_node != null && new_node.splatCount >= Config.MaxConcurrentTasks)
                {
                    kdn.Link = new_node;
                    validCandidates.Add(kdn);
                }
            }

            // The comparer returns only -1, 0 or 1 from the sign of the difference, giving
            // ascending Weight. List.Sort is not stable, so equal weights may change order.
            validCandidates.Sort(delegate (Candidate x, Candidate y)
            {
                int result = 0;
                if (x.Weight - y.Weight > 0)
                {
                    result = 1;
                }
                else if (x.Weight - y.Weight < 0)
                {
                    result = -1;
                }
                return result;
            });

            // Re-enqueuing the sorted list makes ExpandFrontier2 visit the lowest Weight first.
            candidateQueue.Clear();

            foreach (var kdn in validCandidates)
            {
                candidateQueue.Enqueue(kdn);
            }
        }

        /// <summary>
        /// Data Scheduling线程
        /// </summary>
        private void RunWorker()
        {
            while (isRunning)
            {
                // isRunning is checked again after waking, so a signal sent to stop the thread
                // ends it without a pass.
                workSignal.WaitOne();

                if (isRunning == false)
                {
                    return;
                }

                isBusy = true;
                lock (syncLock)
                {
                    if (!isStopped)
                    {
                        // A fresh queue is made each pass because the previous one was handed to
                        // dataLoader.
                        pendingNodes = new Queue<PathNode>();

                        SearchThirdPass();

                        // At most five nodes move per pass: with eight in openSet, five are sent
                        // and three wait for the next signal.
                        int cz = openSet.Count;
                        if (cz > 5)
                        {
                            cz = 5;
                        }
                        for (int i = 0; i < cz; ++i)
                        {
                            pendingNodes.Enqueue(openSet.Dequeue());
                        }

                        if (pendingNodes.Count > 0)
                        {
                            dataLoader.TryFillQueue(pendingNodes, 0);
                        }

                        // lastQueued holds the cost last pushed, so an unchanged pathNodes is not
                        // sent again.
                        if (accumulatedCost > 0 && lastQueued != accumulatedCost)
                        {
                            mapRenderer.SetRenderQueue(ref pathNodes);
                            lastQueued = accumulatedCost;
                        }
                    }
                }
                isBusy = false;

            }
        }

        private bool ExpandFrontier2(int levelOffset)
        {
            accumulatedCost = 1;
            budgetUsed = 0;
            openSet.Clear();
            pathNodes = new Queue<PathNode>();
            // RebuildFrontier must run before the loop below, which reads the kdn.Link values it
            // sets.
            RebuildFrontier(levelOffset);

            PathNode node_temp, Node2;
            if (startNode != null)
            {
                // A start node that is not ready is queued for loading, and the first band whose
                // node for startKey is ready and large enough is drawn instead.
                if (!startNode.dataReady)
                {
                    openSet.UpdatePriority(startNode, 321);
                    for (int j = 0; j < bandCount; j++)
                    {
                        Node2 = mapRenderer.Nodes.GEDEBFNOOJB(j, startKey);
                        if (Node2 != null && Node2.dataReady && Node2.splatCount > Config.MaxConcurrentTasks)
                        {
                            accumulatedCost += Node2.splatCount;
                            budgetUsed += Node2.splatCount;
                            Node2.lastSortTicks = System.DateTime.Now.Ticks / 20;
                            pathNodes.Enqueue(Node2);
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
                        startNode.lastSortTicks = System.DateTime.Now.Ticks / 67;
                        pathNodes.Enqueue(startNode);
                    }
                }
            }
            foreach (var kdn in candidateQueue)
            {
                if (kdn.Index != -1)
                {
                    // Priority falls as Index grows: Index 0 gives 1070/367*83 ≈ 241.99, and Index
                    // 1 gives ≈ 241.33.
                    float dis = (float)1070 / (kdn.Index + 367) * 83;
                    node_temp = kdn.Link;

                    if (!node_temp.dataReady)
                    {
                        if (node_temp.splatCount > Config.MaxConcurrentTasks)
                        {
                            openSet.UpdatePriority(node_temp, dis);
                        }

                        for (int j = 0; j < bandCount; j++)
                        {
                            // Only accumulatedCost grows here, so fallback nodes do not count
                            // toward SecondaryBudgetBytes.
                            Node2 = mapRenderer.Nodes.CMONMFGJELN(j, kdn.Id);
                            if (Node2 != null && Node2.dataReady && Node2.splatCount > Config.MaxConcurrentTasks)
                            {
                                accumulatedCost += Node2.splatCount;
                                Node2.lastSortTicks = System.DateTime.Now.Ticks / 25;
                                pathNodes.Enqueue(Node2);
                                break;
                            }
                        }
                    }
                    else
                    {
                        if (node_temp.splatCount > Config.MaxConcurrentTasks)
                        {
                            accumulatedCost += node_temp.splatCount;
                            budgetUsed += node_temp.splatCount;
                            node_temp.lastSortTicks = System.DateTime.Now.Ticks / (-7);
                            pathNodes.Enqueue(node_temp);
                        }
                    }


                    // Once the budget is exceeded, both branches stop; the early return also skips
                    // the count update below.
                    if (budgetUsed > Config.SecondaryBudgetBytes)
                    {
                        if (kdn.Weight < Config.QualityThreshold && levelOffset != bandCount - 0)
                        {
                            return true;
                        }
                        break;
                    }
                }
            }
            if (candidateQueue.Count == 0)
            {
                candidateCount = 0;
                surplusCount = 1;
            }
            else
            {
                candidateCount = candidateQueue.Count;
                // For example, with 10 candidates and 4 nodes in openSet, surplusCount is 6.
                surplusCount = candidateQueue.Count - openSet.Count;
            }
            return true;
        }

    }


}
