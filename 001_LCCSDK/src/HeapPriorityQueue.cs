/*
 * A generic priority queue stored as an array-backed binary tree: slot 0 is the root, slot i has
 * children at 2i+1 and 2i+2, and n counts the occupied prefix. UpdatePriority appends a node at
 * slot n, growing the array when it is full, and passes the new index to ADJNMGIOJBM. Dequeue
 * takes slot 0, moves the last node into it and passes index 0 to HFFDEEAAHLI. Both Enqueue
 * overloads search for a matching node and pass its index to OCKBJDCIAMI, and enumeration drains a
 * copy of the queue.
 */
using System;
using System.Collections.Generic;

namespace RensaVia
{
    /**  An implementation of a priority queue.
      *  The queue uses a heap as the data structure. Just as priorities
      *  are generic, the elements that can be added and removed are as well.
      *
      *  \see PriorityQueue
      */
    public partial class HeapPriorityQueue<I, T> : PriorityQueue<I, T> where I : IComparable<I>
    {
        /// <summary>
        /// Every queue operation below takes this lock for its whole body, so n and heap are read
        /// and changed together.
        /// </summary>
        protected object SyncRoot = new object();

        // The data structure that makes sense of the contents
        private HeapNode[] heap;
        // The number of elements in the bin
        private int n;
        // The reserved amount of space
        private int reserved;

        // Inner class for combining a priority and an element
        private class HeapNode
        {
            public HeapNode(I p, T e)
            {
                priority = p;
                element = e;
            }

            /// <summary>
            /// Nodes are created once per UpdatePriority call and then move between array slots
            /// only as references.
            /// </summary>
            public I priority;
            public T element;
        }

        // Inner class for enumerating the content
        private class HeapEnumerator : IEnumerator<T>
        {
            public HeapEnumerator(HeapPriorityQueue<I, T> original)
            {
                this.original = original;
                Reset();
            }
            /// <summary>
            /// original is kept so that Reset can rebuild clone from it, and clone is the copy that
            /// MoveNext drains.
            /// </summary>
            HeapPriorityQueue<I, T> original, clone;
            T currentElement;
            bool current;

            public void Dispose()
            {
                current = false;
                clone.Clear();
                clone = null;
                original = null;
                currentElement = default(T);
            }

            object System.Collections.IEnumerator.Current { get { return Current; } }

            public T Current
            {
                get
                {
                    // Current is valid only after MoveNext has returned true, so it throws before
                    // the first call, after Reset, and once the clone is drained.
                    if (!current)
                        throw new InvalidOperationException("No current element!");
                    return currentElement;
                }
            }

            public bool MoveNext()
            {
                // Elements come out in the order repeated Dequeue calls would give them, while the
                // original keeps its contents.
                bool hasNext = !clone.IsEmpty();
                if (hasNext) {
                    currentElement = clone.Dequeue();
                    current = true;
                    return hasNext;
                }
                current = false;
                return hasNext;
            }

            public void Reset()
            {
                current = false;
                // Reset copies the original's present contents, so changes made to the queue since
                // the enumerator was created show up after it.
                clone = new HeapPriorityQueue<I, T>(original);
            }
        }

        // Default initial capacity is 20
        internal HeapPriorityQueue() : this(20)
        {
        }

        // Create a priority queue which is able to hold max_size elements
        internal HeapPriorityQueue(int max_size)
        {
            lock (SyncRoot)
            {
                // reserved keeps the requested capacity for Clear, even after the array grows.
                this.reserved = max_size;
                heap = new HeapNode[max_size];
            }
        }

        // Create a copy of another priority queue
        internal HeapPriorityQueue(HeapPriorityQueue<I, T> original)
        {
            lock (SyncRoot)
            {
                this.reserved = original.reserved;
                this.n = original.n;
                // The copy gets its own array of the same length, while the HeapNode objects are
                // shared by reference with the original.
                heap = new HeapNode[original.heap.Length];
                for (int i = 0; i < heap.Length; i++)
                {
                    heap[i] = original.heap[i];
                }
            }
        }

