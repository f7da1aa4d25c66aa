using System.Threading;
using CyneDex.Api.Callback;

namespace CyneDex.Api
{
    /// <summary>
    /// Interface for recording Metric
    /// </summary>
    public interface ICyneDex
    {
        /// <summary>
        /// Record the metric event
        /// </summary>
        /// <param name="metricEvent">The metric event</param>
        void Record(MetricEvent metricEvent);

        /// <summary>
        /// Record the metric event and if failed,
        /// notify the caller using the callback
        /// </summary>
        /// <param name="metricEvent">The metric event</param>
        /// <param name="callback">The callback on record failure</param>
        void Record(MetricEvent metricEvent, IMetricRecordCallback callback);

        /// <summary>
        /// Shutdown Minerva
        /// </summary>
        void Shutdown();

        /// <summary>
        /// Shutdown Minerva and upload pending events before shutdown
        /// The upload bypasses normal schedule and only relies on network
        /// availability from remote configuration
        /// </summary>
        /// <param name="cancellationToken">Cancellation token provided by caller</param>
        void ShutdownWithUpload(CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Force a flush. Pending metric events in memory
        /// will be written into disk before this method returns
        /// </summary>
        void Flush();
    }
}
