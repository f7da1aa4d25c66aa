namespace CyneDex.Api.Callback
{
    /// <summary>
    /// The record status, enumerated possible outcomes of
    /// a Record
    /// </summary>
    public enum MetricRecordStatus
    {
        // Record was throttled
        Throttled,
        // Invalid Metric event provided
        InvalidMetricEvent,
        // Record was sampled out
        Sampled,
    }
}
