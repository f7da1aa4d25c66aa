/*
 * Decides for each metric group whether an event is dropped, using a credit that refills at
 * DefaultThrottleCreditHour credits per hour and is capped at MaxThrottleCredit. Each accepted
 * event spends one credit, and an event that arrives with less than one credit is dropped without
 * spending anything. Profiles are kept in a 500-entry LRUCache keyed by MetricGroupId. All reads
 * and writes of profiles happen under one lock, because profiles are changed in place. Limits are
 * read from the configuration helper on every call, so a configuration change applies to the next
 * check.
 */
using CyneDex.Api;
using CyneDex.Configuration;
using CyneDex.Utils;
using System;

namespace CyneDex.Throttle
{
    internal class MetricEventThrottler
    {
        private const string Tag = "MetricEventThrottler";
        private const int MaxCacheEntries = 500;

        private const double HourMilliSeconds = 3600000.0;

        private readonly IMetricsConfigurationHelper _metricsConfigurationHelper;
        private readonly LRUCache<string, ThrottleProfile> _throttleCache;
        /// <summary>
        /// Serializes ShouldThrottleMetricEvent so that reading, recomputing and writing back a
        /// profile cannot interleave between threads.
        /// </summary>
        private readonly object _metricEventThrottlerLock = new object();

        public MetricEventThrottler(IMetricsConfigurationHelper metricsConfigurationHelper)
        {
            _metricsConfigurationHelper = metricsConfigurationHelper;
            _throttleCache = new LRUCache<string, ThrottleProfile>(MaxCacheEntries);
        }

        private ThrottleConfiguration ThrottleConfiguration => _metricsConfigurationHelper.ThrottleConfiguration;
        private int DefaultThrottleCredit => ThrottleConfiguration.DefaultThrottleCreditHour;
        private int MaxThrottleCredit => ThrottleConfiguration.MaxThrottleCredit;

        /**
         * Check throttle of metric event.
         * if eligible, increment count of the check after the check;
         * if ineligible, drop the event.
         * @parameter metricEvent
         * @return true if the event need throttle
         */
        public bool ShouldThrottleMetricEvent(MetricEvent metricEvent)
        {
            lock (_metricEventThrottlerLock)
            {
                var metricGroupId = metricEvent.MetricGroupId;
                var profile = _throttleCache.Get(metricGroupId);
                if (null == profile)
                {
                    // A group not found in the cache starts at the full hourly credit and spends
                    // one credit on this event, so its first event is always accepted. A default
                    // below 1 makes SetCredit throw ArgumentException here.
                    profile = new ThrottleProfile(TimeHelper.GetCurrentEpoch(), DefaultThrottleCredit - 1);
                    _throttleCache.Put(metricGroupId, profile);
                }
                else
                {
                    var timestamp = TimeHelper.GetCurrentEpoch();
                    var currentCredit = CalculateCurrentCredit(timestamp, profile);
                    if (currentCredit < 1.0 // If current credit is less than 1, event should be dropped
                    )
                    {
                        CyneDex.Log.Debug("MetricEventThrottler Drop metric event due to throttle. " +
                            $"MetricGroupId={metricGroupId}" +
                            $" SchemaId={metricEvent.SchemaId}");
                        // A dropped event leaves the timestamp untouched, so refill keeps accruing
                        // from the last accepted event.
                        return true;
                    }

                    currentCredit -= 1;
                    profile.SetCredit(currentCredit);
                    // The timestamp moves to now only together with the credit, because the refill
                    // just computed already covers the time up to now. Updating one without the
                    // other would count elapsed time twice or lose it.
                    profile.TimestampInMillis = timestamp;
                    _throttleCache.Put(metricGroupId, profile);
                }
                return false;
            }
        }

        /**
         * Increment credit based on time elapsed.
         * @parameter currentTimestampInMillis
         * @return the new value of credit
         */
        public double CalculateCurrentCredit(long currentTimestampInMillis, ThrottleProfile profile)
        {
            // Refill is linear. With a default of 60 and 30 minutes (1,800,000 ms) elapsed, 60 ×
            // 1,800,000 / 3,600,000 = 30 credits are added to the stored credit, and the sum is
            // capped at MaxThrottleCredit. A clock that went backwards gives a negative elapsed
            // time and lowers the credit.
            double timeElapsed = currentTimestampInMillis - profile.TimestampInMillis;
            return Math.Min(
                (DefaultThrottleCredit * timeElapsed / HourMilliSeconds) + profile.Credit,
                MaxThrottleCredit
            );
        }
    }

    /// <summary>
    /// Per-group throttle state: the time of the last accepted event and the credit left at that
    /// time.
    /// </summary>
    internal class ThrottleProfile
    {
        public long TimestampInMillis {get; set; }
        public double Credit { get; private set; }

        public ThrottleProfile(long timestampInMillis, double credit)
        { 
            TimestampInMillis = timestampInMillis;
            SetCredit(credit);
        }

        /// <summary>
        /// Rejects negative credit with ArgumentException. The throttler subtracts one only after
        /// checking that the credit is at least 1, so the value it passes is at least zero.
        /// </summary>
        public void SetCredit(double newCredit)
        {
            if (newCredit < 0.0)
            {
                throw new ArgumentException("Credit is invalid");
            }

            Credit = newCredit;
        }
    }
}
