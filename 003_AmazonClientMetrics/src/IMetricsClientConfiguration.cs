namespace Amazon.Client.Metrics
{

	/// <summary>
	/// Interface for accessing <see cref="MetricsClient"/> configuration
	/// </summary>
	public interface IMetricsClientConfiguration
	{
		/// <summary>
		/// Retain file count.
		/// </summary>
		/// <remarks>This is the number of metric batch files retained.</remarks>
		int MaxRetainFileCount { get; }

        /// <summary>
        /// Gets the maximum number of metric entries that can be added per metric batch
        /// </summary>
        /// <value>
        /// Maximum number of metric entries allowed.
        /// </value>
        int MaxMetricEntriesPerBatch { get; }

		/// <summary>
		/// Gets the maximum metric batch file size in bytes.
		/// </summary>
		/// <value>
		/// The maximum file size.
		/// </value>
		long MaxMetricBatchFileSizeInBytes { get; }

		/// <summary>
		/// Gets the maximum uptime for a metric batch file.
		/// </summary>
		int MaxMetricBatchOpenTimeInMinutes { get; }

        /// <summary>
        /// Gets the minimum interval for uploads
        /// </summary>
        /// <value>
        /// Minimum delta between uploads.
        /// </value>
        int MinMetricBatchUploadIntervalInSeconds { get; }

        /// <summary>
        /// Batch expiration time.
        /// </summary>
        /// <value>
        /// Maximum age in days of a metric batch file.
        /// </value>
        int MaxMetricBatchExpirationTimeInDays { get; }
    }
}