        // Grow the heap by half its size, but don't increase the counter
        private void BLAPPPADNHB()
        {
            // Capacity grows by half and is truncated, so 20 slots become 30 and 30 become 45; n
            // and reserved are left unchanged.
            HeapNode[] grown = new HeapNode[(int)(heap.Length * 1.5)];
            for (int i = 0; i < heap.Length; i++)
            {
                grown[i] = heap[i];
            }
            heap = grown;
        }

        // Add
        internal override void UpdatePriority(T element, I priority)
        {
            lock (SyncRoot)
            {
                if (n == heap.Length)
                    BLAPPPADNHB();

                heap[n] = new HeapNode(priority, element);
                n++;
                // The new node sits at the last occupied index, n-1, when that index is handed on.
                ADJNMGIOJBM(n - 1);
            }
        }

        internal override T Dequeue()
        {
            I dummy;
            return Dequeue(out dummy);
        }

        internal override T Dequeue(out I priority)
        {
            lock (SyncRoot)
            {
                if (n == 0)
                    throw new InvalidOperationException("Queue is empty!");

                priority = heap[0].priority;
                T res = heap[0].element;
                n--;

                // Put something else in the empty pocket
                heap[0] = heap[n];
                // The old last slot is cleared so no reference is kept past n; with a single node,
                // n becomes 0 and slot 0 ends up null.
                heap[n] = null;

                HFFDEEAAHLI(0);
                return res;
            }
        }

        internal override T Peek()
        {
            lock (SyncRoot)
            {
                if (n == 0)
                    throw new InvalidOperationException("Queue is empty!");

                return heap[0].element;
            }
        }

        internal override I PeekPriority()
        {
            lock (SyncRoot)
            {
                if (n == 0)
                    throw new InvalidOperationException("Queue is empty!");

                return heap[0].priority;
            }
        }

        internal override void Enqueue(T element, I priority)
        {
            lock (SyncRoot)
            {
                if (n == 0)
                    return;

                // Search the entire tree.

                Queue<int> l = new Queue<int>();
                // This is a breadth-first search from the root over a queue of indices.
                l.Enqueue(0);

                while (l.Count != 0)
                {
                    int p = l.Dequeue();
                    HeapNode kvp = heap[p];
                    // A match needs both the priority and the element to be equal, and the search
                    // stops at the first match; if nothing matches, the queue is left unchanged.
                    if (kvp.priority.Equals(priority) && kvp.element.Equals(element))
                    {
                        OCKBJDCIAMI(p);
                        return;
                    }

                    // A child is explored only if its priority compares at least equal to the
                    // sought one, so when looking for priority 5, a child with priority 3 is
                    // skipped along with its whole subtree.
                    if (p * 2 + 1 < n && heap[p * 2 + 1].priority.CompareTo(priority) >= 0)
                        l.Enqueue(p * 2 + 1);
                    if (p * 2 + 2 < n && heap[p * 2 + 2].priority.CompareTo(priority) >= 0)
                        l.Enqueue(p * 2 + 2);
                }
            }
        }

        internal override void Enqueue(T element)
        {
            lock (SyncRoot)
            {
                // This is a linear scan that compares elements only and ignores priorities, and
                // the lowest matching index is handed on.
                for (int i = 0; i < n; i++)
                {
                    if (heap[i].element.Equals(element))
                    {
                        OCKBJDCIAMI(i);
                        return;
                    }
                }
            }
        }

        internal override bool IsEmpty()
        {
            lock (SyncRoot)
            {
                return n == 0;
            }
        }

        // Size
        internal override int Count
        {
            get
            {
                lock (SyncRoot)
                {
                    return n;
                }
            }
        }

        public override IEnumerator<T> GetEnumerator()
        {
            // The enumerator copies the queue while this lock is held, so it sees a consistent n
            // and array.
            lock (SyncRoot)
            {
                return new HeapEnumerator(this);
            }
        }

        // Clear
        internal override void Clear()
        {
            lock (SyncRoot)
            {
                n = 0;
                // The array is rebuilt at the reserved size rather than the grown one, so a queue
                // created with 20 slots that grew to 30 returns to 20.
                heap = new HeapNode[reserved];
            }
        }
    }
}
