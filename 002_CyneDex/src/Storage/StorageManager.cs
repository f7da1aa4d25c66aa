/*
 * Keeps metric batches on disk in one bounded file queue per storage priority, each in a numbered
 * subdirectory of the root, with running byte and file totals. AddBatch, under one lock, drops a
 * batch when purging every queue at or below its priority could not make room, otherwise purges
 * lowest priorities first and appends it. A periodic scheduler job removes expired batches after
 * waiting until no upload is running, then rebuilds queues and totals from disk. Shutdown cancels
 * that wait and stops the job.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Threading;
using CyneDex.Api;
using CyneDex.Configuration;
using CyneDex.Infrastructure;
using CyneDex.Kpi;
using CyneDex.Transport;
using CyneDex.Utils;
using DirectoryInfo = System.IO.DirectoryInfo;

namespace CyneDex.Storage
{
    public class StorageManager : IStorageManager
    {
        private readonly IMetricsConfigurationHelper _metricsConfigurationHelper;
        private readonly IServiceKpiReporter _serviceKpiReporter;
        private readonly IDirectoryInfo _rootDirectory;
        private readonly IScheduler _scheduler;
        /// <summary>
        /// Held only by the periodic purger; Wait(0) lets a tick skip its run while the previous
        /// run is still going, instead of queuing behind it.
        /// </summary>
        private readonly SemaphoreSlim _semaphore;
        private readonly CompositeDisposable _periodicExecutionDisposable;
        /// <summary>
        /// Cancelled by Shutdown; it both stops RunQueuesTtlPurger and breaks a purger out of its
        /// wait for an upload to finish.
        /// </summary>
        private readonly CancellationTokenSource _purgerTokenSource;
        /// <summary>
        /// Starts signaled, so a purge does not block before any upload has begun; IsUploading =
        /// true resets it and SendUploadDoneSignal sets it again.
        /// </summary>
        private readonly ManualResetEventSlim _uploadingDoneEvent;
        private bool _isUploading;
        private const int MaxStoragePriority = 15;
        /// <summary>
        /// Guards the queue map and both totals; it is a Monitor lock, so AddBatch purging and then
        /// recalculating totals re-enters it on the same thread without blocking.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Keyed by priority, each queue living in the root subdirectory named by that number;
        /// entries are created lazily by AddBatch and rebuilt by ReloadBatchFiles.
        /// </summary>
        internal readonly Dictionary<int, BoundedBatchFileQueue> MapStoragePriorityToBatchQueue = new Dictionary<int, BoundedBatchFileQueue>();

        /// <summary>
        /// Constructor of StorageManager.
        /// Params:
        /// 1. rootDirectory: The directory path of the rootDirectory of bounded disk queues.
        /// 2. scheduler: the scheduler used to schedule background job
        /// </summary>
        internal StorageManager(IMetricsConfigurationHelper metricsConfigurationHelper, 
            IServiceKpiReporter serviceKpiReporter, IDirectoryInfo rootDirectory, IScheduler scheduler)
        {
            _metricsConfigurationHelper = metricsConfigurationHelper;
            _serviceKpiReporter = serviceKpiReporter;
            _rootDirectory = rootDirectory;
            _scheduler = scheduler;
            _periodicExecutionDisposable = new CompositeDisposable();
            _purgerTokenSource = new CancellationTokenSource();
            _semaphore = new SemaphoreSlim(1);
            _uploadingDoneEvent = new ManualResetEventSlim(true);
            CyneDex.Log.Information($"absolute file path: {rootDirectory}.");
            // Loading existing files first sets the map and totals from disk before the purger can
            // run.
            ReloadBatchFiles();
            ScheduleQueueTtlPeriodicPurger();
        }

        internal long TotalSizeInByte { get; private set; }

        internal long TotalBatchFileCount { get; private set; }

        /// <summary>
        /// Setting false leaves the done event unsignaled; only SendUploadDoneSignal releases a
        /// purger waiting on it.
        /// </summary>
        public bool IsUploading
        {
            get => _isUploading;
            set
            {
                if (value)
                {
                    _uploadingDoneEvent.Reset();
                }
                _isUploading = value;
            }
        }

        public override string ToString()
        {
            return $"StorageManager{{mapStoragePriorityToBatchQueue={MapStoragePriorityToBatchQueue}, " +
                   $"totalSizeInByte={TotalSizeInByte}, " +
                   $"totalBatchFileCount={TotalBatchFileCount}}}";
        }

        public void SendUploadDoneSignal()
        {
            _uploadingDoneEvent.Set();
        }

        /// <summary>
        /// storagePriority: 0..15
        /// </summary>
        public long AddBatch(byte[] batchContent, string region, int storagePriority)
        {
            // Validation and all size accounting happen inside the lock, so concurrent adds and
            // the purger's queue pass see consistent totals.
            lock(_lock)
            {
                CyneDex.Log.Information($"addBatch to BoundedBatchQueue, then write to disk file...");
                Validation.ValidateArgument(batchContent != null && batchContent.Length != 0, "Parameter batchContent can not be null or empty");
                Validation.RequireNonEmpty(region, nameof(region));
                // Priorities above 15 are rejected, matching the range that the capacity checks
                // and purges loop over.
                Validation.ValidateArgument(storagePriority >= 0 && storagePriority <= MaxStoragePriority, $"Parameter storagePriority should be with range of [0..{MaxStoragePriority}]");

                // Creates the priority's queue and directory on its first batch, even when the
                // batch is then dropped below.
                BoundedBatchFileQueue queueForPriority = GetQueueForPriority(storagePriority);

                // prune check
                long maxStorageSpaceBytes = _metricsConfigurationHelper.StorageConfiguration.MaxStorageSpaceBytes;
                long maxNumberOfBatchFiles = _metricsConfigurationHelper.StorageConfiguration.MaxNumberOfBatchFiles;

                // Only queues at this priority or lower can be purged for it, so the batch is
                // dropped when higher priorities leave too little room; e.g. a 1000-byte limit
                // with 700 held above and a 400-byte batch gives 300 < 400, so 0 is returned.
                if (!CanFreeEnoughSpace(maxStorageSpaceBytes, storagePriority, batchContent.Length))
                {
                    _serviceKpiReporter.Report(KpiMetric.DiskExceededMax, batchContent);
                    _serviceKpiReporter.Report(KpiMetric.BatchDiskExceededMax);
                    CyneDex.Log.Error($"Can not free enough space to save batchContent for this storage Priority. " +
                                   $"The batch is dropped and KPI is reported. (storagePriority: {storagePriority}, " +
                                   $"batchContent.length: {batchContent.Length})");
                    return 0;
                }

                // The same reasoning for file count: with a limit of 10 files and 10 already held
                // by higher priorities, no slot can be freed and the batch is dropped.
                if (!CanFreeOneCount(maxNumberOfBatchFiles, storagePriority))
                {
                    _serviceKpiReporter.Report(KpiMetric.NumberOfFilesExceededMax, batchContent);
                    _serviceKpiReporter.Report(KpiMetric.BatchNumberOfFilesExceededMax);
                    CyneDex.Log.Error($"Can not free 1 batch file to save batchContent for this storage Priority. " +
                                   $"The batch is dropped and KPI is reported. (storagePriority: {storagePriority}, " +
                                   $"batchContent.length: {batchContent.Length}");
                    return 0;
                }

                long bytesPurged = 0;
                // purge check
                if (TotalSizeInByte + batchContent.Length > maxStorageSpaceBytes)
                {
                    bytesPurged = PurgeAtLeast(storagePriority, batchContent.Length);
                }
                else if (TotalBatchFileCount >= maxNumberOfBatchFiles)
                {
                    bytesPurged = PurgeOneFile(storagePriority);
                }

                // The queue stamps the batch with the scheduler's clock, the same clock the TTL
                // purge compares against, and the totals grow by the bytes it reports.
                long incSize = queueForPriority.AddBatch(region, batchContent, _scheduler.Now);
                TotalSizeInByte += incSize;
                TotalBatchFileCount += 1;

                // Returns the bytes added minus the bytes purged, which the queues return; e.g. 500
                // bytes added with two 60-byte files purged returns 380.
                incSize -= bytesPurged;
                return incSize;
            }
        }

        /// <summary>
        /// Its only caller, AddBatch, holds _lock, which covers the map read and write here.
        /// </summary>
        private BoundedBatchFileQueue GetQueueForPriority(int storagePriority)
        {
            BoundedBatchFileQueue queueForPriority;
            MapStoragePriorityToBatchQueue.TryGetValue(storagePriority, out queueForPriority);
            if (queueForPriority == null)
            {
                var priorityStr = storagePriority.ToString();
                var priorityDir = new DirectoryInfo(System.IO.Path.Combine(_rootDirectory.FullName, priorityStr));
                if (!priorityDir.Exists)
                {
                    // NOTE: It must have this empty directory even if no file
                    // because it is difficult to consider re-generating directory
                    // each time in private BoundedBatchFileQueue.
                    priorityDir.Create();
                }
                queueForPriority = new BoundedBatchFileQueue(_metricsConfigurationHelper, new DirectoryInfoWrapper(priorityDir), _serviceKpiReporter);
                MapStoragePriorityToBatchQueue[storagePriority] = queueForPriority;
            }
            return queueForPriority;
        }

        /// <summary>
        /// Rebuilds the map and totals entirely from disk, discarding the in-memory queues; runs at
        /// construction and after each TTL purge.
        /// </summary>
        public void ReloadBatchFiles()
        {
            lock(_lock)
            {
                // Reset TotalSize/Count
                MapStoragePriorityToBatchQueue.Clear();
                TotalSizeInByte = 0;
                TotalBatchFileCount = 0;

                // read subdirectories as priority queues (0..15)
                var priorityDirArr = (System.IO.Directory.GetDirectories(_rootDirectory.FullName)
                                .Where(str => System.IO.Directory.Exists(str) && !Path.GetFileName(str).Equals(KpiConstant.KpiDirectory)))
                                .ToArray();
                foreach (var dir in priorityDirArr)
                {
                    var priorityDir = new DirectoryInfo(dir);
                    int priority;
                    if (int.TryParse(priorityDir.Name, out priority))
                    {
                        var queueForPriority = new BoundedBatchFileQueue(_metricsConfigurationHelper, new DirectoryInfoWrapper(priorityDir), _serviceKpiReporter);
                        TotalSizeInByte += queueForPriority.TotalSizeInByte;
                        TotalBatchFileCount += queueForPriority.QueueSize;
                        MapStoragePriorityToBatchQueue[priority] = queueForPriority;
                    }
                }
            }
        }

        /// <summary>
        /// Cancelling first lets a purger blocked on an upload return, then disposing the composite
        /// stops further ticks; failures are logged, not thrown.
        /// </summary>
        public void Shutdown()
        {
            try
            {
                _purgerTokenSource.Cancel();
                _periodicExecutionDisposable.Dispose();
            }
            catch (Exception e)
            {
                CyneDex.Log.Error(e, "Unexpected exception on disposing the timer.");
            }
        }

        /// <summary>
        /// Ticks every PurgePeriodMillis on the supplied scheduler, and the job handle goes into
        /// the composite so Shutdown can stop it.
        /// </summary>
        private void ScheduleQueueTtlPeriodicPurger()
        {
            var purgePeriodMillis = _metricsConfigurationHelper.StorageConfiguration.PurgePeriodMillis;
            var job = Scheduler.SchedulePeriodic(_scheduler, TimeSpan.FromMilliseconds(purgePeriodMillis),
                () =>
                {
                    // Skip if current thread fail to acquire the lock
                    var acquired = _semaphore.Wait(0);
                    if (acquired)
                    {
                        try
                        {
                            RunQueuesTtlPurger();
                        }
                        finally
                        {
                            // Released in finally so an exception during a purge does not block
                            // every later tick.
                            _semaphore.Release();
                        }
                    }
                });
            _periodicExecutionDisposable.Add(job);
        }

        /// <summary>
        /// Needed after purges because queue purges change the queues' own totals without touching
        /// these.
        /// </summary>
        private void RecalculateTotalSizeAndCount()
        {
            lock (_lock)
            {
                TotalSizeInByte = 0;
                TotalBatchFileCount = 0;

                foreach (var queueEntry in MapStoragePriorityToBatchQueue)
                {
                    TotalSizeInByte += queueEntry.Value.TotalSizeInByte;
                    TotalBatchFileCount += queueEntry.Value.QueueSize;
                }
            }
        }

        // maxStorageSpaceBytes - (total currentStoragePriority of the higher priority items) >= the size of checkTarget (no purge is required)
        private bool CanFreeEnoughSpace(long maxStorageSpaceBytes, int currentStoragePriority, long checkTarget)
        {
            long totalSizeInByteOfHigherPriority = 0;
            // Sums only strictly higher priorities, which purges for this priority never touch;
            // priorities without a queue add nothing.
            for (int i = currentStoragePriority + 1; i <= MaxStoragePriority; ++i)
            {
                BoundedBatchFileQueue queue;
                MapStoragePriorityToBatchQueue.TryGetValue(i, out queue);
                if (queue != null)
                {
                    totalSizeInByteOfHigherPriority += queue.TotalSizeInByte;
                }
            }
            return maxStorageSpaceBytes - totalSizeInByteOfHigherPriority >= checkTarget;
        }

        private bool CanFreeOneCount(long maxNumberOfBatchFiles, int currentStoragePriority)
        {
            long countNumberOfHigherPriority = 0;
            for (int i = currentStoragePriority + 1; i <= MaxStoragePriority; ++i)
            {
                BoundedBatchFileQueue queue;
                MapStoragePriorityToBatchQueue.TryGetValue(i, out queue);
                if (queue != null)
                {
                    countNumberOfHigherPriority += queue.QueueSize;
                }
            }
            // Strictly greater than zero, since at least one file slot must remain once the higher
            // priorities' files are counted.
            return maxNumberOfBatchFiles - countNumberOfHigherPriority > 0;
        }

        /// <summary>
        /// Returns the number of bytes purged
        /// </summary>
        private long PurgeAtLeast(int maxStoragePriority, long purgeTarget)
        {
            // Walks from priority 0 up to and including the caller's priority, asking each queue
            // to purge what is still needed, so the lowest priorities lose data first.
            long bytesPurged = 0;
            long targetPurgeSizeLeft = purgeTarget;
            for (int i = 0; i <= maxStoragePriority; ++i)
            {
                BoundedBatchFileQueue queue;
                MapStoragePriorityToBatchQueue.TryGetValue(i, out queue);
                if (queue != null)
                {
                    long bytesPurgedFromQueue = queue.PurgeAtLeast(targetPurgeSizeLeft);
                    // update targetPurgeSizeLeft by the size of purged batches
                    targetPurgeSizeLeft -= bytesPurgedFromQueue;
                    // update the number
                    bytesPurged += bytesPurgedFromQueue;

                    // Example: a target of 500, with 300 purged from queue 0 and 240 from queue 1,
                    // stops here at 540; if the queues hold less, the loop ends after the caller's
                    // priority with less than the target.
                    if (bytesPurged >= purgeTarget)
                    {
                        break;
                    }
                }
            }
            // Brings the totals back in line with the queues before AddBatch adds the new batch on
            // top of them.
            RecalculateTotalSizeAndCount();
            return bytesPurged;
        }

        /// <summary>
        /// Returns the number of bytes purged
        /// </summary>
        private long PurgeOneFile(int maxStoragePriority)
        {
            long bytesPurged = 0;
            for (int i = 0; i <= maxStoragePriority; ++i)
            {
                BoundedBatchFileQueue queue;
                MapStoragePriorityToBatchQueue.TryGetValue(i, out queue);
                if (queue != null)
                {
                    // Removes a single file from the lowest priority that yields one; a queue
                    // returning 0 is passed over.
                    long bytesPurgedFromQueue = queue.PurgeOneFile();
                    if (bytesPurgedFromQueue > 0)
                    {
                        bytesPurged += bytesPurgedFromQueue;
                        break;
                    }
                }
            }
            RecalculateTotalSizeAndCount();
            return bytesPurged;
        }

        /// <summary>
        /// The wait happens outside _lock, so AddBatch is not blocked while the purger waits for an
        /// upload.
        /// </summary>
        private void PurgeExpiredBatches()
        {
            try
            {
                // uploading may write IonMetricEvents into the storage file
                _uploadingDoneEvent.Wait(_purgerTokenSource.Token); // blocks until either uploading is over or canceled
            }
            catch (OperationCanceledException)
            {
                CyneDex.Log.Information($"Shutdown called in purge while waiting for upload to complete.");
                return;
            }

            lock (_lock)
            {
                // Each queue is asked to purge expired batches against the scheduler's current
                // time; ToArray iterates over a snapshot of the values.
                foreach (var queue in MapStoragePriorityToBatchQueue.Values.ToArray())
                {
                    queue.PurgeExpiredBatches(_scheduler.Now);
                }
            }
            // Rebuilding from disk afterwards, in its own lock, resets the map and totals to what
            // the purges left.
            ReloadBatchFiles();
        }

        private void RunQueuesTtlPurger()
        {
            // Checked before waiting, so a tick that fires after Shutdown does nothing.
            if (_purgerTokenSource.IsCancellationRequested)
            {
                CyneDex.Log.Information("QueuePurger.run. Shutdown invoked.");
                return;
            }

            CyneDex.Log.Information("QueuePurger.run. Purging expired batches.");
            PurgeExpiredBatches();
        }
    }
}
