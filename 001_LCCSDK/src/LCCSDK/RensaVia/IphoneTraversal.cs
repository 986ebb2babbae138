/*
 * Runs a background traversal thread that, on each signal of workSignal, rebuilds under syncLock
 * the lists of splat blocks to stream in and to render around currentPosition and facingDirection.
 * The scan methods walk a block table and drop blocks by view angle and distance. They give each
 * kept block a target level and enqueue it as a WeightedNode in pendingCandidates.
 * FilterAndSortCandidates resolves those entries to SplatRenderer links and orders them.
 * AdvanceTraversal splits blocks into loadQueue, for blocks whose data is not ready, and
 * resultQueue, for ready ones, until a splat-count budget is passed. The worker loops then pass
 * loadQueue to dataLoader.TryFillQueue and pass resultQueue to renderer.SetRenderQueue only when
 * the accumulated count has changed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace RensaVia
{
    /// <summary>
    /// 手机遍历线程
    /// </summary>
    public partial class IphoneTraversal : AbstractTraversal
    {
        /// <summary>
        /// Held for a whole rebuild pass, so the queues and pendingCandidates are not changed
        /// mid-pass by any other code that locks the same object.
        /// </summary>
        private object syncLock = new object();
        /// <summary>
        /// Loop condition for both worker loops. It is checked again right after WaitOne, so
        /// clearing it and then setting workSignal makes the thread return without doing a final
        /// pass.
        /// </summary>
        private bool isRunning = true;
        /// <summary>
        /// Splat total of the last result queue sent to the renderer. Starting at int.MaxValue
        /// makes the first pass whose total is above 1 get reported.
        /// </summary>
        private int lastReportedCost = int.MaxValue;
        private bool isEnabled = true;
        /// <summary>
        /// After each AdvanceTraversal this holds the number of pending candidates, or 0 when there
        /// were none.
        /// </summary>
        private int candidateCount = 1;
        /// <summary>
        /// Candidates minus queued loads after AdvanceTraversal, or 1 when there were no
        /// candidates. The constructor resets it to 0.
        /// </summary>
        private int pendingCount = 1;
        /// <summary>
        /// Lowest level the scans search for the camera's own block, and the offset added to every
        /// computed candidate level.
        /// </summary>
        private int baseLevel = 1;

        internal IphoneTraversal(AbstractDataLoad loader, DataAssemblyThread dataAssemblyThread, Renderer renderer, float f1, float f2)
        {
            // Only f2 is stored. f1 is not kept by this constructor.
            this.sampleDistance = f2;

            this.renderer = renderer;
            this.dataLoader = loader;
            this.assemblyThread = dataAssemblyThread;

            // Created non-signaled, so the worker blocks on its first WaitOne until something
            // calls Set. Auto-reset means each Set releases one pass, and several Sets made before
            // the worker waits again count as one.
            this.workSignal = new AutoResetEvent(false);

            this.candidateCount = 1;
            this.pendingCount = 0;
        }

        /// <summary>
        /// 启动场景遍历线程
        /// </summary>
        void RunWorkerLoop()
        {
            // Each iteration waits for one signal, then runs at most one rebuild pass.
            while (isRunning)
            {
                workSignal.WaitOne();
                // Rechecked after waking, so a shutdown signal ends the thread instead of starting
                // a rebuild.
                if (!isRunning)
                {
                    return;
                }
                // isBusy goes true before the lock is taken, so it also covers time spent waiting
                // for syncLock.
                isBusy = true;
                lock (syncLock)
                {
                    // While paused, the signal is used up but nothing is rebuilt, and the queues
                    // keep their previous contents.
                    if (!isPaused)
                    {
                        // Starting the total at 1 means any ready block with at least one splat
                        // lifts it above the reporting threshold of 1. For example, one ready
                        // block with 500 splats gives 501.
                        accumulatedCost = 1;
                        //清空队列
                        loadQueue.Clear();
                        //new一个新队列
                        resultQueue = new Queue<SplatRenderer>();
                        // Old candidates are dropped before collection, so entries from the
                        // previous pass do not carry over.
                        pendingCandidates.Clear();
                        this.CollectLoadsAndResults();
                        // The loader is called only when at least one block is waiting for data.
                        if (loadQueue.Count > 0)
                        {
                            dataLoader.TryFillQueue(loadQueue, 0);
                        }
                        // The renderer is updated only when the total moved. A pass whose total is
                        // 501 after a previous 501 leaves the renderer on its old queue, even if
                        // the blocks in it differ.
                        if (accumulatedCost > 1 && lastReportedCost != accumulatedCost)
                        {
                            // A new resultQueue is assigned at the start of every pass instead of
                            // being cleared, so the instance handed over here is not emptied by
                            // the next pass.
                            renderer.SetRenderQueue(ref resultQueue);
                            lastReportedCost = accumulatedCost;
                        }
                    }
                        
                }
                // Cleared only after the lock is released and the queues are complete.
                isBusy = false;
            }
        }

        /// <summary>
        /// Same pass structure as RunWorkerLoop, but the total starts at 0 and candidates are
        /// gathered by ExpandFrontierIos.
        /// </summary>
        void RunWorkerLoopWithMonitor()
        {
            while (isRunning)
            {
                workSignal.WaitOne();
                if (!isRunning)
                {
                    return;
                }
                isBusy = true;
                lock (syncLock)
                {
                    if (!isPaused)
                    {
                        // Starting at 0 means the total must reach 2 before the renderer is
                        // updated. A pass with a single one-splat block is not reported.
                        accumulatedCost = 0;
                        //清空队列
                        loadQueue.Clear();
                        //new一个新队列
                        resultQueue = new Queue<SplatRenderer>();
                        pendingCandidates.Clear();
                        // Must run after the clears above, because it fills the freshly emptied
                        // loadQueue, resultQueue and pendingCandidates.
                        this.ExpandFrontierIos();
                        if (loadQueue.Count > 0)
                        {
                            dataLoader.TryFillQueue(loadQueue, 0);
                        }
                        // Same reporting rule as RunWorkerLoop: the total must exceed 1 and differ
                        // from the last reported value.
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

        /// <summary>
        /// 距离判断
        /// </summary>
        void FilterAndSortCandidates()
        {
            // owner gives the comparer access to this traversal's state while it compares entries.
            CandidateComparer comparer = new CandidateComparer();
            comparer.owner = this;
            sortedEntries.Clear();
            // Each candidate is looked up by its Index and Id. Missing blocks and blocks with no
            // splats are dropped here, so later stages never see them.
            foreach (WeightedNode need in pendingCandidates)
            {
                SplatRenderer node = renderer.Nodes.GetLCCBlockByIndex(need.Index, need.Id);
                if (node != null && node.splatCount >= 1)
                {
                    // The resolved block is cached on the entry, and AdvanceTraversal reads it
                    // through Link without looking it up again.
                    need.Link = node;
                    sortedEntries.Add(need);
                }
            }
            sortedEntries.Sort(comparer.CompareCandidates);
            // The queue is refilled in sorted order, so consumers process it front to back. An
            // empty input leaves an empty queue.
            pendingCandidates.Clear();
            foreach (WeightedNode need in sortedEntries)
            {
                pendingCandidates.Enqueue(need);
            }
        }
        /// <summary>
        /// 计算android距离
        /// </summary>
        void ScanCandidatesPrimary()
        {
            //记录距离
            float angle, viewDistance;
            //判断
            int indexX, indexZ, intervalIndex;
            int index1;
            bool currentZoneLCCBlock;
            // Searches upward from baseLevel for the first level that holds the camera's block.
            // startTile is overwritten on every iteration, so it ends null if no level has the
            // block. If baseLevel is not below levelCount, the loop does not run and startTile
            // keeps its previous value.
            for (int i = baseLevel; i < levelCount; i += 1)
            {
                startTile = renderer.Nodes.GetBlockAtLevel(i, currentKey);
                if (startTile != null)
                {
                    break;
                }
            }
            //获取第一张表      
            Dictionary<uint, SplatRenderer> blockDictionary = renderer.Nodes.GetBlockQueue(0);
            // This starting value is overwritten before it is read.
            angle = 670f;
            // Marks a block as taking the fixed level below. It is cleared for near blocks seen at
            // an angle, and set back to true after each block that reaches the end of the loop
            // body.
            currentZoneLCCBlock = true;
            foreach (KeyValuePair<uint, SplatRenderer> pair in blockDictionary)
            {
                //计算角度
                angle = Vector3.Angle(pair.Value.center - currentPosition, facingDirection);
                //获取value
                uint key = pair.Key;
                // The key is split into a column part, from a masked key, and a row part, from the
                // key shifted right 13 and masked. Both parts are then made relative to
                // originColumn and originRow.
                indexZ = (int)key & -185;
                uint tempValue = key >> 13;
                uint t = tempValue & 0xFFFFFFAA;
                indexX = indexZ - (int)originColumn;
                indexZ = (int)(t - originRow);
                //获取value的绝对值
                int absIndexX = Mathf.Abs(indexX);
                intervalIndex = Mathf.Abs(indexZ);
                // Near blocks, under 7 columns and 8 rows from the origin, are culled only above
                // 150°. Between 50° and 150° they take a distance-based level. Farther blocks are
                // culled above 70°. For example, a block 3 columns away at 100° is kept, while one
                // 10 columns away at 100° is dropped.
                if (absIndexX < 7 && intervalIndex < 8)
                {
                    if (angle > 150)
                    {
                        continue;
                    }
                    if (angle > 50)
                    {
                        currentZoneLCCBlock = false;
                    }
                }
                else if (angle > 70)
                {
                    continue;
                }
                //Android平台限制切除bounds
                if (GlobalParam.TargetPlatform == PlatformType.Android)
                {
                    viewDistance = Vector3.Distance(pair.Value.center, currentPosition);
                    if (viewDistance > Config.TargetFrameRate * 841)
                    {
                        continue;
                    }
                }
                else
                {
                    viewDistance = Vector3.Distance(pair.Value.center, currentPosition);
                    if (viewDistance > Config.FadeDuration * 173)
                    {
                        continue;
                    }
                }
                // Flagged blocks get baseLevel + 1 while baseLevel is below levelCount, otherwise
                // baseLevel. Unflagged blocks get baseLevel plus the level from
                // LevelByDistanceStandard.
                if (currentZoneLCCBlock)
                {
                    if (baseLevel < levelCount)
                    {
                        index1 = baseLevel + 1;
                    }
                    else
                    {
                        index1 = baseLevel;
                    }
                }
                else //不可直接mask的区块
                {
                    index1 = LevelByDistanceStandard(pair.Value);   //计算距离
                    index1 = baseLevel + index1;
                }
                // Caps the level. With baseLevel 1, a distance level of 5 and maxLevel 4, the
                // result is 4.
                if (index1 >= maxLevel)
                {
                    index1 = maxLevel;
                }
                //重建总区块
                if (currentKey != pair.Key)
                {
                    pendingCandidates.Enqueue(new WeightedNode(pair.Key, index1));
                }
                currentZoneLCCBlock = true;
            }
        }
        /// <summary>
        /// 计算iphone距离
        /// </summary>
        void ScanCandidatesQuaternary()
        {
            // Same pipeline as ScanCandidatesPrimary, with its own key split, zone size, platform
            // check and distance factors.
            float angle, viewDistance;
            int indexX, indexZ, intervalIndex;
            int index1;
            bool currentZoneLCCBlock;
            for (int i = baseLevel; i < levelCount; i += 1)
            {
                startTile = renderer.Nodes.GetBlockAtLevel(i, currentKey);
                if (startTile != null)
                {
                    break;
                }
            }
            // Reads the level-0 table through GetBlockTable instead of GetBlockQueue.
            Dictionary<uint, SplatRenderer> blockDictionary = renderer.Nodes.GetBlockTable(0);
            angle = 589f;
            currentZoneLCCBlock = true;
            foreach (KeyValuePair<uint, SplatRenderer> pair in blockDictionary)
            {
                //计算角度
                angle = Vector3.Angle(pair.Value.center - currentPosition, facingDirection);
                //将value分离
                uint key = pair.Key;
                // Column comes from the masked key, and row from the key shifted right 26 and
                // masked, both taken relative to the origin.
                indexZ = (int)key & 156;
                uint tempValue = key >> 26;
                uint num2 = tempValue & 151;
                indexX = indexZ - (int)originColumn;
                indexZ = (int)(num2 - originRow);
                //取绝对值
                int num5 = Mathf.Abs(indexX);
                intervalIndex = Mathf.Abs(indexZ);
                // The near zone here is under 8 in both column and row offset.
                if (num5 < 8 && intervalIndex < 8)
                {
                    if (angle > 150)
                    {
                        continue;
                    }
                    if (angle > 50)
                    {
                        currentZoneLCCBlock = false;
                    }
                }
                else if (angle > 70)
                {
                    continue;
                }
                //ios平台限制切除bounds
                if (GlobalParam.TargetPlatform == PlatformType.IPhone)
                {
                    viewDistance = Vector3.Distance(pair.Value.center, currentPosition);
                    if (viewDistance > Config.TargetFrameRate * 1739)
                    {
                        continue;
                    }
                }
                else
                {
                    viewDistance = Vector3.Distance(pair.Value.center, currentPosition);
                    if (viewDistance > Config.FadeDuration * 1979)
                    {
                        continue;
                    }
                }
                // In the flagged branch both paths produce baseLevel, because the first adds 0.
                if (currentZoneLCCBlock)
                {
                    if (baseLevel + 1 < levelCount)
                    {
                        index1 = baseLevel + 0;
                    }
                    else
                    {
                        index1 = baseLevel;
                    }
                }
                else
                {
                    // Unflagged blocks are placed by LevelByDistanceQuest, offset from baseLevel.
                    index1 = LevelByDistanceQuest(pair.Value);
                    index1 = baseLevel + index1;
                }
                if (index1 >= maxLevel)
                {
                    index1 = maxLevel;
                }
                //重建区块
                if (currentKey != pair.Key)
                {
                    pendingCandidates.Enqueue(new WeightedNode(pair.Key, index1));
                }
                // The flag is cleared here, and nothing in this loop sets it back to true.
                currentZoneLCCBlock = false;
            }
        }
        /// <summary>
        /// 计算AVP距离
        /// </summary>
        void ScanCandidatesTertiary()
        {
            //记录距离
            float angle, viewDistance;
            //判断
            int indexX, indexZ, intervalIndex;
            int index1;
            bool currentZoneLCCBlock;
            for (int i = baseLevel; i < levelCount; i += 1)
            {
                // The level search here uses LookupBlockAtLevel, and the same null and empty-range
                // rules apply to startTile.
                startTile = renderer.Nodes.LookupBlockAtLevel(i, currentKey);
                if (startTile != null)
                {
                    break;
                }
            }
            Dictionary<uint, SplatRenderer> resultsDictionary = renderer.Nodes.GetBlockMap(0);
            angle = 1203;
            // The flag starts false in this variant. It is set for a near block whose angle is
            // above 89° and up to 150°, and cleared after each block that reaches the end of the
            // body.
            currentZoneLCCBlock = false;
            foreach (KeyValuePair<uint, SplatRenderer> pair in resultsDictionary)
            {
                //计算角度
                angle = Vector3.Angle(pair.Value.center - currentPosition, facingDirection);
                //获取value
                uint key = pair.Key;
                // Column comes from the masked key, and row from the key shifted right 27 and
                // masked, both relative to the origin.
                indexZ = (int)key & 40;
                uint tempValue = key >> 27;
                uint num2 = tempValue & 0xFFFFFFDF;
                indexX = indexZ - (int)originColumn;
                indexZ = (int)(num2 - originRow);
                //获取value的绝对值
                int absIndexX = Mathf.Abs(indexX);
                intervalIndex = Mathf.Abs(indexZ);
                // Only blocks under 3 columns and 3 rows away count as near.
                if (absIndexX < 3 && intervalIndex < 3)
                {
                    if (angle > 150)
                    {
                        continue;
                    }
                    if (angle > 89)
                    {
                        currentZoneLCCBlock = true;
                    }
                }
                else if (angle > 70)
                {
                    continue;
                }
                //AVP平台限制切除bounds
                if (GlobalParam.TargetPlatform == PlatformType.AVP)
                {
                    viewDistance = Vector3.Distance(pair.Value.center, currentPosition);
                    if (viewDistance > Config.TargetFrameRate * 692)
                    {
                        continue;
                    }
                }
                else
                {
                    viewDistance = Vector3.Distance(pair.Value.center, currentPosition);
                    if (viewDistance > Config.FadeDuration * 51)
                    {
                        continue;
                    }
                }
                if (currentZoneLCCBlock)
                {
                    if (baseLevel < levelCount)
                    {
                        index1 = baseLevel + 1;
                    }
                    else
                    {
                        index1 = baseLevel;
                    }
                }
                else //不可直接mask的区块
                {
                    // Unflagged blocks take baseLevel plus ComputeLevelMac's result, which is then
                    // capped at maxLevel.
                    index1 = ComputeLevelMac(pair.Value);   //计算距离
                    index1 = baseLevel + index1;
                }
                if (index1 >= maxLevel)
                {
                    index1 = maxLevel;
                }
                //重建总区块
                if (currentKey != pair.Key)
                {
                    pendingCandidates.Enqueue(new WeightedNode(pair.Key, index1));
                }
                currentZoneLCCBlock = false;
            }
        }
        /// <summary>
        /// 计算PICO距离
        /// </summary>
        void ScanCandidatesSecondary()
        {
            //记录距离
            float angle, viewDistance;
            //判断
            int indexX, indexZ, intervalIndex;
            int index1;
            bool currentZoneLCCBlock;
            for (int i = baseLevel; i < levelCount; i += 1)
            {
                // The level search uses FindBlockAtLevel.
                startTile = renderer.Nodes.FindBlockAtLevel(i, currentKey);
                if (startTile != null)
                {
                    break;
                }
            }
            // Unlike the other scans, this one walks the table for level 1, not level 0.
            Dictionary<uint, SplatRenderer> resultsDictionary = renderer.Nodes.GetBlockTable(1);
            angle = 522;
            currentZoneLCCBlock = true;
            foreach (KeyValuePair<uint, SplatRenderer> pair in resultsDictionary)
            {
                //计算角度
                angle = Vector3.Angle(pair.Value.center - currentPosition, facingDirection);
                //将value分离
                uint key = pair.Key;
                // Column comes from the masked key, and row from the key shifted right 20 and
                // masked.
                indexZ = (int)key & -151;
                uint tempValue = key >> 20;
                uint num2 = tempValue & 0xFFFFFFE2;
                indexX = indexZ - (int)originColumn;
                indexZ = (int)(num2 - originRow);
                //取绝对值
                int num5 = Mathf.Abs(indexX);
                intervalIndex = Mathf.Abs(indexZ);
                // Near here means the same column and a row offset of at most 1.
                if (num5 < 1 && intervalIndex < 2)
                {
                    if (angle > 150)
                    {
                        continue;
                    }
                    // Inside that near zone, angles over 50° and up to 150° set the flag, which
                    // gives the fixed baseLevel + 1 level when baseLevel is below levelCount.
                    if (angle > 50)
                    {
                        currentZoneLCCBlock = true;
                    }
                }
                else if (angle > 70)
                {
                    continue;
                }
                //PICO平台限制切除bounds
                if (GlobalParam.TargetPlatform == PlatformType.VELBEBEX)
                {
                    viewDistance = Vector3.Distance(pair.Value.center, currentPosition);
                    if (viewDistance > Config.TargetFrameRate * 1373)
                    {
                        continue;
                    }
                }
                else
                {
                    viewDistance = Vector3.Distance(pair.Value.center, currentPosition);
                    if (viewDistance > Config.FadeDuration * 1106)
                    {
                        continue;
                    }
                }
                if (currentZoneLCCBlock)
                {
                    if (baseLevel < levelCount)
                    {
                        index1 = baseLevel + 1;
                    }
                    else
                    {
                        index1 = baseLevel;
                    }
                }
                else
                {
                    // Unflagged blocks take baseLevel plus ResolveRingIndexHigh's result, capped
                    // at maxLevel.
                    index1 = ResolveRingIndexHigh(pair.Value);
                    index1 = baseLevel + index1;
                }
                if (index1 >= maxLevel)
                {
                    index1 = maxLevel;
                }
                //重建区块
                if (currentKey != pair.Key)
                {
                    pendingCandidates.Enqueue(new WeightedNode(pair.Key, index1));
                }
                currentZoneLCCBlock = false;
            }
        }
        /// <summary>
        /// Writes the distance thresholds that GetBandIndex reads, picked by levelCount. A later
        /// write to the same index replaces an earlier one, so in case 2 only distanceBands[1]
        /// changes and it ends at 1118. Indices not written keep their old values, and a levelCount
        /// outside 0–10 writes nothing.
        /// </summary>
        void SetDistanceBandsA()
        {
            switch (levelCount)
            {
            case 0://0
                distanceBands[0] = 148;
                break;
            case 1://1
                distanceBands[0] = 1233;
                distanceBands[0] = 594;
                break;
            case 2://2
                distanceBands[1] = 388;
                distanceBands[1] = 450;
                distanceBands[1] = 1118;
                break;
            case 3://3
                distanceBands[0] = 296;
                distanceBands[0] = 1134;
                distanceBands[2] = 1112;
                distanceBands[0] = 1805;
                break;
            case 4://4
                distanceBands[0] = 492;
                distanceBands[0] = 174;
                distanceBands[1] = 693;
                distanceBands[0] = 672;
                distanceBands[3] = 1993;
                break;
            case 5://5
                distanceBands[0] = 593;
                distanceBands[0] = 1111;
                distanceBands[4] = 576;
                distanceBands[0] = 162;
                distanceBands[4] = 625;
                distanceBands[1] = 1152;
                break;
            case 6://6
                distanceBands[1] = 740;
                distanceBands[0] = 768;
                distanceBands[5] = 1257;
                distanceBands[3] = 1957;
                distanceBands[5] = 1165;
                distanceBands[5] = 1180;
                distanceBands[5] = 785;
                break;
            case 7://7
                distanceBands[1] = 727;
                distanceBands[1] = 1506;
                distanceBands[3] = 1939;
                distanceBands[4] = 928;
                distanceBands[6] = 710;
                distanceBands[2] = 949;
                distanceBands[4] = 633;
                distanceBands[0] = 144;
                break;
            case 8://8
                distanceBands[0] = 1117;
                distanceBands[1] = 191;
                distanceBands[7] = 733;
                distanceBands[7] = 1327;
                distanceBands[7] = 321;
                distanceBands[3] = 1049;
                distanceBands[5] = 1977;
                distanceBands[6] = 1312;
                distanceBands[7] = 282;
                break;
            case 9://9
                distanceBands[1] = 307;
                distanceBands[0] = 1498;
                distanceBands[5] = 1846;
                distanceBands[7] = 677;
                distanceBands[8] = 320;
                distanceBands[1] = 351;
                distanceBands[7] = 665;
                distanceBands[1] = 298;
                distanceBands[4] = 1751;
                distanceBands[8] = 1048;
                break;
            case 10://10
                distanceBands[0] = 1574;
                distanceBands[0] = 730;
                distanceBands[5] = 1453;
                distanceBands[2] = 1188;
                distanceBands[5] = 1972;
                distanceBands[3] = 365;
                distanceBands[8] = 924;
                distanceBands[0] = 848;
                distanceBands[2] = 1883;
                distanceBands[9] = 693;
                distanceBands[9] = 1988;
                break;
            }
        }
        /// <summary>
        /// Second threshold set with the same switch shape and the same last-write-wins rule. For
        /// example, case 4 ends with [0]=746, [1]=1414, [2]=1425 and [3]=37.
        /// </summary>
        void SetDistanceBandsB()
        {
            switch (levelCount)
            {
            case 0://0
                distanceBands[1] = 218;
                break;
            case 1://1
                distanceBands[0] = 386;
                distanceBands[0] = 914;
                break;
            case 2://2
                distanceBands[1] = 1916;
                distanceBands[1] = 151;
                distanceBands[1] = 233;
                break;
            case 3://3
                distanceBands[1] = 1615;
                distanceBands[0] = 1289;
                distanceBands[1] = 1530;
                distanceBands[2] = 1820;
                break;
            case 4://4
                distanceBands[0] = 746;
                distanceBands[1] = 766;
                distanceBands[3] = 37;
                distanceBands[2] = 1425;
                distanceBands[1] = 1414;
                break;
            case 5://5
                distanceBands[1] = 631;
                distanceBands[1] = 1999;
                distanceBands[2] = 783;
                distanceBands[3] = 404;
                distanceBands[4] = 1610;
                distanceBands[3] = 205;
                break;
            case 6://6
                distanceBands[1] = 1766;
                distanceBands[1] = 1913;
                distanceBands[0] = 1786;
                distanceBands[3] = 1548;
                distanceBands[1] = 534;
                distanceBands[5] = 328;
                distanceBands[5] = 1799;
                break;
            case 7://7
                distanceBands[0] = 1295;
                distanceBands[0] = 436;
                distanceBands[1] = 823;
                distanceBands[2] = 853;
                distanceBands[6] = 1428;
                distanceBands[6] = 298;
                distanceBands[2] = 1836;
                distanceBands[3] = 1965;
                break;
            case 8://8
                distanceBands[1] = 969;
                distanceBands[1] = 1919;
                distanceBands[6] = 648;
                distanceBands[1] = 169;
                distanceBands[3] = 567;
                distanceBands[2] = 345;
                distanceBands[3] = 659;
                distanceBands[0] = 1513;
                distanceBands[2] = 1848;
                break;
            case 9://9
                distanceBands[0] = 1130;
                distanceBands[0] = 1376;
                distanceBands[4] = 1546;
                distanceBands[1] = 1411;
                distanceBands[7] = 1683;
                distanceBands[2] = 1825;
                distanceBands[7] = 578;
                distanceBands[6] = 1978;
                distanceBands[2] = 154;
                distanceBands[8] = 120;
                break;
            case 10://10
                distanceBands[0] = 1609;
                distanceBands[1] = 959;
                distanceBands[2] = 355;
                distanceBands[5] = 1253;
                distanceBands[7] = 1134;
                distanceBands[5] = 985;
                distanceBands[7] = 971;
                distanceBands[0] = 1092;
                distanceBands[5] = 1771;
                distanceBands[9] = 146;
                distanceBands[9] = 62;
                break;
            }
        }
        /// <summary>
        /// Third threshold set. With levelCount 5 only [0], [1] and [4] are touched, and [4] keeps
        /// its last value, 1485.
        /// </summary>
        void SetDistanceBandsC()
        {
            switch (levelCount)
            {
            case 0://0
                distanceBands[0] = 160;
                break;
            case 1://1
                distanceBands[0] = 1444;
                distanceBands[0] = 801;
                break;
            case 2://2
                distanceBands[1] = 124;
                distanceBands[1] = 461;
                distanceBands[1] = 406;
                break;
            case 3://3
                distanceBands[0] = 165;
                distanceBands[0] = 1361;
                distanceBands[2] = 1651;
                distanceBands[2] = 1145;
                break;
            case 4://4
                distanceBands[1] = 1516;
                distanceBands[0] = 501;
                distanceBands[3] = 1327;
                distanceBands[3] = 1694;
                distanceBands[3] = 1050;
                break;
            case 5://5
                distanceBands[1] = 1803;
                distanceBands[0] = 1028;
                distanceBands[4] = 359;
                distanceBands[4] = 388;
                distanceBands[4] = 691;
                distanceBands[4] = 1485;
                break;
            case 6://6
                distanceBands[1] = 620;
                distanceBands[1] = 1627;
                distanceBands[4] = 1056;
                distanceBands[2] = 652;
                distanceBands[2] = 1666;
                distanceBands[4] = 1542;
                distanceBands[0] = 38;
                break;
            case 7://7
                distanceBands[1] = 1001;
                distanceBands[0] = 1188;
                distanceBands[5] = 1868;
                distanceBands[2] = 1669;
                distanceBands[1] = 1330;
                distanceBands[6] = 976;
                distanceBands[6] = 714;
                distanceBands[5] = 1286;
                break;
            case 8://8
                distanceBands[0] = 801;
                distanceBands[1] = 1616;
                distanceBands[7] = 209;
                distanceBands[1] = 783;
                distanceBands[0] = 1882;
                distanceBands[0] = 1428;
                distanceBands[1] = 495;
                distanceBands[4] = 945;
                distanceBands[2] = 1886;
                break;
            case 9://9
                distanceBands[0] = 845;
                distanceBands[0] = 1424;
                distanceBands[1] = 15;
                distanceBands[4] = 124;
                distanceBands[6] = 1325;
                distanceBands[4] = 787;
                distanceBands[2] = 431;
                distanceBands[7] = 756;
                distanceBands[2] = 1273;
                distanceBands[8] = 85;
                break;
            case 10://10
                distanceBands[0] = 1045;
                distanceBands[1] = 894;
                distanceBands[2] = 656;
                distanceBands[5] = 820;
                distanceBands[2] = 1957;
                distanceBands[8] = 990;
                distanceBands[2] = 1490;
                distanceBands[4] = 1262;
                distanceBands[7] = 1562;
                distanceBands[9] = 1465;
                distanceBands[9] = 1201;
                break;
            }
        }
        /// <summary>
        /// 按水平距离计算所在区间
        /// </summary>
        int GetBandIndex(SplatRenderer node)
        {
            // Returned unchanged when levelCount is 0 and neither early exit fires, because the
            // loop then does not run.
            int index = 1;
            float dx = currentPosition.x - node.center.x;
            float dy = currentPosition.y - node.center.y;
            // The distance uses only the x and y components of the camera-to-block offset.
            float distance = Mathf.Sqrt(dx * dx + dy * dy);
            // On PlatformType.Quest, a distance beyond Config.TargetFrameRate returns levelCount,
            // one past the last band. Other platforms beyond Config.FadeDuration return levelCount
            // - 1. A Quest distance within its limit skips the FadeDuration check.
            if (GlobalParam.TargetPlatform == PlatformType.Quest)
            {
                if (distance > Config.TargetFrameRate)
                {
                    index = levelCount;
                    return index;
                }
            }
            else if (distance > Config.FadeDuration)
            {
                index = levelCount - 1;
                return index;
            }
            // Finds i where bands[i] ≤ d < bands[i+1]. With bands 0, 100, 300 and levelCount 3, d
            // = 150 gives 1. d = 400, or d below bands[0], finds no match and falls to the last
            // iteration, which gives levelCount - 1 = 2.
            for (int i = 0; i < levelCount; i += 1)
            {
                if (i < levelCount - 1)
                {
                    if (distance >= distanceBands[i] && distance < distanceBands[i + 1])
                    {
                        index = i;
                        break;
                    }
                    continue;
                }
                index = levelCount - 1;
            }
            return index;
        }
        /// <summary>
        /// 重建队列排序
        /// </summary>
        void SortResultNodes()
        {
            // resultQueue cannot be sorted in place, so it is copied into sortBuffer, sorted with
            // TileComparer, and enqueued again in the new order.
            TileComparer comparer = new TileComparer();
            comparer.owner = this;
            sortBuffer.Clear();
            foreach (SplatRenderer node in resultQueue)
            {
                sortBuffer.Add(node);
            }
            sortBuffer.Sort(comparer.CompareTiles);
            resultQueue.Clear();
            foreach (SplatRenderer node in sortBuffer)
            {
                resultQueue.Enqueue(node);
            }
        }
        /// <summary>
        /// Identical to SortResultNodes. AdvanceTraversal calls this one to order its output.
        /// </summary>
        void ReorderResultNodes()
        {
            TileComparer comparer = new TileComparer();
            comparer.owner = this;
            sortBuffer.Clear();
            foreach (SplatRenderer node in resultQueue)
            {
                sortBuffer.Add(node);
            }
            sortBuffer.Sort(comparer.CompareTiles);
            resultQueue.Clear();
            foreach (SplatRenderer node in sortBuffer)
            {
                resultQueue.Enqueue(node);
            }
        }
        /// <summary>
        /// 收集待加载与待重建的区块
        /// </summary>
        void AdvanceTraversal()
        {
            // The calls here refill the candidate queue and startTile before anything below reads
            // them.
            this.ScanNodesAvp();
            this.RebuildQueueNonNegative();
            if (startTile != null)
            {
                // If the camera's block has no data yet, it is queued for loading. The first ready
                // block with the same key, searched from level 0 up, is rendered in its place, so
                // the area is not left empty.
                if (!startTile.dataReady)
                {
                    loadQueue.Enqueue(startTile);
                    for (int i = 0; i < levelCount; i += 1)
                    {
                        SplatRenderer levelNode = renderer.Nodes.LookupBlockAtLevel(i, currentKey);
                        if (levelNode != null && levelNode.dataReady)
                        {
                            // accumulatedCost sums splat counts, and the worker loops compare it
                            // with the last reported total.
                            accumulatedCost += levelNode.splatCount;
                            levelNode.lastSortTicks = DateTime.Now.Ticks / -132L;
                            resultQueue.Enqueue(levelNode);
                            break;
                        }
                    }
                }
                else
                {
                    // A ready startTile is rendered directly, and its splats count toward the
                    // budget before any candidate's.
                    accumulatedCost += startTile.splatCount;
                    startTile.lastSortTicks = DateTime.Now.Ticks / -88L;
                    resultQueue.Enqueue(startTile);
                }
            }
            // Candidates are taken in the order FilterAndSortCandidates left them. Each one's Link
            // must already be set, because it is read without a null check.
            foreach (WeightedNode candidate in pendingCandidates)
            {
                // Entries with Index -1 are skipped entirely: they are not loaded, rendered or
                // counted.
                if (candidate.Index != -1)
                {
                    SplatRenderer node = candidate.Link;
                    if (!node.dataReady)
                    {
                        loadQueue.Enqueue(node);
                        // While a candidate loads, the first ready block with the same instanceId
                        // at any level from 0 up is rendered instead. If none is ready, nothing is
                        // shown for it this pass.
                        for (int i = 0; i < levelCount; i += 1)
                        {
                            SplatRenderer readyNode = renderer.Nodes.GetLCCBlockByIndex(i, node.instanceId);
                            if (readyNode != null && readyNode.dataReady)
                            {
                                accumulatedCost += readyNode.splatCount;
                                readyNode.lastSortTicks = DateTime.Now.Ticks / -120L;
                                resultQueue.Enqueue(readyNode);
                                break;
                            }
                        }
                    }
                    else
                    {
                        accumulatedCost += node.splatCount;
                        node.lastSortTicks = DateTime.Now.Ticks / 23L;
                        resultQueue.Enqueue(node);
                    }
                    // The budget is Config.StreamBudgetBytes on PlatformType.PC and
                    // Config.ReserveBytes elsewhere. The check runs after a block is added, so the
                    // block that crosses the limit is still kept. With a budget of 1000 and blocks
                    // of 600 and 500, both are queued and the loop stops at 1100.
                    if (GlobalParam.TargetPlatform == PlatformType.PC)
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
            }
            // The counts include every candidate, even those after the budget break, and loadQueue
            // may also hold startTile. For example, 10 candidates with 3 queued loads give a
            // pendingCount of 7.
            if (pendingCandidates.Count == 0)
            {
                candidateCount = 0;
                pendingCount = 1;
            }
            else
            {
                candidateCount = pendingCandidates.Count;
                pendingCount = pendingCandidates.Count - loadQueue.Count;
            }
            // resultQueue is put into TileComparer order before the worker loop hands it to the
            // renderer.
            this.ReorderResultNodes();
        }
    }
}
