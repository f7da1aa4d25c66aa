using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CyneDex.Metric;
using CyneDex.Utils;

namespace CyneDex.Api
{
    /// <summary>
    /// A Minerva metric event with additional MetricGroupId and SchemaId
    /// MetricEvent is not thread safe, do not attempt to make changes to it
    /// from different threads.
    /// </summary>
    public class MetricEvent
    {
        /// <summary>
        /// This allows either a single letter, or a letter followed by letters, digits, underscores
        /// or periods, where the last character is not a period. For example, "a", "ab.c" and "a_1"
        /// pass, while "a." and "1a" fail.
        /// </summary>
        private static readonly Regex KeyValidationPattern = new Regex(@"^[a-zA-Z]$|^[a-zA-Z][a-zA-Z0-9_.]*[a-zA-Z0-9_]$");
        private static readonly Regex PatternMetricGroupId = new Regex(@"^[0-9a-z]{8}$");
        private static readonly Regex PatternSchemaId = new Regex(@"^[0-9a-z]{4}/\d+/[0-9a-f]{8}$");

        protected readonly Dictionary<string, ITypedValue> _keyValuePairs;

        /// <summary>
        /// MetricEvent constructor
        /// </summary>
        /// <param name="metricGroupId">The metricGroupId, cannot be null</param>
        /// <param name="schemaId">The schemaId, cannot be null</param>
        public MetricEvent(string metricGroupId, string schemaId)
        {
            Validation.RequireNonNull(metricGroupId, "metricGroupId cannot be null");
            Validation.RequireNonNull(schemaId, "schemaId cannot be null");

            if (!PatternMetricGroupId.IsMatch(metricGroupId))
            {
                throw new ArgumentException("Invalid argument for metricGroupId, validation failed.");
            }

            if (!PatternSchemaId.IsMatch(schemaId))
            {
                throw new ArgumentException("Invalid argument for schemaId, validation failed.");
            }

            MetricGroupId = metricGroupId;
            SchemaId = schemaId;
            _keyValuePairs = new Dictionary<string, ITypedValue>();
            // A new Guid is created per event. Clear also replaces it, so a reused event gets a
            // fresh id.
            MetricEventId = Guid.NewGuid();
        }

        /// <summary>
        /// Key-value pairs of the Metric
        /// </summary>
        public IReadOnlyDictionary<string, ITypedValue> KeyValuePairs => _keyValuePairs;

        /// <summary>
        /// Optional timestamp value
        /// </summary>
        public DateTimeOffset ClientTimestamp { get; set; }

        /// <summary>
        /// MetricEventId read-only
        /// </summary>
        public Guid MetricEventId { get; private set; }

        /// <summary>
        /// MetricGroupId read-only
        /// </summary>
        public string MetricGroupId { get; }

        /// <summary>
        /// SchemaId read-only
        /// </summary>
        public string SchemaId { get; }

        /// <summary>
        /// Get the current number of valid key-value pairs added
        /// in the MetricEvent
        /// </summary>
        internal virtual int KeyValuePairCount => _keyValuePairs.Count;

        /// <summary>
        /// Get the current number of invalid key-value pairs due to validation error,
        /// and will be dropped on record
        /// </summary>
        internal int NumInvalidKeyValuePairs { get; private set; }

        /// <summary>
        /// Method to add a predefined key with an empty value
        /// </summary>
        /// <param name="key">The predefined key</param>
        public void AddPredefined(Predefined key)
        {
            // Only a cast integer outside the enum can fail this check. GetKey is therefore never
            // given an undefined value here.
            if (Enum.IsDefined(typeof(Predefined), key))
            {
                var keyString = key.GetKey();
                // The first add wins and a repeat is ignored. The empty symbol is a placeholder
                // for a value filled in elsewhere.
                if (!_keyValuePairs.ContainsKey(keyString))
                {
                    _keyValuePairs.Add(keyString, TypedValues.MakeSymbol(""));
                }
            }
            else
            {
                CyneDex.Log.Error("The arguments for adding predefined key value pairs should not be null.");
                NumInvalidKeyValuePairs++;
            }
        }

        /// <summary>
        /// Add a custom boolean key-value pair to the MetricEvent
        /// </summary>
        /// <param name="key">The key of the key-value pair, must not be null</param>
        /// <param name="value">The value of the key-value pair</param>
        public void AddBoolean(string key, bool value)
        {
            if (IsCustomKeyValid(key))
            {
                _keyValuePairs[key] = TypedValues.MakeBoolean(value);
            }
        }

