/*
 * Loads splat cells near a moving viewer on one background thread. A Start method creates the two
 * queues and the sort list, then launches a single thread on one of the loop methods, and that
 * thread blocks on an AutoResetEvent. While update_isdone is set, an UpdateViewerRegion call
 * stores the position, looks up the strip through renderer.TryGetCell and signals the event
 * whenever the strip ID changes. The woken loop gathers in-range cells into updataQueue, sorts
 * them nearest first, swaps that queue with dataQueue and dispatches loads for cells that are not
 * ready, pausing between dispatches. Stop methods clear exitThread, wake and join the thread, then
 * drop the collections, so a Start must precede any update that wakes a loop.
 */
using RensaVia;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace RensaVia
{
    public class DataCacheThread
    {
        /// <summary>
        /// The single worker thread. Start methods create one only when this is null, but they
        /// replace the queues and list either way; every Stop method joins the thread and sets this
        /// back to null.
        /// </summary>
        Thread thd = null;
        Renderer renderer;
        DataLoader dataLoader;

        /// <summary>
        /// Gates every UpdateViewerRegion variant: while false, positions are ignored and the
        /// worker is never woken. Some Start methods leave it false, so an Enable call is needed
        /// first; others set it true.
        /// </summary>
        bool update_isdone;

        /// <summary>
        /// Run flag for the loops: true keeps them going. Stop methods set it false before
        /// signalling, so the woken loop sees false and leaves.
        /// </summary>
        bool exitThread = true;

        /// <summary>
        /// Created unsignalled. Each Set releases one WaitOne and then resets, so several strip
        /// changes made before the worker wakes collapse into a single pass.
        /// </summary>
        AutoResetEvent autoResetEvent;

        /// <summary>
        /// Cells whose center lies farther than this, measured as full 3D distance, from currPos
        /// are left out of a pass: 100 for the four platform types the constructor checks, 300
        /// otherwise.
        /// </summary>
        float maxLoadRange;

        /// <summary>
        /// Written by the UpdateViewerRegion variants and read by the worker thread while filtering
        /// and sorting.
        /// </summary>
        Vector3 currPos;
        /// <summary>
        /// Starting value differs from the initial currStripID, so the first enabled update signals
        /// the worker unless the looked-up ID equals this value.
        /// </summary>
        uint prevStripID = 2147483647;
        bool isFind;
        uint col_id, row_id;
        uint currStripID = 0;
        int maxLOD;

        /// <summary>
        /// dataQueue is the order the worker is dispatching from; updataQueue is rebuilt on each
        /// pass, and the two are swapped once it is ready.
        /// </summary>
        Queue<SplatRenderer> dataQueue;
        Queue<SplatRenderer> updataQueue;

        /// <summary>
        /// Holds dataQueue for the moment of the swap.
        /// </summary>
        Queue<SplatRenderer> temp;

        /// <summary>
        /// Scratch list used only for sorting, because a Queue cannot be sorted in place.
        /// </summary>
        List<SplatRenderer> priorList;

        /// <summary>
        /// Raised by an update when the strip changes and cleared by the worker right after its
        /// swap. It is checked before each dispatch, so a move abandons the rest of a stale
        /// ordering.
        /// </summary>
        bool stripChanged = false;


        /// <summary>
        /// Needs renderer.Nodes and its EEBHOKBMJEC member to be set already, because maxLOD is
        /// read here once and never refreshed.
        /// </summary>
        internal DataCacheThread(Renderer renderer_, DataLoader data_)
        {
            renderer = renderer_;
            dataLoader = data_;
            if (GlobalParam.TargetPlatform == PlatformType.Android || GlobalParam.TargetPlatform == PlatformType.iOS || GlobalParam.TargetPlatform == PlatformType.Velbebex || GlobalParam.TargetPlatform == PlatformType.Quest)
            {
                maxLoadRange = 100;
            }
            else
            {
                maxLoadRange = 300;
            }

            // For example, a totalLevel of 5 gives maxLOD 4, the value passed to the dictionary
            // getters on every pass.
            maxLOD = renderer.Nodes.EEBHOKBMJEC.totalLevel - 1;
            // Unsignalled, so a newly started loop waits for its first update or stop.
            autoResetEvent = new AutoResetEvent(false);
        }

        internal void DisableProcessing()
        {
            update_isdone = false;
        }

        internal void EnableProcessing()
        {
            update_isdone = true;
        }

        /// <summary>
        /// Waits 41 ms before its first wait, builds each pass with prepareAndSortCurLodCurArea and
        /// dispatches only cells with more than one splat, sleeping 193 ms after each dispatch.
        /// </summary>
        private void primaryWorkerLoop2()
        {
            Thread.Sleep(41);
            while (exitThread)
            {
                // Blocks until an update signals a strip change or a Stop method signals shutdown.
                autoResetEvent.WaitOne();

                // Stop methods set the event right after clearing exitThread. This check keeps
                // that wake-up from starting a pass on queues that are about to be nulled.
                if (!exitThread)
                    break;

                prepareAndSortCurLodCurArea();

                // After the swap the fresh ordering becomes dataQueue, and the previous queue is
                // reused as the next pass's updataQueue, so no queue is allocated per pass.
                temp = dataQueue;
                dataQueue = updataQueue;
                updataQueue = temp;
                // Cleared after the swap, so only a strip change that arrives during dispatch cuts
                // this pass short.
                stripChanged = false;

                foreach (SplatRenderer data in dataQueue)
                {
                    if (stripChanged)
                    {
                        stripChanged = true;
                        break;
                    }
                    // Skips cells that are already loaded or too small. The Sleep spaces out
                    // dispatches, so a pass over n pending cells takes about n × 193 ms.
                    if (data.splatCount > 1 && !data.dataReady)
                    {
                        dataLoader.LoadCellDispatch(data);
                        Thread.Sleep(193);
                    }
                }
            }
        }

        internal void EnableProcessing2()
        {
            update_isdone = true;
        }

        /// <summary>
        /// Rebuilds updataQueue from the dictionary that renderer.Nodes.MCJOFDGLJBE returns for
        /// maxLOD, keeps only cells within maxLoadRange, then orders them with sortByDistance. With
        /// a range of 100, a center 120 units away is dropped.
        /// </summary>
        private void prepareAndSortCurLodCurArea()
        {
            Dictionary<uint, SplatRenderer> lod_datas = renderer.Nodes.MCJOFDGLJBE(maxLOD);
            // The queue still holds entries from two passes back, because it was swapped out of
            // dataQueue, so it must be emptied first.
            updataQueue.Clear();
            foreach (KeyValuePair<uint, SplatRenderer> v in lod_datas)
            {
                if (Vector3.Distance(v.Value.center, currPos) > maxLoadRange)
                    continue;
                updataQueue.Enqueue(v.Value);
            }
            sortByDistance();
        }

        /// <summary>
        /// Allocates the collections and starts primaryWorkerLoop, but leaves update_isdone false,
        /// so EnableProcessing must run before any update can wake the thread.
        /// </summary>
        internal void StartPrimaryWorker()
        {
            dataQueue = new Queue<SplatRenderer>();
            updataQueue = new Queue<SplatRenderer>();
            priorList = new List<SplatRenderer>();

            if (thd == null)
            {
                thd = new Thread(primaryWorkerLoop);
                // Set before Start so the loop's while check passes on entry, including after an
                // earlier Stop cleared it.
                exitThread = true;
                thd.Start();
            }
            update_isdone = false;
        }

        /// <summary>
        /// Order matters: clear the run flag, Set to release WaitOne, then Join. The dispatch loop
        /// checks only stripChanged, so Join can wait out the rest of a running pass and its
        /// sleeps; variants that set stripChanged true let the pass break at its next item.
        /// </summary>
        internal void StopPrimaryWorker()
        {
            stripChanged = false;
            exitThread = false;

            if (thd != null)
            {
                autoResetEvent.Set();
                thd.Join();
                thd = null;
            }

            // The collections are released only after Join, when the worker can no longer be
            // iterating them. A later Start allocates new ones.
            if (dataQueue != null)
            {
                dataQueue.Clear();
                dataQueue = null;
            }
            if (updataQueue != null)
            {
                updataQueue.Clear();
                updataQueue = null;
            }

            if (priorList != null)
            {
                priorList.Clear();
                priorList = null;
            }
        }

        /// <summary>
        /// Same shutdown sequence as StopPrimaryWorker, leaving stripChanged false so a running
        /// pass finishes before the thread exits.
        /// </summary>
        internal void StopPrimaryWorker2()
        {
            stripChanged = false;
            exitThread = false;

            if (thd != null)
            {
                autoResetEvent.Set();
                thd.Join();
                thd = null;
            }

            if (dataQueue != null)
            {
                dataQueue.Clear();
                dataQueue = null;
            }
            if (updataQueue != null)
            {
                updataQueue.Clear();
                updataQueue = null;
            }

            if (priorList != null)
            {
                priorList.Clear();
                priorList = null;
            }
        }

        /// <summary>
        /// Runs on the caller's thread. Movement within one strip only updates currPos, which the
        /// next pass uses for filtering and sorting; crossing into another strip wakes the worker.
        /// </summary>
        internal void UpdateViewerRegion(Vector3 pos_)
        {
            if (!update_isdone)
                return;
            currPos = pos_;
            // The strip ID from TryGetCell is compared with the last one seen, so a sequence of
            // IDs such as 7, 7, 8 signals once, at 8.
            isFind = renderer.TryGetCell(currPos, out currStripID, out col_id, out row_id);
            if (currStripID != prevStripID)
            {
                // Setting stripChanged stops a pass in progress at its next item, and the event
                // already set makes the loop's next WaitOne return at once for a fresh pass from
                // the new position.
                autoResetEvent.Set();
                stripChanged = true;
                prevStripID = currStripID;
            }
        }

        /// <summary>
        /// Waits 101 ms, builds each pass with prepareAndSortCurLodCurArea2 and dispatches any cell
        /// with at least one splat that is not ready, sleeping 28 ms between dispatches.
        /// </summary>
        private void tertiaryWorkerLoop()
        {
            Thread.Sleep(101);
            while (exitThread)
            {
                autoResetEvent.WaitOne();

                if (!exitThread)
                    break;

                prepareAndSortCurLodCurArea2();

                temp = dataQueue;
                dataQueue = updataQueue;
                updataQueue = temp;
                stripChanged = false;

                foreach (SplatRenderer data in dataQueue)
                {
                    if (stripChanged)
                    {
                        // Resets the flag on the way out; the event set alongside it still
                        // triggers the next pass.
                        stripChanged = false;
                        break;
                    }
                    if (data.splatCount > 0 && !data.dataReady)
                    {
                        dataLoader.LoadCellDispatch(data);
                        Thread.Sleep(28);
                    }
                }
            }
        }

        internal void DisableProcessing2()
        {
            update_isdone = false;
        }

        /// <summary>
        /// Same steps as UpdateViewerRegion.
        /// </summary>
        internal void UpdateViewerRegion2(Vector3 pos_)
        {
            if (!update_isdone)
                return;
            currPos = pos_;
            isFind = renderer.TryGetCell(currPos, out currStripID, out col_id, out row_id);
            if (currStripID != prevStripID)
            {
                autoResetEvent.Set();
                stripChanged = true;
                prevStripID = currStripID;
            }
        }

        /// <summary>
        /// Sets stripChanged true before signalling, so a pass in progress breaks at its next item
        /// and Join returns sooner.
        /// </summary>
        internal void StopTertiaryWorker()
        {
            stripChanged = true;
            exitThread = false;
            if (thd != null)
            {
                autoResetEvent.Set();
                thd.Join();
                thd = null;
            }

            if (dataQueue != null)
            {
                dataQueue.Clear();
                dataQueue = null;
            }
            if (updataQueue != null)
            {
                updataQueue.Clear();
                updataQueue = null;
            }
            if (priorList != null)
            {
                priorList.Clear();
                priorList = null;
            }
        }

        /// <summary>
        /// Starts delayedWorkerLoop with updates enabled at once. A Set made during the loop's
        /// initial 5000 ms sleep stays signalled, so the first WaitOne then returns immediately.
        /// </summary>
        internal void StartDelayedWorker()
        {
            dataQueue = new Queue<SplatRenderer>();
            updataQueue = new Queue<SplatRenderer>();
            priorList = new List<SplatRenderer>();

            if (thd == null)
            {
                thd = new Thread(delayedWorkerLoop);
                exitThread = true;
                thd.Start();
            }
            update_isdone = true;
        }

        /// <summary>
        /// Same filtering as prepareAndSortCurLodCurArea: the MCJOFDGLJBE dictionary for maxLOD,
        /// the range check, then sortByDistance.
        /// </summary>
        private void prepareAndSortCurLodCurArea2()
        {
            Dictionary<uint, SplatRenderer> lod_datas = renderer.Nodes.MCJOFDGLJBE(maxLOD);
            updataQueue.Clear();
            foreach (KeyValuePair<uint, SplatRenderer> v in lod_datas)
            {
                if (Vector3.Distance(v.Value.center, currPos) > maxLoadRange)
                    continue;
                updataQueue.Enqueue(v.Value);
            }
            sortByDistance();
        }

        /// <summary>
        /// Same shutdown sequence, leaving a running pass to finish.
        /// </summary>
        internal void StopDelayedWorker()
        {
            stripChanged = false;
            exitThread = false;

            if (thd != null)
            {
                autoResetEvent.Set();
                thd.Join();
                thd = null;
            }

            if (dataQueue != null)
            {
                dataQueue.Clear();
                dataQueue = null;
            }
            if (updataQueue != null)
            {
                updataQueue.Clear();
                updataQueue = null;
            }

            if (priorList != null)
            {
                priorList.Clear();
                priorList = null;
            }
        }

        /// <summary>
        /// Same shutdown sequence, with stripChanged raised so a running pass breaks early.
        /// </summary>
        internal void StopDelayedWorker2()
        {
            stripChanged = true;
            exitThread = false;
            if (thd != null)
            {
                autoResetEvent.Set();
                thd.Join();
                thd = null;
            }
            if (dataQueue != null)
            {
                dataQueue.Clear();
                dataQueue = null;
            }
            if (updataQueue != null)
            {
                updataQueue.Clear();
                updataQueue = null;
            }
            if (priorList != null)
            {
                priorList.Clear();
                priorList = null;
            }
        }

        /// <summary>
        /// Same steps as UpdateViewerRegion.
        /// </summary>
        internal void UpdateViewerRegion3(Vector3 pos_)
        {
            if (!update_isdone)
                return;
            currPos = pos_;
            isFind = renderer.TryGetCell(currPos, out currStripID, out col_id, out row_id);
            if (currStripID != prevStripID)
            {
                autoResetEvent.Set();
                stripChanged = true;
                prevStripID = currStripID;
            }
        }

        /// <summary>
        /// Same shutdown sequence, with stripChanged raised so a running pass breaks early.
        /// </summary>
        internal void StopPrimaryWorker3()
        {
            stripChanged = true;
            exitThread = false;
            if (thd != null)
            {
                autoResetEvent.Set();
                thd.Join();
                thd = null;
            }

            if (dataQueue != null)
            {
                dataQueue.Clear();
                dataQueue = null;
            }
            if (updataQueue != null)
            {
                updataQueue.Clear();
                updataQueue = null;
            }
            if (priorList != null)
            {
                priorList.Clear();
                priorList = null;
            }
        }

        internal void DisableProcessing3()
        {
            update_isdone = false;
        }

        /// <summary>
        /// Same shutdown sequence, leaving a running pass to finish.
        /// </summary>
        internal void StopWorker()
        {
            stripChanged = false;
            exitThread = false;
            if (thd != null)
            {
                autoResetEvent.Set();
                thd.Join();
                thd = null;
            }
            if (dataQueue != null)
            {
                dataQueue.Clear();
                dataQueue = null;
            }
            if (updataQueue != null)
            {
                updataQueue.Clear();
                updataQueue = null;
            }
            if (priorList != null)
            {
                priorList.Clear();
                priorList = null;
            }
        }

        /// <summary>
        /// Same shutdown sequence, leaving a running pass to finish.
        /// </summary>
        internal void StopWorker2()
        {
            stripChanged = false;
            exitThread = false;
            if (thd != null)
            {
                autoResetEvent.Set();
                thd.Join();
                thd = null;
            }

            if (dataQueue != null)
            {
                dataQueue.Clear();
                dataQueue = null;
            }
            if (updataQueue != null)
            {
                updataQueue.Clear();
                updataQueue = null;
            }
            if (priorList != null)
            {
                priorList.Clear();
                priorList = null;
            }
        }

        /// <summary>
        /// Same steps as UpdateViewerRegion.
        /// </summary>
        internal void UpdateViewerRegion4(Vector3 pos_)
        {
            if (!update_isdone)
                return;
            currPos = pos_;

            isFind = renderer.TryGetCell(currPos, out currStripID, out col_id, out row_id);
            if (currStripID != prevStripID)
            {
                autoResetEvent.Set();
                stripChanged = true;
                prevStripID = currStripID;
            }
        }

        /// <summary>
        /// The slowest loop: it waits 5000 ms before its first wait and sleeps 1000 ms after each
        /// dispatch, so 10 pending cells take about 10 s unless a strip change cuts the pass short.
        /// </summary>
        private void delayedWorkerLoop()
        {
            Thread.Sleep(5000);
            while (exitThread)
            {
                autoResetEvent.WaitOne();

                if (!exitThread)
                    break;

                prepareAndSortCurLodCurArea2();

                temp = dataQueue;
                dataQueue = updataQueue;
                updataQueue = temp;
                stripChanged = false;

                foreach (SplatRenderer data in dataQueue)
                {
                    if (stripChanged)
                    {
                        stripChanged = false;
                        break;
                    }
                    if (data.splatCount > 0 && !data.dataReady)
                    {
                        dataLoader.LoadCellDispatch(data);

                        Thread.Sleep(1000);
                    }
                }
            }
        }

        /// <summary>
        /// Starts primaryWorkerLoop2 with updates enabled, so the first strip change signals it
        /// without an Enable call.
        /// </summary>
        internal void StartPrimaryWorker2()
        {
            dataQueue = new Queue<SplatRenderer>();
            updataQueue = new Queue<SplatRenderer>();
            priorList = new List<SplatRenderer>();

            if (thd == null)
            {
                thd = new Thread(primaryWorkerLoop2);
                exitThread = true;
                thd.Start();
            }
            update_isdone = true;
        }

        /// <summary>
        /// Copies updataQueue into priorList, sorts by squared distance on x and y only, then
        /// refills the queue in that order. With currPos (0,0,0), centers at (3,4,z) and (1,1,z)
        /// give 25 and 2, so the second is queued first.
        /// </summary>
        private void sortByDistance()
        {
            float dx1, dy1, dis1, dx2, dy2, dis2;
            priorList.Clear();
            foreach (SplatRenderer data in updataQueue)
            {
                priorList.Add(data);
            }
            priorList.Sort((x, y) =>
            {
                // The comparer reads currPos, which an update can change on another thread during
                // the sort.
                dx1 = currPos.x - x.center.x;
                dy1 = currPos.y - x.center.y;
                dis1 = dx1 * dx1 + dy1 * dy1;

                dx2 = currPos.x - y.center.x;
                dy2 = currPos.y - y.center.y;
                dis2 = dx2 * dx2 + dy2 * dy2;

                int result = 0;
                // Maps the sign of the float difference to -1, 0 or 1. Casting the difference to
                // int would turn any gap below 1 into 0 and treat the two cells as equal.
                if (dis1 - dis2 > 0)
                    result = 1;
                else if (dis1 - dis2 < 0)
                    result = -1;
                return result;
            });
            // List.Sort is not stable, so cells at equal distance end up in no guaranteed relative
            // order.
            updataQueue.Clear();
            foreach (SplatRenderer data in priorList)
            {
                updataQueue.Enqueue(data);
            }
        }

        /// <summary>
        /// Same shutdown sequence, with stripChanged raised so a running pass breaks early.
        /// </summary>
        internal void StopWorker3()
        {
            stripChanged = true;
            exitThread = false;
            if (thd != null)
            {
                autoResetEvent.Set();
                thd.Join();
                thd = null;
            }

            if (dataQueue != null)
            {
                dataQueue.Clear();
                dataQueue = null;
            }
            if (updataQueue != null)
            {
                updataQueue.Clear();
                updataQueue = null;
            }
            if (priorList != null)
            {
                priorList.Clear();
                priorList = null;
            }
        }

        /// <summary>
        /// Same steps as UpdateViewerRegion.
        /// </summary>
        internal void UpdateViewerRegion5(Vector3 pos_)
        {
            if (!update_isdone)
                return;
            currPos = pos_;
            isFind = renderer.TryGetCell(currPos, out currStripID, out col_id, out row_id);
            if (currStripID != prevStripID)
            {
                autoResetEvent.Set();
                stripChanged = true;
                prevStripID = currStripID;
            }
        }

        /// <summary>
        /// Same steps as UpdateViewerRegion.
        /// </summary>
        internal void UpdateViewerRegion6(Vector3 pos_)
        {
            if (!update_isdone)
                return;
            currPos = pos_;

            isFind = renderer.TryGetCell(currPos, out currStripID, out col_id, out row_id);
            if (currStripID != prevStripID)
            {
                autoResetEvent.Set();
                stripChanged = true;
                prevStripID = currStripID;
            }
        }

        /// <summary>
        /// Same ordering as sortByDistance; called from prepareAndSortCurLodCurArea4.
        /// </summary>
        private void sortByDistance2()
        {
            float dx1, dy1, dis1, dx2, dy2, dis2;
            priorList.Clear();
            foreach (SplatRenderer data in updataQueue)
            {
                priorList.Add(data);
            }
            priorList.Sort((x, y) =>
            {
                dx1 = currPos.x - x.center.x;
                dy1 = currPos.y - x.center.y;
                dis1 = dx1 * dx1 + dy1 * dy1;

                dx2 = currPos.x - y.center.x;
                dy2 = currPos.y - y.center.y;
                dis2 = dx2 * dx2 + dy2 * dy2;

                int result = 0;
                if (dis1 - dis2 > 0)
                    result = 1;
                else if (dis1 - dis2 < 0)
                    result = -1;
                return result;
            });
            updataQueue.Clear();
            foreach (SplatRenderer data in priorList)
            {
                updataQueue.Enqueue(data);
            }
        }

        /// <summary>
        /// Starts tertiaryWorkerLoop with updates disabled; an Enable call must follow before strip
        /// changes reach it.
        /// </summary>
        internal void StartTertiaryWorker()
        {
            dataQueue = new Queue<SplatRenderer>();
            updataQueue = new Queue<SplatRenderer>();
            priorList = new List<SplatRenderer>();

            if (thd == null)
            {
                thd = new Thread(tertiaryWorkerLoop);
                exitThread = true;
                thd.Start();
            }
            update_isdone = false;
        }

        /// <summary>
        /// Starts quaternaryWorkerLoop with updates disabled, so an Enable call is needed first.
        /// </summary>
        internal void StartQuaternaryWorker()
        {
            dataQueue = new Queue<SplatRenderer>();
            updataQueue = new Queue<SplatRenderer>();
            priorList = new List<SplatRenderer>();

            if (thd == null)
            {
                thd = new Thread(quaternaryWorkerLoop);
                exitThread = true;
                thd.Start();
            }
            update_isdone = false;
        }

        internal void EnableProcessing3()
        {
            update_isdone = true;
        }

        /// <summary>
        /// Takes its cells from renderer.Nodes.MIPLBOLLJLC for maxLOD instead, applies the same
        /// range check and sorts with sortByDistance3.
        /// </summary>
        private void prepareAndSortCurLodCurArea3()
        {
            Dictionary<uint, SplatRenderer> lod_datas = renderer.Nodes.MIPLBOLLJLC(maxLOD);
            updataQueue.Clear();
            foreach (KeyValuePair<uint, SplatRenderer> v in lod_datas)
            {
                if (Vector3.Distance(v.Value.center, currPos) > maxLoadRange)
                    continue;
                updataQueue.Enqueue(v.Value);
            }
            sortByDistance3();
        }

        /// <summary>
        /// Waits 44 ms, builds each pass with prepareAndSortCurLodCurArea3 and sends ready-less
        /// cells with at least one splat to LoadCellDispatchAlt, pausing only 2 ms between them.
        /// </summary>
        private void quaternaryWorkerLoop()
        {
            Thread.Sleep(44);
            while (exitThread)
            {
                autoResetEvent.WaitOne();

                if (!exitThread)
                    break;

                prepareAndSortCurLodCurArea3();

                temp = dataQueue;
                dataQueue = updataQueue;
                updataQueue = temp;
                stripChanged = false;

                foreach (SplatRenderer data in dataQueue)
                {
                    if (stripChanged)
                    {
                        stripChanged = true;
                        break;
                    }
                    if (data.splatCount > 0 && !data.dataReady)
                    {
                        dataLoader.LoadCellDispatchAlt(data);

                        Thread.Sleep(2);
                    }
                }
            }
        }

        /// <summary>
        /// The loop StartPrimaryWorker runs: it waits 116 ms, builds each pass with
        /// prepareAndSortCurLodCurArea4, dispatches only cells with more than one splat and sleeps
        /// 36 ms between dispatches.
        /// </summary>
        private void primaryWorkerLoop()
        {
            Thread.Sleep(116);
            while (exitThread)
            {
                autoResetEvent.WaitOne();

                if (!exitThread)
                    break;

                prepareAndSortCurLodCurArea4();

                temp = dataQueue;
                dataQueue = updataQueue;
                updataQueue = temp;
                stripChanged = false;

                foreach (SplatRenderer data in dataQueue)
                {
                    if (stripChanged)
                    {
                        // Resets the flag as it abandons the pass; the pending event starts the
                        // next one.
                        stripChanged = false;
                        break;
                    }
                    if (data.splatCount > 1 && !data.dataReady)
                    {
                        dataLoader.LoadCellDispatch(data);
                        Thread.Sleep(36);
                    }
                }
            }
        }

        /// <summary>
        /// Same steps as UpdateViewerRegion.
        /// </summary>
        internal void UpdateViewerRegion7(Vector3 pos_)
        {
            if (!update_isdone)
                return;
            currPos = pos_;
            isFind = renderer.TryGetCell(currPos, out currStripID, out col_id, out row_id);
            if (currStripID != prevStripID)
            {
                autoResetEvent.Set();
                stripChanged = true;
                prevStripID = currStripID;
            }
        }

        /// <summary>
        /// Same steps as UpdateViewerRegion.
        /// </summary>
        internal void UpdateViewerRegion8(Vector3 pos_)
        {
            if (!update_isdone)
                return;
            currPos = pos_;
            isFind = renderer.TryGetCell(currPos, out currStripID, out col_id, out row_id);
            if (currStripID != prevStripID)
            {
                autoResetEvent.Set();
                stripChanged = true;
                prevStripID = currStripID;
            }
        }

        /// <summary>
        /// Same shutdown sequence, leaving a running pass to finish.
        /// </summary>
        internal void StopWorker4()
        {
            stripChanged = false;
            exitThread = false;
            if (thd != null)
            {
                autoResetEvent.Set();
                thd.Join();
                thd = null;
            }

            if (dataQueue != null)
            {
                dataQueue.Clear();
                dataQueue = null;
            }
            if (updataQueue != null)
            {
                updataQueue.Clear();
                updataQueue = null;
            }
            if (priorList != null)
            {
                priorList.Clear();
                priorList = null;
            }
        }

        internal void DisableProcessing4()
        {
            update_isdone = false;
        }

        /// <summary>
        /// Same as StartDelayedWorker: delayedWorkerLoop, with updates enabled.
        /// </summary>
        internal void StartDelayedWorker2()
        {
            dataQueue = new Queue<SplatRenderer>();
            updataQueue = new Queue<SplatRenderer>();
            priorList = new List<SplatRenderer>();

            if (thd == null)
            {
                thd = new Thread(delayedWorkerLoop);
                exitThread = true;
                thd.Start();
            }
            update_isdone = true;
        }

        /// <summary>
        /// Same as StartDelayedWorker.
        /// </summary>
        internal void StartDelayedWorker3()
        {
            dataQueue = new Queue<SplatRenderer>();
            updataQueue = new Queue<SplatRenderer>();
            priorList = new List<SplatRenderer>();

            if (thd == null)
            {
                thd = new Thread(delayedWorkerLoop);
                exitThread = true;
                thd.Start();
            }
            update_isdone = true;
        }

        /// <summary>
        /// Same steps as UpdateViewerRegion.
        /// </summary>
        internal void UpdateViewerRegion9(Vector3 pos_)
        {
            if (!update_isdone)
                return;
            currPos = pos_;

            isFind = renderer.TryGetCell(currPos, out currStripID, out col_id, out row_id);
            if (currStripID != prevStripID)
            {
                autoResetEvent.Set();
                stripChanged = true;
                prevStripID = currStripID;
            }
        }

        /// <summary>
        /// Same shutdown sequence, with stripChanged raised so a running pass breaks early.
        /// </summary>
        internal void StopWorker5()
        {
            stripChanged = true;
            exitThread = false;
            if (thd != null)
            {
                autoResetEvent.Set();
                thd.Join();
                thd = null;
            }

            if (dataQueue != null)
            {
                dataQueue.Clear();
                dataQueue = null;
            }
            if (updataQueue != null)
            {
                updataQueue.Clear();
                updataQueue = null;
            }
            if (priorList != null)
            {
                priorList.Clear();
                priorList = null;
            }
        }

        internal void DisableProcessing5()
        {
            update_isdone = false;
        }

        /// <summary>
        /// Takes its cells from renderer.Nodes.AGFBJPFFLOH for maxLOD, applies the range check and
        /// sorts with sortByDistance2.
        /// </summary>
        private void prepareAndSortCurLodCurArea4()
        {
            Dictionary<uint, SplatRenderer> lod_datas = renderer.Nodes.AGFBJPFFLOH(maxLOD);
            updataQueue.Clear();
            foreach (KeyValuePair<uint, SplatRenderer> v in lod_datas)
            {
                if (Vector3.Distance(v.Value.center, currPos) > maxLoadRange)
                    continue;
                updataQueue.Enqueue(v.Value);
            }
            sortByDistance2();
        }

        /// <summary>
        /// Same ordering as sortByDistance; called from prepareAndSortCurLodCurArea3.
        /// </summary>
        private void sortByDistance3()
        {
            float dx1, dy1, dis1, dx2, dy2, dis2;
            priorList.Clear();
            foreach (SplatRenderer data in updataQueue)
            {
                priorList.Add(data);
            }
            priorList.Sort((x, y) =>
            {
                dx1 = currPos.x - x.center.x;
                dy1 = currPos.y - x.center.y;
                dis1 = dx1 * dx1 + dy1 * dy1;

                dx2 = currPos.x - y.center.x;
                dy2 = currPos.y - y.center.y;
                dis2 = dx2 * dx2 + dy2 * dy2;

                int result = 0;
                if (dis1 - dis2 > 0)
                    result = 1;
                else if (dis1 - dis2 < 0)
                    result = -1;
                return result;
            });
            updataQueue.Clear();
            foreach (SplatRenderer data in priorList)
            {
                updataQueue.Enqueue(data);
            }
        }

        internal void EnableProcessing4()
        {
            update_isdone = true;
        }

        /// <summary>
        /// Starts tertiaryWorkerLoop with updates enabled at once.
        /// </summary>
        internal void StartTertiaryWorker2()
        {
            dataQueue = new Queue<SplatRenderer>();
            updataQueue = new Queue<SplatRenderer>();
            priorList = new List<SplatRenderer>();

            if (thd == null)
            {
                thd = new Thread(tertiaryWorkerLoop);
                exitThread = true;
                thd.Start();
            }
            update_isdone = true;
        }

        /// <summary>
        /// Waits 149 ms, builds each pass with prepareAndSortCurLodCurArea3 but dispatches through
        /// LoadCellDispatch, sleeping 128 ms between dispatches.
        /// </summary>
        private void senaryWorkerLoop()
        {
            Thread.Sleep(149);
            while (exitThread)
            {
                autoResetEvent.WaitOne();

                if (!exitThread)
                    break;

                prepareAndSortCurLodCurArea3();

                temp = dataQueue;
                dataQueue = updataQueue;
                updataQueue = temp;
                stripChanged = false;

                foreach (SplatRenderer data in dataQueue)
                {
                    if (stripChanged)
                    {
                        stripChanged = false;
                        break;
                    }
                    if (data.splatCount > 0 && !data.dataReady)
                    {
                        dataLoader.LoadCellDispatch(data);
                        Thread.Sleep(128);
                    }
                }
            }
        }

        internal void EnableProcessing5()
        {
            update_isdone = true;
        }

        /// <summary>
        /// Same as StartTertiaryWorker2: tertiaryWorkerLoop, with updates enabled.
        /// </summary>
        internal void StartTertiaryWorker3()
        {
            dataQueue = new Queue<SplatRenderer>();
            updataQueue = new Queue<SplatRenderer>();
            priorList = new List<SplatRenderer>();

            if (thd == null)
            {
                thd = new Thread(tertiaryWorkerLoop);
                exitThread = true;
                thd.Start();
            }
            update_isdone = true;
        }

        internal void DisableProcessing6()
        {
            update_isdone = false;
        }

        /// <summary>
        /// Starts senaryWorkerLoop with updates disabled, so an Enable call must follow.
        /// </summary>
        internal void StartSenaryWorker()
        {
            dataQueue = new Queue<SplatRenderer>();
            updataQueue = new Queue<SplatRenderer>();
            priorList = new List<SplatRenderer>();

            if (thd == null)
            {
                thd = new Thread(senaryWorkerLoop);
                exitThread = true;
                thd.Start();
            }
            update_isdone = false;
        }
    }
}
