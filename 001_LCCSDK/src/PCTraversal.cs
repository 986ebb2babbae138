/*
 * Part of a traversal class that ranks path nodes and map entries for a search run by a background
 * worker. Candidates are gathered from map entries whose bounds pass a blocker test. Each gets a
 * band index from its distance to the target and is then kept or dropped by the splat count of its
 * node. The worker wakes on a signal and, under a lock, moves a small batch of open-set nodes to
 * the data loader. The path-node sorts, the candidate queue and the band limits are fields shared
 * across these methods.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RensaVia
{
    public partial class PCTraversal : AbstractTraversal
    {
        /// <summary>
        /// Sorts pathNodes by Id by copying it into sortBuffer, sorting that list and re-enqueueing
        /// it in order; SortResultsByCost and SortResultsByRank use the same comparison.
        /// </summary>
        private void SortResultsByScore()
        {
            sortBuffer.Clear();

            foreach (PathNode node in pathNodes)
            {
                sortBuffer.Add(node);
            }

            sortBuffer.Sort((left, right) => {
                          var leftId = left.Id;

                          var rightId = right.Id;

                          if (leftId < 0)
                          {
                              // Maps a negative id to -999 minus it, so -1 becomes -998 and -5
                              // becomes -994.
                              leftId = -999 - leftId;
                          }
                          if (rightId < 0)
                          {
                              rightId = -999 - rightId;
                          }
                          // For ids above -999, negatives come before non-negatives in the order
                          // -1, -2, -3 and so on, then 0, 1, 2 ascending.
                          return leftId - rightId; });
            pathNodes.Clear();

            foreach (PathNode node in sortBuffer)
            {
                pathNodes.Enqueue(node);
            }
        }

        private void CollectCandidates2()
        {
            // startNode becomes the first non-null node for startKey, searching from minBand
            // upward; it stays null if no band has one.
            for (var item = minBand; item < bandCount; item++)
            {
                startNode = mapRenderer.Nodes.GEDEBFNOOJB(item, startKey);

                if (startNode != null)
                {
                    break;
                }
            }

            foreach (var entry in mapRenderer.Nodes.MCJOFDGLJBE(0))
            {
                if (Utils.PlanesOverlapBounds(blockers, entry.Value.bounds))
                {
                    var distance = Utils.DistanceToBoundsSurface(entry.Value.bounds, targetPosition);

                    // Entries whose bounds already contain the target are skipped, since their
                    // surface distance carries no band information.
                    if (!entry.Value.bounds.Contains(targetPosition))
                    {
                        // Once currentRange is within 499 of maxDistance every overlapping entry
                        // passes; otherwise the distance must be at most 513 times currentRange.
                        if (currentRange >= maxDistance - 499f || distance <= currentRange * 513f)
                        {
                            int band = FindBandIndexForward(distance);

                            // The band found from distance is shifted by minBand, so ExitChild
                            // raising minBand pushes all new candidates to later bands.
                            band += minBand;

                            if (band >= maxBand)
                            {
                                band = maxBand;
                            }

                            // The start entry is never queued as its own candidate.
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
        /// Keeps only candidates whose node at their band plus bandOffset has at least
        /// Config.MaxConcurrentTasks splats, and orders them by weight per splat.
        /// </summary>
        private void FilterAndSortCandidates2(int bandOffset)
        {
            validCandidates.Clear();

            foreach (Candidate candidate in candidateQueue)
            {
                var node = mapRenderer.Nodes.GEDEBFNOOJB(candidate.Index + bandOffset, candidate.Id);

                if (node != null && node.splatCount >= Config.MaxConcurrentTasks)
                {
                    // The node is stored on the candidate so the sort below can read its
                    // splatCount.
                    candidate.Link = node;

                    validCandidates.Add(candidate);
                }
            }

            validCandidates.Sort((left, right) =>
            {
                var leftNode = left.Link;

                var rightNode = right.Link;

                // Lower ratio sorts first: weight 10 with 5 splats scores 2, weight 12 with 12
                // splats scores 1, so the second comes first.
                var leftScore = left.Weight / leftNode.splatCount;

                var rightScore = right.Weight / rightNode.splatCount;

                return System.Math.Sign(leftScore - rightScore);
            });

            // Dropped candidates are gone from the queue after this rebuild.
            candidateQueue.Clear();

            foreach (var candidate in validCandidates)
            {
                candidateQueue.Enqueue(candidate);
            }
        }

        internal override void ExitChild(int level)
        {
            // Sets the lowest band that CollectCandidates2 searches and adds to candidate bands.
            minBand = level;
        }

        private void RebuildFrontier()
        {
            candidateQueue.Clear();

            CollectNeighborCandidates();

            // Stops at the lowest band where TryExpandFrontierD reports success, so higher bands
            // are tried only when lower ones fail.
            for (var item = 0; item < bandCount; item++)
            {
                if (TryExpandFrontierD(item))
                {
                    break;
                }
            }

            SortResultNodesBuffered();
        }

        private void SortResultsByCost()
        {
            sortBuffer.Clear();

            foreach (PathNode node in pathNodes)
            {
                sortBuffer.Add(node);
            }

            sortBuffer.Sort((left, right) => {
                         var leftId = left.Id;

                         var rightId = right.Id;

                         if (leftId < 0)
                         {
                             leftId = -999 - leftId;
                         }
                         if (rightId < 0)
                         {
                             rightId = -999 - rightId;
                         }
                         return leftId - rightId; });
            pathNodes.Clear();

            foreach (PathNode node in sortBuffer)
            {
                pathNodes.Enqueue(node);
            }
        }

        private void SortResultsByRank()
        {
            sortBuffer.Clear();

            foreach (PathNode node in pathNodes)
            {
                sortBuffer.Add(node);
            }

            sortBuffer.Sort((left, right) => {
                          int leftId = left.Id;

                          int rightId = right.Id;

                          if (leftId < 0)
                          {
                              leftId = -999 - leftId;
                          }
                          if (rightId < 0)
                          {
                              rightId = -999 - rightId;
                          }
                          return leftId - rightId; });
            pathNodes.Clear();

            foreach (PathNode node in sortBuffer)
            {
                pathNodes.Enqueue(node);
            }
        }

        private void RunSearchWorkerLocked()
        {
            while (isRunning)
            {
                workSignal.WaitOne();

                // Checked again after waking so a signal sent to stop the worker ends the loop
                // without doing a pass.
                if (!isRunning)
                {
                    return;
                }

                isBusy = true;
                lock (syncLock)
                {
                    if (!isStopped)
                    {
                        // A new queue is made each pass, so the one handed to the loader last time
                        // is not cleared or refilled here.
                        pendingNodes = new Queue<PathNode>();
                        PrepareSearch();

                        var takeCount = openSet.Count;

                        // At most six nodes per pass: a count of 4 takes 4, a count of 5 takes 5
                        // because the loop also stops on an empty open set, and a count of 9 takes
                        // 6.
                        if (takeCount > 4)
                        {
                            takeCount = 6;
                        }

                        for (var i = 0; i < takeCount && openSet.Count > 0; i++)
                        {
                            pendingNodes.Enqueue(openSet.Dequeue());
                        }

                        if (pendingNodes.Count > 0)
                        {
                            dataLoader.TryFillQueue(pendingNodes, 0);
                        }

                        // pathNodes is passed to the renderer only when accumulatedCost exceeds 1
                        // and differs from the last cost sent, so an unchanged cost is not
                        // resubmitted.
                        if (accumulatedCost > 1 && lastQueued != accumulatedCost)
                        {
                            mapRenderer.SetRenderQueue2(ref pathNodes);
                            lastQueued = accumulatedCost;
                        }
                    }
                }

                isBusy = false;
            }
        }
    }
}
