/*
 * Runs a background thread that loads splat cell data for at most three renderers per batch. Bind
 * creates the shared pending queue and starts the thread, so it must run before TryFillQueue.
 * TryFillQueue copies a batch under the lock and signals the worker. The worker then passes each
 * renderer with splats and unready data to the loader's LoadCellDispatch. Prepare stops and joins
 * the thread.
 */
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
namespace RensaVia
{
    public class AndroidDataLoadThread : AbstractDataLoad
    {
        #region 变量声明区域
        /// <summary>
        /// Auto-reset, so several Set calls made before the worker waits collapse into a single
        /// wake-up.
        /// </summary>
        private AutoResetEvent signal;
        private Thread worker;
        /// <summary>
        /// Set by the worker while it processes a batch; TryFillQueue returns false during that
        /// time so the caller can retry later.
        /// </summary>
        private bool isBusy;
        private Queue<SplatRenderer> pendingQueue;
        private DataLoader loader;
        private DataAssemblyThread assemblyThread;
        #endregion
        internal AndroidDataLoadThread(DataAssemblyThread owner)
        {
            assemblyThread = owner;
            signal = new AutoResetEvent(false);
        }
        #region 逻辑代码区域
        internal override void Prepare()
        {
            isRunning = false;
            if (worker != null)
            {
                // Wakes the blocked worker so it can see the cleared flag and leave its loop;
                // without this, Join would wait forever.
                signal.Set();
                worker.Join();
                worker = null;
            }
        }
        internal override void Bind(DataLoader dataLoader)
        {
            loader = dataLoader;
            // Each Bind replaces the pending queue, dropping any batch not yet processed.
            pendingQueue = new Queue<SplatRenderer>();
            if (worker == null)
            {
                worker = new Thread(LoadLoop);
                isRunning = true;
                worker.Start();
            }
        }
        internal override bool TryFillQueue(Queue<SplatRenderer> source, int capacity)
        {
            if (isBusy)
                return false;
            lock (syncRoot)
            {
                pendingQueue.Clear();
                int count = source.Count;
                // Caps the batch; a source of five renderers enqueues only its first three.
                if (count > 3)
                    count = 3;
                int i = 0;
                foreach (SplatRenderer renderer in source)
                {
                    pendingQueue.Enqueue(renderer);
                    ++i;
                    if (i >= count)
                        break;
                }
                // Signals only when there is work, so an empty source does not wake the worker.
                if (pendingQueue.Count > 0)
                    signal.Set();
            }
            return true;
        }
        #endregion
        #region 用户代码区域
        private object syncRoot = new object();
        private bool isRunning = true;

        private void LoadLoop()
        {
            while (isRunning)
            {
                try
                {
                    signal.WaitOne();
                    isBusy = true;
                    lock (syncRoot)
                    {
                        if (pendingQueue == null)
                            continue;
                        if (pendingQueue.Count <= 0)
                        {
                            isBusy = false;
                            continue;
                        }
                        foreach (var item in pendingQueue)
                        {
                            if (item.splatCount <= 0)
                                continue;
                            if (item.dataReady)
                                continue;
                            loader.LoadCellDispatch(item);
                        }
                    }
                    isBusy = false;
                }
                catch (System.Exception e)
                {
                    isBusy = false;
                    Debug.LogError(e);
                }
            }
        }
        #endregion
    }
}
