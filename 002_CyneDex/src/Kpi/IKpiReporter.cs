/*
 * Declares KPI reporters that count KpiMetric values per metric group id, exposing the tallies as
 * a map keyed first by group id and then by KpiMetric.
 */
using System.Collections.Generic;

namespace CyneDex.Kpi {
    internal interface IKpiReporter
    {
        void Shutdown();
        void Report(KpiMetric kpiMetric, string metricGroupId, long value);
        void Report(KpiMetric kpiMetric);
        int KpiMapCount { get; }
        /// <summary>
        /// The outer key is a group id string and each inner map holds one long per KpiMetric.
        /// </summary>
        IDictionary<string, IDictionary<KpiMetric, long>> GetAndClearKpiMap();
    }

    /// <summary>
    /// Adds periodic scheduling and a service manager setter to the base reporter.
    /// </summary>
    internal interface IPeriodicKpiReporter : IKpiReporter
    {
        void SchedulePeriodicReport();
        void SetMinervaServiceManager(IMinervaServiceManager minervaServiceManager);
        void RecordKpiMetricEvents();
    }

    internal interface IServiceKpiReporter : IKpiReporter
    {
        void Report(KpiMetric kpiMetric, byte[] ionBinary);
    }
}
