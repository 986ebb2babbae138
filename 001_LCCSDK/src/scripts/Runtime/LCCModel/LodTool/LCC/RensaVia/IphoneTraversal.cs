/*
 * Camera-driven tile traversal runs on a background worker thread. TraverseSegment, on the
 * caller's thread, stores the camera position, direction and frame context under syncLock and
 * signals workSignal. RunLockedLoadLoop then clears the queues and runs ScanTilesMac under the
 * same lock. It hands any tiles still to be loaded to the data loader and passes the result queue
 * to the renderer. The RebuildPending methods and SortResultQueue2 reorder the candidate and
 * result queues in place with comparers that read this instance.
 */
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace RensaVia
{
    public partial class IphoneTraversal : AbstractTraversal
    {
        AutoResetEvent workSignal;//线程遍历等待
        /// <summary>
        /// Set by the worker for the length of a pass; while it is true, TraverseSegment drops
        /// camera updates instead of queuing them.
        /// </summary>
        bool isBusy;//是否在遍历
        Vector3 currentPosition;//相机位置
        Vector3 facingDirection;//相机方向
        FrameContext latestPose;

        float sampleDistance;
        float[] distanceBands;//输出分层
        uint currentKey;
        /// <summary>
        /// Holds the return value of renderer.TryGetCell; when it is true, the worker skips the
        /// whole scan.
        /// </summary>
        bool isPaused;
        uint originColumn;//相机所在格子
        uint originRow;//相机所在格子

        private Queue<Candidate> pendingCandidates;//以网格为单位的遍历队列
        private Queue<PathNode> loadQueue;//待加载队列
        private Queue<PathNode> resultQueue;//以小树为单位的数据队列
        private List<PathNode> sortBuffer;
        private List<Candidate> sortedEntries;//以网格为单位的排序后的遍历队列
        private Renderer renderer;//渲染方法
        private AbstractDataLoad dataLoader;

        private DataAssemblyThread assemblyThread;
        Thread workerThread;
        int levelCount;
        int accumulatedCost;
        PathNode startTile;
        int maxLevel;

        /// <summary>
        /// Looks up each pending candidate's node with GetLCCITreeNode and keeps only those with at
        /// least one splat, storing the node in Link. Those candidates are sorted and re-enqueued,
        /// so candidates with no node or no splats are dropped.
        /// </summary>
        private void RebuildPendingStrictNodes()
        {
            CandidateComparer comparer = new CandidateComparer();
            comparer.owner = this;
            sortedEntries.Clear();
            foreach (var item in pendingCandidates)
            {
                var iTreeNode = renderer.Nodes.GetLCCITreeNode(item.Index, item.Id);
                if (iTreeNode != null && iTreeNode.splatCount >= 1)
                {
                    item.Link = iTreeNode;
                    sortedEntries.Add(item);
                }
            }

            sortedEntries.Sort(comparer.CompareCandidates);
            pendingCandidates.Clear();
            foreach (var item in sortedEntries)
            {
                pendingCandidates.Enqueue(item);
            }
        }

        /// <summary>
        /// 遍历线程
        /// </summary>
        private void RunLockedLoadLoop()
        {
            while (isRunning)
            {
                // Blocks until TraverseSegment calls Set; because the event auto-resets, several
                // Sets before this wait produce only one pass.
                workSignal.WaitOne();
                // Rechecked after waking so a Set made during shutdown ends the thread without
                // running a pass.
                if (!isRunning)
                {
                    return;
                }
                isBusy = true;
                //粗略的防止遍历时，主线程调用
                lock (syncLock)
                {
                    if (isPaused == false)
                    {
                        accumulatedCost = 0;
                        loadQueue.Clear();
                        // A new queue is allocated instead of clearing the old one, so a queue
                        // passed to the renderer in an earlier pass is not emptied here.
                        resultQueue = new Queue<PathNode>();
                        pendingCandidates.Clear();
                        ScanTilesMac();
                        if (loadQueue.Count > 0)
                        {
                            dataLoader.TryFillQueue(loadQueue, 1);
                        }

                        // Uploads only when the cost is above 1 and has changed; for example, a
                        // cost of 5 in two passes in a row uploads once.
                        if (accumulatedCost > 1 && lastReportedCost != accumulatedCost)
                        {
                            //放入GPU
                            renderer.SetRenderQueue2(ref resultQueue);
                            lastReportedCost = accumulatedCost;
                        }
                    }
                }
                isBusy = false;
            }
        }

        /// <summary>
        /// Only records the level as maxLevel.
        /// </summary>
        internal override void VisitNode(int level)
        {
            maxLevel = level;
        }

        /// <summary>
        /// Same filter, sort and re-enqueue as RebuildPendingStrictNodes, but resolves nodes
        /// through GetLCCITreeChild.
        /// </summary>
        private void RebuildPendingRawNodes()
        {
            CandidateComparer comparer = new CandidateComparer();
            comparer.owner = this;
            sortedEntries.Clear();
            foreach (var item in pendingCandidates)
            {
                var iTreeNode = renderer.Nodes.GetLCCITreeChild(item.Index, item.Id);
                if (iTreeNode != null && iTreeNode.splatCount >= 1)
                {
                    item.Link = iTreeNode;
                    sortedEntries.Add(item);
                }
            }

            sortedEntries.Sort(comparer.CompareCandidates);
            pendingCandidates.Clear();
            foreach (var item in sortedEntries)
            {
                pendingCandidates.Enqueue(item);
            }
        }

        /// <summary>
        /// Copies resultQueue into sortBuffer, sorts it with TileComparer and refills the same
        /// queue in sorted order.
        /// </summary>
        private void SortResultQueue2()
        {
            TileComparer comparer = new TileComparer();
            comparer.owner = this;
            sortBuffer.Clear();
            foreach (var item in resultQueue)
            {
                sortBuffer.Add(item);
            }

            sortBuffer.Sort(comparer.CompareTiles);
            resultQueue.Clear();
            foreach (var item in sortBuffer)
            {
                resultQueue.Enqueue(item);
            }
        }

        /// <summary>
        /// 设置遍历上下文
        /// </summary>
        /// <param name="loaderCamPos">摄像机位置 </param>
        /// <param name="loaderForward">摄像机方向</param>
        internal override void TraverseSegment(Vector3 loaderCamPos, Vector3 loaderForward, FrameContext packet, Barrier[] barriers)
        {
            // Skipped while the worker is mid-pass, so the pose of this call is lost rather than
            // buffered.
            if (isBusy == true)
            {
                return;
            }
            if (isEnabled == false)
            {
                return;
            }
            lock (syncLock)
            {
                //遍历线程设置参数
                currentPosition = loaderCamPos;
                // The cell key, column and row are filled by the renderer for the new position
                // before the worker is woken.
                isPaused = renderer.TryGetCell(currentPosition, out currentKey, out originColumn, out originRow);
                facingDirection = loaderForward;
                latestPose = packet;
                workSignal.Set();
            }
        }

        /// <summary>
        /// Enables traversal; until this is called, TraverseSegment returns without signalling the
        /// worker.
        /// </summary>
        internal override void Descend()
        {
            isEnabled = true;
        }

        private void RebuildPendingNonNegative()
        {
            CandidateComparer comparer = new CandidateComparer();
            comparer.owner = this;
            sortedEntries.Clear();
            foreach (var item in pendingCandidates)
            {
                var iTreeNode = renderer.Nodes.GetLCCITreeGrandChild(item.Index, item.Id);
                // Unlike the other two rebuild methods, >= 0 also keeps nodes whose splat count is
                // zero.
                if (iTreeNode != null && iTreeNode.splatCount >= 0)
                {
                    item.Link = iTreeNode;
                    sortedEntries.Add(item);
                }
            }

            sortedEntries.Sort(comparer.CompareCandidates);
            pendingCandidates.Clear();
            foreach (var item in sortedEntries)
            {
                pendingCandidates.Enqueue(item);
            }
        }
    }
}
