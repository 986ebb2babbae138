/*
 * Runs BVH encoding of mesh position and index buffers on thread-pool tasks, and uses a semaphore
 * to limit how many encodings run at once. Each enqueue method wraps its arguments in a
 * RenderBatch, adds it to a locked FIFO queue and starts a drain task without awaiting it. Each
 * drain dequeues at most one batch and runs ProcessRequestAsync on it. ProcessRequestAsync waits
 * on the semaphore, encodes the batch, hands the bytes to the batch's callback, releases the
 * semaphore and then drains once more. The lifecycle methods set or clear the shared isStopped
 * flag and empty the queue, and the shutdown-style ones also dispose the semaphore.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
internal class AudioBatchProcessor
{
    /// <summary>
    /// Every enqueue method checks this flag before queuing, and it is read outside queueLock.
    /// Batches that a drain has already dequeued keep running whatever its value.
    /// </summary>
    private bool isStopped;
    /// <summary>
    /// Caps how many batches are inside the encode step at once, starting at maxConcurrency. A
    /// batch waits on it only after leaving pendingQueue, so clearing the queue does not affect
    /// batches that are already waiting here.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim concurrencyLimiter;
    /// <summary>
    /// The constructor and every accepted enqueue overwrite this with the calling thread's current
    /// context, which is null on threads that have none, so the most recent caller's value wins.
    /// </summary>
    private System.Threading.SynchronizationContext syncContext;

    /// <summary>
    /// The flag is set before the clear, so enqueues that check after this point are refused.
    /// Batches already dequeued or waiting on the semaphore are not cancelled.
    /// </summary>
    internal void Stop()
    {
        isStopped = true;
        lock (queueLock)
        {
            pendingQueue.Clear();
        }
    }

    /// <summary>
    /// Re-enables enqueuing and still empties the queue. It does not recreate the semaphore, so it
    /// does not undo Shutdown, ShutdownNow, Terminate or TerminateLocked.
    /// </summary>
    internal void Resume()
    {
        isStopped = false;
        lock (queueLock)
        {
            pendingQueue.Clear();
        }
    }

	/// <summary>
	/// Holds the batches that no drain has picked up yet. Enqueues and drains run on different
	/// threads, so every access takes queueLock.
	/// </summary>
	private readonly Queue<RenderBatch> pendingQueue = new Queue<RenderBatch>();

    private readonly object queueLock = new object();

    /// <summary>
    /// maxConcurrency is the semaphore's initial count. With the default of 2, at most two batches
    /// encode at once. With 0, every WaitAsync waits with nothing to release it, and a negative
    /// value makes the SemaphoreSlim constructor throw.
    /// </summary>
    internal AudioBatchProcessor(int maxConcurrency = 2)
    {
        concurrencyLimiter = new System.Threading.SemaphoreSlim(maxConcurrency);
        syncContext = System.Threading.SynchronizationContext.Current;
    }

	/// <summary>
	/// Takes one batch under the lock and processes it outside the lock, so encoding never holds
	/// queueLock. Awaiting Task.Run of an async lambda waits for the whole of ProcessRequestAsync,
	/// including its own trailing drain, so a backlog is worked off as a chain of awaits.
	/// </summary>
	private async Task DrainQueueAsync()
	{
		RenderBatch nextParam = null;

		lock (queueLock)
		{
			if (pendingQueue.Count > 0)
			{
				nextParam = pendingQueue.Dequeue();

			}
		}

		if (nextParam != null)
		{
			await Task.Run(() => ProcessRequestAsync(nextParam));

		}
	}

    /// <summary>
    /// Returns true even when stopped and the batch is dropped, so the result does not tell the
    /// caller whether anything was queued.
    /// </summary>
    internal bool EnqueueSamplesChecked(float[] positions, uint[] indices, uint vertexCount, uint indexCount, SceneObjectInfo sceneObject, BvhBuildCallback callback)
    {
        if (isStopped)
        {
            return true;
        }
        syncContext = System.Threading.SynchronizationContext.Current;
        var param = new RenderBatch
        {
            Positions = positions,
            Indices = indices,
            VertexCount = vertexCount,
            IndexCount = indexCount,
            Material = sceneObject,
            Skeleton = callback
        };
        lock (queueLock)
        {
            pendingQueue.Enqueue(param);
        }
        // Not awaited: the method returns once the batch is queued. One drain starts per queued
        // batch, and it takes whatever is at the head of the queue, which need not be this batch.
        Task.Run(() => DrainCheckedAsync());
        return true;
    }
    /// <summary>
    /// Dequeues at most one batch and processes it. If the queue is empty because another drain got
    /// there first, it does nothing.
    /// </summary>
    private async Task DrainCheckedAsync()
        {

        RenderBatch nextParam = null;
        lock (queueLock)
        {
            if (pendingQueue.Count > 0)
            {
                nextParam = pendingQueue.Dequeue();
            }
        }
        if (nextParam != null)
        {
            await Task.Run(() => ProcessRequestAsync(nextParam));
        }
    }
    /// <summary>
    /// Unlike EnqueueSamplesChecked, this reports a stopped processor by returning false. A true
    /// result only means the batch was queued, not that encoding will succeed.
    /// </summary>
    internal bool EnqueueSamplesBatched(float[] positions, uint[] indices, uint vertexCount, uint indexCount, SceneObjectInfo sceneObject, BvhBuildCallback callback)
    {
        if (isStopped)
        {
            return false;
        }
        syncContext = System.Threading.SynchronizationContext.Current;
        var param = new RenderBatch
        {
            Positions = positions,
            Indices = indices,
            VertexCount = vertexCount,
            IndexCount = indexCount,
            Material = sceneObject,
            Skeleton = callback
        };
        lock (queueLock)
        {
            pendingQueue.Enqueue(param);
        }
        Task.Run(() => DrainBatchedAsync());
        return true;
    }
    private async Task DrainBatchedAsync()
        {

        RenderBatch nextParam = null;
        lock (queueLock)
        {
            if (pendingQueue.Count > 0)
            {
                nextParam = pendingQueue.Dequeue();
            }
        }
        if (nextParam != null)
        {
            await Task.Run(() => ProcessRequestAsync(nextParam));
        }
    }

	/// <summary>
	/// Example with maxConcurrency 2: if three batches are dequeued before any finishes, two pass
	/// WaitAsync and the third waits. When one releases its slot, the third proceeds, and the
	/// released call's trailing drain finds the queue empty and returns.
	/// </summary>
	private async Task ProcessRequestAsync(RenderBatch param)
	{
		// The wait sits before the try, so the finally releases only a slot this call actually
		// acquired. Once a shutdown-style method has disposed the semaphore, WaitAsync throws
		// ObjectDisposedException.
		await concurrencyLimiter.WaitAsync();

		try
		{
			// Each batch gets a new encoder, so concurrent batches never share an encoder
			// instance.
			var converter = new BvhEncoder();
			// When IsActive is set, the caller's Positions and Indices are replaced by arrays
			// decoded from VertexData using the same counts. The decoded arrays are then encoded
			// and passed to the callback.
			if (param.IsActive)
			{
				(param.Positions, param.Indices) = converter.DecodeIndexedBuffersNine(param.VertexData, param.VertexCount, param.IndexCount);
			}

			var result = converter.EncodeTreeToBytesEight(param.Positions, param.Indices, param.VertexCount, param.IndexCount);
			// On a null result, RawData is not set and the callback is not called, so the caller
			// gets no signal for that batch.
			if (result != null)
			{
				param.RawData = result;
				// Runs on the pool thread that did the encoding while the batch still holds a
				// semaphore slot, so a slow callback delays batches waiting for a slot.
				param.Skeleton?.Invoke(param.Positions, param.Indices, result, param.VertexCount, param.IndexCount, param.Material);
			}
		}
		finally
		{
			// Released even if decoding, encoding or the callback throws. In that case the
			// exception skips the drain below and ends up in a task that no caller awaits.
			concurrencyLimiter.Release();
		}

		// Makes one more pull from the queue after each batch. If every queued batch already has a
		// drain of its own, this finds nothing.
		await DrainQueueAsync();
	}

    /// <summary>
    /// Returns true on both paths and shares DrainTryAsync with EnqueueSamplesPending.
    /// </summary>
    internal bool TryEnqueueSamples(float[] positions, uint[] indices, uint vertexCount, uint indexCount, SceneObjectInfo sceneObject, BvhBuildCallback callback)
        {
        if (isStopped)
        {
            return true;
        }
        syncContext = System.Threading.SynchronizationContext.Current;
        var param = new RenderBatch
        {
            Positions = positions,
            Indices = indices,
            VertexCount = vertexCount,
            IndexCount = indexCount,
            Material = sceneObject,
            Skeleton = callback
        };
        lock (queueLock)
        {
            pendingQueue.Enqueue(param);
        }
        Task.Run(() => DrainTryAsync());
        return true;
    }
    /// <summary>
    /// Same steps as the other drains: take the head under the lock, then process it outside the
    /// lock.
    /// </summary>
    private async Task DrainTryAsync()
        {

        RenderBatch nextParam = null;
        lock (queueLock)
        {
            if (pendingQueue.Count > 0)
            {
                nextParam = pendingQueue.Dequeue();
            }
        }
        if (nextParam != null)
        {
            await Task.Run(() => ProcessRequestAsync(nextParam));
        }
    }
    /// <summary>
    /// Returns true when stopped. Its drain starts at once on the thread pool, like every other
    /// enqueue's.
    /// </summary>
    internal bool EnqueueSamplesDeferred(float[] positions, uint[] indices, uint vertexCount, uint indexCount, SceneObjectInfo sceneObject, BvhBuildCallback callback)
    {
        if (isStopped)
        {
            return true;
        }
        syncContext = System.Threading.SynchronizationContext.Current;
        var param = new RenderBatch
        {
            Positions = positions,
            Indices = indices,
            VertexCount = vertexCount,
            IndexCount = indexCount,
            Material = sceneObject,
            Skeleton = callback
        };
        lock (queueLock)
        {
            pendingQueue.Enqueue(param);
        }
        Task.Run(() => DrainDeferredAsync());
        return true;
    }
    private async Task DrainDeferredAsync()
        {

        RenderBatch nextParam = null;
        lock (queueLock)
        {
            if (pendingQueue.Count > 0)
            {
                nextParam = pendingQueue.Dequeue();
            }
        }
        if (nextParam != null)
        {
            await Task.Run(() => ProcessRequestAsync(nextParam));
        }
    }

	/// <summary>
	/// Used only by EnqueueSamplesNow, and it behaves like every other drain.
	/// </summary>
	private async Task DrainNowAsync()
	{
		RenderBatch nextParam = null;

		lock (queueLock)
		{
			if (pendingQueue.Count > 0)
			{
				nextParam = pendingQueue.Dequeue();
			}
		}

		if (nextParam != null)
		{
			await Task.Run(() => ProcessRequestAsync(nextParam));
		}
	}

    /// <summary>
    /// Sets the flag, empties the queue and disposes the semaphore. Batches already dequeued still
    /// reach WaitAsync or Release on the disposed semaphore.
    /// </summary>
    internal void ShutdownNow()
        {
        isStopped = true;
        lock (queueLock)
        {
            pendingQueue.Clear();
        }
        concurrencyLimiter.Dispose();
    }
    /// <summary>
    /// Same steps as ShutdownNow. The lock covers only the clear, not the flag or the Dispose.
    /// </summary>
    internal void TerminateLocked()
        {
        isStopped = true;
        lock (queueLock)
        {
            pendingQueue.Clear();
        }
        concurrencyLimiter.Dispose();
    }
    /// <summary>
    /// Returns true when stopped. It uses DrainNowAsync and otherwise queues like the rest.
    /// </summary>
    internal bool EnqueueSamplesNow(float[] positions, uint[] indices, uint vertexCount, uint indexCount, SceneObjectInfo sceneObject, BvhBuildCallback callback)
    {
        if (isStopped)
        {
            return true;
        }
        syncContext = System.Threading.SynchronizationContext.Current;
        var param = new RenderBatch
        {
            Positions = positions,
            Indices = indices,
            VertexCount = vertexCount,
            IndexCount = indexCount,
            Material = sceneObject,
            Skeleton = callback
        };
        lock (queueLock)
        {
            pendingQueue.Enqueue(param);
        }
        Task.Run(() => DrainNowAsync());
        return true;
    }
    /// <summary>
    /// Returns false when stopped. It shares DrainNextAsync with EnqueueSamplesAsync.
    /// </summary>
    internal bool EnqueueSamples(float[] positions, uint[] indices, uint vertexCount, uint indexCount, SceneObjectInfo sceneObject, BvhBuildCallback callback)
        {
        if (isStopped)
        {
            return false;
        }
        syncContext = System.Threading.SynchronizationContext.Current;
        var param = new RenderBatch
        {
            Positions = positions,
            Indices = indices,
            VertexCount = vertexCount,
            IndexCount = indexCount,
            Material = sceneObject,
            Skeleton = callback
        };
        lock (queueLock)
        {
            pendingQueue.Enqueue(param);
        }
        Task.Run(() => DrainNextAsync());
        return true;
    }
    private async Task DrainNextAsync()
        {

        RenderBatch nextParam = null;
        lock (queueLock)
        {
            if (pendingQueue.Count > 0)
            {
                nextParam = pendingQueue.Dequeue();
            }
        }
        if (nextParam != null)
        {
            await Task.Run(() => ProcessRequestAsync(nextParam));
        }
    }
    /// <summary>
    /// Returns true right after queuing, even when stopped. Only the drain runs in the background.
    /// </summary>
    internal bool EnqueueSamplesAsync(float[] positions, uint[] indices, uint vertexCount, uint indexCount, SceneObjectInfo sceneObject, BvhBuildCallback callback)
        {
        if (isStopped)
        {
            return true;
        }
        syncContext = System.Threading.SynchronizationContext.Current;
        var param = new RenderBatch
        {
            Positions = positions,
            Indices = indices,
            VertexCount = vertexCount,
            IndexCount = indexCount,
            Material = sceneObject,
            Skeleton = callback
        };
        lock (queueLock)
        {
            pendingQueue.Enqueue(param);
        }
        Task.Run(() => DrainNextAsync());
        return true;
    }
    /// <summary>
    /// Returns without waiting for the batch to be processed. It returns false only when stopped.
    /// </summary>
    internal bool EnqueueSamplesBlocking(float[] positions, uint[] indices, uint vertexCount, uint indexCount, SceneObjectInfo sceneObject, BvhBuildCallback callback)
        {
        if (isStopped)
        {
            return false;
        }
        syncContext = System.Threading.SynchronizationContext.Current;
        var param = new RenderBatch
        {
            Positions = positions,
            Indices = indices,
            VertexCount = vertexCount,
            IndexCount = indexCount,
            Material = sceneObject,
            Skeleton = callback
        };
        lock (queueLock)
        {
            pendingQueue.Enqueue(param);
        }
        Task.Run(() => DrainBlockingAsync());
        return true;
    }
    private async Task DrainBlockingAsync()
        {

        RenderBatch nextParam = null;
        lock (queueLock)
        {
            if (pendingQueue.Count > 0)
            {
                nextParam = pendingQueue.Dequeue();
            }
        }
        if (nextParam != null)
        {
            await Task.Run(() => ProcessRequestAsync(nextParam));
        }
    }

    /// <summary>
    /// Returns true when stopped. It uses DrainQueuedAsync.
    /// </summary>
    internal bool EnqueueSamplesQueued(float[] positions, uint[] indices, uint vertexCount, uint indexCount, SceneObjectInfo sceneObject, BvhBuildCallback callback)
    {
        if (isStopped)
        {
            return true;
        }
        syncContext = System.Threading.SynchronizationContext.Current;
        var param = new RenderBatch
        {
            Positions = positions,
            Indices = indices,
            VertexCount = vertexCount,
            IndexCount = indexCount,
            Material = sceneObject,
            Skeleton = callback
        };
        lock (queueLock)
        {
            pendingQueue.Enqueue(param);
        }
        Task.Run(() => DrainQueuedAsync());
        return true;
    }
    private async Task DrainQueuedAsync()
        {

        RenderBatch nextParam = null;
        lock (queueLock)
        {
            if (pendingQueue.Count > 0)
            {
                nextParam = pendingQueue.Dequeue();
            }
        }
        if (nextParam != null)
        {
            await Task.Run(() => ProcessRequestAsync(nextParam));
        }
    }
    /// <summary>
    /// Same steps as Shutdown and ShutdownNow, so a later Start still leaves the semaphore
    /// disposed.
    /// </summary>
    internal void Terminate()
    {
        isStopped = true;
        lock (queueLock)
        {
            pendingQueue.Clear();
        }
        concurrencyLimiter.Dispose();
    }
    /// <summary>
    /// Same steps as Resume: it clears the flag and drops anything queued.
    /// </summary>
    internal void Start()
        {
        isStopped = false;
        lock (queueLock)
        {
            pendingQueue.Clear();
        }
    }
    /// <summary>
    /// Disposes the semaphore after the clear. Anything that later reaches WaitAsync on it throws
    /// ObjectDisposedException.
    /// </summary>
    internal void Shutdown()
        {
        isStopped = true;
        lock (queueLock)
        {
            pendingQueue.Clear();
        }
        concurrencyLimiter.Dispose();
    }

    /// <summary>
    /// Pause and Unpause both clear the queue, so batches dropped here are not restored.
    /// </summary>
    internal void Pause()
        {
        isStopped = true;
        lock (queueLock)
        {
            pendingQueue.Clear();
        }
    }

    /// <summary>
    /// Returns false when stopped. It uses DrainQueueAsync, the same drain ProcessRequestAsync runs
    /// after each batch.
    /// </summary>
    internal bool EnqueueSamplesScheduled(float[] positions, uint[] indices, uint vertexCount, uint indexCount, SceneObjectInfo sceneObject, BvhBuildCallback callback)
    {
        if (isStopped)
        {
            return false;
        }
        syncContext = System.Threading.SynchronizationContext.Current;
        var param = new RenderBatch
        {
            Positions = positions,
            Indices = indices,
            VertexCount = vertexCount,
            IndexCount = indexCount,
            Material = sceneObject,
            Skeleton = callback
        };
        lock (queueLock)
        {
            pendingQueue.Enqueue(param);
        }
        Task.Run(() => DrainQueueAsync());
        return true;
    }

    /// <summary>
    /// Same steps as Start and Resume.
    /// </summary>
    internal void Restart()
        {
        isStopped = false;
        lock (queueLock)
        {
            pendingQueue.Clear();
        }
    }
    /// <summary>
    /// Re-enables enqueuing and drops any batches still queued.
    /// </summary>
    internal void Unpause()
        {
        isStopped = false;
        lock (queueLock)
        {
            pendingQueue.Clear();
        }
    }

    /// <summary>
    /// Same steps as Stop and Pause, and it does not dispose the semaphore.
    /// </summary>
    internal void Halt()
        {
        isStopped = true;
        lock (queueLock)
        {
            pendingQueue.Clear();
        }
    }
    /// <summary>
    /// The lock covers only the clear, not the flag write.
    /// </summary>
    internal void StartLocked()
        {
        isStopped = false;
        lock (queueLock)
        {
            pendingQueue.Clear();
        }
    }
    /// <summary>
    /// Same steps as Resume.
    /// </summary>
    internal void ResumeLocked()
        {
        isStopped = false;
        lock (queueLock)
        {
            pendingQueue.Clear();
        }
    }
    /// <summary>
    /// Same steps as Stop. The flag is written outside the lock.
    /// </summary>
    internal void StopLocked()
        {
        isStopped = true;
        lock (queueLock)
        {
            pendingQueue.Clear();
        }
    }
    /// <summary>
    /// Same steps as Pause and Halt.
    /// </summary>
    internal void Suspend()
        {
        isStopped = true;
        lock (queueLock)
        {
            pendingQueue.Clear();
        }
    }
    /// <summary>
    /// Returns true when stopped. It shares DrainTryAsync with TryEnqueueSamples.
    /// </summary>
    internal bool EnqueueSamplesPending(float[] positions, uint[] indices, uint vertexCount, uint indexCount, SceneObjectInfo sceneObject, BvhBuildCallback callback)
        {
        if (isStopped)
        {
            return true;
        }
        syncContext = System.Threading.SynchronizationContext.Current;
        var param = new RenderBatch
        {
            Positions = positions,
            Indices = indices,
            VertexCount = vertexCount,
            IndexCount = indexCount,
            Material = sceneObject,
            Skeleton = callback
        };
        lock (queueLock)
        {
            pendingQueue.Enqueue(param);
        }
        Task.Run(() => DrainTryAsync());
        return true;
    }
}