        /// <summary>
        /// Add a custom long key-value pair to the MetricEvent
        /// </summary>
        /// <param name="key">The key of the key-value pair, must not be null</param>
        /// <param name="value">The value of the key-value pair</param>
        public void AddLong(string key, long value)
        {
            if (IsCustomKeyValid(key))
            {
                _keyValuePairs[key] = TypedValues.MakeLong(value);
            }
        }

        /// <summary>
        /// Add a custom double key-value pair to the MetricEvent
        /// Getting value from the event might be lossy due to the specification
        /// of aggregated types
        /// </summary>
        /// <param name="key">The key of the key-value pair, must not be null</param>
        /// <param name="value">The value of the key-value pair</param>
        public void AddDouble(string key, double value)
        {
            if (IsCustomKeyValid(key))
            {
                _keyValuePairs[key] = TypedValues.MakeDouble(value);
            }
        }

        /// <summary>
        /// Add a custom timestamp key-value pair to the MetricEvent
        /// Getting value from the event might be lossy due to the specification
        /// of aggregated types
        /// </summary>
        /// <param name="key">The key of the key-value pair, must not be null</param>
        /// <param name="timestamp">The timestamp of the key-value pair</param>
        public void AddTimestamp(string key, DateTimeOffset timestamp)
        {
            if (IsCustomKeyValid(key))
            {
                _keyValuePairs[key] = TypedValues.MakeTimestamp(timestamp);
            }
        }

        /// <summary>
        /// Add a custom string key-value pair to the MetricEvent
        /// </summary>
        /// <param name="key">The key of the key-value pair, must not be null</param>
        /// <param name="value">The value of the key-value pair, must not be null or empty</param>
        public void AddString(string key, string value)
        {
            // Null and empty values are rejected before the key is checked. A bad value with a bad
            // key counts as one invalid pair, not two.
            if (value == null || value.Length == 0)
            {
                CyneDex.Log.Error("The second parameter for adding String key-value pair should not be null or empty String.");
                NumInvalidKeyValuePairs++;
                return;
            }

            if (IsCustomKeyValid(key))
            {
                _keyValuePairs[key] = TypedValues.MakeSymbol(value);
            }
        }

        /// <summary>
        /// Clear up the MetricEvent, this resets all key-value pairs as well as metric event id.
        /// Also resets client timestamp and number of invalid key value pairs
        /// </summary>
        internal void Clear()
        {
            _keyValuePairs.Clear();
            MetricEventId = Guid.NewGuid();
            // This resets to default(DateTimeOffset), which is the same as the timestamp never
            // having been set.
            ClientTimestamp = new DateTimeOffset();
            NumInvalidKeyValuePairs = 0;
        }

        /// <summary>
        /// Retrieve the key-value pair of the MetricEvent as a collection of DataPoint instances.
        /// This is used in order to write the MetricEvent in-order for storage on disk
        /// </summary>
        /// <returns>Collection of DataPoint instances</returns>
        internal IEnumerable<DataPoint> GetKeyValuePairsAsDataPoints()
        {
            return _keyValuePairs.Select(pair => new DataPoint(pair.Key, pair.Value));
        }

        /// <summary>
        /// Check if a custom key is valid, return false and increment error count if invalid
        /// </summary>
        /// <param name="key">The key</param>
        /// <returns>true if the key is valid, false otherwise</returns>
        protected bool IsCustomKeyValid(string key)
        {
            if (key == null)
            {
                CyneDex.Log.Error("The key for adding custom key value pair should not be null.");
                NumInvalidKeyValuePairs++;
                return false;
            }

            if (key.Length == 0)
            {
                CyneDex.Log.Error("The key for adding custom key value pair should not be empty.");
                NumInvalidKeyValuePairs++;
                return false;
            }

            // Keys starting with an underscore are reserved for the predefined keys (see
            // PredefinedMethods.GetKey). The regex would also reject them, but this check gives a
            // clearer error.
            if (key.StartsWith("_"))
            {
                CyneDex.Log.Error("The key for adding custom key value pair should not start with underscore.");
                NumInvalidKeyValuePairs++;
                return false;
            }

            if (!KeyValidationPattern.IsMatch(key))
            {
                CyneDex.Log.Error("The key for adding custom key value pair should only contain alphanumeric, underscore and period. " +
                            "The first character can only be alphabet and the last character can only not be period");
                NumInvalidKeyValuePairs++;
                return false;
            }

            return true;
        }
    }
}
