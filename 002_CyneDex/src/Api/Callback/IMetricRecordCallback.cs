namespace CyneDex.Api.Callback
{
    public interface IMetricRecordCallback
    {
        /// <summary>
        /// When Minerva record is unsuccessful due to validation and other
        /// check failures, this callback will be called. The failed metric event
        /// will be returned
        /// </summary>
        /// <param name="status">The metric record status</param>
        /// <param name="metricEvent">The metric event</param>
        void OnError(MetricRecordStatus status, MetricEvent metricEvent);
    }
}
