/*
 * ApplyPolicy lists the batch files and removes them in three passes: empty files first, then
 * files created before the expiration cutoff, then the oldest of the remaining files beyond
 * MaxRetainFileCount. RemoveIf deletes a file and reports it with a reason, and returns its
 * condition so that it can act as a filter.
 */
namespace Amazon.Client.Metrics
{
	using System;
	using System.IO;
	using System.Linq;
	using Amazon.Client.Metrics.Infrastructure;

	/// <summary>
	/// Removes empty batch files, files older than the expiration time, and the oldest files past the
	/// retained count, telling the feedback provider each file and reason.
	/// </summary>
	internal class RetentionPolicy : IRetentionPolicy
	{
		private readonly IFileSystem _fileSystem;
		private readonly string _folderPath;
		private readonly IMetricsClientConfiguration _configuration;
		private readonly IFeedbackProvider _feedbackProvider;

		public RetentionPolicy(IFileSystem fileSystem, string folderPath, IMetricsClientConfiguration configuration, IFeedbackProvider feedbackProvider)
		{
			_fileSystem = fileSystem;
			_folderPath = folderPath;
			_configuration = configuration;
			_feedbackProvider = feedbackProvider;
		}

		public void ApplyPolicy()
		{
			// With an expiration of 7 days, the cutoff is the current UTC time minus 7 days.
			var expiredBefore = DateTimeOffset.UtcNow.AddDays(-_configuration.MaxMetricBatchExpirationTimeInDays);
			// The empty test runs first for each path, so an empty file is reported only as
			// FileEmpty; ToList forces both filters before any count is taken.
			var kept = _fileSystem.GetFiles(_folderPath)
				.Where(path => !RemoveIf(path, _fileSystem.GetFileSize(path) == 0, MetricBatchDeleteReason.FileEmpty))
				.Where(path => !RemoveIf(path, _fileSystem.GetFileCreationTime(path) < expiredBefore, MetricBatchDeleteReason.FileExpired))
				.OrderBy(path => _fileSystem.GetFileCreationTime(path))
				.ThenBy(path => path, StringComparer.Ordinal)
				.ToList();

			// Take removes nothing when the count is zero or less; with 12 kept files and a limit
			// of 10, the two oldest go, and ties in creation time are broken by path.
			foreach (var path in kept.Take(kept.Count - _configuration.MaxRetainFileCount))
			{
				RemoveIf(path, true, MetricBatchDeleteReason.FileMaxRetainCountExceeded);
			}
		}

		private bool RemoveIf(string path, bool condition, MetricBatchDeleteReason reason)
		{
			if (condition)
			{
				// A failed delete throws out of ApplyPolicy before the feedback provider hears of
				// that file.
				_fileSystem.Delete(path);
				_feedbackProvider.OnMetricBatchRemoved(Path.GetFileName(path), reason);
			}

			return condition;
		}
	}
}
