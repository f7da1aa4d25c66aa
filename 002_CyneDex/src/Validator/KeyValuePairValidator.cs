/*
 * Checks a metric event's key-value pairs against limits from the validation configuration: no
 * invalid pairs, at least one pair, a maximum pair count, maximum key and value sizes, and a
 * maximum total size. The first failed check is reported through the service manager, which logs
 * it and counts a specific KPI and a general one, and the event is rejected. Limits are read
 * afresh on each call, so configuration changes apply from the next event.
 */
using System.Text;
using CyneDex.Api;
using CyneDex.Configuration;
using CyneDex.Kpi;
using CyneDex.Metric;

namespace CyneDex.Validator
{
    internal class KeyValuePairValidator
    {
        private const string Tag = "KeyValuePairValidator";
        private readonly IMetricsConfigurationHelper _metricsConfigurationHelper;
        /// <summary>
        /// Used only to report failures; the manager that creates this validator passes itself in.
        /// </summary>
        private readonly IMinervaServiceManager _serviceManager;

        public KeyValuePairValidator(
            IMetricsConfigurationHelper metricsConfigurationHelper,
            IMinervaServiceManager serviceManager)
        {
            _metricsConfigurationHelper = metricsConfigurationHelper;
            _serviceManager = serviceManager;
        }

        /// <summary>
        /// Checks run in a fixed order and stop at the first failure. Every limit is exclusive, so
        /// a value equal to its limit passes: with a maximum of 10 pairs, 10 passes and 11 fails.
        /// </summary>
        internal bool IsValid(MetricEvent metricEvent)
        {
            try
            {
                // A missing configuration, or any other exception while validating, ends in the
                // catch below, which rejects the event with only a warning and no KPI.
                var validationConfiguration = _metricsConfigurationHelper.ValidationConfiguration;
                var maxKeyValuePairCount = validationConfiguration.MaxKeyValuePairCount;
                var maxKeySizeBytes = validationConfiguration.MaxKeySizeBytes;
                var maxValueSizeBytes = validationConfiguration.MaxValueSizeBytes;
                var maxMetricEventSize = validationConfiguration.MaxMetricEventSizeBytes;

                // The event's own count of invalid pairs is checked first, and any nonzero count
                // rejects it before a limit is looked at.
                if (metricEvent.NumInvalidKeyValuePairs > 0)
                {
                    _serviceManager.ReportFailedApiValidationKpi(
                        metricEvent,
                        KpiMetric.KeyValuePairFailedValidation,
                        $"Metric Event contains {metricEvent.NumInvalidKeyValuePairs} invalid key value pairs");

                    return false;
                }

                if (metricEvent.KeyValuePairCount == 0)
                {
                    _serviceManager.ReportFailedApiValidationKpi(
                        metricEvent,
                        KpiMetric.MetricEventHasNoKeyValuePair,
                        "Metric Event does not contain any key value pairs");

                    return false;
                }

                // The pair count is checked before any sizes, so an event with too many pairs is
                // rejected without its pairs being measured.
                if (metricEvent.KeyValuePairCount > maxKeyValuePairCount)
                {
                    _serviceManager.ReportFailedApiValidationKpi(
                        metricEvent,
                        KpiMetric.KeyValuePairCountExceededMax,
                        $"Metric Event contains {metricEvent.KeyValuePairCount} custom key value pairs, exceeded the limit {maxKeyValuePairCount}");

                    return false;
                }

                int metricEventSize = 0;
                foreach (var pair in metricEvent.KeyValuePairs)
                {
                    string key = pair.Key;
                    ITypedValue value = pair.Value;

                    // Skip over keys starting with "_" because those are Predefined key values
                    // which don't need to be validated
                    if (key.StartsWith("_"))
                    {
                        // Underscore keys add nothing to the total size and face no key or value
                        // limit.
                        continue;
                    }

                    // Key size is measured in UTF-8 bytes, as the limit's name says.
                    if (Encoding.UTF8.GetByteCount(key) > maxKeySizeBytes)
                    {
                        _serviceManager.ReportFailedApiValidationKpi(
                            metricEvent,
                            KpiMetric.KeySizeExceededMax,
                            $"Metric Event has key {key} exceeding the maximum size {maxKeySizeBytes}");

                        return false;
                    }

                    // Value size comes from the typed value itself; the message below computes it
                    // a second time.
                    if (value.GetSizeInBytes() > maxValueSizeBytes)
                    {
                        _serviceManager.ReportFailedApiValidationKpi(
                            metricEvent,
                            KpiMetric.ValueSizeExceededMax,
                            $"Metric Event has key {key}, its value size is {value.GetSizeInBytes()}, " +
                            $". exceeded the limit {maxValueSizeBytes}");

                        return false;
                    }

                    // Total size sums keys and values of non-predefined pairs only, e.g. a
                    // 5-byte key with a 10-byte value adds 15.
                    metricEventSize += Encoding.UTF8.GetByteCount(key) + value.GetSizeInBytes();
                }

                // For example, with a limit of 100, pairs totalling 96 and 8 bytes give 104 and
                // fail, even though each pair is within its own limits.
                if (metricEventSize > maxMetricEventSize)
                {
                    _serviceManager.ReportFailedApiValidationKpi(
                        metricEvent,
                        KpiMetric.MetricEventSizeExceededMax,
                        $"Metric Event size is {metricEventSize}, exceeded the limit {maxMetricEventSize}");

                    return false;
                }

                return true;
            }
            catch (System.Exception e)
            {
                // The warning is the only record of such a drop; the caller sees false, just as
                // for a failed check.
                CyneDex.Log.Warning(e, "KeyValuePairValidator Drop metric due to exception thrown " +
                                             "during metric validation");
                return false;
            }
        }
    }
}
