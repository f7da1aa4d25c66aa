/*
 * IonMetricEvent holds one metric event as Ion values, plus its region and an estimated size.
 * IonMetricEventBuilder gathers the pieces through its With calls, checks in Build that each one
 * was supplied, and turns the epoch timestamp and local offset into an Ion timestamp. The data
 * points become one Ion struct: each typed value gives its IonValue, and their GetSizeInBytes
 * results are summed. The With calls can come in any order, but all of them must come before
 * Build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Amazon.IonDotnet.Tree;
using Amazon.IonDotnet.Tree.Impl;
using CyneDex.Api;
using CyneDex.Utils;

namespace CyneDex.Metric
{
    internal class IonMetricEvent
    {
        public IIonSymbol MetricGroupId { get; set; }
        public IIonSymbol MetricSchemaId { get; set; }
        public IIonTimestamp ClientTimestamp { get; set; }
        public IIonString MetricEventId { get; set; }
        public IIonStruct KeyValuePairs { get; set; }
        /// <summary>
        /// Estimated bytes: the data point sizes plus a fixed header, as set by the builder.
        /// </summary>
        public long SizeInByte { get; set; }
        public string Region { get; set; }

        public IonMetricEvent(
            IIonSymbol metricGroupId,
            IIonSymbol metricSchemaId,
            IIonTimestamp clientTimestamp,
            IIonString metricEventId,
            IIonStruct keyValuePairs)
        {
            MetricGroupId = metricGroupId;
            MetricSchemaId = metricSchemaId;
            ClientTimestamp = clientTimestamp;
            MetricEventId = metricEventId;
            KeyValuePairs = keyValuePairs;
        }

        public IonMetricEvent(
            IIonSymbol metricGroupId,
            IIonSymbol metricSchemaId,
            IIonTimestamp clientTimestamp,
            IIonString metricEventId,
            IIonStruct keyValuePairs,
            string region,
            long sizeInBytes) : this(metricGroupId, metricSchemaId, clientTimestamp, metricEventId, keyValuePairs)
        {
            Region = region;
            SizeInByte = sizeInBytes;
        }

        /// <summary>
        /// Equality compares the five Ion fields by Ion equivalence; Region and SizeInByte are
        /// ignored, so two events that differ only there are equal.
        /// </summary>
        private bool Equals(IonMetricEvent other)
        {
            return MetricGroupId.IsEquivalentTo(other.MetricGroupId) &&
                   MetricSchemaId.IsEquivalentTo(other.MetricSchemaId) &&
                   ClientTimestamp.IsEquivalentTo(other.ClientTimestamp) &&
                   MetricEventId.IsEquivalentTo(other.MetricEventId) &&
                   KeyValuePairs.IsEquivalentTo(other.KeyValuePairs);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((IonMetricEvent)obj);
        }

        /// <summary>
        /// Folds the same five fields as Equals, using the multiply-by-397-and-xor pattern and
        /// counting a null field as 0; Region and SizeInByte are left out, as they are in Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return ((((MetricGroupId != null ? MetricGroupId.GetHashCode() : 0) * 397 ^
                      (MetricSchemaId != null ? MetricSchemaId.GetHashCode() : 0)) * 397 ^
                     (ClientTimestamp != null ? ClientTimestamp.GetHashCode() : 0)) * 397 ^
                    (MetricEventId != null ? MetricEventId.GetHashCode() : 0)) * 397 ^
                   (KeyValuePairs != null ? KeyValuePairs.GetHashCode() : 0);
        }
    }

    internal class IonMetricEventBuilder
    {
        /// <summary>
        /// Pairs an Ion value with the byte size its typed value reported.
        /// </summary>
        private class SizedIonValue
        {
            public IIonValue IonValue;
            public int       Size;
        }

        private static readonly ValueFactory ValueFactory = new ValueFactory();
        /// <summary>
        /// Fixed bytes added for the event header on top of the data point sizes; two longs and the
        /// string "abc" give 8 + 8 + 3 + 128 = 147.
        /// </summary>
        private const           int          MetricHeaderSize = 128;

        private string                 _region;
        private IIonSymbol             _metricGroupId;
        private IIonSymbol             _schemaId;
        private IIonString             _metricEventId;
        /// <summary>
        /// Nullable, so Build can tell when a setter was never called.
        /// </summary>
        private long?                  _utcTimestamp;
        private int?                   _localOffsetMinutes;
        private int                    _totalDataPointSize;
        private IIonValue              _keyValuePairs;
        /// <summary>
        /// Starts true and is only ever set to false, so one bad WithDataPoints call keeps Build
        /// failing even after a later good call.
        /// </summary>
        private bool                   _dataPointsValid;


        public IonMetricEventBuilder()
        {
            _dataPointsValid = true;
        }

        public IonMetricEventBuilder WithRegion(string region)
        {
            Validation.RequireNonNull(region, "parameter " + nameof(region) + " cannot be null");
            _region = region;
            return this;
        }

        public IonMetricEventBuilder WithMetricGroupId(string metricGroupId)
        {
            Validation.RequireNonNull(metricGroupId, "parameter " + nameof(metricGroupId) + " cannot be null");
            _metricGroupId = ValueFactory.NewSymbol(metricGroupId);
            return this;
        }

        public IonMetricEventBuilder WithSchemaId(string schemaId)
        {
            Validation.RequireNonNull(schemaId, "parameter " + nameof(schemaId) + " cannot be null");
            _schemaId = ValueFactory.NewSymbol(schemaId);
            return this;
        }

        public IonMetricEventBuilder WithMetricEventId(string metricEventId)
        {
            Validation.RequireNonNull(metricEventId, nameof(metricEventId) + " cannot be null");
            _metricEventId = ValueFactory.NewString(metricEventId);
            return this;
        }

        public IonMetricEventBuilder WithUtcTimestamp(long utcTimestamp)
        {
            // The check is > 0, so zero is refused as well as negative values.
            Validation.ValidateArgument(utcTimestamp > 0, "parameter " + nameof(utcTimestamp) + " cannot be negative");
            _utcTimestamp = utcTimestamp;
            return this;
        }

        public IonMetricEventBuilder WithLocalOffsetMinutes(int localOffsetMinutes)
        {
            // Any offset is accepted here; Build applies it as minutes when it makes the
            // timestamp.
            _localOffsetMinutes = localOffsetMinutes;
            return this;
        }

        public IonMetricEventBuilder WithDataPoints(IEnumerable<DataPoint> dataPoints)
        {
            Validation.RequireNonNull(dataPoints, nameof(dataPoints) + " cannot be null");
            // The points are copied into a list once, so the count check and the loop do not
            // enumerate the source twice.
            var dataPointsList = dataPoints.ToList();
            Validation.ValidateArgument(dataPointsList.Count > 0, "parameter " + nameof(dataPoints) + " cannot be empty");

            // Each call starts a new struct and size, so only the points from the last call are
            // kept.
            _totalDataPointSize = 0;
            _keyValuePairs      = ValueFactory.NewEmptyStruct();

            foreach (var dataPoint in dataPointsList)
            {
                // A null point, or a value that fails conversion, stops the loop; this leaves a
                // partial struct and sets the invalid flag that makes Build throw.
                if (dataPoint == null)
                {
                    _dataPointsValid = false;
                    CyneDex.Log.Error("data point is null");
                    break;
                }

                try
                {
                    var sizedIonValue = CreateIonValue(dataPoint.Value);
                    _keyValuePairs.SetField(dataPoint.Name, sizedIonValue.IonValue);
                    _totalDataPointSize += sizedIonValue.Size;
                }
                catch (Exception e)
                {
                    CyneDex.Log.Error(e, "exception happened when creating IonValue from datapoint {name} {type} {value}", dataPoint.Name, dataPoint.Value?.GetType().Name, dataPoint.Value?.Value);
                    _dataPointsValid = false;
                    break;
                }
            }

            return this;
        }

        /// <summary>
        /// Any exception thrown here is caught by WithDataPoints and marks the points invalid.
        /// </summary>
        private static SizedIonValue CreateIonValue(ITypedValue dataPointValue)
        {
            Validation.RequireNonNull(dataPointValue, "dataPointValue != null");

            return new SizedIonValue
            {
                IonValue = dataPointValue.IonValue,
                Size     = dataPointValue.GetSizeInBytes()
            };
        }

        public IonMetricEvent Build()
        {

            // The checks run in this order, and the first field that was never set throws
            // InvalidOperationException naming its setter.
            if (_region == null)
            {
                throw new InvalidOperationException($"{nameof(WithRegion)} should be " +
                                                    "called before build");
            }

            if (_metricGroupId == null)
            {
                throw new InvalidOperationException($"{nameof(WithMetricGroupId)} should be " +
                                                    "called before build");
            }

            if (_schemaId == null)
            {
                throw new InvalidOperationException($"{nameof(WithSchemaId)} should be " +
                                                    "called before build");
            }

            if (_metricEventId == null)
            {
                throw new InvalidOperationException($"{nameof(WithMetricEventId)} should be " +
                                                    "called before build");
            }

            if (_utcTimestamp == null)
            {
                throw new InvalidOperationException($"{nameof(WithUtcTimestamp)} should be " +
                                                    "called before build");
            }

            if (_localOffsetMinutes == null)
            {
                throw new InvalidOperationException($"{nameof(WithLocalOffsetMinutes)} should be " +
                                                    "called before build");
            }

            if (_keyValuePairs == null)
            {
                throw new InvalidOperationException($"{nameof(WithDataPoints)} should be " +
                                                    "called before build");
            }

            if (!_dataPointsValid)
            {
                throw new InvalidOperationException($"There are invalid data points");
            }

            // The epoch milliseconds are read as UTC and shifted to the local offset, keeping the
            // same instant; an offset of 330 gives a +05:30 timestamp.
            var localOffset = TimeSpan.FromMinutes(_localOffsetMinutes.Value);
            var clientTimestamp =
                TimeHelper.MakeTimestampWithPrecision(DateTimeOffset.FromUnixTimeMilliseconds(_utcTimestamp.Value)
                    .ToOffset(localOffset));

            return new IonMetricEvent(_metricGroupId, _schemaId, (IIonTimestamp)clientTimestamp, _metricEventId,
                (IIonStruct)_keyValuePairs, _region, _totalDataPointSize + MetricHeaderSize);
        }
    }
}
