/*
 * Periodically uploads stored metric batch files from the subdirectories of a root directory,
 * handling the KPI directory apart from the application directories. The first run comes after a
 * random delay, and later runs repeat every UploadInterval. Each run queues a KPI pass and an
 * application pass as separate scheduler work. A pass turns each directory into a
 * BoundedBatchFileQueue, removes batches one by one and sends them through the transporter; based
 * on the status, it drops a batch, puts it back, or keeps only the events the server asks to
 * retry. A countdown event and a cancellation token let Shutdown wait for passes to finish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using CyneDex.Api;
using CyneDex.Configuration;
using CyneDex.Infrastructure;
using CyneDex.Kpi;
using CyneDex.Metric;
using CyneDex.Serializer;
using CyneDex.Storage;
using CyneDex.Utils;

namespace CyneDex.Transport
{
    internal class MetricsTransmissionManager : IMetricsTransmissionManager, IDisposable
    {
        private readonly IMetricsConfigurationHelper _metricsConfigurationHelper;
        private readonly IServiceKpiReporter _serviceKpiReporter;
        private readonly IStorageManager _storageManager;
        private readonly IKpiBatchCreator _kpiBatchCreator;
        private readonly IMetricBatchSerializer _metricBatchSerializer;
        private readonly IMetricsTransporter _metricsTransporter;
        private readonly IScheduler _workScheduler;
        private readonly string _rootDirectory;
        /// <summary>
        /// Never less than MinimumTransmissionPeriod. It is set once in the constructor from the
        /// storage configuration's TransmissionPeriodMillis.
        /// </summary>
        internal readonly TimeSpan UploadInterval;

        private static readonly TimeSpan WorkQueueTerminationWaitTime = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan MinimumTransmissionPeriod = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Holds the one-shot start and the periodic timer, so disposing it stops further runs from
        /// being scheduled.
        /// </summary>
        private readonly CompositeDisposable _periodicExecutorDisposable;
        /// <summary>
        /// Holds one disposable per queued pass; disposing it cancels passes the scheduler has not
        /// started yet.
        /// </summary>
        private readonly CompositeDisposable _requestDisposable;
        private readonly CancellationTokenSource _requestCancellationToken;
        /// <summary>
        /// Starts at 1 for the manager itself. Each running pass adds one and signals when it
        /// exits, so the count reaches zero only after Shutdown has signalled and every running
        /// pass has ended.
        /// </summary>
        private readonly CountdownEvent _requestCountDownEvent;

        public MetricsTransmissionManager(IMetricsConfigurationHelper metricsConfigurationHelper,
        IServiceKpiReporter serviceKpiReporter, IStorageManager storageManager, IKpiBatchCreator kpiBatchCreator, IMetricBatchSerializer metricBatchSerializer,
        IMetricsTransporter metricsTransporter, IScheduler workScheduler, Random random,
        string rootDirectory)
        {
            _metricsConfigurationHelper = metricsConfigurationHelper;
            _serviceKpiReporter = serviceKpiReporter;
            _storageManager = storageManager;
            _kpiBatchCreator = kpiBatchCreator;
            _metricBatchSerializer = metricBatchSerializer;
            _metricsTransporter = metricsTransporter;
            _workScheduler = workScheduler;
            _rootDirectory = rootDirectory;

            // Periods under five minutes are raised to five minutes. For example, 60000 ms becomes
            // 300 s, while 600000 ms is kept as is.
            var transmissionPeriodMs = (double)_metricsConfigurationHelper.StorageConfiguration.TransmissionPeriodMillis;
            if (transmissionPeriodMs < MinimumTransmissionPeriod.TotalMilliseconds)
            {
                UploadInterval = MinimumTransmissionPeriod;
                CyneDex.Log.Error("transmission period is set too short, override to the minimal limitation: 5 minutes");
            }
            else
            {
                UploadInterval = TimeSpan.FromMilliseconds(transmissionPeriodMs);
            }

            _periodicExecutorDisposable = new CompositeDisposable();
            _requestDisposable = new CompositeDisposable();
            _requestCountDownEvent = new CountdownEvent(1);
            _requestCancellationToken = new CancellationTokenSource();

            // Scheduling starts from the constructor, so the upload timer is running as soon as
            // the object exists.
            var initialDelay = GetInitialDelay(random);
            var startDate = _workScheduler.Now + initialDelay;
            StartPeriodicTransmission(startDate);
        }

        private TimeSpan GetInitialDelay(Random random)
        {
            // Spreads the first run over half to one and a half intervals. For 300 s, midPoint is
            // 150 and upperBound is 450, and Random.Next returns 150 to 449 because its upper
            // bound is exclusive, giving a delay between 2.5 and about 7.5 minutes.
            var totalSeconds = UploadInterval.TotalSeconds;
            var midPoint = Convert.ToInt32(totalSeconds / 2);
            var upperBound = Convert.ToInt32(totalSeconds * 1.5);
            var randomSeconds = random.Next(midPoint, upperBound);
            return TimeSpan.FromSeconds(randomSeconds);
        }

        public void RunInitialUpload()
        {
            // Runs both passes synchronously, KPI first, and blocks the caller. Wait throws
            // OperationCanceledException if the shared token is cancelled while waiting, and
            // rethrows a failure of the pass wrapped in an AggregateException.
            TransmitKpiMetricBatch().Wait(_requestCancellationToken.Token);
            TransmitApplicationMetricBatch().Wait(_requestCancellationToken.Token);
        }

        private void EnqueueTransmitMetricBatches()
        {
            // The two passes are queued as separate work items, so the scheduler decides whether
            // they run one after the other or at the same time.
            EnqueueWork(TransmitKpiMetricBatch);
            EnqueueWork(TransmitApplicationMetricBatch);
        }

        private List<BoundedBatchFileQueue> LoadMetricBatches(IEnumerable<string> directories, string fileType)
        {
            // Each directory becomes its own queue, so a stop inside Transmit affects only the
            // directory being drained.
            var boundedBatchFileQueues = directories
                .Select(path => new DirectoryInfoWrapper(new DirectoryInfo(path)))
                .Select(path =>
                new BoundedBatchFileQueue(_metricsConfigurationHelper, path, _serviceKpiReporter))
                .ToList();

            // Logs the total QueueSize over all queues, not the number of directories.
            var currentDirectoryCount = boundedBatchFileQueues.Select(b => b.QueueSize).Sum();
            CyneDex.Log.Information("type of files loaded: {type}, count: {count}", fileType, currentDirectoryCount);

            return boundedBatchFileQueues;
        }

        /// <summary>
        /// Finds all directories at the application root and loads the contents of each into a <see cref="BoundedBatchFileQueue"/> object.
        /// This will exclude any KPI metric batch files.
        /// </summary>
        private List<BoundedBatchFileQueue> LoadApplicationMetricBatches()
        {
            // Only the last path segment is compared with KpiConstant.KpiDirectory, so every other
            // subdirectory of the root counts as application data. Directory.GetDirectories throws
            // if the root does not exist.
            var directories = Directory.GetDirectories(_rootDirectory).Where(path => Path.GetFileName(path) != KpiConstant.KpiDirectory);
            return LoadMetricBatches(directories, "non_KPI");
        }

        /// <summary>
        /// Finds the KPI directory within the root path (if it exists) and loads the contents into a <see cref="BoundedBatchFileQueue"/> object.
        /// If there is no KPI directory found, then an empty list is returned.
        /// </summary>
        private List<BoundedBatchFileQueue> LoadKpiMetricBatches()
        {
            var directories = Directory.GetDirectories(_rootDirectory).Where(path => Path.GetFileName(path) == KpiConstant.KpiDirectory);
            return LoadMetricBatches(directories, "KPI");
        }

        private async Task TransmitApplicationMetricBatch()
        {
            // Loading runs before the try, so an exception here reaches EnqueueWork's handler
            // without setting IsUploading or sending the done signal.
            var batchesFileQueues = LoadApplicationMetricBatches();
            try
            {
                // The flag stays set for the whole upload. It is cleared in finally, together with
                // the done signal, whether the pass ends normally, is cancelled or throws.
                _storageManager.IsUploading = true;
                CyneDex.Log.Information("transmitMetricBatches started");
                var batchQueueChanged = await Transmit(batchesFileQueues);
                CyneDex.Log.Information("transmitMetricBatches finished");
                // Batch files are reloaded only when Transmit removed at least one batch, so a
                // pass over empty queues leaves the storage manager untouched.
                if (batchQueueChanged)
                {
                    _storageManager.ReloadBatchFiles();
                    CyneDex.Log.Information("transmitMetricBatches, storageManager(after execute): {manager}",
                        _storageManager.ToString());
                }
            }
            catch (OperationCanceledException)
            {
                CyneDex.Log.Information("Transmit metric batch cancelled. Shutting down.");
            }
            finally
            {
                _storageManager.IsUploading = false;
                _storageManager.SendUploadDoneSignal();
            }
        }

        /// <summary>
        /// Same flow as the application pass, but it flags the KPI batch creator and reloads
        /// nothing afterwards.
        /// </summary>
        private async Task TransmitKpiMetricBatch()
        {
            var batchesFileQueues = LoadKpiMetricBatches();
            try
            {
                _kpiBatchCreator.IsUploading = true;
                CyneDex.Log.Information("transmitKPIMetricBatches started");
                await Transmit(batchesFileQueues);
                CyneDex.Log.Information("transmitKPIMetricBatches finished");
            }
            catch (OperationCanceledException)
            {
                CyneDex.Log.Information("Transmit KPI metric batch cancelled. Shutting down.");
            }
            finally
            {
                _kpiBatchCreator.IsUploading = false;
                _kpiBatchCreator.SendUploadDoneSignal();
            }
        }

        private async Task<bool> Transmit(IEnumerable<BoundedBatchFileQueue> batchFileQueues)
        {
            var batchQueueChanged = false;
            // Queues are drained in order. A stop signalled for one queue ends only its inner
            // loop, and the next queue is still tried.
            foreach (var queue in batchFileQueues)
            {
                var retryableBatches = new Queue<SerializedBatch>();
                SerializedBatch currentBatch;
                // Remove returns null once the queue is empty, which ends the loop.
                while ((currentBatch = queue.Remove()) != null)
                {
                    // Set on any removal, even when the batch is put back later.
                    batchQueueChanged = true;
                    var uploadResult = await _metricsTransporter.Transmit(currentBatch, _requestCancellationToken.Token);
                    if (ProcessUploadResult(uploadResult, currentBatch, retryableBatches))
                    {
                        break;
                    }
                }

                // Retryable batches are put back only after the loop, so a batch queued for retry
                // is not sent again in the same pass. If it went back at once, a batch that kept
                // failing with UnexpectedError would be removed and resent without end.
                foreach (var retryableBatch in retryableBatches)
                {
                    queue.AddFirst(retryableBatch);
                }
            }
            return batchQueueChanged;
        }

        /// <summary>
        /// Returns true to stop draining the current queue, which happens only for NoConnection and
        /// ServerError; every other status lets the loop go on. The queue is passed with in, which
        /// only keeps the reference from being reassigned, so Enqueue still changes the caller's
        /// queue.
        /// </summary>
        private bool ProcessUploadResult(UploadResult uploadResult, SerializedBatch currentBatch,
            in Queue<SerializedBatch> retryableBatches)
        {
            switch (uploadResult.UploadStatus)
            {
                case UploadStatus.Success:
                    CyneDex.Log.Information("Transmission succeeded.");
                    _serviceKpiReporter.Report(KpiMetric.BatchUploadSuccessful);

                    // A success can still carry per-event failures in its response. The rebuilt
                    // batch of just those events keeps the original file name.
                    var retryableBatchBytes = CreateRetryableBatch(uploadResult.ResponsePayload, currentBatch.BatchContent);
                    if (retryableBatchBytes != null)
                    {
                        retryableBatches.Enqueue(new SerializedBatch(retryableBatchBytes, currentBatch.FileName));
                    }
                    break;
                // The batch content goes with the UploadClientError report, and nothing is added
                // to retryableBatches.
                case UploadStatus.ClientError:
                    CyneDex.Log.Error("Transmission failed on client error, {message}, discard metric batch.", uploadResult.UploadMessage);
                    _serviceKpiReporter.Report(KpiMetric.UploadClientError, currentBatch.BatchContent);

                    // Don't retry if client error was encountered
                    _serviceKpiReporter.Report(KpiMetric.BatchUploadNonRetriable);
                    break;
                // Stopping avoids sending the rest of this queue while there is no connection. The
                // unsent batches stay in the queue for the next pass.
                case UploadStatus.NoConnection:
                    CyneDex.Log.Warning("Transmission failed due to no internet connection, re-try metric batch.");
                    _serviceKpiReporter.Report(KpiMetric.UploadConnectionError);

                    // Retry batch, and stop processing queue
                    _serviceKpiReporter.Report(KpiMetric.BatchUploadRetriable);
                    retryableBatches.Enqueue(currentBatch);
                    return true;
                case UploadStatus.ServerError:
                    CyneDex.Log.Warning("Transmission failed on server error, {message}, re-try metric batch.", uploadResult.UploadMessage);
                    _serviceKpiReporter.Report(KpiMetric.UploadServerError);

                    // Retry batch, and stop processing queue
                    _serviceKpiReporter.Report(KpiMetric.BatchUploadRetriable);
                    retryableBatches.Enqueue(currentBatch);
                    return true;
                // Unlike the two cases above, the batch is re-queued but the loop carries on, so
                // the rest of the queue is still sent.
                case UploadStatus.UnexpectedError:
                    CyneDex.Log.Warning("Transmission failed on unexpected error, {message}, re-try metric batch.", uploadResult.UploadMessage);
                    _serviceKpiReporter.Report(KpiMetric.UploadUnexpectedError);

                    // Retry batch, but continue processing queue.
                    _serviceKpiReporter.Report(KpiMetric.BatchUploadRetriable);
                    retryableBatches.Enqueue(currentBatch);
                    break;
                // Any status not listed above is handled like UnexpectedError.
                default:
                    CyneDex.Log.Warning("Upload status, {message}, is unknown.", uploadResult.UploadStatus);
                    _serviceKpiReporter.Report(KpiMetric.UploadUnexpectedError);

                    // Retry batch, but continue processing queue.
                    _serviceKpiReporter.Report(KpiMetric.BatchUploadRetriable);
                    retryableBatches.Enqueue(currentBatch);
                    break;
            }

            return false;
        }

        /// <summary>
        /// Returns the serialized bytes of the events to retry, or null when there is nothing to
        /// retry or the data cannot be read or written; null makes ProcessUploadResult add no
        /// batch. Example: events e1, e2 and e3 with a response map of e1 to ServerError and e2 to
        /// ValidationFailure give a new batch with only e1. e2 is reported as a client error for
        /// its group, and e3, absent from the map, is not retried.
        /// </summary>
        private byte[] CreateRetryableBatch(byte[] responsePayload, byte[] originalBatch)
        {
            if (responsePayload == null || responsePayload.Length == 0)
            {
                CyneDex.Log.Error("Response payload is invalid.");
                return null;
            }

            if (originalBatch == null || originalBatch.Length == 0)
            {
                CyneDex.Log.Error("Original batch is invalid.");
                return null;
            }

            // An empty payload returns '{ }'. If the payload is larger than this, then there likely events to be retried
            if (responsePayload.Length <= 2)
            {
                CyneDex.Log.Information("All metric events have been successfully uploaded.");
                return null;
            }

            IEnumerable<IonMetricEvent> metricEvents;
            IDictionary<string, string> metricEventResponseMap;
            // A failure to read either the original batch or the response cancels the retry of the
            // whole batch and is counted as BatchIoExceptionDropped.
            try
            {
                metricEvents = _metricBatchSerializer.Deserialize(originalBatch);
                metricEventResponseMap = MetricEventResponseIonConverter.ConvertIonBinaryToResponseMap(responsePayload);
            }
            catch (Exception e)
            {
                CyneDex.Log.Error(e, "An error occurred when converting from Ion.");
                _serviceKpiReporter.Report(KpiMetric.BatchIoExceptionDropped);
                return null;
            }

            var retryableEvents = new List<IonMetricEvent>();

            foreach (var metricEvent in metricEvents)
            {
                // Events are matched to responses by their MetricEventId string.
                var metricEventId = metricEvent.MetricEventId.StringValue;
                var schemaId = metricEvent.MetricSchemaId.StringValue;
                var foundResponse = metricEventResponseMap.TryGetValue(metricEventId, out var uploadResponse);
                // Events without a response entry are not retried.
                if (!foundResponse)
                {
                    continue;
                }

                // ServerError and any code not listed below are retried. The three listed codes
                // are reported for the event's metric group with a count of 1 and are not retried.
                switch (uploadResponse)
                {
                    case MetricEventResponseResult.ServerError:
                        CyneDex.Log.Warning("An error occurred with code {errorCode} after uploading metric event with schema ID {schemaId}",
                            uploadResponse, schemaId);
                        retryableEvents.Add(metricEvent);
                        break;
                    case MetricEventResponseResult.SchemaNotFound:
                    case MetricEventResponseResult.MetricDenied:
                    case MetricEventResponseResult.ValidationFailure:
                        CyneDex.Log.Error("An error occurred with code {errorCode} after uploading metric event with schema ID {schemaId}",
                            uploadResponse, schemaId);
                        var metricGroupId = metricEvent.MetricGroupId.StringValue;
                        _serviceKpiReporter.Report(KpiMetric.UploadClientError, metricGroupId, 1L);
                        break;
                    default:
                        CyneDex.Log.Warning("An error occurred with code {errorCode} after uploading metric with schema ID {schemaId}",
                            uploadResponse, schemaId);
                        retryableEvents.Add(metricEvent);
                        break;
                }
            }

            // When no event is left to retry, the result is null rather than an empty batch.
            if (retryableEvents.Count <= 0)
            {
                return null;
            }

            // A serialization failure here also ends in null and a BatchIoExceptionDropped report.
            try
            {
                return _metricBatchSerializer.Serialize(retryableEvents);
            }
            catch (Exception e)
            {
                CyneDex.Log.Error(e, "An error occurred when converting updated batch to byte array.");
                _serviceKpiReporter.Report(KpiMetric.BatchIoExceptionDropped);
                return null;
            }
        }

        /// <summary>
        /// Waits up to five seconds for running passes, then up to five more after cancelling them.
        /// </summary>
        public void Shutdown()
        {
            Shutdown(WorkQueueTerminationWaitTime);
        }

        internal void Shutdown(TimeSpan workWaitTime)
        {
            // Removes the manager's own initial count. TryAddCount in EnqueueWork fails only at
            // zero, so a pass can still start while another is running. A second Shutdown call
            // makes Signal throw InvalidOperationException once the count has reached zero.
            _requestCountDownEvent.Signal();
            // Stops the timers and cancels queued passes before waiting, so the wait covers only
            // passes already running.
            _periodicExecutorDisposable.Dispose();
            _requestDisposable.Dispose();

            if (!_requestCountDownEvent.Wait(workWaitTime))
            {
                // Cancelling makes in-flight uploads throw OperationCanceledException, which the
                // transmit methods catch to end their pass. The second wait gives them time to get
                // through their finally blocks.
                _requestCancellationToken.Cancel();
                if (!_requestCountDownEvent.Wait(workWaitTime))
                {
                    CyneDex.Log.Error("shutdown(), worker did not terminate.");
                }
            }
        }

        /// <summary>
        /// Unlike Shutdown, this neither signals the countdown event nor waits for running passes.
        /// </summary>
        public void Dispose()
        {
            _periodicExecutorDisposable.Dispose();
            _requestDisposable.Dispose();
            _requestCancellationToken?.Dispose();
            _requestCountDownEvent.Dispose();
        }

        private void StartPeriodicTransmission(DateTimeOffset dueDate)
        {
            // Added to the composite, so Shutdown can cancel the first run before it fires.
            var initialDisposable = new SingleAssignmentDisposable();

            initialDisposable.Disposable = _workScheduler.Schedule(dueDate, () =>
            {
                EnqueueTransmitMetricBatches();
                // The periodic timer is created only when the first run fires, so runs come at
                // dueDate and then every UploadInterval after it. If Shutdown has already disposed
                // the composite, Add disposes the new timer at once, so no timer outlives a
                // shutdown that races the first run.
                var periodicDisposable = new SingleAssignmentDisposable();
                periodicDisposable.Disposable = _workScheduler
                    .SchedulePeriodic(UploadInterval, EnqueueTransmitMetricBatches);
                _periodicExecutorDisposable.Add(periodicDisposable);
            });

            _periodicExecutorDisposable.Add(initialDisposable);
        }

        private void EnqueueWork(Func<Task> work)
        {
            var shutdownDisposable = new SingleAssignmentDisposable();
            // Added before the work is scheduled, so work that finishes at once removes it again.
            _requestDisposable.Add(shutdownDisposable);
            shutdownDisposable.Disposable = _workScheduler.ScheduleAsync(async (scheduler, token) =>
            {
                // TryAddCount returns false once Shutdown has brought the count to zero; the work
                // then does not start, so no work runs that Shutdown does not wait for.
                if (!_requestCountDownEvent.TryAddCount())
                {
                    return;
                }

                try
                {
                    // ConfigureAwait(false) lets the pass continue on any thread instead of
                    // returning to the scheduler's context.
                    await work.Invoke().ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    // Catching every exception keeps a failing pass from escaping into the
                    // scheduler, and the finally block still releases its count.
                    CyneDex.Log.Error(e, "An unhandled exception occurred during transmission.");
                }
                finally
                {
                    _requestDisposable.Remove(shutdownDisposable);
                    // Signals exactly once for each successful TryAddCount, which keeps the count
                    // balanced for Shutdown.
                    _requestCountDownEvent.Signal();
                }
            });
        }  
    }
}
