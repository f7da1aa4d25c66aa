/*
 * Two shared read-only string names, one for values and one for counts.
 */
using System;

namespace CyneDex.Aggregation
{
    internal class AggregationConstants
    {
        public static readonly String Values = "values";
        public static readonly String Counts = "counts";
    }
}
