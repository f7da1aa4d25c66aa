using CyneDex.Api;

namespace CyneDex.Configuration
{
    /// <summary>
    /// Metrics Sampling configuration holding default sampling Rate property.
    /// </summary>
    internal class SamplingConfiguration
    {
        /// <summary>
        /// Creates the configuration. An invalid input is logged
        /// and the sampling rate falls back to 100.
        /// </summary>
        /// <param name="defaultSamplingRate">Domain specific sampling rate.</param>
        public SamplingConfiguration(int defaultSamplingRate)
        {
            // Valid values are 0 to 100 inclusive. For example, -5 or 150 becomes 100, so every
            // metric is kept.
            if (!IsValidInput(defaultSamplingRate))
            {
                // Default to 100% sampling if values are incorrect.
                DefaultSamplingRate = 100;
                return;
            }

            DefaultSamplingRate = defaultSamplingRate;
        }

        // Check whether the inputs are valid.
        private bool IsValidInput(int defaultSamplingRate)
        {
            if (defaultSamplingRate < 0 || defaultSamplingRate > 100)
            {
                CyneDex.Log.Error($"Invalid defaultSamplingRate: {defaultSamplingRate}.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Metrics will be sampled at this rate.
        /// The minimum value is 0, and the maximum value is 100.
        /// </summary>
        public int DefaultSamplingRate { get; private set; }
    }
}
