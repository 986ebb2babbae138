/*
 * Picks which path nodes near currentPosition are queued for processing, and at what level, then
 * fills resultQueue with data-ready nodes until a cost budget is passed. Each scan method walks
 * one layer of renderer.Nodes. It drops entries by view angle against facingDirection, by grid
 * offset from originColumn/originRow and by distance, then enqueues a Candidate carrying baseLevel
 * plus a distance-derived level, capped at maxLevel. The rebuild methods attach each candidate's
 * node as Link, drop the unresolved ones and sort the rest. UpdateTraversal reads those Links, so
 * a rebuild has to run before it. The level methods map planar distance to a level through
 * distanceBands, which the ApplyBandsSet methods fill according to levelCount.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using static RensaVia.Config;
using static RensaVia.GlobalParam;

namespace RensaVia
{
    public partial class IphoneTraversal : AbstractTraversal
    {
        /// <summary>
        /// Fills distanceBands with one fixed set of values chosen by levelCount. Each case writes
        /// only indices below levelCount, so distanceBands must hold at least levelCount entries.
        /// Indices a case does not write keep whatever they held before. When an index is written
        /// more than once, the last write is the value that stays.
        /// </summary>
        private void ApplyBandsSetA()
        {
            // A levelCount outside 1 to 11 matches no case and leaves distanceBands unchanged.
            switch (levelCount)
            {
                case 1:
                    distanceBands[0] = 298;
                    break;
                case 2:
                    distanceBands[0] = 469;
                    distanceBands[1] = 1798;
                    break;
                case 3:
                    // Index 1 is written twice here, so it ends at 1380. Index 2 is not written,
                    // so it keeps its earlier value.
                    distanceBands[0] = 1126;
                    distanceBands[1] = 393;
                    distanceBands[1] = 1380;
                    break;
                case 4:
                    distanceBands[1] = 1642;
                    distanceBands[1] = 754;
                    distanceBands[3] = 900;
                    distanceBands[2] = 687;
                    break;
                case 5:
                    distanceBands[0] = 1934;
                    distanceBands[0] = 1350;
                    distanceBands[3] = 630;
                    distanceBands[0] = 252;
                    distanceBands[4] = 1177;
                    break;
                case 6:
                    distanceBands[1] = 586;
                    distanceBands[0] = 1890;
                    distanceBands[0] = 593;
                    distanceBands[5] = 1085;
                    distanceBands[5] = 462;
                    distanceBands[0] = 694;
                    break;
                case 7:
                    distanceBands[0] = 96;
                    distanceBands[0] = 1792;
                    distanceBands[0] = 738;
                    distanceBands[0] = 1302;
                    distanceBands[6] = 1014;
                    distanceBands[6] = 259;
                    distanceBands[0] = 1755;
                    break;
                case 8:
                    distanceBands[1] = 172;
                    distanceBands[1] = 323;
                    distanceBands[2] = 1762;
                    distanceBands[7] = 865;
                    distanceBands[6] = 576;
                    distanceBands[0] = 485;
                    distanceBands[5] = 919;
                    distanceBands[4] = 292;
                    break;
                case 9:
                    distanceBands[1] = 679;
                    distanceBands[1] = 1651;
                    distanceBands[3] = 78;
                    distanceBands[4] = 1990;
                    distanceBands[5] = 1309;
                    distanceBands[1] = 595;
                    distanceBands[1] = 579;
                    distanceBands[5] = 1244;
                    distanceBands[7] = 353;
                    break;
                case 10:
                    distanceBands[1] = 480;
                    distanceBands[1] = 405;
                    distanceBands[1] = 851;
                    distanceBands[8] = 1249;
                    distanceBands[3] = 1287;
                    distanceBands[1] = 1855;
                    distanceBands[3] = 988;
                    distanceBands[0] = 617;
                    distanceBands[4] = 838;
                    distanceBands[9] = 521;
                    break;
                case 11:
                    distanceBands[1] = 985;
                    distanceBands[0] = 1030;
                    distanceBands[4] = 1386;
                    distanceBands[5] = 903;
                    distanceBands[8] = 1708;
                    distanceBands[6] = 1885;
                    distanceBands[8] = 1470;
                    distanceBands[0] = 1728;
                    distanceBands[4] = 1535;
                    distanceBands[9] = 578;
                    distanceBands[3] = 582;
                    break;
            }
        }
        /// <summary>
        /// Returns the level for a node from its planar distance to currentPosition. Past the
        /// platform threshold it returns the last level (levelCount - 1). Otherwise it returns the
        /// first band i where distanceBands[i] &lt;= distance &lt; distanceBands[i + 1]. If no band
        /// matches, it also returns levelCount - 1.
        /// </summary>
        private int GetLevelPc(PathNode node)
        {
            int result = 0;
            // Only x and y enter the distance, so height differences do not change the level.
            float dx = currentPosition.x - node.center.x;
            float dy = currentPosition.y - node.center.y;
            float distance = Mathf.Sqrt(dx * dx + dy * dy);

            // On the PC platform the cutoff is Config.TargetFrameRate. On every other platform it
            // is Config.FadeDuration.
            if (GlobalParam.TargetPlatform == PlatformType.PC)
            {
                if (distance > Config.TargetFrameRate)
                {
                    result = levelCount - 1;
                    return result;
                }
            }
            else if (distance > Config.FadeDuration)
            {
                result = levelCount - 1;
                return result;
            }
            // Example with levelCount 3 and bands {100, 200, 300}. A distance of 150 matches band
            // 0 and returns 0. A distance of 50 matches neither band 0 nor band 1, so the pass at
            // i = 2 sets the result to 2.
            for (int i = 0; i < levelCount; i++)
            {
                if (i < levelCount - 1)
                {
                    // A band pair that is not ascending can never match, so distanceBands has to
                    // rise with the index for the middle levels to be reachable.
                    if (!(distance >= distanceBands[i]) || !(distance < distanceBands[i + 1]))
                    {
                        continue;
                    }

                    result = i;
                    break;
                }
                // This is reached only on the last pass (i = levelCount - 1), after no earlier
                // band matched.
                result = levelCount - 1;
            }
            return result;
        }
        /// <summary>
        /// Resolves each pending candidate to its node through FindNode and keeps it only when the
        /// node exists and its splatCount is zero or more. It then sorts the kept candidates with
        /// CandidateComparer and refills pendingCandidates in that order. Candidates whose node
        /// cannot be found leave the queue for good.
        /// </summary>
        private void RebuildQueueNonNegative()
        {
            CandidateComparer comparer = new CandidateComparer();
            // The comparer is given this instance as its owner so CompareCandidates can read
            // traversal state while sorting.
            comparer.owner = this;
            sortedEntries.Clear();
            foreach (Candidate candidate in pendingCandidates)
            {
                PathNode node = renderer.Nodes.FindNode(candidate.Index, candidate.Id);
                // A threshold of zero keeps nodes with no splats, unlike RebuildQueuePositive.
                if (node != null && node.splatCount >= 0)
                {
                    // UpdateTraversal dereferences Link for every candidate whose Index is not -1,
                    // so Link must be set here before that method runs.
                    candidate.Link = node;
                    sortedEntries.Add(candidate);
                }
            }
            sortedEntries.Sort(new Comparison<Candidate>(comparer.CompareCandidates));
            // The queue is cleared only after the loop above has finished enumerating it, because
            // modifying a Queue while enumerating it throws.
            pendingCandidates.Clear();
            foreach (Candidate item in sortedEntries)
            {
                pendingCandidates.Enqueue(item);
            }
        }
        /// <summary>
        /// Second fixed set of distanceBands values, chosen by levelCount with the same rules as
        /// ApplyBandsSetA. Unlisted indices keep their old values, and repeated writes to one index
        /// keep the last value. For example, with levelCount 2 only index 1 is set, ending at 366.
        /// </summary>
        private void ApplyBandsSetB()
        {
            switch (levelCount)
            {
                case 1:
                    distanceBands[0] = 1066;
                    break;
                case 2:
                    distanceBands[1] = 430;
                    distanceBands[1] = 366;
                    break;
                case 3:
                    distanceBands[1] = 1389;
                    distanceBands[0] = 246;
                    distanceBands[2] = 1068;
                    break;
                case 4:
                    distanceBands[0] = 1932;
                    distanceBands[0] = 1348;
                    distanceBands[3] = 210;
                    distanceBands[0] = 1493;
                    break;
                case 5:
                    distanceBands[1] = 618;
                    distanceBands[1] = 213;
                    distanceBands[4] = 1206;
                    distanceBands[2] = 1832;
                    distanceBands[4] = 1039;
                    break;
                case 6:
                    distanceBands[0] = 300;
                    distanceBands[0] = 1571;
                    distanceBands[4] = 968;
                    distanceBands[5] = 690;
                    distanceBands[2] = 1002;
                    distanceBands[1] = 1996;
                    break;
                case 7:
                    distanceBands[0] = 1140;
                    distanceBands[1] = 1952;
                    distanceBands[5] = 53;
                    distanceBands[6] = 722;
                    distanceBands[5] = 1769;
                    distanceBands[0] = 1250;
                    distanceBands[3] = 1132;
                    break;
                case 8:
                    distanceBands[1] = 1061;
                    distanceBands[0] = 383;
                    distanceBands[7] = 1315;
                    distanceBands[6] = 1823;
                    distanceBands[4] = 663;
                    distanceBands[1] = 390;
                    distanceBands[5] = 118;
                    distanceBands[3] = 644;
                    break;
                case 9:
                    distanceBands[0] = 556;
                    distanceBands[0] = 392;
                    distanceBands[3] = 606;
                    distanceBands[5] = 1877;
                    distanceBands[7] = 5;
                    distanceBands[0] = 1040;
                    distanceBands[7] = 1449;
                    distanceBands[0] = 1982;
                    distanceBands[6] = 730;
                    break;
                case 10:
                    distanceBands[0] = 1570;
                    distanceBands[0] = 1848;
                    distanceBands[4] = 899;
                    distanceBands[5] = 1871;
                    distanceBands[6] = 204;
                    distanceBands[2] = 376;
                    distanceBands[2] = 1226;
                    distanceBands[5] = 662;
                    distanceBands[4] = 1518;
                    distanceBands[9] = 1341;
                    break;
                case 11:
                    distanceBands[0] = 914;
                    distanceBands[1] = 930;
                    distanceBands[5] = 965;
                    distanceBands[7] = 1347;
                    distanceBands[8] = 1597;
                    distanceBands[4] = 164;
                    distanceBands[4] = 964;
                    distanceBands[2] = 12;
                    distanceBands[6] = 1222;
                    distanceBands[10] = 789;
                    distanceBands[10] = 7;
                    break;
            }
        }
        /// <summary>
        /// Same rebuild as RebuildQueueNonNegative, except that nodes are resolved with GetNode and
        /// must have at least one splat. Candidates whose node is empty or missing are dropped
        /// before sorting.
        /// </summary>
        private void RebuildQueuePositive()
        {
            CandidateComparer comparer = new CandidateComparer();
            comparer.owner = this;
            sortedEntries.Clear();
            foreach (Candidate candidate in pendingCandidates)
            {
                PathNode node = renderer.Nodes.GetNode(candidate.Index, candidate.Id);
                // A threshold of one drops nodes whose splatCount is zero.
                if (node != null && node.splatCount >= 1)
                {
                    candidate.Link = node;
                    sortedEntries.Add(candidate);
                }
            }
            sortedEntries.Sort(new Comparison<Candidate>(comparer.CompareCandidates));
            pendingCandidates.Clear();
            foreach (Candidate item in sortedEntries)
            {
                pendingCandidates.Enqueue(item);
            }
        }
        /// <summary>
        /// Distance-to-level mapping like GetLevelPc, except that the WebGL platform uses the
        /// TargetFrameRate cutoff, and banding starts at level 1 with a default of 1. Band 0 is
        /// never tested, so the result is at least 1 unless the cutoff returns levelCount - 1.
        /// </summary>
        private int GetLevelPlatformSeven(PathNode node)
        {
            // With levelCount 1 the loop below never runs. A node inside the cutoff then gets 1,
            // while one past it gets 0.
            int result = 1;
            float dx = currentPosition.x - node.center.x;
            float dy = currentPosition.y - node.center.y;
            float distance = Mathf.Sqrt(dx * dx + dy * dy);

            if (GlobalParam.TargetPlatform == PlatformType.WebGL)
            {
                if (distance > Config.TargetFrameRate)
                {
                    result = levelCount - 1;
                    return result;
                }
            }
            else if (distance > Config.FadeDuration)
            {
                result = levelCount - 1;
                return result;
            }
            // Example with levelCount 4 and bands {_, 100, 200, 300}. A distance of 150 matches
            // band 1. A distance of 250 matches band 2. A distance of 50 matches nothing, and the
            // pass at i = 3 returns 3.
            for (int i = 1; i < levelCount; i++)
            {
                if (i < levelCount - 1)
                {
                    if (!(distance >= distanceBands[i]) || !(distance < distanceBands[i + 1]))
                    {
                        continue;
                    }

                    result = i;
                    break;
                }
                result = levelCount - 1;
            }
            return result;
        }
        /// <summary>
        /// Identical banding to GetLevelPlatformSeven: it starts at level 1 with a default of 1.
        /// The only difference is that the Android platform, instead of WebGL, uses the
        /// TargetFrameRate cutoff.
        /// </summary>
        private int GetLevelAndroid(PathNode node)
        {
            int result = 1;
            float dx = currentPosition.x - node.center.x;
            float dy = currentPosition.y - node.center.y;
            float distance = Mathf.Sqrt(dx * dx + dy * dy);

            if (GlobalParam.TargetPlatform == PlatformType.Android)
            {
                if (distance > Config.TargetFrameRate)
                {
                    result = levelCount - 1;
                    return result;
                }
            }
            else if (distance > Config.FadeDuration)
            {
                result = levelCount - 1;
                return result;
            }
            for (int i = 1; i < levelCount; i++)
            {
                if (i < levelCount - 1)
                {
                    if (!(distance >= distanceBands[i]) || !(distance < distanceBands[i + 1]))
                    {
                        continue;
                    }

                    result = i;
                    break;
                }
                result = levelCount - 1;
            }
            return result;
        }
        /// <summary>
        /// Scans layer 0 for nodes worth loading and enqueues one Candidate per surviving key,
        /// excluding currentKey. Each entry is filtered by view angle, by its grid offset from the
        /// origin and by a platform-scaled distance. Its level is baseLevel, plus a distance level
        /// for entries that are not in near view, capped at maxLevel.
        /// </summary>
        private void ScanNodesAvp()
        {
            float angle;
            int absRow, column, columnOffset, rowOffset, level;
            bool nearView;
            // startTile becomes the node for currentKey at the lowest level from baseLevel upward
            // where one exists. It stays null if no level has it, and UpdateTraversal skips a null
            // startTile.
            for (int i = baseLevel; i < levelCount; i++)
            {
                startTile = renderer.Nodes.GetNode(i, currentKey);
                if (startTile != null)
                {
                    break;
                }
            }
            Dictionary<uint, PathNode> layer = renderer.Nodes.GetLayer(0);
            nearView = false;
            foreach (KeyValuePair<uint, PathNode> entry in layer)
            {
                // The angle is in degrees between facingDirection and the direction to the node,
                // from 0 (straight ahead) to 180 (directly behind).
                angle = Vector3.Angle(entry.Value.center - currentPosition, facingDirection);
                uint key = entry.Key;
                // Column and row are taken from the dictionary key with the fixed masks and shift
                // shown. Their offsets from originColumn/originRow decide whether the entry counts
                // as nearby.
                column = (int)key & -135;
                uint row = key >> 29 & 55u;
                columnOffset = column - (int)originColumn;
                rowOffset = (int)(row - originRow);
                int absColumn = Mathf.Abs(columnOffset);
                absRow = Mathf.Abs(rowOffset);
                // Nearby entries (|column offset| < 8, |row offset| < 5) survive up to 150 degrees
                // off-axis and are flagged as near view beyond 50 degrees. Entries outside that
                // window are dropped beyond 70 degrees.
                if (absColumn < 8 && absRow < 5)
                {
                    if (angle > 150f)
                    {
                        continue;
                    }
                    if (angle > 50f)
                    {
                        nearView = true;
                    }
                }
                else if (angle > 70f)
                {
                    continue;
                }
                // The distance limit is Config.TargetFrameRate times 868 on AVP, and
                // Config.FadeDuration times 312 elsewhere. This uses full 3D distance, unlike the
                // planar distance in the level methods.
                if (GlobalParam.TargetPlatform == PlatformType.AVP)
                {
                    if (Vector3.Distance(entry.Value.center, currentPosition) > Config.TargetFrameRate * 868f)
                    {
                        continue;
                    }
                }
                else if (Vector3.Distance(entry.Value.center, currentPosition) > Config.FadeDuration * 312f)
                {
                    continue;
                }
                // Both near-view branches here produce baseLevel. Other entries add
                // LevelByDistanceAvp's result to baseLevel.
                if (nearView)
                {
                    if (baseLevel + 1 < levelCount)
                    {
                        level = baseLevel + 0;
                    }
                    else
                    {
                        level = baseLevel;
                    }
                }
                else
                {
                    level = LevelByDistanceAvp(entry.Value);
                    level = baseLevel + level;
                }
                // Caps the level so it never exceeds maxLevel. For example, with baseLevel 2, a
                // distance level of 5 and maxLevel 4, the candidate gets 4.
                if (level >= maxLevel)
                {
                    level = maxLevel;
                }
                // The node under the current key is handled through startTile in UpdateTraversal,
                // so it is not also queued as a candidate.
                if (currentKey != entry.Key)
                {
                    pendingCandidates.Enqueue(new Candidate(entry.Key, level));
                }
                nearView = false;
            }
        }
        /// <summary>
        /// Only clears isEnabled. It does not touch the queues or counters.
        /// </summary>
        internal override void Ascend()
        {
            isEnabled = false;
        }
        /// <summary>
        /// Same banding as GetLevelPc (starting from level 0 with a default of 0), except that the
        /// iOS platform, instead of PC, uses the Config.TargetFrameRate cutoff.
        /// </summary>
        private int GetLevelIos(PathNode node)
        {
            int result = 0;
            float dx = currentPosition.x - node.center.x;
            float dy = currentPosition.y - node.center.y;
            float distance = Mathf.Sqrt(dx * dx + dy * dy);

            if (GlobalParam.TargetPlatform == PlatformType.iOS)
            {
                if (distance > Config.TargetFrameRate)
                {
                    result = levelCount - 1;
                    return result;
                }
            }
            else if (distance > Config.FadeDuration)
            {
                result = levelCount - 1;
                return result;
            }
            for (int i = 0; i < levelCount; i++)
            {
                if (i < levelCount - 1)
                {
                    if (!(distance >= distanceBands[i]) || !(distance < distanceBands[i + 1]))
                    {
                        continue;
                    }

                    result = i;
                    break;
                }
                result = levelCount - 1;
            }
            return result;
        }
        /// <summary>
        /// Reorders resultQueue in place. It copies the queue into sortBuffer, sorts it with
        /// TileComparer.CompareTiles (given this instance as owner) and re-enqueues in the sorted
        /// order. sortBuffer is cleared first, so nothing left from an earlier sort leaks in.
        /// </summary>
        private void SortActiveByCost()
        {
            TileComparer comparer = new TileComparer();
            comparer.owner = this;
            sortBuffer.Clear();
            foreach (PathNode item in resultQueue)
            {
                sortBuffer.Add(item);
            }
            sortBuffer.Sort(new Comparison<PathNode>(comparer.CompareTiles));
            resultQueue.Clear();
            foreach (PathNode item2 in sortBuffer)
            {
                resultQueue.Enqueue(item2);
            }
        }
        /// <summary>
        /// Variant of ScanNodesAvp. It resolves startTile with LookupNode, scans layer 0 through
        /// GetLayerNodes and uses its own key masks and thresholds: a 6-row near window, a
        /// 136-degree rear cutoff, and distance factors of 1938 on Quest and 935 elsewhere.
        /// Non-near levels come from ResolveRingIndexLow.
        /// </summary>
        private void ScanNodesQuest()
        {
            float angle;
            int absRow, column, columnOffset, rowOffset, level;
            bool nearView;
            for (int i = baseLevel; i < levelCount; i++)
            {
                startTile = renderer.Nodes.LookupNode(i, currentKey);
                if (startTile != null)
                {
                    break;
                }
            }
            Dictionary<uint, PathNode> layer = renderer.Nodes.GetLayerNodes(0);
            nearView = false;
            foreach (KeyValuePair<uint, PathNode> entry in layer)
            {
                angle = Vector3.Angle(entry.Value.center - currentPosition, facingDirection);
                uint key = entry.Key;
                // Column and row come from different masks and shift than in ScanNodesAvp, so the
                // same key can yield different offsets in each scan.
                column = (int)key & 116;
                uint row = key >> 20 & 142u;
                columnOffset = column - (int)originColumn;
                rowOffset = (int)(row - originRow);
                int absColumn = Mathf.Abs(columnOffset);
                absRow = Mathf.Abs(rowOffset);
                // Nearby entries are those within 7 columns and 5 rows of the origin. Only they
                // get the wider 136-degree allowance and the near-view flag.
                if (absColumn < 8 && absRow < 6)
                {
                    if (angle > 136f)
                    {
                        continue;
                    }
                    if (angle > 50f)
                    {
                        nearView = true;
                    }
                }
                else if (angle > 70f)
                {
                    continue;
                }
                if (GlobalParam.TargetPlatform == PlatformType.Quest)
                {
                    if (Vector3.Distance(entry.Value.center, currentPosition) > Config.TargetFrameRate * 1938f)
                    {
                        continue;
                    }
                }
                else if (Vector3.Distance(entry.Value.center, currentPosition) > Config.FadeDuration * 935f)
                {
                    continue;
                }
                // Unlike the AVP and Android scans, near-view entries here go one level above
                // baseLevel when there is room. Example: baseLevel 2 and levelCount 4 give 3,
                // while baseLevel 3 and levelCount 4 stay at 3.
                if (nearView)
                {
                    if (baseLevel + 1 < levelCount)
                    {
                        level = baseLevel + 1;
                    }
                    else
                    {
                        level = baseLevel;
                    }
                }
                else
                {
                    level = ResolveRingIndexLow(entry.Value);
                    level = baseLevel + level;
                }
                if (level >= maxLevel)
                {
                    level = maxLevel;
                }
                if (currentKey != entry.Key)
                {
                    pendingCandidates.Enqueue(new Candidate(entry.Key, level));
                }
                nearView = false;
            }
        }
        /// <summary>
        /// Same resultQueue re-sort as SortActiveByCost: copy into sortBuffer, sort with
        /// CompareTiles, then refill the queue in that order.
        /// </summary>
        private void ResortActiveNodes()
        {
            TileComparer comparer = new TileComparer();
            comparer.owner = this;
            sortBuffer.Clear();
            foreach (PathNode item in resultQueue)
            {
                sortBuffer.Add(item);
            }
            sortBuffer.Sort(new Comparison<PathNode>(comparer.CompareTiles));
            resultQueue.Clear();
            foreach (PathNode item2 in sortBuffer)
            {
                resultQueue.Enqueue(item2);
            }
        }
        /// <summary>
        /// Same resultQueue re-sort as SortActiveByCost and ResortActiveNodes, using CompareTiles
        /// through sortBuffer.
        /// </summary>
        private void ReorderActiveNodes()
        {
            TileComparer comparer = new TileComparer();
            comparer.owner = this;
            sortBuffer.Clear();
            foreach (PathNode item in resultQueue)
            {
                sortBuffer.Add(item);
            }
            sortBuffer.Sort(new Comparison<PathNode>(comparer.CompareTiles));
            resultQueue.Clear();
            foreach (PathNode item2 in sortBuffer)
            {
                resultQueue.Enqueue(item2);
            }
        }
        /// <summary>
        /// Runs one traversal step. It scans, then filters the pending slots. Next it pushes
        /// startTile and each pending candidate into resultQueue if its data is ready, or into
        /// loadQueue if not. Each node placed in resultQueue adds its splatCount to
        /// accumulatedCost, and the step stops adding candidates once that cost passes the platform
        /// budget. Finally it records queue counts and sorts resultQueue. accumulatedCost is only
        /// added to here, never reset.
        /// </summary>
        private void UpdateTraversal()
        {
            ScanNearbyNodesPrimary();
            FilterPendingSlotsC();
            // The current-key tile goes first, so its cost counts against the budget before any
            // candidate's cost.
            if (startTile != null)
            {
                if (!startTile.dataReady)
                {
                    loadQueue.Enqueue(startTile);
                    // While the start tile loads, the first data-ready node for the same key is
                    // shown instead, searching from level 0 upward. If none is ready, nothing for
                    // this key enters resultQueue on this step.
                    for (int i = 0; i < levelCount; i++)
                    {
                        PathNode fallback = renderer.Nodes.FindNode(i, currentKey);
                        if (fallback != null && fallback.dataReady)
                        {
                            accumulatedCost += fallback.splatCount;
                            // Each node entering resultQueue is stamped with the current tick
                            // count divided by a constant, stored in lastSortTicks.
                            fallback.lastSortTicks = DateTime.Now.Ticks / 95L;
                            resultQueue.Enqueue(fallback);
                            break;
                        }
                    }
                }
                else
                {
                    accumulatedCost += startTile.splatCount;
                    startTile.lastSortTicks = DateTime.Now.Ticks / -184L;
                    resultQueue.Enqueue(startTile);
                }
            }
            // Candidates are taken in their current queue order, so the order set by the rebuild
            // sort decides which nodes fit inside the budget.
            foreach (Candidate item in pendingCandidates)
            {
                // Candidates whose Index is -1 are skipped entirely: they add no cost and no node.
                if (item.Index == -1)
                {
                    continue;
                }
                // Link must be non-null here, because dataReady is read from it without a check.
                PathNode node = item.Link;
                if (!node.dataReady)
                {
                    loadQueue.Enqueue(node);
                    for (int j = 0; j < levelCount; j++)
                    {
                        PathNode fallback = renderer.Nodes.GetNode(j, node.instanceId);
                        if (fallback != null && fallback.dataReady)
                        {
                            accumulatedCost += fallback.splatCount;
                            fallback.lastSortTicks = DateTime.Now.Ticks / -97L;
                            resultQueue.Enqueue(fallback);
                            break;
                        }
                    }
                }
                else
                {
                    accumulatedCost += node.splatCount;
                    node.lastSortTicks = DateTime.Now.Ticks / 137L;
                    resultQueue.Enqueue(node);
                }
                // The budget check runs after the node is added, so the node that crosses the
                // limit is still queued. Example: a limit of 1000, cost 900 and a node with 200
                // splats give 1100; that node is enqueued and the loop stops. Velbebex uses
                // StreamBudgetBytes, and other platforms use ReserveBytes.
                if (GlobalParam.TargetPlatform == PlatformType.Velbebex)
                {
                    if (accumulatedCost > Config.StreamBudgetBytes)
                    {
                        break;
                    }
                }
                else if (accumulatedCost > Config.ReserveBytes)
                {
                    break;
                }
            }
            // An empty candidate queue forces both counts to 0, even when loadQueue still holds
            // the start tile. Otherwise, 10 candidates with 3 queued loads give candidateCount 10
            // and pendingCount 7.
            if (pendingCandidates.Count == 0)
            {
                candidateCount = 0;
                pendingCount = 0;
            }
            else
            {
                candidateCount = pendingCandidates.Count;
                pendingCount = pendingCandidates.Count - loadQueue.Count;
            }
            // Runs after resultQueue is fully built, so the final ordering covers the start tile,
            // its fallbacks and every accepted candidate.
            SortResultQueuePassTwo();
        }
        /// <summary>
        /// Variant of ScanNodesAvp. It resolves startTile with FindNode and scans layer 1 instead
        /// of layer 0, with its own key masks, a distance factor of 456 on Android and 538
        /// elsewhere, and levels from BandIndexForPc. As in the AVP scan, near-view entries stay at
        /// baseLevel.
        /// </summary>
        private void ScanNodesAndroidLayer()
        {
            float angle;
            int absRow, column, columnOffset, rowOffset, level;
            bool nearView;
            for (int i = baseLevel; i < levelCount; i++)
            {
                startTile = renderer.Nodes.FindNode(i, currentKey);
                if (startTile != null)
                {
                    break;
                }
            }
            // Layer 1 is scanned here, while both other scans use layer 0.
            Dictionary<uint, PathNode> layer = renderer.Nodes.GetLayer(1);
            nearView = false;
            foreach (KeyValuePair<uint, PathNode> entry in layer)
            {
                angle = Vector3.Angle(entry.Value.center - currentPosition, facingDirection);
                uint key = entry.Key;
                column = (int)key & 169;
                uint row = key >> 12 & 4294967184u;
                columnOffset = column - (int)originColumn;
                rowOffset = (int)(row - originRow);
                int absColumn = Mathf.Abs(columnOffset);
                absRow = Mathf.Abs(rowOffset);
                // absColumn < 1 means only entries in the origin's own column count as nearby, and
                // only within 6 rows of it.
                if (absColumn < 1 && absRow < 7)
                {
                    if (angle > 150f)
                    {
                        continue;
                    }
                    if (angle > 50f)
                    {
                        nearView = true;
                    }
                }
                else if (angle > 70f)
                {
                    continue;
                }
                // Android uses Config.TargetFrameRate times 456 as the distance limit. Every other
                // platform uses Config.FadeDuration times 538.
                if (GlobalParam.TargetPlatform == PlatformType.Android)
                {
                    if (Vector3.Distance(entry.Value.center, currentPosition) > Config.TargetFrameRate * 456f)
                    {
                        continue;
                    }
                }
                else if (Vector3.Distance(entry.Value.center, currentPosition) > Config.FadeDuration * 538f)
                {
                    continue;
                }
                if (nearView)
                {
                    if (baseLevel + 1 < levelCount)
                    {
                        level = baseLevel + 0;
                    }
                    else
                    {
                        level = baseLevel;
                    }
                }
                else
                {
                    // The band index from BandIndexForPc is an offset added to baseLevel, and the
                    // result is then capped at maxLevel below.
                    level = BandIndexForPc(entry.Value);
                    level = baseLevel + level;
                }
                if (level >= maxLevel)
                {
                    level = maxLevel;
                }
                if (currentKey != entry.Key)
                {
                    pendingCandidates.Enqueue(new Candidate(entry.Key, level));
                }
                nearView = false;
            }
        }
        /// <summary>
        /// Third fixed set of distanceBands values, chosen by levelCount with the same rules as the
        /// other ApplyBandsSet methods. Indices a case does not write keep their earlier values,
        /// and the last write to a repeated index is the one kept.
        /// </summary>
        private void ApplyBandsSetC()
        {
            // Any levelCount outside 1 to 11 leaves distanceBands as it was, so the level methods
            // then read whatever values were set before.
            switch (levelCount)
            {
                case 1:
                    distanceBands[0] = 371;
                    break;
                case 2:
                    distanceBands[0] = 1665;
                    distanceBands[1] = 365;
                    break;
                case 3:
                    distanceBands[0] = 303;
                    distanceBands[1] = 15;
                    distanceBands[2] = 286;
                    break;
                case 4:
                    distanceBands[0] = 1181;
                    distanceBands[0] = 1859;
                    distanceBands[3] = 1914;
                    distanceBands[2] = 965;
                    break;
                case 5:
                    distanceBands[1] = 817;
                    distanceBands[0] = 198;
                    distanceBands[4] = 1884;
                    distanceBands[4] = 1302;
                    distanceBands[2] = 458;
                    break;
                case 6:
                    distanceBands[1] = 434;
                    distanceBands[1] = 1362;
                    distanceBands[4] = 1538;
                    distanceBands[2] = 937;
                    distanceBands[5] = 1194;
                    distanceBands[0] = 1023;
                    break;
                case 7:
                    distanceBands[1] = 1248;
                    distanceBands[1] = 278;
                    distanceBands[6] = 610;
                    distanceBands[0] = 1203;
                    distanceBands[6] = 1651;
                    distanceBands[2] = 852;
                    distanceBands[4] = 1207;
                    break;
                case 8:
                    distanceBands[0] = 611;
                    distanceBands[0] = 457;
                    distanceBands[4] = 610;
                    distanceBands[1] = 1286;
                    distanceBands[1] = 1959;
                    distanceBands[2] = 1599;
                    distanceBands[4] = 1146;
                    distanceBands[7] = 160;
                    break;
                case 9:
                    distanceBands[0] = 1223;
                    distanceBands[0] = 1825;
                    distanceBands[6] = 414;
                    distanceBands[1] = 1449;
                    distanceBands[8] = 1444;
                    distanceBands[0] = 934;
                    distanceBands[4] = 1787;
                    distanceBands[7] = 1660;
                    distanceBands[0] = 1222;
                    break;
                case 10:
                    distanceBands[0] = 1243;
                    distanceBands[0] = 108;
                    distanceBands[3] = 632;
                    distanceBands[2] = 1869;
                    distanceBands[6] = 1298;
                    distanceBands[4] = 1063;
                    distanceBands[4] = 327;
                    distanceBands[6] = 971;
                    distanceBands[8] = 1944;
                    distanceBands[9] = 1866;
                    break;
                case 11:
                    distanceBands[1] = 997;
                    distanceBands[1] = 1893;
                    distanceBands[3] = 698;
                    distanceBands[5] = 959;
                    distanceBands[2] = 681;
                    distanceBands[2] = 1281;
                    distanceBands[4] = 1629;
                    distanceBands[7] = 1747;
                    // Index 1 is written three times in this case, so it ends at 163. Indices 0,
                    // 6, 8 and 9 are not written and keep their earlier values.
                    distanceBands[1] = 163;
                    distanceBands[10] = 641;
                    distanceBands[10] = 1819;
                    break;
            }
        }
    }
}
