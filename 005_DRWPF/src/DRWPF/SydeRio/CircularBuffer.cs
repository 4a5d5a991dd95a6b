using System;

namespace DRWPF.SydeRio
{
    /// <summary>
    /// A bounded history. Enqueue adds the newest item; once Capacity items are held, the oldest
    /// is dropped to make room. Peek and Pop work on the newest item, so the buffer behaves as a
    /// stack that forgets its bottom. The optional callback is given every item the buffer
    /// throws away itself (overwritten when full, or removed by Clear), not the items Pop hands
    /// back.
    /// </summary>
    public class CircularBuffer<T>
    {
        private readonly T[] items;
        private readonly Action<T> onDiscarded;
        /// <summary>
        /// Index of the oldest item.
        /// </summary>
        private int start;

        public int Length { get; private set; }
        public int Capacity { get { return items.Length; } }

        public CircularBuffer(int capacity) : this(capacity, null) { }

        public CircularBuffer(int capacity, Action<T> onDiscarded)
        {
            items = new T[capacity];
            this.onDiscarded = onDiscarded;
        }

        public void Enqueue(T item)
        {
            if (Length == items.Length)
            {
                T oldest = items[start];
                items[start] = item;
                start = (start + 1) % items.Length;
                onDiscarded?.Invoke(oldest);
            }
            else
            {
                items[(start + Length) % items.Length] = item;
                Length++;
            }
        }

        /// <summary>
        /// The newest item. Throws when empty.
        /// </summary>
        public T Peek()
        {
            if (Length == 0)
                throw new InvalidOperationException("The buffer is empty");
            return items[(start + Length - 1) % items.Length];
        }

        /// <summary>
        /// Removes and returns the newest item. Throws when empty.
        /// </summary>
        public T Pop()
        {
            T newest = Peek();
            items[(start + Length - 1) % items.Length] = default(T);
            Length--;
            return newest;
        }

        public void Clear()
        {
            while (Length > 0)
            {
                T item = Pop();
                onDiscarded?.Invoke(item);
            }
            start = 0;
        }
    }
}
