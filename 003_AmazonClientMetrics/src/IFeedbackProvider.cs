namespace Amazon.Client.Metrics
{
	using System;

	/// <summary>
	/// Interface for feedback mechanism for internal errors
	/// </summary>
	public interface IFeedbackProvider
	{
		/// <summary>
		/// Called when an internal error occurs.
		/// </summary>
		/// <param name="exc">The exception that occurred.</param>
		void OnError(Exception exc);

        /// <summary>
        /// Reports a batch file deleted for one of the listed delete reasons.
        /// </summary>
        void OnMetricBatchRemoved(string fileName, MetricBatchDeleteReason reason);
    }
}
