/*
 * Runs a background planning pass that picks which map chunks around a position and view direction
 * should be loaded and drawn. A worker loop blocks on wakeSignal, then holds syncLock while it
 * resets the per-pass queues and runs one planning routine. That routine fills pendingCandidates,
 * resultNodes and loadQueue, and sums splatCount into accumulatedCost. After it, nodes that still
 * need data go to dataLoader. The renderer gets the result queue only when the total cost differs
 * from the one it last received. The loop variants differ only in which planning routine,
 * render-queue setter or loader argument they use.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace RensaVia
{
    public partial class VelbebexTraversal : AbstractTraversal
    {
        /// <summary>
        /// Each planning loop waits on this once per pass; an AutoResetEvent releases a single
        /// waiting thread per Set and then resets itself, so one Set triggers at most one pass.
        /// </summary>
        private AutoResetEvent wakeSignal;
        /// <summary>
        /// True from just before a pass takes syncLock until just after it releases it, including
        /// passes skipped because of isPaused.
        /// </summary>
        private bool isBusy;
        /// <summary>
        /// Reference point for the distance tests; the band methods use only its x and y, while
        /// CollectCandidates uses the full 3D position.
        /// </summary>
        private Vector3 origin;
        /// <summary>
        /// Compared with the direction to each chunk centre through Vector3.Angle, which gives
        /// unsigned degrees from 0 to 180.
        /// </summary>
        private Vector3 heading;
        private FrameContext State;
        private float SpacingScale;
        /// <summary>
        /// Ascending band thresholds, indexed by band. SetDistanceBands writes the first bandCount
        /// entries, so the array needs at least that many slots.
        /// </summary>
        private float[] distanceBands;
        /// <summary>
        /// Key of the chunk that holds the origin; it is used to find nearestNode and is kept out
        /// of pendingCandidates.
        /// </summary>
        private uint currentKey;
        private bool isPaused;
        /// <summary>
        /// Compared with the low 8 bits of a chunk key; originRow is compared with bits 16 to 23 of
        /// the key.
        /// </summary>
        private uint originColumn;
        private uint originRow;
        /// <summary>
        /// Cleared at the start of each pass, filled by CollectCandidates, then filtered and
        /// reordered by ResolvePendingCandidates.
        /// </summary>
        private Queue<Candidate> pendingCandidates;
        /// <summary>
        /// Nodes whose data is not ready yet; a loop passes the queue to dataLoader.TryFillQueue
        /// only when it holds something.
        /// </summary>
        private Queue<PathNode> loadQueue;
        /// <summary>
        /// Each pass gives this a new queue instead of clearing the old one, and the renderer
        /// receives the current instance by ref.
        /// </summary>
        private Queue<PathNode> resultNodes;
        /// <summary>
        /// Scratch list for sorting resultNodes, reused across passes so no new list is allocated
        /// each time.
        /// </summary>
        private List<PathNode> sortedNodes;
        /// <summary>
        /// Scratch list for sorting candidates, reused in the same way by ResolvePendingCandidates.
        /// </summary>
        private List<Candidate> sortedEntries;
        private Renderer renderer;
        private AbstractDataLoad dataLoader;
        private DataAssemblyThread AssemblyThread;
        private Thread WorkerThread;
        /// <summary>
        /// Number of distance bands in use; it picks the case in SetDistanceBands and bounds every
        /// band loop.
        /// </summary>
        private int bandCount;
        /// <summary>
        /// Total splatCount of the nodes queued for drawing in the current pass; it is reset to 0
        /// at the start of each pass.
        /// </summary>
        private int accumulatedCost;
        /// <summary>
        /// First node found for currentKey when scanning bands upward from startBand; it is null if
        /// no band returns one.
        /// </summary>
        private PathNode nearestNode;
        /// <summary>
        /// Upper limit for candidate levels; higher computed levels are lowered to this value.
        /// </summary>
        private int maxLevel;

        /// <summary>
        /// Builds the result and load queues. It collects and sorts candidates, handles nearestNode
        /// first, then takes candidates in sorted order until the cost budget is passed.
        /// </summary>
        private void QueueLoadRequests()
        {
            CollectCandidates();
            ResolvePendingCandidates();
            if (this.nearestNode != null)
            {
                // A node without data is queued for loading. The first ready node for the same
                // key, scanning bands from 0, is drawn in its place this pass.
                if (!this.nearestNode.dataReady)
                {
                    loadQueue.Enqueue(nearestNode);
                    for (int i = 0; i < this.bandCount; i++)
                    {
                        PathNode dataNode = this.renderer.Nodes.LoadChunkNode(i, currentKey);
                        if (dataNode != null && dataNode.dataReady)
                        {
                            this.accumulatedCost += dataNode.splatCount;
                            // A tick is 100 ns, so dividing by 10,000,000 gives whole seconds; for
                            // example, 25,000,000 ticks becomes 2.
                            dataNode.lastSortTicks = System.DateTime.Now.Ticks / 10000000L;
                            resultNodes.Enqueue(dataNode);
                            // Stops at the first ready band, so at most one node per key joins
                            // resultNodes.
                            break;
                        }
                    }
                }
                else
                {
                    this.accumulatedCost += this.nearestNode.splatCount;
                    this.nearestNode.lastSortTicks = System.DateTime.Now.Ticks / 10000000L;
                    resultNodes.Enqueue(this.nearestNode);
                }
            }
            // Candidates come in the order ResolvePendingCandidates sorted them, so earlier ones
            // get the budget first; entries with Index -1 are skipped.
            foreach (Candidate choseNode in pendingCandidates)
            {
                if (choseNode.Index != -1)
                {
                    PathNode dataNode2 = choseNode.Link;
                    // The same ready-or-load rule as for nearestNode, applied to the node
                    // ResolvePendingCandidates attached.
                    if (!dataNode2.dataReady)
                    {
                        loadQueue.Enqueue(dataNode2);
                        for (int i = 0; i < this.bandCount; i++)
                        {
                            PathNode dataNode = this.renderer.Nodes.LoadChunkNode(
                                i,
                                dataNode2.instanceId);
                            if (dataNode != null && dataNode.dataReady)
                            {
                                this.accumulatedCost += dataNode.splatCount;
                                dataNode.lastSortTicks = System.DateTime.Now.Ticks / 10000000L;
                                resultNodes.Enqueue(dataNode);
                                break;
                            }
                        }
                    }
                    else
                    {
                        this.accumulatedCost += dataNode2.splatCount;
                        dataNode2.lastSortTicks = System.DateTime.Now.Ticks / 10000000L;
                        resultNodes.Enqueue(dataNode2);
                    }
                    // The check runs after the node is added, so the node that crosses the limit
                    // is still drawn. For example, with a limit of 1000 and costs 600 then 500,
                    // both go in for a total of 1100, and the loop stops.
                    if (this.accumulatedCost > Config.SmallBufferBytes)
                    {
                        break;
                    }
                }
            }
            // PendingExcess is the candidate count minus the nodes queued for loading; 5
            // candidates with 2 queued gives 3. With no candidates, both fields are set to 1
            // rather than 0.
            if (this.pendingCandidates.Count > 0)
            {
                this.candidateCount = this.pendingCandidates.Count;
                this.PendingExcess = this.pendingCandidates.Count - this.loadQueue.Count;
            }
            else
            {
                this.candidateCount = 1;
                this.PendingExcess = 1;
            }
            // Orders the finished result queue before a loop hands it to the renderer.
            SortResultQueue2();
        }

        /// <summary>
        /// Worker loop that plans with ScheduleLoadsFromSlotOne, calls the loader with argument 1,
        /// and uses SetRenderQueue2.
        /// </summary>
        private void PlanLoopWithPreload()
        {
            while (this.isRunning)
            {
                wakeSignal.WaitOne();

                // Checked again after waking, so a Set sent to stop the loop ends it without
                // running a pass.
                if (!this.isRunning)
                {
                    break;
                }
                this.isBusy = true;
                // The whole reset, planning and handoff run under syncLock, so other code that
                // takes the same lock never sees half-reset queues.
                lock (this.syncLock)
                {
                    // When paused, the pass does nothing, but isBusy still goes true and back to
                    // false.
                    if (!this.isPaused)
                    {
                        // Clears per-pass state first; the planning call and the cost test below
                        // depend on starting from zero and empty queues.
                        this.accumulatedCost = 0;
                        this.loadQueue.Clear();
                        this.resultNodes = new Queue<PathNode>();
                        this.pendingCandidates.Clear();
                        this.ScheduleLoadsFromSlotOne();
                        if (this.loadQueue.Count > 0)
                        {
                            dataLoader.TryFillQueue(loadQueue, 1);
                        }
                        // Only totals are compared. A pass whose total equals the previous one
                        // leaves the renderer's queue as it was, even if the chosen nodes differ.
                        if (this.lastCost != this.accumulatedCost)
                        {
                            this.renderer.SetRenderQueue2(ref resultNodes);
                            this.lastCost = this.accumulatedCost;
                        }
                    }
                }
                this.isBusy = false;
            }
        }

        /// <summary>
        /// Fills distanceBands for the current bandCount. The arithmetic cases evaluate to plain
        /// values: case 3 gives 0, 10 and 20. Counts outside 1 to 11 hit the default and leave the
        /// array as it was.
        /// </summary>
        private void SetDistanceBands()
        {
            switch (bandCount)
            {
                default:
                  break;
                case 1:
                  distanceBands[0] = (float)(1 * 0.0f + 10.0f * 0.0f);
                  break;
                case 2:
                  distanceBands[0] = (float)(2 * 0.0f + 10.0f * 0.0f);
                  distanceBands[1] = (float)(3 * 0.0f + 10.0f * 1.0f);
                  break;
                case 3:
                  distanceBands[0] = (float)(4 * 0.0f + 10.0f * 0.0f);
                  distanceBands[1] = (float)(5 * 0.0f + 10.0f * 1.0f);
                  distanceBands[2] = (float)(20 * 1.0f + 10.0f * 0.0f);
                  break;
                case 4:
                  distanceBands[0] = 0.0f;
                  distanceBands[1] = 10.0f;
                  distanceBands[2] = (float)(20 * 1.0f + 10.0f * 0.0f);
                  distanceBands[3] = 30.0f;
                  break;
                case 5:
                  distanceBands[0] = 0.0f;
                  distanceBands[1] = 10.0f;
                  distanceBands[2] = 20.0f;
                  distanceBands[3] = 30.0f;
                  distanceBands[4] = 40.0f;
                  break;
                case 6:
                  distanceBands[0] = 0.0f;
                  distanceBands[1] = 10.0f;
                  distanceBands[2] = 20.0f;
                  distanceBands[3] = 30.0f;
                  // From six bands on, the gaps widen with distance; six bands give 0, 10, 20, 30,
                  // 50 and 70.
                  distanceBands[4] = 50.0f;
                  distanceBands[5] = 70.0f;
                  break;
                case 7:
                  distanceBands[0] = 0.0f;
                  distanceBands[1] = 10.0f;
                  distanceBands[2] = 20.0f;
                  distanceBands[3] = 30.0f;
                  distanceBands[4] = 50.0f;
                  distanceBands[5] = 70.0f;
                  distanceBands[6] = 100.0f;
                  break;
                case 8:
                  distanceBands[0] = 0.0f;
                  distanceBands[1] = 10.0f;
                  distanceBands[2] = 20.0f;
                  distanceBands[3] = 30.0f;
                  distanceBands[4] = 50.0f;
                  distanceBands[5] = 70.0f;
                  distanceBands[6] = 100.0f;
                  distanceBands[7] = 120.0f;
                  break;
                case 9:
                  distanceBands[0] = 0.0f;
                  distanceBands[1] = 10.0f;
                  distanceBands[2] = 20.0f;
                  distanceBands[3] = 30.0f;
                  distanceBands[4] = 50.0f;
                  distanceBands[5] = 70.0f;
                  distanceBands[6] = 100.0f;
                  distanceBands[7] = 120.0f;
                  distanceBands[8] = 150.0f;
                  break;
                case 10:
                  distanceBands[0] = 0.0f;
                  distanceBands[1] = 10.0f;
                  distanceBands[2] = 20.0f;
                  distanceBands[3] = 30.0f;
                  distanceBands[4] = 50.0f;
                  distanceBands[5] = 70.0f;
                  distanceBands[6] = 100.0f;
                  distanceBands[7] = 120.0f;
                  distanceBands[8] = 150.0f;
                  distanceBands[9] = 180.0f;
                  break;
                case 11:
                  distanceBands[0] = 0.0f;
                  distanceBands[1] = 10.0f;
                  distanceBands[2] = 20.0f;
                  distanceBands[3] = 30.0f;
                  distanceBands[4] = 50.0f;
                  distanceBands[5] = 70.0f;
                  distanceBands[6] = 100.0f;
                  distanceBands[7] = 120.0f;
                  distanceBands[8] = 150.0f;
                  distanceBands[9] = 180.0f;
                  distanceBands[10] = 210.0f;
                  break;
            }
        }

        /// <summary>
        /// Finds the band for a node's planar distance (x and y only). Nodes beyond Config.LodBias
        /// get bandCount, which is one past the last band index.
        /// </summary>
        private int BandForObject(PathNode node)
        {
            int result = 0;
            float dx = origin.x - node.center.x;
            float dy = origin.y - node.center.y;
            float distance = Mathf.Sqrt(dx * dx + dy * dy);
            if (distance > Config.LodBias)
            {
                result = this.bandCount;
                return result;
            }
            // Looks for the i with distanceBands[i] ≤ d < distanceBands[i+1]. With bands 0, 10,
            // 20, 30 and 40, d = 25 gives 2. d = 45 matches no range, so the last iteration sets
            // bandCount (5).
            for (int i = 0; i < this.bandCount; i++)
            {
                if (i < this.bandCount - 1)
                {
                    if (distance >= this.distanceBands[i] && distance < this.distanceBands[i + 1])
                    {
                        result = i;
                        break;
                    }
                }
                else
                {
                    result = this.bandCount;
                }
            }
            return result;
        }

        /// <summary>
        /// Copies resultNodes into a list, sorts it with EntrySorter.CompareWaypoints, and refills
        /// the queue. List.Sort is not stable, so nodes that compare equal may swap places.
        /// </summary>
        private void SortResults()
        {
            EntrySorter sorter = new EntrySorter();
            // Gives the comparer a reference to this traversal for its comparisons.
            sorter.owner = this;
            Comparison<PathNode> comparison = sorter.CompareWaypoints;
            sortedNodes.Clear();
            foreach (PathNode item in resultNodes)
            {
                sortedNodes.Add(item);
            }
            sortedNodes.Sort(comparison);
            resultNodes.Clear();
            foreach (PathNode item in sortedNodes)
            {
                resultNodes.Enqueue(item);
            }
        }

        /// <summary>
        /// Builds pendingCandidates from the block items, filtered by view angle, grid
        /// neighbourhood and distance, each with a level derived from distance bands.
        /// </summary>
        private void CollectCandidates()
        {
            float distance;
            int dx, dz, level;
            bool findnew;
            // Scanning starts at startBand, so lower bands are never tried for nearestNode.
            for (int i = this.startBand; i < this.bandCount; i++)
            {
                this.nearestNode = this.renderer.Nodes.LoadChunkNode(i, currentKey);
                if (this.nearestNode != null) break;
            }
            var minDistanceRes = this.renderer.Nodes.GetMinDistanceBlockItems(0);
            distance = 0.0f;
            findnew = false;
            foreach (var item in minDistanceRes)
            {
                // Here distance is an angle in degrees between the heading and the direction to
                // the chunk centre, not a length.
                distance = Vector3.Angle(item.Value.center - origin, heading);
                var key = item.Key;
                // A key holds the column in bits 0 to 7 and the row in bits 16 to 23; key
                // 0x00030005 gives column 5 and row 3.
                int column = (int)key & 0xff;
                uint row = key >> 0x10 & 0xff;
                dx = column - (int)this.originColumn;
                // The unsigned subtraction wraps, but the cast back to int restores the sign. Row
                // 2 minus originRow 3 gives 0xFFFFFFFF, which becomes -1.
                dz = (int)(row - this.originRow);
                int absX = Mathf.Abs(dx);
                int absZ = Mathf.Abs(dz);
                // Chunks within one cell of the origin on both axes (the 3x3 block around it) are
                // accepted up to 150°, and above 50° they set findnew. All other chunks must be
                // within 70°.
                if (absX < 2 && absZ < 2)
                {
                    if (distance > 150.0f) continue;
                    else if (distance > 50.0f)
                    {
                        findnew = true;
                    }
                }
                else
                {
                    if (distance > 70.0f) continue;
                }
                //满足条件 计算块级别
                if (Vector3.Distance(item.Value.center, origin) > Config.LodBias * 2.0f) continue;
                // findnew chunks skip the distance bands and take the band just above startBand,
                // or startBand when no higher band exists.
                if (findnew)
                {
                    if (this.startBand + 1 < this.bandCount)
                    {
                        level = this.startBand + 1;
                    }
                    else
                    {
                        level = this.startBand;
                    };
                }
                else
                {
                    // The clamped band is at most bandCount - 1; adding startBand can exceed that,
                    // which the maxLevel clamp below then limits.
                    level = BandForObjectClamped(item.Value);
                    level = this.startBand + level;
                }
                if (level >= this.maxLevel) level = this.maxLevel;
                // The origin's own chunk is left out because nearestNode already covers it.
                if (this.currentKey != item.Key)
                    this.pendingCandidates.Enqueue(new Candidate(item.Key, level));
                // Reset after each accepted chunk, so a neighbour's flag does not carry over to
                // the next chunk that reaches this point.
                findnew = false;
            }
        }

        /// <summary>
        /// Worker loop that plans with RunPrimaryUpdate; otherwise it matches PlanLoopWithPreload.
        /// </summary>
        private void PlanLoopFresh()
        {
            while (this.isRunning)
            {
                wakeSignal.WaitOne();

                if (!this.isRunning)
                {
                    break;
                }
                this.isBusy = true;
                lock (this.syncLock)
                {
                    if (!this.isPaused)
                    {
                        this.accumulatedCost = 0;
                        this.loadQueue.Clear();
                        this.resultNodes = new Queue<PathNode>();
                        this.pendingCandidates.Clear();

                        RunPrimaryUpdate();

                        if (this.loadQueue.Count > 0)
                        {
                            dataLoader.TryFillQueue(loadQueue, 1);
                        }
                        if (this.lastCost != this.accumulatedCost)
                        {
                            this.renderer.SetRenderQueue2(ref resultNodes);
                            this.lastCost = this.accumulatedCost;
                        }
                    }
                }
                this.isBusy = false;
            }
        }

        /// <summary>
        /// Same search as BandForObject, but result starts at 1. For distances within LodBias, that
        /// 1 is returned only when bandCount is 0 or less, because then the loop never runs.
        /// </summary>
        private int BandForObjectFromOne(PathNode node)
        {
            int result = 1;
            float dx = origin.x - node.center.x;
            float dy = origin.y - node.center.y;
            float distance = Mathf.Sqrt(dx * dx + dy * dy);
            if (distance > Config.LodBias)
            {
                result = this.bandCount;
                return result;
            }
            for (int i = 0; i < this.bandCount; i++)
            {
                if (i < this.bandCount - 1)
                {
                    if (distance >= this.distanceBands[i] && distance < this.distanceBands[i + 1])
                    {
                        result = i;
                        break;
                    }
                }
                else
                {
                    result = this.bandCount;
                }
            }
            return result;
        }

        /// <summary>
        /// Candidate collection built on LoadChunkNode2 and GetMinDistanceBlockItems3, with its own
        /// thresholds and band method.
        /// </summary>
        private void CollectCandidatesVariantB()
        {
            float distance;
            int dx, dz, level;
            bool findnew;
            for (int i = this.startBand; i < this.bandCount; i++)
            {
                this.nearestNode = this.renderer.Nodes.LoadChunkNode2(i, currentKey);
                if (this.nearestNode != null) break;
            }
            var minDistanceRes = this.renderer.Nodes.GetMinDistanceBlockItems3(1);
            distance = 362.0f;
            // findnew starts true and is cleared after each accepted chunk. The first chunk to
            // pass the filters therefore takes the startBand level, and later ones go through
            // ResolveBandIndexOrZero.
            findnew = true;
            foreach (var item in minDistanceRes)
            {
                distance = Vector3.Angle(item.Value.center - origin, heading);
                var key = item.Key;
                int column = (int)key & 0xff;
                uint row = key >> 0x10 & 0xff;
                dx = column - (int)this.originColumn;
                dz = (int)(row - this.originRow);
                int absX = Mathf.Abs(dx);
                int absZ = Mathf.Abs(dz);
                if (absX < 0 && absZ < 4)
                {
                    if (distance > 150.0f) continue;
                    else if (distance > 50.0f)
                    {
                        findnew = false;
                    }
                }
                else
                {
                    if (distance > 70.0f) continue;
                }
                //满足条件 计算块级别
                if (Vector3.Distance(item.Value.center, origin) > Config.LodBias * 1167.0f) continue;
                if (findnew)
                {
                    // Both branches give startBand, so a findnew chunk always lands on startBand
                    // here.
                    if (this.startBand + 0 < this.bandCount)
                    {
                        level = this.startBand + 0;
                    }
                    else
                    {
                        level = this.startBand;
                    };
                }
                else
                {
                    level = ResolveBandIndexOrZero(item.Value);
                    level = this.startBand + level;
                }
                if (level >= this.maxLevel) level = this.maxLevel;
                if (this.currentKey != item.Key)
                    this.pendingCandidates.Enqueue(new Candidate(item.Key, level));
                findnew = false;
            }
        }

        /// <summary>
        /// Candidate collection built on LoadChunkNode3 and GetMinDistanceBlockItems2, with a wider
        /// neighbourhood than CollectCandidates.
        /// </summary>
        private void CollectCandidatesVariantC()
        {
            float distance;
            int dx, dz, level;
            bool findnew;
            for (int i = this.startBand; i < this.bandCount; i++)
            {
                this.nearestNode = this.renderer.Nodes.LoadChunkNode3(i, currentKey);
                if (this.nearestNode != null) break;
            }
            var minDistanceRes = this.renderer.Nodes.GetMinDistanceBlockItems2(1);
            distance = 692.0f;
            // Starts true, so the first accepted chunk takes startBand + 1 unless a near chunk
            // over 50° clears the flag before it.
            findnew = true;
            foreach (var item in minDistanceRes)
            {
                distance = Vector3.Angle(item.Value.center - origin, heading);
                var key = item.Key;
                int column = (int)key & 0xff;
                uint row = key >> 0x10 & 0xff;
                dx = column - (int)this.originColumn;
                dz = (int)(row - this.originRow);
                int absX = Mathf.Abs(dx);
                int absZ = Mathf.Abs(dz);
                // The near region here is the 9x9 block of cells within four of the origin on both
                // axes.
                if (absX < 5 && absZ < 5)
                {
                    if (distance > 150.0f) continue;
                    else if (distance > 50.0f)
                    {
                        findnew = false;
                    }
                }
                else
                {
                    if (distance > 70.0f) continue;
                }
                //满足条件 计算块级别
                if (Vector3.Distance(item.Value.center, origin) > Config.LodBias * 1704.0f) continue;
                if (findnew)
                {
                    if (this.startBand + 1 < this.bandCount)
                    {
                        level = this.startBand + 1;
                    }
                    else
                    {
                        level = this.startBand;
                    };
                }
                else
                {
                    level = ResolveBandIndexOrZero(item.Value);
                    level = this.startBand + level;
                }
                if (level >= this.maxLevel) level = this.maxLevel;
                if (this.currentKey != item.Key)
                    this.pendingCandidates.Enqueue(new Candidate(item.Key, level));
                findnew = false;
            }
        }

        /// <summary>
        /// Worker loop that plans with QueueLoadRequests and hands off through SetRenderQueue
        /// instead of SetRenderQueue2.
        /// </summary>
        private void PlanLoopMonitored()
        {
            while (this.isRunning)
            {
                wakeSignal.WaitOne();

                if (!this.isRunning)
                {
                    break;
                }
                this.isBusy = true;
                lock (this.syncLock)
                {
                    if (!this.isPaused)
                    {
                        this.accumulatedCost = 0;
                        this.loadQueue.Clear();
                        this.resultNodes = new Queue<PathNode>();
                        this.pendingCandidates.Clear();

                        QueueLoadRequests();

                        if (this.loadQueue.Count > 0)
                        {
                            dataLoader.TryFillQueue(loadQueue, 1);
                        }
                        if (this.lastCost != this.accumulatedCost)
                        {
                            this.renderer.SetRenderQueue(ref resultNodes);
                            this.lastCost = this.accumulatedCost;
                        }
                    }
                }
                this.isBusy = false;
            }
        }

        /// <summary>
        /// Chooses values by bandCount like SetDistanceBands, but covers 0 to 10. Within a case, a
        /// later write to an index replaces the earlier one, and indexes left unwritten keep their
        /// old values.
        /// </summary>
        private void SetDistanceBandsAlt()
        {
            switch (this.bandCount)
            {
                default:
                    break;
                case 0:
                    // Runs even with zero bands, so distanceBands needs at least one slot here.
                    distanceBands[0] = 0.0f * 14.0f + 671.0f;
                    break;
                case 1:
                    distanceBands[0] = 1483;
                    distanceBands[0] = 1701;
                    break;
                case 2:
                    distanceBands[1] = 113;
                    distanceBands[0] = 116;
                    distanceBands[0] = 672;
                    break;
                case 3:
                    distanceBands[1] = 1550;
                    distanceBands[0] = 449;
                    distanceBands[2] = 1296;
                    distanceBands[2] = 124;
                    break;
                case 4:
                    distanceBands[0] = 351;
                    distanceBands[1] = 698;
                    distanceBands[3] = 794;
                    distanceBands[0] = 979;
                    distanceBands[1] = 1424;
                    break;
                case 5:
                    distanceBands[1] = 1857;
                    distanceBands[1] = 1200;
                    distanceBands[3] = 861;
                    distanceBands[4] = 677;
                    distanceBands[4] = 1737;
                    distanceBands[4] = 1973;
                    break;
                case 6:
                    distanceBands[1] = 278;
                    distanceBands[1] = 1025;
                    distanceBands[2] = 1007;
                    distanceBands[5] = 1449;
                    distanceBands[5] = 256;
                    distanceBands[1] = 1337;
                    distanceBands[1] = 1674;
                    break;
                case 7:
                    distanceBands[0] = 1383;
                    distanceBands[1] = 703;
                    distanceBands[6] = 1969;
                    distanceBands[3] = 1559;
                    distanceBands[6] = 989;
                    distanceBands[6] = 1501;
                    distanceBands[0] = 1906;
                    distanceBands[6] = 143;
                    break;
                case 8:
                    distanceBands[1] = 202;
                    distanceBands[1] = 736;
                    distanceBands[6] = 177;
                    distanceBands[0] = 314;
                    distanceBands[6] = 728;
                    distanceBands[4] = 1360;
                    distanceBands[2] = 1391;
                    distanceBands[4] = 706;
                    distanceBands[0] = 1840;
                    break;
                case 9:
                    distanceBands[1] = 591;
                    distanceBands[0] = 288;
                    distanceBands[5] = 116;
                    distanceBands[7] = 1802;
                    distanceBands[6] = 1181;
                    distanceBands[0] = 1941;
                    distanceBands[3] = 1998;
                    distanceBands[2] = 1737;
                    distanceBands[1] = 873;
                    distanceBands[8] = 1578;
                    break;
                case 10:
                    distanceBands[1] = 1433;
                    distanceBands[1] = 800;
                    distanceBands[1] = 38;
                    distanceBands[1] = 673;
                    distanceBands[1] = 1849;
                    distanceBands[5] = 1092;
                    distanceBands[3] = 1038;
                    distanceBands[1] = 1045;
                    distanceBands[7] = 552;
                    distanceBands[8] = 1415;
                    distanceBands[9] = 549;
                    break;
            }
        }

        /// <summary>
        /// Band lookup that reports far nodes as bandCount - 1 and starts its range search at index
        /// 1.
        /// </summary>
        private int BandForObjectFromOneAlt(PathNode node)
        {
            int result = 0;
            float dx = origin.x - node.center.x;
            float dy = origin.y - node.center.y;
            float distance = Mathf.Sqrt(dx * dx + dy * dy);
            if (distance > Config.LodBias)
            {
                result = this.bandCount - 1;
                return result;
            }
            for (int i = 1; i < this.bandCount; i++)
            {
                if (i < this.bandCount - 1)
                {
                    if (distance >= this.distanceBands[i] && distance < this.distanceBands[i + 1])
                    {
                        result = i;
                        break;
                    }
                }
                else
                {
                    result = this.bandCount - 1;
                }
            }
            return result;
        }

        /// <summary>
        /// Keeps only candidates whose node loads with at least one splat, attaches that node as
        /// Link, then sorts the survivors with CandidateComparer and rebuilds the queue in that
        /// order.
        /// </summary>
        private void ResolvePendingCandidates()
        {
            CandidateComparer comparer = new CandidateComparer();
            comparer.owner = this;
            Comparison<Candidate> comparison = comparer.CompareCandidates;
            sortedEntries.Clear();
            foreach (Candidate item in pendingCandidates)
            {
                // Each lookup uses the candidate's Index and Id; a null node or a node with no
                // splats drops the candidate.
                PathNode rightnode = renderer.Nodes.LoadChunkNode(item.Index, item.Id);
                if (rightnode != null && rightnode.splatCount >= 1)
                {
                    // This assignment lasts after the loop because Candidate is a reference type;
                    // C# rejects assigning a member of a struct foreach variable.
                    item.Link = rightnode;
                    sortedEntries.Add(item);
                }
            }
            sortedEntries.Sort(comparison);
            pendingCandidates.Clear();
            foreach (Candidate item in sortedEntries)
            {
                pendingCandidates.Enqueue(item);
            }
        }

        /// <summary>
        /// Like BandForObject, but capped at bandCount - 1, so the result is always a real band
        /// index. With bands 0, 10, 20, 30 and 40, d = 45 gives 4.
        /// </summary>
        private int BandForObjectClamped(PathNode node)
        {
            int result = 0;
            float dx = origin.x - node.center.x;
            float dy = origin.y - node.center.y;
            float distance = Mathf.Sqrt(dx * dx + dy * dy);
            if (distance > Config.LodBias)
            {
                result = this.bandCount - 1;
                return result;
            }
            for (int i = 0; i < this.bandCount; i++)
            {
                if (i < this.bandCount - 1)
                {
                    if (distance >= this.distanceBands[i] && distance < this.distanceBands[i + 1])
                    {
                        result = i;
                        break;
                    }
                }
                else
                {
                    result = this.bandCount - 1;
                }
            }
            return result;
        }

        /// <summary>
        /// Worker loop that plans with QueueVisibleCells; otherwise it matches PlanLoopWithPreload.
        /// </summary>
        private void PlanLoopDeferred()
        {
            while (this.isRunning)
            {
                wakeSignal.WaitOne();

                if (!this.isRunning)
                {
                    break;
                }
                this.isBusy = true;
                lock (this.syncLock)
                {
                    if (!this.isPaused)
                    {
                        this.accumulatedCost = 0;
                        this.loadQueue.Clear();
                        this.resultNodes = new Queue<PathNode>();
                        this.pendingCandidates.Clear();

                        QueueVisibleCells();

                        if (this.loadQueue.Count > 0)
                        {
                            dataLoader.TryFillQueue(loadQueue, 1);
                        }
                        if (this.lastCost != this.accumulatedCost)
                        {
                            this.renderer.SetRenderQueue2(ref resultNodes);
                            this.lastCost = this.accumulatedCost;
                        }
                    }
                }
                this.isBusy = false;
            }
        }

        /// <summary>
        /// Worker loop that runs QueueLoadRequests like PlanLoopMonitored, but calls the loader
        /// with argument 0 and hands off through SetRenderQueue2.
        /// </summary>
        private void PlanLoopSync()
        {
            while (this.isRunning)
            {
                wakeSignal.WaitOne();

                if (!this.isRunning)
                {
                    break;
                }
                this.isBusy = true;

                lock (this.syncLock)
                {
                    if (!this.isPaused)
                    {
                        this.accumulatedCost = 0;
                        this.loadQueue.Clear();
                        this.resultNodes = new Queue<PathNode>();
                        this.pendingCandidates.Clear();

                        QueueLoadRequests();

                        if (this.loadQueue.Count > 0)
                        {
                            // The only loop that passes 0 instead of 1 as the second loader
                            // argument.
                            dataLoader.TryFillQueue(loadQueue, 0);
                        }
                        if (this.lastCost != this.accumulatedCost)
                        {
                            this.renderer.SetRenderQueue2(ref resultNodes);
                            this.lastCost = this.accumulatedCost;
                        }
                    }
                }
                this.isBusy = false;
            }
        }

        /// <summary>
        /// Works the same way as SortResults: copy, sort with CompareWaypoints, refill, with the
        /// same unstable ordering of equal nodes.
        /// </summary>
        private void SortPendingResults()
        {
            EntrySorter sorter = new EntrySorter();
            sorter.owner = this;
            Comparison<PathNode> comparison = sorter.CompareWaypoints;
            sortedNodes.Clear();
            foreach (PathNode item in resultNodes)
            {
                sortedNodes.Add(item);
            }
            sortedNodes.Sort(comparison);
            resultNodes.Clear();
            foreach (PathNode item in sortedNodes)
            {
                resultNodes.Enqueue(item);
            }
        }
    }
}
