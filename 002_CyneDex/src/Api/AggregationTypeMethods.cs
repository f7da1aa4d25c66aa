/*
 * Extension methods turn an AggregationType into a new per-key aggregator, with one factory for
 * doubles and one for longs. AggregatedMetricEvent calls them only the first time it sees a key,
 * so the type passed on that first add fixes the aggregator for the key. Types passed on later
 * adds for the same key are ignored.
 */
using System;
using CyneDex.Aggregation;

namespace CyneDex.Api
{
    internal static class AggregationTypeMethods
    {
        public static IAggregatedDoubleKeyValPair GetAggregatedDoubleKeyPair(this AggregationType type)
        {
            switch (type)
            {
                // Each call builds a new instance, so no running sum or count is shared between
                // keys.
                case AggregationType.SimpleAverage:
                    return new SimpleAvgAggregatedDoubleKeyValPair();
                case AggregationType.SimpleSum:
                    return new SimpleSumAggregatedDoubleKeyValPair();
                // Only a value outside the enum reaches this branch, such as an integer cast to
                // AggregationType.
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, "Unsupported aggregation function found");
            }
        }

        public static IAggregatedLongKeyValPair GetAggregatedLongKeyPair(this AggregationType type)
        {
            switch (type)
            {
                case AggregationType.SimpleAverage:
                    return new SimpleAvgAggregatedLongKeyValPair();
                case AggregationType.SimpleSum:
                    return new SimpleSumAggregatedLongKeyValPair();
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, "Unsupported aggregation function found");
            }
        }
    }
}
