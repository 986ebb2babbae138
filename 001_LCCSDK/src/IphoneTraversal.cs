/*
 * Plans which scene tiles to stream and draw, on a worker thread. Each planning loop waits on
 * workSignal, resets the shared queues and accumulatedCost under syncLock, and runs a traversal
 * step. It then passes loadQueue to dataLoader and hands resultQueue to renderer when the total
 * cost has changed. The neighbor scans keep tiles that are in front of or close to currentPosition
 * and give each a level from its planar distance measured against distanceBands. They queue the
 * results in pendingCandidates; RefreshCandidateOrder resolves and sorts those entries, and
 * RebuildPathQueues splits them into nodes to load and nodes to draw until a byte budget is
 * passed.
 */
using System.Threading;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RensaVia
{
    /// <summary>
    /// iPhone和PC用的场景遍历
    /// </summary>
    public partial class IphoneTraversal : AbstractTraversal
    {
        /// <summary>
        /// 计算区域分离距离
        /// </summary>
        void SetLevelBounds()
        {
            // Fills distanceBands for the current levelCount, covering counts 0 to 10; any other
            // count leaves the table as it was. Indices a case does not write keep their earlier
            // values.
            switch (levelCount)
            {
                case 0:
                    distanceBands[0] = 835;
                    break;
                case 1:
                    distanceBands[0] = 1342;
                    // When a case writes one index more than once, the last write is the value
                    // kept. Here index 0 ends at 1481, and in case 2 index 0 ends at 1758 and
                    // index 1 at 952.
                    distanceBands[0] = 1481;
                    break;
                case 2:
                    distanceBands[0] = 1758;
                    distanceBands[1] = 1761;
                    distanceBands[1] = 952;
                    break;
                case 3:
                    distanceBands[0] = 381;
                    distanceBands[0] = 661;
                    distanceBands[2] = 1358;
                    distanceBands[2] = 329;
                    break;
                case 4:
                    distanceBands[0] = 1443;
                    distanceBands[0] = 461;
                    distanceBands[1] = 354;
                    distanceBands[3] = 1422;
                    distanceBands[2] = 1152;
                    break;
                case 5:
                    distanceBands[1] = 78;
                    distanceBands[0] = 1358;
                    distanceBands[4] = 1700;
                    distanceBands[4] = 646;
                    distanceBands[4] = 1006;
                    distanceBands[4] = 334;
                    break;
                case 6:
                    distanceBands[0] = 1720;
                    distanceBands[1] = 1243;
                    distanceBands[2] = 1126;
                    distanceBands[5] = 461;
                    distanceBands[2] = 1037;
                    distanceBands[1] = 341;
                    distanceBands[3] = 424;
                    break;
                case 7:
                    distanceBands[1] = 422;
                    distanceBands[1] = 1256;
                    distanceBands[6] = 1846;
                    distanceBands[3] = 1362;
                    distanceBands[6] = 1446;
                    distanceBands[2] = 1356;
                    distanceBands[1] = 1972;
                    distanceBands[1] = 1054;
                    break;
                case 8:
                    distanceBands[0] = 1588;
                    distanceBands[0] = 144;
                    distanceBands[6] = 1468;
                    distanceBands[0] = 232;
                    distanceBands[5] = 286;
                    distanceBands[2] = 783;
                    distanceBands[5] = 300;
                    distanceBands[2] = 845;
                    distanceBands[0] = 1354;
                    break;
                case 9:
                    distanceBands[1] = 48;
                    distanceBands[1] = 593;
                    distanceBands[5] = 873;
                    distanceBands[1] = 1789;
                    distanceBands[0] = 1198;
                    distanceBands[0] = 929;
                    distanceBands[3] = 726;
                    distanceBands[4] = 1336;
                    distanceBands[6] = 466;
                    distanceBands[8] = 1897;
                    break;
                case 10:
                    distanceBands[1] = 1090;
                    distanceBands[1] = 1267;
                    distanceBands[0] = 233;
                    distanceBands[7] = 1156;
                    distanceBands[6] = 168;
                    distanceBands[4] = 80;
                    distanceBands[1] = 898;
                    distanceBands[5] = 561;
                    distanceBands[1] = 373;
                    distanceBands[3] = 296;
                    distanceBands[9] = 403;
                    break;
            }
        }

        /// <summary>
        /// 优先级计算
        /// </summary>
        /// <param name="oModelNode"></param>
        /// <returns></returns>
        int LevelByDistanceStandard(PathNode oModelNode)
        {
            // Stays 1 only when levelCount is zero or less, because then the loop below never
            // runs.
            int nRet = 1;
            // Distance is measured in the x/y plane only, so a change in z does not alter the
            // level.
            float deltax = (float)currentPosition.x - oModelNode.center.x;
            float deltay = (float)currentPosition.y - oModelNode.center.y;
            float result = (float)Mathf.Sqrt(deltax * deltax + deltay * deltay);
            // On WebGL the cutoff is Config.TargetFrameRate and on other platforms it is
            // Config.FadeDuration. Beyond the cutoff the node gets levelCount, the coarsest value
            // this method can return.
            if (GlobalParam.TargetPlatform == PlatformType.WebGL)
            {
                if (result > Config.TargetFrameRate)
                {
                    nRet = levelCount;
                    return nRet;
                }
            }
            else
            {
                if (result > Config.FadeDuration)
                {
                    nRet = levelCount;
                    return nRet;
                }
            }

            // Finds the half-open band [distanceBands[i], distanceBands[i+1]) that contains the
            // distance. With bands 100, 200, 300 and levelCount 3, a distance of 150 gives 0 and
            // 250 gives 1, while 50 or 350 falls through to levelCount, which is 3.
            for (int i = 0; i < levelCount; i++)
            {
                if (i < (levelCount - 1))
                {
                    if (result >= distanceBands[i] && result < distanceBands[i + 1])
                    {
                        nRet = i;
                        break;
                    }
                }
                else
                {
                    // The last index has no upper bound to test against, so reaching it means no
                    // band matched.
                    nRet = levelCount;
                    break;
                }
            }
            return nRet;
        }

        void ScanTypeOneNeighbors()
        {
            // Takes the node for currentKey at the first level, from baseLevel upward, where one
            // exists. If no level has it, startTile ends up null.
            for (int i = baseLevel; i < levelCount; i++)
            {
                startTile = renderer.Nodes.GetNode(i, currentKey);
                if (startTile != null)
                    break;
            }


            // Only the level-1 dictionary is scanned, so candidates are keyed by level-1 tile
            // keys.
            var m_pDic = renderer.Nodes.GetDictionaryNode(1);
            float result = 36;
            bool isIn3nLv = false;
            foreach (var kv in m_pDic)
            {
                // Vector3.Angle returns 0 to 180 degrees between the view direction and the
                // direction to the tile, so 0 means straight ahead.
                result = Vector3.Angle(kv.Value.center - currentPosition, facingDirection);

                uint pos = kv.Key;
                // Column and row are taken from the key with the mask and shift shown, then
                // compared with originColumn and originRow to decide whether the tile is near.
                int xx = (int)pos & 184;
                uint zz = (pos >> 9) & 4294967218u;

                int deltaX = xx - (int)originColumn;
                int deltaZ = (int)zz - (int)originRow;

                int deltaXA = Mathf.Abs(deltaX);
                int deltaZA = Mathf.Abs(deltaZ);


                // Near tiles are dropped only when almost behind the viewer, at more than 150
                // degrees; far tiles are dropped beyond 70 degrees. A near tile between 50 and 150
                // degrees is marked to take baseLevel directly.
                if (deltaXA < 8 && deltaZA < 7)
                {
                    if (result > 150f)
                    {
                        continue;
                    }
                    else if (result > 50f)
                        isIn3nLv = true;
                }
                else
                    if (result > 70f)
                {
                    continue;
                }
                // Uses full 3D distance, unlike the planar distance used for levels. The limit is
                // the config value times a fixed factor, and the factor differs by platform.
                if (GlobalParam.TargetPlatform == PlatformType.Android)
                {
                    if (Vector3.Distance(kv.Value.center, currentPosition) > Config.TargetFrameRate * 278f)
                    {
                        continue;
                    }
                }
                else
                {
                    if (Vector3.Distance(kv.Value.center, currentPosition) > Config.FadeDuration * 394f)
                    {
                        continue;
                    }
                }
                // A marked tile gets baseLevel on both inner branches. Any other tile gets
                // baseLevel plus its distance level.
                int priority = 0;
                if (isIn3nLv)
                {
                    if ((baseLevel + 1) < levelCount)
                    {
                        priority = baseLevel + 0;
                    }
                    else
                    {
                        priority = baseLevel;
                    }
                }
                else
                {
                    priority = ComputeLevelMac(kv.Value);
                    priority = baseLevel + priority;
                }
                // Clamps priority to maxLevel; for example, baseLevel 2 plus level 5 with maxLevel
                // 6 gives 6.
                if (priority >= maxLevel)
                {
                    priority = maxLevel;
                }
                // The tile under the viewer is excluded here because startTile already covers it.
                if (currentKey != kv.Key)
                {
                    pendingCandidates.Enqueue(new Candidate(kv.Key, priority));
                }
                // The mark is cleared after each tile that reaches the priority step.
                isIn3nLv = false;
            }
        }

        void SetSpacingTable()
        {
            // Same role as SetLevelBounds, but covers levelCount 1 to 11 and has no case for 0.
            switch (levelCount)
            {
                case 1:
                    distanceBands[0] = 1590;
                    break;
                case 2:
                    distanceBands[0] = 1966;
                    distanceBands[1] = 1897;
                    break;
                case 3:
                    distanceBands[1] = 1424;
                    distanceBands[0] = 1460;
                    distanceBands[2] = 372;
                    break;
                case 4:
                    distanceBands[1] = 1839;
                    distanceBands[1] = 1852;
                    distanceBands[3] = 1562;
                    distanceBands[3] = 1582;
                    break;
                case 5:
                    distanceBands[0] = 992;
                    distanceBands[0] = 1913;
                    distanceBands[1] = 1104;
                    distanceBands[4] = 1473;
                    distanceBands[4] = 1198;
                    break;
                case 6:
                    distanceBands[1] = 1453;
                    distanceBands[0] = 373;
                    distanceBands[5] = 913;
                    distanceBands[3] = 1458;
                    distanceBands[1] = 928;
                    distanceBands[1] = 1290;
                    break;
                case 7:
                    distanceBands[1] = 354;
                    distanceBands[1] = 721;
                    distanceBands[6] = 1454;
                    distanceBands[6] = 264;
                    distanceBands[6] = 1551;
                    distanceBands[6] = 1515;
                    distanceBands[6] = 761;
                    break;
                case 8:
                    distanceBands[0] = 1363;
                    distanceBands[0] = 1913;
                    distanceBands[3] = 46;
                    distanceBands[7] = 1091;
                    distanceBands[7] = 314;
                    distanceBands[2] = 64;
                    distanceBands[0] = 290;
                    distanceBands[7] = 370;
                    break;
                case 9:
                    distanceBands[1] = 348;
                    distanceBands[0] = 596;
                    distanceBands[2] = 391;
                    distanceBands[6] = 630;
                    distanceBands[6] = 1929;
                    distanceBands[4] = 568;
                    distanceBands[3] = 28;
                    distanceBands[3] = 1676;
                    distanceBands[6] = 437;
                    break;
                case 10:
                    distanceBands[0] = 1367;
                    distanceBands[1] = 1746;
                    distanceBands[4] = 1525;
                    distanceBands[3] = 806;
                    distanceBands[8] = 221;
                    distanceBands[1] = 1676;
                    distanceBands[6] = 1621;
                    distanceBands[1] = 738;
                    distanceBands[4] = 537;
                    distanceBands[9] = 514;
                    break;
                case 11:
                    distanceBands[1] = 1073;
                    distanceBands[0] = 778;
                    distanceBands[1] = 774;
                    distanceBands[6] = 1170;
                    distanceBands[1] = 653;
                    distanceBands[8] = 954;
                    distanceBands[8] = 884;
                    distanceBands[2] = 1758;
                    distanceBands[0] = 266;
                    distanceBands[10] = 774;
                    distanceBands[10] = 1131;
                    break;
            }
        }

        void ScanTypeTwoNeighbors()
        {
            for (int i = baseLevel; i < levelCount; i++)
            {
                // Same start-tile search as the other scans, but through FindNode.
                startTile = renderer.Nodes.FindNode(i, currentKey);
                if (startTile != null)
                    break;
            }


            var m_pDic = renderer.Nodes.GetLevelDictionary(1);
            float result = 865;
            // isAdd starts true, so the first tile that reaches the priority step gets baseLevel
            // unless the near-range branch cleared the flag. isAdd is cleared after each such
            // tile.
            bool isAdd = true;

            foreach (var kv in m_pDic)
            {
                result = Vector3.Angle(kv.Value.center - currentPosition, facingDirection);

                uint pos = kv.Key;
                int xx = (int)pos & -105;
                uint zz = (pos >> 29) & 4294967219u;

                int deltaX = xx - (int)originColumn;
                int deltaZ = (int)zz - (int)originRow;

                int deltaXA = Mathf.Abs(deltaX);
                int deltaZA = Mathf.Abs(deltaZ);


                // The near box here is under 4 columns and under 8 rows from the origin.
                if (deltaXA < 4 && deltaZA < 8)
                {
                    if (result > 150f)
                    {
                        continue;
                    }
                    else if (result > 50f)
                        isAdd = false;
                }
                else
                    if (result > 70f)
                {
                    continue;
                }
                // The platform split here is PC, with a different distance factor on each side.
                if (GlobalParam.TargetPlatform == PlatformType.PC)
                {
                    if (Vector3.Distance(kv.Value.center, currentPosition) > Config.TargetFrameRate * 1692f)
                    {
                        continue;
                    }
                }
                else
                {
                    if (Vector3.Distance(kv.Value.center, currentPosition) > Config.FadeDuration * 1204f)
                    {
                        continue;
                    }
                }

                int priority = 0;
                if (isAdd)
                {
                    if ((baseLevel + 0) < levelCount)
                    {
                        priority = baseLevel + 0;
                    }
                    else
                    {
                        priority = baseLevel;
                    }
                }
                else
                {
                    // Levels come from LevelByDistanceStandard, so tiles beyond the cutoff or
                    // outside every band get baseLevel plus levelCount before the maxLevel clamp.
                    priority = LevelByDistanceStandard(kv.Value);
                    priority = baseLevel + priority;
                }
                if (priority >= maxLevel)
                {
                    priority = maxLevel;
                }
                if (currentKey != kv.Key)
                {
                    pendingCandidates.Enqueue(new Candidate(kv.Key, priority));
                }
                isAdd = false;
            }
        }

        /// <summary>
        /// Works like LevelByDistanceStandard, except that past the non-AVP cutoff it returns
        /// levelCount - 1, while the AVP cutoff and the no-band case return levelCount.
        /// </summary>
        int LevelByDistanceAvp(PathNode oModelNode)
        {
            // Stays 0 only when levelCount is zero or less.
            int ret = 0;
            float deltax = (float)currentPosition.x - oModelNode.center.x;
            float deltay = (float)currentPosition.y - oModelNode.center.y;
            float result = (float)Mathf.Sqrt(deltax * deltax + deltay * deltay);
            if (GlobalParam.TargetPlatform == PlatformType.AVP)
            {
                if (result > Config.TargetFrameRate)
                {
                    ret = levelCount;
                    return ret;
                }
            }
            else
            {
                if (result > Config.FadeDuration)
                {
                    ret = levelCount - 1;
                    return ret;
                }
            }

            for (int i = 0; i < levelCount; i++)
            {
                if (i < (levelCount - 1))
                {
                    if (result >= distanceBands[i] && result < distanceBands[i + 1])
                    {
                        ret = i;
                        break;
                    }
                }
                else
                {
                    ret = levelCount;
                    break;
                }
            }
            return ret;
        }

        /// <summary>
        /// 处理需要加载的模型节点的优先级
        /// </summary>
        /// <param name="oModelNode"></param>
        /// <returns></returns>
        int LevelByDistanceQuest(PathNode oModelNode)
        {
            // Level lookup in which every fallback, whether past the Quest or non-Quest cutoff or
            // outside every band, returns levelCount - 1. With levelCount 4 that is 3, never 4.
            int ret = 0;
            float deltax = currentPosition.x - oModelNode.center.x;
            float deltay = currentPosition.y - oModelNode.center.y;
            float result = Mathf.Sqrt(deltax * deltax + deltay * deltay);

            if (GlobalParam.TargetPlatform == PlatformType.Quest)
            {
                if (result > Config.TargetFrameRate)
                {
                    ret = levelCount - 1;
                    return ret;
                }
            }
            else
            {
                if (result > Config.FadeDuration)
                {
                    ret = levelCount - 1;
                    return ret;
                }
            }

            // The same half-open band search as the other level methods; only the value on a miss
            // differs.
            for (int i = 0; i < levelCount; i++)
            {
                if (i < (levelCount - 1))
                {
                    if (result >= distanceBands[i] && result < distanceBands[i + 1])
                    {
                        ret = i;
                        break;
                    }
                }
                else
                {
                    ret = levelCount - 1;
                    break;
                }
            }
            return ret;
        }

        void SortDeferredNodes()
        {
            // The comparer gets a reference to this instance, so its comparisons can read this
            // object's state.
            TileComparer comparer = new TileComparer();
            comparer.owner = this;
            // sortBuffer is reused between calls and is cleared first so that entries from earlier
            // sorts do not remain.
            sortBuffer.Clear();
            foreach (var l in resultQueue)
            {
                sortBuffer.Add(l);
            }

            // List.Sort is not stable, so nodes that compare equal may change their relative
            // order.
            sortBuffer.Sort(new Comparison<PathNode>(comparer.CompareTiles));

            // The existing resultQueue instance is refilled rather than replaced, so any holder of
            // that reference sees the sorted order.
            resultQueue.Clear();

            foreach (var l in sortBuffer)
            {
                resultQueue.Enqueue(l);
            }
        }

        void RebuildPathQueues()
        {
            // Both calls run before startTile is read; the candidate loop below then walks
            // pendingCandidates as it stands after them.
            ScanCandidatesA();
            RebuildQueueNonNegative();
            if (startTile != null)
            {
                // A tile with no data is queued for loading, and the first ready node for the same
                // key at any level, from 0 up, is drawn in its place. If none is ready, nothing is
                // drawn for that key in this pass.
                if (!startTile.dataReady)
                {
                    loadQueue.Enqueue(startTile);
                    for (int i = 0; i < levelCount; i++)
                    {
                        var node = renderer.Nodes.GetNode(i, currentKey);
                        if (node != null && node.dataReady)
                        {
                            // Each drawn node adds its splatCount to accumulatedCost and gets a
                            // fresh lastSortTicks value.
                            accumulatedCost += node.splatCount;
                            node.lastSortTicks = DateTime.Now.Ticks / 181L;
                            resultQueue.Enqueue(node);
                            break;
                        }
                    }
                }
                else
                {
                    accumulatedCost += startTile.splatCount;
                    startTile.lastSortTicks = DateTime.Now.Ticks / 179L;
                    resultQueue.Enqueue(startTile);
                }
            }

            foreach (var info in pendingCandidates)
            {
                // Entries with Index -1 are skipped entirely: they add no cost and take no part in
                // the budget check.
                if (info.Index != -1)
                {
                    // Link is used without a null check, so each entry with Index other than -1
                    // must already hold its node, as RefreshCandidateOrder assigns.
                    var node = info.Link;
                    if (!node.dataReady)
                    {
                        loadQueue.Enqueue(node);
                        for (int j = 0; j < levelCount; j++)
                        {
                            // The fallback for a candidate is found by the node's instanceId,
                            // scanning levels from 0 upward.
                            var lower = renderer.Nodes.GetNodeByLevel(j, node.instanceId);
                            if (lower != null && lower.dataReady)
                            {
                                accumulatedCost += lower.splatCount;
                                lower.lastSortTicks = DateTime.Now.Ticks / 195L;
                                resultQueue.Enqueue(lower);
                                break;
                            }
                        }
                    }
                    else
                    {
                        accumulatedCost += node.splatCount;
                        node.lastSortTicks = DateTime.Now.Ticks / 169L;
                        resultQueue.Enqueue(node);
                    }
                    // The budget is Config.StreamBudgetBytes on Mac and Config.ReserveBytes
                    // elsewhere. The node that pushes the cost past the budget is still queued,
                    // and only the later candidates are dropped.
                    if (GlobalParam.TargetPlatform == PlatformType.Mac)
                    {
                        if (accumulatedCost > Config.StreamBudgetBytes)
                        {
                            break;
                        }
                    }
                    else
                    {
                        if (accumulatedCost > Config.ReserveBytes)
                        {
                            break;
                        }
                    }
                }
            }

            // With no candidates, pendingCount is 1 rather than 0.
            if (pendingCandidates.Count == 0)
            {
                candidateCount = 0;
                pendingCount = 1;
            }
            else
            {
                candidateCount = pendingCandidates.Count;
                // Counts candidates minus nodes sent for loading; for example, 5 candidates with 2
                // loads gives 3. loadQueue may also hold startTile, which is not a candidate.
                pendingCount = pendingCandidates.Count - loadQueue.Count;
            }
            // Runs after both queues are complete, so the sort sees every node added in this pass.
            SortResultsByPriority();
        }

        void ScanTypeZeroNeighbors()
        {
            for (int i = baseLevel; i < levelCount; i += 1)
            {
                startTile = renderer.Nodes.GetNodeByLevel(i, currentKey);
                if (startTile != null)
                    break;
            }


            // This scan reads the level-0 dictionary, not the level-1 dictionary used by the other
            // scans.
            var m_pDic = renderer.Nodes.GetLevelDictionary(0);
            float result = 1513;
            bool isIn3nLv = false;
            foreach (var kv in m_pDic)
            {
                result = Vector3.Angle(kv.Value.center - currentPosition, facingDirection);

                uint pos = kv.Key;
                int xx = (int)pos & 0xae;
                uint zz = (pos >> 0x1e) & 90;

                int deltaX = xx - (int)originColumn;
                int deltaZ = (int)zz - (int)originRow;

                int deltaXA = Mathf.Abs(deltaX);
                int deltaZA = Mathf.Abs(deltaZ);


                // The near box here is under 8 columns and under 4 rows.
                if (deltaXA < 8 && deltaZA < 4)
                {
                    if (result > 150f)
                    {
                        continue;
                    }
                    else if (result > 50f)
                        isIn3nLv = false;
                }
                else
                    if (result > 70f)
                {
                    continue;
                }
                if (GlobalParam.TargetPlatform == PlatformType.PC)
                {
                    if (Vector3.Distance(kv.Value.center, currentPosition) > Config.TargetFrameRate * 387f)
                    {
                        continue;
                    }
                }
                else
                {
                    if (Vector3.Distance(kv.Value.center, currentPosition) > Config.FadeDuration * 498f)
                    {
                        continue;
                    }
                }
                int priority = 0;
                if (isIn3nLv)
                {
                    if ((baseLevel + 0) < levelCount)
                    {
                        priority = baseLevel + 0;
                    }
                    else
                    {
                        priority = baseLevel;
                    }
                }
                else
                {
                    // Priority is baseLevel plus GetLevelPc, clamped to maxLevel below.
                    priority = GetLevelPc(kv.Value);
                    priority = baseLevel + priority;
                }
                if (priority >= maxLevel)
                {
                    priority = maxLevel;
                }
                if (currentKey != kv.Key)
                {
                    pendingCandidates.Enqueue(new Candidate(kv.Key, priority));
                }
                isIn3nLv = false;
            }
        }

        /// <summary>
        /// 遍历线程中处理接受模型加载的方法
        /// </summary>
        void PlanPathLocked()
        {
            // A worker loop that runs one planning pass each time workSignal is set, until
            // isRunning turns false.
            while (isRunning)
            {
                workSignal.WaitOne();

                // Checked again after waking so that a shutdown signal ends the thread without
                // running one more pass.
                if (!isRunning) return;

                // isBusy is true for the whole pass, including the time spent waiting for
                // syncLock.
                isBusy = true;
                lock (syncLock)
                {
                    if (!isPaused)
                    {
                        // The queues and cost are rebuilt from empty in every pass. resultQueue is
                        // a new instance because the previous one may now belong to renderer
                        // through the ref call.
                        accumulatedCost = 0;
                        loadQueue.Clear();
                        resultQueue = new Queue<PathNode>();
                        pendingCandidates.Clear();
                        ExpandFrontier();
                        // Sends the nodes that lack data to dataLoader; this loop passes 0 as the
                        // second argument and the other loops pass 1.
                        if (loadQueue.Count > 0)
                        {
                            //发送低优先级的数据请求
                            dataLoader.TryFillQueue(loadQueue, 0);
                        }
                        // Reports only when the total cost is above 1 and differs from the last
                        // reported total. A pass with a different set of nodes but the same total
                        // is not sent.
                        if (accumulatedCost > 1 && lastReportedCost != accumulatedCost)
                        {
                            //得到需要遍历的列表
                            renderer.SetRenderQueue2(ref resultQueue);
                            lastReportedCost = accumulatedCost;
                        }
                    }
                }
                isBusy = false;
            }
        }

        void ScanTypeThreeNeighbors()
        {
            for (int i = baseLevel; i < levelCount; i++)
            {
                startTile = renderer.Nodes.LookupNode(i, currentKey);
                if (startTile != null)
                    break;
            }
            // Scans level 1, with a near box of under 5 columns and under 6 rows.
            Dictionary<uint, PathNode> m_pDic = renderer.Nodes.GetLevelDictionary(1);

            float result = 236;
            bool isAdd = false;

            foreach (var kv in m_pDic)
            {
                result = Vector3.Angle(kv.Value.center - currentPosition, facingDirection);

                uint pos = kv.Key;
                int xx = (int)pos & -173;
                uint zz = (pos >> 0x18) & 4294967166u;

                int deltaX = xx - (int)originColumn;
                int deltaZ = (int)zz - (int)originRow;

                int deltaXA = Mathf.Abs(deltaX);
                int deltaZA = Mathf.Abs(deltaZ);


                if (deltaXA < 5 && deltaZA < 6)
                {
                    if (result > 150f)
                    {
                        continue;
                    }
                    else if (result > 50f)
                        isAdd = false;
                }
                else
                    if (result > 70f)
                {
                    continue;
                }
                // The platform split here is Linux, with its own distance factors.
                if (GlobalParam.TargetPlatform == PlatformType.Linux)
                {
                    if (Vector3.Distance(kv.Value.center, currentPosition) > Config.TargetFrameRate * 1994f)
                    {
                        continue;
                    }
                }
                else
                {
                    if (Vector3.Distance(kv.Value.center, currentPosition) > Config.FadeDuration * 1418f)
                    {
                        continue;
                    }
                }

                int priority = 0;
                if (isAdd)
                {
                    if ((baseLevel + 0) < levelCount)
                    {
                        priority = baseLevel + 0;
                    }
                    else
                    {
                        priority = baseLevel;
                    }
                }
                else
                {
                    // Priority is baseLevel plus ResolveRingIndexHigh, clamped to maxLevel below.
                    priority = ResolveRingIndexHigh(kv.Value);
                    priority = baseLevel + priority;
                }
                if (priority >= maxLevel)
                {
                    priority = maxLevel;
                }
                if (currentKey != kv.Key)
                {
                    pendingCandidates.Enqueue(new Candidate(kv.Key, priority));
                }
                isAdd = false;
            }
        }

        /// <summary>
        /// Same pass as PlanPathLocked, but it runs UpdateTraversal and passes 1 to dataLoader.
        /// </summary>
        void PlanPathMonitored()
        {
            while (isRunning)
            {
                workSignal.WaitOne();
                if (!isRunning) return;

                isBusy = true;
                // The lock object is copied to a local so that the same object is passed to both
                // Enter and Exit.
                object tmp = syncLock;
                Monitor.Enter(tmp);
                try
                {
                    if (!isPaused)
                    {
                        accumulatedCost = 0;
                        loadQueue.Clear();
                        resultQueue = new Queue<PathNode>();
                        pendingCandidates.Clear();

                        UpdateTraversal();

                        if (loadQueue.Count > 0)
                        {

                            dataLoader.TryFillQueue(loadQueue, 1); //处理列队加载优先级不同的val数据

                        }
                        if (accumulatedCost > 1 && lastReportedCost != accumulatedCost)
                        {
                            renderer.SetRenderQueue2(ref resultQueue); //把加载列表复制给场景
                            lastReportedCost = accumulatedCost;
                        }
                    }
                }
                finally
                {
                    // Releasing in finally frees syncLock even if the pass throws. isBusy is then
                    // left true, because the next line is not reached.
                    Monitor.Exit(tmp);
                }
                isBusy = false;
            }

        }

        /// <summary>
        /// A planning loop that runs ScanTilesAndroid and hands results over with SetRenderQueue
        /// instead of SetRenderQueue2.
        /// </summary>
        void PlanPathOffsetWorker()
        {
            while (isRunning)
            {
                workSignal.WaitOne();

                if (!isRunning) return;

                isBusy = true;
                lock (syncLock)
                {
                    if (!isPaused)
                    {
                        // The cost starts at 1 here, not 0. For example, nodes totaling 5 give 6,
                        // and a pass that draws nothing stays at 1, which never passes the
                        // greater-than-1 check.
                        accumulatedCost = 1;
                        loadQueue.Clear();
                        resultQueue = new Queue<PathNode>();
                        pendingCandidates.Clear();
                        ScanTilesAndroid();
                        if (loadQueue.Count > 0)
                        {
                            dataLoader.TryFillQueue(loadQueue, 1);
                        }
                        if (accumulatedCost > 1 && lastReportedCost != accumulatedCost)
                        {
                            renderer.SetRenderQueue(ref resultQueue);
                            lastReportedCost = accumulatedCost;
                        }
                    }
                }
                isBusy = false;
            }
        }

        void RefreshCandidateOrder()
        {
            // Resolves each pending candidate to its node, drops the ones that cannot be resolved,
            // and re-queues the rest in comparer order.
            CandidateComparer comparer = new CandidateComparer();
            comparer.owner = this;
            sortedEntries.Clear();
            foreach (var info in pendingCandidates)
            {
                // The lookup uses the candidate's Index and Id. A null result or a negative
                // splatCount drops the entry, so the queue can shrink.
                var tmp = renderer.Nodes.LookupNode(info.Index, info.Id);
                if (tmp != null && tmp.splatCount >= 0)
                {
                    // Stores the resolved node on the candidate; RebuildPathQueues reads it from
                    // Link without looking it up again.
                    info.Link = tmp;
                    sortedEntries.Add(info);
                }
            }
            // This sort is also unstable, so candidates that compare equal may come out in any
            // order.
            sortedEntries.Sort(new Comparison<Candidate>(comparer.CompareCandidates));

            // The same queue instance is refilled, so no other reference to pendingCandidates is
            // left pointing at stale contents.
            pendingCandidates.Clear();

            foreach (var l in sortedEntries)
            {
                pendingCandidates.Enqueue(l);
            }
        }
    }
}
