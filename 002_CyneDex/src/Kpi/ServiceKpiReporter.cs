/*
 * Counts service-side events from a serialized Ion batch, adding one for each event under that
 * event's own metric group. Shutdown does nothing because this reporter has no timer or pending
 * work of its own.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyneDex.Api;
using CyneDex.Configuration;
using CyneDex.Metric;
using CyneDex.Serializer;
using CyneDex.Utils;

namespace CyneDex.Kpi
{
    internal class ServiceKpiReporter : AbstractKpiReporter, IServiceKpiReporter
    {
        private const string                 Tag        = "ServiceKpiReporter";
        private readonly      IMetricBatchSerializer _metricBatchSerializer;

        public ServiceKpiReporter(IMetricsConfigurationHelper metricsConfigurationHelper)
        {
            Validation.RequireNonNull(metricsConfigurationHelper, "MetricsConfigurationHelper cannot be null.");
            _metricBatchSerializer = metricsConfigurationHelper.UploadConfiguration.CreateMetricBatchSerializer();
        }

        public override void Shutdown()
        {
        }

        public void Report(KpiMetric kpiMetric, byte[] ionBinary)
        {
            List<IonMetricEvent> metricEvents;
            try
            {
                // ToList runs the deserialization here, inside the try, so an IOException during
                // enumeration is caught; the batch is then skipped and nothing is counted. Other
                // exception types propagate.
                metricEvents = _metricBatchSerializer.Deserialize(ionBinary).ToList();
            }
            catch (IOException e)
            {
                CyneDex.Log.Error(e, "ServiceKpiReporter Error happens when converting Ion Binary to list of IonMetricEvent");
                return;
            }

            foreach (var metricEvent in metricEvents)
            {
                // A batch of three events in group "g" adds 3 to kpiMetric under "g".
                Report(kpiMetric, metricEvent.MetricGroupId.StringValue, 1);
            }
        }
    }
}
