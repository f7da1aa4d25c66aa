/*
 * A record callback that does nothing with any error it receives.
 */
namespace CyneDex.Api.Callback
{
    class NoOpMetricRecordCallback : IMetricRecordCallback
    {
        public void OnError(MetricRecordStatus status, MetricEvent metricEvent)
        {
        }
    }
}
