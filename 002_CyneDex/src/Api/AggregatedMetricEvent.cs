using System;
using System.Collections.Generic;
using System.Linq;

using CyneDex.Aggregation;
using CyneDex.Metric;

namespace CyneDex.Api
{
    /// <summary>
    /// A Minerva MetricEvent with abilities to aggregate values
    /// </summary>
    public class AggregatedMetricEvent : MetricEvent
    {
        /// <summary>
        /// Aggregators are kept per key until ConvertAggregatedToKeyValuePairs folds them into
        /// _keyValuePairs; until then they count toward KeyValuePairCount but do not appear in
        /// KeyValuePairs.
        /// </summary>
        private System.Collections.Generic.IDictionary<string, IAggregatedLongKeyValPair> _aggregatedLongs;
        private System.Collections.Generic.IDictionary<string, IAggregatedDoubleKeyValPair> _aggregatedDoubles;

        public AggregatedMetricEvent(string metricGroupId, string schemaId)
            : base(metricGroupId, schemaId)
        {
            _aggregatedLongs = new Dictionary<string, IAggregatedLongKeyValPair>();
            _aggregatedDoubles = new Dictionary<string, IAggregatedDoubleKeyValPair>();
        }

        /// <summary>
        /// Add a custom long key-value pair to the MetricEvent
        /// </summary>
        /// <param name="key">The key of the key-value pair, must not be null</param>
        /// <param name="value">The value of the key-value pair</param>
        /// <param name="aggregationType">The aggregation type of the event, i.e., simpleSum or simpleAverage</param>
        public void AddAggregatedLong(string key, long value, AggregationType aggregationType)
        {
            if (IsCustomKeyValid(key))
            {
                IAggregatedLongKeyValPair aggregatedLongKeyValPair;
                // The aggregation type is fixed by the first call for a key. Later calls with a
                // different type still feed the aggregator made first.
                if (!_aggregatedLongs.TryGetValue(key, out aggregatedLongKeyValPair))
                {
                    // An undefined AggregationType throws here, outside the try below, so it
                    // reaches the caller. The key is not stored in that case.
                    aggregatedLongKeyValPair = aggregationType.GetAggregatedLongKeyPair();
                    _aggregatedLongs[key] = aggregatedLongKeyValPair;
                }

                // Overflow from the aggregator is logged and the value dropped. The key stays,
                // holding whatever was summed before.
                try
                {
                    aggregatedLongKeyValPair.AddValue(value);
                }
                catch (Exception e)
                {
                    CyneDex.Log.Error(e, "Error when trying to add value, value not added");
                }
            }
        }

        /// <summary>
        /// Add a custom double key-value pair to the MetricEvent.
        /// Getting value from the event might be lossy due to the specification
        /// of aggregated types
        /// </summary>
        /// <param name="key">The key of the key-value pair, must not be null</param>
        /// <param name="value">The value of the key-value pair</param>
        /// <param name="aggregationType">The aggregation type of the event, i.e., simpleSum or simpleAverage</param>
        public void AddAggregatedDouble(string key, double value, AggregationType aggregationType)
        {
            if (IsCustomKeyValid(key))
            {
                IAggregatedDoubleKeyValPair aggregatedDoubleKeyValPair;
                if (!_aggregatedDoubles.TryGetValue(key, out aggregatedDoubleKeyValPair))
                {
                    aggregatedDoubleKeyValPair = aggregationType.GetAggregatedDoubleKeyPair();
                    _aggregatedDoubles[key] = aggregatedDoubleKeyValPair;
                }

                try
                {
                    aggregatedDoubleKeyValPair.AddValue(value);
                }
                catch (Exception e)
                {
                    CyneDex.Log.Error(e, "Error when trying to add value, value not added");
                }
            }
        }

        /// <summary>
        /// This must run before the event is written out. A null aggregate means nothing to report,
        /// so the key is left out. The dictionaries are cleared at the end so a second call adds
        /// nothing twice.
        /// </summary>
        internal void ConvertAggregatedToKeyValuePairs()
        {
            foreach (KeyValuePair<string, IAggregatedLongKeyValPair> longPair in _aggregatedLongs)
            {
                AggregatedLong aggregatedLong = longPair.Value.GetAggregatedValue();
                if (aggregatedLong != null)
                {
                    // A single value seen once is written as a plain long. For example, an average
                    // of one value 7 gives Values [7] and Counts [1], which becomes AddLong(key,
                    // 7). Sums always report a count of 1, so a sum key is also written as a plain
                    // long.
                    if (aggregatedLong.Counts.Count == 1 && aggregatedLong.Counts.First() == 1)
                    {
                        // a single value with a count of 1 needs no aggregation
                        AddLong(longPair.Key, aggregatedLong.Values.First());
                    }
                    else
                    {
                        // This overwrites any plain value already added under the same key.
                        _keyValuePairs[longPair.Key] = TypedValues.MakeAggregatedLong(aggregatedLong);
                    }
                }
            }

            foreach (KeyValuePair<string, IAggregatedDoubleKeyValPair> doublePair in _aggregatedDoubles)
            {
                AggregatedDouble aggregatedDouble = doublePair.Value.GetAggregatedValue();
                if (aggregatedDouble != null)
                {
                    // "< 2" with a single count acts like "== 1" for the counts these aggregators
                    // produce, because averages count from 1 and sums always report 1.0.
                    if (aggregatedDouble.Counts.Count == 1 && aggregatedDouble.Counts.First() < 2)
                    {
                        AddDouble(doublePair.Key, aggregatedDouble.Values.First());
                    }
                    else
                    {
                        _keyValuePairs[doublePair.Key] = TypedValues.MakeAggregatedDouble(aggregatedDouble);
                    }
                }
            }

            _aggregatedLongs.Clear();
            _aggregatedDoubles.Clear();
        }

        /// <summary>
        /// Pending aggregated keys are counted even when they will later convert to null and be
        /// dropped. A key also added as a plain value is counted twice.
        /// </summary>
        internal override int KeyValuePairCount => base.KeyValuePairCount + _aggregatedLongs.Count + _aggregatedDoubles.Count;
    }
}
