namespace CyneDex.Api
{
    /// <summary>
    /// The aggregation type of MetricEvents
    /// </summary>
    public enum AggregationType
    {
        /// <summary>
        /// Average of values
        /// </summary>
        SimpleAverage,
        /// <summary>
        /// Sum of values
        /// </summary>
        SimpleSum
    }
}
