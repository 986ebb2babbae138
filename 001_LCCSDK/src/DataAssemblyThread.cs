/*
 * Collects splat data from a queue of PathNode objects on a background thread, packs it into
 * contiguous native byte buffers and hands them to the Renderer for GPU upload. A caller first
 * starts the worker, which installs a new IRenderHandler on the renderer and launches the thread
 * if none exists. Each SubmitFrames call stores a queue reference and a splat count under m_lock
 * and signals the event. The woken worker copies every ready node into the caches, retries
 * SetGpuBuffers, and then clears the queue. The StopWorkerDispose methods end the loop, join the
 * thread and release both caches.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using Unity.Collections;

namespace RensaVia
{
    public partial class DataAssemblyThread
    {
        /// <summary>
        /// Guards inputGsDataQueue and num between the submitting thread and the worker, and is
        /// held for a whole processing pass.
        /// </summary>
        object m_lock = new object();
        bool bThreadRunning = true;
        private Queue<PathNode> inputGsDataQueue;
        private Renderer render;
        /// <summary>
        /// Total splat count promised by the last submission, which sets how large both caches must
        /// be.
        /// </summary>
        int num = 0;
        private AutoResetEvent autoEvent;
        private Thread thread;
        /// <summary>
        /// Byte size of allSetCache after the last completed pass; it starts at 0, so the first
        /// pass always allocates.
        /// </summary>
        private int dataLength;
        /// <summary>
        /// Read without the lock by the submit methods, so submissions arriving during a pass are
        /// dropped rather than queued.
        /// </summary>
        private bool isDoThreadProcessing;
        private NativeArray<byte> allSetCache;
        private NativeArray<byte> allSetExCache;
        IRenderHandler setAllDataChunk;

        internal DataAssemblyThread(Renderer render)
        {
            this.render = render;
            autoEvent = new AutoResetEvent(false);
            // Both caches start unallocated and are only sized inside ProcessToThread, once num is
            // known.
            allSetCache = new NativeArray<byte>();
            allSetExCache = new NativeArray<byte>();
        }

        internal void StartSyncWorkerFalse()
        {
            // Replaces any earlier handler, but a thread that is already running is kept rather
            // than started again.
            setAllDataChunk = new IRenderHandler(false);
            render.SetRenderHandler(setAllDataChunk);
            if (thread == null)
            {
                thread = new Thread(new ThreadStart(ThreadRun));
                bThreadRunning = true;
                thread.Start();
            }
        }

        internal void StartSyncWorkerTrueD()
        {
            setAllDataChunk = new IRenderHandler(true);
            render.SetRenderHandler(setAllDataChunk);
            if (thread == null)
            {
                thread = new Thread(new ThreadStart(ThreadRun));
                bThreadRunning = true;
                thread.Start();
            }
        }

        private void ThreadRun()
        {
            while (bThreadRunning)
            {
                // Sleeps until a submit or stop call sets the event; the AutoResetEvent rearms
                // itself, so each Set wakes at most one pass.
                autoEvent.WaitOne();
                isDoThreadProcessing = true;
                lock (m_lock)
                {
                    if (inputGsDataQueue != null && inputGsDataQueue.Count > 0)
                    {
                        ProcessToThread();
                        // Clears the caller's queue object even when ProcessToThread returned
                        // early or threw part way through, so unread nodes from that submission
                        // are dropped.
                        inputGsDataQueue.Clear();
                    }
                }
                isDoThreadProcessing = false;
            }
        }

        /// <summary>
        /// Copies the splats of every ready node back to back into allSetCache, with
        /// spherical-harmonic data in allSetExCache when both renderer flags allow it, then pushes
        /// both buffers to the renderer.
        /// </summary>
        private void ProcessToThread()
        {
            // Polls the handler flag up to 5 times, 5 ms apart; if it never becomes true, retry
            // reaches 0 and the pass is skipped.
            int retry = 5;
            for (; retry > 0; retry--)
            {
                if (setAllDataChunk.isUesed)
                {
                    break;
                }
                Thread.Sleep(5);
            }
            if (retry == 0)
            {
                return;
            }
            // Each splat takes 32 bytes, so num = 3 gives a 96-byte buffer; the cache only grows
            // and is never shrunk.
            int cacheLength = num * 32;
            if (dataLength < cacheLength)
            {
                allSetCache.Dispose();
                allSetCache = new NativeArray<byte>(cacheLength, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            }
            try
            {
                int length = inputGsDataQueue.Count;
                int sizeIndex = 0;
                int sizeIndex1 = 0;
                int readLength;
                int readLength1;
                NativeSlice<byte> temp;
                NativeSlice<byte> temp1;
                if (render.EnableShcoef && render.Nodes.EnableShcoef)
                {
                    // The SH cache has no separate size record, so it is checked against its own
                    // Length and grows to num * Config.TileSize bytes.
                    if (!allSetExCache.IsCreated || allSetExCache.Length < num * Config.TileSize)
                    {
                        allSetExCache.Dispose();
                        allSetExCache = new NativeArray<byte>(num * Config.TileSize, Allocator.Persistent, NativeArrayOptions.ClearMemory);
                    }
                    for (int i = 0; i < length; i++)
                    {
                        PathNode gsData = inputGsDataQueue.Dequeue();
                        // Nodes with no splats or with dataReady unset are dequeued but leave no
                        // gap; the next node is written at the same offset.
                        if (gsData.splatCount >= 1 && gsData.dataReady)
                        {
                            // Holds the node's own lock so its arrays are not swapped while being
                            // copied.
                            lock (gsData.syncRoot)
                            {
                                readLength = gsData.splatCount * 32;
                                // Offsets rely on the ready nodes holding at most num splats in
                                // total. For example, with num = 3 and nodes of 2 and 1 splats,
                                // the copies fill bytes 0–63 and 64–95. A larger total makes Slice
                                // throw, which the catch below logs.
                                temp = allSetCache.Slice(sizeIndex, readLength);
                                temp.CopyFrom(gsData.rawSplatData);

                                readLength1 = gsData.splatCount * Config.TileSize;
                                temp1 = allSetExCache.Slice(sizeIndex1, readLength1);
                                // The SH offset advances in step with the splat offset, so entry k
                                // in both buffers belongs to the same splat.
                                temp1.CopyFrom(gsData.shCoefficients);

                                sizeIndex = sizeIndex + readLength;
                                sizeIndex1 = sizeIndex1 + readLength1;
                            }
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < length; i++)
                    {
                        PathNode gsData = inputGsDataQueue.Dequeue();
                        if (gsData.splatCount >= 1 && gsData.dataReady)
                        {
                            lock (gsData.syncRoot)
                            {
                                readLength = gsData.splatCount * 32;
                                temp = allSetCache.Slice(sizeIndex, readLength);
                                temp.CopyFrom(gsData.rawSplatData);
                                sizeIndex = sizeIndex + readLength;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogError(e);
                // Returning here skips the upload and the dataLength update, so the next pass
                // allocates allSetCache again.
                return;
            }
            if (Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer || Application.platform == RuntimePlatform.VisionOS)
            {
                // Android, iOS and visionOS get up to 10 upload attempts, about 500 ms in total,
                // instead of 5 attempts, about 250 ms.
                retry = 10;
            }
            else
            {
                retry = 5;
            }
            while (retry > 0)
            {
                // The full buffers and num are passed even when the ready nodes filled less than
                // num splats, or when the SH cache was never allocated.
                if (render.SetGpuBuffers(ref allSetCache, ref allSetExCache, num))
                {
                    // Resetting the flag makes the next pass wait at the top of ProcessToThread
                    // until the handler flag is set to true again.
                    setAllDataChunk.isUesed = false;
                    break;
                }
                Thread.Sleep(50);
                retry--;
            }
            // Runs whether or not SetGpuBuffers succeeded, because the reallocation above has
            // already happened.
            if (dataLength < cacheLength)
            {
                dataLength = cacheLength;
            }
        }

        /// <summary>
        /// Keeps a reference to the caller's queue instead of copying it, so the worker later
        /// dequeues from and clears that same object. Counts below 1 are ignored.
        /// </summary>
        internal void SubmitFramesLockA(ref Queue<PathNode> dd, int num)
        {
            if (isDoThreadProcessing || num < 1)
            {
                return;
            }
            // If the worker is mid-pass when this lock is reached, the call blocks until the pass
            // finishes, then replaces the queue and count.
            lock (m_lock)
            {
                inputGsDataQueue = dd;
                this.num = num;
                autoEvent.Set();
            }
        }

        internal void SubmitFramesLockB(ref Queue<PathNode> dd, int num)
        {
            if (isDoThreadProcessing || num < 1)
            {
                return;
            }
            lock (m_lock)
            {
                inputGsDataQueue = dd;
                this.num = num;
                autoEvent.Set();
            }
        }

        internal void SubmitFramesLockC(ref Queue<PathNode> dd, int num)
        {
            if (isDoThreadProcessing || num < 1)
            {
                return;
            }
            lock (m_lock)
            {
                inputGsDataQueue = dd;
                this.num = num;
                autoEvent.Set();
            }
        }

        internal void SubmitFramesLockD(ref Queue<PathNode> dd, int num)
        {
            if (isDoThreadProcessing || num < 1)
            {
                return;
            }
            lock (m_lock)
            {
                inputGsDataQueue = dd;
                this.num = num;
                autoEvent.Set();
            }
        }

        internal void SubmitFramesLockE(ref Queue<PathNode> dd, int num)
        {
            if (isDoThreadProcessing || num < 1)
            {
                return;
            }
            lock (m_lock)
            {
                inputGsDataQueue = dd;
                this.num = num;
                autoEvent.Set();
            }
        }

        internal void SubmitFramesLockG(ref Queue<PathNode> dd, int num)
        {
            if (isDoThreadProcessing || num < 1)
            {
                return;
            }
            lock (m_lock)
            {
                inputGsDataQueue = dd;
                this.num = num;
                autoEvent.Set();
            }
        }

        internal void SubmitFramesLockK(ref Queue<PathNode> dd, int num)
        {
            if (isDoThreadProcessing || num < 1)
            {
                return;
            }
            lock (m_lock)
            {
                inputGsDataQueue = dd;
                this.num = num;
                autoEvent.Set();
            }
        }

        internal void SubmitFramesLockL(ref Queue<PathNode> dd, int num)
        {
            if (isDoThreadProcessing || num < 1)
            {
                return;
            }
            lock (m_lock)
            {
                inputGsDataQueue = dd;
                this.num = num;
                autoEvent.Set();
            }
        }

        /// <summary>
        /// Clearing the flag and then signalling lets WaitOne return; the loop body runs once more,
        /// so a pending non-empty queue is still processed before the thread exits. Join blocks
        /// until that pass finishes.
        /// </summary>
        internal void StopWorkerDisposeB()
        {
            bThreadRunning = false;
            if (thread != null)
            {
                autoEvent.Set();
                thread.Join();
                thread = null;
            }
            // Runs even if no thread was started, on caches that may never have been allocated.
            allSetCache.Dispose();
            allSetExCache.Dispose();
        }

        internal void StopWorkerDisposeC()
        {
            bThreadRunning = false;
            if (thread != null)
            {
                autoEvent.Set();
                thread.Join();
                thread = null;
            }
            allSetCache.Dispose();
            allSetExCache.Dispose();
        }

        internal void StopWorkerDisposeD()
        {
            bThreadRunning = false;
            if (thread != null)
            {
                autoEvent.Set();
                thread.Join();
                thread = null;
            }
            allSetCache.Dispose();
            allSetExCache.Dispose();
        }

        internal void StopWorkerDisposeF()
        {
            bThreadRunning = false;
            if (thread != null)
            {
                autoEvent.Set();
                thread.Join();
                thread = null;
            }
            allSetCache.Dispose();
            allSetExCache.Dispose();
        }

        internal void StopWorkerDisposeH()
        {
            bThreadRunning = false;
            if (thread != null)
            {
                autoEvent.Set();
                thread.Join();
                thread = null;
            }
            allSetCache.Dispose();
            allSetExCache.Dispose();
        }

        internal void StopWorkerDisposeM()
        {
            bThreadRunning = false;
            if (thread != null)
            {
                autoEvent.Set();
                thread.Join();
                thread = null;
            }
            allSetCache.Dispose();
            allSetExCache.Dispose();
        }

        internal void StopWorkerDisposeO()
        {
            bThreadRunning = false;
            if (thread != null)
            {
                autoEvent.Set();
                thread.Join();
                thread = null;
            }
            allSetCache.Dispose();
            allSetExCache.Dispose();
        }

        internal void StopWorkerDisposeP()
        {
            bThreadRunning = false;
            if (thread != null)
            {
                autoEvent.Set();
                thread.Join();
                thread = null;
            }
            allSetCache.Dispose();
            allSetExCache.Dispose();
        }

        internal void StopWorkerDisposeR()
        {
            bThreadRunning = false;
            if (thread != null)
            {
                autoEvent.Set();
                thread.Join();
                thread = null;
            }
            allSetCache.Dispose();
            allSetExCache.Dispose();
        }

        internal void StopWorkerDisposeT()
        {
            bThreadRunning = false;
            if (thread != null)
            {
                autoEvent.Set();
                thread.Join();
                thread = null;
            }
            allSetCache.Dispose();
            allSetExCache.Dispose();
        }

        /// <summary>
        /// Behaves like the other StopWorkerDispose methods; once one of them has nulled the
        /// thread, later calls skip the signal and join and go straight to disposing the caches.
        /// </summary>
        internal void StopWorkerDisposeU()
        {
            bThreadRunning = false;
            if (thread != null)
            {
                autoEvent.Set();
                thread.Join();
                thread = null;
            }
            allSetCache.Dispose();
            allSetExCache.Dispose();
        }
    }
}
