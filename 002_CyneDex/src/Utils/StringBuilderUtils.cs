/*
 * Appends list items to a StringBuilder separated by a given string, with none after the last;
 * e.g. [1,2,3] with ", " gives "1, 2, 3".
 */
using System.Collections.Generic;
using System.Text;

namespace CyneDex.Utils
{
    public static class StringBuilderUtils {

        public static StringBuilder AppendAllWithSeparator<T>(this StringBuilder sb, string separator, IList<T> items) {
            for (var i = 0; i < items.Count; i++)
            {
                sb.Append(items[i]);
                if (i != items.Count - 1) sb.Append(separator);
            }
            return sb;
        }
    }
}
