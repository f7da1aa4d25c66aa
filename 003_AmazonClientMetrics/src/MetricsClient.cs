namespace Amazon.Client.Metrics
{
	using System;
	using System.IO;
	using System.Linq;
	using System.Net.Http;
	using System.Text;
	using System.Threading;
	using Amazon.Client.Metrics.Events;
	using Amazon.Client.Metrics.Infrastructure;
	using Amazon.Client.Metrics.Uploader;
	using Amazon.Client.Metrics.Util;
	using Newtonsoft.Json;
	using Newtonsoft.Json.Converters;

	/// <summary>
	/// Writes metric entries to batch files in a folder and uploads the closed batches, applying the
	/// retention policy before each upload.
	/// </summary>
	/// <remarks>
	/// A batch file holds the entries' JSON separated by commas. It closes when it holds the maximum
	/// number of entries, when the next entry would take it past the maximum size, or when it has been
	/// open for the maximum open time. The open batch is never uploaded; the batches of an earlier run
	/// are uploaded right after the client is made.
	/// </remarks>
	public class MetricsClient : IDisposable
	{
		private static readonly TimeSpan TickPeriod = TimeSpan.FromSeconds(1);

		private readonly IMetricsClientConfiguration _configuration;
		private readonly IFeedbackProvider _feedbackProvider;
		private readonly string _folderPath;
		private readonly IFileSystem _fileSystem = new FileSystem();
		private readonly IRetentionPolicy _retentionPolicy;
		private readonly IMetricBatchUploader _uploader;
		private readonly HttpClient _httpClient;
		private readonly TickWhen _tickWhen;
		private readonly Timer _timer;
		private readonly object _batchLock = new object();
		private readonly object _tickLock = new object();

		private string _openBatchPath;
		private int _openBatchEntries;
		private DateTimeOffset _openBatchTime;
		private DateTimeOffset _lastUpload = DateTimeOffset.MinValue;
		private int _batchNumber;
		private bool _disposed;

		/// <summary>
		/// Initializes a new instance of the <see cref="MetricsClient"/> class and starts its upload
		/// schedule.
		/// </summary>
		/// <param name="configuration">The limits; each is held inside the bounds of <see cref="Constants"/>.</param>
		/// <param name="feedbackProvider">Told of errors and removed batches.</param>
		/// <param name="deviceInfoManager">The device that sends the batches.</param>
		/// <param name="folderPath">The folder of the batch files; made when missing.</param>
		public MetricsClient(IMetricsClientConfiguration configuration, IFeedbackProvider feedbackProvider,
			DeviceInfoManager deviceInfoManager, string folderPath)
			: this(configuration, feedbackProvider, deviceInfoManager, folderPath, new HttpClientHandler(), null)
		{
		}

		/// <summary>
		/// As the public constructor, with the handler that sends the uploads and the rule that says
		/// when an upload is due; by default once every minimum upload interval.
		/// </summary>
		internal MetricsClient(IMetricsClientConfiguration configuration, IFeedbackProvider feedbackProvider,
			DeviceInfoManager deviceInfoManager, string folderPath, HttpMessageHandler httpMessageHandler, TickWhen tickWhen)
		{
			if (configuration == null)
			{
				throw new ArgumentNullException("configuration", "[NullGuard] configuration is null.");
			}

			_configuration = new BoundedConfiguration(configuration);
			_feedbackProvider = feedbackProvider ?? throw new ArgumentNullException("feedbackProvider", "[NullGuard] feedbackProvider is null.");
			_folderPath = folderPath ?? throw new ArgumentNullException("folderPath", "[NullGuard] folderPath is null.");
			Directory.CreateDirectory(folderPath);
			_retentionPolicy = new RetentionPolicy(_fileSystem, folderPath, _configuration, feedbackProvider);
			_httpClient = new HttpClient(httpMessageHandler);
			_uploader = new MetricBatchUploader(_httpClient, _fileSystem, deviceInfoManager, feedbackProvider);
			var uploadInterval = TimeSpan.FromSeconds(_configuration.MinMetricBatchUploadIntervalInSeconds);
			_tickWhen = tickWhen ?? ((tick, lastRan) => tick - lastRan >= uploadInterval);
			_timer = new Timer(state => Tick(), null, TimeSpan.Zero, TickPeriod);
		}

		/// <summary>
		/// Gets the configuration as the client applies it, each value inside its bounds.
		/// </summary>
		internal IMetricsClientConfiguration Configuration => _configuration;

		/// <summary>
		/// Appends the entry to the open batch, closing that batch first when the entry would take it
		/// past its size. Errors of the write go to the feedback provider.
		/// </summary>
		/// <param name="metricEntry">The entry to record.</param>
		public void AddMetricEntry(MetricEntry metricEntry)
		{
			if (metricEntry == null)
			{
				throw new ArgumentNullException("metricEntry", "[NullGuard] metricEntry is null.");
			}

			var json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(metricEntry, new StringEnumConverter()));
			lock (_batchLock)
			{
				try
				{
					CloseBatchIfOpenTooLong();
					if (_openBatchPath != null &&
						_fileSystem.GetFileSize(_openBatchPath) + 1 + json.Length > _configuration.MaxMetricBatchFileSizeInBytes)
					{
						_openBatchPath = null;
					}

					if (_openBatchPath == null)
					{
						OpenBatch();
					}

					using (var stream = _fileSystem.OpenFile(_openBatchPath))
					{
						stream.Seek(0, SeekOrigin.End);
						if (_openBatchEntries > 0)
						{
							stream.WriteByte((byte)',');
						}

						stream.Write(json, 0, json.Length);
					}

					if (++_openBatchEntries >= _configuration.MaxMetricEntriesPerBatch)
					{
						_openBatchPath = null;
					}
				}
				catch (Exception exc)
				{
					_feedbackProvider.OnError(exc);
				}
			}
		}

		/// <summary>
		/// Stops the upload schedule, waiting for an upload under way, and closes the open batch; the
		/// next client uploads it.
		/// </summary>
		public void Dispose()
		{
			lock (_tickLock)
			{
				if (_disposed)
				{
					return;
				}

				_disposed = true;
				_timer.Dispose();
			}

			lock (_batchLock)
			{
				_openBatchPath = null;
			}

			_httpClient.Dispose();
		}

		private void OpenBatch()
		{
			string path;
			do
			{
				var name = string.Format("{0}{1:D19}_{2:D4}.{3}", Constants.MetricBatchFileNamePrefix,
					DateTimeOffset.UtcNow.UtcTicks, ++_batchNumber % 10000, Constants.MetricBatchFileNameExtension);
				path = Path.Combine(_folderPath, name);
			} while (_fileSystem.Exists(path));

			_openBatchPath = path;
			_openBatchEntries = 0;
			_openBatchTime = DateTimeOffset.UtcNow;
		}

		private void CloseBatchIfOpenTooLong()
		{
			if (_openBatchPath != null &&
				DateTimeOffset.UtcNow - _openBatchTime >= TimeSpan.FromMinutes(_configuration.MaxMetricBatchOpenTimeInMinutes))
			{
				_openBatchPath = null;
			}
		}

		/// <summary>
		/// Runs on the schedule: closes a batch open too long and, when an upload is due, applies the
		/// retention policy and uploads the closed batches, oldest first. A tick that finds the last
		/// one still running does nothing.
		/// </summary>
		private void Tick()
		{
			if (!Monitor.TryEnter(_tickLock))
			{
				return;
			}

			try
			{
				lock (_batchLock)
				{
					CloseBatchIfOpenTooLong();
				}

				var now = DateTimeOffset.UtcNow;
				if (_disposed || !_tickWhen(now, _lastUpload))
				{
					return;
				}

				_lastUpload = now;
				string[] closedBatches;
				lock (_batchLock)
				{
					_retentionPolicy.ApplyPolicy();
					closedBatches = _fileSystem.GetFiles(_folderPath)
						.Where(path => path != _openBatchPath)
						.OrderBy(path => path, StringComparer.Ordinal)
						.ToArray();
				}

				foreach (var path in closedBatches)
				{
					_uploader.UploadMetricBatch(path).GetAwaiter().GetResult();
				}
			}
			catch (Exception exc)
			{
				_feedbackProvider.OnError(exc);
			}
			finally
			{
				Monitor.Exit(_tickLock);
			}
		}

		/// <summary>
		/// The caller's configuration with each value raised to its minimum or lowered to its maximum.
		/// </summary>
		private class BoundedConfiguration : IMetricsClientConfiguration
		{
			public BoundedConfiguration(IMetricsClientConfiguration configuration)
			{
				MaxRetainFileCount = Math.Clamp(configuration.MaxRetainFileCount, Constants.MinRetainFileCount, Constants.MaxRetainFileCount);
				MaxMetricEntriesPerBatch = Math.Clamp(configuration.MaxMetricEntriesPerBatch, Constants.MinMetricEntriesPerBatch, Constants.MaxMetricEntriesPerBatch);
				MaxMetricBatchFileSizeInBytes = Math.Clamp(configuration.MaxMetricBatchFileSizeInBytes, Constants.MinMetricBatchFileSizeInBytes, Constants.MaxMetricBatchFileSizeInBytes);
				MaxMetricBatchOpenTimeInMinutes = Math.Clamp(configuration.MaxMetricBatchOpenTimeInMinutes, Constants.MinMetricBatchOpenTimeInMinutes, Constants.MaxMetricBatchOpenTimeInMinutes);
				MinMetricBatchUploadIntervalInSeconds = Math.Max(configuration.MinMetricBatchUploadIntervalInSeconds, Constants.MinMetricBatchUploadIntervalInSeconds);
				MaxMetricBatchExpirationTimeInDays = Math.Clamp(configuration.MaxMetricBatchExpirationTimeInDays, Constants.MinMetricBatchExpirationTimeInDays, Constants.MaxMetricBatchExpirationTimeInDays);
			}

			public int MaxRetainFileCount { get; }

			public int MaxMetricEntriesPerBatch { get; }

			public long MaxMetricBatchFileSizeInBytes { get; }

			public int MaxMetricBatchOpenTimeInMinutes { get; }

			public int MinMetricBatchUploadIntervalInSeconds { get; }

			public int MaxMetricBatchExpirationTimeInDays { get; }
		}
	}
}
