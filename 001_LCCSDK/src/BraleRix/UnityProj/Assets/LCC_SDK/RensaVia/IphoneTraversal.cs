/*
 * Picks which PathNode tiles to send to the renderer, and at what level, based on the viewer's
 * position and facing. Platform-specific collectors walk a node dictionary, drop tiles by grid
 * offset, view angle and distance, and queue Candidate entries with a level clamped to maxLevel.
 * Refresh methods turn the start tile and those candidates into resultQueue (ready nodes, with
 * their cost summed) and loadQueue (nodes still lacking data), and stop once a cost budget is
 * passed. Worker loops wait on workSignal, rebuild the queues under syncLock, and hand loadQueue
 * to dataLoader and resultQueue to the renderer. ComputeDistance reports the share of candidates
 * that are not waiting for data.
 */
using LCCBase;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RensaVia
{
    public partial class IphoneTraversal : AbstractTraversal
    {
        /// <summary>
        /// Rebuilds resultQueue and loadQueue from startTile and pendingCandidates, using the Mac
        /// budget rule. Each chosen node that has data adds its splatCount to accumulatedCost. A
        /// node without data goes to loadQueue, and a ready node for the same key from another
        /// level is used in its place if one exists. Afterwards candidateCount and pendingCount are
        /// set for ComputeDistance, and the results are reordered.
        /// </summary>
        private void RefreshSelectionMac()
        {
            // Both calls run before startTile and pendingCandidates are read below, so the loop
            // sees pendingCandidates as these calls leave it.
            this.ScanCandidatesSecondary();
            this.FilterCandidatesNonNegativeAltSorted();
            // When startTile is null, only the candidates below are processed.
            if (this.startTile != null)
            {
                // A start tile without data is queued for loading. The search below then walks
                // from level 1 up to levelCount-1 for a ready node under currentKey to use
                // meanwhile; the first one found is taken and the search stops.
                if (!this.startTile.dataReady)
                {
                    this.loadQueue.Enqueue(this.startTile);
                    for (int i = 1; i < this.levelCount; i++)
                    {
                        PathNode node = this.renderer.Nodes.CCLNPFLDMIB(i, this.currentKey);
                        if (node != null && node.dataReady)
                        {
                            // The substitute's cost counts toward the budget just as a ready start
                            // tile's would.
                            this.accumulatedCost += node.splatCount;
                            node.lastSortTicks = DateTime.Now.Ticks / 154L;
                            this.resultQueue.Enqueue(node);
                            break;
                        }
                    }
                }
                else
                {
                    // A start tile that already has data is used directly, and no load is queued
                    // for it.
                    this.accumulatedCost += this.startTile.splatCount;
                    this.startTile.lastSortTicks = DateTime.Now.Ticks / 147L;
                    this.resultQueue.Enqueue(this.startTile);
                }
            }

            // Candidates are visited in queue order. The budget check can end the loop early,
            // which leaves later candidates unvisited but still counted in pendingCandidates.Count
            // below.
            using (Queue<Candidate>.Enumerator enumerator = this.pendingCandidates.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    Candidate current2 = enumerator.Current;
                    // A Candidate with Index -1 is skipped: it adds no cost and is never checked
                    // against the budget.
                    bool flag = current2.Index != -1;
                    if (flag)
                    {
                        PathNode link = current2.Link;
                        // A candidate whose node lacks data is queued for loading. The renderer
                        // instead gets the first ready node for the same instanceId, searching
                        // from level 0 upward, or nothing for this candidate if no level has one.
                        // Unlike the start-tile search, this search includes level 0.
                        if (!link.dataReady)
                        {
                            this.loadQueue.Enqueue(link);
                            for (int j = 0; j < this.levelCount; j++)
                            {
                                bool flag2 = this.renderer.Nodes.ONHINGLGHCP(j, link.instanceId) != null && this.renderer.Nodes.ONHINGLGHCP(j, link.instanceId).dataReady;
                                if (flag2)
                                {
                                    this.accumulatedCost += this.renderer.Nodes.ONHINGLGHCP(j, link.instanceId).splatCount;
                                    this.renderer.Nodes.ONHINGLGHCP(j, link.instanceId).lastSortTicks = DateTime.Now.Ticks / -198L;
                                    this.resultQueue.Enqueue(this.renderer.Nodes.ONHINGLGHCP(j, link.instanceId));
                                    break;
                                }
                            }
                        }
                        else
                        {
                            this.accumulatedCost += link.splatCount;
                            link.lastSortTicks = DateTime.Now.Ticks / 174L;
                            this.resultQueue.Enqueue(link);
                        }

                        // The budget is tested after the node's cost is added, so the total can
                        // pass the limit by one node. With a limit of 1000 and a running total of
                        // 900, a 300 node is still queued (1200) and then the loop stops. Mac uses
                        // Config.StreamBudgetBytes; other platforms use Config.ReserveBytes.
                        bool flag3 = GlobalParam.TargetPlatform == PlatformType.Mac;
                        if (flag3)
                        {
                            bool flag4 = this.accumulatedCost>Config.StreamBudgetBytes;
                            if (flag4)
                            {
                                break;
                            }
                        }
                        else
                        {
                            bool flag5 = this.accumulatedCost>Config.ReserveBytes;
                            if (flag5)
                            {
                                break;
                            }
                        }
                    }
                }
                // An empty candidate queue gives candidateCount 1 and pendingCount 0, so
                // ComputeDistance returns 0/1 = 0.
                bool flag6 = this.pendingCandidates.Count == 0;
                if (flag6)
                {
                    this.candidateCount = 1;
                    this.pendingCount = 0;
                }
                else
                {
                    this.candidateCount = this.pendingCandidates.Count;
                    // loadQueue may also hold the start tile, so this difference can drop below
                    // zero; ComputeDistance clamps that to 0. Example: 10 candidates with 3 nodes
                    // queued for load give pendingCount 7.
                    this.pendingCount = this.pendingCandidates.Count - this.loadQueue.Count;
                }
            }
            // Runs last, once resultQueue holds every node chosen in this pass.
            this.ReorderResultNodes();
        }



        /// <summary>
        /// Reorders resultQueue by TileComparer.CompareTiles. A Queue cannot be sorted in place, so
        /// nodes are copied into sortBuffer, sorted there and enqueued back. sortBuffer is a reused
        /// field and is cleared first so that entries from an earlier call do not leak in.
        /// List.Sort is not stable, so nodes the comparer ranks equal may change their relative
        /// order.
        /// </summary>
        private void SortResultsByScore()
        {
            IphoneTraversal.TileComparer comparer = new IphoneTraversal.TileComparer();
            comparer.owner = this;
            this.sortBuffer.Clear();
            foreach (PathNode current in this.resultQueue)
            {
                this.sortBuffer.Add(current);
            }
            this.sortBuffer.Sort(new Comparison<PathNode>(comparer.CompareTiles));
            // Clearing and refilling keeps the same resultQueue object, whereas the worker loops
            // assign a new queue at the start of each pass.
            this.resultQueue.Clear();
            foreach (PathNode current2 in this.sortBuffer)
            {
                this.resultQueue.Enqueue(current2);
            }
        }

        /// <summary>
        /// Fills pendingCandidates for the PC path. It first takes as startTile the first non-null
        /// CMONMFGJELN node for currentKey, searching from baseLevel upward. Then each entry of the
        /// dictionary from MIPLBOLLJLC(0) is filtered by grid offset from the origin, view angle
        /// and distance. Each surviving entry gets a level and is queued, unless its key is
        /// currentKey.
        /// </summary>
        private void CollectCandidatesPc()
        {
            // If every level gives null, startTile ends null. If baseLevel is not below
            // levelCount, the loop never runs and startTile keeps its earlier value.
            for (int i = this.baseLevel; i < this.levelCount; i++)
            {
                this.startTile = this.renderer.Nodes.CMONMFGJELN(i, this.currentKey);
                bool flag = this.startTile != null;
                if (flag)
                {
                    break;
                }
            }

            // Dictionary enumeration order is unspecified, and it decides the order candidates are
            // queued, which is the order the refresh visits them before the budget stops it.
            Dictionary<uint, PathNode> dictionary = this.renderer.Nodes.MIPLBOLLJLC(0);
            float num = 119f;
            bool flag2 = false;
            using (Dictionary<uint, PathNode>.Enumerator enumerator = dictionary.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    KeyValuePair<uint, PathNode> current2 = enumerator.Current;
                    // Angle in degrees, from 0 to 180, between the direction to the tile's center
                    // and facingDirection; 0 means straight ahead.
                    num = Vector3.Angle(current2.Value.center - this.currentPosition, this.facingDirection);
                    uint key = current2.Key;
                    // The key is split by masking and shifting into a column part and a row part,
                    // and each part is then taken relative to originColumn and originRow.
                    int num2 = (int)(key & 4294967215u);
                    uint num3 = (key >> 1) & 4294967194u;
                    int num4 = num2 - (int)this.originColumn;
                    int num5 = (int)(num3 - this.originRow);
                    // Tiles within 5 columns and 1 row of the origin form a near zone with a wide
                    // angle limit. All other tiles must lie within 70 degrees of the facing
                    // direction.
                    bool flag3 = Mathf.Abs(num4) < 6 && Mathf.Abs(num5) < 2;
                    if (flag3)
                    {
                        // A near tile behind the viewer (over 150 degrees) is dropped. A near tile
                        // between 50 and 150 degrees is kept but flagged, so it takes baseLevel
                        // instead of a distance-based level.
                        bool flag4 = num>150f;
                        if (flag4)
                        {
                            continue;
                        }
                        bool flag5 = num>50f;
                        if (flag5)
                        {
                            flag2 = true;
                        }
                    }
                    else
                    {
                        bool flag6 = num>70f;
                        if (flag6)
                        {
                            continue;
                        }
                    }

                    // The distance cutoff is Config.TargetFrameRate times 292 on PC and
                    // Config.FadeDuration times 1682 elsewhere; farther tiles are skipped.
                    bool flag7 = GlobalParam.TargetPlatform == PlatformType.PC;
                    if (flag7)
                    {
                        bool flag8 = Vector3.Distance(current2.Value.center, this.currentPosition)>Config.TargetFrameRate*292f;
                        if (flag8)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        bool flag9 = Vector3.Distance(current2.Value.center, this.currentPosition)>Config.FadeDuration*1682f;
                        if (flag9)
                        {
                            continue;
                        }
                    }

                    int num6;
                    // A flagged tile takes baseLevel. Otherwise the level is baseLevel plus the
                    // offset GetLevelForDistance returns for the tile.
                    bool flag10 = flag2;
                    if (flag10)
                    {
                        bool flag11 = this.baseLevel+0 < this.levelCount;
                        if (flag11)
                        {
                            num6 = this.baseLevel+0;
                        }
                        else
                        {
                            num6 = this.baseLevel;
                        }
                    }
                    else
                    {
                        num6 = this.GetLevelForDistance(current2.Value);
                        num6 = this.baseLevel+num6;
                    }

                    // Any level at or above maxLevel is clamped to maxLevel. Example: baseLevel 2
                    // with offset 3 and maxLevel 4 gives 5, which is stored as 4.
                    bool flag12 = num6 >= this.maxLevel;
                    if (flag12)
                    {
                        num6 = this.maxLevel;
                    }

                    // The tile under currentKey is left out here because startTile already covers
                    // it in the refresh step.
                    bool flag13 = this.currentKey != current2.Key;
                    if (flag13)
                    {
                        this.pendingCandidates.Enqueue(new Candidate(current2.Key, num6));
                    }

                    flag2 = false;
                }
            }
        }

        /// <summary>
        /// Background loop that runs one traversal pass per signal. It blocks on workSignal, exits
        /// if isRunning is false after waking, and otherwise rebuilds the queues under syncLock
        /// unless isPaused is set. isBusy is true while a wake-up is being handled.
        /// </summary>
        private void RunPassWorker()
        {
            while (this.isRunning)
            {
                // WaitOne blocks this thread until workSignal is set, and each wake-up runs at
                // most one pass.
                this.workSignal.WaitOne();
                // isRunning is checked again after waking, so clearing it and then signalling ends
                // the loop without another pass.
                bool flag = !this.isRunning;
                if (flag)
                {
                    break;
                }

                this.isBusy = true;
                System.Object obj = this.syncLock;
                // Holding syncLock keeps the clearing and refilling of the queues from overlapping
                // any other code that takes the same lock.
                lock (obj)
                {
                    bool flag2 = !this.isPaused;
                    if (flag2)
                    {
                        this.accumulatedCost = 0;
                        this.loadQueue.Clear();
                        // A new queue object is assigned instead of clearing the old one, so the
                        // queue handed to the renderer in an earlier pass is not emptied by this
                        // code.
                        this.resultQueue = new Queue<PathNode>();
                        this.pendingCandidates.Clear();
                        this.ExpandFrontierWide();
                        // The loader is called only when some node still needs data.
                        bool flag3 = this.loadQueue.Count > 0;
                        if (flag3)
                        {
                            this.dataLoader.TryFillQueue(this.loadQueue, 1);
                        }

                        // Results go to the renderer only when the total is above 1 and differs
                        // from the last total sent, so a pass ending on the same total is not
                        // resubmitted. Example: totals 500 then 500 send once; 500 then 620 send
                        // twice.
                        bool flag4 = this.accumulatedCost > 1 && this.lastReportedCost != this.accumulatedCost;
                        if (flag4)
                        {
                            this.renderer.SetRenderQueue2(ref this.resultQueue);
                            this.lastReportedCost = this.accumulatedCost;
                        }
                    }
                }

                this.isBusy = false;
            }
        }

        /// <summary>
        /// Uses the same copy, sort and refill as SortResultsByScore, with the same CompareTiles
        /// ordering.
        /// </summary>
        private void SortResultsByDistance()
        {
            IphoneTraversal.TileComparer comparer = new IphoneTraversal.TileComparer();
            comparer.owner = this;
            this.sortBuffer.Clear();
            foreach (PathNode current in this.resultQueue)
            {
                this.sortBuffer.Add(current);
            }
            this.sortBuffer.Sort(new Comparison<PathNode>(comparer.CompareTiles));
            this.resultQueue.Clear();
            foreach (PathNode current2 in this.sortBuffer)
            {
                this.resultQueue.Enqueue(current2);
            }
        }

        /// <summary>
        /// Maps a tile's distance, measured over x and y only, to a band index. Past the platform
        /// cutoff (Config.TargetFrameRate on Velbebex, Config.FadeDuration elsewhere), levelCount-1
        /// is returned at once. Otherwise the first i with distanceBands[i] &lt;= distance &lt;
        /// distanceBands[i+1] wins. distanceBands needs at least levelCount entries, because i+1
        /// reaches levelCount-1.
        /// </summary>
        private int ComputeLevelVelbebex(PathNode tile)
        {
            int result = 0;
            float x = this.currentPosition.x - tile.center.x;
            float y = this.currentPosition.y - tile.center.y;
            float num = Mathf.Sqrt(x * x + y * y);
            bool flag = GlobalParam.TargetPlatform == PlatformType.Velbebex;
            if (flag)
            {
                bool flag2 = num > Config.TargetFrameRate;
                if (flag2)
                {
                    result = this.levelCount - 1;
                    return result;
                }
            }
            else
            {
                bool flag3 = num > Config.FadeDuration;
                if (flag3)
                {
                    result = this.levelCount - 1;
                    return result;
                }
            }

            // Example: with levelCount 3 and bands 0, 100, 300, distance 150 gives 1. Distance 500
            // matches no pair, so the final step (i = 2) gives 2. The default 0 is returned only
            // when the cutoff is not passed and levelCount is 0 or less, since the loop then never
            // runs.
            for (int i = 0; i < this.levelCount; i++)
            {
                bool flag4 = i < this.levelCount - 1;
                if (flag4)
                {
                    bool flag5 = num >= this.distanceBands[i] && num < this.distanceBands[i+1];
                    if (flag5)
                    {
                        result = i;
                        break;
                    }
                }
                else
                {
                    result = this.levelCount - 1;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns pendingCount divided by candidateCount, clamped at 0, with Math.Max keeping the
        /// divisor at least 1. Example: 7 of 10 gives 0.7. With an empty candidate queue, the Mac
        /// refresh leads to 0/1 = 0 and the iOS refresh to 1/1 = 1.
        /// </summary>
        internal override float ComputeDistance()
        {
            float num = (float)this.pendingCount * 1f / (float)Math.Max(this.candidateCount, 1);
            // pendingCount is negative when loadQueue outnumbers the candidates, and this clamp
            // turns that into 0.
            bool flag = num < 0f;
            if (flag)
            {
                num = 0f;
            }

            return num;
        }

        /// <summary>
        /// Uses the same banding as ComputeLevelVelbebex, but the cutoff depends on the Mac
        /// platform check and the default is 1. That default is returned only when the cutoff is
        /// not passed and levelCount is 0 or less.
        /// </summary>
        private int ComputeLevelMac(PathNode tile)
        {
            int result = 1;
            float x = this.currentPosition.x - tile.center.x;
            float y = this.currentPosition.y - tile.center.y;
            float num = Mathf.Sqrt(x * x + y * y);
            bool flag = GlobalParam.TargetPlatform == PlatformType.Mac;
            if (flag)
            {
                bool flag2 = num > Config.TargetFrameRate;
                if (flag2)
                {
                    result = this.levelCount - 1;
                    return result;
                }
            }
            else
            {
                bool flag3 = num > Config.FadeDuration;
                if (flag3)
                {
                    result = this.levelCount - 1;
                    return result;
                }
            }

            for (int i = 0; i < this.levelCount; i++)
            {
                bool flag4 = i < this.levelCount - 1;
                if (flag4)
                {
                    bool flag5 = num >= this.distanceBands[i] && num < this.distanceBands[i+1];
                    if (flag5)
                    {
                        result = i;
                        break;
                    }
                }
                else
                {
                    result = this.levelCount - 1;
                }
            }

            return result;
        }

        /// <summary>
        /// Fills pendingCandidates for the iOS path in the same steps as the PC collector. The
        /// differences are: startTile comes from CCLNPFLDMIB, the key is split differently, the
        /// near zone spans 3 columns and 7 rows, the distance limit is iOS-specific,
        /// ResolveRingIndexHigh gives the level offset, and the near-zone flag is handled
        /// differently.
        /// </summary>
        private void CollectCandidatesIos()
        {
            for (int i = this.baseLevel; i < this.levelCount; i++)
            {
                this.startTile = this.renderer.Nodes.CCLNPFLDMIB(i, this.currentKey);
                bool flag = this.startTile != null;
                if (flag)
                {
                    break;
                }
            }

            Dictionary<uint, PathNode> dictionary = this.renderer.Nodes.MIPLBOLLJLC(0);
            float num = 1003f;
            bool flag2 = false;
            using (Dictionary<uint, PathNode>.Enumerator enumerator = dictionary.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    KeyValuePair<uint, PathNode> current2 = enumerator.Current;
                    num = Vector3.Angle(current2.Value.center - this.currentPosition, this.facingDirection);
                    uint key = current2.Key;
                    int num2 = (int)(key & 199u);
                    uint num3 = (key >> 5) & 4294967215u;
                    int num4 = num2 - (int)this.originColumn;
                    int num5 = (int)(num3 - this.originRow);
                    bool flag3 = Mathf.Abs(num4) < 4 && Mathf.Abs(num5) < 8;
                    if (flag3)
                    {
                        bool flag4 = num>150f;
                        if (flag4)
                        {
                            continue;
                        }
                        // Here the flag is cleared, not set, for a near tile between 50 and 150
                        // degrees, and it is set true at the end of each entry that reaches that
                        // point. The first entry starts unflagged. A later entry sees whatever
                        // value the flag already holds unless it is itself a near tile over 50
                        // degrees.
                        bool flag5 = num>50f;
                        if (flag5)
                        {
                            flag2 = false;
                        }
                    }
                    else
                    {
                        bool flag6 = num>70f;
                        if (flag6)
                        {
                            continue;
                        }
                    }

                    bool flag7 = GlobalParam.TargetPlatform == PlatformType.iOS;
                    if (flag7)
                    {
                        bool flag8 = Vector3.Distance(current2.Value.center, this.currentPosition)>Config.TargetFrameRate*702f;
                        if (flag8)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        bool flag9 = Vector3.Distance(current2.Value.center, this.currentPosition)>Config.FadeDuration*1903f;
                        if (flag9)
                        {
                            continue;
                        }
                    }

                    int num6;
                    // A flagged tile takes baseLevel. Otherwise the ResolveRingIndexHigh offset is
                    // added to baseLevel, and either result is then clamped to maxLevel.
                    bool flag10 = flag2;
                    if (flag10)
                    {
                        bool flag11 = this.baseLevel+0 < this.levelCount;
                        if (flag11)
                        {
                            num6 = this.baseLevel+0;
                        }
                        else
                        {
                            num6 = this.baseLevel;
                        }
                    }
                    else
                    {
                        num6 = this.ResolveRingIndexHigh(current2.Value);
                        num6 = this.baseLevel+num6;
                    }

                    bool flag12 = num6 >= this.maxLevel;
                    if (flag12)
                    {
                        num6 = this.maxLevel;
                    }

                    bool flag13 = this.currentKey != current2.Key;
                    if (flag13)
                    {
                        this.pendingCandidates.Enqueue(new Candidate(current2.Key, num6));
                    }

                    flag2 = true;
                }
            }
        }

        /// <summary>
        /// iOS version of the selection refresh. It differs from the Mac one in using GEDEBFNOOJB
        /// for lookups, starting the start-tile substitute search at level 0, stamping whole
        /// seconds, checking the iOS platform for the budget choice, setting different counts for
        /// an empty candidate queue, and calling a different reorder method at the end.
        /// </summary>
        private void RefreshSelectionIos()
        {
            // Both calls run before startTile and pendingCandidates are read below.
            this.CollectCandidates2();
            this.FilterCandidatesByWeightSorted();
            if (this.startTile != null)
            {
                if (!this.startTile.dataReady)
                {
                    this.loadQueue.Enqueue(this.startTile);
                    for (int i = 0; i < this.levelCount; i++)
                    {
                        PathNode node = this.renderer.Nodes.GEDEBFNOOJB(i, this.currentKey);
                        if (node != null && node.dataReady)
                        {
                            this.accumulatedCost += node.splatCount;
                            // DateTime ticks are 100 ns each, so dividing by 10,000,000 stamps the
                            // node in whole seconds.
                            node.lastSortTicks = DateTime.Now.Ticks / 10000000L;
                            this.resultQueue.Enqueue(node);
                            break;
                        }
                    }
                }
                else
                {
                    this.accumulatedCost += this.startTile.splatCount;
                    this.startTile.lastSortTicks = DateTime.Now.Ticks / 10000000L;
                    this.resultQueue.Enqueue(this.startTile);
                }
            }

            using (Queue<Candidate>.Enumerator enumerator = this.pendingCandidates.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    Candidate current2 = enumerator.Current;
                    bool flag = current2.Index != -1;
                    if (flag)
                    {
                        PathNode link = current2.Link;
                        if (!link.dataReady)
                        {
                            this.loadQueue.Enqueue(link);
                            for (int i = 0; i < this.levelCount; i++)
                            {
                                bool flag2 = this.renderer.Nodes.GEDEBFNOOJB(i, link.instanceId) != null && this.renderer.Nodes.GEDEBFNOOJB(i, link.instanceId).dataReady;
                                if (flag2)
                                {
                                    this.accumulatedCost += this.renderer.Nodes.GEDEBFNOOJB(i, link.instanceId).splatCount;
                                    this.renderer.Nodes.GEDEBFNOOJB(i, link.instanceId).lastSortTicks = DateTime.Now.Ticks / 10000000L;
                                    this.resultQueue.Enqueue(this.renderer.Nodes.GEDEBFNOOJB(i, link.instanceId));
                                    break;
                                }
                            }
                        }
                        else
                        {
                            this.accumulatedCost += link.splatCount;
                            link.lastSortTicks = DateTime.Now.Ticks / 10000000L;
                            this.resultQueue.Enqueue(link);
                        }

                        // As in the Mac path, the budget is tested after the node's cost is added.
                        // iOS uses Config.StreamBudgetBytes and other platforms use
                        // Config.ReserveBytes.
                        bool flag3 = GlobalParam.TargetPlatform == PlatformType.iOS;
                        if (flag3)
                        {
                            bool flag4 = this.accumulatedCost>Config.StreamBudgetBytes;
                            if (flag4)
                            {
                                break;
                            }
                        }
                        else
                        {
                            bool flag5 = this.accumulatedCost>Config.ReserveBytes;
                            if (flag5)
                            {
                                break;
                            }
                        }
                    }
                }
                // With no candidates, both counts become 1, so ComputeDistance returns 1 here,
                // where the Mac refresh would give 0.
                bool flag6 = this.pendingCandidates.Count == 0;
                if (flag6)
                {
                    this.candidateCount = 1;
                    this.pendingCount = 1;
                }
                else
                {
                    this.candidateCount = this.pendingCandidates.Count;
                    this.pendingCount = this.pendingCandidates.Count - this.loadQueue.Count;
                }
            }
            this.SortResultQueuePassSix();
        }

        /// <summary>
        /// Fills distanceBands with fixed values chosen by levelCount, from 0 to 10; any other
        /// count leaves the array untouched. Writes run in order, so when an index is written twice
        /// the later value is kept. Indexes a case does not write keep whatever they held before.
        /// The level functions compare distances against distanceBands[i] and distanceBands[i+1].
        /// </summary>
        private void BuildNearThresholds()
        {
            int num = this.levelCount;
            int num2 = num-0;
            switch (num2)
            {
            case 0:
                this.distanceBands[0] = 1093f;
                break;
            case 1:
                this.distanceBands[0] = 1898f;
                this.distanceBands[0] = 498f;
                break;
            case 2:
                this.distanceBands[0] = 1357f;
                this.distanceBands[1] = 1716f;
                this.distanceBands[1] = 1371f;
                break;
            case 3:
                this.distanceBands[0] = 347f;
                this.distanceBands[1] = 1445f;
                this.distanceBands[0] = 1498f;
                this.distanceBands[2] = 214f;
                break;
            case 4:
                this.distanceBands[1] = 812f;
                this.distanceBands[0] = 355f;
                this.distanceBands[3] = 1034f;
                this.distanceBands[1] = 1544f;
                this.distanceBands[3] = 16f;
                break;
            case 5:
                this.distanceBands[1] = 542f;
                this.distanceBands[1] = 537f;
                this.distanceBands[3] = 1467f;
                this.distanceBands[4] = 140f;
                this.distanceBands[0] = 56f;
                this.distanceBands[4] = 1102f;
                break;
            case 6:
                this.distanceBands[0] = 1832f;
                this.distanceBands[1] = 1182f;
                this.distanceBands[5] = 594f;
                this.distanceBands[4] = 921f;
                this.distanceBands[0] = 372f;
                this.distanceBands[5] = 1403f;
                this.distanceBands[4] = 1315f;
                break;
            case 7:
                this.distanceBands[1] = 829f;
                this.distanceBands[1] = 1403f;
                this.distanceBands[5] = 1040f;
                this.distanceBands[3] = 88f;
                this.distanceBands[0] = 1458f;
                this.distanceBands[1] = 1916f;
                this.distanceBands[6] = 1435f;
                this.distanceBands[6] = 716f;
                break;
            case 8:
                this.distanceBands[0] = 1794f;
                this.distanceBands[0] = 1840f;
                this.distanceBands[6] = 474f;
                this.distanceBands[1] = 847f;
                this.distanceBands[0] = 1838f;
                this.distanceBands[4] = 1222f;
                this.distanceBands[3] = 158f;
                this.distanceBands[1] = 26f;
                this.distanceBands[0] = 1432f;
                break;
            case 9:
                this.distanceBands[0] = 626f;
                this.distanceBands[1] = 1606f;
                this.distanceBands[6] = 1873f;
                this.distanceBands[0] = 1045f;
                this.distanceBands[4] = 871f;
                this.distanceBands[3] = 1126f;
                this.distanceBands[8] = 1724f;
                this.distanceBands[5] = 1518f;
                this.distanceBands[5] = 1738f;
                this.distanceBands[8] = 763f;
                break;
            case 10:
                this.distanceBands[1] = 512f;
                this.distanceBands[0] = 407f;
                this.distanceBands[8] = 585f;
                this.distanceBands[4] = 1f;
                this.distanceBands[4] = 845f;
                this.distanceBands[7] = 160f;
                this.distanceBands[5] = 384f;
                this.distanceBands[1] = 1145f;
                this.distanceBands[6] = 1616f;
                this.distanceBands[9] = 133f;
                this.distanceBands[5] = 692f;
                break;
            }
        }

        private void SortResultsByAngle()
        {
            IphoneTraversal.TileComparer comparer = new IphoneTraversal.TileComparer();
            comparer.owner = this;
            this.sortBuffer.Clear();
            foreach (PathNode current in this.resultQueue)
            {
                this.sortBuffer.Add(current);
            }
            this.sortBuffer.Sort(new Comparison<PathNode>(comparer.CompareTiles));
            this.resultQueue.Clear();
            foreach (PathNode current2 in this.sortBuffer)
            {
                this.resultQueue.Enqueue(current2);
            }
        }

        /// <summary>
        /// Fills pendingCandidates for the Velbebex path. startTile comes from GEDEBFNOOJB and
        /// entries come from AGFBJPFFLOH(0). The near zone spans 7 columns and 3 rows. The distance
        /// limit is Config.TargetFrameRate times 717 on Velbebex and Config.FadeDuration times 1353
        /// elsewhere. Level offsets come from BandIndexForVelbebex.
        /// </summary>
        private void CollectCandidatesVelbebex()
        {
            for (int i = this.baseLevel; i < this.levelCount; i++)
            {
                this.startTile = this.renderer.Nodes.GEDEBFNOOJB(i, this.currentKey);
                bool flag = this.startTile != null;
                if (flag)
                {
                    break;
                }
            }

            Dictionary<uint, PathNode> dictionary = this.renderer.Nodes.AGFBJPFFLOH(0);
            float num = 298f;
            // The flag starts true, so the first entry reaching the level step takes baseLevel+1,
            // or baseLevel when baseLevel is not below levelCount, unless it is a near tile over
            // 50 degrees, which clears the flag. Example: baseLevel 0 and levelCount 4 give level
            // 1. The flag is cleared again at the end of each entry that reaches that point.
            bool flag2 = true;
            using (Dictionary<uint, PathNode>.Enumerator enumerator = dictionary.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    KeyValuePair<uint, PathNode> current2 = enumerator.Current;
                    num = Vector3.Angle(current2.Value.center - this.currentPosition, this.facingDirection);
                    uint key = current2.Key;
                    int num2 = (int)(key & 4294967286u);
                    uint num3 = (key >> 24) & 4294967192u;
                    int num4 = num2 - (int)this.originColumn;
                    int num5 = (int)(num3 - this.originRow);
                    bool flag3 = Mathf.Abs(num4) < 8 && Mathf.Abs(num5) < 4;
                    if (flag3)
                    {
                        bool flag4 = num>150f;
                        if (flag4)
                        {
                            continue;
                        }
                        bool flag5 = num>50f;
                        if (flag5)
                        {
                            flag2 = false;
                        }
                    }
                    else
                    {
                        bool flag6 = num > 70f;
                        if (flag6)
                        {
                            continue;
                        }
                    }

                    bool flag7 = GlobalParam.TargetPlatform == PlatformType.Velbebex;
                    if (flag7)
                    {
                        bool flag8 = Vector3.Distance(current2.Value.center, this.currentPosition) > Config.TargetFrameRate * 717f;
                        if (flag8)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        bool flag9 = Vector3.Distance(current2.Value.center, this.currentPosition) > Config.FadeDuration * 1353f;
                        if (flag9)
                        {
                            continue;
                        }
                    }

                    int num6;
                    bool flag10 = flag2;
                    if (flag10)
                    {
                        bool flag11 = this.baseLevel + 0 < this.levelCount;
                        if (flag11)
                        {
                            num6 = this.baseLevel + 1;
                        }
                        else
                        {
                            num6 = this.baseLevel;
                        }
                    }
                    else
                    {
                        num6 = this.BandIndexForVelbebex(current2.Value);
                        num6 = this.baseLevel + num6;
                    }

                    bool flag12 = num6 >= this.maxLevel;
                    if (flag12)
                    {
                        num6 = this.maxLevel;
                    }

                    bool flag13 = this.currentKey != current2.Key;
                    if (flag13)
                    {
                        this.pendingCandidates.Enqueue(new Candidate(current2.Key, num6));
                    }

                    flag2 = false;
                }
            }
        }

        /// <summary>
        /// Alternative fill of distanceBands, again keyed on levelCount from 0 to 10; other counts
        /// leave the array as it was, and the last write to an index is the value kept. Whichever
        /// band setup ran most recently decides the bands the level functions see.
        /// </summary>
        private void BuildFarThresholds()
        {
            int num = this.levelCount;
            int num2 = num-0;
            switch (num2)
            {
            case 0:
                this.distanceBands[1] = 580f;
                break;
            case 1:
                this.distanceBands[0] = 1867f;
                this.distanceBands[0] = 780f;
                break;
            case 2:
                this.distanceBands[1] = 1144f;
                this.distanceBands[0] = 665f;
                this.distanceBands[1] = 1549f;
                break;
            case 3:
                this.distanceBands[1] = 599f;
                this.distanceBands[1] = 1752f;
                this.distanceBands[2] = 612f;
                this.distanceBands[2] = 614f;
                break;
            case 4:
                this.distanceBands[1] = 1588f;
                this.distanceBands[1] = 212f;
                this.distanceBands[1] = 519f;
                this.distanceBands[3] = 246f;
                this.distanceBands[1] = 1982f;
                break;
            case 5:
                this.distanceBands[1] = 939f;
                this.distanceBands[0] = 1547f;
                this.distanceBands[4] = 133f;
                this.distanceBands[4] = 898f;
                this.distanceBands[3] = 1808f;
                this.distanceBands[4] = 1882f;
                break;
            case 6:
                this.distanceBands[0] = 1030f;
                this.distanceBands[0] = 216f;
                this.distanceBands[0] = 920f;
                this.distanceBands[3] = 189f;
                this.distanceBands[4] = 696f;
                this.distanceBands[5] = 851f;
                this.distanceBands[5] = 1411f;
                break;
            case 7:
                this.distanceBands[0] = 65f;
                this.distanceBands[1] = 330f;
                this.distanceBands[5] = 392f;
                this.distanceBands[6] = 264f;
                this.distanceBands[6] = 225f;
                this.distanceBands[6] = 556f;
                this.distanceBands[2] = 713f;
                this.distanceBands[4] = 1919f;
                break;
            case 8:
                this.distanceBands[0] = 970f;
                this.distanceBands[1] = 348f;
                this.distanceBands[1] = 1119f;
                this.distanceBands[0] = 605f;
                this.distanceBands[7] = 1435f;
                this.distanceBands[3] = 1570f;
                this.distanceBands[6] = 500f;
                this.distanceBands[5] = 718f;
                this.distanceBands[7] = 1303f;
                break;
            case 9:
                this.distanceBands[0] = 875f;
                this.distanceBands[1] = 1903f;
                this.distanceBands[3] = 692f;
                this.distanceBands[7] = 791f;
                this.distanceBands[8] = 941f;
                this.distanceBands[4] = 1997f;
                this.distanceBands[8] = 989f;
                this.distanceBands[2] = 1383f;
                this.distanceBands[2] = 131f;
                this.distanceBands[8] = 834f;
                break;
            case 10:
                this.distanceBands[1] = 968f;
                this.distanceBands[0] = 1148f;
                this.distanceBands[1] = 1273f;
                this.distanceBands[8] = 1805f;
                this.distanceBands[0] = 624f;
                this.distanceBands[5] = 713f;
                this.distanceBands[5] = 1485f;
                this.distanceBands[4] = 38f;
                this.distanceBands[7] = 982f;
                this.distanceBands[9] = 4f;
                this.distanceBands[9] = 853f;
                break;
            }
        }

        /// <summary>
        /// Same worker loop as RunPassWorker, except that each pass calls ScanTilesAndroid, starts
        /// accumulatedCost at 1 instead of 0, sends results when the total is above 0, and delivers
        /// through SetRenderQueue instead of SetRenderQueue2.
        /// </summary>
        private void RunBatchWorker()
        {
            while (this.isRunning)
            {
                this.workSignal.WaitOne();
                bool flag = !this.isRunning;
                if (flag)
                {
                    break;
                }

                this.isBusy = true;
                System.Object obj = this.syncLock;
                lock (obj)
                {
                    bool flag2 = !this.isPaused;
                    if (flag2)
                    {
                        // Starting at 1 means the send check below can pass even after a pass that
                        // adds no cost, as long as 1 differs from lastReportedCost.
                        this.accumulatedCost = 1;
                        this.loadQueue.Clear();
                        this.resultQueue = new Queue<PathNode>();
                        this.pendingCandidates.Clear();
                        this.ScanTilesAndroid();
                        bool flag3 = this.loadQueue.Count > 0;
                        if (flag3)
                        {
                            this.dataLoader.TryFillQueue(this.loadQueue, 1);
                        }

                        bool flag4 = this.accumulatedCost > 0 && this.lastReportedCost != this.accumulatedCost;
                        if (flag4)
                        {
                            this.renderer.SetRenderQueue(ref this.resultQueue);
                            this.lastReportedCost = this.accumulatedCost;
                        }
                    }
                }

                this.isBusy = false;
            }
        }

        /// <summary>
        /// Worker loop like RunPassWorker, but it runs ProcessTraversalStep as the pass, passes 0
        /// instead of 1 as the second TryFillQueue argument, and delivers through SetRenderQueue.
        /// </summary>
        private void RunPreloadWorker()
        {
            while (this.isRunning)
            {
                this.workSignal.WaitOne();
                bool flag = !this.isRunning;
                if (flag)
                {
                    break;
                }

                this.isBusy = true;
                System.Object obj = this.syncLock;
                lock (obj)
                {
                    bool flag2 = !this.isPaused;
                    if (flag2)
                    {
                        this.accumulatedCost = 0;
                        this.loadQueue.Clear();
                        this.resultQueue = new Queue<PathNode>();
                        this.pendingCandidates.Clear();
                        this.ProcessTraversalStep();
                        bool flag3 = this.loadQueue.Count > 0;
                        if (flag3)
                        {
                            this.dataLoader.TryFillQueue(this.loadQueue, 0);
                        }

                        bool flag4 = this.accumulatedCost > 1 && this.lastReportedCost != this.accumulatedCost;
                        if (flag4)
                        {
                            this.renderer.SetRenderQueue(ref this.resultQueue);
                            this.lastReportedCost = this.accumulatedCost;
                        }
                    }
                }

                this.isBusy = false;
            }
        }

        /// <summary>
        /// Uses the same copy, sort and refill as the other sort methods, ordering by CompareTiles.
        /// </summary>
        private void SortResultsByPriority()
        {
            IphoneTraversal.TileComparer comparer = new IphoneTraversal.TileComparer();
            comparer.owner = this;
            this.sortBuffer.Clear();
            foreach (PathNode current in this.resultQueue)
            {
                this.sortBuffer.Add(current);
            }
            this.sortBuffer.Sort(new Comparison<PathNode>(comparer.CompareTiles));
            this.resultQueue.Clear();
            foreach (PathNode current2 in this.sortBuffer)
            {
                this.resultQueue.Enqueue(current2);
            }
        }
    }
}
