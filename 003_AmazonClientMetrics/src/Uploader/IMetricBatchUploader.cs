namespace Amazon.Client.Metrics.Uploader
{
    using System.Threading.Tasks;
    using Amazon.Client.Metrics.Events;
    using Amazon.Client.Metrics.Infrastructure;

    /// <summary>
    /// Interface for uploading metric batch the backend
    /// </summary>
    internal interface IMetricBatchUploader
    {
        /// <summary>
        /// Sends the batch file at the given path; implementations may delete the file once it is
        /// handled.
        /// </summary>
        Task UploadMetricBatch(string metricBatchPath);
    }
}
