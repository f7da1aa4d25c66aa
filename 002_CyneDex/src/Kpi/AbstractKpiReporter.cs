/*
 * Accumulates KPI counts in memory, keyed first by metric group id and then by KpiMetric, for
 * subclasses that decide how the counts leave the process. Report adds to a running total under a
 * single lock. GetAndClearKpiMap takes that same lock, hands the whole map to the caller and puts
 * an empty one in its place, so each count is returned by exactly one drain. KpiMetricMethods
 * turns each KpiMetric into the dotted name used when counts are written out as fields.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using CyneDex.Api;
using CyneDex.Utils;

namespace CyneDex.Kpi
{
    internal abstract class AbstractKpiReporter : IKpiReporter
    {
        /// <summary>
        /// Maps each group id to its per-metric totals; GetAndClearKpiMap replaces it as a whole,
        /// so it is not readonly.
        /// </summary>
        private IDictionary<string, IDictionary<KpiMetric, long>> _kpiMap;
        /// <summary>
        /// Guards every read and write of _kpiMap, including the swap, so a Report cannot land in a
        /// map that has already been handed out.
        /// </summary>
        private readonly object _lock = new object();

        protected AbstractKpiReporter()
        {
            _kpiMap = new Dictionary<string, IDictionary<KpiMetric, long>>();
        }

        public int KpiMapCount
        {
            get
            {
                lock (_lock)
                {
                    return _kpiMap.Count;
                }
            }
        }

        /// <summary>
        /// Returns the accumulated map and leaves a fresh empty one; the caller then owns the
        /// returned dictionaries, since later reports go only into the new map.
        /// </summary>
        public IDictionary<string, IDictionary<KpiMetric, long>> GetAndClearKpiMap()
        {
            lock (_lock)
            {
                var newDictionary = new Dictionary<string, IDictionary<KpiMetric, long>>();
                return Interlocked.Exchange(ref _kpiMap, newDictionary);
            }
        }

        public void Report(KpiMetric kpiMetric, string metricGroupId, long value)
        {
            lock (_lock)
            {
                Validation.RequireNonNull(metricGroupId, "MetricGroupId cannot be null in report method.");
                // Empty group ids and negative values are rejected; zero is accepted but records
                // nothing.
                if (string.IsNullOrEmpty(metricGroupId) || value < 0)
                {
                    throw new ArgumentException("Key, MetricGroupID, or Value is invalid in report method.");
                }

                // Returning here means a zero report never creates a group entry, so a group that
                // only ever got zeros does not show up in the drained map.
                if (value == 0)
                {
                    return;
                }

                // A missing group yields a new inner map, which is stored back below.
                _kpiMap.TryGetValue(metricGroupId, out var metricKpi);
                if (metricKpi == null)
                {
                    metricKpi = new Dictionary<KpiMetric, long>();
                }

                // Adds to the existing total; for example, reporting Throttle with 3 and then with
                // 2 for the same group leaves 5.
                metricKpi[kpiMetric] = (metricKpi.TryGetValue(kpiMetric, out var retrievedValue) ? retrievedValue : 0)
                                       + value;
                _kpiMap[metricGroupId] = metricKpi;
            }
        }

        public void Report(KpiMetric kpiMetric)
        {
            // Shorthand that counts one event under the KPI group.
            Report(kpiMetric, KpiConstant.KpiMetricGroupId, 1);
        }

        /// <summary>
        /// Subclasses decide what happens to pending counts at shutdown.
        /// </summary>
        public abstract void Shutdown();
    }

    public static class KpiMetricMethods
    {
        /// <summary>
        /// Maps each KpiMetric to the field name it is written under. The prefix separates dropped
        /// events, received events, diagnostics and batch counts, and also tells whether the drop
        /// happened at the API or at the service. A value outside the listed cases throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static string MetricName(this KpiMetric kpiMetric)
        {
            switch (kpiMetric)
            {
                case KpiMetric.KeyValuePairFailedValidation:
                    return "DroppedMetricEvent.API.KeyValuePairFailedValidation";
                case KpiMetric.KeyValuePairCountExceededMax:
                    return "DroppedMetricEvent.API.KeyValuePairCountExceededMax";
                case KpiMetric.KeySizeExceededMax:
                    return "DroppedMetricEvent.API.KeySizeExceededMax";
                case KpiMetric.ValueSizeExceededMax:
                    return "DroppedMetricEvent.API.ValueSizeExceededMax";
                case KpiMetric.MetricEventSizeExceededMax:
                    return "DroppedMetricEvent.API.MetricEventSizeExceededMax";
                case KpiMetric.MetricEventHasNoKeyValuePair:
                    return "DroppedMetricEvent.API.MetricEventHasNoKeyValuePair";
                case KpiMetric.ApiValidation:
                    return "DroppedMetricEvent.API.Validation";
                case KpiMetric.Sample:
                    return "DroppedMetricEvent.API.Sample";
                case KpiMetric.Throttle:
                    return "DroppedMetricEvent.API.Throttle";
                case KpiMetric.BufferQueue:
                    return "DroppedMetricEvent.API.BufferQueue";
                case KpiMetric.RemoteException:
                    return "DroppedMetricEvent.API.RemoteException";
                case KpiMetric.Ipc:
                    return "ReceivedMetricEvent.Service.IPC";
                case KpiMetric.Denylist:
                    return "DroppedMetricEvent.Service.Denylist";
                case KpiMetric.ChildProfile:
                    return "DroppedMetricEvent.Service.ChildProfile";
                case KpiMetric.UserControl:
                    return "DroppedMetricEvent.Service.UserControl";
                case KpiMetric.RecordOnDisk:
                    return "ReceivedMetricEvent.Service.RecordOnDisk";
                case KpiMetric.DiskExceededMax:
                    return "DroppedMetricEvent.Service.DiskExceededMax";
                case KpiMetric.NumberOfFilesExceededMax:
                    return "DroppedMetricEvent.Service.NumberOfFilesExceededMax";
                case KpiMetric.TtlExceededMax:
                    return "DroppedMetricEvent.Service.TTLExceededMax";
                case KpiMetric.UploadClientError:
                    return "DroppedMetricEvent.Service.UploadClientError";
                case KpiMetric.UploadServerError:
                    return "Diagnostic.Service.UploadServerError";
                case KpiMetric.UploadConnectionError:
                    return "Diagnostic.Service.UploadConnectionError";
                case KpiMetric.UploadUnexpectedError:
                    return "Diagnostic.Service.UploadUnexpectedError";
                case KpiMetric.BatchCreated:
                    return "MetricBatch.Service.Created";
                case KpiMetric.BatchIoExceptionDropped:
                    return "MetricBatch.Service.IOExceptionDropped";
                case KpiMetric.BatchDiskExceededMax:
                    return "MetricBatch.Service.DiskExceededMax";
                case KpiMetric.BatchNumberOfFilesExceededMax:
                    return "MetricBatch.Service.NumberOfFilesExceededMax";
                case KpiMetric.BatchTtlDropped:
                    return "MetricBatch.Service.TTLDropped";
                case KpiMetric.BatchUploaded:
                    return "MetricBatch.Service.Uploaded";
                case KpiMetric.BatchUploadSuccessful:
                    return "MetricBatch.Service.UploadSuccessful";
                case KpiMetric.BatchUploadRetriable:
                    return "MetricBatch.Service.UploadRetriable";
                case KpiMetric.BatchUploadNonRetriable:
                    return "MetricBatch.Service.UploadNonRetriable";
                default:
                    throw new ArgumentOutOfRangeException(nameof(kpiMetric), kpiMetric, null);
            }
        }
    }
}
