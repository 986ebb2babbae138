using UnityEngine;
using System;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace RensaVia
{
    /// <summary>
	/// Loader that runs on its own worker thread. Nodes handed over by TryFillQueue are passed
	/// to the DataLoader on that thread; while a batch is being worked on, no new batch is accepted.
	/// </summary>
	public class WebDataLoadThread : AbstractDataLoad
    {
        /// <summary>
        /// AutoResetEvent starts unsignalled, so the worker blocks until the first non-empty batch
        /// or until Prepare wakes it for shutdown.
        /// </summary>
        private System.Threading.AutoResetEvent workSignal;
        private System.Threading.Thread workerThread;
        private System.Collections.Generic.Queue<PathNode> workQueue;
        private DataLoader loader;
        private DataAssemblyThread assemblyThread;
        /// <summary>
        /// Written by the worker outside syncRoot. TryFillQueue reads it before taking the lock, so
        /// a busy worker makes that call return false at once instead of waiting.
        /// </summary>
        private bool isBusy;
        private object syncRoot = new object();
        private bool isRunning = true;

        internal WebDataLoadThread(DataAssemblyThread assemblyThread)
        {
            this.assemblyThread = assemblyThread;
            workSignal = new System.Threading.AutoResetEvent(false);
        }

        /// <summary>
        /// Called to initialize the load thread.
        /// </summary>
        /// <param name="loader"></param>
        internal override void Bind(DataLoader loader)
        {
            this.loader = loader;
            workQueue = new System.Collections.Generic.Queue<PathNode>();
            // A second Bind swaps the loader and the queue but never starts a second worker
            // thread.
            if (workerThread == null)
            {
                workerThread = new System.Threading.Thread(ThreadMethod);
                isRunning = true;
                workerThread.Start();
            }
        }

        /// <summary>
        /// Worker loop: waits for a signal, then hands every queued node that has content
        /// and is not loaded yet to the data loader.
        /// </summary>
        private void ThreadMethod()
        {
            while (isRunning)
            {
                try
                {
                    workSignal.WaitOne();
                    isBusy = true;
                    lock (syncRoot)
                    {
                        if (workQueue == null)
                        {
                            continue;
                        }
                        if (workQueue.Count <= 0)
                        {
                            isBusy = false;
                            continue;
                        }
                        // The whole batch is dispatched while syncRoot is held, so TryFillQueue
                        // waits until dispatch ends. Nodes with no splats or with data already
                        // ready are skipped, and nothing retries them here.
                        foreach (var req in workQueue)
                        {
                            if (req.splatCount > 0 && !req.dataReady)
                            {
                                loader.LoadCellDispatch(req);
                            }
                        }
                    }
                    isBusy = false;
                }
                catch (Exception exc) { isBusy = false; Debug.LogError(exc); }
            }
        }

        /// <summary>
        /// Thread terminator.
        /// </summary>
        internal override void Prepare()
        {
            // The flag is cleared before Set, so the woken worker finishes its pass and leaves the
            // loop. Join blocks the caller until the worker exits.
            isRunning = false;
            if (workerThread != null)
            {
                workSignal.Set();
                workerThread.Join();
                workerThread = null;
            }
        }

        /// <summary>
        /// Copies at most three nodes from the given queue into the work queue and wakes the worker.
        /// Returns false while the worker is still busy with the previous batch.
        /// </summary>
        internal override bool TryFillQueue(System.Collections.Generic.Queue<PathNode> pending, int reserved)
        {
            if (isBusy)
            {
                return false;
            }
            lock (syncRoot)
            {
                // The previous batch is dropped. Nodes are copied, not dequeued, so the caller's
                // queue is left unchanged. For example, 5 pending nodes give a batch of the first
                // 3, and 2 give a batch of 2.
                workQueue.Clear();
                int limit = pending.Count;
                if (limit > 3)
                {
                    limit = 3;
                }
                int taken = 0;
                foreach (var node in pending)
                {
                    workQueue.Enqueue(node);
                    taken++;
                    if (taken >= limit)
                    {
                        break;
                    }
                }
                // An empty pending queue sends no signal but still returns true.
                if (workQueue.Count > 0)
                {
                    workSignal.Set();
                }
            }
            return true;
        }
    }
}
