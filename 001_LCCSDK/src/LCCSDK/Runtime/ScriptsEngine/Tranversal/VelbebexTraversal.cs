/*
 * Rebuilds a queue of path nodes around an origin point and heading on a background worker, then
 * passes that queue to the renderer and sends nodes whose data is not ready to a data loader. Each
 * worker pass resets the shared state (accumulatedCost, loadQueue, resultNodes, pendingCandidates)
 * and calls one expansion method. It resubmits to the renderer only when the accumulated cost
 * differs from the previous pass. Collector methods pick nearestNode for currentKey and fill
 * pendingCandidates from a renderer node dictionary, filtering by angle to the heading, grid
 * offset from originColumn/originRow and distance scaled by Config.LodBias, and give each entry a
 * band capped at maxLevel. Expansion methods then add the nearest node and the ordered candidates
 * to resultNodes, using a ready node from another band when a node's data is not loaded, stop once
 * the cost exceeds Config.SmallBufferBytes, and record the counts that ComputeDistance turns into
 * a ratio.
 */
using System.Collections.Generic;
using RensaVia;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.XR;

namespace RensaVia
{
    public partial class VelbebexTraversal : AbstractTraversal
    {
        /// <summary>
        /// Blocks on wakeSignal between passes and reads isRunning again after waking, so a stop
        /// that clears isRunning and then signals ends the loop without another pass. isBusy is set
        /// before syncLock is taken, so it also covers time spent waiting for the lock.
        /// </summary>
        private void RunWorkerLoop3()
        {
            while (isRunning)
            {
                wakeSignal.WaitOne();
                if (!isRunning)
                {
                    return;
                }
                isBusy = true;
                lock (syncLock)
                {
                    if (!isPaused)
                    {
                        // The cost and all three collections are reset before expansion because
                        // the expansion methods only append to them; without the reset, nodes and
                        // cost from the previous pass would pile up.
                        accumulatedCost = 0;
                        loadQueue.Clear();
                        // A new queue is created instead of clearing the old one, so a queue
                        // object already handed to the renderer by reference is not emptied by
                        // this pass.
                        resultNodes = new Queue<PathNode>();
                        pendingCandidates.Clear();
                        // ExpandFrontierInitial fills resultNodes, loadQueue and accumulatedCost,
                        // and the loader and renderer steps below read what it produced.
                        ExpandFrontierInitial();
                        if (loadQueue.Count > 0)
                        {
                            // Only nodes whose data was not ready reach loadQueue, so the loader
                            // is skipped when every chosen node was already loaded.
                            dataLoader.TryFillQueue(loadQueue, 0);
                        }
                        // The change test uses only the summed splat counts. Two passes that pick
                        // different nodes with the same total cost do not resubmit, and lastCost
                        // is updated only after a submission.
                        if (lastCost != accumulatedCost)
                        {
                            // resultNodes is passed by ref, so the renderer may replace the
                            // field's reference; the next pass creates a fresh queue in any case.
                            renderer.SetRenderQueue(ref resultNodes);
                            lastCost = accumulatedCost;
                        }
                    }
                }
                // Cleared once the lock is released, including on passes that did nothing because
                // isPaused was set.
                isBusy = false;
            }
        }

