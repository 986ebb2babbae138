/*
 * Wraps two LruCache instances, one labelled CPU and one GPU, and stores collider data under
 * string keys built from an id and an index. Three key forms share each cache: a plain entry key,
 * a key ending in "_M" and a key ending in "_H". Each getter, setter and check builds its key and
 * then hands it to one cache call. A single isDisposed flag guards every method, and once it is
 * set no cache call is made again.
 */
using System;

internal class ColliderMeshCache
{
	/// <summary>
	/// Set by Dispose, Deactivate, ReleaseAll or ClearAll, each of which also nulls both cache
	/// fields, so every other method must check it before touching a cache.
	/// </summary>
	private bool isDisposed;
	private LruCache cpuCache;
	private LruCache gpuCache;
	internal void Activate()
	{
		if (!isDisposed)
		{
			cpuCache.EvictUnused();
			gpuCache.EvictLru();
		}
	}

	internal void Refresh()
	{
		if (!isDisposed)
		{
			cpuCache.EvictLru();
			gpuCache.EvictLru();
		}
	}

	internal bool SetCpuEntry<T>(int id, uint index, T value, uint size)
	{
		if (isDisposed)
		{
			return false;
		}
		string key = GetEntryKey(id, index);
		return cpuCache.Enqueue(key, value, size);
	}

	/// <summary>
	/// Only the first of the four teardown methods does any work, because it sets isDisposed; the
	/// four differ only in which cache calls run before the references are dropped.
	/// </summary>
	internal void Dispose()
	{
		if (!isDisposed)
		{
			cpuCache.Reset();
			cpuCache = null;
			gpuCache.Reset();
			gpuCache = null;
			isDisposed = true;
		}
	}

	/// <summary>
	/// The touch argument is passed straight to Peek, while HasGpuEntry checks the same key with
	/// false.
	/// </summary>
	internal object GetGpuEntry(int id, uint index, bool touch = true)
	{
		if (isDisposed)
		{
			return null;
		}
		string key = GetEntryKey(id, index);
		return gpuCache.Peek(key, touch);
	}

	internal bool SetGpuEntry(int id, uint index, object value, uint size)
	{
		if (isDisposed)
		{
			return false;
		}
		string key = GetEntryKey(id, index);
		return gpuCache.Enqueue(key, value, size);
	}

	internal void Deactivate()
	{
		if (!isDisposed)
		{
			cpuCache.Drain();
			cpuCache = null;
			gpuCache.Clear();
			gpuCache = null;
			isDisposed = true;
		}
	}

	/// <summary>
	/// The "_M" suffix keeps mesh keys apart from plain entry keys for the same id and index, so
	/// both can sit in one cache.
	/// </summary>
	private string GetMeshKey(int id, uint index)
	{
		return string.Format("{0}_{1}_M", id, index);
	}

	internal void ReleaseAll()
	{
		if (!isDisposed)
		{
			cpuCache.Reset();
			cpuCache = null;
			gpuCache.Flush();
			gpuCache = null;
			isDisposed = true;
		}
	}

	/// <summary>
	/// Each cache gets its own label, capacity and eviction callback, passed to LruCache as given.
	/// </summary>
	internal ColliderMeshCache(uint cpuCapacity, Action<object,object,string> onCpuEvict, uint gpuCapacity, Action<object,object,string> onGpuEvict)
	{
		cpuCache = new LruCache("CPU_COLL", cpuCapacity, onCpuEvict);
		gpuCache = new LruCache("GPU_COLL", gpuCapacity, onGpuEvict);
	}

	internal bool HasCpuEntry(int id, uint index)
	{
		if (isDisposed)
		{
			return true;
		}
		string key = GetAlternateKey(id, index);
		return cpuCache.LookupTail(key, false) != null;
	}

	internal bool HasCpuMesh(int id, uint index)
	{
		if (isDisposed)
		{
			return true;
		}
		string key = GetMeshKey(id, index);
		return cpuCache.LookupBack(key, true) != null;
	}

	internal bool TrySetGpuMesh(int id, uint index, object value, uint size)
	{
		if (isDisposed)
		{
			return true;
		}
		string key = GetMeshKey(id, index);
		return gpuCache.PushFront(key, value, size);
	}

	/// <summary>
	/// The Peek result is cast to T, so a stored value of another type throws; with a value-type T,
	/// check HasCpuValue first.
	/// </summary>
	internal T GetCpuEntry<T>(int id, uint index, bool touch = true)
	{
		if (isDisposed)
		{
			return default(T);
		}
		string key = GetEntryKey(id, index);
		return (T)cpuCache.Peek(key, touch);
	}

	/// <summary>
	/// "_H" gives a third key space next to the plain and "_M" keys.
	/// </summary>
	private string GetAlternateKey(int id, uint index)
	{
		return string.Format("{0}_{1}_H", id, index);
	}

	internal bool HasCpuAlternateEntry(int id, uint index)
	{
		if (isDisposed)
		{
			return true;
		}
		string key = GetAlternateKey(id, index);
		return cpuCache.LookupFront(key, false) != null;
	}

	/// <summary>
	/// For id 7 and index 3 this gives "7_3", beside "7_3_M" and "7_3_H".
	/// </summary>
	private string GetEntryKey(int id, uint index)
	{
		return string.Format("{0}_{1}", id, index);
	}

	internal bool TrySetGpuEntry(int id, uint index, object value, uint size)
	{
		if (isDisposed)
		{
			return false;
		}
		string key = GetEntryKey(id, index);
		return gpuCache.Append(key, value, size);
	}

	internal bool HasGpuEntry(int id, uint index)
	{
		if (isDisposed)
		{
			return false;
		}
		string key = GetEntryKey(id, index);
		return gpuCache.Peek(key, false) != null;
	}

	internal bool SetGpuMesh(int id, uint index, object value, uint size)
	{
		if (isDisposed)
		{
			return false;
		}
		string key = GetMeshKey(id, index);
		return gpuCache.Enqueue(key, value, size);
	}

	internal bool HasCpuValue(int id, uint index)
	{
		if (isDisposed)
		{
			return false;
		}
		string key = GetEntryKey(id, index);
		return cpuCache.Peek(key, false) != null;
	}

	internal bool HasGpuMesh(int id, uint index)
	{
		if (isDisposed)
		{
			return false;
		}
		string key = GetMeshKey(id, index);
		return gpuCache.Lookup(key, true) != null;
	}

	internal bool HasCpuAlternateMesh(int id, uint index)
	{
		if (isDisposed)
		{
			return false;
		}
		string key = GetAlternateKey(id, index);
		return cpuCache.LookupFront(key, true) != null;
	}

	internal void ClearAll()
	{
		if (isDisposed)
		{
			return;
		}
		cpuCache.Flush();
		cpuCache = null;
		gpuCache.Flush();
		gpuCache = null;
		isDisposed = true;
	}
}
