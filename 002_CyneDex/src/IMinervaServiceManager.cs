/*
 * Contract for the service behind CyneDex, which records events, flushes them, shuts down and
 * reports failed API validation as a KPI.
 */
using System.Collections.Generic;
using System.Threading;
using CyneDex.Api;
using CyneDex.Api.Callback;
using CyneDex.Kpi;
using CyneDex.Metric;

namespace CyneDex
{
    /// <summary>
    /// Interface for the service that records, stores and uploads metric events
    /// </summary>
    internal interface IMinervaServiceManager
    {
        void Record(MetricEvent metricEvent);

        void Record(MetricEvent metricEvent, IMetricRecordCallback callback);

        /// <summary>
        /// Records an event given as raw parts: the group, schema and event ids, a UTC timestamp
        /// with a local offset in minutes, and its data points.
        /// </summary>
        void Record(string metricGroupId, string metricSchemaId, string metricEventId, long utcTimestamp, int localOffsetMinutes, List<DataPoint> dataPoints);

        void Shutdown();

        void ShutdownWithUpload(CancellationToken cancellationToken = default(CancellationToken));

        void Flush();

        void ReportFailedApiValidationKpi(MetricEvent metricEvent, KpiMetric kpiMetric, string message);
    }
}
