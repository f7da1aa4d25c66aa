using System;
using System.Collections.Generic;
using CyneDex.Metric;

namespace CyneDex.Aggregation
{
    /// <summary>
    /// A key value pair of doubles with aggregation and givent a simple sum logic above the metric event.
    /// 
    /// IAggregatedDoubleKeyValPair are used in the Aggregated MetricEvent.
    /// 
    /// Only a single value is expected in the generated AggregatedDouble, which is the sum of all fed in values
    /// and the page based count as 1.0
    /// </summary>
    class SimpleSumAggregatedDoubleKeyValPair : IAggregatedDoubleKeyValPair
    {
        private double _sum;

        public SimpleSumAggregatedDoubleKeyValPair()
        {
            _sum = 0.0;
        }

        public void AddValue(double value)
        {
            double newSum = _sum + value;
            if (double.IsInfinity(newSum) || double.IsNaN(newSum))
            {
                throw new OverflowException("Value would overflow double, dropped");
            }

            _sum = newSum;
        }

        public AggregatedDouble GetAggregatedValue()
        {
            // A total of exactly 0 returns null, so its key is dropped, even when nonzero values
            // cancelled out, for example 3 + -3.
            if (_sum == 0.0)
            {
                return null;
            }

            return new AggregatedDouble(new List<double>() { _sum }, new List<double>() { 1.0 });
        }
    }
}