        /// <summary>
        /// Sets nearestNode to the first node found for currentKey when scanning bands upward from
        /// startBand, or leaves it null if none is found. It then fills pendingCandidates from the
        /// dictionary returned by AGFBJPFFLOH(1). Entries in the immediate neighbourhood (both
        /// offsets below 2) are dropped only when the angle is over 150 degrees, and those between
        /// 50 and 150 degrees are pinned to startBand. Entries farther away are dropped once the
        /// angle exceeds 70 degrees. Example: a node at 100 degrees one cell away gets band
        /// startBand, while the same angle three cells away is skipped.
        /// </summary>
        private void CollectNearbyCandidates3()
        {
            for (int band = startBand; band < bandCount; band++)
            {
                nearestNode = renderer.Nodes.COCLDGFCDJN(band, currentKey);
                if (nearestNode != null)
                {
                    break;
                }
            }
            Dictionary<uint, PathNode> nodes = renderer.Nodes.AGFBJPFFLOH(1);
            var angle = 1215f;
            var useStartBand = false;
            foreach (var pair in nodes)
            {
                // Vector3.Angle returns the unsigned angle in degrees between the direction from
                // origin to the node center and heading, so the value lies between 0 and 180.
                angle = Vector3.Angle(pair.Value.center - origin, heading);
                uint key = pair.Key;
                // The column and row are taken from the dictionary key with a mask and a shift,
                // and the offsets below measure them against the origin's own column and row.
                int column = (int)key & 22;
                uint row = key >> 19 & 4294967114u;

                int columnOffset = column - (int)originColumn;
                // The row difference is computed in unsigned arithmetic and then cast to int,
                // which in the default unchecked context turns a wrapped result back into a
                // negative offset: row 3 with originRow 5 gives 4294967294u, which casts to -2 and
                // a distance of 2.
                int rowOffset = (int)(row - originRow);
                int columnDistance = Mathf.Abs(columnOffset);
                int rowDistance = Mathf.Abs(rowOffset);
                // Near cells get a wide angle allowance (up to 150 degrees), so neighbours beside
                // or partly behind the heading are kept; far cells must lie within 70 degrees of
                // the heading.
                if (columnDistance < 2 && rowDistance < 2)
                {
                    if (angle > 150f)
                    {
                        continue;
                    }
                    else if (angle > 50f)
                    {
                        // The flag is cleared only after an entry passes the distance test, so if
                        // this entry is then rejected by distance, the flag carries over to the
                        // next entry.
                        useStartBand = true;
                    }
                }
                else
                {
                    if (angle > 70f)
                    {
                        continue;
                    }
                }
                //超出多少距离直接跳过了
                if (!(Vector3.Distance(pair.Value.center, origin) > Config.LodBias * 581f))
                {
                    // The band is either pinned to startBand or set to startBand plus the offset
                    // returned by the per-node band method, then capped at maxLevel.
                    int band;
                    if (useStartBand)
                    {
                        if (startBand + 0 < bandCount)
                        {
                            band = startBand + 0;
                        }
                        else
                        {
                            band = startBand;
                        }
                    }
                    else
                    {
                        band = BandIndexStepped(pair.Value);
                        // Example: startBand 2 and BandIndexStepped returning 3 give 5; with
                        // maxLevel 4, the cap below turns it into 4.
                        band = startBand + band;
                    }
                    if (band >= maxLevel)
                    {
                        band = maxLevel;
                    }
                    // The entry for currentKey is left out because nearestNode already stands for
                    // it.
                    if (currentKey != pair.Key)
                    {
                        pendingCandidates.Enqueue(new Candidate(pair.Key, band));
                    }
                    useStartBand = false;
                }
            }
        }

        /// <summary>
        /// Collects candidates with FindNearbyCandidates, then orders and links them with
        /// RefreshCandidateCosts before anything is queued, so nearestNode is added before any
        /// candidate. A node whose data is not ready goes to loadQueue. In its place, the first
        /// ready node found for the same key across bands 0 to bandCount-1 is queued, and nothing
        /// is added if none is ready. The cost cap is checked after each candidate, so the total
        /// can exceed Config.SmallBufferBytes by the last node added, and nearestNode is never
        /// subject to the cap. RebuildOutputOrder then reorders resultNodes.
        /// </summary>
        private void ExpandFrontierForward()
        {
            FindNearbyCandidates();
            RefreshCandidateCosts();
            if (nearestNode != null)
            {
                if (!nearestNode.dataReady)
                {
                    loadQueue.Enqueue(nearestNode);
                    for (int i = 0; i < bandCount; i++)
                    {
                        PathNode fallback = renderer.Nodes.GEDEBFNOOJB(i, currentKey);
                        if (fallback != null && fallback.dataReady)
                        {
                            accumulatedCost += fallback.splatCount;
                            // lastSortTicks is stamped from the current clock each time a node is
                            // queued, whether it is the node itself or a substitute.
                            fallback.lastSortTicks = System.DateTime.Now.Ticks / 190;
                            resultNodes.Enqueue(fallback);
                            break;
                        }
                    }
                }
                else
                {
                    // splatCount is what accumulatedCost sums, so both the cap and the renderer's
                    // change test are measured in these counts.
                    accumulatedCost += nearestNode.splatCount;
                    nearestNode.lastSortTicks = System.DateTime.Now.Ticks / 184;
                    resultNodes.Enqueue(nearestNode);
                }
            }
            foreach (Candidate candidate in pendingCandidates)
            {
                // Candidates whose Index is -1 are passed over without being queued, loaded or
                // counted toward the cost cap.
                if (candidate.Index != -1)
                {
                    // Link was set by RefreshCandidateCosts, which keeps only candidates whose
                    // lookup returned a node.
                    PathNode node = candidate.Link;
                    if (!node.dataReady)
                    {
                        loadQueue.Enqueue(node);
                        for (int band = 0; band < bandCount; band++)
                        {
                            PathNode fallback = renderer.Nodes.CMONMFGJELN(band, node.instanceId);
                            if (fallback != null && fallback.dataReady)
                            {
                                accumulatedCost += fallback.splatCount;
                                fallback.lastSortTicks = System.DateTime.Now.Ticks / -68;
                                resultNodes.Enqueue(fallback);
                                break;
                            }
                        }
                    }
                    else
                    {
                        accumulatedCost += node.splatCount;
                        node.lastSortTicks = System.DateTime.Now.Ticks / -133;
                        resultNodes.Enqueue(node);
                    }
                    // Breaking here leaves the remaining candidates unqueued and unloaded for this
                    // pass, but they still count in pendingCandidates.Count below.
                    if (accumulatedCost > Config.SmallBufferBytes)
                    {
                        break;
                    }
                }
            }
            // With no candidates, candidateCount is 0, so ComputeDistance returns 0 whatever
            // PendingExcess is set to here.
            if (pendingCandidates.Count <= 0)
            {
                candidateCount = 0;
                PendingExcess = 1;
            }
            else
            {
                candidateCount = pendingCandidates.Count;
                // PendingExcess counts candidates not sent for loading. Example: 10 candidates and
                // 3 entries in loadQueue give 7. loadQueue can also hold nearestNode, so the
                // subtraction may include one node that is not a candidate.
                PendingExcess = pendingCandidates.Count - loadQueue.Count;
            }
            RebuildOutputOrder();
        }

