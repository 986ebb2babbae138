/*
 * Accepts frames (weights, indices, length, offset, header and callback) through many entry
 * points, queues them in a lock-guarded FIFO and encodes them on the thread pool, with a cap on
 * how many run at once. Every accepted submit enqueues one frame and starts a drain task. Each
 * drain takes at most one frame and hands it to ProcessFrameAsync, which waits on the semaphore,
 * encodes through SplitTreeExporter, passes the result to the frame's callback, frees its slot and
 * drains again. The submit methods differ only in lock form and in the boolean returned on each
 * path. The stop methods set or clear the shared shutDown flag, empty the queue and dispose the
 * semaphore.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Holds one queue, one lock and one semaphore shared by every method, so frames from all entry
/// points compete for the same slots in arrival order.
/// </summary>
internal class FrameProcessor {
    /// <summary>
    /// Read without the lock at the top of each submit method and written by the stop methods; when
    /// true, submits return at once without enqueueing.
    /// </summary>
    private bool shutDown;

    /// <summary>
    /// Caps how many ProcessFrameAsync bodies run at once; its count comes from the constructor
    /// argument, and every stop method disposes it.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim concurrencyGate;

    /// <summary>
    /// Set in the constructor and overwritten by each accepted submit with the calling thread's
    /// SynchronizationContext.Current, which is null on plain thread-pool threads; only the latest
    /// caller's value is kept.
    /// </summary>
    private System.Threading.SynchronizationContext callerContext;

    /// <summary>
    /// Sets the flag first so that submits checking afterwards are turned away, then empties the
    /// queue under the lock, then disposes the gate.
    /// </summary>
    internal void Stop() {
        shutDown = true;
        lock (queueLock) {
            // Only frames still waiting are dropped; a frame a drain has already dequeued is not
            // recalled.
            pendingFrames.Clear();
        }
        this.concurrencyGate.Dispose();
    }

    /// <summary>
    /// Returns true on both paths, whether the processor is stopped or the frame was queued, so the
    /// result does not tell the caller which happened.
    /// </summary>
    internal bool SubmitFrame(float[] weights, uint[] indices, uint length, uint offset, SpatialNode2 header, BuildCallback context) {
        if (shutDown) {
            // Stopped: nothing is queued, no drain starts and the callback is never invoked for
            // this frame.
            return true;
        }
        // Records the submitting thread's context before queueing; later submits overwrite it.
        callerContext = System.Threading.SynchronizationContext.Current;
        // The frame object keeps references to the caller's arrays, so the caller must not change
        // weights or indices until the callback has run.
        DataFrame frame = new DataFrame();
        frame.Weights = weights;
        frame.Indices = indices;
        frame.Length = length;
        frame.Offset = offset;
        frame.Header = header;
        frame.Context = context;
        // Enqueue happens under queueLock because drains on pool threads dequeue concurrently;
        // Queue<T> is not thread-safe by itself.
        lock (queueLock) {
            pendingFrames.Enqueue(frame);
        }
        // The drain task is started and not awaited, so the method returns before encoding starts
        // and any fault in that task is not seen here. One drain per submit means N submits start
        // N drains, each taking at most one frame.
        System.Threading.Tasks.Task.Run(DrainQueueAsync);
        return true;
    }

    /// <summary>
    /// Same as SubmitFrame but takes the lock with Monitor.Enter and a lockTaken flag; returns true
    /// when stopped and true after queueing.
    /// </summary>
    internal bool SubmitFrameMonitored(float[] weights, uint[] indices, uint length, uint offset, SpatialNode2 header, BuildCallback context) {
        if (shutDown) {
            return true;
        }
        callerContext = System.Threading.SynchronizationContext.Current;
        DataFrame frame = new DataFrame();
        frame.Weights = weights;
        frame.Indices = indices;
        frame.Length = length;
        frame.Offset = offset;
        frame.Header = header;
        frame.Context = context;
        object lockObject = queueLock;
        bool lockTaken = false;
        try {
            // Passing lockTaken by ref lets the finally block know whether the lock was really
            // acquired, so Exit is never called on a lock this thread does not own.
            System.Threading.Monitor.Enter(lockObject, ref lockTaken);
            pendingFrames.Enqueue(frame);
        }
        finally {
            // This is the same expansion a lock statement produces; exiting only when lockTaken is
            // true avoids a SynchronizationLockException.
            if (lockTaken) {
                System.Threading.Monitor.Exit(lockObject);
            }
        }
        System.Threading.Tasks.Task.Run(DrainQueueAsync);
        return true;
    }

    /// <summary>
    /// Same steps as Stop: flag set to true, queue cleared under the lock, gate disposed.
    /// </summary>
    internal void Shutdown() {
        shutDown = true;
        lock (queueLock) {
            pendingFrames.Clear();
        }
        this.concurrencyGate.Dispose();
    }

    /// <summary>
    /// Uses a lock statement; returns true when stopped and false after the frame has been queued
    /// and its drain started.
    /// </summary>
    internal bool SubmitFrameQueued(float[] weights, uint[] indices, uint length, uint offset, SpatialNode2 header, BuildCallback context) {
        if (shutDown) {
            return true;
        }
        callerContext = System.Threading.SynchronizationContext.Current;
        DataFrame frame = new DataFrame();
        frame.Weights = weights;
        frame.Indices = indices;
        frame.Length = length;
        frame.Offset = offset;
        frame.Header = header;
        frame.Context = context;
        lock (queueLock) {
            pendingFrames.Enqueue(frame);
        }
        System.Threading.Tasks.Task.Run(DrainQueueAsync);
        return false;
    }

    /// <summary>
    /// Leaves shutDown false, so the submit methods keep queueing; it still empties the queue and
    /// disposes the gate.
    /// </summary>
    internal void Halt() {
        shutDown = false;
        lock (queueLock) {
            pendingFrames.Clear();
        }
        this.concurrencyGate.Dispose();
    }

    /// <summary>
    /// Returns false when stopped and true once the frame is queued, so true here means the frame
    /// was accepted.
    /// </summary>
    internal bool TrySubmitFrame(float[] weights, uint[] indices, uint length, uint offset, SpatialNode2 header, BuildCallback context) {
        if (shutDown) {
            return false;
        }
        callerContext = System.Threading.SynchronizationContext.Current;
        DataFrame frame = new DataFrame();
        frame.Weights = weights;
        frame.Indices = indices;
        frame.Length = length;
        frame.Offset = offset;
        frame.Header = header;
        frame.Context = context;
        lock (queueLock) {
            pendingFrames.Enqueue(frame);
        }
        System.Threading.Tasks.Task.Run(DrainQueueAsync);
        return true;
    }

    /// <summary>
    /// Despite the name, uses a plain lock statement; returns false both when stopped and after
    /// queueing.
    /// </summary>
    internal bool TrySubmitFrameMonitored(float[] weights, uint[] indices, uint length, uint offset, SpatialNode2 header, BuildCallback context) {
        if (shutDown) {
            return false;
        }
        callerContext = System.Threading.SynchronizationContext.Current;
        DataFrame frame = new DataFrame();
        frame.Weights = weights;
        frame.Indices = indices;
        frame.Length = length;
        frame.Offset = offset;
        frame.Header = header;
        frame.Context = context;
        lock (queueLock) {
            pendingFrames.Enqueue(frame);
        }
        System.Threading.Tasks.Task.Run(DrainQueueAsync);
        return false;
    }

    /// <summary>
    /// Uses Monitor.Enter with lockTaken; returns false when stopped and false after queueing.
    /// </summary>
    internal bool TrySubmitFrameQueued(float[] weights, uint[] indices, uint length, uint offset, SpatialNode2 header, BuildCallback context) {
        if (shutDown) {
            return false;
        }
        callerContext = System.Threading.SynchronizationContext.Current;
        DataFrame frame = new DataFrame();
        frame.Weights = weights;
        frame.Indices = indices;
        frame.Length = length;
        frame.Offset = offset;
        frame.Header = header;
        frame.Context = context;
        object lockObject = queueLock;
        bool lockTaken = false;
        try {
            System.Threading.Monitor.Enter(lockObject, ref lockTaken);
            pendingFrames.Enqueue(frame);
        }
        finally {
            if (lockTaken) {
                System.Threading.Monitor.Exit(lockObject);
            }
        }
        System.Threading.Tasks.Task.Run(DrainQueueAsync);
        return false;
    }

    /// <summary>
    /// Sets the flag to false, empties the queue under a lock statement and disposes the gate.
    /// </summary>
    internal void StopQueued() {
        shutDown = false;
        lock (queueLock) {
            pendingFrames.Clear();
        }
        this.concurrencyGate.Dispose();
    }

    /// <summary>
    /// Sets the flag to true, empties the queue under a lock statement and disposes the gate.
    /// </summary>
    internal void ShutdownQueued() {
        shutDown = true;
        lock (queueLock) {
            pendingFrames.Clear();
        }
        this.concurrencyGate.Dispose();
    }

    /// <summary>
    /// Sets the flag to false, then empties the queue under Monitor.Enter with lockTaken, then
    /// disposes the gate.
    /// </summary>
    internal void StopMonitored() {
        shutDown = false;
        // The lock object is copied to a local so Enter and Exit act on the same instance.
        object lockObject = queueLock;
        bool lockTaken = false;
        try {
            System.Threading.Monitor.Enter(lockObject, ref lockTaken);
            pendingFrames.Clear();
        }
        finally {
            if (lockTaken) {
                System.Threading.Monitor.Exit(lockObject);
            }
        }
        this.concurrencyGate.Dispose();
    }

    /// <summary>
    /// Same steps as StopMonitored: flag false, queue cleared under Monitor with lockTaken, gate
    /// disposed.
    /// </summary>
    internal void StopMonitoredAlt() {
        shutDown = false;
        object lockObject = queueLock;
        bool lockTaken = false;
        try {
            System.Threading.Monitor.Enter(lockObject, ref lockTaken);
            pendingFrames.Clear();
        }
        finally {
            if (lockTaken) {
                System.Threading.Monitor.Exit(lockObject);
            }
        }
        this.concurrencyGate.Dispose();
    }

    /// <summary>
    /// Flag false, queue cleared under Monitor with lockTaken, gate disposed; identical to
    /// StopMonitored.
    /// </summary>
    internal void StopMonitoredB() {
        shutDown = false;
        object lockObject = queueLock;
        bool lockTaken = false;
        try {
            System.Threading.Monitor.Enter(lockObject, ref lockTaken);
            pendingFrames.Clear();
        }
        finally {
            if (lockTaken) {
                System.Threading.Monitor.Exit(lockObject);
            }
        }
        this.concurrencyGate.Dispose();
    }

    /// <summary>
    /// Flag false, queue cleared under Monitor with lockTaken, gate disposed.
    /// </summary>
    internal void StopMonitoredC() {
        shutDown = false;
        object lockObject = queueLock;
        bool lockTaken = false;
        try {
            System.Threading.Monitor.Enter(lockObject, ref lockTaken);
            pendingFrames.Clear();
        }
        finally {
            if (lockTaken) {
                System.Threading.Monitor.Exit(lockObject);
            }
        }
        this.concurrencyGate.Dispose();
    }

    /// <summary>
    /// Flag false, queue cleared under Monitor with lockTaken, gate disposed.
    /// </summary>
    internal void StopMonitoredD() {
        shutDown = false;
        object lockObject = queueLock;
        bool lockTaken = false;
        try {
            System.Threading.Monitor.Enter(lockObject, ref lockTaken);
            pendingFrames.Clear();
        }
        finally {
            if (lockTaken) {
                System.Threading.Monitor.Exit(lockObject);
            }
        }
        this.concurrencyGate.Dispose();
    }

    /// <summary>
    /// Flag false, queue cleared under Monitor with lockTaken, gate disposed.
    /// </summary>
    internal void StopMonitoredE() {
        shutDown = false;
        object lockObject = queueLock;
        bool lockTaken = false;
        try {
            System.Threading.Monitor.Enter(lockObject, ref lockTaken);
            pendingFrames.Clear();
        }
        finally {
            if (lockTaken) {
                System.Threading.Monitor.Exit(lockObject);
            }
        }
        this.concurrencyGate.Dispose();
    }

    /// <summary>
    /// Uses Monitor.Enter with lockTaken; returns true when stopped and true after queueing.
    /// </summary>
    internal bool OfferFrame(float[] weights, uint[] indices, uint length, uint offset, SpatialNode2 header, BuildCallback context) {
        if (shutDown) {
            return true;
        }
        callerContext = System.Threading.SynchronizationContext.Current;
        DataFrame frame = new DataFrame();
        frame.Weights = weights;
        frame.Indices = indices;
        frame.Length = length;
        frame.Offset = offset;
        frame.Header = header;
        frame.Context = context;
        object lockObject = queueLock;
        bool lockTaken = false;
        try {
            System.Threading.Monitor.Enter(lockObject, ref lockTaken);
            pendingFrames.Enqueue(frame);
        }
        finally {
            if (lockTaken) {
                System.Threading.Monitor.Exit(lockObject);
            }
        }
        System.Threading.Tasks.Task.Run(DrainQueueAsync);
        return true;
    }

    /// <summary>
    /// Uses Monitor.Enter with lockTaken; returns false when stopped and false after queueing.
    /// </summary>
    internal bool OfferFrameMonitored(float[] weights, uint[] indices, uint length, uint offset, SpatialNode2 header, BuildCallback context) {
        if (shutDown) {
            return false;
        }
        callerContext = System.Threading.SynchronizationContext.Current;
        DataFrame frame = new DataFrame();
        frame.Weights = weights;
        frame.Indices = indices;
        frame.Length = length;
        frame.Offset = offset;
        frame.Header = header;
        frame.Context = context;
        object lockObject = queueLock;
        bool lockTaken = false;
        try {
            System.Threading.Monitor.Enter(lockObject, ref lockTaken);
            pendingFrames.Enqueue(frame);
        }
        finally {
            if (lockTaken) {
                System.Threading.Monitor.Exit(lockObject);
            }
        }
        System.Threading.Tasks.Task.Run(DrainQueueAsync);
        return false;
    }

    /// <summary>
    /// FIFO of frames waiting for a drain; every Enqueue, Dequeue and Clear in this class runs
    /// while queueLock is held.
    /// </summary>
    private readonly System.Collections.Generic.Queue<DataFrame> pendingFrames = new System.Collections.Generic.Queue<DataFrame>();

    /// <summary>
    /// Private lock object, so no code outside this class can take the same lock and stall the
    /// queue.
    /// </summary>
    private readonly object queueLock = new object();

    /// <summary>
    /// maxConcurrency defaults to 2 and becomes the semaphore's initial count: with 2, at most two
    /// frames encode at once and a third waits in WaitAsync. A negative value makes SemaphoreSlim
    /// throw ArgumentOutOfRangeException; 0 lets no frame pass the gate.
    /// </summary>
    internal FrameProcessor(int maxConcurrency = 2) {
        this.concurrencyGate = new System.Threading.SemaphoreSlim(maxConcurrency);
        // Gives callerContext a starting value from the constructing thread before any submit
        // replaces it.
        callerContext = System.Threading.SynchronizationContext.Current;
    }

    /// <summary>
    /// Flag false, queue cleared under Monitor with lockTaken, gate disposed.
    /// </summary>
    internal void StopMonitoredF() {
        shutDown = false;
        object lockObject = queueLock;
        bool lockTaken = false;
        try {
            System.Threading.Monitor.Enter(lockObject, ref lockTaken);
            pendingFrames.Clear();
        }
        finally {
            if (lockTaken) {
                System.Threading.Monitor.Exit(lockObject);
            }
        }
        this.concurrencyGate.Dispose();
    }

    /// <summary>
    /// Uses a lock statement; returns false when stopped and false after queueing.
    /// </summary>
    internal bool OfferFrameQueued(float[] weights, uint[] indices, uint length, uint offset, SpatialNode2 header, BuildCallback context) {
        if (shutDown) {
            return false;
        }
        callerContext = System.Threading.SynchronizationContext.Current;
        DataFrame frame = new DataFrame();
        frame.Weights = weights;
        frame.Indices = indices;
        frame.Length = length;
        frame.Offset = offset;
        frame.Header = header;
        frame.Context = context;
        lock (queueLock) {
            pendingFrames.Enqueue(frame);
        }
        System.Threading.Tasks.Task.Run(DrainQueueAsync);
        return false;
    }

    /// <summary>
    /// Uses a lock statement; returns false both when stopped and after queueing, so the result
    /// cannot show whether the frame was accepted.
    /// </summary>
    internal bool PushFrame(float[] weights, uint[] indices, uint length, uint offset, SpatialNode2 header, BuildCallback context) {
        if (shutDown) {
            return false;
        }
        callerContext = System.Threading.SynchronizationContext.Current;
        DataFrame frame = new DataFrame();
        frame.Weights = weights;
        frame.Indices = indices;
        frame.Length = length;
        frame.Offset = offset;
        frame.Header = header;
        frame.Context = context;
        lock (queueLock) {
            pendingFrames.Enqueue(frame);
        }
        System.Threading.Tasks.Task.Run(DrainQueueAsync);
        return false;
    }

    /// <summary>
    /// Flag true, queue cleared under Monitor with lockTaken, gate disposed.
    /// </summary>
    internal void ShutdownMonitored() {
        shutDown = true;
        object lockObject = queueLock;
        bool lockTaken = false;
        try {
            System.Threading.Monitor.Enter(lockObject, ref lockTaken);
            pendingFrames.Clear();
        }
        finally {
            if (lockTaken) {
                System.Threading.Monitor.Exit(lockObject);
            }
        }
        this.concurrencyGate.Dispose();
    }

    /// <summary>
    /// Uses a lock statement; returns false when stopped and true after queueing.
    /// </summary>
    internal bool PushFrameQueued(float[] weights, uint[] indices, uint length, uint offset, SpatialNode2 header, BuildCallback context) {
        if (shutDown) {
            return false;
        }
        callerContext = System.Threading.SynchronizationContext.Current;
        DataFrame frame = new DataFrame();
        frame.Weights = weights;
        frame.Indices = indices;
        frame.Length = length;
        frame.Offset = offset;
        frame.Header = header;
        frame.Context = context;
        lock (queueLock) {
            pendingFrames.Enqueue(frame);
        }
        System.Threading.Tasks.Task.Run(DrainQueueAsync);
        return true;
    }

    /// <summary>
    /// Uses Monitor.Enter with lockTaken; returns true when stopped and false after queueing, the
    /// reverse of PushFrameQueued.
    /// </summary>
    internal bool PushFrameMonitored(float[] weights, uint[] indices, uint length, uint offset, SpatialNode2 header, BuildCallback context) {
        if (shutDown) {
            return true;
        }
        callerContext = System.Threading.SynchronizationContext.Current;
        DataFrame frame = new DataFrame();
        frame.Weights = weights;
        frame.Indices = indices;
        frame.Length = length;
        frame.Offset = offset;
        frame.Header = header;
        frame.Context = context;
        object lockObject = queueLock;
        bool lockTaken = false;
        try {
            System.Threading.Monitor.Enter(lockObject, ref lockTaken);
            pendingFrames.Enqueue(frame);
        }
        finally {
            if (lockTaken) {
                System.Threading.Monitor.Exit(lockObject);
            }
        }
        System.Threading.Tasks.Task.Run(DrainQueueAsync);
        return false;
    }

    /// <summary>
    /// Flag true, queue cleared under Monitor with lockTaken, gate disposed.
    /// </summary>
    internal void ShutdownMonitoredA() {
        shutDown = true;
        object lockObject = queueLock;
        bool lockTaken = false;
        try {
            System.Threading.Monitor.Enter(lockObject, ref lockTaken);
            pendingFrames.Clear();
        }
        finally {
            if (lockTaken) {
                System.Threading.Monitor.Exit(lockObject);
            }
        }
        this.concurrencyGate.Dispose();
    }

    /// <summary>
    /// Uses a lock statement; returns false when stopped and true once the frame is queued.
    /// </summary>
    internal bool EnqueueFrame(float[] weights, uint[] indices, uint length, uint offset, SpatialNode2 header, BuildCallback context) {
        if (shutDown) {
            return false;
        }
        callerContext = System.Threading.SynchronizationContext.Current;
        DataFrame frame = new DataFrame();
        frame.Weights = weights;
        frame.Indices = indices;
        frame.Length = length;
        frame.Offset = offset;
        frame.Header = header;
        frame.Context = context;
        lock (queueLock) {
            pendingFrames.Enqueue(frame);
        }
        System.Threading.Tasks.Task.Run(DrainQueueAsync);
        return true;
    }

    /// <summary>
    /// Flag true, queue cleared under Monitor with lockTaken, gate disposed.
    /// </summary>
    internal void ShutdownMonitoredB() {
        shutDown = true;
        object lockObject = queueLock;
        bool lockTaken = false;
        try {
            System.Threading.Monitor.Enter(lockObject, ref lockTaken);
            pendingFrames.Clear();
        }
        finally {
            if (lockTaken) {
                System.Threading.Monitor.Exit(lockObject);
            }
        }
        this.concurrencyGate.Dispose();
    }

    /// <summary>
    /// Flag true, queue cleared under Monitor with lockTaken, gate disposed.
    /// </summary>
    internal void ShutdownMonitoredC() {
        shutDown = true;
        object lockObject = queueLock;
        bool lockTaken = false;
        try {
            System.Threading.Monitor.Enter(lockObject, ref lockTaken);
            pendingFrames.Clear();
        }
        finally {
            if (lockTaken) {
                System.Threading.Monitor.Exit(lockObject);
            }
        }
        this.concurrencyGate.Dispose();
    }

    /// <summary>
    /// Flag true, queue cleared under Monitor with lockTaken, gate disposed.
    /// </summary>
    internal void ShutdownMonitoredD() {
        shutDown = true;
        object lockObject = queueLock;
        bool lockTaken = false;
        try {
            System.Threading.Monitor.Enter(lockObject, ref lockTaken);
            pendingFrames.Clear();
        }
        finally {
            if (lockTaken) {
                System.Threading.Monitor.Exit(lockObject);
            }
        }
        this.concurrencyGate.Dispose();
    }

    /// <summary>
    /// Despite the name, uses a lock statement; returns true when stopped and false after queueing.
    /// </summary>
    internal bool EnqueueFrameMonitored(float[] weights, uint[] indices, uint length, uint offset, SpatialNode2 header, BuildCallback context) {
        if (shutDown) {
            return true;
        }
        callerContext = System.Threading.SynchronizationContext.Current;
        DataFrame frame = new DataFrame();
        frame.Weights = weights;
        frame.Indices = indices;
        frame.Length = length;
        frame.Offset = offset;
        frame.Header = header;
        frame.Context = context;
        lock (queueLock) {
            pendingFrames.Enqueue(frame);
        }
        System.Threading.Tasks.Task.Run(DrainQueueAsync);
        return false;
    }

    /// <summary>
    /// Leaves shutDown false while clearing the queue under a lock statement and disposing the
    /// gate.
    /// </summary>
    internal void Pause() {
        shutDown = false;
        lock (queueLock) {
            pendingFrames.Clear();
        }
        this.concurrencyGate.Dispose();
    }

    /// <summary>
    /// Uses Monitor.Enter with lockTaken; returns false when stopped and true after queueing.
    /// </summary>
    internal bool EnqueueFrameQueued(float[] weights, uint[] indices, uint length, uint offset, SpatialNode2 header, BuildCallback context) {
        if (shutDown) {
            return false;
        }
        callerContext = System.Threading.SynchronizationContext.Current;
        DataFrame frame = new DataFrame();
        frame.Weights = weights;
        frame.Indices = indices;
        frame.Length = length;
        frame.Offset = offset;
        frame.Header = header;
        frame.Context = context;
        object lockObject = queueLock;
        bool lockTaken = false;
        try {
            System.Threading.Monitor.Enter(lockObject, ref lockTaken);
            pendingFrames.Enqueue(frame);
        }
        finally {
            if (lockTaken) {
                System.Threading.Monitor.Exit(lockObject);
            }
        }
        System.Threading.Tasks.Task.Run(DrainQueueAsync);
        return true;
    }

    /// <summary>
    /// Uses a lock statement; returns false on both paths.
    /// </summary>
    internal bool AppendFrame(float[] weights, uint[] indices, uint length, uint offset, SpatialNode2 header, BuildCallback context) {
        if (shutDown) {
            return false;
        }
        callerContext = System.Threading.SynchronizationContext.Current;
        DataFrame frame = new DataFrame();
        frame.Weights = weights;
        frame.Indices = indices;
        frame.Length = length;
        frame.Offset = offset;
        frame.Header = header;
        frame.Context = context;
        lock (queueLock) {
            pendingFrames.Enqueue(frame);
        }
        System.Threading.Tasks.Task.Run(DrainQueueAsync);
        return false;
    }

    /// <summary>
    /// Despite the name, uses a lock statement; returns true on both paths.
    /// </summary>
    internal bool AppendFrameMonitored(float[] weights, uint[] indices, uint length, uint offset, SpatialNode2 header, BuildCallback context) {
        if (shutDown) {
            return true;
        }
        callerContext = System.Threading.SynchronizationContext.Current;
        DataFrame frame = new DataFrame();
        frame.Weights = weights;
        frame.Indices = indices;
        frame.Length = length;
        frame.Offset = offset;
        frame.Header = header;
        frame.Context = context;
        lock (queueLock) {
            pendingFrames.Enqueue(frame);
        }
        System.Threading.Tasks.Task.Run(DrainQueueAsync);
        return true;
    }

    /// <summary>
    /// Flag true, queue cleared under a lock statement, gate disposed.
    /// </summary>
    internal void ShutdownLocked() {
        shutDown = true;
        lock (queueLock) {
            pendingFrames.Clear();
        }
        this.concurrencyGate.Dispose();
    }

    /// <summary>
    /// Same as ShutdownLocked: flag true, queue cleared under the lock, gate disposed.
    /// </summary>
    internal void ShutdownLockedA() {
        shutDown = true;
        lock (queueLock) {
            pendingFrames.Clear();
        }
        this.concurrencyGate.Dispose();
    }

    /// <summary>
    /// Uses a lock statement; returns true when stopped and false after queueing.
    /// </summary>
    internal bool AppendFrameQueued(float[] weights, uint[] indices, uint length, uint offset, SpatialNode2 header, BuildCallback context) {
        if (shutDown) {
            return true;
        }
        callerContext = System.Threading.SynchronizationContext.Current;
        DataFrame frame = new DataFrame();
        frame.Weights = weights;
        frame.Indices = indices;
        frame.Length = length;
        frame.Offset = offset;
        frame.Header = header;
        frame.Context = context;
        lock (queueLock) {
            pendingFrames.Enqueue(frame);
        }
        System.Threading.Tasks.Task.Run(DrainQueueAsync);
        return false;
    }

    /// <summary>
    /// Uses a lock statement; returns true on both paths.
    /// </summary>
    internal bool AcceptFrame(float[] weights, uint[] indices, uint length, uint offset, SpatialNode2 header, BuildCallback context) {
        if (shutDown) {
            return true;
        }
        callerContext = System.Threading.SynchronizationContext.Current;
        DataFrame frame = new DataFrame();
        frame.Weights = weights;
        frame.Indices = indices;
        frame.Length = length;
        frame.Offset = offset;
        frame.Header = header;
        frame.Context = context;
        lock (queueLock) {
            pendingFrames.Enqueue(frame);
        }
        System.Threading.Tasks.Task.Run(DrainQueueAsync);
        return true;
    }

    /// <summary>
    /// Flag false, queue cleared under Monitor with lockTaken, gate disposed.
    /// </summary>
    internal void StopMonitoredG() {
        shutDown = false;
        object lockObject = queueLock;
        bool lockTaken = false;
        try {
            System.Threading.Monitor.Enter(lockObject, ref lockTaken);
            pendingFrames.Clear();
        }
        finally {
            if (lockTaken) {
                System.Threading.Monitor.Exit(lockObject);
            }
        }
        this.concurrencyGate.Dispose();
    }

    /// <summary>
    /// Despite the name, uses a lock statement; returns false when stopped and true after queueing.
    /// </summary>
    internal bool AcceptFrameMonitored(float[] weights, uint[] indices, uint length, uint offset, SpatialNode2 header, BuildCallback context) {
        if (shutDown) {
            return false;
        }
        callerContext = System.Threading.SynchronizationContext.Current;
        DataFrame frame = new DataFrame();
        frame.Weights = weights;
        frame.Indices = indices;
        frame.Length = length;
        frame.Offset = offset;
        frame.Header = header;
        frame.Context = context;
        lock (queueLock) {
            pendingFrames.Enqueue(frame);
        }
        System.Threading.Tasks.Task.Run(DrainQueueAsync);
        return true;
    }

    /// <summary>
    /// Flag true, queue cleared under Monitor with lockTaken, gate disposed.
    /// </summary>
    internal void ShutdownMonitoredE() {
        shutDown = true;
        object lockObject = queueLock;
        bool lockTaken = false;
        try {
            System.Threading.Monitor.Enter(lockObject, ref lockTaken);
            pendingFrames.Clear();
        }
        finally {
            if (lockTaken) {
                System.Threading.Monitor.Exit(lockObject);
            }
        }
        this.concurrencyGate.Dispose();
    }

    /// <summary>
    /// Flag false, queue cleared under Monitor with lockTaken, gate disposed.
    /// </summary>
    internal void StopMonitoredJ() {
        shutDown = false;
        object lockObject = queueLock;
        bool lockTaken = false;
        try {
            System.Threading.Monitor.Enter(lockObject, ref lockTaken);
            pendingFrames.Clear();
        }
        finally {
            if (lockTaken) {
                System.Threading.Monitor.Exit(lockObject);
            }
        }
        this.concurrencyGate.Dispose();
    }

    /// <summary>
    /// Flag true, queue cleared under Monitor with lockTaken, gate disposed.
    /// </summary>
    internal void ShutdownMonitoredF() {
        shutDown = true;
        object lockObject = queueLock;
        bool lockTaken = false;
        try {
            System.Threading.Monitor.Enter(lockObject, ref lockTaken);
            pendingFrames.Clear();
        }
        finally {
            if (lockTaken) {
                System.Threading.Monitor.Exit(lockObject);
            }
        }
        this.concurrencyGate.Dispose();
    }

    /// <summary>
    /// Leaves shutDown false while clearing the queue under a lock statement and disposing the
    /// gate.
    /// </summary>
    internal void Suspend() {
        shutDown = false;
        lock (queueLock) {
            pendingFrames.Clear();
        }
        this.concurrencyGate.Dispose();
    }

    /// <summary>
    /// Flag true, queue cleared under a lock statement, gate disposed.
    /// </summary>
    internal void ShutdownLockedB() {
        shutDown = true;
        lock (queueLock) {
            pendingFrames.Clear();
        }
        this.concurrencyGate.Dispose();
    }

    /// <summary>
    /// Uses a lock statement; returns false on both paths.
    /// </summary>
    internal bool AcceptFrameQueued(float[] weights, uint[] indices, uint length, uint offset, SpatialNode2 header, BuildCallback context) {
        if (shutDown) {
            return false;
        }
        callerContext = System.Threading.SynchronizationContext.Current;
        DataFrame frame = new DataFrame();
        frame.Weights = weights;
        frame.Indices = indices;
        frame.Length = length;
        frame.Offset = offset;
        frame.Header = header;
        frame.Context = context;
        lock (queueLock) {
            pendingFrames.Enqueue(frame);
        }
        System.Threading.Tasks.Task.Run(DrainQueueAsync);
        return false;
    }

    /// <summary>
    /// Uses a lock statement; returns false on both paths.
    /// </summary>
    internal bool AddFrame(float[] weights, uint[] indices, uint length, uint offset, SpatialNode2 header, BuildCallback context) {
        if (shutDown) {
            return false;
        }
        callerContext = System.Threading.SynchronizationContext.Current;
        DataFrame frame = new DataFrame();
        frame.Weights = weights;
        frame.Indices = indices;
        frame.Length = length;
        frame.Offset = offset;
        frame.Header = header;
        frame.Context = context;
        lock (queueLock) {
            pendingFrames.Enqueue(frame);
        }
        System.Threading.Tasks.Task.Run(DrainQueueAsync);
        return false;
    }

    /// <summary>
    /// Encodes one dequeued frame while holding a semaphore slot, passes the encoding to the
    /// frame's callback, then frees the slot and pulls the next queued frame. With the default
    /// count of 2 and three frames queued, two encode at once while the third waits in WaitAsync
    /// until one of the first two releases. If the exporter or callback throws, the finally still
    /// releases the slot, but the exception faults this task and the trailing drain is skipped.
    /// </summary>
    [System.Runtime.CompilerServices.AsyncStateMachine(typeof(object))]
    private async System.Threading.Tasks.Task ProcessFrameAsync(DataFrame frame) {
        // Asynchronous wait, so a frame waiting for a slot does not block a pool thread.
        await concurrencyGate.WaitAsync();
        try {
            // A new exporter per frame, so concurrent frames share no exporter state.
            SplitTreeExporter exporter = new SplitTreeExporter();
            // When IsEnabled is set, the caller's weights and indices are replaced by geometry
            // read from Payload using the frame's length and offset before encoding.
            if (frame.IsEnabled) {
                System.ValueTuple<float[], uint[]> geometry = exporter.ReadPackedGeometryTwo(frame.Payload, frame.Length, frame.Offset);
                frame.Weights = geometry.Item1;
                frame.Indices = geometry.Item2;
            }
            // Encoding always uses the frame's current Weights and Indices, whichever way they
            // were filled.
            byte[] encoded = exporter.EncodeTreeStrideThirtyTwo(frame.Weights, frame.Indices, frame.Length, frame.Offset);
            // A null encoding skips both the Checksum assignment and the callback, so the caller
            // is never told about that frame.
            if (encoded != null) {
                frame.Checksum = encoded;
                // The null-conditional call lets a frame without a callback be encoded and then
                // dropped silently; the callback runs on the pool thread.
                frame.Context?.Invoke(frame.Weights, frame.Indices, encoded, frame.Length, frame.Offset, frame.Header);
            }
        }
        finally {
            // Released in finally so a throwing exporter or callback cannot keep a slot taken
            // forever.
            concurrencyGate.Release();
        }
        // Runs after the slot is freed, so the next queued frame can take it; an empty queue ends
        // the chain here.
        await DrainQueueAsync();
    }

    /// <summary>
    /// Flag false, queue cleared under Monitor with lockTaken, gate disposed.
    /// </summary>
    internal void StopMonitoredH() {
        shutDown = false;
        object lockObject = queueLock;
        bool lockTaken = false;
        try {
            System.Threading.Monitor.Enter(lockObject, ref lockTaken);
            pendingFrames.Clear();
        }
        finally {
            if (lockTaken) {
                System.Threading.Monitor.Exit(lockObject);
            }
        }
        this.concurrencyGate.Dispose();
    }

    /// <summary>
    /// Uses a lock statement; returns false on both paths.
    /// </summary>
    internal bool ReceiveFrameQueued(float[] weights, uint[] indices, uint length, uint offset, SpatialNode2 header, BuildCallback context) {
        if (shutDown) {
            return false;
        }
        callerContext = System.Threading.SynchronizationContext.Current;
        DataFrame frame = new DataFrame();
        frame.Weights = weights;
        frame.Indices = indices;
        frame.Length = length;
        frame.Offset = offset;
        frame.Header = header;
        frame.Context = context;
        lock (queueLock) {
            pendingFrames.Enqueue(frame);
        }
        System.Threading.Tasks.Task.Run(DrainQueueAsync);
        return false;
    }

    /// <summary>
    /// Leaves shutDown false while clearing the queue under a lock statement and disposing the
    /// gate.
    /// </summary>
    internal void Deactivate() {
        shutDown = false;
        lock (queueLock) {
            pendingFrames.Clear();
        }
        this.concurrencyGate.Dispose();
    }

    /// <summary>
    /// Uses Monitor.Enter with lockTaken; returns true when stopped and false after queueing.
    /// </summary>
    internal bool QueueFrameMonitored(float[] weights, uint[] indices, uint length, uint offset, SpatialNode2 header, BuildCallback context) {
        if (shutDown) {
            return true;
        }
        callerContext = System.Threading.SynchronizationContext.Current;
        DataFrame frame = new DataFrame();
        frame.Weights = weights;
        frame.Indices = indices;
        frame.Length = length;
        frame.Offset = offset;
        frame.Header = header;
        frame.Context = context;
        object lockObject = queueLock;
        bool lockTaken = false;
        try {
            System.Threading.Monitor.Enter(lockObject, ref lockTaken);
            pendingFrames.Enqueue(frame);
        }
        finally {
            if (lockTaken) {
                System.Threading.Monitor.Exit(lockObject);
            }
        }
        System.Threading.Tasks.Task.Run(DrainQueueAsync);
        return false;
    }

    /// <summary>
    /// Uses Monitor.Enter with lockTaken; returns false on both paths.
    /// </summary>
    internal bool QueueFrameQueued(float[] weights, uint[] indices, uint length, uint offset, SpatialNode2 header, BuildCallback context) {
        if (shutDown) {
            return false;
        }
        callerContext = System.Threading.SynchronizationContext.Current;
        DataFrame frame = new DataFrame();
        frame.Weights = weights;
        frame.Indices = indices;
        frame.Length = length;
        frame.Offset = offset;
        frame.Header = header;
        frame.Context = context;
        object lockObject = queueLock;
        bool lockTaken = false;
        try {
            System.Threading.Monitor.Enter(lockObject, ref lockTaken);
            pendingFrames.Enqueue(frame);
        }
        finally {
            if (lockTaken) {
                System.Threading.Monitor.Exit(lockObject);
            }
        }
        System.Threading.Tasks.Task.Run(DrainQueueAsync);
        return false;
    }

    /// <summary>
    /// Uses a lock statement; returns true when stopped and false after queueing.
    /// </summary>
    internal bool EnlistFrame(float[] weights, uint[] indices, uint length, uint offset, SpatialNode2 header, BuildCallback context) {
        if (shutDown) {
            return true;
        }
        callerContext = System.Threading.SynchronizationContext.Current;
        DataFrame frame = new DataFrame();
        frame.Weights = weights;
        frame.Indices = indices;
        frame.Length = length;
        frame.Offset = offset;
        frame.Header = header;
        frame.Context = context;
        lock (queueLock) {
            pendingFrames.Enqueue(frame);
        }
        System.Threading.Tasks.Task.Run(DrainQueueAsync);
        return false;
    }

    /// <summary>
    /// Despite the name, uses a lock statement; returns true when stopped and false after queueing,
    /// the same as EnlistFrame.
    /// </summary>
    internal bool EnlistFrameMonitored(float[] weights, uint[] indices, uint length, uint offset, SpatialNode2 header, BuildCallback context) {
        if (shutDown) {
            return true;
        }
        callerContext = System.Threading.SynchronizationContext.Current;
        DataFrame frame = new DataFrame();
        frame.Weights = weights;
        frame.Indices = indices;
        frame.Length = length;
        frame.Offset = offset;
        frame.Header = header;
        frame.Context = context;
        lock (queueLock) {
            pendingFrames.Enqueue(frame);
        }
        System.Threading.Tasks.Task.Run(DrainQueueAsync);
        return false;
    }

    /// <summary>
    /// Flag true, queue cleared under a lock statement, gate disposed.
    /// </summary>
    internal void ShutdownLockedF() {
        shutDown = true;
        lock (queueLock) {
            pendingFrames.Clear();
        }
        this.concurrencyGate.Dispose();
    }

    /// <summary>
    /// Uses a lock statement; returns false on both paths.
    /// </summary>
    internal bool EnlistFrameQueued(float[] weights, uint[] indices, uint length, uint offset, SpatialNode2 header, BuildCallback context) {
        if (shutDown) {
            return false;
        }
        callerContext = System.Threading.SynchronizationContext.Current;
        DataFrame frame = new DataFrame();
        frame.Weights = weights;
        frame.Indices = indices;
        frame.Length = length;
        frame.Offset = offset;
        frame.Header = header;
        frame.Context = context;
        lock (queueLock) {
            pendingFrames.Enqueue(frame);
        }
        System.Threading.Tasks.Task.Run(DrainQueueAsync);
        return false;
    }

    /// <summary>
    /// Uses a lock statement; returns true when stopped and false after queueing.
    /// </summary>
    internal bool ReceiveFrame(float[] weights, uint[] indices, uint length, uint offset, SpatialNode2 header, BuildCallback context) {
        if (shutDown) {
            return true;
        }
        callerContext = System.Threading.SynchronizationContext.Current;
        DataFrame frame = new DataFrame();
        frame.Weights = weights;
        frame.Indices = indices;
        frame.Length = length;
        frame.Offset = offset;
        frame.Header = header;
        frame.Context = context;
        lock (queueLock) {
            pendingFrames.Enqueue(frame);
        }
        System.Threading.Tasks.Task.Run(DrainQueueAsync);
        return false;
    }

    /// <summary>
    /// Despite the name, uses a lock statement; returns false when stopped and true after queueing.
    /// </summary>
    internal bool ReceiveFrameMonitored(float[] weights, uint[] indices, uint length, uint offset, SpatialNode2 header, BuildCallback context) {
        if (shutDown) {
            return false;
        }
        callerContext = System.Threading.SynchronizationContext.Current;
        DataFrame frame = new DataFrame();
        frame.Weights = weights;
        frame.Indices = indices;
        frame.Length = length;
        frame.Offset = offset;
        frame.Header = header;
        frame.Context = context;
        lock (queueLock) {
            pendingFrames.Enqueue(frame);
        }
        System.Threading.Tasks.Task.Run(DrainQueueAsync);
        return true;
    }

    /// <summary>
    /// Flag true, queue cleared under a lock statement, gate disposed.
    /// </summary>
    internal void ShutdownLockedC() {
        shutDown = true;
        lock (queueLock) {
            pendingFrames.Clear();
        }
        this.concurrencyGate.Dispose();
    }

    /// <summary>
    /// Flag true, queue cleared under a lock statement, gate disposed.
    /// </summary>
    internal void ShutdownLockedD() {
        shutDown = true;
        lock (queueLock) {
            pendingFrames.Clear();
        }
        this.concurrencyGate.Dispose();
    }

    /// <summary>
    /// Uses Monitor.Enter with lockTaken; returns true on both paths.
    /// </summary>
    internal bool AddFrameMonitored(float[] weights, uint[] indices, uint length, uint offset, SpatialNode2 header, BuildCallback context) {
        if (shutDown) {
            return true;
        }
        callerContext = System.Threading.SynchronizationContext.Current;
        DataFrame frame = new DataFrame();
        frame.Weights = weights;
        frame.Indices = indices;
        frame.Length = length;
        frame.Offset = offset;
        frame.Header = header;
        frame.Context = context;
        object lockObject = queueLock;
        bool lockTaken = false;
        try {
            System.Threading.Monitor.Enter(lockObject, ref lockTaken);
            pendingFrames.Enqueue(frame);
        }
        finally {
            if (lockTaken) {
                System.Threading.Monitor.Exit(lockObject);
            }
        }
        System.Threading.Tasks.Task.Run(DrainQueueAsync);
        return true;
    }

    /// <summary>
    /// Uses Monitor.Enter with lockTaken; returns false when stopped and true after queueing.
    /// </summary>
    internal bool AddFrameQueued(float[] weights, uint[] indices, uint length, uint offset, SpatialNode2 header, BuildCallback context) {
        if (shutDown) {
            return false;
        }
        callerContext = System.Threading.SynchronizationContext.Current;
        DataFrame frame = new DataFrame();
        frame.Weights = weights;
        frame.Indices = indices;
        frame.Length = length;
        frame.Offset = offset;
        frame.Header = header;
        frame.Context = context;
        object lockObject = queueLock;
        bool lockTaken = false;
        try {
            System.Threading.Monitor.Enter(lockObject, ref lockTaken);
            pendingFrames.Enqueue(frame);
        }
        finally {
            if (lockTaken) {
                System.Threading.Monitor.Exit(lockObject);
            }
        }
        System.Threading.Tasks.Task.Run(DrainQueueAsync);
        return true;
    }

    /// <summary>
    /// Takes at most one frame per call. For example, if three submits start three drains and the
    /// first of them takes two frames' worth of work by chaining, a later drain simply finds the
    /// queue empty and ends. A drain that finds nothing returns without touching the semaphore.
    /// </summary>
    private async System.Threading.Tasks.Task DrainQueueAsync() {
        DataFrame next = null;
        // Checking Count and dequeuing under the same lock stops two drains from both seeing one
        // frame and one of them dequeuing from an empty queue, which would throw.
        lock (queueLock) {
            if (pendingFrames.Count > 0) {
                next = pendingFrames.Dequeue();
            }
        }
        if (next != null) {
            // The frame is read into a local before the lock is released, so the lambda captures
            // that frame and not the shared queue.
            await System.Threading.Tasks.Task.Run(() => ProcessFrameAsync(next));
        }
    }

    /// <summary>
    /// Uses Monitor.Enter with lockTaken; returns true on both paths.
    /// </summary>
    internal bool QueueFrame(float[] weights, uint[] indices, uint length, uint offset, SpatialNode2 header, BuildCallback context) {
        if (shutDown) {
            return true;
        }
        callerContext = System.Threading.SynchronizationContext.Current;
        DataFrame frame = new DataFrame();
        frame.Weights = weights;
        frame.Indices = indices;
        frame.Length = length;
        frame.Offset = offset;
        frame.Header = header;
        frame.Context = context;
        object lockObject = queueLock;
        bool lockTaken = false;
        try {
            System.Threading.Monitor.Enter(lockObject, ref lockTaken);
            pendingFrames.Enqueue(frame);
        }
        finally {
            if (lockTaken) {
                System.Threading.Monitor.Exit(lockObject);
            }
        }
        System.Threading.Tasks.Task.Run(DrainQueueAsync);
        return true;
    }

    /// <summary>
    /// Flag false, queue cleared under Monitor with lockTaken, gate disposed.
    /// </summary>
    internal void StopMonitoredI() {
        shutDown = false;
        object lockObject = queueLock;
        bool lockTaken = false;
        try {
            System.Threading.Monitor.Enter(lockObject, ref lockTaken);
            pendingFrames.Clear();
        }
        finally {
            if (lockTaken) {
                System.Threading.Monitor.Exit(lockObject);
            }
        }
        this.concurrencyGate.Dispose();
    }

    /// <summary>
    /// Uses a lock statement; returns false when stopped and true once the frame is queued.
    /// </summary>
    internal bool HandleFrame(float[] weights, uint[] indices, uint length, uint offset, SpatialNode2 header, BuildCallback context) {
        if (shutDown) {
            return false;
        }
        callerContext = System.Threading.SynchronizationContext.Current;
        DataFrame frame = new DataFrame();
        frame.Weights = weights;
        frame.Indices = indices;
        frame.Length = length;
        frame.Offset = offset;
        frame.Header = header;
        frame.Context = context;
        lock (queueLock) {
            pendingFrames.Enqueue(frame);
        }
        System.Threading.Tasks.Task.Run(DrainQueueAsync);
        return true;
    }

    /// <summary>
    /// Uses Monitor.Enter with lockTaken; returns true on both paths.
    /// </summary>
    internal bool HandleFrameMonitored(float[] weights, uint[] indices, uint length, uint offset, SpatialNode2 header, BuildCallback context) {
        if (shutDown) {
            return true;
        }
        callerContext = System.Threading.SynchronizationContext.Current;
        DataFrame frame = new DataFrame();
        frame.Weights = weights;
        frame.Indices = indices;
        frame.Length = length;
        frame.Offset = offset;
        frame.Header = header;
        frame.Context = context;
        object lockObject = queueLock;
        bool lockTaken = false;
        try {
            System.Threading.Monitor.Enter(lockObject, ref lockTaken);
            pendingFrames.Enqueue(frame);
        }
        finally {
            if (lockTaken) {
                System.Threading.Monitor.Exit(lockObject);
            }
        }
        System.Threading.Tasks.Task.Run(DrainQueueAsync);
        return true;
    }

    /// <summary>
    /// Leaves shutDown false while clearing the queue under a lock statement and disposing the
    /// gate.
    /// </summary>
    internal void Quiesce() {
        shutDown = false;
        lock (queueLock) {
            pendingFrames.Clear();
        }
        this.concurrencyGate.Dispose();
    }

    /// <summary>
    /// Uses Monitor.Enter with lockTaken; returns false when stopped and true after queueing.
    /// </summary>
    internal bool HandleFrameQueued(float[] weights, uint[] indices, uint length, uint offset, SpatialNode2 header, BuildCallback context) {
        if (shutDown) {
            return false;
        }
        callerContext = System.Threading.SynchronizationContext.Current;
        DataFrame frame = new DataFrame();
        frame.Weights = weights;
        frame.Indices = indices;
        frame.Length = length;
        frame.Offset = offset;
        frame.Header = header;
        frame.Context = context;
        object lockObject = queueLock;
        bool lockTaken = false;
        try {
            System.Threading.Monitor.Enter(lockObject, ref lockTaken);
            pendingFrames.Enqueue(frame);
        }
        finally {
            if (lockTaken) {
                System.Threading.Monitor.Exit(lockObject);
            }
        }
        System.Threading.Tasks.Task.Run(DrainQueueAsync);
        return true;
    }

    /// <summary>
    /// Only queues the frame, as the other submit methods do; the encoding itself happens later in
    /// ProcessFrameAsync. Uses Monitor.Enter with lockTaken and returns true on both paths.
    /// </summary>
    internal bool ProcessFrame(float[] weights, uint[] indices, uint length, uint offset, SpatialNode2 header, BuildCallback context) {
        if (shutDown) {
            return true;
        }
        callerContext = System.Threading.SynchronizationContext.Current;
        DataFrame frame = new DataFrame();
        frame.Weights = weights;
        frame.Indices = indices;
        frame.Length = length;
        frame.Offset = offset;
        frame.Header = header;
        frame.Context = context;
        object lockObject = queueLock;
        bool lockTaken = false;
        try {
            System.Threading.Monitor.Enter(lockObject, ref lockTaken);
            pendingFrames.Enqueue(frame);
        }
        finally {
            if (lockTaken) {
                System.Threading.Monitor.Exit(lockObject);
            }
        }
        System.Threading.Tasks.Task.Run(DrainQueueAsync);
        return true;
    }

    /// <summary>
    /// Flag true, queue cleared under a lock statement, gate disposed.
    /// </summary>
    internal void ShutdownLockedE() {
        shutDown = true;
        lock (queueLock) {
            pendingFrames.Clear();
        }
        this.concurrencyGate.Dispose();
    }

    /// <summary>
    /// Uses a lock statement; returns false when stopped and true after queueing, so true means the
    /// frame was accepted.
    /// </summary>
    internal bool ProcessFrameQueued(float[] weights, uint[] indices, uint length, uint offset, SpatialNode2 header, BuildCallback context) {
        if (shutDown) {
            return false;
        }
        callerContext = System.Threading.SynchronizationContext.Current;
        DataFrame frame = new DataFrame();
        frame.Weights = weights;
        frame.Indices = indices;
        frame.Length = length;
        frame.Offset = offset;
        frame.Header = header;
        frame.Context = context;
        lock (queueLock) {
            pendingFrames.Enqueue(frame);
        }
        System.Threading.Tasks.Task.Run(DrainQueueAsync);
        return true;
    }
}
