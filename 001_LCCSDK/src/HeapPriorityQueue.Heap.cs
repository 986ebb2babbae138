namespace RensaVia
{
    // The heap helpers HeapPriorityQueue calls (a max-heap: the highest priority is at the root).
    public partial class HeapPriorityQueue<I, T>
    {
        // Sift up: move the node at index above its parents while its priority is higher
        private void ADJNMGIOJBM(int index)
        {
            // Stops at the root, where index 0 has no parent.
            while (index > 0)
            {
                int parent = (index - 1) / 2;
                // Stops on equal priority too, so ties never swap upward.
                if (heap[index].priority.CompareTo(heap[parent].priority) <= 0)
                {
                    break;
                }
                HeapNode node = heap[index];
                heap[index] = heap[parent];
                heap[parent] = node;
                index = parent;
            }
        }

        // Sift down: move the node at index below its children while a child has a higher priority
        private void HFFDEEAAHLI(int index)
        {
            while (true)
            {
                int left = index * 2 + 1;
                int right = left + 1;
                int largest = index;
                // Bounds use the live count n, not the array length, so slots at n and beyond are
                // never compared.
                if (left < n && heap[left].priority.CompareTo(heap[largest].priority) > 0)
                {
                    largest = left;
                }
                if (right < n && heap[right].priority.CompareTo(heap[largest].priority) > 0)
                {
                    largest = right;
                }
                if (largest == index)
                {
                    break;
                }
                HeapNode node = heap[index];
                heap[index] = heap[largest];
                heap[largest] = node;
                index = largest;
            }
        }

        // Remove the node at index: the last node takes its place and is moved to where it belongs
        private void OCKBJDCIAMI(int index)
        {
            n--;
            heap[index] = heap[n];
            // Clears the vacated last slot so the heap holds no reference to the removed node.
            heap[n] = null;
            // Skipped when the removed node was last. Otherwise the moved node may belong higher
            // or lower; only one of the two sifts will move it.
            if (index < n)
            {
                HFFDEEAAHLI(index);
                ADJNMGIOJBM(index);
            }
        }
    }
}
