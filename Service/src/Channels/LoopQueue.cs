/*
 * Fixed-size circular buffer. Push writes at _nextPos and Pop reads from _startPos, and both wrap
 * through NextIndex. Equal indexes mean empty, so a queue of capacity N holds at most N-1 items.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Service.Channels
{
    internal class LoopQueue<T>
    {
        private T[] _buffer;
        private int _startPos = 0;
        private int _nextPos = 0;

        public LoopQueue(int capacity)
        {
            _buffer = new T[capacity];
        }

        /// <summary>
        /// The full check runs before an item is stored, so a full queue keeps its items. With
        /// capacity 4 on an empty queue, the fourth pushed item throws and the first three stay.
        /// </summary>
        public void Push(IEnumerable<T> data)
        {
            foreach (T datum in data)
            {
                int next = _nextPos;
                NextIndex(ref next);
                if (next == _startPos)
                    throw new Exception("Loop Queue overrun");
                _buffer[_nextPos] = datum;
                _nextPos = next;
            }
        }

        /// <summary>
        /// Asking for more than Count throws before anything is removed; otherwise items come out
        /// in push order.
        /// </summary>
        public T[] Pop(int count)
        {
            if (count > Count)
                throw new Exception("Trying to pop from LoopQueue more data than there is");

            T[] ret = new T[count];
            for(int i=0; i<count; i++)
            {
                Debug.Assert(_startPos != _nextPos);
                ret[i] = _buffer[_startPos];
                NextIndex(ref _startPos);
            }
            return ret;
        }

        /// <summary>
        /// A negative difference is wrapped: with capacity 8, start 6 and next 2, 2-6 = -4, plus 8
        /// gives 4 items.
        /// </summary>
        public int Count
        {
            get
            {
                int ret = _nextPos - _startPos;
                return (ret >= 0) ? ret : ret + _buffer.Length;
            }
        }

        /// <summary>
        /// Returns -1 if not found
        /// Otherwise returns the position of the first element
        /// matching any of given values
        /// </summary>
        /// <param name="values"></param>
        /// <returns></returns>
        public int FindFirstOf(params T[] values)
        {
            // pos counts from the head, so the result can be passed straight to Pop as the number
            // of items before the match.
            int pos = 0;
            for (int i = _startPos; i != _nextPos; NextIndex(ref i))
            {
                T item = _buffer[i];
                foreach(T value in values)
                    if (item.Equals(value))
                        return pos;
                pos++;
            }

            return -1;
        }

        /// <summary>
        /// The modulo wraps the last index back to 0.
        /// </summary>
        private void NextIndex(ref int index)
        {
            index++;
            index %= _buffer.Length;
        }
    }
}
