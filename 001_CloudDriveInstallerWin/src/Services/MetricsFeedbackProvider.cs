/*
 * Receives metrics client callbacks for errors and removed batch files, and does nothing with
 * either.
 */
using System;

using Amazon.Client.Metrics;

namespace CloudDrive.Installer.Win.Services
{
    public class MetricsFeedbackProvider : IFeedbackProvider
    {
        public void OnError(Exception exc)
        {
        }

        public void OnMetricBatchRemoved(string fileName, MetricBatchDeleteReason reason)
        {
        }
    }
}
