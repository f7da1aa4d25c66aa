using System;
using System.Collections.Generic;
using System.Linq;
using CyneDex.Metric;

namespace CyneDex.Aggregation
{
    /// <summary>
    /// A key value pair of long with aggregation and givent a simple avg logic above the metric event.
    /// This KeyValPair aggregates all long values by maintaining a single sum and count. 
    /// 
    /// The average is rounded to the nearest long, with midpoints rounded away from zero.
    /// </summary>
    class SimpleAvgAggregatedLongKeyValPair : IAggregatedLongKeyValPair
    {
        private long _sum;
        private long _count;

        internal SimpleAvgAggregatedLongKeyValPair()
        {
            _sum = 0;
            _count = 0;
        }

        public void AddValue(long value)
        {
            // A checked add throws OverflowException and leaves the sum and count as they were.
            _sum = checked(_sum + value);
            _count++;
        }

        public AggregatedLong GetAggregatedValue()
        {
            if (_count == 0)
            {
                return null;
            }

            // The result is rounded half away from zero. For example, a sum of 5 over 2 values
            // gives 2.5, which rounds to 3, and -2.5 rounds to -3.
            var avgVal = (long)Math.Round(_sum / (double)_count, MidpointRounding.AwayFromZero);

            return new AggregatedLong(
                new List<long>() { avgVal },
                new List<long>() { _count });
        }
    }
}
