/*
 * Fixed limits handed to the metrics client: batch size by entry count and bytes, batch open time,
 * upload spacing, file retention and batch expiry.
 */
using Amazon.Client.Metrics;

namespace CloudDrive.Installer.Win.Services
{
    public class MetricsClientConfiguration : IMetricsClientConfiguration
    {
        public int MaxRetainFileCount => 200;
        public int MaxMetricEntriesPerBatch => 5;
        /// <summary>
        /// 64 * 1024 is 65,536 bytes.
        /// </summary>
        public long MaxMetricBatchFileSizeInBytes => 64 * 1024;      // 64 Kb
        public int MaxMetricBatchOpenTimeInMinutes => 20;
        public int MinMetricBatchUploadIntervalInSeconds => 5;
        public int MaxMetricBatchExpirationTimeInDays => 7;
    }
}
