namespace Amazon.Client.Metrics
{
	/// <summary>
	/// Enum describing the reason for the delete
	/// </summary>
	public enum MetricBatchDeleteReason
	{
		/// <summary>
		/// Metric Batch file was empty
		/// </summary>
		FileEmpty,

		/// <summary>
		/// Metric Batch file expired
		/// </summary>
		FileExpired,

		/// <summary>
		/// Max number of retained files exceeded
		/// </summary>
		FileMaxRetainCountExceeded
	}
}
