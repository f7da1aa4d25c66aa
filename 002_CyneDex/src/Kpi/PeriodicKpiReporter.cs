/*
 * Sends accumulated KPI counts to a Minerva service manager once an hour and once more at
 * shutdown. The timer starts when the first service manager is set. On each tick, and again in
 * Shutdown, the inherited counts are drained and each customer metric group becomes one
 * MetricEvent of long fields. All of those events are recorded with one shared timestamp and local
 * offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Timers;
using CyneDex.Api;
using CyneDex.Utils;

namespace CyneDex.Kpi
{
    internal class PeriodicKpiReporter : AbstractKpiReporter, IPeriodicKpiReporter
    {
        private const string Tag = "PeriodicKpiReporter";

        private const    int                DefaultReportTimeInMinute = 60;
        private          System.Timers.Timer _scheduler;
        private          IMinervaServiceManager     _minervaServiceManager;
        private readonly ITimeHelper          _timeHelper;

        /// <summary>
        /// 60 minutes, that is 3,600,000 ms.
        /// </summary>
        private static long SyncInterval => (long)TimeSpan.FromMinutes(DefaultReportTimeInMinute).TotalMilliseconds;
        
        public PeriodicKpiReporter(ITimeHelper timeHelper = null)
        {
            _timeHelper = timeHelper ?? new TimeHelper();
        }

        /// <summary>
        /// Only the first manager is kept; later calls return before validation, so the timer is
        /// started just once from here.
        /// </summary>
        public void SetMinervaServiceManager(IMinervaServiceManager minervaServiceManager)
        {
            if (_minervaServiceManager != null)
            {
                return;
            }

            Validation.RequireNonNull(minervaServiceManager, "MinervaServiceManager cannot be null.");

            _minervaServiceManager = minervaServiceManager;
            SchedulePeriodicReport();
        }

        public void SchedulePeriodicReport()
        {
            // AutoReset makes the timer fire every interval until it is stopped; Elapsed runs on a
            // thread-pool thread, alongside any callers of Report.
            _scheduler = new System.Timers.Timer
            {
                Interval = SyncInterval,
                AutoReset = true,
                Enabled = true
            };

            _scheduler.Elapsed += (source, e) => { RecordKpiMetricEvents(); };
            _scheduler.Start();
        }

        public void RecordKpiMetricEvents()
        {
            // Without a service manager there is nothing to record to; the counts are kept.
            if (_minervaServiceManager == null)
            {
                return;
            }

            // The counts are drained before anything is recorded, so reports that arrive during
            // recording go into the next period.
            var metricEventMap = TransferToMetricEventAndClear();
            var currentEpochInMillis = _timeHelper.GetCurrentEpoch();
            var localOffsetInMinutes = _timeHelper.GetLocalOffsetInMinutes();

            foreach (var metricEventEntry in metricEventMap)
            {
                var metricEvent = metricEventEntry.Value;
                _minervaServiceManager.Record(metricEvent.MetricGroupId, metricEvent.SchemaId,
                    metricEvent.MetricEventId.ToString(), currentEpochInMillis,
                    localOffsetInMinutes, metricEvent.GetKeyValuePairsAsDataPoints().ToList());
                metricEvent.Clear();
            }
        }

        public Dictionary<string, MetricEvent> TransferToMetricEventAndClear()
        {
            var metricGroupMetricEventMap = new Dictionary<string, MetricEvent>();

            foreach (var entry in GetAndClearKpiMap())
            {
                var customerMetricGroupId = entry.Key;
                var metricKpi             = entry.Value;
                // One event per customer group, all filed under the KPI group with a fixed schema.
                // The customer group travels as a string field.
                var metricEvent = new MetricEvent(KpiConstant.KpiMetricGroupId, KpiConstant.KpiMetricSchemaId);
                metricEvent.AddString(KpiConstant.CustomerMetricGroupId, customerMetricGroupId);

                foreach (var metricKpiEntry in metricKpi)
                {
                    // For a group "g" with Throttle at 5, this gives one event whose
                    // CustomerMetricGroupId field is "g" and whose DroppedMetricEvent.API.Throttle
                    // field is 5.
                    metricEvent.AddLong(metricKpiEntry.Key.MetricName(), metricKpiEntry.Value);
                }

                metricGroupMetricEventMap.Add(customerMetricGroupId, metricEvent);
            }

            return metricGroupMetricEventMap;
        }

        public override void Shutdown()
        {
            CyneDex.Log.Information("PeriodicKpiReporter Shutdown was invoked.");
            // Records before stopping the timer, so counts gathered since the last tick are not
            // left behind.
            RecordKpiMetricEvents();
            _scheduler?.Stop();
            _scheduler?.Dispose();
        }
    }
}
