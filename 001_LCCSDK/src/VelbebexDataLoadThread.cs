/*
 * Runs a background worker that loads cell data for splat renderers handed over by the caller.
 * Bind keeps the loader, creates the shared work queue and starts the thread. TryFillQueue copies
 * the front of the caller's queue into the shared queue under a lock, then signals an
 * AutoResetEvent. The worker wakes, dispatches loads and waits again. Prepare stops the worker and
 * joins it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace RensaVia
{
    public class VelbebexDataLoadThread : AbstractDataLoad
    {
        /// <summary>
        /// Guards the shared work queue, which TryFillQueue writes on the calling thread and the
        /// worker loop reads.
        /// </summary>
        private object objLock = new object();

        /// <summary>
        /// Each Set releases one WaitOne in the worker, then the event resets itself.
        /// </summary>
        private AutoResetEvent auto;
        private Thread Thread_CommuniThread;

        /// <summary>
        /// 相关线程的线程函数启动开关
        /// </summary>
        private bool Thread_StartSwitch = true;

        /// <summary>
        /// 共享数据队列，供请求线程写入任务
        /// </summary>
        private Queue<SplatRenderer> CommuniWorkQueue;


        private DataLoader mDataLoader;

        private DataAssemblyThread mAssemblyThread;

        /// <summary>
        /// Set by the worker during a pass. TryFillQueue reads it without the lock and refuses new
        /// work while it is true.
        /// </summary>
        private bool mIsLoading = false;

        internal VelbebexDataLoadThread(DataAssemblyThread assemblyThread)
        {
            mAssemblyThread = assemblyThread;
            auto = new AutoResetEvent(false);
        }

        internal override void Bind(DataLoader dataLoader)
        {
            mDataLoader = dataLoader;
            CommuniWorkQueue = new Queue<SplatRenderer>();
            //开启通讯线程
            if (Thread_CommuniThread == null)
            {
                Thread_CommuniThread = new Thread(LoadThreadFunc);
                Thread_StartSwitch = true;
                Thread_CommuniThread.Start();
            }
        }

        internal override void Prepare()
        {
            // The switch is cleared before Set. The woken worker finishes its pass, sees the
            // switch is off and leaves the loop. Join then blocks until the thread has exited.
            Thread_StartSwitch = false;
            if (Thread_CommuniThread != null)
            {
                auto.Set();
                Thread_CommuniThread.Join();
                Thread_CommuniThread = null;
            }
        }

        internal override bool TryFillQueue(Queue<SplatRenderer> queue, int maxCount)
        {
            if (mIsLoading)
            {
                // False means nothing was copied and the caller's queue is left untouched.
                return false;
            }

            lock (objLock)
            {
                // Drops any earlier batch the worker has not yet taken.
                CommuniWorkQueue.Clear();
                int ReadStartIndex = queue.Count;
                if (ReadStartIndex > 3)
                {
                    ReadStartIndex = 3;
                }

                int backFlag = 0;
                foreach (SplatRenderer item in queue) {
                    CommuniWorkQueue.Enqueue(item);
                    backFlag++;
                    // The loop stops once more than ReadStartIndex items are copied, so the batch
                    // is the first min(queue.Count, 4). For example, 10 queued gives 4 and 2
                    // queued gives 2.
                    if (backFlag > ReadStartIndex) 
                    {
                        break;
                    }
                }

                if (CommuniWorkQueue.Count > 0)
                {
                    auto.Set();
                }
            }

            return true;
        }

        private void LoadThreadFunc()
        {
            while (Thread_StartSwitch)
            {
                try
                {
                    auto.WaitOne();
                    mIsLoading = true;

                    lock (objLock)
                    {
                        if (CommuniWorkQueue == null)
                        {
                            continue;
                        }

                        if (CommuniWorkQueue.Count <= 0)
                        {
                            mIsLoading = false;
                            continue;
                        }

                        foreach (SplatRenderer item in CommuniWorkQueue)
                        {
                            // Skips renderers with no splats and renderers whose data is already
                            // ready.
                            if (item.splatCount > 0 && !item.dataReady)
                            {
                                mDataLoader.LoadCellDispatch(item);
                            }
                        }

                    }

                    mIsLoading = false;
                }
                catch (Exception err)
                {
                    mIsLoading = false;
                    Debug.LogError(err);
                }
            }
        }
    }
}
