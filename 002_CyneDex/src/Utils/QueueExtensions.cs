/*
 * Lets a List<T> act as a FIFO queue: items are appended at the tail and taken from index 0.
 */
using System.Collections.Generic;
using System.Linq;

namespace CyneDex.Utils
{
    /// <summary>
    /// Extension methods for <code>List</code>
    /// </summary>
    public static class QueueExtensions
    {
        public static bool TryDequeue<T>(this List<T> queue, out T head)
        {
            // An empty list yields default(T) and false instead of the exception that First() in
            // Dequeue would raise.
            if (queue.Count == 0)
            {
                head = default(T);
                return false;
            }
            head = queue.Dequeue();
            return true;
        }

        public static void Enqueue<T>(this List<T> list, T tail)
        {
            list.Add(tail);
        }

        public static T Dequeue<T>(this List<T> list)
        {
            var first = list.First();
            list.RemoveAt(0);
            return first;
        }
    }
}