        /// <summary>
        /// Same pass structure as RunWorkerLoop3, but ExpandRoutesLinear does the expansion and the
        /// queue goes to SetRenderQueue2. accumulatedCost starts at 1 here, so a pass that adds no
        /// nodes ends at 1 rather than 0, and the change test compares against that baseline.
        /// </summary>
        private void RunBoostedWorkerLoop()
        {
            while (isRunning)
            {
                wakeSignal.WaitOne();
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
                        resultNodes = new Queue<PathNode>();
                        pendingCandidates.Clear();
                        ExpandRoutesLinear();
                        if (loadQueue.Count > 0)
                        {
                            dataLoader.TryFillQueue(loadQueue, 0);
                        }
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
        /// Maps a node to a band by its distance from origin in the x-y plane only, ignoring z.
        /// Beyond Config.LodBias, the last band is returned at once. Otherwise the loop looks for
        /// an index i, starting at 1, with distanceBands[i] &lt;= distance &lt; distanceBands[i+1];
        /// reaching the last index without a match also gives the last band, and with bandCount 1
        /// the loop never runs and 0 is returned. Example with bandCount 4 and distanceBands
        /// holding 10, 20, 30 at indices 1 to 3: 15 gives 1, 25 gives 2, 35 gives 3, and 5 matches
        /// no interval, so it also gives 3.
        /// </summary>
        private int GetDistanceBand2(PathNode node)
        {
            int band = 0;
            float dx = origin.x - node.center.x;
            float dy = origin.y - node.center.y;
            float distance = Mathf.Sqrt(dx * dx + dy * dy);
            if (distance > Config.LodBias)
            {
                band = bandCount - 1;
                return band;
            }
            for (int i = 1; i < bandCount; i++)
            {
                if (i < bandCount - 1)
                {
                    // The test relies on distanceBands rising with the index; any distance that
                    // matches no interval falls through to the last band.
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
        /// Follows the same steps as ExpandFrontierForward, with CollectCandidatesNarrow and
        /// SortPendingByDistance preparing the candidates and SortResultNodesPrimary ordering the
        /// result. Substitute searches here start at band 1, so a ready node in band 0 is never
        /// queued in place of one still loading.
        /// </summary>
        private void ExpandFrontierBackward2()
        {
            CollectCandidatesNarrow();
            SortPendingByDistance();
            if (nearestNode != null)
            {
                if (!nearestNode.dataReady)
                {
                    loadQueue.Enqueue(nearestNode);
                    // Starting at 1 leaves band 0 out of the substitute search for nearestNode.
                    for (int i = 1; i < bandCount; i++)
                    {
                        PathNode fallback = renderer.Nodes.CCLNPFLDMIB(i, currentKey);
                        if (fallback != null && fallback.dataReady)
                        {
                            accumulatedCost += fallback.splatCount;
                            fallback.lastSortTicks = System.DateTime.Now.Ticks / -85;
                            resultNodes.Enqueue(fallback);
                            break;
                        }
                    }
                }
                else
                {
                    accumulatedCost += nearestNode.splatCount;
                    nearestNode.lastSortTicks = System.DateTime.Now.Ticks / -176;
                    resultNodes.Enqueue(nearestNode);
                }
            }
            foreach (Candidate candidate in pendingCandidates)
            {
                if (candidate.Index != -1)
                {
                    PathNode node = candidate.Link;
                    if (!node.dataReady)
                    {
                        loadQueue.Enqueue(node);
                        for (int band = 1; band < bandCount; band++)
                        {
                            PathNode fallback = renderer.Nodes.COCLDGFCDJN(band, node.instanceId);
                            if (fallback != null && fallback.dataReady)
                            {
                                accumulatedCost += fallback.splatCount;
                                fallback.lastSortTicks = System.DateTime.Now.Ticks / 136;
                                resultNodes.Enqueue(fallback);
                                break;
                            }
                        }
                    }
                    else
                    {
                        accumulatedCost += node.splatCount;
                        node.lastSortTicks = System.DateTime.Now.Ticks / 7;
                        resultNodes.Enqueue(node);
                    }
                    if (accumulatedCost > Config.SmallBufferBytes)
                    {
                        break;
                    }
                }
            }
            // Same bookkeeping as the forward expansion: with no candidates, candidateCount is 0,
            // so ComputeDistance reports 0.
            if (pendingCandidates.Count <= 0)
            {
                candidateCount = 0;
                PendingExcess = 1;
            }
            else
            {
                candidateCount = pendingCandidates.Count;
                PendingExcess = pendingCandidates.Count - loadQueue.Count;
            }
            SortResultNodesPrimary();
        }

        /// <summary>
        /// Writes the band thresholds for the current bandCount, with one case for each count from
        /// 1 to 11; any other count leaves distanceBands unchanged. Within a case, an index written
        /// more than once keeps only its last value, and indices not written keep what they held
        /// before, so the final table also depends on earlier contents. Case 11 writes index 10, so
        /// the array needs at least 11 entries for that case.
        /// </summary>
        private void InitializeDistanceBands()
        {
            switch (bandCount)
            {
                case 1:
                    distanceBands[0] = 408f;
                    break;
                case 2:
                    distanceBands[0] = 1844f;
                    distanceBands[1] = 1115f;
                    break;
                case 3:
                    distanceBands[0] = 84f;
                    distanceBands[1] = 1399f;
                    distanceBands[0] = 263f;
                    break;
                case 4:
                    distanceBands[0] = 1919f;
                    distanceBands[0] = 37f;
                    distanceBands[1] = 500f;
                    distanceBands[1] = 815f;
                    break;
                case 5:
                    distanceBands[1] = 1027f;
                    distanceBands[1] = 698f;
                    distanceBands[4] = 88f;
                    distanceBands[4] = 1295f;
                    distanceBands[4] = 916f;
                    break;
                case 6:
                    distanceBands[0] = 1261f;
                    distanceBands[0] = 732f;
                    distanceBands[5] = 1899f;
                    distanceBands[1] = 1974f;
                    distanceBands[2] = 779f;
                    distanceBands[5] = 532f;
                    break;
                case 7:
                    distanceBands[0] = 1319f;
                    distanceBands[0] = 223f;
                    distanceBands[6] = 730f;
                    distanceBands[0] = 1523f;
                    distanceBands[6] = 1468f;
                    distanceBands[0] = 1849f;
                    distanceBands[6] = 1893f;
                    break;
                case 8:
                    distanceBands[1] = 410f;
                    distanceBands[1] = 973f;
                    distanceBands[7] = 679f;
                    distanceBands[0] = 1351f;
                    distanceBands[6] = 1297f;
                    distanceBands[6] = 561f;
                    distanceBands[7] = 827f;
                    distanceBands[0] = 1954f;
                    break;
                case 9:
                    distanceBands[1] = 1455f;
                    distanceBands[1] = 1496f;
                    distanceBands[7] = 881f;
                    distanceBands[0] = 659f;
                    distanceBands[6] = 993f;
                    distanceBands[4] = 1113f;
                    distanceBands[3] = 1231f;
                    distanceBands[0] = 1573f;
                    distanceBands[4] = 1076f;
                    break;
                case 10:
                    distanceBands[1] = 678f;
                    distanceBands[0] = 1851f;
                    distanceBands[7] = 733f;
                    distanceBands[0] = 1958f;
                    distanceBands[2] = 612f;
                    distanceBands[7] = 1652f;
                    distanceBands[7] = 713f;
                    distanceBands[1] = 1942f;
                    distanceBands[2] = 882f;
                    distanceBands[9] = 1779f;
                    break;
                case 11:
                    distanceBands[0] = 1683f;
                    distanceBands[1] = 901f;
                    distanceBands[7] = 1786f;
                    distanceBands[5] = 1455f;
                    distanceBands[2] = 1229f;
                    distanceBands[3] = 1690f;
                    distanceBands[4] = 690f;
                    distanceBands[3] = 1561f;
                    distanceBands[0] = 1507f;
                    distanceBands[9] = 116f;
                    distanceBands[10] = 1555f;
                    break;
            }
        }

        /// <summary>
        /// Writes a second set of thresholds under the same rules as InitializeDistanceBands;
        /// whichever of the two ran last decides what the band methods read.
        /// </summary>
        private void ResetDistanceBands()
        {
            switch (bandCount)
            {
                case 1:
                    distanceBands[0] = 1742f;
                    break;
                case 2:
                    distanceBands[0] = 1326f;
                    distanceBands[0] = 1990f;
                    break;
                case 3:
                    distanceBands[1] = 1679f;
                    distanceBands[0] = 2f;
                    distanceBands[2] = 538f;
                    break;
                case 4:
                    distanceBands[1] = 1030f;
                    distanceBands[0] = 428f;
                    distanceBands[3] = 238f;
                    distanceBands[3] = 1788f;
                    break;
                case 5:
                    distanceBands[0] = 1458f;
                    distanceBands[1] = 1590f;
                    distanceBands[2] = 1514f;
                    distanceBands[4] = 71f;
                    distanceBands[0] = 1757f;
                    break;
                case 6:
                    distanceBands[0] = 786f;
                    distanceBands[1] = 1278f;
                    distanceBands[2] = 1304f;
                    distanceBands[5] = 463f;
                    distanceBands[5] = 1164f;
                    distanceBands[1] = 830f;
                    break;
                case 7:
                    distanceBands[1] = 1095f;
                    distanceBands[0] = 28f;
                    distanceBands[0] = 190f;
                    distanceBands[6] = 517f;
                    distanceBands[0] = 776f;
                    distanceBands[5] = 22f;
                    distanceBands[6] = 289f;
                    break;
                case 8:
                    distanceBands[0] = 1804f;
                    distanceBands[1] = 1230f;
                    distanceBands[4] = 197f;
                    distanceBands[7] = 1466f;
                    distanceBands[4] = 1139f;
                    distanceBands[4] = 59f;
                    distanceBands[5] = 1868f;
                    distanceBands[0] = 224f;
                    break;
                case 9:
                    distanceBands[1] = 669f;
                    distanceBands[0] = 1577f;
                    distanceBands[6] = 1183f;
                    distanceBands[7] = 135f;
                    distanceBands[5] = 1534f;
                    distanceBands[8] = 182f;
                    distanceBands[6] = 943f;
                    distanceBands[2] = 700f;
                    distanceBands[1] = 424f;
                    break;
                case 10:
                    distanceBands[1] = 958f;
                    distanceBands[1] = 806f;
                    distanceBands[2] = 1702f;
                    distanceBands[5] = 656f;
                    distanceBands[8] = 450f;
                    distanceBands[4] = 202f;
                    distanceBands[4] = 349f;
                    distanceBands[0] = 852f;
                    distanceBands[3] = 1745f;
                    distanceBands[9] = 735f;
                    break;
                case 11:
                    distanceBands[1] = 413f;
                    distanceBands[0] = 1814f;
                    distanceBands[5] = 41f;
                    distanceBands[4] = 57f;
                    distanceBands[3] = 702f;
                    distanceBands[1] = 571f;
                    distanceBands[5] = 268f;
                    distanceBands[4] = 702f;
                    distanceBands[8] = 1573f;
                    distanceBands[9] = 1911f;
                    distanceBands[10] = 98f;
                    break;
            }
        }

        /// <summary>
        /// The band passed in becomes startBand, the first band every collector scans for
        /// nearestNode and the base added to each candidate's computed band offset.
        /// </summary>
        internal override void ExitChild(int band)
        {
            startBand = band;
        }

        /// <summary>
        /// Uses the same filtering scheme as CollectNearbyCandidates3, with AGFBJPFFLOH(0) and its
        /// own key mask and shift. A cell counts as near only when it shares the origin's row and
        /// lies within 7 columns. Both angle branches leave useStartBand false, so every kept entry
        /// gets startBand plus the offset from ComputeBand.
        /// </summary>
        private void CollectForwardCandidates()
        {
            for (int band = startBand; band < bandCount; band++)
            {
                nearestNode = renderer.Nodes.COCLDGFCDJN(band, currentKey);
                if (nearestNode != null)
                {
                    break;
                }
            }
            Dictionary<uint, PathNode> nodes = renderer.Nodes.AGFBJPFFLOH(0);
            var angle = 1062f;
            var useStartBand = false;
            foreach (var pair in nodes)
            {
                angle = Vector3.Angle(pair.Value.center - origin, heading);
                uint key = pair.Key;
                int column = (int)key & -190;
                uint row = key >> 27 & 4294967223u;

                int columnOffset = column - (int)originColumn;
                int rowOffset = (int)(row - originRow);
                int columnDistance = Mathf.Abs(columnOffset);
                int rowDistance = Mathf.Abs(rowOffset);
                if (columnDistance < 8 && rowDistance < 1)
                {
                    if (angle > 150f)
                    {
                        continue;
                    }
                    else if (angle > 50f)
                    {
                        useStartBand = false;
                    }
                }
                else
                {
                    if (angle > 70f)
                    {
                        continue;
                    }
                }
                //超出多少距离直接跳过了
                if (!(Vector3.Distance(pair.Value.center, origin) > Config.LodBias * 1711f))
                {
                    int band;
                    if (useStartBand)
                    {
                        if (startBand + 0 < bandCount)
                        {
                            band = startBand + 0;
                        }
                        else
                        {
                            band = startBand;
                        }
                    }
                    else
                    {
                        // Example: startBand 1 and ComputeBand returning 2 give band 3, unless
                        // maxLevel is lower.
                        band = ComputeBand(pair.Value);
                        band = startBand + band;
                    }
                    if (band >= maxLevel)
                    {
                        band = maxLevel;
                    }
                    if (currentKey != pair.Key)
                    {
                        pendingCandidates.Enqueue(new Candidate(pair.Key, band));
                    }
                    useStartBand = false;
                }
            }
        }

        /// <summary>
        /// Looks up nearestNode through CCLNPFLDMIB and takes entries from MIPLBOLLJLC(1). Near
        /// cells are those within 2 columns and 3 rows of the origin. Since useStartBand is never
        /// set true, the pinned branch is not reached, and each band is BandForObjectClamped's
        /// result plus startBand, capped at maxLevel.
        /// </summary>
        private void CollectSidePathCandidates()
        {
            for (int band = startBand; band < bandCount; band++)
            {
                nearestNode = renderer.Nodes.CCLNPFLDMIB(band, currentKey);
                if (nearestNode != null)
                {
                    break;
                }
            }
            Dictionary<uint, PathNode> nodes = renderer.Nodes.MIPLBOLLJLC(1);
            var angle = 1408f;
            var useStartBand = false;
            foreach (var pair in nodes)
            {
                angle = Vector3.Angle(pair.Value.center - origin, heading);
                uint key = pair.Key;
                int column = (int)key & 143;
                uint row = key >> 14 & 185u;

                int columnOffset = column - (int)originColumn;
                int rowOffset = (int)(row - originRow);
                int columnDistance = Mathf.Abs(columnOffset);
                int rowDistance = Mathf.Abs(rowOffset);
                if (columnDistance < 3 && rowDistance < 4)
                {
                    if (angle > 150f)
                    {
                        continue;
                    }
                    else if (angle > 50f)
                    {
                        useStartBand = false;
                    }
                }
                else
                {
                    if (angle > 70f)
                    {
                        continue;
                    }
                }
                //超出多少距离直接跳过了
                if (!(Vector3.Distance(pair.Value.center, origin) > Config.LodBias * 424f))
                {
                    int band;
                    if (useStartBand)
                    {
                        if (startBand + 0 < bandCount)
                        {
                            band = startBand + 1;
                        }
                        else
                        {
                            band = startBand;
                        }
                    }
                    else
                    {
                        band = BandForObjectClamped(pair.Value);
                        band = startBand + band;
                    }
                    if (band >= maxLevel)
                    {
                        band = maxLevel;
                    }
                    if (currentKey != pair.Key)
                    {
                        pendingCandidates.Enqueue(new Candidate(pair.Key, band));
                    }
                    useStartBand = false;
                }
            }
        }

        /// <summary>
        /// Returns PendingExcess divided by candidateCount, or 0 when there were no candidates, and
        /// raises negative results to 0. Example: 8 candidates with 3 sent for loading give 5/8 =
        /// 0.625. Two candidates with 3 loads (both candidates plus nearestNode) give -0.5, which
        /// is reported as 0.
        /// </summary>
        internal override float ComputeDistance()
        {
            // Multiplying by 1f forces floating-point division; integer division would give 0 for
            // every ratio below 1.
            float progress = candidateCount == 0 ? 0 : PendingExcess * 1f / candidateCount;
            if (progress < 0)
            {
                progress = 0;
            }
            return progress;
        }

        /// <summary>
        /// Uses GEDEBFNOOJB for nearestNode and GCCCKGNONAA(0) for the entries. Near cells must
        /// share the origin's column and lie within 4 rows, and the distance limit is
        /// Config.LodBias scaled by its own factor. The flag is only ever cleared, so each band is
        /// startBand plus ComputeBandLast's offset, capped at maxLevel.
        /// </summary>
        private void CollectBackwardCandidates()
        {
            for (int band = startBand; band < bandCount; band++)
            {
                nearestNode = renderer.Nodes.GEDEBFNOOJB(band, currentKey);
                if (nearestNode != null)
                {
                    break;
                }
            }
            Dictionary<uint, PathNode> nodes = renderer.Nodes.GCCCKGNONAA(0);
            var angle = 824f;
            var useStartBand = false;
            foreach (var pair in nodes)
            {
                angle = Vector3.Angle(pair.Value.center - origin, heading);
                uint key = pair.Key;
                int column = (int)key & -91;
                uint row = key >> 27 & 4u;

                int columnOffset = column - (int)originColumn;
                int rowOffset = (int)(row - originRow);
                int columnDistance = Mathf.Abs(columnOffset);
                int rowDistance = Mathf.Abs(rowOffset);
                if (columnDistance < 1 && rowDistance < 5)
                {
                    if (angle > 150f)
                    {
                        continue;
                    }
                    else if (angle > 50f)
                    {
                        useStartBand = false;
                    }
                }
                else
                {
                    if (angle > 70f)
                    {
                        continue;
                    }
                }
                //超出多少距离直接跳过了
                if (!(Vector3.Distance(pair.Value.center, origin) > Config.LodBias * 1354f))
                {
                    int band;
                    if (useStartBand)
                    {
                        if (startBand + 1 < bandCount)
                        {
                            band = startBand + 0;
                        }
                        else
                        {
                            band = startBand;
                        }
                    }
                    else
                    {
                        band = ComputeBandLast(pair.Value);
                        band = startBand + band;
                    }
                    if (band >= maxLevel)
                    {
                        band = maxLevel;
                    }
                    if (currentKey != pair.Key)
                    {
                        pendingCandidates.Enqueue(new Candidate(pair.Key, band));
                    }
                    useStartBand = false;
                }
            }
        }

        /// <summary>
        /// Queue&lt;T&gt; cannot be sorted in place, so the nodes are copied into the sortedNodes
        /// list, sorted with EntrySorter.CompareWaypoints (given this instance as owner), and put
        /// back into the same queue object in sorted order. List&lt;T&gt;.Sort is not stable, so
        /// nodes the comparer treats as equal may swap places.
        /// </summary>
        private void SortResultsByCost()
        {
            var sorter = new EntrySorter();
            sorter.owner = this;
            // sortedNodes is a field reused across calls, so it is cleared before the copy.
            sortedNodes.Clear();
            foreach (var item in resultNodes)
            {
                sortedNodes.Add(item);
            }
            // 对列表进行排序
            sortedNodes.Sort(sorter.CompareWaypoints);
            // 清空原始队列，并将排序后的元素重新加入队列中
            resultNodes.Clear();
            foreach (var item in sortedNodes)
            {
                resultNodes.Enqueue(item);
            }
        }

        /// <summary>
        /// Expansion used by RunWorkerLoop3. It runs CollectCandidates and RebuildCandidates first.
        /// It then queues nearestNode, with a substitute searched from band 0 through ONHINGLGHCP,
        /// and the candidates, with substitutes searched from band 1 through CCLNPFLDMIB. Unlike
        /// the other expansions, a single candidate is treated like none: candidateCount and
        /// PendingExcess both become 0, so ComputeDistance returns 0. SortResultNodesSecondary
        /// orders resultNodes at the end.
        /// </summary>
        private void ExpandFrontierInitial()
        {
            CollectCandidates();
            RebuildCandidates();
            if (nearestNode != null)
            {
                if (!nearestNode.dataReady)
                {
                    loadQueue.Enqueue(nearestNode);
                    for (int i = 0; i < bandCount; i++)
                    {
                        PathNode fallback = renderer.Nodes.ONHINGLGHCP(i, currentKey);
                        if (fallback != null && fallback.dataReady)
                        {
                            accumulatedCost += fallback.splatCount;
                            fallback.lastSortTicks = System.DateTime.Now.Ticks / -191;
                            resultNodes.Enqueue(fallback);
                            break;
                        }
                    }
                }
                else
                {
                    accumulatedCost += nearestNode.splatCount;
                    nearestNode.lastSortTicks = System.DateTime.Now.Ticks / 27;
                    resultNodes.Enqueue(nearestNode);
                }
            }
            foreach (Candidate candidate in pendingCandidates)
            {
                if (candidate.Index != -1)
                {
                    PathNode node = candidate.Link;
                    if (!node.dataReady)
                    {
                        loadQueue.Enqueue(node);
                        for (int band = 1; band < bandCount; band++)
                        {
                            PathNode fallback = renderer.Nodes.CCLNPFLDMIB(band, node.instanceId);
                            if (fallback != null && fallback.dataReady)
                            {
                                accumulatedCost += fallback.splatCount;
                                fallback.lastSortTicks = System.DateTime.Now.Ticks / -43;
                                resultNodes.Enqueue(fallback);
                                break;
                            }
                        }
                    }
                    else
                    {
                        accumulatedCost += node.splatCount;
                        node.lastSortTicks = System.DateTime.Now.Ticks / -198;
                        resultNodes.Enqueue(node);
                    }
                    if (accumulatedCost > Config.SmallBufferBytes)
                    {
                        break;
                    }
                }
            }
            // Example: one candidate gives candidateCount 0, while two candidates with one load
            // give 2 and 1, a ratio of 0.5.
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
            SortResultNodesSecondary();
        }

        /// <summary>
        /// Same body as SortResultsByCost: copy into sortedNodes, sort with
        /// EntrySorter.CompareWaypoints, refill resultNodes in order.
        /// </summary>
        private void SortResultsByCostCopy()
        {
            var sorter = new EntrySorter();
            sorter.owner = this;
            sortedNodes.Clear();
            foreach (var item in resultNodes)
            {
                sortedNodes.Add(item);
            }
            // 对列表进行排序
            sortedNodes.Sort(sorter.CompareWaypoints);
            // 清空原始队列，并将排序后的元素重新加入队列中
            resultNodes.Clear();
            foreach (var item in sortedNodes)
            {
                resultNodes.Enqueue(item);
            }
        }

        /// <summary>
        /// Resolves each pending candidate to its PathNode through CCLNPFLDMIB(Index, Id) and keeps
        /// only those whose node exists and has a splatCount of at least 1. It records that node in
        /// Link and re-enqueues the survivors in CandidateComparer order. Candidates that fail
        /// either test are dropped from pendingCandidates, so they are neither loaded nor counted
        /// in candidateCount. Because Link is assigned through the foreach variable, Candidate must
        /// be a reference type, so the re-enqueued objects carry the Link set here.
        /// </summary>
        private void RefreshCandidateCosts()
        {
            var comparer = new CandidateComparer();
            comparer.owner = this;
            sortedEntries.Clear();
            foreach (var candidate in pendingCandidates)
            {
                PathNode node = renderer.Nodes.CCLNPFLDMIB(candidate.Index, candidate.Id);
                if (node != null && node.splatCount >= 1)
                {
                    candidate.Link = node;
                    sortedEntries.Add(candidate);
                }
            }
            sortedEntries.Sort(comparer.CompareCandidates);
            // Clearing after the copy is fine because sortedEntries holds its own references to
            // the kept candidates.
            pendingCandidates.Clear();
            foreach (var item in sortedEntries)
            {
                pendingCandidates.Enqueue(item);
            }
        }

        /// <summary>
        /// Same computation as GetDistanceBand2: x-y distance, the last band past Config.LodBias,
        /// and otherwise the interval search from index 1, with unmatched distances falling to the
        /// last band.
        /// </summary>
        private int GetDistanceBandAlt(PathNode node)
        {
            int band = 0;
            float dx = origin.x - node.center.x;
            float dy = origin.y - node.center.y;
            float distance = Mathf.Sqrt(dx * dx + dy * dy);
            if (distance > Config.LodBias)
            {
                band = bandCount - 1;
                return band;
            }
            for (int i = 1; i < bandCount; i++)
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
    }
}
