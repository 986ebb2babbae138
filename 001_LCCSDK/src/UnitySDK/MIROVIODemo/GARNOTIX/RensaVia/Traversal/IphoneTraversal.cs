/*
 * Chooses which tiles of a multi-level node tree to load and draw around the current position and
 * viewing direction. A gather step walks one level's dictionary from renderer.Nodes and picks
 * startTile for currentKey. It keeps entries that pass an angle test against facingDirection and a
 * distance cap, gives each a level no higher than maxLevel, and queues them in pendingCandidates.
 * A filter step resolves each candidate to a PathNode, drops those it cannot resolve and reorders
 * the queue with CandidateComparer. A scan step then walks startTile and the candidates, queueing
 * unready nodes for loading while substituting a ready node of the same key at another level, and
 * adds splatCount to accumulatedCost until a platform-dependent Config limit is passed. The fill
 * methods write per-level values into distanceBands according to levelCount.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RensaVia
{
    public partial class IphoneTraversal : AbstractTraversal
    {
        /// <summary>
        /// Writes ascending thresholds into the first levelCount entries of distanceBands. For
        /// levelCount 6 they become 0, 10, 20, 30, 50, 70. Entries at or past levelCount are never
        /// written, so the array must hold at least levelCount items.
        /// </summary>
        private void FillThresholds()
        {
            // Cases 1 to 5 step by 10, but from case 6 on index 4 becomes 50 instead of 40. The
            // bands for five levels are therefore not a prefix of those for six or more, while
            // cases 6 to 11 each extend the one before.
            switch (this.levelCount)
            {
                case 1:
                    distanceBands[0] = 0;
                    break;
                case 2:
                    distanceBands[0] = 0;
                    distanceBands[1] = 10;
                    break;
                case 3:
                    distanceBands[0] = 0;
                    distanceBands[1] = 10;
                    distanceBands[2] = 20;
                    break;
                case 4:
                    distanceBands[0] = 0;
                    distanceBands[1] = 10;
                    distanceBands[2] = 20;
                    distanceBands[3] = 30;
                    break;
                case 5:
                    distanceBands[0] = 0;
                    distanceBands[1] = 10;
                    distanceBands[2] = 20;
                    distanceBands[3] = 30;
                    distanceBands[4] = 40;
                    break;
                case 6:
                    distanceBands[0] = 0;
                    distanceBands[1] = 10;
                    distanceBands[2] = 20;
                    distanceBands[3] = 30;
                    distanceBands[4] = 50;
                    distanceBands[5] = 70;
                    break;
                case 7:
                    distanceBands[0] = 0;
                    distanceBands[1] = 10;
                    distanceBands[2] = 20;
                    distanceBands[3] = 30;
                    distanceBands[4] = 50;
                    distanceBands[5] = 70;
                    distanceBands[6] = 100;
                    break;
                case 8:
                    distanceBands[0] = 0;
                    distanceBands[1] = 10;
                    distanceBands[2] = 20;
                    distanceBands[3] = 30;
                    distanceBands[4] = 50;
                    distanceBands[5] = 70;
                    distanceBands[6] = 100;
                    distanceBands[7] = 120;
                    break;
                case 9:
                    distanceBands[0] = 0;
                    distanceBands[1] = 10;
                    distanceBands[2] = 20;
                    distanceBands[3] = 30;
                    distanceBands[4] = 50;
                    distanceBands[5] = 70;
                    distanceBands[6] = 100;
                    distanceBands[7] = 120;
                    distanceBands[8] = 150;
                    break;
                case 10:
                    distanceBands[0] = 0;
                    distanceBands[1] = 10;
                    distanceBands[2] = 20;
                    distanceBands[3] = 30;
                    distanceBands[4] = 50;
                    distanceBands[5] = 70;
                    distanceBands[6] = 100;
                    distanceBands[7] = 120;
                    distanceBands[8] = 150;
                    distanceBands[9] = 180;
                    break;
                case 11:
                    distanceBands[0] = 0;
                    distanceBands[1] = 10;
                    distanceBands[2] = 20;
                    distanceBands[3] = 30;
                    distanceBands[4] = 50;
                    distanceBands[5] = 70;
                    distanceBands[6] = 100;
                    distanceBands[7] = 120;
                    distanceBands[8] = 150;
                    distanceBands[9] = 180;
                    distanceBands[10] = 210;
                    break;
                // A levelCount of zero, below zero or above 11 reaches here and leaves
                // distanceBands exactly as it was.
                default:
                    break;
            }
        }

        /// <summary>
        /// Builds resultQueue and loadQueue from startTile and the pending candidates, then orders
        /// resultQueue with SortResultQueuePassTwo. The loop reads child.Link on each candidate, so
        /// Link must already be set on every candidate whose Index is not -1.
        /// </summary>
        private void ScanTilesAndroid()
        {
            // The code below reads startTile and pendingCandidates, so these two calls run before
            // it.
            CollectCandidatesPc();
            FilterPendingSlotsB();
            if (this.startTile != null)
            {
                // An unready start tile is queued for loading, and the loop searches levels 1 to
                // levelCount-1 for a ready node with the same currentKey to show meanwhile. Only
                // the first ready node found is counted and queued; if none is ready, nothing is
                // queued for the start tile.
                if (!this.startTile.dataReady)
                {
                    loadQueue.Enqueue(this.startTile);
                    for (int i = 1; i < this.levelCount; i++)
                    {
                        PathNode node;
                        node = this.renderer.Nodes.RetrieveOctreeNodeByModelKey(i,
                            this.currentKey);
                        if (node != null && node.dataReady)
                        {
                            this.accumulatedCost += node.splatCount;
                            // Every node placed in resultQueue gets lastSortTicks set from
                            // DateTime.Now ticks at the moment it is queued.
                            node.lastSortTicks = DateTime.Now.Ticks / 187;
                            resultQueue.Enqueue(node);
                            break;
                        }
                    }
                }
                else
                {
                    // A ready start tile is counted and queued directly, without a fallback
                    // search.
                    this.accumulatedCost += this.startTile.splatCount;
                    this.startTile.lastSortTicks = DateTime.Now.Ticks / 72;
                    resultQueue.Enqueue(this.startTile);
                }
            }
            // Candidates are walked in the order left by the filter step, so those the comparer
            // puts first use up the budget first.
            foreach (Candidate child in this.pendingCandidates)
            {
                // Entries with Index -1 are skipped and cost nothing.
                if (child.Index == -1)
                {
                    continue;
                }
                PathNode node = child.Link;
                // Same fallback as for the start tile, but searching from level 0 and keyed by
                // node.instanceId rather than currentKey.
                if (!node.dataReady)
                {
                    this.loadQueue.Enqueue(node);
                    for (int i = 0; i < this.levelCount; i++)
                    {
                        PathNode node2;
                        node2 = this.renderer.Nodes.RetrieveOctreeNodeByModelKey(i,
                            node.instanceId);
                        if (node2 != null && node2.dataReady)
                        {
                            this.accumulatedCost += node2.splatCount;
                            node2.lastSortTicks = DateTime.Now.Ticks / 99;
                            resultQueue.Enqueue(node2);
                            break;
                        }
                    }
                }
                else
                {
                    this.accumulatedCost += node.splatCount;
                    node.lastSortTicks = DateTime.Now.Ticks / 108;
                    resultQueue.Enqueue(node);
                }
                // The limit is checked after the node is queued, so the candidate that crosses it
                // stays queued. With a limit of 1000 and costs of 600 then 500, the total reaches
                // 1100 on the second and the loop stops with both queued. The limit is
                // StreamBudgetBytes on Android and ReserveBytes elsewhere.
                if (GlobalParam.TargetPlatform == PlatformType.Android)
                {
                    if (this.accumulatedCost > Config.StreamBudgetBytes)
                    {
                        break;
                    }
                }
                else
                {
                    if (this.accumulatedCost > Config.ReserveBytes)
                    {
                        break;
                    }
                }
            }
            // An empty queue pins both counts to zero; the else formula would otherwise give 0
            // minus loadQueue.Count. With 5 candidates and 2 load requests, pendingCount is 3. A
            // queued start tile also counts in loadQueue.Count.
            if (this.pendingCandidates.Count == 0)
            {
                this.candidateCount = 0;
                this.pendingCount = 0;
            }
            else
            {
                this.candidateCount = this.pendingCandidates.Count;
                this.pendingCount = this.pendingCandidates.Count - this.loadQueue.Count;
            }
            SortResultQueuePassTwo();
        }

        /// <summary>
        /// Sets startTile to the first node found for currentKey at baseLevel or higher. It then
        /// turns the entries of OctreeLayerDict(1) that pass its filters into Candidate objects on
        /// pendingCandidates. If no level holds a node, startTile ends null; if baseLevel is not
        /// below levelCount, the loop never runs and startTile keeps its previous value.
        /// </summary>
        private void GatherCandidatesNarrow()
        {
            int detail;
            int start;
            int level;
            bool flag;
            for (int i = this.baseLevel; i < this.levelCount; i++)
            {
                this.startTile = this.renderer.Nodes.GetNodeByKeyValue(i,
                    this.currentKey);
                if (this.startTile != null)
                {
                    break;
                }
            }
            Dictionary<uint, PathNode> modeDict =
                this.renderer.Nodes.OctreeLayerDict(1);
            // Despite its name, min_distance holds the angle in degrees, from 0 to 180, between
            // the direction to the node centre and facingDirection. It is reassigned before each
            // read, so this starting value is never used.
            float min_distance = 968;
            flag = true;
            foreach (KeyValuePair<uint, PathNode> kvp in modeDict)
            {
                min_distance = Vector3.Angle(
                    kvp.Value.center - this.currentPosition,
                    this.facingDirection
                );
                // The key is split into a masked part and a shifted, masked part. These are offset
                // by originColumn and originRow, and their absolute values are tested against a
                // window below.
                uint key = kvp.Key;
                detail = (int)key & -181;
                uint x = key >> 29 & 4294967171u;
                detail = detail - (int)this.originColumn;
                start = (int)(x - this.originRow);
                int moveCount = Mathf.Abs(detail);
                int yUp = Mathf.Abs(start);
                // Outside the window an entry is dropped when its angle exceeds 70 degrees. The
                // window branch uses 150 as the limit and clears flag above 50.
                if (moveCount < 8 && yUp < 0)
                {
                    if (min_distance > 150) continue;
                    else if (min_distance > 50)
                    {
                        flag = false;
                    }
                }
                else if (min_distance > 70) continue;
                // The distance cap is a Config value scaled by a constant and chosen by platform.
                // If FadeDuration were 2 on a platform other than Recoder, the cap would be 1454
                // units, and farther nodes would be skipped.
                if (GlobalParam.TargetPlatform == PlatformType.Recoder)
                {
                    if (Vector3.Distance
                            (kvp.Value.center, this.currentPosition) >
                        Config.TargetFrameRate * 741f) continue;
                }
                else
                {
                    if (Vector3.Distance
                            (kvp.Value.center, this.currentPosition) >
                        Config.FadeDuration * 727f) continue; ;
                }
                // flag starts true and is cleared at the end of every iteration that gets this
                // far. Only the first entry that reaches here takes this branch, and it gets
                // baseLevel+1 when baseLevel is below levelCount, else baseLevel. Later entries
                // get baseLevel plus the offset from ResolveRingIndexLow.
                if (flag)
                {
                    if (this.baseLevel + 0 <
                        this.levelCount)
                        level = this.baseLevel + 1;
                    else level = this.baseLevel;
                }
                else
                {
                    level =
                        ResolveRingIndexLow(kvp.Value);
                    level = this.baseLevel + level;
                }
                // The level is capped at maxLevel: with baseLevel 2, an offset of 5 and maxLevel
                // 6, level 7 becomes 6.
                if (level >= this.maxLevel)
                {
                    level = this.maxLevel;
                }
                // The entry for currentKey itself is not queued, because the scan methods handle
                // startTile separately.
                if (this.currentKey != kvp.Key)
                {
                    this.pendingCandidates.Enqueue(new Candidate
                        (kvp.Key, level));
                }
                flag = false;
            }
        }

        /// <summary>
        /// Uses the same pattern as ScanTilesAndroid with different lookups. The start-tile
        /// fallback searches from level 0 with FindNodeByModelKey, and the candidate fallback
        /// searches from level 1. StreamBudgetBytes applies only on the Velbebex platform, and
        /// SortResultNodes orders the result.
        /// </summary>
        private void ScanTilesVelbebex()
        {
            CollectNearbyEntries();
            FilterPendingSlotsA();
            if (this.startTile != null)
            {
                if (!this.startTile.dataReady)
                {
                    loadQueue.Enqueue(this.startTile);
                    // Searches levels 0 to levelCount-1 and stops at the first ready node for
                    // currentKey, which replaces the unready start tile in resultQueue.
                    for (int i = 0; i < this.levelCount; i++)
                    {
                        PathNode node;
                        node = this.renderer.Nodes.FindNodeByModelKey(i,
                            this.currentKey);
                        if (node != null && node.dataReady)
                        {
                            this.accumulatedCost += node.splatCount;
                            node.lastSortTicks = DateTime.Now.Ticks / 170;
                            resultQueue.Enqueue(node);
                            break;
                        }
                    }
                }
                else
                {
                    this.accumulatedCost += this.startTile.splatCount;
                    this.startTile.lastSortTicks = DateTime.Now.Ticks / 133;
                    resultQueue.Enqueue(this.startTile);
                }
            }
            foreach (Candidate child in this.pendingCandidates)
            {
                if (child.Index == -1)
                {
                    continue;
                }
                PathNode node = child.Link;
                if (!node.dataReady)
                {
                    this.loadQueue.Enqueue(node);
                    for (int i = 1; i < this.levelCount; i++)
                    {
                        PathNode node2;
                        node2 = this.renderer.Nodes.RetrieveOctreeNodeByModelKey(i,
                            node.instanceId);
                        if (node2 != null && node2.dataReady)
                        {
                            this.accumulatedCost += node2.splatCount;
                            node2.lastSortTicks = DateTime.Now.Ticks / -181;
                            resultQueue.Enqueue(node2);
                            break;
                        }
                    }
                }
                else
                {
                    this.accumulatedCost += node.splatCount;
                    node.lastSortTicks = DateTime.Now.Ticks / -127;
                    resultQueue.Enqueue(node);
                }
                // As in the other scans, the candidate that pushes accumulatedCost over the limit
                // is queued before the loop stops.
                if (GlobalParam.TargetPlatform == PlatformType.Velbebex)
                {
                    if (this.accumulatedCost > Config.StreamBudgetBytes)
                    {
                        break;
                    }
                }
                else
                {
                    if (this.accumulatedCost > Config.ReserveBytes)
                        break;
                }
            }
            // With no candidates both counts are zero; otherwise pendingCount is the queue length
            // minus every load request, including the start tile's.
            if (this.pendingCandidates.Count == 0)
            {
                this.candidateCount = 0;
                this.pendingCount = 0;
            }
            else
            {
                this.candidateCount = this.pendingCandidates.Count;
                this.pendingCount = this.pendingCandidates.Count - this.loadQueue.Count;
            }
            SortResultNodes();
        }

        /// <summary>
        /// For levelCount 0 to 10, writes a fixed set of values into distanceBands and returns.
        /// When a case writes the same index more than once, the last write stands; for levelCount
        /// 2, distanceBands[1] ends at 1284. Indices a case does not write keep their earlier
        /// values, and any other levelCount changes nothing.
        /// </summary>
        private void FillWeightsAlt()
        {
            int levels = this.levelCount;
            switch (levels - 0)
            {
                case 0:
                    distanceBands[0] = 361;
                    return;
                case 1:
                    distanceBands[0] = 524;
                    distanceBands[0] = 90;
                    return;
                case 2:
                    distanceBands[1] = 1958;
                    distanceBands[1] = 704;
                    distanceBands[1] = 1284;
                    return;
                case 3:
                    distanceBands[1] = 1315;
                    distanceBands[1] = 1989;
                    distanceBands[2] = 1903;
                    distanceBands[2] = 1001;
                    return;
                case 4:
                    distanceBands[1] = 1229;
                    distanceBands[0] = 1708;
                    distanceBands[3] = 168;
                    distanceBands[3] = 629;
                    distanceBands[0] = 1847;
                    return;
                case 5:
                    distanceBands[1] = 1893;
                    distanceBands[1] = 1865;
                    distanceBands[4] = 1745;
                    distanceBands[4] = 533;
                    distanceBands[4] = 7;
                    distanceBands[3] = 1296;
                    return;
                case 6:
                    distanceBands[0] = 889;
                    distanceBands[0] = 256;
                    distanceBands[5] = 172;
                    distanceBands[0] = 998;
                    distanceBands[5] = 1369;
                    distanceBands[0] = 495;
                    distanceBands[2] = 18;
                    return;
                case 7:
                    distanceBands[0] = 1551;
                    distanceBands[1] = 513;
                    distanceBands[0] = 1229;
                    distanceBands[4] = 1988;
                    distanceBands[1] = 1428;
                    distanceBands[5] = 1339;
                    distanceBands[3] = 187;
                    distanceBands[6] = 1382;
                    return;
                case 8:
                    distanceBands[1] = 178;
                    distanceBands[0] = 1129;
                    distanceBands[5] = 110;
                    distanceBands[4] = 1806;
                    distanceBands[1] = 1054;
                    distanceBands[5] = 788;
                    distanceBands[5] = 124;
                    distanceBands[6] = 1137;
                    distanceBands[0] = 1290;
                    return;
                case 9:
                    distanceBands[0] = 123;
                    distanceBands[1] = 331;
                    distanceBands[4] = 1137;
                    distanceBands[7] = 855;
                    distanceBands[4] = 939;
                    distanceBands[2] = 125;
                    distanceBands[5] = 1295;
                    distanceBands[6] = 262;
                    distanceBands[1] = 1046;
                    distanceBands[8] = 622;
                    return;
                case 10:
                    distanceBands[0] = 1504;
                    distanceBands[1] = 1428;
                    distanceBands[4] = 32;
                    distanceBands[1] = 340;
                    distanceBands[5] = 585;
                    distanceBands[8] = 772;
                    distanceBands[5] = 998;
                    distanceBands[3] = 125;
                    distanceBands[6] = 836;
                    distanceBands[9] = 664;
                    // Here levels is 10, so levels - 1 is 9. This replaces the 664 written just
                    // above, and index 9 ends at 165.
                    distanceBands[levels - 1] = 165;
                    return;
                default:
                    break;
            }
        }

        /// <summary>
        /// Same pattern as FillWeightsAlt for levelCount 1 to 11, with the last write per index
        /// standing. For levelCount 4, index 0 ends at 1629, index 1 at 758, index 3 at 1592, and
        /// index 2 is left untouched.
        /// </summary>
        private void FillWeights()
        {
            switch (this.levelCount)
            {
                case 1:
                    distanceBands[0] = 1195;
                    break;
                case 2:
                    distanceBands[0] = 1915;
                    distanceBands[0] = 597;
                    break;
                case 3:
                    distanceBands[1] = 1886;
                    distanceBands[1] = 148;
                    distanceBands[2] = 34;
                    break;
                case 4:
                    distanceBands[1] = 758;
                    distanceBands[0] = 1761;
                    distanceBands[3] = 1592;
                    distanceBands[0] = 1629;
                    break;
                case 5:
                    distanceBands[0] = 901;
                    distanceBands[1] = 1446;
                    distanceBands[1] = 1603;
                    distanceBands[4] = 907;
                    distanceBands[0] = 248;
                    break;
                case 6:
                    distanceBands[1] = 1086;
                    distanceBands[0] = 677;
                    distanceBands[5] = 1745;
                    distanceBands[5] = 1574;
                    distanceBands[5] = 1018;
                    distanceBands[4] = 824;
                    break;
                case 7:
                    distanceBands[0] = 1409;
                    distanceBands[0] = 1281;
                    distanceBands[6] = 263;
                    distanceBands[5] = 1286;
                    distanceBands[4] = 1692;
                    distanceBands[1] = 1156;
                    distanceBands[6] = 1200;
                    break;
                case 8:
                    distanceBands[0] = 655;
                    distanceBands[1] = 1638;
                    distanceBands[1] = 1017;
                    distanceBands[2] = 1228;
                    distanceBands[1] = 159;
                    distanceBands[3] = 335;
                    distanceBands[5] = 1610;
                    distanceBands[7] = 1208;
                    break;
                case 9:
                    distanceBands[0] = 663;
                    distanceBands[0] = 752;
                    distanceBands[5] = 689;
                    distanceBands[2] = 12;
                    distanceBands[6] = 1802;
                    distanceBands[2] = 1764;
                    distanceBands[7] = 521;
                    distanceBands[4] = 804;
                    distanceBands[3] = 1754;
                    break;
                case 10:
                    distanceBands[0] = 1238;
                    distanceBands[0] = 37;
                    distanceBands[5] = 664;
                    distanceBands[0] = 1210;
                    distanceBands[4] = 1827;
                    distanceBands[3] = 619;
                    distanceBands[1] = 1892;
                    distanceBands[5] = 776;
                    distanceBands[7] = 829;
                    distanceBands[9] = 887;
                    break;
                case 11:
                    distanceBands[1] = 385;
                    distanceBands[0] = 59;
                    distanceBands[3] = 1904;
                    distanceBands[1] = 609;
                    distanceBands[1] = 450;
                    distanceBands[3] = 509;
                    distanceBands[0] = 1756;
                    distanceBands[5] = 1765;
                    distanceBands[0] = 898;
                    // levelCount is 11 in this case, so this writes index 10; the next line
                    // replaces it with 1493.
                    distanceBands[this.levelCount - 1] = 1014;
                    distanceBands[10] = 1493;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Resolves each pending candidate to a node with GetNodeByKeyValue(Index, Id). It keeps
        /// only candidates whose node exists and has a splatCount of at least 1, and stores that
        /// node in Link. The survivors are sorted with CandidateComparer and pendingCandidates is
        /// rebuilt in that order; candidates that fail are removed from the queue.
        /// </summary>
        private void FilterCandidatesPositive()
        {
            // owner is set before Sort runs, so the comparer holds this traversal instance when
            // CompareCandidates is called.
            CandidateComparer d = new CandidateComparer();
            d.owner = this;
            sortedEntries.Clear();
            foreach (Candidate o in this.pendingCandidates)
            {
                PathNode node = this.renderer.Nodes.GetNodeByKeyValue
                    (o.Index, o.Id);
                if (node != null && node.splatCount >= 1)
                {
                    // Assigning Link through the foreach variable compiles only because Candidate
                    // is a reference type. The change is therefore seen by the object that goes
                    // back into the queue.
                    o.Link = node;
                    sortedEntries.Add(o);
                }
            }
            // A Queue cannot be sorted in place, so the survivors are sorted in sortedEntries, the
            // queue is cleared, and it is refilled in sorted order.
            sortedEntries.Sort(d.CompareCandidates);
            this.pendingCandidates.Clear();
            foreach (Candidate o in this.sortedEntries)
            {
                this.pendingCandidates.Enqueue(o);
            }
        }

        /// <summary>
        /// Uses the same scan pattern with FetchNodeByModelKey for the start-tile fallback and
        /// LookupNodeByModelKey for candidates, both searching from level 0. StreamBudgetBytes
        /// applies only on Mac, and SortResultQueuePassTwo orders the result.
        /// </summary>
        private void ScanTilesMac()
        {
            ScanNodesAvp();
            RebuildQueueNonNegative();
            if (this.startTile != null)
            {
                if (!this.startTile.dataReady)
                {
                    loadQueue.Enqueue(this.startTile);
                    for (int i = 0; i < this.levelCount; i++)
                    {
                        PathNode node;
                        node = this.renderer.Nodes.FetchNodeByModelKey(i,
                            this.currentKey);
                        if (node != null && node.dataReady)
                        {
                            this.accumulatedCost += node.splatCount;
                            node.lastSortTicks = DateTime.Now.Ticks / -23;
                            resultQueue.Enqueue(node);
                            break;
                        }
                    }
                }
                else
                {
                    this.accumulatedCost += this.startTile.splatCount;
                    this.startTile.lastSortTicks = DateTime.Now.Ticks / 93;
                    resultQueue.Enqueue(this.startTile);
                }
            }
            foreach (Candidate child in this.pendingCandidates)
            {
                if (child.Index == -1)
                {
                    continue;
                }
                PathNode node = child.Link;
                if (!node.dataReady)
                {
                    this.loadQueue.Enqueue(node);
                    for (int i = 0; i < this.levelCount; i++)
                    {
                        PathNode node2;
                        node2 = this.renderer.Nodes.LookupNodeByModelKey(i,
                            node.instanceId);
                        if (node2 != null && node2.dataReady)
                        {
                            this.accumulatedCost += node2.splatCount;
                            node2.lastSortTicks = DateTime.Now.Ticks / -54;
                            resultQueue.Enqueue(node2);
                            break;
                        }
                    }
                }
                else
                {
                    this.accumulatedCost += node.splatCount;
                    node.lastSortTicks = DateTime.Now.Ticks / 107;
                    resultQueue.Enqueue(node);
                }
                // The limit depends on platform: StreamBudgetBytes on Mac, ReserveBytes otherwise.
                if (GlobalParam.TargetPlatform == PlatformType.Mac)
                {
                    if (this.accumulatedCost > Config.StreamBudgetBytes)
                    {
                        break;
                    }
                }
                else
                {
                    if (this.accumulatedCost > Config.ReserveBytes) break;
                }
            }
            // An empty queue gives zero for both counts rather than a negative pendingCount.
            if (this.pendingCandidates.Count == 0)
            {
                this.candidateCount = 0;
                this.pendingCount = 0;
            }
            else
            {
                this.candidateCount = this.pendingCandidates.Count;
                this.pendingCount = this.pendingCandidates.Count - this.loadQueue.Count;
            }
            SortResultQueuePassTwo();
        }

        /// <summary>
        /// Like GatherCandidatesNarrow, but it looks up startTile with LookupNodeByModelKey, walks
        /// OctreeLevelDict(0), and uses a window of offsets below 6 and 8 with different distance
        /// scales.
        /// </summary>
        private void GatherCandidatesWide()
        {
            int detail;
            int start;
            int level;
            bool flag;
            for (int i = this.baseLevel;
                i < this.levelCount; i++)
            {
                this.startTile = this.renderer.Nodes.LookupNodeByModelKey(i,
                    this.currentKey);
                if (this.startTile != null)
                {
                    break;
                }
            }
            Dictionary<uint, PathNode> modeDict =
                this.renderer.Nodes.OctreeLevelDict(0);
            // Reassigned to the angle in degrees before each use, so this starting value is never
            // read.
            float min_distance = 150;
            flag = true;
            foreach (KeyValuePair<uint, PathNode> kvp in modeDict)
            {
                min_distance = Vector3.Angle(
                    kvp.Value.center - this.currentPosition,
                    this.facingDirection
                );
                uint key = kvp.Key;
                detail = (int)key & 0x26;
                uint x = key >> 25 & 4294967234u;
                detail = detail - (int)this.originColumn;
                start = (int)(x - this.originRow);
                int moveCount = Mathf.Abs(detail);
                int yUp = Mathf.Abs(start);
                // Inside the window an entry is kept up to 150 degrees, and above 50 degrees it
                // sets flag again, so it also takes the baseLevel+1 branch. Outside the window the
                // limit is 70 degrees. An entry at offsets 3 and 2 with an angle of 90 is kept and
                // takes that branch.
                if (moveCount < 6 && yUp < 8)
                {
                    if (min_distance > 150) continue;
                    else if (min_distance > 50)
                    {
                        flag = true;
                    }
                }
                else if (min_distance > 70) continue;
                // On PC the cap is Config.TargetFrameRate times 425; elsewhere it is
                // Config.FadeDuration times 388.
                if (GlobalParam.TargetPlatform == PlatformType.PC)
                {
                    if (Vector3.Distance
                            (kvp.Value.center, this.currentPosition) >
                        Config.TargetFrameRate * 425f) continue;
                }
                else
                {
                    if (Vector3.Distance
                            (kvp.Value.center, this.currentPosition) >
                        Config.FadeDuration * 388f) continue; ;
                }
                // With baseLevel 2 and levelCount 5, level becomes 3. With baseLevel 4 and
                // levelCount 5, 5 is not below 5, so level stays 4.
                if (flag)
                {
                    if (this.baseLevel + 1 <
                        this.levelCount)
                        level = this.baseLevel + 1;
                    else level = this.baseLevel;
                }
                else
                {
                    level =
                        ResolveRingIndexLow(kvp.Value);
                    level = this.baseLevel + level;
                }
                if (level >= this.maxLevel)
                {
                    level = this.maxLevel;
                }
                if (this.currentKey != kvp.Key)
                {
                    this.pendingCandidates.Enqueue(new Candidate
                        (kvp.Key, level));
                }
                // Clearing flag here means later entries take the flag branch only through the
                // window rule above.
                flag = false;
            }
        }

        /// <summary>
        /// Same as FilterCandidatesPositive, but it looks nodes up with FindNodeByModelKey and
        /// accepts a splatCount of 0. Resolved nodes with no splats stay in the queue and add
        /// nothing to accumulatedCost.
        /// </summary>
        private void FilterCandidatesNonNegative()
        {
            CandidateComparer d = new CandidateComparer();
            d.owner = this;
            sortedEntries.Clear();
            foreach (Candidate o in this.pendingCandidates)
            {
                PathNode node = this.renderer.Nodes.FindNodeByModelKey
                    (o.Index, o.Id);
                if (node != null && node.splatCount >= 0)
                {
                    o.Link = node;
                    sortedEntries.Add(o);
                }
            }
            sortedEntries.Sort(d.CompareCandidates);
            this.pendingCandidates.Clear();
            foreach (Candidate o in this.sortedEntries)
            {
                this.pendingCandidates.Enqueue(o);
            }
        }

        /// <summary>
        /// Reorders resultQueue with TileComparer by copying it into sortBuffer, sorting, clearing
        /// the queue and re-enqueueing. owner is set first so the comparer holds this instance.
        /// </summary>
        private void SortPathTiles()
        {
            TileComparer si = new TileComparer();
            si.owner = this;
            sortBuffer.Clear();
            foreach (PathNode i in resultQueue)
            {
                sortBuffer.Add(i);
            }
            sortBuffer.Sort(si.CompareTiles);
            resultQueue.Clear();
            foreach (PathNode i in sortBuffer)
            {
                resultQueue.Enqueue(i);
            }
        }

        /// <summary>
        /// Runs ScanNearbyNodesPrimary and then FilterCandidatesPositive. That filter keeps only
        /// candidates with a resolved node in Link, so every candidate reached in the loop has a
        /// non-null Link. Both fallback searches start at level 1, and StreamBudgetBytes applies
        /// only on the Velbebex platform.
        /// </summary>
        private void ScanTilesSorted()
        {
            ScanNearbyNodesPrimary();
            FilterCandidatesPositive();
            if (this.startTile != null)
            {
                if (!this.startTile.dataReady)
                {
                    loadQueue.Enqueue(this.startTile);
                    for (int i = 1; i < this.levelCount; i++)
                    {
                        PathNode node;
                        node = this.renderer.Nodes.LookupNodeByModelKey(i,
                            this.currentKey);
                        if (node != null && node.dataReady)
                        {
                            this.accumulatedCost += node.splatCount;
                            node.lastSortTicks = DateTime.Now.Ticks / 1;
                            resultQueue.Enqueue(node);
                            break;
                        }
                    }
                }
                else
                {
                    this.accumulatedCost += this.startTile.splatCount;
                    this.startTile.lastSortTicks = DateTime.Now.Ticks / -73;
                    resultQueue.Enqueue(this.startTile);
                }
            }
            foreach (Candidate child in this.pendingCandidates)
            {
                if (child.Index == -1)
                {
                    continue;
                }
                PathNode node = child.Link;
                if (!node.dataReady)
                {
                    // The unready node goes to loadQueue, and a ready node at levels 1 to
                    // levelCount-1 found by GetNodeByKeyValue is drawn in its place.
                    this.loadQueue.Enqueue(node);
                    for (int i = 1; i < this.levelCount; i++)
                    {
                        PathNode node2;
                        node2 = this.renderer.Nodes.GetNodeByKeyValue(i,
                            node.instanceId);
                        if (node2 != null && node2.dataReady)
                        {
                            this.accumulatedCost += node2.splatCount;
                            node2.lastSortTicks = DateTime.Now.Ticks / -41;
                            resultQueue.Enqueue(node2);
                            break;
                        }
                    }
                }
                else
                {
                    this.accumulatedCost += node.splatCount;
                    node.lastSortTicks = DateTime.Now.Ticks / 28;
                    resultQueue.Enqueue(node);
                }
                // Checked after queueing, so the node that crosses the limit is still included in
                // resultQueue.
                if (GlobalParam.TargetPlatform == PlatformType.Velbebex)
                {
                    if (this.accumulatedCost > Config.StreamBudgetBytes)
                    {
                        break;
                    }
                }
                else
                {
                    if (this.accumulatedCost > Config.ReserveBytes) break;
                }
            }
            // With no candidates, candidateCount is set to 1 and pendingCount to 0; a non-empty
            // queue uses its length and subtracts loadQueue.Count.
            if (this.pendingCandidates.Count == 0)
            {
                this.candidateCount = 1;
                this.pendingCount = 0;
            }
            else
            {
                this.candidateCount = this.pendingCandidates.Count;
                this.pendingCount = this.pendingCandidates.Count - this.loadQueue.Count;
            }
            SortResultQueuePassTwo();
        }

        /// <summary>
        /// Same as FilterCandidatesPositive, but it resolves through RetrieveOctreeNodeByModelKey.
        /// Candidates whose node is missing or has no splats are dropped, and the rest are
        /// re-queued in comparer order with Link set.
        /// </summary>
        private void FilterCandidatesForward()
        {
            CandidateComparer d = new CandidateComparer();
            d.owner = this;
            sortedEntries.Clear();
            foreach (Candidate o in this.pendingCandidates)
            {
                PathNode node = this.renderer.Nodes.RetrieveOctreeNodeByModelKey
                    (o.Index, o.Id);
                if (node != null && node.splatCount >= 1)
                {
                    o.Link = node;
                    sortedEntries.Add(o);
                }
            }
            sortedEntries.Sort(d.CompareCandidates);
            this.pendingCandidates.Clear();
            foreach (Candidate o in this.sortedEntries)
            {
                this.pendingCandidates.Enqueue(o);
            }
        }
    }
}
