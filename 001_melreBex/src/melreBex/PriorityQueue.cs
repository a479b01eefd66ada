/*
 * A min-heap of comparable items: DeleteMin takes out the smallest one by CompareTo. An item's key
 * must not change while it is in the queue.
 */
using System;
using System.Collections.Generic;

namespace melreBex
{
    public class PriorityQueue
    {
        private List<IComparable> heap = new List<IComparable>();

        public bool IsEmpty()
        {
            return heap.Count == 0;
        }

        public void Insert(IComparable item)
        {
            // sift up from the new leaf
            int i = heap.Count;
            heap.Add(item);
            while (i > 0 && heap[(i - 1) / 2].CompareTo(item) > 0)
            {
                heap[i] = heap[(i - 1) / 2];
                i = (i - 1) / 2;
            }
            heap[i] = item;
        }

        public IComparable DeleteMin()
        {
            IComparable min = heap[0];
            IComparable last = heap[heap.Count - 1];
            heap.RemoveAt(heap.Count - 1);
            if (heap.Count == 0)
                return min;
            // sift the last leaf down from the root
            int i = 0;
            while (2 * i + 1 < heap.Count)
            {
                int child = 2 * i + 1;
                if (child + 1 < heap.Count && heap[child + 1].CompareTo(heap[child]) < 0)
                    child++;
                if (heap[child].CompareTo(last) >= 0)
                    break;
                heap[i] = heap[child];
                i = child;
            }
            heap[i] = last;
            return min;
        }
    }
}
