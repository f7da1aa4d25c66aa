using System;
using System.Collections.Generic;
using CyneDex.Metric;

namespace CyneDex.Aggregation
{
    /// <summary>
    /// A key value pair of doubles with aggregation and givent a simple avg logic above the metric event.
    /// 
    /// IAggregatedDoubleKeyValPair are used in the Aggregated MetricEvent.
    /// 
    /// The generated AggregatedDouble holds the average of all added values
    /// and the number of values added as its count.
    /// </summary>
    class SimpleAvgAggregatedDoubleKeyValPair : IAggregatedDoubleKeyValPair
    {
        private double _sum;
        private double _count;

        internal SimpleAvgAggregatedDoubleKeyValPair()
        {
            _sum = 0.0;
            _count = 0.0;
        }

        public void AddValue(double value)
        {
            // The new sum is checked before anything changes, so an overflow leaves both sum and
            // count as they were. Adding NaN or infinity is also rejected here.
            double newSum = _sum + value;
            if (double.IsInfinity(newSum) || double.IsNaN(newSum))
            {
                throw new OverflowException("Value added would overflow double, dropped");
            }

            _sum = newSum;
            ++_count;
        }

        public AggregatedDouble GetAggregatedValue()
        {
            // With no values added there is nothing to average, so null is returned and the key is
            // dropped on conversion.
            if (_count == 0.0)
            {
                return null;
            }

            var avgVal = _sum / _count;

            return new AggregatedDouble(
                new List<double>() { avgVal },
                new List<double>() { _count });
        }
    }
}
