using CyneDex.Api;

namespace CyneDex.Configuration
{
    /// <summary>
    /// Metrics Throttle configuration holding throttle switch, max throttle credit, and default throttle. credit per hour.
    /// </summary>
    internal class ThrottleConfiguration
    {
        /// <summary>
        /// Creates the configuration. Invalid inputs are logged
        /// and leave the values unset.
        /// </summary>
        /// <param name="throttleSwitch">Throttling on/off switch.</param>
        /// <param name="maxThrottleCredit">Maximum amount of throttle credit.</param>
        /// <param name="defaultThrottleCreditHour">Default amount of throttle credit per hour.</param>
        public ThrottleConfiguration(int throttleSwitch, int maxThrottleCredit, int defaultThrottleCreditHour)
        {
            // If validation fails, every property stays 0, so ThrottleSwitch also reads as 0.
            if (!IsValidInput(throttleSwitch, maxThrottleCredit, defaultThrottleCreditHour))
            {
                return;
            }

            ThrottleSwitch = throttleSwitch;
            MaxThrottleCredit = maxThrottleCredit;
            DefaultThrottleCreditHour = defaultThrottleCreditHour;
        }

        /// <summary>
        /// Creates the configuration, limited to maximums. Invalid inputs are logged
        /// and leave the values unset.
        /// </summary>
        /// <param name="throttleSwitch">Throttling on/off switch.</param>
        /// <param name="maxThrottleCredit">Maximum amount of throttle credit.</param>
        /// <param name="defaultThrottleCreditHour">Default amount of throttle credit per hour.</param>
        /// <param name="hardLimits">Hard boundaries; values outside of these limits will not be permitted</param>
        public ThrottleConfiguration(int throttleSwitch, int maxThrottleCredit, int defaultThrottleCreditHour, ThrottleConfiguration hardLimits)
        {
            if (!IsValidInput(throttleSwitch, maxThrottleCredit, defaultThrottleCreditHour))
            {
                return;
            }

            // Max is used for the switch, so a hard switch of 1 forces throttling on. Min is used
            // for the credits, so they never exceed their caps. For example, credits of 300 and 50
            // against limits of 200 and 100 give 200 and 50.
            ThrottleSwitch = System.Math.Max(throttleSwitch, hardLimits.ThrottleSwitch);
            // The inputs are validated before clamping, but the result is not checked again. With
            // a zeroed hardLimits object, the credits become 0.
            MaxThrottleCredit = System.Math.Min(maxThrottleCredit, hardLimits.MaxThrottleCredit);
            DefaultThrottleCreditHour = System.Math.Min(defaultThrottleCreditHour, hardLimits.DefaultThrottleCreditHour);
        }

        // Check whether the inputs are valid.
        private bool IsValidInput(int throttleSwitch, int maxThrottleCredit, int defaultThrottleCreditHour)
        {
            if (throttleSwitch != 0 && throttleSwitch != 1)
            {
                CyneDex.Log.Error($"Invalid throttleSwitch: {throttleSwitch}.");
                return false;
            }

            if (maxThrottleCredit <= 0 || defaultThrottleCreditHour <= 0)
            {
                CyneDex.Log.Error($"Credit should be positive numbers. Found maxThrottleCredit: {maxThrottleCredit}, defaultThrottleCreditHour: {defaultThrottleCreditHour}.");
                return false;
            }

            // Equal values are allowed. For example, max 100 with hourly 100 passes, while max 50
            // with hourly 100 fails.
            if (defaultThrottleCreditHour > maxThrottleCredit)
            {
                CyneDex.Log.Error($"The maxThrottleCredit ({maxThrottleCredit}) should not smaller than defaultThrottleCreditHour ({defaultThrottleCreditHour}).");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Switch on/off for throttling on sending metrics fromm device.
        /// </summary>
        public int ThrottleSwitch { get; private set; }

        /// <summary>
        /// Max amount of throttle credit a domain can have, which enables burstiness of the system.
        /// This would also limit the maximum throttle credit after policy level based boost.
        /// </summary>
        public int MaxThrottleCredit { get; private set; }

        /// <summary>
        /// Throttle credit available for per hour.
        /// </summary>
        public int DefaultThrottleCreditHour { get; private set; }
    }
}
