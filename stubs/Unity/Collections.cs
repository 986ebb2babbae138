// Stand-in for the Unity engine (Unity.Collections): NativeArray/NativeSlice over managed arrays.
using System;

namespace Unity.Collections
{
    public enum Allocator
    {
        Persistent = 4,
    }

    public enum NativeArrayOptions
    {
        ClearMemory = 1,
    }

    /// <summary>
    /// Fixed-length array kept in managed memory. A default (never created) array is not created and
    /// its Dispose does nothing; Dispose of a created one releases it.
    /// </summary>
    public struct NativeArray<T> : IDisposable where T : struct
    {
        internal T[] m_Array;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(length), "Length must be >= 0");
            }
            // The allocator and options arguments are ignored here: the managed array is always
            // zero-filled, whereas Unity leaves contents unset with
            // NativeArrayOptions.UninitializedMemory.
            m_Array = new T[length];
        }

        public bool IsCreated => m_Array != null;

        public int Length => m_Array?.Length ?? 0;

        public T this[int index]
        {
            get => Created()[index];
            set => Created()[index] = value;
        }

        private T[] Created()
        {
            if (m_Array == null)
            {
                throw new ObjectDisposedException("The NativeArray has been deallocated or was never created.");
            }
            return m_Array;
        }

        public NativeSlice<T> Slice(int start, int length) => new NativeSlice<T>(this, start, length);

        internal T[] ToArray() => (T[])Created().Clone();

        public void Dispose()
        {
            // Only this copy's reference is cleared, so other copies of the struct still reach the
            // array; in Unity, with safety checks on, disposing invalidates every copy.
            m_Array = null;
        }
    }

    /// <summary>A window on a NativeArray; writes go to the array.</summary>
    public struct NativeSlice<T> where T : struct
    {
        private readonly T[] m_Array;
        private readonly int m_Start;
        private readonly int m_Length;

        internal NativeSlice(NativeArray<T> array, int start, int length)
        {
            if (array.m_Array == null)
            {
                throw new ObjectDisposedException("The NativeArray has been deallocated or was never created.");
            }
            if (start < 0 || length < 0 || start + length > array.m_Array.Length)
            {
                throw new ArgumentException($"Slice [{start}, {start + length}) is out of range of the array of length {array.m_Array.Length}");
            }
            m_Array = array.m_Array;
            m_Start = start;
            m_Length = length;
        }

        public void CopyFrom(T[] array)
        {
            if (array.Length != m_Length)
            {
                throw new ArgumentException("array.Length does not match the length of this slice");
            }
            Array.Copy(array, 0, m_Array, m_Start, m_Length);
        }
    }
}
