/*
 * Gathers the metrics client's limits, size and time units, and batch-file naming values as
 * constants. The upload endpoint is read from the environment on each access. DataPoint takes its
 * sample count from here, and MetricEntry takes its data point cap and discrete string cap.
 */
namespace Amazon.Client.Metrics
{
	internal static class Constants
	{
		public const int DefaultSamples = 1;

		public const long OneByte = 1;

		public const long OneKiloByte = 1024;

		public const int OneSecond = 1;

		/// <summary>
		/// Time units count in seconds, so OneMinute is 60 and OneHour is 3600.
		/// </summary>
		public const int OneMinute = OneSecond * 60;

        public const int OneHour = OneMinute * 60;

        public const int MaxDataPointsPerMetricEntry = 10;

		/// <summary>
		/// MetricEntry.AddString checks this against the UTF-8 byte count rather than the character
		/// count. For example, 151 two-byte characters make 302 bytes and are rejected.
		/// </summary>
		public const int MaxDiscreteValueStringSize = 300;

		public const int MaxRetainFileCount = 1000;

		public const int MinRetainFileCount = 1;

		public const int MaxMetricEntriesPerBatch = 300;

		public const int MinMetricEntriesPerBatch = 1;

		/// <summary>
		/// 64 * 1024 gives a maximum of 65536 bytes, against a minimum of 1024.
		/// </summary>
		public const long MaxMetricBatchFileSizeInBytes = OneKiloByte * 64;

		public const long MinMetricBatchFileSizeInBytes = OneKiloByte;

        public const int MaxMetricBatchOpenTimeInMinutes = 30;

        public const int MinMetricBatchOpenTimeInMinutes = 5;

        public const int MaxMetricBatchExpirationTimeInDays = 7;

        public const int MinMetricBatchExpirationTimeInDays = 1;

        public const int MinMetricBatchUploadIntervalInSeconds = 600;

		public const string MetricBatchFileNamePrefix = "metricBatch";

		public const string MetricBatchFileNameExtension = "log";

		public const string MetricBatchFilePattern = "metricBatch*.log";

		/// <summary>
		/// The environment variable DMS_METRIC_BATCH_ENDPOINT may point the uploads elsewhere, such as
		/// at the stand-in on this machine.
		/// </summary>
		public static string DMSMetricBatchEndPoint =>
			System.Environment.GetEnvironmentVariable("DMS_METRIC_BATCH_ENDPOINT") ?? "https://device-metrics.example/metricsBatch";
	}
}
