/*
 * Loads cell data on a background thread for batches of splat renderers handed over by the caller.
 * Bind starts the thread once, and TryFillQueue stores a queue under the lock and signals the
 * event. The thread wakes, sends each item that is not dataReady to LoadCellDispatch, then clears
 * and drops the queue. Prepare stops and joins the thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace RensaVia
{
    /// <summary>
    /// 基于线程的数据加载器
    /// </summary>
    public class PCDataLoadThread : AbstractDataLoad
    {
        /// <summary>
        /// Each Set releases one WaitOne and then resets, so signals sent while the thread is busy
        /// collapse into a single wake-up.
        /// </summary>
        private AutoResetEvent reset;
        private object objLock = new object();
        bool run = true;
        /// <summary>
        /// 线程池主线程
        /// </summary>
        Thread MainThread;
        private Queue<SplatRenderer> threadQueue;
        private DataLoader dataLoader;
        private DataAssemblyThread ownerThread;
        private bool threadRunning;
        private int loadLevel;

        internal PCDataLoadThread(DataAssemblyThread data)
        {
            ownerThread = data;
            reset = new AutoResetEvent(false);
        }

        internal override void Bind(DataLoader loader)
        {
            this.dataLoader = loader;
            if (MainThread == null)
            {
                // Only one thread is ever created, so a later Bind only swaps the loader.
                MainThread = new Thread(WaitEventThreadRun_Lock);
                run = true;
                MainThread.Start();
            }
        }
        /// <summary>
        /// 关闭线程池
        /// </summary>
        internal override void Prepare()
        {
            run = false;
            if (MainThread != null)
            {
                // Wakes the thread blocked in WaitOne so it sees run as false and leaves its loop;
                // without this, Join would wait forever.
                reset.Set();
                MainThread.Join();
                MainThread = null;
            }
            threadQueue?.Clear();
            threadQueue = null;
        }
        /// <summary>
        /// 提交待加载队列，线程正在工作时返回false
        /// </summary>
        internal override bool TryFillQueue(Queue<SplatRenderer> queue, int level)
        {
            // A batch is refused while the thread is busy, and the caller has to offer it again
            // later.
            if (threadRunning)
            {
                return false;
            }
            lock (objLock)
            {
                loadLevel = level;
                // The thread empties and drops this same queue object after loading, so the
                // caller's queue ends up empty.
                threadQueue = queue;
                reset.Set();
            }
            return true;
        }
        /// <summary>
        /// 工作线程，等待信号后加载队列中未就绪的数据，操作消息队列通过加锁方式
        /// </summary>
        private void WaitEventThreadRun_Lock()
        {
            while (run)
            {
                try
                {
                    reset.WaitOne();
                    threadRunning = true;
                    if (threadQueue != null)
                    {
                        lock (objLock)
                        {
                            // An empty batch is skipped without being cleared.
                            if (threadQueue.Count <= 0)
                            {
                                threadRunning = false;
                                continue;
                            }
                            foreach (var item in threadQueue)
                            {
                                if (!item.dataReady)
                                {
                                    dataLoader.LoadCellDispatch(item);
                                }
                            }
                        }
                        threadQueue.Clear();
                        threadQueue = null;
                        threadRunning = false;
                    }
                    threadRunning = false; // also after a second signal found no queue: else it stays busy and refuses every batch
                }
                catch (Exception e)
                {
                    // The failed batch is dropped so the loop can wait for the next signal.
                    Debug.LogError(e);
                    threadQueue = null;
                    threadRunning = false;
                }
            }
        }
    }
}
