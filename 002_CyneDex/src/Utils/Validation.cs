/*
 * Guard helpers that throw on bad arguments: ArgumentNullException for null, ArgumentException for
 * empty strings or false conditions, IndexOutOfRangeException for indexes outside a range.
 */
using System;

namespace CyneDex.Utils
{
    public static class Validation
    {
        public static void RequireNonNull(object value, string message)
        {
            if (value == null) throw new ArgumentNullException(message);
        }

        public static void RequireNonEmpty(string value, string parameterName)
        {
            if (string.IsNullOrEmpty(value))
                throw new ArgumentException("parameter " + parameterName + " cannot be null or empty");
        }

        public static void ValidateArgument(bool condition, string message)
        {
            if (!condition) throw new ArgumentException(message);
        }

        public static void ValidateIndex(int index, int lowerBound, int upperBound)
        {
            // Both bounds are inclusive: with bounds 0 and 5, index 5 passes and 6 throws.
            if (index < lowerBound || index > upperBound) throw new IndexOutOfRangeException();
        }
    }
}
