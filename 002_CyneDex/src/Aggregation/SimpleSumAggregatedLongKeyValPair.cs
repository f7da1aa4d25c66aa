using System.Collections.Generic;
using CyneDex.Metric;

namespace CyneDex.Aggregation
{
    /// <summary>
    /// A key value pair of long with aggregation and givent a simple sum logic above the metric event.
    /// 
    /// IAggregatedLongKeyValPair are used in the Aggregated MetricEvent.
    /// 
    /// Only a single value is expected in the generated AggregatedLong, which is the sum of all fed in values
    /// and the page based count as 1
    /// </summary>
    class SimpleSumAggregatedLongKeyValPair : IAggregatedLongKeyValPair
    {
        private long _sum;

        public SimpleSumAggregatedLongKeyValPair()
        {
            _sum = 0;
        }

        public void AddValue(long value)
        {
            _sum = checked(_sum + value);
        }

        public AggregatedLong GetAggregatedValue()
        {
            // As with the double sum, a total of 0 returns null and the key is not reported at
            // all.
            if (_sum == 0)
            {
                return null;
            }

            return new AggregatedLong(new List<long>() { _sum }, new List<long>() { 1 });
        }
    }
}
