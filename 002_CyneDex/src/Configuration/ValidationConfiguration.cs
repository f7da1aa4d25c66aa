/*
 * Holds four size limits used to validate metric events. The constructor checks all four before it
 * assigns any of them. If any limit is zero or negative, it logs that limit and returns without
 * throwing, so every property stays at zero.
 */
using CyneDex.Api;

namespace CyneDex.Configuration
{
    /// <summary>
    /// Limits used to validate metric events
    /// </summary>
    public class ValidationConfiguration
    {
        public ValidationConfiguration(int maxKeyValuePairCount, int maxMetricEventSizeBytes, int maxKeySizeBytes, int maxValueSizeBytes)
        {
            // This check is all or nothing, so one bad limit discards the valid ones too. For
            // example, the input (100, 0, 64, 256) logs the event size and leaves all four limits
            // at 0.
            if (!IsValidInput(maxKeyValuePairCount, maxMetricEventSizeBytes, maxKeySizeBytes, maxValueSizeBytes))
            {
                return;
            }

            MaxKeyValuePairCount = maxKeyValuePairCount;
            MaxMetricEventSizeBytes = maxMetricEventSizeBytes;
            MaxKeySizeBytes = maxKeySizeBytes;
            MaxValueSizeBytes = maxValueSizeBytes;
        }

        public int MaxKeyValuePairCount { get; private set; }

        public int MaxMetricEventSizeBytes { get; private set; }

        public int MaxKeySizeBytes { get; private set; }

        public int MaxValueSizeBytes { get; private set; }

        private bool IsValidInput(int maxKeyValuePairCount, int maxMetricEventSizeBytes, int maxKeySizeBytes, int maxValueSizeBytes)
        {
            // The checks stop at the first failure, so only one error is logged even when several
            // limits are invalid.
            if (maxKeyValuePairCount <= 0)
            {
                CyneDex.Log.Error($"Invalid maxKeyValuePairCount: {maxKeyValuePairCount}");
                return false;
            }

            if (maxMetricEventSizeBytes <= 0)
            {
                CyneDex.Log.Error($"Invalid maxMetricEventSizeBytes: {maxMetricEventSizeBytes}");
                return false;
            }

            if (maxKeySizeBytes <= 0)
            {
                CyneDex.Log.Error($"Invalid maxKeySizeBytes: {maxKeySizeBytes}");
                return false;
            }

            if (maxValueSizeBytes <= 0)
            {
                CyneDex.Log.Error($"Invalid maxValueSizeBytes: {maxValueSizeBytes}");
                return false;
            }

            return true;
        }
    }
}
