/*
 * Runs a background worker that loads splat cell data off the calling thread. TryFillQueue copies
 * up to three renderers into a private queue under a shared lock and signals an event. The worker
 * then wakes and dispatches a load for each renderer that has splats but no ready data, and waits
 * again. Bind must run first to create the queue and start the thread, and Prepare stops and joins
 * it.
 */
using RensaVia;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;

namespace RensaVia
{
    /// <summary>
    /// IPhone平台下可用
    /// </summary>
    public class IphoneDataLoadThread : AbstractDataLoad
    {
        private AutoResetEvent _autoEvent;
        private Thread _loadThread;
        private object _lock = new object();
        /// <summary>
        /// Holds the worker's current batch, rebuilt on each accepted TryFillQueue call and read or
        /// written only under _lock.
        /// </summary>
        private Queue<SplatRenderer> _loadingQueue;
        private bool _isRunning = true;
        private DataLoader _dataLoader;
        private DataAssemblyThread _assemblyThread;
        /// <summary>
        /// True while the worker is handling a batch, and TryFillQueue refuses new work while it is
        /// set.
        /// </summary>
        private bool m_Sleep;

        internal IphoneDataLoadThread(DataAssemblyThread assemblyThread)
        {
            this._assemblyThread = assemblyThread;
            _autoEvent = new AutoResetEvent(false);
        }

        internal override void Bind(DataLoader outer)
        {
            this._dataLoader = outer;
            _loadingQueue = new Queue<SplatRenderer>();
            if (_loadThread == null)
            {
                _loadThread = new Thread(DataLoadThreadCallback);
                _isRunning = true;
                _loadThread.Start();
            }
        }

        private void DataLoadThreadCallback()
        {
            while (_isRunning)
            {
                try
                {
                    // AutoResetEvent releases this single waiting thread and resets itself, so
                    // each Set triggers one pass.
                    _autoEvent.WaitOne();
                    m_Sleep = true;
                    lock (_lock)
                    {
                        if (_loadingQueue == null)
                            continue;
                        if (_loadingQueue.Count <= 0)
                        {
                            m_Sleep = false;
                            continue;
                        }
                        foreach (var res in _loadingQueue)
                        {
                            // Skips renderers with no splats and those whose data is already
                            // ready.
                            if (res.splatCount > 0 && !res.dataReady)
                            {
                                _dataLoader.LoadCellDispatch(res);
                            }
                        }
                    }
                    m_Sleep = false;
                }
                catch (Exception ex)
                {
                    m_Sleep = false;
                    Debug.LogError(ex);
                }
            }
        }

        internal override void Prepare()
        {
            // The flag is cleared before Set, so the woken worker ends its pass and leaves the
            // loop, and Join can return.
            _isRunning = false;
            if (_loadThread != null)
            {
                _autoEvent.Set();
                _loadThread.Join();
                _loadThread = null;
            }
        }

        internal override bool TryFillQueue(Queue<SplatRenderer> loadingQueue, int poolNum)
        {
            if (m_Sleep)
            {
                return false;
            }
            lock (_lock)
            {
                _loadingQueue.Clear();
                int count = loadingQueue.Count;
                // Caps a batch at three: a source queue of 5 copies its first three items, and the
                // source queue itself is not dequeued.
                if (count > 3)
                {
                    count = 3;
                }
                int num = 0;
                foreach (var item in loadingQueue)
                {
                    _loadingQueue.Enqueue(item);
                    num++;
                    if (num >= count)
                    {
                        break;
                    }
                }
                if (_loadingQueue.Count > 0)
                    _autoEvent.Set();
            }
            return true;
        }
    }
}
